/*
 * Shared test fixtures: one SoftHSM token per run, made lazily with two certificates under a fixed
 * PIN, and a PKCS#11 provider loaded over it. Requests builds read and send requests, signed by a
 * SoftHSM certificate or by a throwaway self-signed one. The prompt, confirmation and drift
 * doubles return fixed answers and record what the engine asked.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Policy;
using Alrefen.Bridge.Core.Signing.Engine;
using Alrefen.Bridge.Core.Signing.Pkcs11;
using Alrefen.Bridge.Core.Signing.Tokens;
using Alrefen.Stubs.Api;
using Alrefen.Stubs.SoftHsm;

namespace Alrefen.Bridge.Tests;

/// <summary>Tests that share the one SoftHSM token of this run; PKCS#11 logins are per process, so they run one at a time.</summary>
[CollectionDefinition("SoftHSM")]
public sealed class SoftHsmCollection;

public static class SoftHsm
{
    public const string Pin = "1234";

    /// <summary>
    /// Lazy makes the token once per process in a unique temp directory; index 0 is the plain
    /// certificate and index 1 the qualified one.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<X509Certificate2>> Made = new(() =>
        SoftHsmTokenMaker.Create(Path.Combine(Path.GetTempPath(), "alrefen-softhsm-" + Guid.NewGuid().ToString("N")), Pin));

    public static X509Certificate2 Plain => Made.Value[0];

    public static X509Certificate2 Qualified => Made.Value[1];

    public static Pkcs11ModuleEntry Module => new()
    {
        Id = "softhsm", Vendor = "SoftHSM", Path = SoftHsmTokenMaker.ModulePath, KeyProtection = KeyProtection.Software, Verified = false,
    };

    public static ITokenProvider Provider()
    {
        // Forces the token to be created before the module is loaded, so the provider finds it.
        _ = Made.Value;
        return Pkcs11TokenProvider.Load(Module);
    }

    /// <summary>
    /// Lower-case hex of SHA-256 over the DER bytes; tests use it both as the binding value and as
    /// the thumbprint ServerJwsCheck expects.
    /// </summary>
    public static string Sha256(X509Certificate2 certificate) => Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
}

public static class Requests
{
    /// <summary>
    /// The RSA key is disposed once the certificate exists; requests use only the certificate's
    /// RawData.
    /// </summary>
    private static readonly Lazy<X509Certificate2> Software = new(() =>
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Software Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    });

    public static SigningRequest Read(X509Certificate2? certificate = null) =>
        Compose(SigningRequestPurpose.Status, new JsonObject { ["euid"] = "EU-1", ["dateFrom"] = "2026-01-01" }, certificate);

    public static SigningRequest Send(X509Certificate2? certificate = null) =>
        Compose(SigningRequestPurpose.Send, new JsonObject { ["document"] = new JsonObject { ["header"] = new JsonObject { ["docNumber"] = "INV-7" } } }, certificate);

    /// <summary>
    /// Uses a fixed GUID and a three-minute span, and defaults to the Test environment and the
    /// current UTC time.
    /// </summary>
    public static SigningRequest Compose(SigningRequestPurpose purpose, JsonObject fields, X509Certificate2? certificate = null,
        SigningEnvironment environment = SigningEnvironment.Test, DateTimeOffset? now = null) =>
        RequestComposer.Compose(Guid.Parse("8a4d1c52-6f0e-4e3b-9c1a-2b7f5e9d0a11"), (certificate ?? Software.Value).RawData, purpose,
            environment, fields, now ?? DateTimeOffset.UtcNow, TimeSpan.FromMinutes(3));
}

/// <summary>Answers each PIN prompt with the next scripted PIN (null = cancel) and records the prompts.</summary>
public sealed class ScriptedPinPrompt(params string?[] pins) : IPinPrompt
{
    private int _next;

    public List<PinPromptContext> Prompts { get; } = [];

    public Task<SecureString?> RequestPinAsync(PinPromptContext context, CancellationToken ct)
    {
        Prompts.Add(context);
        // Once the script runs out, every further prompt gets null, which is the same as a cancel.
        var pin = _next < pins.Length ? pins[_next++] : null;
        if (pin is null)
        {
            return Task.FromResult<SecureString?>(null);
        }

        var secure = new SecureString();
        foreach (var c in pin)
        {
            secure.AppendChar(c);
        }

        return Task.FromResult<SecureString?>(secure);
    }
}

public sealed class FixedConfirmation(bool answer) : IConfirmationPrompt
{
    public int Asked { get; private set; }

    public Task<bool> ConfirmAsync(SigningRequest request, ParsedPayload payload)
    {
        // Counts calls so tests can check how many times confirmation was sought.
        Asked++;
        return Task.FromResult(answer);
    }
}

public sealed class KnownDrift(TimeSpan? drift) : IServerClockDrift
{
    public TimeSpan? CurrentDrift => drift;
}
