/*
 * Tests for SigningEngine, run against a PKCS#11 provider over the shared SoftHSM token and
 * against an in-memory provider whose keys demand a PIN for every signature. Each test builds an
 * engine, hands it requests made by Requests, and plays the operator through ScriptedPinPrompt and
 * FixedConfirmation. It then checks whether the result is signed, which refusal kind and
 * request-level reason it carries, and which prompts were recorded. A second pass signs on the
 * same engine to show that a login is reused, and production requests are refused until clock
 * drift is known and a qualified certificate is bound.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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
    /// <summary>
    /// Every engine built here holds the single SoftHSM provider and a default BridgeConfig policy.
    /// The confirmation prompt, drift source and certificate bindings are passed through only when
    /// a test supplies them, so leaving them out gives an engine without them.
    /// </summary>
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
        // The JWS is verified against the request's own payload and the lower-case SHA-256 hex of
        // the plain certificate; "ok" is the success answer expected from ServerJwsCheck.
        Assert.Equal("ok", ServerJwsCheck.Verify(result.Jws!, request.Payload, SoftHsm.Sha256(SoftHsm.Plain)));
        Assert.Equal(PinPromptReason.TokenLogin, Assert.Single(prompt.Prompts).Reason);
        // A second signature on the same engine must reuse the login, so the prompt count checked
        // below stays at one.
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
            // The operator is asked exactly once, and because no PIN prompt follows a refusal,
            // confirmation comes before any token login.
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
        // Only the payload text changes (EU-1 to EU-2) and the rest of the request is copied, so
        // the engine must notice the mismatch by itself before it touches the token.
        var tampered = request with { Payload = request.Payload.Replace("EU-1", "EU-2") };

        var result = await engine.Sign(tampered, CancellationToken.None);

        Assert.Equal(SignFailureKind.PayloadMismatch, result.Refusal!.Kind);
        Assert.Equal(SigningRequestRefusalReason.PayloadInvalid, result.ToRefuseRequest().Reason);
        Assert.Empty(prompt.Prompts);
    }

    [Fact]
    public async Task PinPrompt_CancelIsUserDeclined_AndAWrongPinIsAskedAgain()
    {
        // The script holds one null, so the first prompt is cancelled, and the engine reports that
        // as UserDeclined.
        using (var engine = Engine(new ScriptedPinPrompt([null])))
        {
            var cancelled = await engine.Sign(Requests.Read(SoftHsm.Plain), CancellationToken.None);
            Assert.Equal(SigningRequestRefusalReason.UserDeclined, cancelled.ToRefuseRequest().Reason);
        }

        // The first answer is wrong and the second is right, so only the second prompt carries
        // PreviousAttemptIncorrect = true.
        var prompt = new ScriptedPinPrompt("0000", SoftHsm.Pin);
        using (var engine = Engine(prompt))
        {
            Assert.True((await engine.Sign(Requests.Read(SoftHsm.Plain), CancellationToken.None)).IsSigned);
            Assert.Equal([false, true], prompt.Prompts.Select(p => p.PreviousAttemptIncorrect));
        }

        // Three wrong PINs: the refusal kind stays PinIncorrect, while the reason sent back with
        // the refused request becomes PinLocked.
        using (var engine = Engine(new ScriptedPinPrompt("0000", "0000", "0000")))
        {
            var wrong = await engine.Sign(Requests.Read(SoftHsm.Plain), CancellationToken.None);
            Assert.Equal(SignFailureKind.PinIncorrect, wrong.Refusal!.Kind);
            Assert.Equal(SigningRequestRefusalReason.PinLocked, wrong.ToRefuseRequest().Reason);
        }
    }

    /// <summary>Tokens whose keys ask for the token's own PIN on every signature, as a CKA_ALWAYS_AUTHENTICATE key does.</summary>
    private sealed class PerSignatureTokens : ITokenProvider
    {
        /// <summary>
        /// One entry per constructor PIN, pairing the certificate with its private key and the only
        /// PIN its session accepts.
        /// </summary>
        private readonly List<(TokenCertificate Certificate, RSA Key, string Pin)> _keys = [];

        public PerSignatureTokens(params string[] pins)
        {
            foreach (var pin in pins)
            {
                var key = RSA.Create(2048);
                var certificate = new CertificateRequest("CN=Signer " + pin, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
                var token = new TokenInfo { Id = "token-" + pin, Kind = TokenProviderKind.Pkcs11, Label = "Token " + pin, RequiresPin = true };
                // Every certificate gets key id [1]; tokens are told apart only by their Id,
                // "token-" plus the PIN.
                _keys.Add((new TokenCertificate(token, certificate, [1], KeyProtection.HardwareToken), key, pin));
            }
        }

        public X509Certificate2 Certificate(int index) => _keys[index].Certificate.Certificate;

        public TokenProviderKind Kind => TokenProviderKind.Pkcs11;

        public IEnumerable<TokenInfo> List() => _keys.Select(k => k.Certificate.Token);

        public IReadOnlyList<TokenCertificate> ListCertificates(TokenInfo token) =>
            _keys.Where(k => k.Certificate.Token.Id == token.Id).Select(k => k.Certificate).ToList();

        public ITokenSession Login(TokenInfo token, SecureString? pin)
        {
            // Single throws when the token id is unknown, or when two PINs were equal and so
            // produced duplicate ids.
            var session = new Session(_keys.Single(k => k.Certificate.Token.Id == token.Id));
            session.Check(pin);
            return session;
        }

        private sealed class Session((TokenCertificate Certificate, RSA Key, string Pin) key) : ITokenSession
        {
            public TokenInfo Token => key.Certificate.Token;

            /// <summary>
            /// Always true, so the engine must supply a PIN with every SignRs256 call, not only at
            /// login.
            /// </summary>
            public bool RequiresPinPerSignature(TokenCertificate certificate) => true;

            public void Check(SecureString? pin)
            {
                // NetworkCredential turns the SecureString into plain text for the comparison; a
                // null PIN counts as wrong.
                if (pin is null || new System.Net.NetworkCredential("", pin).Password != key.Pin)
                {
                    throw new TokenException(TokenErrorKind.PinIncorrect, "wrong PIN for " + key.Certificate.Token.Label);
                }
            }

            public byte[] SignRs256(TokenCertificate certificate, byte[] data, SecureString? pin)
            {
                // Each signature checks the PIN again, so a PIN held for another token fails here
                // with PinIncorrect.
                Check(pin);
                return key.Key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }

            public void Dispose()
            {
            }
        }
    }

    [Fact]
    public async Task SilentSigning_OffersTheHeldPinOnlyToTheTokenItWasGivenFor()
    {
        // Signing on tokens 0, 1 and then 0 again with auto-sign on: the first signature on each
        // token needs only its login prompt. Returning to token 0 brings a PerSignature prompt,
        // answered by the third scripted "1111", instead of offering token 1's PIN.
        var tokens = new PerSignatureTokens("1111", "2222");
        var prompt = new ScriptedPinPrompt("1111", "2222", "1111");
        using var engine = new SigningEngine([tokens], prompt, new SigningPolicy(new BridgeConfig()),
            new SigningEngineOptions { AutoSignActive = () => true });

        foreach (var index in new[] { 0, 1, 0 })
        {
            var result = await engine.Sign(Requests.Read(tokens.Certificate(index)), default);
            Assert.True(result.IsSigned, result.Refusal?.Message);
        }

        Assert.Equal([PinPromptReason.TokenLogin, PinPromptReason.TokenLogin, PinPromptReason.PerSignature],
            prompt.Prompts.Select(p => p.Reason));
    }

    [Fact]
    public async Task ProductionRequest_NeedsKnownDrift_ABoundCertificate_AndAQualifiedOne()
    {
        // A fresh temp file per run means the store starts with no company bindings.
        var bindings = new CompanyCertificateBindings(new BridgeConfigStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
        SigningRequest Production(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate) =>
            Requests.Compose(SigningRequestPurpose.Status, new JsonObject { ["euid"] = "EU-1", ["dateFrom"] = "2026-01-01" },
                certificate, SigningEnvironment.Production);
        // The company id comes from the composed request and is used below to bind both
        // certificates in turn.
        var companyId = Production(SoftHsm.Qualified).CompanyId;
        using var engine = Engine(new ScriptedPinPrompt(SoftHsm.Pin), drift: new KnownDrift(TimeSpan.Zero), bindings: bindings);
        using var noDrift = Engine(new ScriptedPinPrompt(SoftHsm.Pin), bindings: bindings);

        // Without a drift source the engine refuses with ClockSkew before it looks at bindings.
        Assert.Equal(SignFailureKind.ClockSkew, (await noDrift.Sign(Production(SoftHsm.Qualified), default)).Refusal!.Kind);
        Assert.Equal(SignFailureKind.CertificateNotBound, (await engine.Sign(Production(SoftHsm.Qualified), default)).Refusal!.Kind);
        bindings.SetBinding(companyId, SoftHsm.Sha256(SoftHsm.Plain));
        // With the plain certificate bound, the refusal becomes KeyNotQualified; the qualified
        // certificate is then still not bound, because the binding names the plain one.
        Assert.Equal(SignFailureKind.KeyNotQualified, (await engine.Sign(Production(SoftHsm.Plain), default)).Refusal!.Kind);
        Assert.Equal(SignFailureKind.CertificateNotBound, (await engine.Sign(Production(SoftHsm.Qualified), default)).Refusal!.Kind);
        bindings.SetBinding(companyId, SoftHsm.Sha256(SoftHsm.Qualified));
        // Only once the binding names the qualified certificate do drift, binding and
        // qualification all pass.
        Assert.True((await engine.Sign(Production(SoftHsm.Qualified), default)).IsSigned);
    }

    [Fact]
    public void Pkcs11Provider_ListsTheTokenAndItsKeyedCertificates_AndMapsAWrongPin()
    {
        var provider = SoftHsm.Provider();

        var token = Assert.Single(provider.List());
        var certificates = provider.ListCertificates(token);

        // ModuleVerified and KeyProtection echo the SoftHSM module entry (Verified = false,
        // Software).
        Assert.Equal(("Alrefen Test Token", true, false, KeyProtection.Software),
            (token.Label, token.RequiresPin, token.ModuleVerified, token.KeyProtection));
        // Listing order is not fixed, so key ids are sorted by first byte before comparing.
        Assert.Equal([[1], [2]], certificates.Select(c => c.KeyId).OrderBy(id => id[0]));
        Assert.Equal(TokenErrorKind.PinIncorrect,
            Assert.Throws<TokenException>(() => provider.Login(token, new System.Net.NetworkCredential("", "0000").SecurePassword)).Kind);
    }
}
