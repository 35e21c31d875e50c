using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Alrefen.Bridge.Core.Signing.Engine;

using Alrefen.Bridge.Core.Policy;
using Alrefen.Signing;

/// <summary>Conservative verifier-side limits. Defaults match the backend's published limits.</summary>
public sealed record VerificationOptions
{
    /// <summary>Maximum age of <c>requestTimestamp</c> against server time; backend default 240 s.</summary>
    public TimeSpan MaxRequestAge { get; init; } = TimeSpan.FromSeconds(240);
    /// <summary>Acceptable skew between the server clock and always-UTC local clock.</summary>
    public TimeSpan MaxServerDrift { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>Refuse signing when the backend clock cannot be established.</summary>
    public bool RequireKnownServerDrift { get; init; }
    public JwsHeaderSource HeaderSource { get; init; }

    /// <summary>
    /// Every limit is copied into the shared verifier's options on each call. A new field here must
    /// be copied as well, or the shared verifier keeps its own default.
    /// </summary>
    internal RequestVerificationOptions ToShared() => new()
    {
        MaxRequestAge = MaxRequestAge,
        MaxServerDrift = MaxServerDrift,
        RequireKnownServerDrift = RequireKnownServerDrift,
        HeaderSource = HeaderSource,
    };
}

/// <summary>
/// Keeps the original request with the exact header and payload segments and x5c bytes that Parse
/// saw, so BuildSigningInput can rebuild the verified request without parsing again.
/// </summary>
public sealed record ParsedSigningRequest(
    Generated.SigningRequest Request,
    ParsedPayload Payload,
    string HeaderSegment,
    string PayloadSegment,
    IReadOnlyList<byte[]> HeaderX5c);

/// <summary>Verifies and binds a CS-only signing request before any token is touched.
/// The bridge owns PIN entry; CS supplies only the request JWS, purpose and certificate serial.</summary>
public static class SigningRequestVerifier
{
    public const string Rs256 = "RS256";

    /// <summary>Read <c>purpose</c> values carry the optional <c>requestId</c> (commandId relay).</summary>
    public static bool IsReadPurpose(Generated.SigningRequestPurpose purpose) =>
        SigningPurposes.IsRead(WireName(purpose));

    /// <summary>Structural, <c>x5c</c>-header and timestamp verification into the canonical payload bytes.</summary>
    public static SigningRefusal? Parse(Generated.SigningRequest request, DateTimeOffset nowUtc, TimeSpan? serverDrift, VerificationOptions options, out ParsedSigningRequest? parsed)
    {
        // On every refusal the out value stays null, so callers check the returned refusal first.
        parsed = null;
        VerificationRefusal? failure = RequestVerifier.Parse(ToData(request), nowUtc, serverDrift, options.ToShared(), out VerifiedRequest? verified);
        if (failure is not null)
        {
            // Kind and message are kept as the shared verifier gave them. The wire reason comes
            // later from SignFailure.ToReason.
            return new SigningRefusal(failure.Kind, failure.Message);
        }
        // When Parse returns no failure it also sets verified, which the null-forgiving operator
        // depends on. The payload pairs the raw payload with the verified root and the request
        // timestamp.
        parsed = new ParsedSigningRequest(request, new ParsedPayload(request.Payload, verified!.PayloadRoot, request.RequestTimestamp), verified.HeaderSegment, verified.PayloadSegment, verified.HeaderX5c);
        return null;
    }

    /// <summary>Rebuilds <c>signingInput</c> with the same UTF-8-bytes algorithm, compares content first, then
    /// checks the authenticated <c>x5c</c> certificate equals the discovered token certificate.</summary>
    public static SigningRefusal? BuildSigningInput(ParsedSigningRequest parsed, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, VerificationOptions options, out string? signingInput)
    {
        signingInput = null;
        // The verified request is rebuilt from the parsed pieces, not verified again. The token
        // certificate is compared by its raw DER bytes.
        VerificationRefusal? failure = RequestVerifier.BuildSigningInput(new VerifiedRequest(ToData(parsed.Request), parsed.HeaderSegment, parsed.PayloadSegment, parsed.HeaderX5c, parsed.Payload.Root), certificate.RawData, options.ToShared(), out signingInput);
        return failure is null ? null : new SigningRefusal(failure.Kind, failure.Message);
    }

    /// <summary>Compose the RS256 header carrying the signing certificate (standard x5c placement).</summary>
    public static byte[] ComposeHeader(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate) => JwsHeaders.ComposeHeader(certificate.RawData);

    /// <summary>Parser-independent duplicate-member detector (raw JSON scan; case-sensitive names so legally distinct case).</summary>
    public static bool HasDuplicateMembers(JsonElement element) => RequestVerifier.HasDuplicateMembers(element);

    /// <summary>
    /// The JSON form of the enum with its quotes trimmed, so it follows any converter set on the
    /// generated enum. For example, a serialized "x" yields x.
    /// </summary>
    internal static string WireName<T>(T value) where T : struct, Enum => JsonSerializer.Serialize(value).Trim('"');

    /// <summary>
    /// Enums become wire names, so the shared verifier compares strings rather than generated
    /// types.
    /// </summary>
    private static SigningRequestData ToData(Generated.SigningRequest r) => new(r.Id.ToString(), WireName(r.Purpose), WireName(r.Class), WireName(r.Environment), r.CertificateSerial, r.SigningInput, r.Payload, r.RequestTimestamp, r.ExpiresAt);
}

/// <summary>Maps token and shared verifier reasons onto the locked <see cref="Generated.SigningRequestRefusalReason"/> codebook.</summary>
public static class SignFailure
{
    /// <summary>
    /// A wire name not listed below collapses to Policy, which keeps the refusal codebook closed.
    /// </summary>
    public static Generated.SigningRequestRefusalReason ToReason(SignFailureKind kind) => WireReasons.For(kind) switch
    {
        "payload_invalid" => Generated.SigningRequestRefusalReason.PayloadInvalid,
        "token_missing" => Generated.SigningRequestRefusalReason.TokenMissing,
        "pin_locked" => Generated.SigningRequestRefusalReason.PinLocked,
        "user_declined" => Generated.SigningRequestRefusalReason.UserDeclined,
        _ => Generated.SigningRequestRefusalReason.Policy,
    };

    /// <summary>Provider errors map to a signing failure.</summary>
    public static SignFailureKind FromToken(Alrefen.Bridge.Core.Signing.Tokens.TokenErrorKind kind) => kind switch
    {
        Signing.Tokens.TokenErrorKind.TokenMissing => SignFailureKind.TokenMissing,
        Signing.Tokens.TokenErrorKind.PinIncorrect => SignFailureKind.PinIncorrect,
        Signing.Tokens.TokenErrorKind.PinLocked => SignFailureKind.PinLocked,
        Signing.Tokens.TokenErrorKind.PinUnusable => SignFailureKind.PinUnusable,
        Signing.Tokens.TokenErrorKind.UserCancelled => SignFailureKind.UserCancelled,
        Signing.Tokens.TokenErrorKind.KeyNotFound => SignFailureKind.KeyNotFound,
        Signing.Tokens.TokenErrorKind.MechanismUnsupported => SignFailureKind.MechanismUnsupported,
        _ => SignFailureKind.DeviceError,
    };
}

public sealed record SigningRefusal(SignFailureKind Kind, string Message)
{
    /// <summary>
    /// Computed from Kind on every read, so Reason cannot disagree with Kind.
    /// </summary>
    public Generated.SigningRequestRefusalReason Reason => SignFailure.ToReason(Kind);
}

/// <summary>Exactly one of <see cref="Jws"/> / <see cref="Refusal"/> is set; both carry the backend request id.</summary>
public sealed record SignResult
{
    public required Guid RequestId { get; init; }
    public string? Jws { get; init; }
    public SigningRefusal? Refusal { get; init; }
    public string? CertificateSerialHex { get; init; }
    /// <summary>
    /// Only Jws is tested. Signed and Refused are what keep exactly one of the two set; a bare
    /// object initializer does not.
    /// </summary>
    public bool IsSigned => Jws is not null;

    public static SignResult Signed(Guid id, string jws, string serialHex) => new() { RequestId = id, Jws = jws, CertificateSerialHex = serialHex };

    public static SignResult Refused(Guid id, SigningRefusal refusal) => new() { RequestId = id, Refusal = refusal };

    /// <summary>
    /// A refused result throws here instead of submitting an empty JWS.
    /// </summary>
    public Generated.SignatureSubmitRequest ToSubmitRequest() => new() { Jws = Jws ?? throw new InvalidOperationException("not signed") };

    public Generated.SigningRequestRefuseRequest ToRefuseRequest()
    {
        SigningRefusal refusal = Refusal ?? throw new InvalidOperationException("not refused");
        // The message is capped at 500 UTF-16 chars. For example, a 720-char message sends its
        // first 500.
        string message = refusal.Message.Length > 500 ? refusal.Message[..500] : refusal.Message;
        return new Generated.SigningRequestRefuseRequest { Reason = refusal.Reason, Message = message };
    }
}
