/*
 * Holds everything needed to print and validate one fiscal receipt.
 */
namespace Alrefen.Bridge.Core.Fiscal;

/// <summary>
/// Voucher defaults to zero, so callers may omit it; the validator still counts it toward the
/// payment total.
/// </summary>
public sealed record FiscalReceipt(
    string SaleId,
    string DeviceId,
    string BusinessDate,
    int DailySeq,
    DateTimeOffset IssuedAt,
    string TaxpayerName,
    string TaxpayerSeat,
    string OutletName,
    string OutletAddress,
    string Edb,
    string VatNumber,
    IReadOnlyList<FiscalReceiptLine> Lines,
    decimal Cash,
    decimal Card,
    decimal Other,
    decimal Total,
    IReadOnlyList<FiscalVatRate> VatByRate,
    decimal Change,
    decimal Voucher = 0m);
