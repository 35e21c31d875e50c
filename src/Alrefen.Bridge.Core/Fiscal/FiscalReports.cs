/*
 * Records for the fiscal flow: FiscalisationReport acknowledges one printed receipt to the
 * channel, and FiscalRunReport summarises one processor pass.
 */
namespace Alrefen.Bridge.Core.Fiscal;

public sealed record FiscalisationReport(
    string SaleId,
    string DeviceId,
    int DailySeq,
    string FiscalNo,
    string FiscalMemoryNo,
    int DeviceSeq,
    string DriverName,
    DateTimeOffset PrintedAt);

/// <summary>
/// StoppedBecause is null only when no job blocked the pass and fetching pending receipts did not
/// fail.
/// </summary>
public sealed record FiscalRunReport(
    int Fetched,
    int Printed,
    int Reported,
    string? StoppedBecause);
