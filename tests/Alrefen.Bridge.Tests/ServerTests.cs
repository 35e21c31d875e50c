using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Connection;
using Alrefen.Bridge.Core.Fiscal;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Pairing;
using Alrefen.Bridge.Core.Policy;
using Alrefen.Bridge.Core.Registration;
using Alrefen.Bridge.Core.Signing.Engine;
using Alrefen.Signing;
using Alrefen.Stubs.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Alrefen.Bridge.Tests;

/// <summary>The bridge's own clients against the stand-in API server on loopback.</summary>
[Collection("SoftHSM")]
public sealed class ServerTests
{
    private static readonly Guid Company = Guid.Parse("8a4d1c52-6f0e-4e3b-9c1a-2b7f5e9d0a11");

    private sealed class Server : IAsyncDisposable
    {
        public required WebApplication App { get; init; }
        public required Uri Base { get; init; }
        public HttpClient Http => new() { BaseAddress = Base };

        public async ValueTask DisposeAsync() => await App.DisposeAsync();
    }

    private static async Task<Server> StartAsync(string[]? options = null, Func<HttpContext, RequestDelegate, Task>? middleware = null)
    {
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. options ?? []]);
        if (middleware is not null) app.Use(middleware);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new Server { App = app, Base = new Uri(address) };
    }

    private static async Task<PairingOutcome> PairAsync(Server server, string code = "ABCD-EFGH") =>
        await new PairingService(server.Http).PairAsync(code, AgentKind.BridgeAgent, "test-pc", AgentPlatform.Linux, "1.0.0");

    private static CertificateRegistrationService Registration(Server server, PairingOutcome paired, CompanyCertificateBindings bindings, SigningEngine engine) =>
        new(paired.Response!.AgentId, bindings, engine,
            new CertificateRegistrationClient(server.Http, paired.Response.AgentId, paired.Response.AgentSecret, paired.KeyPair!));

    private static CompanyCertificateBindings Bindings() =>
        new(new BridgeConfigStore(Path.Combine(Path.GetTempPath(), "alrefen-" + Guid.NewGuid().ToString("N"), "config.json")));

    [Fact]
    public async Task Pairing_WithAKnownCode_GivesTheAgentAndTenant_AndAWrongCodeItsMessage()
    {
        await using var server = await StartAsync();

        var paired = await PairAsync(server);
        var refused = await PairAsync(server, "ZZZZ-ZZZZ");

        Assert.True(paired.Success);
        Assert.Equal("Alrefen Demo DOOEL", paired.Response!.TenantName);
        Assert.Contains(paired.Response.Companies, c => c.Id == Company);
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_code", "The pairing code is not valid."),
            (refused.StatusCode!.Value, refused.ErrorCode, refused.ErrorMessage));
    }

    [Fact]
    public async Task PolicyClient_ReadsTheFlagsTheServerHoldsForTheAgent()
    {
        await using var server = await StartAsync();
        var paired = await PairAsync(server);
        var client = new AgentPolicyClient(server.Http, paired.Response!.AgentId, paired.Response.AgentSecret, paired.KeyPair!);

        Assert.Equal((false, false), await client.GetPolicyAsync(default));
        await server.Http.PostAsJsonAsync($"/stub/agents/{paired.Response.AgentId}/policy", new { unattendedWrite = true, unattendedDecisions = false });
        Assert.True(await client.IsUnattendedWriteAllowedAsync(default));
    }

    [Fact]
    public async Task CertificateRegistration_RegistersTheBoundCertificate_AndTakesAConflictAsRegistered()
    {
        await using var server = await StartAsync();
        var paired = await PairAsync(server);
        var bindings = Bindings();
        using var engine = new SigningEngine([SoftHsm.Provider()], new ScriptedPinPrompt(SoftHsm.Pin), new SigningPolicy(new BridgeConfig()));
        var registration = Registration(server, paired, bindings, engine);

        Assert.Equal(CertificateRegistrationState.NotBound, (await registration.RegisterAsync(Company)).State);
        bindings.SetBinding(Company, SoftHsm.Sha256(SoftHsm.Plain));
        var first = await registration.RegisterAsync(Company);
        bindings.SetBinding(Company, SoftHsm.Sha256(SoftHsm.Plain));
        var again = await registration.RegisterAsync(Company);

        Assert.Equal((CertificateRegistrationState.Registered, 201), (first.State, first.HttpStatus));
        Assert.Equal((CertificateRegistrationState.Registered, 409), (again.State, again.HttpStatus));
        Assert.True(bindings.IsRegistered(Company));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SigningRequests_ReachTheAgent_AreSignedOrRefused_AndTheServerRecordsTheOutcome(bool refuseWebSocket)
    {
        await using var server = await StartAsync(refuseWebSocket ? [StubServer.RefuseWebSocketOption] : []);
        var paired = await PairAsync(server);
        var (agentId, secret, key) = (paired.Response!.AgentId, paired.Response.AgentSecret, paired.KeyPair!);
        var bindings = Bindings();
        bindings.SetBinding(Company, SoftHsm.Sha256(SoftHsm.Plain));
        using var engine = new SigningEngine([SoftHsm.Provider()], new ScriptedPinPrompt(SoftHsm.Pin), new SigningPolicy(new BridgeConfig()), bindings: bindings);
        Assert.Equal(CertificateRegistrationState.Registered, (await Registration(server, paired, bindings, engine).RegisterAsync(Company)).State);

        var states = new List<ConnectionState>();
        var drift = new ServerClockDrift();
        await using var manager = new ConnectionManager(server.Base, agentId, secret, key,
            new SigningRequestHandler(server.Base, agentId, secret, key, engine), backoff: new BackoffPolicy(TimeSpan.FromMilliseconds(20)),
            clockDrift: drift, transport: new ConnectionTransportOptions { MinFailuresBeforeLongPoll = 2, FallbackWindow = TimeSpan.Zero });
        manager.StateChanged += states.Add;
        manager.Start();
        async Task<JsonObject> HandledAsync(object body)
        {
            var created = await (await server.Http.PostAsJsonAsync("/stub/signing-requests", body)).Content.ReadFromJsonAsync<JsonObject>();
            JsonObject? record = null;
            for (var i = 0; i < 200 && record?["state"]?.GetValue<string>() is not ("signed" or "refused"); i++)
            {
                await Task.Delay(50);
                record = await server.Http.GetFromJsonAsync<JsonObject>($"/stub/signing-requests/{created!["id"]}");
            }

            return record!;
        }

        var read = await HandledAsync(new { companyId = Company, purpose = "status", fields = new { euid = "EU-1", dateFrom = "2026-01-01" } });
        var unconfirmedWrite = await HandledAsync(new { companyId = Company, purpose = "send", fields = new { document = new { } } });

        Assert.Equal(("signed", "ok"), (read["state"]!.GetValue<string>(), read["verdict"]!.GetValue<string>()));
        Assert.Equal(("refused", "policy"), (unconfirmedWrite["state"]!.GetValue<string>(), unconfirmedWrite["refusalReason"]!.GetValue<string>()));
        Assert.Contains(refuseWebSocket ? ConnectionState.ConnectedLongPoll : ConnectionState.ConnectedWebSocket, states);
        Assert.NotNull(drift.CurrentDrift);
    }

    private sealed class NoRequests : ISigningRequestHandler
    {
        public Task HandleAsync(SigningRequest request, CancellationToken ct) => Task.CompletedTask;
    }

    [Fact]
    public async Task Connection_WhoseWebSocketSessionDropsAfterEarlierFailedUpgrades_TriesTheWebSocketAgain()
    {
        var streams = 0;
        await using var server = await StartAsync(middleware: async (context, next) =>
        {
            var stream = context.Request.Path.Value!.EndsWith("/stream", StringComparison.Ordinal) ? Interlocked.Increment(ref streams) : 0;
            if (stream is 1 or 2)
            {
                context.Response.StatusCode = 503; // two failed upgrades
                return;
            }

            if (stream == 3)
            {
                _ = Task.Delay(300).ContinueWith(_ => context.Abort()); // a session that then drops without a close
            }

            await next(context);
        });
        var paired = await PairAsync(server);
        var states = new List<ConnectionState>();
        await using var manager = new ConnectionManager(server.Base, paired.Response!.AgentId, paired.Response.AgentSecret, paired.KeyPair!,
            new NoRequests(), backoff: new BackoffPolicy(TimeSpan.FromMilliseconds(20)),
            transport: new ConnectionTransportOptions { MinFailuresBeforeLongPoll = 3, FallbackWindow = TimeSpan.Zero });
        manager.StateChanged += states.Add;
        manager.Start();

        for (var i = 0; i < 100 && streams < 4; i++)
        {
            await Task.Delay(50);
        }

        Assert.Equal(4, streams);
        Assert.DoesNotContain(ConnectionState.ConnectedLongPoll, states);
    }

    [Fact]
    public async Task FiscalLoop_FetchesPrintsReportsAndReservesNumbers_OverTheSignedChannel()
    {
        await using var server = await StartAsync();
        var paired = await PairAsync(server);
        var receipt = new JsonObject
        {
            ["id"] = "SALE-1", ["businessDate"] = "2026-12-10", ["dailySeq"] = 1, ["issuedAt"] = "2026-12-10T10:00:00+01:00",
            ["cash"] = "120.00", ["card"] = "0.00", ["other"] = "0.00", ["total"] = "120.00", ["change"] = "0.00",
            ["lines"] = new JsonArray(new JsonObject { ["description"] = "Coffee", ["quantity"] = "2", ["unitPrice"] = "60.00", ["amount"] = "120.00", ["vatLevel"] = 18 }),
            ["header"] = new JsonObject { ["taxpayerName"] = "Alrefen Demo", ["taxpayerSeat"] = "Skopje", ["outletName"] = "Shop 1", ["outletAddress"] = "Main St 1", ["edb"] = "4030999123456", ["vatNumber"] = "MK4030999123456" },
            ["vatByRate"] = new JsonArray(new JsonObject { ["rate"] = 18, ["vat"] = "18.31" }),
        };
        await server.Http.PostAsJsonAsync("/stub/fiscal-devices/FP-1/pending", receipt);
        var channel = new FiscalHttpChannel(server.Base, paired.Response!.AgentId, paired.Response.AgentSecret, paired.KeyPair!);
        var loop = new FiscalRunLoop(new SimulatorFiscalDriver(), channel, new FiscalJobQueue(new InMemoryFiscalJobStore()),
            new FiscalNumberBlocks(new InMemoryFiscalNumberBlockStore()), "FP-1", new FiscalRunOptions { BlockSize = 10, LowWatermark = 5 });

        var tick = await loop.TickAsync(default);
        var recorded = await server.Http.GetFromJsonAsync<JsonObject>("/stub/fiscal");

        Assert.Equal((1, 1, 1, null, true), (tick.Run.Fetched, tick.Run.Printed, tick.Run.Reported, tick.Run.StoppedBecause, tick.Pulled));
        Assert.Equal("SIM-000001", recorded!["fiscalisations"]![0]!["report"]!["fiscalNo"]!.GetValue<string>());
        Assert.Equal((1, 10), (recorded["reservations"]![0]!["firstSeq"]!.GetValue<int>(), recorded["reservations"]![0]!["lastSeq"]!.GetValue<int>()));
        Assert.Empty(await channel.FetchPendingAsync("FP-1", default));
    }
}
