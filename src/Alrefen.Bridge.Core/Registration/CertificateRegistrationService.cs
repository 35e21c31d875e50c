/*
 * Registers a company's bound certificate with the server. It looks up the bound thumbprint, finds
 * the certificate through the proof source, and builds a JWS-style signing input from a header
 * over the certificate DER and a JSON payload of agent id, company id and current Unix time. The
 * proof source then signs that input, and the DER plus the compact proof are posted through the
 * client. Each failing stage maps to its own CertificateRegistrationState instead of throwing. The
 * binding store is updated only on the AlreadyRegistered outcome branch, and RegisterPendingAsync
 * runs companies one after another.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Signing.Tokens;
using Alrefen.Signing;
using Serilog;

namespace Alrefen.Bridge.Core.Registration;

/// <summary>
/// Orchestrates registration of bound certificates: build server proof content, sign via token, POST.
/// </summary>
public sealed class CertificateRegistrationService
{
    private readonly Guid _agentId;
    private readonly CompanyCertificateBindings _bindings;
    private readonly ICertificateProofSource _proofSource;
    private readonly CertificateRegistrationClient _client;
    private readonly TimeProvider _time;
    private readonly ILogger? _logger;

    public CertificateRegistrationService(
        Guid agentId,
        CompanyCertificateBindings bindings,
        ICertificateProofSource proofSource,
        CertificateRegistrationClient client,
        TimeProvider? time = null,
        ILogger? logger = null)
    {
        _agentId = agentId;
        _bindings = bindings;
        _proofSource = proofSource;
        _client = client;
        _logger = logger;
        // A supplied TimeProvider sets the "t" value in the proof, and null falls back to the
        // system clock.
        _time = time ?? TimeProvider.System;
    }

    public async Task<CertificateRegistrationResult> RegisterAsync(
        Guid companyId,
        CancellationToken ct = default)
    {
        // A null thumbprint means the company has no binding, so the method stops before the proof
        // source is touched.
        var thumbprint = _bindings.GetBoundCertificateSha256(companyId);
        if (thumbprint is null)
        {
            return new CertificateRegistrationResult(companyId, CertificateRegistrationState.NotBound);
        }

        var certificate = _proofSource.FindCertificate(thumbprint);
        if (certificate is null)
        {
            // A binding exists, but the proof source cannot find a certificate with that
            // thumbprint.
            return new CertificateRegistrationResult(companyId, CertificateRegistrationState.TokenNotPresent);
        }

        var der = certificate.Certificate.RawData;
        var proofContent = new Dictionary<string, object?>
        {
            ["agentId"] = _agentId.ToString(),
            ["companyId"] = companyId.ToString(),
            ["t"] = _time.GetUtcNow().ToUnixTimeSeconds(),
        };

        // The signing input is base64url(header) + "." + base64url(UTF-8 payload JSON). Every
        // character is ASCII, so the ASCII encoding loses nothing. The same string is later passed
        // to Compact together with the signature, so the proof that is sent carries exactly what
        // was signed.
        var signingInput = $"{Base64UrlCodec.Encode(JwsHeaders.ComposeHeader(der))}.{Base64UrlCodec.EncodeUtf8(JsonSerializer.Serialize(proofContent))}";
        var (signature, refusal) = await _proofSource
            .SignProofAsync(thumbprint, Encoding.ASCII.GetBytes(signingInput), ct)
            .ConfigureAwait(false);

        // If there is no signature, a refusal of kind UserCancelled maps to PinRequired. Any other
        // kind, or a null refusal, maps to SigningFailed.
        if (signature is null)
        {
            _logger?.Warning(
                "Certificate registration for company {CompanyId}: signing the proof failed: {Kind}",
                companyId,
                refusal?.Kind);
            return new CertificateRegistrationResult(
                companyId,
                refusal?.Kind == Alrefen.Signing.SignFailureKind.UserCancelled
                    ? CertificateRegistrationState.PinRequired
                    : CertificateRegistrationState.SigningFailed,
                ErrorMessage: refusal?.Message);
        }

        var request = new AgentCertificateRegisterRequest
        {
            CertificateDer = Convert.ToBase64String(der),
            CompanyId = companyId,
            Proof = JwsHeaders.Compact(signingInput, signature),
        };

        var outcome = await _client.RegisterAsync(request, ct).ConfigureAwait(false);
        // Only this branch marks the binding registered and returns Registered. Every other
        // outcome becomes ServerRefused. The log falls back to "existing" when no view came back.
        if (outcome.AlreadyRegistered)
        {
            _bindings.MarkRegistered(companyId, thumbprint);
            _logger?.Information(
                "Certificate registered with the server for company {CompanyId} (status {Status})",
                companyId,
                outcome.View?.Status ?? "existing");
            return new CertificateRegistrationResult(
                companyId,
                CertificateRegistrationState.Registered,
                StatusCode(outcome.StatusCode));
        }

        _logger?.Warning(
            "Certificate registration for company {CompanyId} refused: {Status} {Code}",
            companyId,
            StatusCode(outcome.StatusCode),
            outcome.ErrorCode);
        // For the client's network or timeout outcomes, HttpStatus is null and ErrorCode is
        // "network" or "timeout".
        return new CertificateRegistrationResult(
            companyId,
            CertificateRegistrationState.ServerRefused,
            StatusCode(outcome.StatusCode),
            outcome.ErrorCode,
            outcome.ErrorMessage);
    }

    /// <summary>
    /// Registers every binding not yet registered with the server.
    /// </summary>
    public async Task<IReadOnlyList<CertificateRegistrationResult>> RegisterPendingAsync(
        CancellationToken ct = default)
    {
        var results = new List<CertificateRegistrationResult>();
        // ToList fixes the set of unregistered bindings before the loop starts, even though
        // RegisterAsync marks bindings registered along the way.
        foreach (var binding in _bindings.ListBindings().Where(b => !b.Registered).ToList())
        {
            // Cancellation is checked between companies. A refused or failed company is recorded
            // as a result, and the loop moves on to the next one.
            ct.ThrowIfCancellationRequested();
            results.Add(await RegisterAsync(binding.CompanyId, ct).ConfigureAwait(false));
        }

        return results;
    }

    /// <summary>
    /// Converts the status to its numeric code, for example HttpStatusCode.Conflict becomes 409,
    /// and null stays null.
    /// </summary>
    private static int? StatusCode(HttpStatusCode? status) => (int?)status;
}
