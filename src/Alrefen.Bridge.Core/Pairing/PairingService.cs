/*
 * Pairs this agent in one POST. A fresh Ed25519 key pair is generated, and its public JWK is sent
 * with the code and agent details. The reply becomes a PairingOutcome: the response and key on
 * success, or the status and any error code and message on refusal.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Http;
using Alrefen.Bridge.Core.Signing;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Pairing;

/// <summary>One-shot pairing against a relier's <c>POST /v1/agents/pair</c> (§14a).</summary>
public sealed class PairingService
{
    private sealed record PairingErrorBody
    {
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string? Code { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string? Message { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string? Title { get; init; }
    }

    private readonly HttpClient _http;

    public PairingService(HttpClient http) => _http = http;

    public async Task<PairingOutcome> PairAsync(
        string code,
        AgentKind kind,
        string name,
        AgentPlatform? platform,
        string version,
        CancellationToken ct = default)
    {
        // A new key is made for each attempt. It leaves this method only inside an Ok outcome, so
        // a refused attempt's key is discarded.
        var keyPair = Ed25519Key.Generate();
        var request = new AgentPairRequest
        {
            Code = code,
            Kind = kind,
            Name = name,
            Platform = platform,
            Version = version,
            PublicKeyJwk = keyPair.ToJwk(),
        };

        using var http = await _http.PostAsJsonAsync("/v1/agents/pair", request, BridgeJson.Options, ct).ConfigureAwait(false);
        if (http.IsSuccessStatusCode)
        {
            // A success status with a null JSON body throws instead of returning a failed outcome.
            var response = await http.Content.ReadFromJsonAsync<AgentPairResponse>(BridgeJson.Options, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("empty pairing response body");
            return PairingOutcome.Ok(response, keyPair);
        }

        string? errorCode = null;
        string? errorMessage = null;
        // A refusal body that is not JSON leaves both fields null, and the outcome still carries
        // the status code.
        try
        {
            var body = await http.Content.ReadFromJsonAsync<PairingErrorBody>(BridgeJson.Options, ct).ConfigureAwait(false);
            errorCode = body?.Code;
            errorMessage = body?.Message ?? body?.Title;
        }
        catch (JsonException)
        {
            // Leave both null.
        }

        return PairingOutcome.Failed(http.StatusCode, errorCode, errorMessage);
    }
}
