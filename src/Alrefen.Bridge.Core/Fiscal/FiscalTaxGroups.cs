namespace Alrefen.Bridge.Core.Fiscal;

public sealed record FiscalVatRate(int Rate, decimal Vat);

public sealed record FiscalReceiptLine(string Description, decimal Quantity, decimal UnitPrice, decimal Amount, int VatRate, string TaxGroup = "", bool MacedonianProduct = false);

/// <summary>Fiscal VAT groups stay the latin order A=18%, B=5%, V=10%; the
/// printed text maps them to the Cyrillic letters А/Б/В/Г.</summary>
public static class FiscalTaxGroups
{
    public static string Printed(FiscalReceiptLine l)
    {
        // An explicit TaxGroup wins over the rate. An unlisted rate gives an empty group.
        var group = string.IsNullOrEmpty(l.TaxGroup) ? CodeOfRate(l.VatRate) : l.TaxGroup;
        return group switch { "A" => "А", "B" => "Б", "V" => "В", "G" => "Г", _ => group };
    }

    private static string CodeOfRate(int rate) => rate switch { 18 => "A", 5 => "B", 10 => "V", _ => "" };

    /// <summary>
    /// Extracts VAT already included in the gross. Example: 118 at 18% gives 18.00.
    /// </summary>
    public static decimal VatOf(decimal gross, int rate) =>
        Math.Round(gross * rate / (100 + rate), 2, MidpointRounding.AwayFromZero);
}
