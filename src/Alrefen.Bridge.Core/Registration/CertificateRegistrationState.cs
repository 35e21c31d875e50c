/*
 * Defines the states in which one company's certificate registration can end, and the result
 * record that carries the state with the optional HTTP status and server error details.
 */
namespace Alrefen.Bridge.Core.Registration;

public enum CertificateRegistrationState
{
    Registered = 0,
    AlreadyRegistered = 1,
    NotBound = 5,
    TokenNotPresent = 6,
    PinRequired = 2,
    SigningFailed = 3,
    ServerRefused = 4,
}

public sealed record CertificateRegistrationResult(
    Guid CompanyId,
    CertificateRegistrationState State,
    int? HttpStatus = null,
    string? ErrorCode = null,
    string? ErrorMessage = null);
