/*
 * Fetches this agent's unattended-operation policy with a signed GET and reduces the JSON reply to
 * two booleans. Each public method calls FetchAsync, which makes its own request, so nothing is
 * cached between calls. The two single-flag methods each cost a full round trip, and
 * GetPolicyAsync returns both flags from one reply. The fields are set once in the constructor and
 * only read afterwards.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Http;
using Alrefen.Bridge.Core.Signing;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Policy;

/// <summary>Fetches agent policy from GET /v1/agents/{agentId}/policy.</summary>
public sealed class AgentPolicyClient : IServerPolicySource
{
    private readonly HttpClient _http;
    private readonly Guid _agentId;
    private readonly string _agentSecret;
    private readonly Ed25519Key _key;

    public AgentPolicyClient(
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

    public async Task<bool> IsUnattendedWriteAllowedAsync(CancellationToken ct)
    {
        // Each call makes a fresh GET, and the decisions flag from the same reply is thrown away.
        var (write, _) = await FetchAsync(ct).ConfigureAwait(false);
        return write;
    }

    public async Task<bool> IsUnattendedDecisionsAllowedAsync(CancellationToken ct)
    {
        var (_, decisions) = await FetchAsync(ct).ConfigureAwait(false);
        return decisions;
    }

    /// <summary>Both unattended flags from one GET.</summary>
    public async Task<(bool UnattendedWrite, bool UnattendedDecisions)> GetPolicyAsync(CancellationToken ct) =>
        await FetchAsync(ct).ConfigureAwait(false);

    private async Task<(bool UnattendedWrite, bool UnattendedDecisions)> FetchAsync(CancellationToken ct)
    {
        var pathAndQuery = $"/v1/agents/{_agentId}/policy";
        using var message = new HttpRequestMessage(HttpMethod.Get, pathAndQuery);
        // The signature header is built from the same pathAndQuery string used as the request URI,
        // with no body because this is a GET.
        message.Headers.TryAddWithoutValidation(
            "Authorization",
            AgentAuthorization.Build(_agentId, _agentSecret));
        message.Headers.TryAddWithoutValidation(
            "Alrefen-Agent-Capabilities",
            "decisions-optin-v1");
        message.Headers.TryAddWithoutValidation(
            "Alrefen-Agent-Signature",
            AgentSignatureHeader.Build(_key, "GET", pathAndQuery));

        using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException instead of returning false, and a reply
        // that is not valid JSON makes Parse throw a JsonException.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A root that is valid JSON but not an object, such as an array or null, gives (false,
        // false).
        if (root.ValueKind != JsonValueKind.Object)
        {
            return (false, false);
        }

        return (IsTrue(root, "unattendedWrite"), IsTrue(root, "unattendedDecisions"));
    }

    /// <summary>
    /// Only the JSON literal true counts. A missing property, false, the string "true" or the
    /// number 1 all give false.
    /// </summary>
    private static bool IsTrue(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) &&
        e.ValueKind == JsonValueKind.True;
}
