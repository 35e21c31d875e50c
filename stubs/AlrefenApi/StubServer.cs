// Stand-in for the Alrefen API server: the agent API the bridge calls (every call signed by the
// agent and checked here), and a small unsigned /stub API for the person running it.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography.X509Certificates;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Http;
using Alrefen.Signing;

namespace Alrefen.Stubs.Api;

public static class StubServer
{
    public const string RefuseWebSocketOption = "--refuse-websocket";

    /// <summary>Builds the server; <c>--refuse-websocket</c> refuses the stream upgrade, <c>--tenant FILE</c> names the tenant.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args.Where(a => a != RefuseWebSocketOption).ToArray());
        var tenantPath = builder.Configuration["tenant"] ?? Path.Combine(AppContext.BaseDirectory, "tenant.json");
        var tenant = JsonSerializer.Deserialize<TenantFile>(File.ReadAllText(tenantPath))!;
        builder.Services.AddSingleton(new StubState(tenant, args.Contains(RefuseWebSocketOption)));
        builder.WebHost.UseShutdownTimeout(TimeSpan.FromSeconds(1)); // open streams and long-polls do not hold up a stop
        var app = builder.Build();
        app.UseWebSockets();
        app.Use(AuthenticateAgentAsync);
        MapAgentApi(app);
        MapFiscalApi(app);
        MapStubApi(app);
        return app;
    }

    private static IResult Json(object value, int status = 200) => Results.Json(value, BridgeJson.Options, statusCode: status);

    private static IResult Problem(int status, string code, string detail) =>
        Results.Json(new { code, message = detail, detail }, statusCode: status);

    private static StubAgent AgentOf(HttpContext http) => (StubAgent)http.Items["agent"]!;

    // Every /v1 call but pairing: Authorization, capabilities and the Ed25519 request signature.
    private static async Task AuthenticateAgentAsync(HttpContext http, RequestDelegate next)
    {
        var path = http.Request.Path.ToUriComponent();
        if (!path.StartsWith("/v1/", StringComparison.Ordinal) || path == "/v1/agents/pair")
        {
            await next(http);
            return;
        }

        var state = http.RequestServices.GetRequiredService<StubState>();
        http.Request.EnableBuffering();
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer);
        http.Request.Body.Position = 0;

        var authorization = http.Request.Headers.Authorization.ToString();
        var credentials = authorization.StartsWith("Agent ", StringComparison.Ordinal) ? authorization[6..].Split('.', 2) : [];
        StubAgent? agent = null;
        if (credentials.Length == 2 && Guid.TryParse(credentials[0], out var agentId))
        {
            lock (state.Gate)
            {
                agent = state.Agents.GetValueOrDefault(agentId);
            }
        }

        if (agent is null
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(credentials[1]), Encoding.UTF8.GetBytes(agent.Secret))
            || string.IsNullOrWhiteSpace(http.Request.Headers["Alrefen-Agent-Capabilities"])
            || !AgentRequestSignature.Verify(http.Request.Headers[AgentRequestSignature.HeaderName].ToString(), agent.PublicKey,
                http.Request.Method, path, buffer.ToArray()))
        {
            http.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        if (path.StartsWith("/v1/agents/", StringComparison.Ordinal) && path.Split('/')[3] != agent.Id.ToString())
        {
            http.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        http.Items["agent"] = agent;
        await next(http);
    }

    private static void MapAgentApi(WebApplication app)
    {
        app.MapPost("/v1/agents/pair", (AgentPairRequest body, StubState state) =>
        {
            var code = body.Code.Trim();
            if (!state.Tenant.PairingCodes.Contains(code, StringComparer.OrdinalIgnoreCase))
            {
                return Problem(400, "invalid_code", "The pairing code is not valid.");
            }

            if (body.PublicKeyJwk is not { Kty: "OKP", Crv: "Ed25519" } jwk
                || !Base64UrlCodec.TryDecodeCanonical(jwk.X, out var publicKey) || publicKey.Length != 32)
            {
                return Problem(400, "invalid_key", "publicKeyJwk must be an Ed25519 public key.");
            }

            var agent = new StubAgent
            {
                Id = Guid.NewGuid(),
                Secret = Base64UrlCodec.Encode(RandomNumberGenerator.GetBytes(32)),
                PublicKey = publicKey,
                Name = body.Name,
            };
            lock (state.Gate)
            {
                state.Agents[agent.Id] = agent;
            }

            return Json(new AgentPairResponse
            {
                AgentId = agent.Id,
                AgentSecret = agent.Secret,
                TenantName = state.Tenant.Name,
                Companies = state.Tenant.Companies,
            });
        });

        app.MapGet("/v1/agents/{agentId:guid}/stream", async (HttpContext http, StubState state) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
            {
                return Problem(400, "websocket_required", "This endpoint takes a WebSocket upgrade.");
            }

            if (state.RefuseWebSocket)
            {
                return Problem(503, "websocket_refused", "WebSocket upgrades are refused (--refuse-websocket).");
            }

            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            var receiving = ReceiveUntilCloseAsync(socket, http.RequestAborted);
            var sent = new HashSet<Guid>();
            while (socket.State == WebSocketState.Open && !receiving.IsCompleted)
            {
                var changed = state.Changed;
                foreach (var request in state.Pending(DateTimeOffset.UtcNow).Where(r => sent.Add(r.Id)))
                {
                    var message = JsonSerializer.SerializeToUtf8Bytes<AgentStreamMessage>(
                        new AgentStreamSigningRequestMessage { Request = request }, BridgeJson.Options);
                    await socket.SendAsync(message, WebSocketMessageType.Text, endOfMessage: true, http.RequestAborted);
                }

                await Task.WhenAny(changed, receiving, Task.Delay(TimeSpan.FromSeconds(1)));
            }

            return Results.Empty;
        });

        app.MapGet("/v1/agents/{agentId:guid}/signing-requests", async (int? wait, StubState state, CancellationToken ct) =>
        {
            var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(wait ?? 0, 0, 25));
            while (true)
            {
                var changed = state.Changed;
                var pending = state.Pending(DateTimeOffset.UtcNow);
                var left = deadline - DateTimeOffset.UtcNow;
                if (pending.Count > 0 || left <= TimeSpan.Zero)
                {
                    return Json(new SigningRequestListEnvelope { Data = pending });
                }

                await Task.WhenAny(changed, Task.Delay(left, ct));
            }
        });

        app.MapPost("/v1/signing-requests/{id:guid}/claim", (Guid id, HttpContext http, StubState state) =>
        {
            lock (state.Gate)
            {
                if (!state.Requests.TryGetValue(id, out var record))
                {
                    return Problem(404, "not_found", "No such signing request.");
                }

                if (record.State == SigningRequestState.Pending && DateTimeOffset.UtcNow >= record.Request.ExpiresAt)
                {
                    record.State = SigningRequestState.Expired;
                }

                if (record.State != SigningRequestState.Pending)
                {
                    return Problem(record.State == SigningRequestState.Expired ? 410 : 409, "not_claimable", $"The request is {record.State}.");
                }

                record.State = SigningRequestState.Claimed;
                record.ClaimedBy = AgentOf(http).Id;
                return Json(record.Request);
            }
        });

        app.MapPost("/v1/signing-requests/{id:guid}/signature", (Guid id, SignatureSubmitRequest body, HttpContext http, StubState state) =>
        {
            lock (state.Gate)
            {
                if (ClaimedBy(state, id, AgentOf(http)) is not { } record)
                {
                    return Problem(409, "not_claimed", "The request is not claimed by this agent.");
                }

                var certificate = state.RegisteredCertificates.GetValueOrDefault(record.Request.CompanyId);
                record.Jws = body.Jws;
                record.Verdict = certificate is null
                    ? "certificate_mismatch"
                    : ServerJwsCheck.Verify(body.Jws, record.Request.Payload, CertificateRules.Sha256ThumbprintHex(certificate));
                if (record.Verdict != "ok")
                {
                    return Problem(422, record.Verdict, "The signature does not pass the server check.");
                }

                record.State = SigningRequestState.Signed;
                return Json(new SignatureSubmitResponse { State = "signed" });
            }
        });

        app.MapPost("/v1/signing-requests/{id:guid}/refuse", (Guid id, SigningRequestRefuseRequest body, HttpContext http, StubState state) =>
        {
            lock (state.Gate)
            {
                if (ClaimedBy(state, id, AgentOf(http)) is not { } record)
                {
                    return Problem(409, "not_claimed", "The request is not claimed by this agent.");
                }

                record.State = SigningRequestState.Refused;
                record.RefusalReason = body.Reason;
                record.RefusalMessage = body.Message;
                return Json(new SigningRequestRefuseResponse { Ok = true });
            }
        });

        app.MapGet("/v1/agents/{agentId:guid}/policy", (HttpContext http) =>
        {
            var agent = AgentOf(http);
            return Json(new AgentPolicyResponse { UnattendedWrite = agent.UnattendedWrite, UnattendedDecisions = agent.UnattendedDecisions });
        });

        app.MapPost("/v1/agents/{agentId:guid}/certificates", (AgentCertificateRegisterRequest body, HttpContext http, StubState state) =>
        {
            if (!state.Tenant.Companies.Any(c => c.Id == body.CompanyId))
            {
                return Problem(404, "unknown_company", "The company is not one of this tenant's.");
            }

            if (ProofProblem(body, AgentOf(http).Id) is { } detail)
            {
                return Problem(400, "invalid_proof", detail);
            }

            var der = Convert.FromBase64String(body.CertificateDer);
            lock (state.Gate)
            {
                if (state.RegisteredCertificates.TryGetValue(body.CompanyId, out var existing) && existing.AsSpan().SequenceEqual(der))
                {
                    return Problem(409, "already_registered", "This certificate is registered for the company already.");
                }

                state.RegisteredCertificates[body.CompanyId] = der;
            }

            return Results.Json(new { status = "registered", companyId = body.CompanyId, certificateSha256 = CertificateRules.Sha256ThumbprintHex(der) },
                statusCode: 201);
        });
    }

    private static StubRequest? ClaimedBy(StubState state, Guid id, StubAgent agent) =>
        state.Requests.GetValueOrDefault(id) is { State: SigningRequestState.Claimed } record && record.ClaimedBy == agent.Id ? record : null;

    /// <summary>Why the proof does not hold: a JWS over {agentId, companyId, t} whose x5c is the posted certificate.</summary>
    private static string? ProofProblem(AgentCertificateRegisterRequest body, Guid agentId)
    {
        try
        {
            var der = Convert.FromBase64String(body.CertificateDer);
            var parts = body.Proof.Split('.');
            if (parts.Length != 3)
            {
                return "the proof is not a compact JWS";
            }

            using var header = JsonDocument.Parse(Base64UrlCodec.Decode(parts[0]));
            if (header.RootElement.GetProperty("alg").GetString() != "RS256"
                || !Convert.FromBase64String(header.RootElement.GetProperty("x5c")[0].GetString()!).AsSpan().SequenceEqual(der))
            {
                return "the proof's header must be RS256 with the posted certificate in x5c";
            }

            using var payload = JsonDocument.Parse(Base64UrlCodec.Decode(parts[1]));
            var root = payload.RootElement;
            if (root.GetProperty("agentId").GetString() != agentId.ToString()
                || root.GetProperty("companyId").GetString() != body.CompanyId.ToString())
            {
                return "the proof names another agent or company";
            }

            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - root.GetProperty("t").GetInt64()) > 300)
            {
                return "the proof is not fresh";
            }

            using var certificate = X509CertificateLoader.LoadCertificate(der);
            return CertificateRules.VerifyRs256(certificate, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64UrlCodec.Decode(parts[2]))
                ? null
                : "the proof's signature does not verify with the certificate";
        }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException
                                      or IndexOutOfRangeException or CryptographicException)
        {
            return "the proof is malformed: " + e.Message;
        }
    }

    private static async Task ReceiveUntilCloseAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[4096];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                    return;
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
    }

    private static void MapFiscalApi(WebApplication app)
    {
        app.MapGet("/v1/fiscal-devices/{deviceId}/pending-fiscalisation", (string deviceId, int? limit, string? cursor, StubState state) =>
        {
            var offset = int.TryParse(cursor, out var c) ? c : 0;
            var size = Math.Clamp(limit ?? 50, 1, 200);
            lock (state.Gate)
            {
                var pending = state.PendingReceipts.GetValueOrDefault(deviceId) ?? [];
                var page = new JsonArray(pending.Skip(offset).Take(size).Select(r => (JsonNode)r.DeepClone()).ToArray());
                return Results.Json(new JsonObject
                {
                    ["items"] = page,
                    ["nextCursor"] = offset + size < pending.Count ? (offset + size).ToString() : null,
                });
            }
        });

        app.MapPost("/v1/fiscal-devices/{deviceId}/number-reservations", (string deviceId, JsonObject body, StubState state) =>
        {
            var date = body["businessDate"]?.GetValue<string>();
            var size = body["size"]?.GetValue<int>() ?? 0;
            if (string.IsNullOrEmpty(date) || size is < 1 or > 1000)
            {
                return Problem(400, "invalid_reservation", "businessDate and a size of 1 to 1000 are required.");
            }

            lock (state.Gate)
            {
                var last = state.Reservations.Where(r => r.DeviceId == deviceId && r.BusinessDate == date).Select(r => r.LastSeq).DefaultIfEmpty(0).Max();
                var reservation = new StubReservation(Guid.NewGuid().ToString(), deviceId, date, last + 1, last + size);
                state.Reservations.Add(reservation);
                return Results.Json(new { id = reservation.Id, businessDate = date, firstSeq = reservation.FirstSeq, lastSeq = reservation.LastSeq }, statusCode: 201);
            }
        });

        app.MapPost("/v1/fiscal-receipts/{saleId}/fiscalisation", (string saleId, JsonObject body, StubState state) =>
        {
            lock (state.Gate)
            {
                if (state.Fiscalisations.Any(f => f.SaleId == saleId))
                {
                    return Results.Ok();
                }

                foreach (var (deviceId, pending) in state.PendingReceipts)
                {
                    if (pending.FirstOrDefault(r => r["id"]?.GetValue<string>() == saleId) is { } receipt)
                    {
                        pending.Remove(receipt);
                        state.Fiscalisations.Add(new StubFiscalisation(saleId, deviceId, body));
                        return Results.StatusCode(201);
                    }
                }

                return Problem(404, "unknown_sale", "No pending receipt has this sale id.");
            }
        });
    }

    private sealed record NewSigningRequest(Guid CompanyId, string Purpose, string? Environment, JsonObject? Fields,
        int? LifetimeSeconds, SigningRequestSummary? Summary);

    private sealed record PolicyFlags(bool UnattendedWrite, bool UnattendedDecisions);

    private static void MapStubApi(WebApplication app)
    {
        app.MapGet("/stub/tenant", (StubState state) =>
        {
            lock (state.Gate)
            {
                return Results.Json(new
                {
                    state.Tenant,
                    agents = state.Agents.Values.Select(a => new { a.Id, a.Name, a.UnattendedWrite, a.UnattendedDecisions }),
                    registeredCertificates = state.RegisteredCertificates.ToDictionary(p => p.Key, p => CertificateRules.Sha256ThumbprintHex(p.Value)),
                });
            }
        });

        app.MapPost("/stub/signing-requests", (NewSigningRequest body, StubState state) =>
        {
            SigningRequestPurpose purpose;
            SigningEnvironment environment;
            try
            {
                purpose = JsonSerializer.Deserialize<SigningRequestPurpose>(JsonSerializer.Serialize(body.Purpose));
                environment = JsonSerializer.Deserialize<SigningEnvironment>(JsonSerializer.Serialize(body.Environment ?? "test"));
            }
            catch (JsonException)
            {
                return Problem(400, "invalid_request", "purpose or environment is not a known wire name.");
            }

            byte[]? certificate;
            lock (state.Gate)
            {
                certificate = state.RegisteredCertificates.GetValueOrDefault(body.CompanyId);
            }

            if (certificate is null)
            {
                return Problem(409, "no_certificate", "No certificate is registered for this company yet.");
            }

            var request = RequestComposer.Compose(body.CompanyId, certificate, purpose, environment, body.Fields ?? [],
                DateTimeOffset.UtcNow, TimeSpan.FromSeconds(body.LifetimeSeconds ?? 180), body.Summary);
            state.Add(new StubRequest { Request = request });
            return Json(request, 201);
        });

        app.MapGet("/stub/signing-requests/{id:guid}", (Guid id, StubState state) =>
        {
            lock (state.Gate)
            {
                return state.Requests.TryGetValue(id, out var r)
                    ? Json(new { state = r.State, refusalReason = r.RefusalReason, refusalMessage = r.RefusalMessage, jws = r.Jws, verdict = r.Verdict, request = r.Request })
                    : Problem(404, "not_found", "No such signing request.");
            }
        });

        app.MapPost("/stub/agents/{agentId:guid}/policy", (Guid agentId, PolicyFlags body, StubState state) =>
        {
            lock (state.Gate)
            {
                if (!state.Agents.TryGetValue(agentId, out var agent))
                {
                    return Problem(404, "not_found", "No such agent.");
                }

                agent.UnattendedWrite = body.UnattendedWrite;
                agent.UnattendedDecisions = body.UnattendedDecisions;
                return Results.Ok(body);
            }
        });

        app.MapPost("/stub/fiscal-devices/{deviceId}/pending", (string deviceId, JsonObject receipt, StubState state) =>
        {
            if (receipt["id"] is null)
            {
                return Problem(400, "invalid_receipt", "A receipt needs its sale id in \"id\".");
            }

            lock (state.Gate)
            {
                if (!state.PendingReceipts.TryGetValue(deviceId, out var pending))
                {
                    state.PendingReceipts[deviceId] = pending = [];
                }

                pending.Add(receipt);
            }

            return Results.StatusCode(201);
        });

        app.MapGet("/stub/fiscal", (StubState state) =>
        {
            lock (state.Gate)
            {
                return Results.Json(new { reservations = state.Reservations.ToList(), fiscalisations = state.Fiscalisations.ToList() });
            }
        });
    }
}
