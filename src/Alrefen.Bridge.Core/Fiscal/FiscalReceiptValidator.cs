/*
 * Checks a FiscalReceipt and returns problem codes, an empty list meaning every check passed. All
 * checks run, so one receipt can yield several codes. Per-line checks add a code once for each
 * failing line.
 */
namespace Alrefen.Bridge.Core.Fiscal;

public static class FiscalReceiptValidator
{
    /// <summary>
    /// Only these rates are accepted, both on lines and as VatByRate keys.
    /// </summary>
    private static readonly int[] AllowedVatRates = [18, 10, 5];

    public static IReadOnlyList<string> Validate(FiscalReceipt r)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(r.SaleId)) problems.Add("sale_id_missing");
        if (r.DailySeq <= 0) problems.Add("daily_seq_not_positive");
        if (r.Lines.Count == 0) problems.Add("no_lines");
        if (string.IsNullOrWhiteSpace(r.Edb)) problems.Add("edb_missing");
        if (string.IsNullOrWhiteSpace(r.VatNumber)) problems.Add("vat_number_missing");
        if (r.Cash < 0 || r.Card < 0 || r.Other < 0 || r.Voucher < 0) problems.Add("negative_payment");
        // Uses exact decimal equality, so 10.00 + 5.00 against 15.00 passes and a 0.01 gap fails;
        // Change is not in this sum.
        if (r.Cash + r.Card + r.Other + r.Voucher != r.Total) problems.Add("payments_do_not_equal_total");
        if (r.Change < 0) problems.Add("negative_change");

        foreach (var l in r.Lines)
        {
            if (string.IsNullOrWhiteSpace(l.Description)) problems.Add("line_description_missing");
            if (l.Quantity <= 0) problems.Add("line_quantity_not_positive");
            if (l.UnitPrice < 0) problems.Add("line_price_negative");
            if (!AllowedVatRates.Contains(l.VatRate)) problems.Add("line_vat_rate_unknown");
            if (l.TaxGroup is not ("" or "A" or "B" or "V" or "G")) problems.Add("line_tax_group_unknown");
        }

        // Amounts are summed as given and not recomputed from quantity times price.
        if (r.Lines.Sum(l => l.Amount) != r.Total) problems.Add("lines_do_not_equal_total");
        foreach (var v in r.VatByRate)
        {
            if (!AllowedVatRates.Contains(v.Rate)) problems.Add("vat_rate_key_unknown");
        }

        return problems;
    }
}
