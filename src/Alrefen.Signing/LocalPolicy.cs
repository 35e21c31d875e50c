/*
 * Decides locally whether a signing request may be signed without a person confirming it, and
 * checks payload shape for the accept_reject and purchase_vat_totals purposes.
 * LocalPolicy.Evaluate walks a fixed order: purpose known, payload keys whitelisted, class
 * matching the purpose, then read, decision or write, returning the first refusal or an allow
 * outcome. PayloadShape.Validate returns the first failure as a sentence or null, and TryVatTotals
 * sums line amounts with a scale taken from the JSON text. Numbers are read as exact decimals from
 * their raw text.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Alrefen.Signing;

/// <summary>
/// Built only through Allow or Refuse; a refusal always has Outcome "refused" and a failure kind,
/// while an allow has neither Failure nor Message.
/// </summary>
public sealed class LocalPolicyDecision
{
    private LocalPolicyDecision(bool allowed, string outcome, SignFailureKind? failure, string? message)
    {
        Allowed = allowed;
        Outcome = outcome;
        Failure = failure;
        Message = message;
    }

    public bool Allowed { get; }

    public string Outcome { get; }

    public SignFailureKind? Failure { get; }

    public string? Message { get; }

    public static LocalPolicyDecision Allow(string outcome)
    {
        return new LocalPolicyDecision(true, outcome, null, null);
    }

    public static LocalPolicyDecision Refuse(SignFailureKind kind, string message)
    {
        return new LocalPolicyDecision(false, "refused", kind, message);
    }
}

public static class LocalPolicy
{
    public static LocalPolicyDecision Evaluate(
        string purpose,
        string cls,
        IEnumerable<string> topLevelKeys,
        bool unattendedWrite,
        bool unattendedDecisions = false)
    {
        // A null key list means the purpose is unknown to the local policy, and nothing else is
        // checked.
        IReadOnlyCollection<string>? allowed = SigningPurposes.PayloadKeysFor(purpose);
        if (allowed == null)
        {
            return LocalPolicyDecision.Refuse(
                SignFailureKind.PolicyRefused,
                "purpose '" + purpose + "' is not in the local policy's purpose whitelist");
        }

        // Every key not in the list is reported, in the order given, so a repeated stray key
        // appears more than once.
        var unexpected = topLevelKeys.Where(k => !allowed.Contains(k)).ToList();
        if (unexpected.Count > 0)
        {
            return LocalPolicyDecision.Refuse(
                SignFailureKind.PayloadInvalid,
                "payload for purpose '" + purpose + "' has keys outside the whitelist: "
                    + string.Join(", ", unexpected));
        }

        // This runs after the key check, so a payload failing both is reported as PayloadInvalid.
        if (!string.Equals(cls, SigningPurposes.ClassOf(purpose), StringComparison.Ordinal))
        {
            return LocalPolicyDecision.Refuse(
                SignFailureKind.PolicyRefused,
                "request class '" + cls + "' does not match purpose '" + purpose + "'");
        }

        // Reads are allowed whatever the two opt-in flags say.
        if (SigningPurposes.IsRead(purpose))
        {
            return LocalPolicyDecision.Allow("auto_signed_read");
        }

        if (SigningPurposes.IsDecision(purpose))
        {
            // Decisions (accepting / rejecting a document, purchase VAT
            // totals) need their own local opt-in, separate from writes.
            return unattendedDecisions
                ? LocalPolicyDecision.Allow("auto_signed_unattended_decision")
                : LocalPolicyDecision.Refuse(
                    SignFailureKind.PolicyRefused,
                    "accepting / rejecting a document and purchase VAT totals need "
                    + "unattendedDecisions (a separate opt-in from unattendedWrite), "
                    + "which is not enabled");
        }

        // Anything neither read nor decision is handled as a write; unattendedDecisions does not
        // enable writes and unattendedWrite does not enable decisions.
        return unattendedWrite
            ? LocalPolicyDecision.Allow("auto_signed_unattended_write")
            : LocalPolicyDecision.Refuse(
                SignFailureKind.PolicyRefused,
                "a write purpose needs confirmation or unattendedWrite, which is not enabled");
    }
}

// Checks that a payload about to be signed has the field shape its purpose
// expects.
public static class PayloadShape
{
    /// <summary>
    /// Bounds used by the validators below; string lengths are compared through string.Length, so
    /// they count UTF-16 code units.
    /// </summary>
    public const int MaxVatLines = 50;
    public const int MaxEuidLength = 100;
    public const int MaxCommentLength = 500;
    public const int MaxCodeLength = 20;

    /// <summary>
    /// The only keys a VAT line may have; ValidateVatLine refuses any other key before looking at
    /// values.
    /// </summary>
    private static readonly string[] VatLineKeys =
    {
        "purchaseVatTaxIndicator", "vatCode", "vatPercent",
        "vatTaxableAmount", "vatAmount", "vatTotalAmount",
    };

    // Dot-decimal, culture-invariant text: at most 18 integer digits and 10
    // fraction digits, no leading zeros, no exponent.
    private static readonly Regex DecimalText =
        new Regex(@"^-?(0|[1-9][0-9]{0,17})(\.[0-9]{1,10})?$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Returns null when the payload has the expected shape, otherwise a
    // sentence naming the offending part.
    public static string? Validate(string purpose, JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return "payload is not a JSON object";
        }

        // Purposes other than these two pass once the payload is an object.
        return purpose switch
        {
            "accept_reject" => ValidateAcceptReject(root),
            "purchase_vat_totals" => ValidatePurchaseVatTotals(root),
            _ => null,
        };
    }

    private static string? ValidateAcceptReject(JsonElement root)
    {
        string? fault = RequireString(root, "euid", MaxEuidLength);
        if (fault != null)
        {
            return fault;
        }

        if (!root.TryGetProperty("isAccepted", out JsonElement accepted))
        {
            return "payload has no isAccepted";
        }

        // Only JSON true or false passes; a string such as "true" is refused.
        if (accepted.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return "isAccepted must be a boolean";
        }

        bool isAccepted = accepted.ValueKind == JsonValueKind.True;
        // A whitespace-only reason code comes back as null, so it counts as absent for the rules
        // below.
        string? faultCode = OptionalString(root, "rejectReasonCode", MaxCodeLength, out string? rejectReasonCode);
        if (faultCode != null)
        {
            return faultCode;
        }

        string? faultComment = OptionalString(root, "comment", MaxCommentLength, out _);
        if (faultComment != null)
        {
            return faultComment;
        }

        // With isAccepted true and a reason, or false without one, the payload fails;
        // {"euid":"x","isAccepted":false} fails for lack of a reason.
        if (isAccepted && rejectReasonCode != null)
        {
            return "an acceptance must not carry a reject reason";
        }

        if (!isAccepted && rejectReasonCode == null)
        {
            return "a rejection must carry a reject reason code";
        }

        return null;
    }

    private static string? ValidatePurchaseVatTotals(JsonElement root)
    {
        // euid is checked first, so a payload missing it is reported for that before anything
        // about the totals.
        string? fault = RequireString(root, "euid", MaxEuidLength);
        if (fault != null)
        {
            return fault;
        }

        if (!root.TryGetProperty("purchaseVatTotals", out JsonElement totals))
        {
            return "payload has no purchaseVatTotals";
        }

        if (totals.ValueKind != JsonValueKind.Array)
        {
            return "purchaseVatTotals must be an array";
        }

        // Between 1 and MaxVatLines lines are accepted, and the first failing line ends the check.
        int count = totals.GetArrayLength();
        if (count == 0)
        {
            return "purchaseVatTotals has no lines";
        }

        if (count > MaxVatLines)
        {
            return "purchaseVatTotals has too many lines";
        }

        int index = 0;
        foreach (JsonElement line in totals.EnumerateArray())
        {
            // index is incremented first, so messages number lines from 1: the first line is
            // purchaseVatTotals[1].
            index++;
            string? lineFault = ValidateVatLine(line, index);
            if (lineFault != null)
            {
                return lineFault;
            }
        }

        return null;
    }

    private static string? ValidateVatLine(JsonElement line, int index)
    {
        string prefix = "purchaseVatTotals[" + index.ToString(CultureInfo.InvariantCulture) + "]";
        if (line.ValueKind != JsonValueKind.Object)
        {
            return prefix + " is not an object";
        }

        // Unknown keys are checked before required ones, so a misspelled key is reported as
        // unexpected rather than as missing.
        foreach (JsonProperty extra in line.EnumerateObject())
        {
            if (Array.IndexOf(VatLineKeys, extra.Name) < 0)
            {
                return prefix + " has the unexpected key " + extra.Name;
            }
        }

        foreach (string key in new[] { "purchaseVatTaxIndicator", "vatCode" })
        {
            string? fault = RequireString(line, key, MaxCodeLength);
            if (fault != null)
            {
                return prefix + ": " + fault;
            }
        }

        var numbers = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (string key in new[] { "vatPercent", "vatTaxableAmount", "vatAmount", "vatTotalAmount" })
        {
            if (!line.TryGetProperty(key, out JsonElement value))
            {
                return prefix + " has no " + key;
            }

            if (!TryExactDecimal(value, out decimal number))
            {
                return prefix + ": " + key + " must be a decimal number";
            }

            // The decimal regex allows a minus sign, so negatives are refused here.
            if (number < 0m)
            {
                return prefix + ": " + key + " must not be negative";
            }

            numbers[key] = number;
        }

        // The percent bound is inclusive: 100 passes, 100.01 fails.
        if (numbers["vatPercent"] > 100m)
        {
            return prefix + ": vatPercent is above 100";
        }

        // Exact decimal comparison in which scale does not matter: 100.00 + 21.00 equals both 121
        // and 121.0, while 100.00 + 21.01 does not equal 121.00.
        if (numbers["vatTaxableAmount"] + numbers["vatAmount"] != numbers["vatTotalAmount"])
        {
            return prefix + ": vatTotalAmount is not vatTaxableAmount + vatAmount";
        }

        return null;
    }

    // Sums the taxable and VAT amounts over all lines; each total is
    // formatted at the largest scale found among its lines.
    public static bool TryVatTotals(JsonElement root, out int lineCount, out string taxableTotal, out string vatTotal)
    {
        // Runs without Validate and fails on any line that is not an object or lacks an exact
        // decimal vatTaxableAmount or vatAmount; other keys are not looked at.
        lineCount = 0;
        taxableTotal = vatTotal = "";
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("purchaseVatTotals", out JsonElement totals)
            || totals.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        decimal taxable = 0m, vat = 0m;
        int taxableScale = 0, vatScale = 0;
        // An empty array still returns true, with lineCount 0 and both totals "0".
        foreach (JsonElement line in totals.EnumerateArray())
        {
            if (line.ValueKind != JsonValueKind.Object
                || !line.TryGetProperty("vatTaxableAmount", out JsonElement taxableValue)
                || !TryExactDecimal(taxableValue, out decimal taxableAmount)
                || !line.TryGetProperty("vatAmount", out JsonElement vatValue)
                || !TryExactDecimal(vatValue, out decimal vatAmount))
            {
                return false;
            }

            taxable += taxableAmount;
            vat += vatAmount;
            taxableScale = Math.Max(taxableScale, ScaleOf(taxableValue.GetRawText()));
            vatScale = Math.Max(vatScale, ScaleOf(vatValue.GetRawText()));
            lineCount++;
        }

        taxableTotal = taxable.ToString("F" + taxableScale.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        vatTotal = vat.ToString("F" + vatScale.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return true;
    }

    private static int ScaleOf(string text)
    {
        // Counts the digits after the dot: "2.50" gives 2, "7" gives 0.
        int dot = text.IndexOf('.');
        return dot < 0 ? 0 : text.Length - dot - 1;
    }

    // A JSON number in the bare decimal grammar (no exponent, no plus sign)
    // that parses within decimal range.
    public static bool TryExactDecimal(JsonElement value, out decimal number)
    {
        number = 0m;
        if (value.ValueKind != JsonValueKind.Number)
        {
            return false;
        }

        string raw = value.GetRawText();
        // The regex runs first, so text such as 012 or 1.0e2 is refused; "-0.5" passes here and is
        // left to callers to refuse.
        return DecimalText.IsMatch(raw)
            && decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out number);
    }

    // A required string: present, nonempty, bounded, and free of control or
    // invisible characters.
    private static string? RequireString(JsonElement obj, string key, int maxLength)
    {
        if (!obj.TryGetProperty(key, out JsonElement value))
        {
            return "payload has no " + key;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            return key + " must be a string";
        }

        string text = value.GetString()!;
        // Whitespace-only text counts as empty; the length bound applies to the untrimmed text.
        if (text.Length == 0 || text.Trim().Length == 0)
        {
            return key + " must not be empty";
        }

        if (text.Length > maxLength)
        {
            return key + " is too long";
        }

        // This screen refuses tabs and line breaks too, since they fall in the C0 range.
        return HasControlOrInvisible(text) ? key + " has control or invisible characters" : null;
    }

    // An optional string (null, an empty string and whitespace are all
    // "absent"): present forms are bounded and screened.
    private static string? OptionalString(JsonElement obj, string key, int maxLength, out string? text)
    {
        text = null;
        if (!obj.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            return key + " must be a string or null";
        }

        string raw = value.GetString()!;
        // The bound and the screen apply to the raw text even when it is whitespace only and later
        // reported as absent.
        if (raw.Length > maxLength)
        {
            return key + " is too long";
        }

        // The comment is free text, so line breaks and tabs pass there; other
        // controls and bidirectional controls do not.
        if (key == "comment" ? HasCommentForbidden(raw) : HasControlOrInvisible(raw))
        {
            return key + " has control or invisible characters";
        }

        text = raw.Trim().Length == 0 ? null : raw;
        return null;
    }

    internal static bool HasControlOrInvisible(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            int cp = s[i];
            // A valid surrogate pair is joined into one code point so the tag characters above
            // U+FFFF can be matched; i then skips the low half.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                cp = char.ConvertToUtf32(s[i], s[i + 1]);
                i++;
            }

            if (IsControlOrInvisible(cp))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsControlOrInvisible(int cp)
    {
        // C0 controls, DEL and the C1 controls; tab, line feed and carriage return are included.
        if (cp <= 0x1F || (cp >= 0x7F && cp <= 0x9F))
        {
            return true;
        }

        return IsInvisible(cp);
    }

    // Free-text comment screening: line feed, carriage return and tab are
    // allowed; every other Cc control and every bidirectional control is
    // refused.
    private static bool HasCommentForbidden(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            int cp = s[i];
            // No surrogate joining is needed, since every character this screen refuses is below
            // U+FFFF; unlike HasControlOrInvisible it does not refuse soft hyphen, zero-width or
            // tag characters.
            if (cp == '\n' || cp == '\r' || cp == '\t')
            {
                continue;
            }

            if (cp <= 0x1F || (cp >= 0x7F && cp <= 0x9F) || IsBidiControl(cp))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsBidiControl(int cp)
    {
        // Left-to-right, right-to-left and Arabic letter marks, the line and paragraph separators,
        // the embedding and override characters U+202A to U+202E, and the isolate characters
        // U+2066 to U+2069.
        return cp is 0x200E or 0x200F or 0x061C or 0x2028 or 0x2029
            || (cp >= 0x202A && cp <= 0x202E)
            || (cp >= 0x2066 && cp <= 0x2069);
    }

    // Characters a reader cannot see: the bidirectional controls, soft
    // hyphen, the Mongolian vowel separator, the zero-width characters, the
    // word joiner and invisible operators, the deprecated format characters,
    // BOM, the interlinear annotation characters, and the tag characters.
    private static bool IsInvisible(int cp)
    {
        return IsBidiControl(cp)
            || cp == 0x00AD
            || cp == 0x180E
            || (cp >= 0x200B && cp <= 0x200D)
            || (cp >= 0x2060 && cp <= 0x2064)
            || (cp >= 0x2066 && cp <= 0x206F)
            || cp == 0xFEFF
            || (cp >= 0xFFF9 && cp <= 0xFFFB)
            || (cp >= 0xE0000 && cp <= 0xE007F);
    }
}
