/*
 * Holds a signing request's fields, all set once through the constructor without checks, and a
 * mutable set of options for verifying requests.
 */
namespace Alrefen.Signing;

public sealed class SigningRequestData
{
    public SigningRequestData(
        string id,
        string purpose,
        string cls,
        string environment,
        string certificateSerial,
        string signingInput,
        string payload,
        string requestTimestamp,
        DateTimeOffset expiresAt)
    {
        Id = id;
        Purpose = purpose;
        Class = cls;
        Environment = environment;
        CertificateSerial = certificateSerial;
        SigningInput = signingInput;
        Payload = payload;
        RequestTimestamp = requestTimestamp;
        ExpiresAt = expiresAt;
    }

    public string Id { get; }

    public string Purpose { get; }

    public string Class { get; }

    public string Environment { get; }

    public string CertificateSerial { get; }

    public string SigningInput { get; }

    public string Payload { get; }

    public string RequestTimestamp { get; }

    public DateTimeOffset ExpiresAt { get; }
}

public sealed class RequestVerificationOptions
{
    /// <summary>
    /// Defaults to four minutes; the drift bound below defaults to one minute, and
    /// RequireKnownServerDrift starts as false.
    /// </summary>
    public TimeSpan MaxRequestAge { get; set; } = TimeSpan.FromSeconds(240);

    public TimeSpan MaxServerDrift { get; set; } = TimeSpan.FromSeconds(60);

    public bool RequireKnownServerDrift { get; set; }

    public JwsHeaderSource? HeaderSource { get; set; }
}
