using System.Text.Json.Nodes;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Policy;
using Alrefen.Bridge.Core.Registration;
using Alrefen.Bridge.Core.Signing.Engine;
using Alrefen.Bridge.Core.Signing.Tokens;
using Alrefen.Signing;

namespace Alrefen.Bridge.Tests;

[Collection("SoftHSM")]
public sealed class SigningEngineTests
{
    private static SigningEngine Engine(IPinPrompt prompt, IConfirmationPrompt? confirm = null, IServerClockDrift? drift = null,
        ICompanyCertificateBindings? bindings = null) =>
        new([SoftHsm.Provider()], prompt, new SigningPolicy(new BridgeConfig(), confirmationPrompt: confirm), drift: drift, bindings: bindings);

    [Fact]
    public async Task ReadRequest_IsSignedOnTheToken_AfterOneLoginPrompt()
    {
        var prompt = new ScriptedPinPrompt(SoftHsm.Pin);
        using var engine = Engine(prompt);
        var request = Requests.Read(SoftHsm.Plain);

        var result = await engine.Sign(request, CancellationToken.None);

        Assert.True(result.IsSigned, result.Refusal?.Message);
        Assert.Equal("ok", ServerJwsCheck.Verify(result.Jws!, request.Payload, SoftHsm.Sha256(SoftHsm.Plain)));
        Assert.Equal(PinPromptReason.TokenLogin, Assert.Single(prompt.Prompts).Reason);
        Assert.True((await engine.Sign(Requests.Read(SoftHsm.Plain), CancellationToken.None)).IsSigned);
        Assert.Single(prompt.Prompts);
    }

    [Fact]
    public async Task WriteRequest_IsSignedOnlyWhenTheOperatorConfirms()
    {
        var confirmed = new FixedConfirmation(true);
        using (var engine = Engine(new ScriptedPinPrompt(SoftHsm.Pin), confirmed))
        {
            Assert.True((await engine.Sign(Requests.Send(SoftHsm.Plain), CancellationToken.None)).IsSigned);
        }

        var declined = new FixedConfirmation(false);
        var prompt = new ScriptedPinPrompt(SoftHsm.Pin);
        using (var engine = Engine(prompt, declined))
        {
            var result = await engine.Sign(Requests.Send(SoftHsm.Plain), CancellationToken.None);
            Assert.False(result.IsSigned);
            Assert.Equal(1, declined.Asked);
            Assert.Empty(prompt.Prompts);
        }
    }

    [Fact]
    public async Task TamperedPayload_IsRefusedAsPayloadInvalid_WithoutTouchingTheToken()
    {
        var prompt = new ScriptedPinPrompt(SoftHsm.Pin);
        using var engine = Engine(prompt);
        var request = Requests.Read(SoftHsm.Plain);
        var tampered = request with { Payload = request.Payload.Replace("EU-1", "EU-2") };

        var result = await engine.Sign(tampered, CancellationToken.None);

        Assert.Equal(SignFailureKind.PayloadMismatch, result.Refusal!.Kind);
        Assert.Equal(SigningRequestRefusalReason.PayloadInvalid, result.ToRefuseRequest().Reason);
        Assert.Empty(prompt.Prompts);
    }

    [Fact]
    public async Task PinPrompt_CancelIsUserDeclined_AndAWrongPinIsAskedAgain()
    {
        using (var engine = Engine(new ScriptedPinPrompt([null])))
        {
            var cancelled = await engine.Sign(Requests.Read(SoftHsm.Plain), CancellationToken.None);
            Assert.Equal(SigningRequestRefusalReason.UserDeclined, cancelled.ToRefuseRequest().Reason);
        }

        var prompt = new ScriptedPinPrompt("0000", SoftHsm.Pin);
        using (var engine = Engine(prompt))
        {
            Assert.True((await engine.Sign(Requests.Read(SoftHsm.Plain), CancellationToken.None)).IsSigned);
            Assert.Equal([false, true], prompt.Prompts.Select(p => p.PreviousAttemptIncorrect));
        }

        using (var engine = Engine(new ScriptedPinPrompt("0000", "0000", "0000")))
        {
            var wrong = await engine.Sign(Requests.Read(SoftHsm.Plain), CancellationToken.None);
            Assert.Equal(SignFailureKind.PinIncorrect, wrong.Refusal!.Kind);
            Assert.Equal(SigningRequestRefusalReason.PinLocked, wrong.ToRefuseRequest().Reason);
        }
    }

    [Fact]
    public async Task ProductionRequest_NeedsKnownDrift_ABoundCertificate_AndAQualifiedOne()
    {
        var bindings = new CompanyCertificateBindings(new BridgeConfigStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
        SigningRequest Production(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate) =>
            Requests.Compose(SigningRequestPurpose.Status, new JsonObject { ["euid"] = "EU-1", ["dateFrom"] = "2026-01-01" },
                certificate, SigningEnvironment.Production);
        var companyId = Production(SoftHsm.Qualified).CompanyId;
        using var engine = Engine(new ScriptedPinPrompt(SoftHsm.Pin), drift: new KnownDrift(TimeSpan.Zero), bindings: bindings);
        using var noDrift = Engine(new ScriptedPinPrompt(SoftHsm.Pin), bindings: bindings);

        Assert.Equal(SignFailureKind.ClockSkew, (await noDrift.Sign(Production(SoftHsm.Qualified), default)).Refusal!.Kind);
        Assert.Equal(SignFailureKind.CertificateNotBound, (await engine.Sign(Production(SoftHsm.Qualified), default)).Refusal!.Kind);
        bindings.SetBinding(companyId, SoftHsm.Sha256(SoftHsm.Plain));
        Assert.Equal(SignFailureKind.KeyNotQualified, (await engine.Sign(Production(SoftHsm.Plain), default)).Refusal!.Kind);
        Assert.Equal(SignFailureKind.CertificateNotBound, (await engine.Sign(Production(SoftHsm.Qualified), default)).Refusal!.Kind);
        bindings.SetBinding(companyId, SoftHsm.Sha256(SoftHsm.Qualified));
        Assert.True((await engine.Sign(Production(SoftHsm.Qualified), default)).IsSigned);
    }

    [Fact]
    public void Pkcs11Provider_ListsTheTokenAndItsKeyedCertificates_AndMapsAWrongPin()
    {
        var provider = SoftHsm.Provider();

        var token = Assert.Single(provider.List());
        var certificates = provider.ListCertificates(token);

        Assert.Equal(("Alrefen Test Token", true, false, KeyProtection.Software),
            (token.Label, token.RequiresPin, token.ModuleVerified, token.KeyProtection));
        Assert.Equal([[1], [2]], certificates.Select(c => c.KeyId).OrderBy(id => id[0]));
        Assert.Equal(TokenErrorKind.PinIncorrect,
            Assert.Throws<TokenException>(() => provider.Login(token, new System.Net.NetworkCredential("", "0000").SecurePassword)).Kind);
    }
}
