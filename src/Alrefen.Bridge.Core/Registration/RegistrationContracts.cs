using Alrefen.Bridge.Core.Signing.Engine;
using Alrefen.Bridge.Core.Signing.Tokens;

namespace Alrefen.Bridge.Core.Registration;

/// <summary>Finds a bound certificate on the tokens and signs a registration proof with it.</summary>
public interface ICertificateProofSource
{
    TokenCertificate? FindCertificate(string sha256Thumbprint);

    /// <summary>
    /// Signature is null on failure, with Refusal giving why. The service treats any null signature
    /// as a failure even when Refusal is null.
    /// </summary>
    Task<(byte[]? Signature, SigningRefusal? Refusal)> SignProofAsync(
        string sha256Thumbprint, byte[] signingInput, CancellationToken ct);
}

public interface ICompanyCertificateBindings
{
    /// <summary>The SHA-256 thumbprint of the certificate bound to the company, or null.</summary>
    string? GetBoundCertificateSha256(Guid companyId);
}
