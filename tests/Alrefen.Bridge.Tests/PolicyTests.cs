using System.Text.Json;
using System.Text.Json.Nodes;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Policy;
using Alrefen.Bridge.Core.Signing.Engine;
using Alrefen.Signing;

namespace Alrefen.Bridge.Tests;

public sealed class PolicyTests
{
    private sealed class ServerSays(bool write) : IServerPolicySource
    {
        public Task<bool> IsUnattendedWriteAllowedAsync(CancellationToken ct) => Task.FromResult(write);
    }

    private sealed class MemoryLog : IAutoSignLog
    {
        public List<AutoSignLogEntry> Entries { get; } = [];

        public void Append(AutoSignLogEntry entry) => Entries.Add(entry);

        public IReadOnlyList<AutoSignLogEntry> ReadRecent(int max) => Entries.AsEnumerable().Reverse().Take(max).ToList();
    }

    private static ParsedPayload Parsed(SigningRequest request) =>
        new(request.Payload, JsonDocument.Parse(request.Payload).RootElement, request.RequestTimestamp);

    [Fact]
    public void LocalPolicy_WhitelistsPurposesKeysAndClasses_AndKeepsDecisionsBehindTheirOwnOptIn()
    {
        string[] keys = ["requestTimestamp", "euid"];

        Assert.Equal(SignFailureKind.PolicyRefused, LocalPolicy.Evaluate("export_all", "read", keys, true).Failure);
        Assert.Equal(SignFailureKind.PayloadInvalid, LocalPolicy.Evaluate("pdf", "read", [.. keys, "extra"], true).Failure);
        Assert.Equal(SignFailureKind.PolicyRefused, LocalPolicy.Evaluate("pdf", "write", keys, true).Failure);
        Assert.Equal("auto_signed_read", LocalPolicy.Evaluate("pdf", "read", keys, false).Outcome);
        Assert.False(LocalPolicy.Evaluate("accept_reject", "write", keys, unattendedWrite: true).Allowed);
        Assert.True(LocalPolicy.Evaluate("accept_reject", "write", keys, false, unattendedDecisions: true).Allowed);
        Assert.False(LocalPolicy.Evaluate("send", "write", keys, unattendedWrite: false).Allowed);
    }

    [Fact]
    public void SigningPolicy_RefusesOffWhitelistKeysAndBadShapes_AsPayloadInvalid()
    {
        var policy = new SigningPolicy(new BridgeConfig(), new FixedConfirmation(true));
        var extraKey = Requests.Compose(SigningRequestPurpose.Pdf, new JsonObject { ["euid"] = "EU-1", ["note"] = "x" });
        var rejectionWithoutCode = Requests.Compose(SigningRequestPurpose.AcceptReject, new JsonObject { ["euid"] = "EU-1", ["isAccepted"] = false });
        var wrongClass = Requests.Read() with { Class = SigningRequestClass.Write };

        Assert.Equal(SigningRequestRefusalReason.PayloadInvalid, policy.Evaluate(extraKey, Parsed(extraKey)).Reason);
        Assert.Equal(SigningRequestRefusalReason.PayloadInvalid, policy.Evaluate(rejectionWithoutCode, Parsed(rejectionWithoutCode)).Reason);
        Assert.Equal(SigningRequestRefusalReason.Policy, policy.Evaluate(wrongClass, Parsed(wrongClass)).Reason);
    }

    [Fact]
    public void UnattendedWrite_NeedsTheLocalSwitchTheServerAndTheLog_ElseTheOperatorIsAsked()
    {
        var on = new BridgeConfig { ServerMode = true, UnattendedWrite = true };
        var send = Requests.Send();
        var log = new MemoryLog();
        var prompt = new FixedConfirmation(true);

        var unattended = new SigningPolicy(on, prompt, serverPolicy: new ServerSays(true), autoSignLog: log).Evaluate(send, Parsed(send));
        var serverOff = new SigningPolicy(on, prompt, serverPolicy: new ServerSays(false), autoSignLog: log).Evaluate(send, Parsed(send));
        var noLog = new SigningPolicy(on, prompt, serverPolicy: new ServerSays(true)).Evaluate(send, Parsed(send));

        Assert.Equal(PolicyOutcome.AutoSignedWrite, unattended.Outcome);
        Assert.Equal("INV-7", Assert.Single(log.Entries).DocumentNumber);
        Assert.Equal(PolicyOutcome.ConfirmedByUser, serverOff.Outcome);
        Assert.Equal(PolicyOutcome.ConfirmedByUser, noLog.Outcome);
        Assert.Equal(2, prompt.Asked);
    }

    [Fact]
    public void RequestVerifier_RefusesStaleExpiredAndForeignHeaders()
    {
        var options = new VerificationOptions();
        var now = DateTimeOffset.UtcNow;
        SignFailureKind? Kind(SigningRequest r, DateTimeOffset at) => SigningRequestVerifier.Parse(r, at, null, options, out _)?.Kind;
        var fresh = Requests.Read();
        var header = Base64UrlCodec.EncodeUtf8("{\"alg\":\"RS256\",\"kid\":\"k\"}");

        Assert.Null(Kind(fresh, now));
        Assert.Equal(SignFailureKind.ClockSkew, Kind(Requests.Compose(SigningRequestPurpose.Pdf, new JsonObject { ["euid"] = "E" }, now: now.AddMinutes(-10)), now));
        Assert.Equal(SignFailureKind.Expired, Kind(fresh with { ExpiresAt = now.AddSeconds(-1) }, now));
        Assert.Equal(SignFailureKind.HeaderInvalid, Kind(fresh with { SigningInput = header + fresh.SigningInput[fresh.SigningInput.IndexOf('.')..] }, now));
        Assert.Equal(SignFailureKind.RequestTimestampMismatch, Kind(fresh with { RequestTimestamp = "2020-01-01T00:00:00" }, now));
    }
}
