/*
 * Posts a certificate registration as signed JSON and turns every reply into a
 * CertificateRegistrationOutcome instead of an exception. This covers success, HTTP error
 * statuses, network failures and timeouts. The request body is serialized once to bytes, and those
 * same bytes are both sent and passed to the signature builder. An error reply is read as a
 * problem body, which supplies the code and the first non-null of detail, message and title.
 * ReadFromJsonAsyncSafe turns malformed JSON into null, so an unreadable reply body never aborts
 * the outcome.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Http;
using Alrefen.Bridge.Core.Signing;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Registration;

/// <summary>HTTP client for certificate registration (POST /v1/agents/{id}/certificates).</summary>
public sealed class CertificateRegistrationClient
{
    private readonly HttpClient _http;
    private readonly Guid _agentId;
    private readonly string _agentSecret;
    private readonly Ed25519Key _key;

    public CertificateRegistrationClient(
        HttpClient http,
        Guid agentId,
        string agentSecret,
        Ed25519Key key)
    {
        _http = http;
        _agentId = agentId;
        _agentSecret = agentSecret;
        _key = key;
    }

    public async Task<CertificateRegistrationOutcome> RegisterAsync(
        AgentCertificateRegisterRequest request,
        CancellationToken ct = default)
    {
        var pathAndQuery = $"/v1/agents/{_agentId}/certificates";
        // The bytes are serialized once, before the request is built, so the body that is sent and
        // the body that is signed are the same array.
        var body = JsonSerializer.SerializeToUtf8Bytes(request, BridgeJson.Options);

        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, pathAndQuery);
            // The content is set as raw bytes with an explicit JSON content type, rather than
            // being serialized again, so the wire body stays identical to the signed bytes.
            message.Content = new ByteArrayContent(body);
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
            {
                CharSet = Encoding.UTF8.WebName,
            };
            message.Headers.TryAddWithoutValidation(
                "Authorization",
                AgentAuthorization.Build(_agentId, _agentSecret));
            message.Headers.TryAddWithoutValidation(
                "Alrefen-Agent-Capabilities",
                "decisions-optin-v1");
            message.Headers.TryAddWithoutValidation(
                "Alrefen-Agent-Signature",
                AgentSignatureHeader.Build(_key, "POST", pathAndQuery, body));

            using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // The view may be null if the success body is not valid JSON, and Success is still
                // true in that case.
                var view = await response.Content.ReadFromJsonAsyncSafe<AgentCertificateView>(ct)
                    .ConfigureAwait(false);
                return new CertificateRegistrationOutcome(
                    Success: true,
                    View: view,
                    StatusCode: response.StatusCode);
            }

            // For an error such as {"title":"Conflict","detail":"x"}, the message is "x". If the
            // error body is not JSON, problem is null, both error fields are null and only
            // StatusCode remains.
            var problem = await response.Content.ReadFromJsonAsyncSafe<ProblemBody>(ct).ConfigureAwait(false);
            return new CertificateRegistrationOutcome(
                Success: false,
                StatusCode: response.StatusCode,
                ErrorCode: problem?.Code,
                ErrorMessage: problem?.Detail ?? problem?.Message ?? problem?.Title);
        }
        catch (HttpRequestException ex)
        {
            // Failures such as a refused connection end up here. They produce the code "network"
            // and no StatusCode.
            return new CertificateRegistrationOutcome(
                Success: false,
                ErrorCode: "network",
                ErrorMessage: ex.Message);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // This filter separates an HttpClient timeout from caller cancellation. If the
            // caller's token was cancelled, the exception propagates; otherwise the exception is
            // reported as "timeout".
            return new CertificateRegistrationOutcome(
                Success: false,
                ErrorCode: "timeout",
                ErrorMessage: ex.Message);
        }
    }

    /// <summary>
    /// Only these four fields are read from an error reply, and any other properties are ignored.
    /// </summary>
    private sealed record ProblemBody
    {
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string? Code { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("detail")]
        public string? Detail { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string? Message { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string? Title { get; init; }
    }
}

internal static class HttpContentJsonExtensions
{
    /// <summary>
    /// Only a JsonException becomes null. Other failures, such as cancellation or I/O errors, still
    /// propagate to the caller.
    /// </summary>
    public static async Task<T?> ReadFromJsonAsyncSafe<T>(this HttpContent content, CancellationToken ct)
        where T : class
    {
        try
        {
            return await content.ReadFromJsonAsync<T>(BridgeJson.Options, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
