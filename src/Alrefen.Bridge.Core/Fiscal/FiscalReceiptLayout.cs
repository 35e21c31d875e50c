/*
 * Turns a FiscalReceipt into the fixed, ordered list of labelled text elements to print. Every
 * amount is formatted with two decimals under the invariant culture. Item text is built from the
 * receipt's lines, and the receipt-wide VAT figures come from its VatByRate list as given.
 * Turnover and VAT for Macedonian-product lines are worked out separately through FiscalTaxGroups.
 */
using System.Globalization;

namespace Alrefen.Bridge.Core.Fiscal;

public sealed record FiscalReceiptLayoutElement(
    FiscalReceiptElement Element,
    string Text);

public static class FiscalReceiptLayout
{
    public const string StatutoryTitle = "ФИСКАЛНА СМЕТКА";

    public static IReadOnlyList<FiscalReceiptLayoutElement> Build(
        FiscalReceipt r)
    {
        var inv = CultureInfo.InvariantCulture;
        // Gives a two-decimal, locale-independent money format, so 12.5m prints as 12.50 on any
        // machine.
        string M(decimal value) => value.ToString("0.00", inv);

        // Each line renders as description, quantity, unit price, amount and a bracket holding the
        // rate, the printed tax code and an МП marker for Macedonian products; lines are joined
        // with semicolons.
        var lineText = string.Join("; ", r.Lines.Select(l =>
            $"{l.Description} {l.Quantity.ToString(inv)} x {M(l.UnitPrice)} = {M(l.Amount)} [{l.VatRate}% {FiscalTaxGroups.Printed(l)}{(l.MacedonianProduct ? " МП" : "")}]"));

        var macedonianLines = r.Lines
            .Where(l => l.MacedonianProduct)
            .ToList();
        // VAT for Macedonian products is derived here from line amounts, grouped by rate with the
        // highest rate first, instead of being read from VatByRate.
        var macedonianVat = macedonianLines
            .GroupBy(l => l.VatRate)
            .OrderByDescending(g => g.Key)
            .Select(g => (Rate: g.Key, Vat: g.Sum(l =>
                FiscalTaxGroups.VatOf(l.Amount, l.VatRate))))
            .ToList();
        // The receipt-wide VAT text and total are taken straight from VatByRate and are not
        // checked against the lines here.
        var vatText = string.Join("; ", r.VatByRate
            .OrderByDescending(v => v.Rate)
            .Select(v => $"{v.Rate}%: {M(v.Vat)}"));
        var totalVat = r.VatByRate.Sum(v => v.Vat);

        // Element order is print order, opening and closing with the statutory title. DailySeq
        // fills both the daily sequence and the progressive number. The subtotal sums line amounts
        // while total turnover uses r.Total. With no Macedonian lines, the per-rate text falls
        // back to 0.00.
        return
        [
            new(FiscalReceiptElement.OpeningText, StatutoryTitle),
            new(FiscalReceiptElement.DailySequenceNo, r.DailySeq.ToString(inv)),
            new(FiscalReceiptElement.TaxpayerNameAndSeat, $"{r.TaxpayerName}, {r.TaxpayerSeat}"),
            new(FiscalReceiptElement.OutletNameAndAddress, $"{r.OutletName}, {r.OutletAddress}"),
            new(FiscalReceiptElement.Edb, r.Edb),
            new(FiscalReceiptElement.VatNumber, r.VatNumber),
            new(FiscalReceiptElement.ItemLines, lineText),
            new(FiscalReceiptElement.RateOrTaxCode, string.Join(",",
                r.Lines.Select(FiscalTaxGroups.Printed).Distinct())),
            new(FiscalReceiptElement.Subtotals, M(r.Lines.Sum(l => l.Amount))),
            new(FiscalReceiptElement.MacedonianProductsTurnover, M(macedonianLines.Sum(l => l.Amount))),
            new(FiscalReceiptElement.MacedonianProductsVatByRate, macedonianVat.Count == 0 ?
                "0.00" : string.Join("; ", macedonianVat.Select(v => $"{v.Rate}%: {M(v.Vat)}"))),
            new(FiscalReceiptElement.MacedonianProductsTotalVat, M(macedonianVat.Sum(v => v.Vat))),
            new(FiscalReceiptElement.TotalTurnover, M(r.Total)),
            new(FiscalReceiptElement.TotalVat, M(totalVat)),
            new(FiscalReceiptElement.VatByRate, vatText),
            new(FiscalReceiptElement.PaymentMethod,
                $"cash {M(r.Cash)}; card {M(r.Card)}; other {M(r.Other)}; voucher {M(r.Voucher)}"),
            new(FiscalReceiptElement.Change, M(r.Change)),
            new(FiscalReceiptElement.TwoDimensionalBarcode,
                $"{r.SaleId}|{r.BusinessDate}|{r.DailySeq}|{M(r.Total)}"),
            new(FiscalReceiptElement.TimeAndDate,
                r.IssuedAt.ToString("HH:mm dd.MM.yyyy", inv)),
            new(FiscalReceiptElement.ProgressiveNumber, r.DailySeq.ToString(inv)),
            new(FiscalReceiptElement.FiscalLogoAndRegistrationNos, $"device {r.DeviceId}"),
            new(FiscalReceiptElement.ClosingText, StatutoryTitle),
        ];
    }
}
