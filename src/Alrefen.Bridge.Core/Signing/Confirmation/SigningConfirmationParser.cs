using System.Globalization;
using System.Text.Json;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Signing.Confirmation;

/// <summary>
/// Projects a <see cref="SigningRequest"/>'s opaque payload into operator-facing rows. Read-only and
/// defensive: any payload shape it cannot interpret yields a non-throwing
/// <see cref="SigningConfirmationSummary"/> with <see cref="SigningConfirmationSummary.IsParseable"/> false,
/// never an exception (a fetched payload is untrusted).
/// </summary>
public static class SigningConfirmationParser
{
    /// <summary>Cap on a Alrefen-unsigned convenience value's length after UI sanitisation.</summary>
    private const int MaxUnsignedLength = 120;

    /// <summary>
    /// Every failure path returns a summary; only JSON syntax errors and non-object roots are
    /// reported as unparseable.
    /// </summary>
    public static SigningConfirmationSummary Parse(SigningRequest request)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(request.Payload); }
        catch (JsonException e)
        { return SigningConfirmationSummary.Unparseable(request.Purpose, $"payload is not valid JSON ({e.Message})"); }

        // The rows hold copied strings rather than JsonElements, so they stay valid after the
        // document is disposed.
        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return SigningConfirmationSummary.Unparseable(request.Purpose, $"payload is a JSON {root.ValueKind}, not an object");

            List<ConfirmationFieldRow> fields = [];
            // Unlisted purposes fall to read-style rows: EUID, dates and the document count.
            switch (request.Purpose)
            {
                case SigningRequestPurpose.Send:
                    AddDocumentFields(root, fields);
                    break;
                case SigningRequestPurpose.Storno:
                    AddDocumentFields(root, fields);
                    AddReasonObjectField(
                        root, "voidReason", ["voidReason", "voidComment"], "voidCode", "field.storno_reason", fields);
                    break;
                case SigningRequestPurpose.Correction:
                    AddDocumentFields(root, fields);
                    AddReasonObjectField(
                        root, "correctionReason", ["correctionReason", "correctionReasonComment"],
                        "correctionReasonCode", "field.correction_reason", fields);
                    break;
                case SigningRequestPurpose.AcceptReject:
                    AddAcceptRejectFields(root, fields);
                    // Unsigned context is matched against the EUID inside the signed payload, not
                    // against the summary's own claim.
                    AddUnsignedContext(
                        request.Summary, TryGetScalarText(root, "euid"), fields,
                        withAmount: true, withReasonText: true);
                    break;
                case SigningRequestPurpose.PurchaseVatTotals:
                    AddEuidAndRange(root, fields);
                    AddVatTotalsFields(root, fields);
                    AddUnsignedContext(
                        request.Summary, TryGetScalarText(root, "euid"), fields,
                        withAmount: false, withReasonText: false);
                    break;
                default:
                    AddEuidAndRange(root, fields);
                    AddCountField(root, "euids", "field.documents", fields);
                    break;
            }

            return new SigningConfirmationSummary
            {
                Purpose = request.Purpose,
                PurposeLabelKey = PurposeLabelKey(request.Purpose),
                IsParseable = true,
                ParseErrorDetail = null,
                Fields = fields,
            };
        }
    }

    /// <summary>i18n key of the request purpose's display label.</summary>
    public static string PurposeLabelKey(SigningRequestPurpose purpose) => purpose switch
    {
        SigningRequestPurpose.Send => "purpose.send",
        SigningRequestPurpose.Storno => "purpose.storno",
        SigningRequestPurpose.Correction => "purpose.correction",
        SigningRequestPurpose.AcceptReject => "purpose.accept_reject",
        SigningRequestPurpose.PurchaseVatTotals => "purpose.purchase_vat_totals",
        _ => "purpose.read",
    };

    /// <summary>Document identity/dates, buyer, grand total (Send/Storno/Correction payloads).</summary>
    private static void AddDocumentFields(JsonElement root, List<ConfirmationFieldRow> fields)
    {
        if (!root.TryGetProperty("document", out JsonElement doc) || doc.ValueKind != JsonValueKind.Object) return;

        // Doc type: prefer the name carried in the payload itself; else localize the numeric code against
        // the document type codebook; else the raw code.
        string? numericType = TryGetScalarText(doc, "header", "docType");
        string? docType = TryGetScalarText(doc, "header", "docTypeName");
        // The order is docTypeName, then the codebook name for docType, then the raw docType.
        docType ??= numericType is not null ? DocumentTypeCodebook.NameFor(numericType) : null;
        docType ??= numericType;
        if (docType is not null) fields.Add(Row("field.document_type", docType));

        if (TryGetScalarText(doc, "header", "docNumber") is { } number)
            fields.Add(Row("field.document_number", number));

        if (TryGetScalarText(doc, "header", "docDate") is { } date)
            fields.Add(Row("field.date", date));

        if (TryGetScalarText(doc, "buyer", "buyerName") is { } buyer)
            fields.Add(Row("field.buyer", buyer));

        // Foreign buyers carry buyerForeignTin.
        if ((TryGetScalarText(doc, "buyer", "buyerTin") ?? TryGetScalarText(doc, "buyer", "buyerForeignTin"))
            is { } tax)
            fields.Add(Row("field.buyer_tax_number", tax));

        if (TryGetScalarText(doc, "docTotals", "docGrossAmount") is { } gross)
        {
            // docCurrencyCode is preferred over docCurrency; when both are absent the total shows
            // the bare amount.
            string currency = TryGetScalarText(doc, "docPayment", "docCurrencyCode")
                ?? TryGetScalarText(doc, "docPayment", "docCurrency") ?? "";
            fields.Add(Row("field.total", currency.Length > 0 ? $"{gross} {currency}" : gross));
        }
    }

    /// <summary>Void/correction reason: the object's text field(s); falls back to its code.</summary>
    private static void AddReasonObjectField(
        JsonElement root, string objectKey, string[] textKeysInPreferenceOrder,
        string codeKey, string labelKey, List<ConfirmationFieldRow> fields)
    {
        if (!root.TryGetProperty(objectKey, out JsonElement reasonObj) || reasonObj.ValueKind != JsonValueKind.Object) return;

        // Text values are joined in preference order, so reason "A" and comment "B" give "A — B";
        // the code is used only when no text value exists.
        List<string> reasonParts = [.. textKeysInPreferenceOrder
            .Select(k => TryGetScalarText(reasonObj, k))
            .Where(v => v is not null)];
        string? reason = reasonParts.Count > 0
            ? string.Join(" — ", reasonParts)
            : TryGetScalarText(reasonObj, codeKey);
        if (reason is not null) fields.Add(Row(labelKey, reason));
    }

    private static void AddAcceptRejectFields(JsonElement root, List<ConfirmationFieldRow> fields)
    {
        if (TryGetScalarText(root, "euid") is { } euid) fields.Add(Row("field.euid", euid));

        // Only JSON true or false count; a string "true" or an absent property adds no decision
        // row.
        bool? accepted = root.TryGetProperty("isAccepted", out JsonElement isAccepted)
            && (isAccepted.ValueKind == JsonValueKind.True || isAccepted.ValueKind == JsonValueKind.False)
                ? isAccepted.ValueKind == JsonValueKind.True
                : null;
        if (accepted is not null)
            fields.Add(Row("field.decision", accepted.Value ? "decision.accepted" : "decision.rejected"));

        if (TryGetScalarText(root, "rejectReasonCode") is { } code)
            fields.Add(Row("field.reject_reason_code", code));
        if (TryGetScalarText(root, "comment") is { } comment)
            fields.Add(Row("field.comment", comment));
    }

    /// <summary>
    /// Declared VAT lines of a purchase-VAT-totals payload — the fields the operator's signature attests
    /// (see <see cref="Alrefen.Signing.PayloadShape.TryVatTotals"/>, the normative shape). Each malformed
    /// line shows as "?" rather than shifting the rows, so a count mismatch stays visible.
    /// </summary>
    private static void AddVatTotalsFields(JsonElement root, List<ConfirmationFieldRow> fields)
    {
        if (!root.TryGetProperty("purchaseVatTotals", out JsonElement lines)
            || lines.ValueKind != JsonValueKind.Array) return;

        // The count is taken before enumeration so every line can be numbered, such as " 2/5".
        int count = lines.GetArrayLength();
        fields.Add(Row("field.vat_line_count", count.ToString(CultureInfo.InvariantCulture)));

        int index = 0;
        foreach (JsonElement line in lines.EnumerateArray())
        {
            index++;
            string suffix = $" {index}/{count}";
            if (line.ValueKind != JsonValueKind.Object)
            {
                // A non-object line gets a single "?" row so the numbering still advances.
                fields.Add(new ConfirmationFieldRow("field.vat_line", "?", LabelSuffix: suffix));
                continue;
            }
            fields.Add(Row("field.vat_indicator", TryGetScalarText(line, "purchaseVatTaxIndicator") ?? "?", suffix));
            string vatCode = TryGetScalarText(line, "vatCode") ?? "?";
            string vatPercent = TryGetScalarText(line, "vatPercent") ?? "?";
            // For example, vatCode "AA" with vatPercent 27 gives "AA · 27%"; each missing part
            // shows as "?".
            fields.Add(Row("field.vat_code_rate", $"{vatCode} · {vatPercent}%", suffix));
            fields.Add(Row("field.vat_taxable_base", TryGetScalarText(line, "vatTaxableAmount") ?? "?", suffix));
            fields.Add(Row("field.vat_amount", TryGetScalarText(line, "vatAmount") ?? "?", suffix));
        }

        // Check totals: computed by the normative rule itself.
        if (PayloadShape.TryVatTotals(root, out _, out string taxableTotal, out string vatTotal))
        {
            // Total rows appear only when TryVatTotals accepts the payload; otherwise the per-line
            // rows stand alone.
            fields.Add(Row("field.vat_taxable_total", taxableTotal));
            fields.Add(Row("field.vat_total", vatTotal));
        }
    }

    /// <summary>
    /// Alrefen-side display context for the Accept/Reject confirmation. Rows are taken ONLY when
    /// <paramref name="summary"/> matches the signed payload's EUID: the summary is Alrefen-authored,
    /// deliberately unsigned, and NOT fetched via SigningRequestAccess — when it does not belong to this
    /// document, its fields are omitted entirely. Every row is marked
    /// <see cref="ConfirmationFieldRow.FromAlrefenUnsigned"/> so the surface can label it as Alrefen-provided.
    /// EUID already appears as a signed row and is not repeated.
    /// </summary>
    private static void AddUnsignedContext(
        SigningRequestSummary? summary, string? signedEuid, List<ConfirmationFieldRow> fields,
        bool withAmount, bool withReasonText)
    {
        // Without both a summary and a signed EUID, no unsigned rows are added at all.
        if (summary is null || signedEuid is null) return;
        // The comparison is ordinal and case-sensitive; any difference drops the whole summary.
        if (!string.Equals(summary.Euid, signedEuid, StringComparison.Ordinal)) return;

        Context("field.supplier", summary.SupplierName);
        Context("field.document_number", summary.DocNumber);
        if (withAmount)
        {
            string? gross = CleanUnsigned(summary.GrossAmount);
            if (gross is not null)
            {
                // Currency is optional; without it the total is the cleaned amount alone.
                string? currency = CleanUnsigned(summary.Currency);
                Context("field.total", currency is not null ? $"{gross} {currency}" : gross);
            }
        }
        if (withReasonText) Context("field.reject_reason_text", summary.RejectReasonText);

        void Context(string labelKey, string? value)
        {
            string? text = CleanUnsigned(value);
            if (text is not null) fields.Add(Row(labelKey, text, fromUnsigned: true));
        }
    }

    /// <summary>
    /// Display sanitization for a Alrefen-unsigned, operator-untrusted value: removes
    /// control / bidi / zero-width / invisible characters, collapses whitespace/newlines to single spaces,
    /// and caps the length — so hostile text cannot spoof the identity lines it is shown beside.
    /// </summary>
    private static string? CleanUnsigned(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        System.Text.StringBuilder sb = new(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            // cp starts as one UTF-16 unit; a valid surrogate pair is combined so the invisibility
            // check sees the full code point, while a lone surrogate is checked as is.
            int cp = value[i];
            int step = 1;
            if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                cp = char.ConvertToUtf32(value[i], value[i + 1]);
                step = 2;
            }
            // Control characters and line or paragraph separators become spaces so the words they
            // split stay apart; other invisible characters are dropped outright.
            if (char.IsControl(value[i]) || cp is 0x2028 or 0x2029) { sb.Append(' '); }
            else if (!Alrefen.Signing.PayloadShape.IsControlOrInvisible(cp)) { sb.Append(value, i, step); }
            // Together with the loop's own increment, this skips the low surrogate of a pair.
            i += step - 1;
        }
        // Splitting on spaces with empty entries removed collapses runs, including those produced
        // from control characters, and trims both ends.
        string collapsed = string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length == 0) return null;
        // The cap applies after collapsing; a 130-character result becomes its first 120
        // characters plus "…".
        return collapsed.Length > MaxUnsignedLength ? collapsed[..MaxUnsignedLength] + "…" : collapsed;
    }

    private static void AddEuidAndRange(JsonElement root, List<ConfirmationFieldRow> fields)
    {
        if (TryGetScalarText(root, "euid") is { } euid) fields.Add(Row("field.euid", euid));
        if (TryGetScalarText(root, "date") is { } date) fields.Add(Row("field.date", date));
        if (TryGetScalarText(root, "dateFrom") is { } from) fields.Add(Row("field.date_from", from));
        if (TryGetScalarText(root, "dateTo") is { } to) fields.Add(Row("field.date_to", to));
    }

    private static void AddCountField(
        JsonElement root, string arrayKey, string labelKey, List<ConfirmationFieldRow> fields)
    {
        if (root.TryGetProperty(arrayKey, out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            fields.Add(Row(labelKey, arr.GetArrayLength().ToString()));
    }

    /// <summary>
    /// Reads a nested string-or-number property; null when any path segment is missing or the value is not
    /// scalar. Defensive by design — the signed payload is otherwise never interpreted (opacity).
    /// </summary>
    private static string? TryGetScalarText(JsonElement element, params string[] path)
    {
        JsonElement current = element;
        foreach (string key in path)
        {
            // TryGetProperty overwrites current; a non-object segment or a missing key ends the
            // walk with null.
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(key, out current))
                return null;
        }
        return current.ValueKind switch
        {
            JsonValueKind.String => string.IsNullOrWhiteSpace(current.GetString()) ? null : current.GetString(),
            JsonValueKind.Number => current.GetRawText(),
            _ => null,
        };
    }

    private static ConfirmationFieldRow Row(string labelKey, string value, string? labelSuffix = null, bool fromUnsigned = false) =>
        new(labelKey, value, FromAlrefenUnsigned: fromUnsigned, LabelSuffix: labelSuffix);
}

/// <summary>One label/value row of the confirmation screen in operator terms.</summary>
/// <param name="LabelKey">i18n key of the displayed label (the surface resolves it against its bundle).</param>
/// <param name="Value">The operator-facing value — already mapped from any code.</param>
/// <param name="FromAlrefenUnsigned">
/// Alrefen-side display context outside the signed payload: shown for orientation, never part of
/// the signed attestation.
/// </param>
/// <param name="LabelSuffix">
/// Optional suffix appended to the label's resolved text (e.g. " 2/5" numbering the VAT lines); the label
/// key itself is unchanged, so the surface's localization machinery is untouched.
/// </param>
public sealed record ConfirmationFieldRow(
    string LabelKey, string Value, bool FromAlrefenUnsigned = false, string? LabelSuffix = null);

/// <summary>
/// Operator-facing rendering of one <c>SigningRequest</c> for the confirmation box. Rows are in operator
/// terms (codes mapped, dates readable); the raw payload remains the signing input and is never shown here.
/// </summary>
public sealed record SigningConfirmationSummary
{
    public required SigningRequestPurpose Purpose { get; init; }

    /// <summary>i18n key of the purpose's display label.</summary>
    public required string PurposeLabelKey { get; init; }

    /// <summary>
    /// False when the payload had no interpretable shape (invalid JSON, non-object root).
    /// <see cref="Fields"/> is then empty and <see cref="ParseErrorDetail"/> carries the precise reason;
    /// the confirmation window renders the same generic Decline action either way.
    /// </summary>
    public required bool IsParseable { get; init; }

    /// <summary>Precise parse failure reason; null when parseable.</summary>
    public string? ParseErrorDetail { get; init; }

    public required IReadOnlyList<ConfirmationFieldRow> Fields { get; init; }

    /// <summary>An unparseable summary for <paramref name="purpose"/> with the precise <paramref name="detail"/>.</summary>
    public static SigningConfirmationSummary Unparseable(SigningRequestPurpose purpose, string detail) => new()
    {
        Purpose = purpose,
        PurposeLabelKey = SigningConfirmationParser.PurposeLabelKey(purpose),
        IsParseable = false,
        ParseErrorDetail = detail,
        Fields = [],
    };
}
