using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Registration;
using Alrefen.Bridge.Core.Policy;
using Alrefen.Bridge.Core.Signing.Tokens;
using Alrefen.Signing;
using Serilog;

namespace Alrefen.Bridge.Core.Signing.Engine;

/// <summary>
/// Orkestruje cely podpisovy proces:
///
/// 1. <b>Parser a overeni</b> tela
///    (<see cref="SigningRequestVerifier.Parse"/>).
/// 2. <b>Vyber certifikatu</b>: podle serioveho cisla, x5c z hlavicky a
///    certifikatu potvrzeneho pro firmu.
/// 3. <b>Lokalni policy</b> (<see cref="IPolicy"/>) — pred sahnutim na
///    privatni klic.
/// 4. <b>PIN</b> pres <see cref="IPinPrompt"/>. <b>Zamek zrusi take cekajici
///    prompt</b> pres navazany <c>CancellationToken</c> (<c>_lockCts</c>).
/// 5. <b>Token akce</b> skrz <see cref="ITokenProvider"/>/<see cref="ITokenSession"/>.
/// 6. <b>Lokalni nezavisla verifikace</b>: po podpisu se podpis overi
///    certifikatem (<see cref="CertificateRules.VerifyRs256"/>). Pri selhani se
///    vraci chyba a podpis se NEPOUZIJE.
/// 7. <b>Skladba JWS</b> = signing input + <c>"."</c> + base64url(podpis).
/// 8. <b>Server-side self-check</b> pres
///    <see cref="Alrefen.Signing.ServerJwsCheck"/>; neprojde-li, podpis se
///    nepouzije.
/// </summary>
public sealed partial class SigningEngine : ISigningEngine, ICertificateProofSource, IDisposable
{
    private readonly IReadOnlyList<ITokenProvider> _providers;
    private readonly IPinPrompt _pinPrompt;
    private readonly IPolicy _policy;
    private readonly SigningEngineOptions _options;
    private readonly TimeProvider _time;
    private readonly IServerClockDrift? _drift;
    private readonly ICompanyCertificateBindings? _bindings;
    private readonly ILogger? _logger;

    /// <summary>
    /// Serializes signing, locking, disposal and idle ticks. The session map is only read or
    /// changed while this gate is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by token id, so there is at most one open session per token.
    /// </summary>
    private readonly Dictionary<string, OpenSession> _sessions =
        new(StringComparer.Ordinal);
    private readonly ITimer _idleTimer;

    // ruseni cekajiciho promptu pri zamku
    private CancellationTokenSource _lockCts = new();

    // PIN drzeny ve stroji pro tiche podpisovani — kopie SecureStringu
    // z promptu. Zamek/Dispose ho maji smazat.
    //
    // `_heldPin` je volatile: cteni (HasHeldPin) probiha BEZ `_gate`.
    private volatile SecureString? _heldPin;

    // token, jehoz PIN je drzeny: jinemu tokenu se nepredklada
    private volatile string? _heldPinTokenId;

    public SigningEngine(
        IReadOnlyList<ITokenProvider> providers,
        IPinPrompt pinPrompt,
        IPolicy policy,
        SigningEngineOptions? options = null,
        TimeProvider? time = null,
        IServerClockDrift? drift = null,
        ICompanyCertificateBindings? bindings = null,
        ILogger? logger = null)
    {
        _providers = providers;
        _pinPrompt = pinPrompt ?? throw new ArgumentNullException(nameof(pinPrompt));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy),
            "a real IPolicy is required; there is no allow-all default");
        _options = options ?? new SigningEngineOptions();
        _time = time ?? TimeProvider.System;
        _drift = drift;
        _bindings = bindings;
        _logger = logger;

        // idle check ctyrikrat za IdleLock, v mezich 10 ms .. 30 s
        var period = TimeSpan.FromTicks(Math.Clamp(_options.IdleLock.Ticks / 4,
            TimeSpan.FromMilliseconds(10).Ticks, TimeSpan.FromSeconds(30).Ticks));
        // Example: an IdleLock of 5 minutes gives a 75 s quarter, which is clamped to a 30 s
        // period. An IdleLock of 20 ms gives 5 ms, which is raised to 10 ms.
        _idleTimer = _time.CreateTimer(
            static state => ((SigningEngine)state!).OnIdleTick(),
            this, period, period);
    }

    /// <summary>Stroj drzi od teto chvile PIN pro tiche podpisovani
    /// (neblokujici cteni). Menici se stav se
    /// oznamuje udalosti <see cref="HeldPinChanged"/>.</summary>
    public bool HasHeldPin => Volatile.Read(ref _heldPin) is not null;

    /// <summary>Drzeny PIN vznikl, nebo byl zahozen — obnov stav v modulu.</summary>
    public event Action? HeldPinChanged;

    /// <summary>
    /// Vyhledej podepisovaci certifikat podle SHA-256 thumbprintu napric tokeny.
    /// Pouziva se pro per-signature XAdES pre-sign, ktery musi vratit certifikat,
    /// jehoz digest je v signed properties.
    /// </summary>
    public TokenCertificate? FindCertificate(string sha256Thumbprint) =>
        ListCertificates()
            .FirstOrDefault(c => string.Equals(c.Sha256Thumbprint, sha256Thumbprint,
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Podepis uz spocteneho signing inputu pres token.
    /// Pouziva tentyz session pool (stejna PIN semantika jako `Sign`),
    /// podepise pres `ITokenSession.SignRs256` a overi podpis
    /// stejne jako `Sign`. Pouziva se pro XAdES pre-sign, kde volajici
    /// generuje vlastni digesty.
    ///
    /// Vraci <c>(podpis RS256, null)</c> nebo <c>(null, refusal)</c>.
    /// </summary>
    public async Task<(byte[]? Signature, SigningRefusal? Refusal)> SignProofAsync(
        string sha256Thumbprint, byte[] signingInput, CancellationToken ct)
    {
        // Uses the same gate as Sign, so a proof signature and a request signature never use a
        // session at the same time.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            var now = _time.GetUtcNow();
            CloseIdle(now);

            // Searches every provider by thumbprint. SelectCertificate instead stops at the first
            // provider with a serial match.
            var all = TokenDiscovery.ListSigningCertificates(_providers, _logger);
            var certificate = all.FirstOrDefault(c =>
                string.Equals(c.Sha256Thumbprint, sha256Thumbprint, StringComparison.OrdinalIgnoreCase));
            if (certificate is null)
                return (null, new SigningRefusal(SignFailureKind.CertificateNotFound,
                    "the bound certificate is not on any connected token"));

            var (session, refusal) = await GetSession(
                certificate, request: null, ct).ConfigureAwait(false);
            if (refusal is not null) return (null, refusal);

            try
            {
                var signature = await SignOnSession(session!, certificate,
                    request: null, signingInput, ct).ConfigureAwait(false);
                // LastUsed is refreshed only after the token returns a signature. A failed attempt
                // does not extend the session's idle time.
                _sessions[certificate.Token.Id] =
                    _sessions[certificate.Token.Id] with { LastUsed = _time.GetUtcNow() };

                // A signature that does not verify against the certificate is never returned.
                if (!CertificateRules.VerifyRs256(certificate.Certificate, signingInput, signature))
                    return (null, new SigningRefusal(SignFailureKind.LocalVerificationFailed,
                        "the token produced a signature that does not verify with the certificate"));

                return (signature, null);
            }
            catch (SignRefusedException refused)
            {
                return (null, refused.Refusal);
            }
            catch (TokenException token)
            {
                // Only device errors and expired sessions drop the session and the held PIN. Other
                // token errors keep the session open.
                if (token.Kind is TokenErrorKind.DeviceError or TokenErrorKind.SessionExpired)
                    DropSession(certificate.Token.Id);
                return (null, new SigningRefusal(SignFailure.FromToken(token.Kind), token.Message));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Certifikaty z tokenu, ktere lze pro podpis vybrat.</summary>
    public IReadOnlyList<TokenCertificate> ListCertificates() =>
        TokenDiscovery.ListSigningCertificates(_providers, _logger);

    /// <summary>Jedna zadost. Nikdy nevyhazuje pro bezne odmitnuti.</summary>
    public async Task<SignResult> Sign(SigningRequest request, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Refusals come back as results. Disposal and cancellation by the caller still surface
            // as exceptions.
            var result = await SignLocked(request, ct).ConfigureAwait(false);
            if (result.IsSigned)
                _logger?.Information(
                    "Signed request {RequestId} ({Purpose}) with certificate {Serial}",
                    request.Id, request.Purpose, result.CertificateSerialHex);
            else
                _logger?.Warning(
                    "Refused request {RequestId} ({Purpose}): {Kind} -> {Reason}",
                    request.Id, request.Purpose,
                    result.Refusal!.Kind, result.Refusal.Reason);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Zpracuje <paramref name="requests"/> ZA SEBOU (1 prompt/pozadavek —
    /// batch nemuze obejit per-signature).</summary>
    public async Task<IReadOnlyList<SignResult>> SignBatch(
        IReadOnlyList<SigningRequest> requests, CancellationToken ct)
    {
        // Each request takes the gate separately, so a lock can land between two requests and
        // later ones must log in again. Cancellation mid-batch throws and discards the results
        // gathered so far.
        var results = new List<SignResult>(requests.Count);
        foreach (var request in requests)
            results.Add(await Sign(request, ct).ConfigureAwait(false));
        return results;
    }

    /// <summary>POWER_OFF/disconnect hook: zahodit session + PINy.</summary>
    public async Task LockAsync(CancellationToken ct = default)
    {
        // ZRUSIT cekajici prompt jeste PRED cekanim na gate — jinak by sign
        // drzici gate cekal na PIN a zamek by se gate nedockal.
        await Volatile.Read(ref _lockCts).CancelAsync().ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            CloseAll();
            // The cancelled source is replaced so that later prompts are not refused at once.
            // After disposal the cancelled source is kept.
            if (!_disposed)
                Interlocked.Exchange(ref _lockCts, new CancellationTokenSource()).Dispose();
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        // This check is unsynchronized. The flag is tested again under the gate, so a second
        // caller that races past it returns there.
        if (_disposed) return;
        // The timer is stopped first so no new tick starts during teardown. A tick already holding
        // the gate is waited out below.
        _idleTimer.Dispose();
        // ZRUSIT cekajici prompt DRIV nez cekame na gate — jinak by
        // cekajici prompt (sign drzici gate) zablokoval Dispose.
        Volatile.Read(ref _lockCts).Cancel();
        // Sequencovat pres gate — zadny sign nesmi bezet nad
        // zahozenymi stavy.
        _gate.Wait();
        try
        {
            if (_disposed) return;
            _disposed = true;
            CloseAll();
            // Runs even when no session is open. CloseAll only clears the PIN through DropSession.
            ClearHeldPin();
        }
        finally
        {
            _gate.Release();
        }
    }

    // ------------------------------------------------------------------ internals

    /// <summary>Rezim tiche podpisovani je aktivni (vyjimka callbacku = neaktivni).</summary>
    private bool AutoSignActive()
    {
        try
        {
            // A null callback means auto-sign is off. A throwing callback also counts as off, so a
            // callback failure drops the held PIN rather than keeping it.
            return _options.AutoSignActive?.Invoke() ?? false;
        }
        catch
        {
            return false;
        }
    }

    private bool _disposed;

    /// <summary>Zahodi drzeny PIN (idempotentni) a oznami zmenu (pokud bylo
    /// co zahazovat).</summary>
    private void ClearHeldPin()
    {
        // The exchange makes concurrent clears dispose the PIN once and raise the event once.
        var pin = Interlocked.Exchange(ref _heldPin, null);
        if (pin is null) return;
        pin.Dispose();
        RaiseHeldPinChanged();
    }

    /// <summary>
    /// Neni-li rezim tiche podpisovani aktivni, drzeny PIN se ZAHODI
    /// (prompt na dalsi podpis). Volano z periodickeho checku
    /// modulu.
    /// </summary>
    public void ApplyAutoSignState()
    {
        // Runs without the gate. It only touches the held PIN, which is swapped atomically.
        if (!AutoSignActive()) ClearHeldPin();
    }

    /// <summary>Oznami zmenu drzeneho PINu; vyjimka odberatele se jen zaloguje.</summary>
    private void RaiseHeldPinChanged()
    {
        try
        {
            // Handlers can run while the gate is held, so blocking on a signing call from one
            // would deadlock.
            HeldPinChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger?.Warning("Held-PIN subscriber threw: {Type}", ex.GetType().Name);
        }
    }

    /// <summary>Drzet si PIN pro tiche podpisovani (jen pri aktivnim rezimu).
    /// Kopie je nutna: sdileny SecureString z promptu se po navratu
    /// disposne.</summary>
    private void RetainPin(SecureString pin, string tokenId)
    {
        // With auto-sign off nothing is kept, and the prompt's PIN ends with its using block.
        if (!AutoSignActive()) return;
        SecureString copy;
        // A failed copy only means no PIN is held. The current signature still proceeds.
        try { copy = pin.Copy(); }
        catch (Exception)
        {
            return;
        }
        // The id is written before the PIN is published, so a reader that sees the new PIN also
        // sees its token id.
        _heldPinTokenId = tokenId;
        var previous = Interlocked.Exchange(ref _heldPin, copy);
        previous?.Dispose();
        // Replacing a held PIN raises no event, because HasHeldPin stays true.
        if (previous is null) RaiseHeldPinChanged();
    }

    /// <summary>Periodicky idle check: zavre necinne session.</summary>
    private void OnIdleTick()
    {
        // Tick NESMI cekat na gate: drzi-li ho podpis cekajici na PIN,
        // tick se preskoci.
        if (!_gate.Wait(0)) return;
        try
        {
            // Dispose may have completed between the timer firing and this tick taking the gate.
            if (_disposed) return;
            CloseIdle(_time.GetUtcNow());
        }
        catch (Exception ex)
        {
            _logger?.Warning("Idle lock: closing a token session failed: {Type}",
                ex.GetType().Name);
        }
        finally
        {
            _gate.Release();
        }
    }

    // ------------------------------------------------------------------ core

    private async Task<SignResult> SignLocked(SigningRequest request, CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        // Idle sessions are closed first, so a request after a long pause logs in again instead of
        // reusing them.
        CloseIdle(now);

        // 1. Podpisove vstupy z tela (engine-side, ne z hlavicky)
        var parsedOptions = request.Environment == SigningEnvironment.Production
            ? _options.Verification with { RequireKnownServerDrift = true }
            : _options.Verification;
        // Production is always verified with RequireKnownServerDrift, whatever the configured
        // options say.
        var parseRefusal = SigningRequestVerifier.Parse(
            request, now, _drift?.CurrentDrift, parsedOptions, out var parsed);
        if (parseRefusal is not null) return SignResult.Refused(request.Id, parseRefusal);

        // 2. Certifikat
        var selectRefusal = SelectCertificate(request, parsed, now, out var selected);
        if (selectRefusal is not null) return SignResult.Refused(request.Id, selectRefusal);

        // 3. Lokalni policy
        var decision = _policy.Evaluate(request, parsed.Payload);
        // Policy runs before any session or PIN prompt, so a refused request never reaches the
        // private key.
        if (!decision.Allowed)
        {
            // Only PayloadInvalid keeps its own kind. Every other policy reason is reported as
            // PolicyRefused.
            var kind = decision.Reason == SigningRequestRefusalReason.PayloadInvalid
                ? SignFailureKind.PayloadInvalid
                : SignFailureKind.PolicyRefused;
            return SignResult.Refused(request.Id,
                new SigningRefusal(kind, decision.Message ?? "refused by local policy"));
        }

        // 4. Signing input, na kterem bude nezavisla verifikace
        var inputRefusal = SigningRequestVerifier.BuildSigningInput(
            parsed, selected!.Certificate, parsedOptions, out var signingInput);
        if (inputRefusal is not null) return SignResult.Refused(request.Id, inputRefusal);
        // These exact bytes are signed and verified, and the JWS reuses the same string, so all
        // three agree.
        var inputBytes = Encoding.ASCII.GetBytes(signingInput!);

        // 5. Session + PIN
        var (session, sessionRefusal) = await GetSession(selected!, request, ct)
            .ConfigureAwait(false);
        if (sessionRefusal is not null) return SignResult.Refused(request.Id, sessionRefusal);

        // 6. Podpis
        byte[] signature;
        try
        {
            signature = await SignOnSession(session!, selected!, request, inputBytes, ct)
                .ConfigureAwait(false);
            _sessions[selected!.Token.Id] =
                _sessions[selected.Token.Id] with { LastUsed = _time.GetUtcNow() };
        }
        catch (SignRefusedException refused)
        {
            return SignResult.Refused(request.Id, refused.Refusal);
        }
        catch (TokenException token)
        {
            // Device errors and expired sessions drop the session and the held PIN, so the next
            // request logs in fresh.
            if (token.Kind is TokenErrorKind.DeviceError or TokenErrorKind.SessionExpired)
                DropSession(selected.Token.Id);
            return SignResult.Refused(request.Id,
                new SigningRefusal(SignFailure.FromToken(token.Kind), token.Message));
        }

        // 7. Lokalni nezavisla verifikace — nad presne tymiz bytes
        //    signing inputu.
        if (!CertificateRules.VerifyRs256(selected.Certificate, inputBytes, signature))
        {
            _logger?.Error(
                "Local RS256 verification FAILED for request {RequestId} on token {Token}",
                request.Id, selected.Token.Label);
            return SignResult.Refused(request.Id, new SigningRefusal(
                SignFailureKind.LocalVerificationFailed,
                "the token produced a signature that does not verify with the certificate"));
        }

        // 8. Skladba + server-side self-check
        var jws = string.Concat(signingInput, ".",
            Base64Url.EncodeToString(signature));
        // This is a second check on the finished JWS against the request payload and thumbprint.
        // Any result other than "ok" is added to the refusal text.
        var serverCheck = ServerJwsCheck.Verify(
            jws, request.Payload, selected.Sha256Thumbprint);
        if (serverCheck != "ok")
            return SignResult.Refused(request.Id, new SigningRefusal(
                SignFailureKind.LocalVerificationFailed,
                "the finished JWS would not pass the server check: " + serverCheck));

        return SignResult.Signed(request.Id, jws, selected.SerialHex);
    }

    /// <summary>
    /// Vyber certifikatu podle serioveho cisla. x5c[0] z hlavicky a certifikat
    /// potvrzeny pro firmu jsou dalsi filtry: nesoulad s nimi je odmitnuti.
    /// </summary>
    private SigningRefusal? SelectCertificate(
        SigningRequest request, ParsedSigningRequest parsed, DateTimeOffset now,
        out TokenCertificate? selected)
    {
        selected = null;

        var matches = new List<TokenCertificate>();
        foreach (var provider in _providers)
        {
            IReadOnlyList<TokenInfo> tokens;
            // A provider that fails to list is skipped rather than fatal. ToList forces the
            // enumeration inside the try.
            try { tokens = provider.List().ToList(); }
            catch (TokenException) { continue; }

            foreach (var token in tokens)
            {
                try
                {
                    matches.AddRange(provider.ListCertificates(token)
                        .Where(c => CertificateRules.SerialsEqual(c.SerialHex, request.CertificateSerial)));
                }
                catch (TokenException) { /* tento token je v erroru — pokracuj */ }
            }
            // prvni provider se shodou staci
            if (matches.Count > 0) break;
        }

        // x5c je co-evidence: hlavickovy certifikat musi byt mezi shodami.
        if (parsed.HeaderX5c.Count > 0)
        {
            var before = matches.Count;
            // Compares the raw certificate bytes exactly. Only the first x5c entry is used.
            matches = matches
                .Where(c => c.Certificate.RawData.AsSpan().SequenceEqual(parsed.HeaderX5c[0]))
                .ToList();
            // If nothing matched the serial, x5c has nothing to contradict, and the not-found
            // refusal below applies.
            if (before > 0 && matches.Count == 0)
                return new SigningRefusal(SignFailureKind.HeaderCertificateMismatch,
                    "header x5c[0] is not the certificate with the requested serial");
        }

        // Certifikat potvrzeny pro firmu: shody se zuzi na nej.
        var bound = _bindings?.GetBoundCertificateSha256(request.CompanyId);
        if (bound is not null)
        {
            var before = matches.Count;
            // Uses ordinal, case-sensitive equality, so the bound value must have the same casing
            // as Sha256Thumbprint.
            matches = matches.Where(c => c.Sha256Thumbprint == bound).ToList();
            if (before > 0 && matches.Count == 0)
                return new SigningRefusal(SignFailureKind.CertificateNotBound,
                    "the requested certificate is not the one confirmed for this company");
        }

        // V produkci musi byt pro firmu potvrzeny certifikat; bez nej se
        // nepodepisuje lokalne zvolenym certifikatem.
        if (bound is null && request.Environment == SigningEnvironment.Production
            && matches.Count > 0)
            return new SigningRefusal(
                SignFailureKind.CertificateNotBound,
                "no certificate has been confirmed for this company yet");

        if (matches.Count == 0)
            return new SigningRefusal(SignFailureKind.CertificateNotFound,
                "no token with the requested certificate is present");
        // The same certificate seen more than once shares a thumbprint and is not ambiguous, so
        // matches[0] is then as good as any.
        if (matches.Select(c => c.Sha256Thumbprint).Distinct().Count() > 1)
            return new SigningRefusal(SignFailureKind.CertificateAmbiguous,
                "several different certificates match the requested serial");

        var certificate = matches[0];

        // NotBefore is inclusive and NotAfter is exclusive, so at exactly NotAfter the certificate
        // is refused.
        if (now < certificate.NotBefore || now >= certificate.NotAfter)
            return new SigningRefusal(SignFailureKind.CertificateNotValid,
                "the certificate is not valid now");
        if (!certificate.IsSigningCapable)
            return new SigningRefusal(SignFailureKind.CertificateNotForSigning,
                "the certificate's KeyUsage does not allow signing");
        // QC je nutny jen v produkci
        if (request.Environment == SigningEnvironment.Production && !certificate.IsQualified)
            return new SigningRefusal(SignFailureKind.KeyNotQualified,
                "the certificate is not a qualified certificate (QcCompliance is required)");

        selected = certificate;
        return null;
    }

    /// <summary>
    /// Otevri nebo opakovane pouzij session tokenu.
    /// Vyzaduje-li token PIN, ziska se pres <see cref="IPinPrompt"/> a po
    /// uspesnem loginu se muze drzet pro tiche podpisovani.
    /// </summary>
    private async Task<(ITokenSession? Session, SigningRefusal? Refusal)> GetSession(
        TokenCertificate certificate, SigningRequest? request, CancellationToken ct)
    {
        var token = certificate.Token;
        // A cached session is reused without checking PIN state or token presence again.
        // CloseIdle, which runs before this, is what removes stale sessions.
        if (_sessions.TryGetValue(token.Id, out var open))
            return (open.Session, null);

        // Refresh lists tokens again, so this probes each provider of the right kind until one
        // still sees the token.
        var provider = _providers.FirstOrDefault(p =>
            p.Kind == token.Kind && Refresh(p, token) is not null);
        if (provider is null)
        {
            ClearHeldPin(); // token odpojen: drzeny PIN nesmi prezit
            return (null, new SigningRefusal(SignFailureKind.TokenMissing, "token is not present"));
        }

        var incorrectSeen = false;
        // A MaxPinAttempts of zero or less still allows one attempt. A value of 3 allows three
        // prompts before the final refusal.
        for (var attempt = 1; attempt <= Math.Max(1, _options.MaxPinAttempts); attempt++)
        {
            var current = Refresh(provider, token);
            if (current is null)
                return (null, new SigningRefusal(SignFailureKind.TokenMissing, "token is not present"));

            // After a wrong PIN, a token on its final try is not prompted again, so the engine
            // never spends the attempt that would lock it.
            var state = PinStateRefusal(current, incorrectSeen);
            if (state is not null) return (null, state);

            try
            {
                ITokenSession acquired;
                if (!current.RequiresPin)
                {
                    acquired = provider.Login(current, pin: null);
                }
                else
                {
                    // The prompt's PIN is disposed when this block ends. RetainPin keeps its own
                    // copy.
                    using var pin = await PromptAsync(new PinPromptContext(
                        current, certificate, request,
                        PinPromptReason.TokenLogin, attempt, incorrectSeen), ct)
                        .ConfigureAwait(false);
                    if (pin is null)
                        return (null, new SigningRefusal(SignFailureKind.UserCancelled,
                            "the user cancelled the PIN prompt"));

                    acquired = provider.Login(current, pin);
                    // Ponechat PIN pro tiche podpisovani (jen pri aktivnim rezimu)
                    RetainPin(pin, token.Id);
                }
                // Stamped with the current time, so idle closing counts from login.
                _sessions[token.Id] = new OpenSession(acquired, _time.GetUtcNow());
                return (acquired, null);
            }
            catch (TokenException ex) when (ex.Kind == TokenErrorKind.PinIncorrect &&
                                            current.RequiresPin)
            {
                // Only a wrong PIN on a PIN-requiring token loops for another prompt. Any other
                // token error ends the attempt.
                _logger?.Warning("Incorrect PIN for token {Token} (attempt {Attempt})",
                    token.Label, attempt);
                ClearHeldPin(); // spatny login-PIN nesmi zustat drzeny
                incorrectSeen = true;
            }
            catch (TokenException ex)
            {
                // Spatny/zamceny PIN nebo nutny login: drzeny PIN zahodit.
                if (ex.Kind is TokenErrorKind.PinIncorrect or
                              TokenErrorKind.PinLocked or
                              TokenErrorKind.LoginRequired)
                    ClearHeldPin();
                return (null, new SigningRefusal(SignFailure.FromToken(ex.Kind), ex.Message));
            }
            catch (PromptCancelledByLockException)
            {
                // zamek zrusil cekajici prompt (navazany CTS)
                return (null, new SigningRefusal(SignFailureKind.UserCancelled,
                    "the Bridge was locked while waiting for the PIN"));
            }
        }
        // Token state is read once more so the refusal can report a lock or final try caused by
        // the last wrong PIN.
        return (null, PinIncorrectRefusal(Refresh(provider, token)));
    }

    /// <summary>
    /// Podpis na session. Vyzaduje-li klic PIN pro kazdy podpis, pouzije se
    /// drzeny PIN (tichy rezim), jinak se PIN vyzada pres <see cref="IPinPrompt"/>.
    /// </summary>
    private async Task<byte[]> SignOnSession(
        ITokenSession session, TokenCertificate certificate,
        SigningRequest? request, byte[] input, CancellationToken ct)
    {
        // bez per-signature PINu nebo s protected authentication path = bez promptu
        if (!session.RequiresPinPerSignature(certificate) ||
            certificate.Token.ProtectedAuthenticationPath)
            return session.SignRs256(certificate, input, pin: null);

        // Tiche podpisovani: drzeny PIN bez PIN promptu.
        if (!AutoSignActive())
        {
            // rezim neni aktivni → povoleni drzet PIN zaniklo; zahodit.
            ClearHeldPin();
        }
        else
        {
            // Snapshot taken once. A concurrent clear shows up as ObjectDisposedException below
            // and falls through to the prompt.
            var heldSnapshot = Volatile.Read(ref _heldPin);
            if (heldSnapshot is not null && _heldPinTokenId == certificate.Token.Id)
            {
                try
                {
                    // Signs with a copy, so a clear that disposes the held PIN does not affect the
                    // token call.
                    using var shared = heldSnapshot.Copy();
                    return session.SignRs256(certificate, input, shared);
                }
                catch (TokenException ex) when (ex.Kind is
                    TokenErrorKind.PinIncorrect or
                    TokenErrorKind.PinLocked or
                    TokenErrorKind.LoginRequired)
                {
                    // drzeny PIN uz nesedi: zahodit a NEopakovat
                    ClearHeldPin();
                    _logger?.Warning(
                        "Held PIN rejected by token {Token}; forgotten, not retried",
                        certificate.Token.Label);
                    // Refused instead of prompting, so a failing held PIN costs at most one token
                    // attempt.
                    throw new SignRefusedException(ex.Kind == TokenErrorKind.PinLocked
                        ? new SigningRefusal(SignFailureKind.PinLocked,
                            "the token's PIN is locked")
                        : new SigningRefusal(SignFailureKind.PinIncorrect,
                            "the PIN held for automatic signing was rejected " +
                            "(token not locked); it has been forgotten"));
                }
                catch (ObjectDisposedException)
                {
                    // drzeny PIN byl mezitim zahozen → prompt
                }
            }
        }

        // The provider is looked up once. Each attempt refreshes the token state from it.
        var provider = _providers.FirstOrDefault(p =>
            p.Kind == certificate.Token.Kind &&
            Refresh(p, certificate.Token) is not null);
        var incorrectSeen = false;
        for (var attempt = 1; attempt <= Math.Max(1, _options.MaxPinAttempts); attempt++)
        {
            var current = provider is null
                ? null
                : Refresh(provider, certificate.Token);
            // A null provider ends the loop on the first pass as TokenMissing.
            if (current is null)
                throw new SignRefusedException(
                    new SigningRefusal(SignFailureKind.TokenMissing, "token is not present"));

            var state = PinStateRefusal(current, incorrectSeen);
            if (state is not null) throw new SignRefusedException(state);

            SecureString? pin;
            try
            {
                pin = await PromptAsync(new PinPromptContext(
                    current, certificate, request,
                    PinPromptReason.PerSignature, attempt, incorrectSeen), ct)
                    .ConfigureAwait(false);
            }
            catch (PromptCancelledByLockException)
            {
                throw new SignRefusedException(new SigningRefusal(
                    SignFailureKind.UserCancelled,
                    "the Bridge was locked while waiting for the PIN"));
            }

            // The PIN is disposed after each attempt, whether it was accepted, rejected or
            // cancelled.
            using (pin)
            {
                if (pin is null)
                    throw new SignRefusedException(new SigningRefusal(
                        SignFailureKind.UserCancelled,
                        "the user cancelled the PIN prompt"));

                try
                {
                    // An existing held PIN is not replaced here. Only the first accepted PIN is
                    // retained.
                    var sig = session.SignRs256(certificate, input, pin);
                    // prvni PIN, ktery token skutecne akceptoval, se
                    // drzi (kopie) pro tiche podpisovani.
                    if (Volatile.Read(ref _heldPin) is null)
                        RetainPin(pin, certificate.Token.Id);
                    return sig;
                }
                catch (TokenException ex) when (ex.Kind == TokenErrorKind.PinIncorrect)
                {
                    // Only a wrong PIN retries. A locked PIN or any other token error propagates
                    // to the caller's TokenException handler.
                    _logger?.Warning("Incorrect PIN for token {Token} (attempt {Attempt})",
                        certificate.Token.Label, attempt);
                    ClearHeldPin(); // spatny PIN nesmi zustat drzeny
                    incorrectSeen = true;
                }
            }
        }
        throw new SignRefusedException(PinIncorrectRefusal(
            provider is null ? null : Refresh(provider, certificate.Token)));
    }

    // ------------------------------------------------------------------ state watching for PIN retries

    private static TokenInfo? Refresh(ITokenProvider provider, TokenInfo token)
    {
        try
        {
            // Matches by token id only. A listing failure counts as the token being absent.
            return provider.List().FirstOrDefault(t => t.Id == token.Id);
        }
        catch (TokenException)
        {
            return null;
        }
    }

    private static SigningRefusal? PinStateRefusal(TokenInfo current, bool previousIncorrect)
    {
        if (current.PinLocked) return new SigningRefusal(SignFailureKind.PinLocked, "the token's PIN is locked");
        if (previousIncorrect && current.PinFinalTry)
            return PinIncorrectRefusal(current);
        return null;
    }

    /// <summary>
    /// A lock is reported first, then a final try. With no token state, a plain incorrect PIN is
    /// reported.
    /// </summary>
    private static SigningRefusal PinIncorrectRefusal(TokenInfo? current)
    {
        if (current is not null && current.PinLocked)
            return new SigningRefusal(SignFailureKind.PinLocked, "the token's PIN is locked");
        if (current is not null && current.PinFinalTry)
            return new SigningRefusal(SignFailureKind.PinIncorrect,
                "PIN incorrect (token not locked; one attempt left before it locks)");
        return new SigningRefusal(SignFailureKind.PinIncorrect, "PIN incorrect (token not locked)");
    }

    private async Task<SecureString?> PromptAsync(
        PinPromptContext context, CancellationToken ct)
    {
        // zamek (idle/host/Dispose) zrusi CEKAJICI prompt
        var lockToken = Volatile.Read(ref _lockCts).Token;
        // The source is read once, since LockAsync may swap it. A source that is already
        // cancelled, as after Dispose, refuses before any prompt is shown.
        if (lockToken.IsCancellationRequested) throw new PromptCancelledByLockException();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lockToken);
        try
        {
            return await _pinPrompt.RequestPinAsync(context, linked.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lockToken.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Only a cancellation caused by the lock alone becomes a lock refusal. If the caller's
            // token is also cancelled, the OperationCanceledException propagates.
            throw new PromptCancelledByLockException();
        }
    }

    private sealed partial class SignRefusedException : Exception
    {
        public SigningRefusal Refusal { get; }
    }

    /// <summary>
    /// Zamek/Dispose zrusil cekajici PIN prompt — sign konci refusal
    /// <see cref="SignFailureKind.UserCancelled"/>.
    /// </summary>
    private sealed class PromptCancelledByLockException : Exception
    {
        public PromptCancelledByLockException() { }
    }

    private void CloseIdle(DateTimeOffset now)
    {
        // Je-li tichy rezim aktivni, session se pro necinnost nezaviraji —
        // zavre se jen session, jejiz token uz neni pritomen.
        if (AutoSignActive())
        {
            // ToList takes a snapshot, because DropSession removes entries during the loop.
            foreach (var (id, open) in _sessions.ToList())
            {
                // A session counts as present if any provider, of any kind, lists its token id.
                var tokenGone = !_providers.Any(p =>
                    Refresh(p, open.Session.Token) is not null);
                if (tokenGone) DropSession(id);
            }
            return;
        }

        // Tichy rezim neni aktivni: zahodit drzeny PIN a zavrit necinne session.
        ClearHeldPin();

        foreach (var (id, open) in _sessions.ToList())
        {
            // Example: with an IdleLock of 5 minutes, a session last used exactly 5:00 ago is
            // closed, because reaching the limit counts as idle.
            if (now - open.LastUsed >= _options.IdleLock) DropSession(id);
        }
    }

    private void DropSession(string tokenId)
    {
        // The held PIN is cleared below even when no session was stored under this id.
        if (_sessions.Remove(tokenId, out var open))
            open.Session.Dispose();
        // Zavrena session = pristi login znovu; drzeny PIN zahodit.
        ClearHeldPin();
    }

    private void CloseAll()
    {
        foreach (var id in _sessions.Keys.ToList()) DropSession(id);
    }

    /// <summary>
    /// Immutable. LastUsed is updated by replacing the map entry with a with-copy.
    /// </summary>
    private sealed record OpenSession(ITokenSession Session, DateTimeOffset LastUsed);
}
