/*
 * Carries one signing request from claim to outcome. HandleAsync posts a claim and asks the
 * signing engine for a result only if the claim succeeded. It then posts either the signed
 * artifact or a refusal to that request's endpoint. Every call goes through SendAsync, which adds
 * the agent's authorization, capability and Ed25519 signature headers, so all three posts share
 * one credential set and one HttpClient. Non-success responses and unexpected exceptions are
 * logged, not retried; only cancellation of the caller's token is rethrown.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Http;
using Alrefen.Bridge.Core.Signing;
using Alrefen.Bridge.Core.Signing.Engine;
using Serilog;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Connection;

/// <summary>
/// One signing request from the eFaktura app, end to end, driven from the bridge: claim it,
/// drive it through a <see cref="ISigningEngine"/>, then either submit the signed artifact
/// or refuse with a reason the bridge already produced.
/// </summary>
public sealed class SigningRequestHandler : ISigningRequestHandler
{
    private readonly Guid _agentId;
    private readonly string _agentSecret;
    private readonly Ed25519Key _key;
    private readonly ISigningEngine _engine;
    private readonly HttpClient _http;
    private readonly ILogger? _logger;

    public SigningRequestHandler(
        Uri apiBaseUrl,
        Guid agentId,
        string agentSecret,
        Ed25519Key key,
        ISigningEngine engine,
        HttpClient? httpClient = null,
        ILogger? logger = null)
    {
        _agentId = agentId;
        _agentSecret = agentSecret;
        _key = key;
        _engine = engine;
        // A supplied client is used as is and apiBaseUrl is then ignored. Every path here is
        // relative, so that client needs its own BaseAddress or HttpClient throws when sending.
        _http = httpClient ?? new HttpClient { BaseAddress = apiBaseUrl };
        _logger = logger;
    }

    public async Task HandleAsync(SigningRequest request, CancellationToken ct)
    {
        try
        {
            if (!await ClaimAsync(request, ct).ConfigureAwait(false))
            {
                // Already claimed, expired or gone: another device, or another
                // connection of ours, has it. Not an error.
                return;
            }

            // The engine alone decides between signing and refusing; its result is converted into
            // exactly one of the two request bodies below.
            var result = await _engine.Sign(request, ct).ConfigureAwait(false);
            if (result.IsSigned)
            {
                await SubmitSignatureAsync(request, result.ToSubmitRequest(), ct).ConfigureAwait(false);
            }
            else
            {
                await RefuseAsync(request, result.ToRefuseRequest(), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The connection is going away; the claim expires and another agent
            // takes the request from there.
            throw;
        }
        catch (Exception ex)
        {
            // An engine bug must not take the connection down with it.
            _logger?.Error(ex, "Unexpected failure handling signing request {RequestId} ({Purpose})",
                request.Id, request.Purpose);
        }
    }

    private async Task<bool> ClaimAsync(SigningRequest request, CancellationToken ct)
    {
        var path = $"/v1/signing-requests/{request.Id}/claim";
        // The claim carries no content, but SendAsync still signs it, over an empty byte array.
        using var response = await SendAsync(HttpMethod.Post, path, body: null, ct).ConfigureAwait(false);
        // Any non-success status, such as a conflict or not-found, is treated the same: log and
        // skip signing.
        if (response.IsSuccessStatusCode)
        {
            return true;
        }

        _logger?.Warning(
            "Could not claim signing request {RequestId} ({Purpose}): {StatusCode}; not signing",
            request.Id, request.Purpose, (int)response.StatusCode);
        return false;
    }

    private async Task SubmitSignatureAsync(
        SigningRequest request, SignatureSubmitRequest body, CancellationToken ct)
    {
        var path = $"/v1/signing-requests/{request.Id}/signature";
        var content = JsonSerializer.SerializeToUtf8Bytes(body, BridgeJson.Options);
        // A rejected submit is only logged; the request is neither refused nor retried here, so
        // the outcome is left to the server.
        using var response = await SendAsync(HttpMethod.Post, path, content, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            _logger?.Information(
                "Submitted signature for request {RequestId} ({Purpose})", request.Id, request.Purpose);
        }
        else
        {
            _logger?.Warning(
                "Signature submit failed for request {RequestId} ({Purpose}): {StatusCode}",
                request.Id, request.Purpose, (int)response.StatusCode);
        }
    }

    private async Task RefuseAsync(
        SigningRequest request, SigningRequestRefuseRequest body, CancellationToken ct)
    {
        var path = $"/v1/signing-requests/{request.Id}/refuse";
        var content = JsonSerializer.SerializeToUtf8Bytes(body, BridgeJson.Options);
        // A failed refusal is likewise only logged, with the engine's reason included so it can be
        // traced.
        using var response = await SendAsync(HttpMethod.Post, path, content, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _logger?.Warning(
                "Refuse failed for request {RequestId} ({Purpose}, {Reason}): {StatusCode}",
                request.Id, request.Purpose, body.Reason, (int)response.StatusCode);
        }
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, byte[]? body, CancellationToken ct)
    {
        // A null body is signed as zero bytes, so the signature header is always built, with or
        // without content.
        var content = body ?? [];
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            // The exact serialized bytes go out unchanged, so the body the server receives matches
            // the bytes passed to the signature.
            request.Content = new ByteArrayContent(content);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
            {
                CharSet = Encoding.UTF8.WebName,
            };
        }

        request.Headers.TryAddWithoutValidation(
            "Authorization", AgentAuthorization.Build(_agentId, _agentSecret));
        request.Headers.TryAddWithoutValidation(
            "Alrefen-Agent-Capabilities", "decisions-optin-v1");
        // The signature covers the HTTP method name, the relative path as sent and the body bytes.
        // Changing any of these after this line would make the header disagree with the request.
        request.Headers.TryAddWithoutValidation(
            "Alrefen-Agent-Signature",
            AgentSignatureHeader.Build(_key, method.Method, path, content));

        // The request message is disposed when this method returns; the response is handed back,
        // and each caller disposes it through using.
        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }
}
