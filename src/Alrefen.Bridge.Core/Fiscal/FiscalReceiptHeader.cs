/*
 * Immutable positional record holding six strings for taxpayer, outlet and tax identifiers.
 */
namespace Alrefen.Bridge.Core.Fiscal;


/// <summary>
/// Being a record, two headers with equal fields compare equal.
/// </summary>
public sealed record FiscalReceiptHeader(
    string TaxpayerName, 
    string TaxpayerSeat, 
    string OutletName, 
    string OutletAddress, 
    string Edb, 
    string VatNumber);
