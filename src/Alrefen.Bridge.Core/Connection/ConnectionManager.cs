using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Http;
using Alrefen.Bridge.Core.Signing;
using Serilog;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Connection;

/// <summary>
/// Connection with the bridge contract: WebSocket stream with a fallback to long-poll.
///
/// WebSocket: GET /agents/{id}/stream upgrade, heartbeat, each SigningRequest → to the handler.
/// Long-poll: GET /agents/{id}/signing-requests?wait=25 → each SigningRequest → to the handler →
/// repeat; a network/HTTP error → backoff with jitter. ADR 2026-09-agent-desktop-architecture-phase0.md.
///
/// Lifecycle: Start() is non-blocking, StopAsync() cancels and waits for the loop to finish.
/// </summary>
public sealed class ConnectionManager : IAsyncDisposable
{
    // Identical to BRIDGE-SPEC.md and to the ceiling of the server (MAX_LONG_POLL_WAIT_SECONDS).
    private const int LongPollWaitSeconds = 25;

    private readonly Uri _apiBaseUrl;
    private readonly Guid _agentId;
    private readonly string _agentSecret;
    private readonly Ed25519Key _key;
    private readonly ISigningRequestHandler _handler;
    private readonly HttpClient _http;
    private readonly HttpClient? _ownedHttp; // made here when none was handed in; disposed with the manager
    private readonly BackoffPolicy _backoff;
    private readonly ILogger? _logger;
    private readonly ServerClockDrift? _clockDrift;
    private readonly ConnectionTransportOptions _transport;

    private CancellationTokenSource? _cts;
    private Task? _runTask;

    /// <summary>Notifies the UI's status LEDs about the connection mode; ADR 2026-10-ux-states-and-status-leds.md.</summary>
    public event Action<ConnectionState>? StateChanged;

    public ConnectionManager(
        Uri apiBaseUrl,
        Guid agentId,
        string agentSecret,
        Ed25519Key key,
        ISigningRequestHandler handler,
        HttpClient? httpClient = null,
        BackoffPolicy? backoff = null,
        ILogger? logger = null,
        ServerClockDrift? clockDrift = null,
        ConnectionTransportOptions? transport = null)
    {
        _transport = transport ?? new ConnectionTransportOptions();
        _apiBaseUrl = apiBaseUrl;
        _agentId = agentId;
        _agentSecret = agentSecret;
        _key = key;
        _handler = handler;
        _http = httpClient ?? (_ownedHttp = new HttpClient { BaseAddress = apiBaseUrl });
        _backoff = backoff ?? new BackoffPolicy();
        _logger = logger;
        _clockDrift = clockDrift;
    }

    /// <summary>
    /// Estimate of the server drift from this machine's clock; null = no observation yet (observe only).
    /// </summary>
    public ServerClockDrift? ClockDrift => _clockDrift;

    public void Start()
    {
        if (_runTask is not null) return;
        _cts = new CancellationTokenSource();
        _runTask = Task.Run(() => RunAsync(_cts.Token));
    }

    public async ValueTask StopAsync()
    {
        if (_cts is null) return;

        await _cts.CancelAsync().ConfigureAwait(false);
        if (_runTask is not null)
        {
            try { await _runTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected when stopping */ }
        }
        _runTask = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cts?.Dispose();
        _ownedHttp?.Dispose();
    }

    // ------------------------------------------------------------------------- loop

    private async Task RunAsync(CancellationToken ct)
    {
        // On N consecutive failures of the WebSocket upgrade over F seconds —
        // fallback to long-poll + periodic WebSocket retries (every wsRetry + jitter).
        var wsFailures = 0;
        DateTimeOffset? firstWsFailureAt = null;
        var usingLongPoll = false;
        var nextWebSocketRetryAt = DateTimeOffset.MinValue;

        RaiseStateChanged(ConnectionState.Connecting);

        while (!ct.IsCancellationRequested)
        {
            var succeeded = false;
            var triedWebSocket = false;
            try
            {
                if (usingLongPoll && _transport.Clock.GetUtcNow() >= nextWebSocketRetryAt)
                {
                    triedWebSocket = true; // periodic retry while on long-poll
                    _logger?.Information("Alrefen Bridge: retrying the WebSocket upgrade while on long-poll");
                }
                else if (!usingLongPoll)
                {
                    triedWebSocket = true;
                }

                if (triedWebSocket)
                {
                    // the WebSocket handshake succeeded — it's clear, we reset the streak (a session that drops later starts a new one)
                    await RunWebSocketOnceAsync(ct, () => { wsFailures = 0; firstWsFailureAt = null; }).ConfigureAwait(false);
                    // one session per connection (per the spec): if we are on long-poll and the WebSocket served again —
                    // switch back, otherwise we would choose the wrong channel for a new signal later.
                    if (usingLongPoll)
                    {
                        usingLongPoll = false;
                        _logger?.Information("Alrefen Bridge: WebSocket is available again, switching back from long-poll");
                    }
                }
                else
                {
                    await PollOnceAsync(ct).ConfigureAwait(false);
                    // each long-poll request is a normal GET with a response, not a dropped WebSocket (spec).
                    RaiseStateChanged(ConnectionState.ConnectedLongPoll);
                }
                succeeded = true;
            }
            // StopAsync (cancel the token): PollOnceAsync/RunWebSocketOnceAsync re-throw the OperationCanceledException
            // cancel ourselves (filter by ct, not by OperationCanceled) — we end the loop without sleeping in backoff.
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // diagnosable "network flapping" line (name only, no strata info/secrets);
                // ADR 2026-09-26 phase5-10-observability-and-pilot-polish.md
                _logger?.Warning(ex, "Alrefen Bridge connection attempt failed (longPoll={UsingLongPoll}, wsFailures={WsFailures})", usingLongPoll, wsFailures);
                RaiseStateChanged(ConnectionState.Reconnecting);
                if (triedWebSocket && usingLongPoll)
                {
                    // a retry while on long-poll failed — we do not reinforce fallback (idempotent),
                    // we postpone the next retry by wsRetry + jitter.
                    nextWebSocketRetryAt = _transport.Clock.GetUtcNow() + NextRetryDelay();
                }
                else if (triedWebSocket)
                {
                    var now = _transport.Clock.GetUtcNow();
                    wsFailures++;
                    firstWsFailureAt ??= now;
                    if (wsFailures >= _transport.MinFailuresBeforeLongPoll
                        && now - firstWsFailureAt.Value >= _transport.FallbackWindow)
                    {
                        usingLongPoll = true;
                        nextWebSocketRetryAt = now + NextRetryDelay();
                        _logger?.Information("Alrefen Bridge: falling back to long-poll after {Failures} failed WebSocket upgrades over {Span}",
                            wsFailures, now - firstWsFailureAt.Value);
                    }
                }
            }

            if (ct.IsCancellationRequested) break;

            if (succeeded)
            {
                continue; // long-poll: no delay, the next GET immediately
            }

            var delay = _backoff.NextDelay(Math.Max(0, wsFailures - 1));
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private TimeSpan NextRetryDelay() =>
        _transport.WebSocketRetryInterval + TimeSpan.FromMilliseconds(_transport.WebSocketRetryInterval.TotalMilliseconds * 0.2 * Random.Shared.NextDouble());

    private async Task RunWebSocketOnceAsync(CancellationToken ct, Action onConnected)
    {
        var path = $"/v1/agents/{_agentId}/stream";
        var httpUri = new Uri(_apiBaseUrl, path);
        // http(s) → ws(s)
        var wsUri = new UriBuilder(httpUri)
        {
            Scheme = httpUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws"
        }.Uri;

        using var socket = new ClientWebSocket();
        // the handshake GET itself is also an authenticated request (BRIDGE-SPEC.md, "signed request format")
        socket.Options.SetRequestHeader("Authorization", AgentAuthorization.Build(_agentId, _agentSecret));
        // the same transport capabilities as for long-poll — an agent opting into decision processing proxies over the WebSocket session.
        socket.Options.SetRequestHeader("Alrefen-Agent-Capabilities", "decisions-optin-v1");
        // signed by agent (FORMAT.md): verified by the server upon handshake.
        socket.Options.SetRequestHeader("Alrefen-Agent-Signature", AgentSignatureHeader.Build(_key, "GET", path));
        // we read the HTTP response headers of the upgrade (to the point of 101 Switching Protocols) —
        // we selectively observe the Date for ServerClockDrift; it will not read anything else from them.
        if (_clockDrift is not null) socket.Options.CollectHttpResponseDetails = true;

        await socket.ConnectAsync(wsUri, ct).ConfigureAwait(false);

        if (_clockDrift is not null
            && socket.HttpResponseHeaders is { } responseHeaders
            && responseHeaders.TryGetValue("Date", out var dateValues))
        {
            _clockDrift.ObserveHeader(dateValues.FirstOrDefault());
        }
        _logger?.Information("Alrefen Bridge: WebSocket connected");
        onConnected();
        RaiseStateChanged(ConnectionState.ConnectedWebSocket);

        using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var heartbeatTask = SendHeartbeatsAsync(socket, heartbeatCts.Token);

        try
        {
            await ReceiveLoopAsync(socket, ct).ConfigureAwait(false);
        }
        finally
        {
            await heartbeatCts.CancelAsync().ConfigureAwait(false);
            try { await heartbeatTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected shutdown */ }
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            using var messageBuffer = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return;
                messageBuffer.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            var message = JsonSerializer.Deserialize<AgentStreamMessage>(messageBuffer.ToArray(), BridgeJson.Options);
            if (message is AgentStreamSigningRequestMessage withRequest)
            {
                await _handler.HandleAsync(withRequest.Request, ct).ConfigureAwait(false);
            }
        }
    }

    // Below the server's idle timeout: we ping first.
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(20);

    private static async Task SendHeartbeatsAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var heartbeat = JsonSerializer.SerializeToUtf8Bytes<AgentStreamMessage>(new AgentHeartbeatMessage(), BridgeJson.Options);
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(HeartbeatInterval, ct).ConfigureAwait(false);
            if (socket.State != WebSocketState.Open) return;
            await socket.SendAsync(new ArraySegment<byte>(heartbeat), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        var path = $"/v1/agents/{_agentId}/signing-requests";
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{path}?wait={LongPollWaitSeconds}");
        request.Headers.TryAddWithoutValidation("Authorization", AgentAuthorization.Build(_agentId, _agentSecret));
        request.Headers.TryAddWithoutValidation("Alrefen-Agent-Capabilities", "decisions-optin-v1");
        // GET with no body is the same "canonical request for an agent" signature as a heartbeat/WebSocket upgrade.
        request.Headers.TryAddWithoutValidation("Alrefen-Agent-Signature", AgentSignatureHeader.Build(_key, "GET", path));

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

        // observe Date (if there is one) BEFORE processing the errors — we also have drift on the empty/error response.
        if (response.Headers.Date is { } serverDate) _clockDrift?.Observe(serverDate);
        response.EnsureSuccessStatusCode();

        var envelope = await response.Content.ReadFromJsonAsync<SigningRequestListEnvelope>(BridgeJson.Options, ct).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("empty long-poll response body");

        foreach (var signingRequest in envelope.Data)
        {
            await _handler.HandleAsync(signingRequest, ct).ConfigureAwait(false);
        }
    }

    private void RaiseStateChanged(ConnectionState state)
    {
        try { StateChanged?.Invoke(state); }
        catch (Exception ex)
        {
            // the subscriber threw (UI dispatcher/VM) — we don't break the connection loop.
            _logger?.Warning(ex, "Alrefen Bridge: a ConnectionState subscriber threw for {State}", state);
        }
    }
}

/// <summary>
/// Transport policy of the connection: when to fall from the WebSocket upgrade to long-poll and how often to retry
/// the WebSocket while on long-poll. <see cref="Clock"/> — substitutable in tests (we don't wait for N attempts with real backoffs).
/// </summary>
public sealed record ConnectionTransportOptions
{
    /// <summary>Minimum of consecutive failed WebSocket upgrades before the fallback to long-poll.</summary>
    public int MinFailuresBeforeLongPoll { get; init; } = 3;

    /// <summary>Minimum accumulated failures window before the fallback (so that three attempts in a second are not enough).</summary>
    public TimeSpan FallbackWindow { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Base retry period for the WebSocket while on long-poll; plus up to +20% jitter.</summary>
    public TimeSpan WebSocketRetryInterval { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Time source (tests — substitute).</summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;
}
