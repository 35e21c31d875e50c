using System.Net;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Signing;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Pairing;

/// <summary>
/// Result of a single pair attempt — never throws on a server refusal (the host wizard and auto-pair both need to
/// show the error code inline on the code step). Transport/timeout still throw; callers catch those explicitly.
/// </summary>
public sealed class PairingOutcome
{
    /// <summary>
    /// When true, Response and KeyPair are set and the error members are null. When false,
    /// StatusCode is always set and Response and KeyPair are null.
    /// </summary>
    public bool Success { get; }

    public AgentPairResponse? Response { get; }

    /// <summary>
    /// This is the key pair generated for this attempt; a failed outcome never carries it.
    /// </summary>
    public Ed25519Key? KeyPair { get; }

    public HttpStatusCode? StatusCode { get; }

    public string? ErrorCode { get; }

    public string? ErrorMessage { get; }

    /// <summary>
    /// The constructor is private so only Ok and Failed can build an outcome, which keeps the two
    /// shapes consistent.
    /// </summary>
    private PairingOutcome(
        bool success,
        AgentPairResponse? response,
        Ed25519Key? keyPair,
        HttpStatusCode? statusCode,
        string? errorCode,
        string? errorMessage)
    {
        Success = success;
        Response = response;
        KeyPair = keyPair;
        StatusCode = statusCode;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
    }

    public static PairingOutcome Ok(AgentPairResponse response, Ed25519Key keyPair) =>
        new(true, response, keyPair, null, null, null);

    public static PairingOutcome Failed(HttpStatusCode statusCode, string? errorCode, string? errorMessage) =>
        new(false, null, null, statusCode, errorCode, errorMessage);
}
