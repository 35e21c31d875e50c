using System.Text.Json;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Signing.Engine;
using Alrefen.Signing;
using Serilog;

namespace Alrefen.Bridge.Core.Policy;

/// <summary>
/// The local semantic policy over a structurally valid <see cref="SigningRequest"/> (§2.4 &quot;The policy check&quot;).
/// The signature tells us <i>who</i>; this tells us whether that party may have an agent sign <i>this</i>. Failing
/// <i>closed</i> is the rule — an unrecognised or over-broad purpose is refused, never signed.
/// </summary>
public sealed class SigningPolicy : IPolicy
{
    /// <summary>Bounds the registry lookup made under an unattended write (§170). Fails closed on expiry.</summary>
    private static readonly TimeSpan ServerPolicyTimeout = TimeSpan.FromSeconds(8);

    private readonly Func<BridgeConfig> _configProvider;
    private readonly IConfirmationPrompt? _confirmationPrompt;
    private readonly ILogger? _logger;
    private readonly IServerPolicySource? _serverPolicy;
    private readonly IAutoSignLog? _autoSignLog;

    /// <param name="config">The local policy. Null means <see cref="BridgeConfig"/>'s defaults.</param>
    /// <param name="confirmationPrompt">The UI capability for the one-time-confirm path (§2.6); null in a
    /// headless host, where that path refuses.</param>
    /// <param name="logger">Null logs nothing.</param>
    /// <param name="serverPolicy">The account-level switch's source (§170, §342) — the relier's registry,
    /// asked with the bearer that made this signer pair. Null (e.g. a test, or a host that paired before
    /// this was wired) means an auto-sign on its local intent alone: it asks instead.</param>
    /// <param name="autoSignLog">Where the tool records what it signed on its own (§317). Same fail-closed
    /// — without it an auto-sign on local intent alone does not happen.</param>
    public SigningPolicy(
        BridgeConfig? config = null,
        IConfirmationPrompt? confirmationPrompt = null,
        ILogger? logger = null,
        IServerPolicySource? serverPolicy = null,
        IAutoSignLog? autoSignLog = null)
        : this(SnapshotOf(config), confirmationPrompt, logger, serverPolicy, autoSignLog)
    {
    }

    /// <summary>
    /// Reads the configuration live — the signer hosts pass a closure over the tool's config store, so a saved
    /// preference takes effect on the very next request (§206). Never cached: a switch the account owner turned
    /// off must stop the signing service, not the next restart.
    /// </summary>
    public SigningPolicy(
        Func<BridgeConfig> configProvider,
        IConfirmationPrompt? confirmationPrompt = null,
        ILogger? logger = null,
        IServerPolicySource? serverPolicy = null,
        IAutoSignLog? autoSignLog = null)
    {
        _configProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
        _confirmationPrompt = confirmationPrompt;
        _logger = logger;
        _serverPolicy = serverPolicy;
        _autoSignLog = autoSignLog;
    }

    /// <summary>
    /// The same instance is returned on every call, so later edits to any store are never seen.
    /// Only the Func constructor reads live.
    /// </summary>
    private static Func<BridgeConfig> SnapshotOf(BridgeConfig? config)
    {
        var snapshot = config ?? new BridgeConfig();
        return () => snapshot;
    }

    /// <summary>
    /// The allowed top-level payload keys for each purpose (§2.4's whitelist) — the single source the Agent API's
    /// registration validation imports too (§10a, `relier/docs/SIGNING_BRIDGE_PROTOCOL.md` §3), now a reference into
    /// <c>Alrefen.Signing</c> (one catalogue, §344).
    /// <para>Keyed by the catalogue's purpose name; the lookup converts at its boundary and tolerates an out-of-range
    /// value (into <c>IReadOnlySet</c>, since <see cref="SigningPurposes.PayloadKeysFor"/> returns a read-only
    /// collection).</para>
    /// </summary>
    public static IReadOnlySet<string>? PayloadKeysFor(SigningRequestPurpose purpose)
    {
        // A fresh ordinal set is built per call. It is null when the catalogue has no entry for
        // the wire name, and Evaluate refuses that.
        var keys = SigningPurposes.PayloadKeysFor(SigningRequestVerifier.WireName(purpose));
        return keys == null ? null : new HashSet<string>(keys, StringComparer.Ordinal);
    }

    /// <inheritdoc />
    public PolicyDecision Evaluate(SigningRequest request, ParsedPayload payload)
    {
        var allowedKeys = PayloadKeysFor(request.Purpose);
        if (allowedKeys is null)
        {
            return Refuse(request, SigningRequestRefusalReason.Policy, $"purpose '{request.Purpose}' is not in the local policy's purpose whitelist");
        }

        // Refuse a payload carrying a top-level key that isn't in the purpose's whitelist (§2.4).
        var unknown = payload.TopLevelKeys.Where(k => !allowedKeys.Contains(k)).ToList();
        // Matching is ordinal and case-sensitive, so a key that differs from a whitelisted one
        // only by case counts as unknown.
        if (unknown.Count > 0)
        {
            return Refuse(
                request,
                SigningRequestRefusalReason.PayloadInvalid,
                $"payload for purpose '{request.Purpose}' has keys outside the whitelist: {string.Join(", ", unknown)}");
        }

        // The keys were never enough: a purpose's head is a SHAPE, so the head's values are checked against it too
        // (§2.4 step 2).
        var shapeDefect = PayloadShape.Validate(SigningRequestVerifier.WireName(request.Purpose), payload.Root);
        if (shapeDefect is not null)
        {
            return Refuse(request, SigningRequestRefusalReason.PayloadInvalid, shapeDefect);
        }

        // Whitelist, shape and class are all checked before either auto-sign path, so nothing is
        // signed on a payload that failed them.
        var isRead = SigningRequestVerifier.IsReadPurpose(request.Purpose);
        var expectedClass = isRead ? SigningRequestClass.Read : SigningRequestClass.Write;
        // Without this, a write purpose sent with the Read class would take the read branch and
        // sign unattended.
        if (request.Class != expectedClass)
        {
            return Refuse(request, SigningRequestRefusalReason.Policy, $"request class '{request.Class}' does not match purpose '{request.Purpose}'");
        }

        if (isRead)
        {
            return Allow(request, PolicyOutcome.AutoSignedRead);
        }

        // A true here means the log row has already been appended, since MayAutoSignWrite writes
        // it before returning.
        if (MayAutoSignWrite(request, payload))
        {
            return Allow(request, SigningPurposes.IsDecision(SigningRequestVerifier.WireName(request.Purpose)) ? PolicyOutcome.AutoSignedDecision : PolicyOutcome.AutoSignedWrite);
        }

        if (_confirmationPrompt is null)
        {
            return Refuse(request, SigningRequestRefusalReason.Policy, "a write purpose needs confirmation, but no confirmation capability is configured");
        }

        // This blocks the calling thread until the operator answers; no timeout is applied on this
        // path.
        var confirmed = _confirmationPrompt.ConfirmAsync(request, payload).GetAwaiter().GetResult();
        return confirmed
            ? Allow(request, PolicyOutcome.ConfirmedByUser)
            : Refuse(request, SigningRequestRefusalReason.UserDeclined, "the user did not confirm this write request");
    }

    /// <summary>
    /// Whether a write may go unattended — both halves (§170, §206):
    /// <list type="number">
    /// <item><i>locally</i>, the preference must be on, and the registry check and the log must be wired.</item>
    /// <item>the participant's account must currently allow it (the relier's registry — §342). Asking is the only
    /// answer when that cannot be confirmed.</item>
    /// </list>
    /// Nothing is signed if the outcome cannot be recorded (§317) — the log is part of the feature, and an
    /// unrecorded unattended act is precisely what this design rules out. Failing <i>closed</i> throughout.
    /// </summary>
    private bool MayAutoSignWrite(SigningRequest request, ParsedPayload payload)
    {
        BridgeConfig config;
        try
        {
            // The provider is called per request, so a toggle saved between requests applies to
            // the next one. A throwing provider means asking.
            config = _configProvider();
        }
        catch (Exception e)
        {
            _logger?.Warning(e, "Policy: could not read the local config; asking instead of signing automatically");
            return false;
        }

        var isDecision = SigningPurposes.IsDecision(SigningRequestVerifier.WireName(request.Purpose));
        // Decisions have their own toggle: for a decision purpose AutoSignLocallyOn is not
        // consulted, and the reverse holds for other writes.
        if (!(isDecision ? config.AutoSignDecisionsLocallyOn : config.AutoSignLocallyOn))
        {
            return false;
        }

        if (_serverPolicy is null || _autoSignLog is null)
        {
            // The toggle can be on (loaded from a store where it was set) in a host that never wired the
            // registry check — an agent that never pairs different software (§342), or a test. Fail closed:
            // an auto-sign needs both halves, and a half that is off here is asking, one round trip.
            _logger?.Warning("Policy: automatic signing is on locally but not fully wired; asking instead");
            return false;
        }

        bool allowed;
        try
        {
            // Synchronous, like the rest of this class: the confirmation capability below is too. Bounded, so a
            // registry that does not answer is a refusal of the policy, not a hung request.
            using var cts = new CancellationTokenSource(ServerPolicyTimeout);
            // The same token bounds the start and is handed to the source; with AgentPolicyClient
            // it cancels the HTTP call. A timeout surfaces as an exception caught below.
            allowed = Task.Run(
                    () => isDecision ? _serverPolicy.IsUnattendedDecisionsAllowedAsync(cts.Token) : _serverPolicy.IsUnattendedWriteAllowedAsync(cts.Token),
                    cts.Token)
                .GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            // A timeout, a non-success status or an unparsable body all end here as asking, never
            // as signing.
            _logger?.Warning(e, "Policy: could not confirm the server allows automatic signing; asking instead (request {RequestId})", request.Id);
            return false;
        }

        if (!allowed)
        {
            _logger?.Information("Policy: the account owner has turned automatic signing off; asking instead (request {RequestId})", request.Id);
            return false;
        }

        try
        {
            // The row is written before any signature exists, so a row can record a signing that
            // later fails. A failed append means no auto-sign.
            _autoSignLog.Append(LogEntryFor(request, payload));
        }
        catch (Exception e)
        {
            _logger?.Warning(e, "Policy: could not record the automatic signature; asking instead (request {RequestId})", request.Id);
            return false;
        }

        return true;
    }

    /// <summary>
    /// What the log records (§317) — the document's number and the private server's &quot;why&quot; triple (EUID, decision,
    /// totals; §176) where the purpose carries them. Never the document: that stays on the machine (§207). Every
    /// piece read leniently and bounded — a payload already validated against the purpose's shape, but still input.
    /// </summary>
    internal static AutoSignLogEntry LogEntryFor(SigningRequest request, ParsedPayload payload)
    {
        var purpose = SigningRequestVerifier.WireName(request.Purpose);
        // The timestamp is taken when the entry is built, not when the signature is produced.
        var entry = new AutoSignLogEntry(DateTimeOffset.UtcNow, request.Id, purpose, DocumentNumberOf(payload));
        try
        {
            var root = payload.Root;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return entry;
            }

            var euid = Bounded(root, "euid", PayloadShape.MaxEuidLength);
            switch (purpose)
            {
                case "accept_reject":
                {
                    var accepted = root.TryGetProperty("isAccepted", out var v) && v.ValueKind == JsonValueKind.True;
                    var reason = Bounded(root, "rejectReasonCode", PayloadShape.MaxCodeLength);
                    // isAccepted false with rejectReasonCode "R1" gives "rejected (R1)", and
                    // without a code just "rejected". Anything but a literal true counts as
                    // rejected.
                    return entry with { Euid = euid, Decision = accepted ? "accepted" : reason == null ? "rejected" : $"rejected ({reason})" };
                }

                case "purchase_vat_totals":
                    if (PayloadShape.TryVatTotals(root, out var lines, out var taxable, out var vat))
                    {
                        return entry with { Euid = euid, Totals = $"lines {lines}; taxable {taxable}; VAT {vat}" };
                    }

                    return entry with { Euid = euid };

                // Other purposes record only the time, request id, purpose and document number.
                default:
                    return entry;
            }
        }
        catch (InvalidOperationException)
        {
            // JsonElement accessors throw this on a wrong value kind. The log keeps the entry as
            // first built rather than failing the signing.
            return entry;
        }
    }

    /// <summary>
    /// With max 5, "ABCDEFG" becomes "ABCDE". A missing key, a non-string value or blank text gives
    /// null.
    /// </summary>
    private static string? Bounded(JsonElement root, string name, int max) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() is { } text && !string.IsNullOrWhiteSpace(text)
                ? text.Length <= max ? text : text[..max]
                : null
            : null;

    /// <summary><c>document.header.docNumber</c>, bounded — what a row of the log is about for a document purpose.</summary>
    private static string? DocumentNumberOf(ParsedPayload payload)
    {
        try
        {
            var root = payload.Root;
            // The number is cut to 64 characters. A missing or non-object level, or a blank
            // number, gives null.
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("document", out var doc) && doc.ValueKind == JsonValueKind.Object
                && doc.TryGetProperty("header", out var header) && header.ValueKind == JsonValueKind.Object
                && header.TryGetProperty("docNumber", out var number) && number.ValueKind == JsonValueKind.String
                    ? (number.GetString() is { } text && !string.IsNullOrWhiteSpace(text) ? (text.Length <= 64 ? text : text[..64]) : null)
                    : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private PolicyDecision Allow(SigningRequest request, PolicyOutcome outcome)
    {
        _logger?.Information("Policy allow: request {RequestId} ({Purpose}) -> {Outcome}", request.Id, request.Purpose, outcome);
        return PolicyDecision.Allow(outcome);
    }

    private PolicyDecision Refuse(SigningRequest request, SigningRequestRefusalReason reason, string message)
    {
        _logger?.Warning("Policy refuse: request {RequestId} ({Purpose}) -> {Reason}: {Message}", request.Id, request.Purpose, reason, message);
        return PolicyDecision.Refuse(reason, message);
    }
}
