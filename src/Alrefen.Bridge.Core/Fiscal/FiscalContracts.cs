namespace Alrefen.Bridge.Core.Fiscal;

/// <summary>The server side of the fiscal runner.</summary>
public interface IFiscalChannel
{
    /// <summary>
    /// The HTTP channel reads every page before returning, so the list is all pending receipts or
    /// an exception.
    /// </summary>
    Task<IReadOnlyList<FiscalReceipt>> FetchPendingAsync(string deviceId, CancellationToken ct);

    /// <summary>True when the server recorded the fiscalisation.</summary>
    Task<bool> ReportFiscalisedAsync(FiscalisationReport report, CancellationToken ct);

    /// <summary>
    /// Reserves a run of daily sequence numbers for the device and business date, for sales queued
    /// offline.
    /// </summary>
    Task<FiscalNumberReservation> ReserveNumbersAsync(string deviceId, string businessDate, int size, CancellationToken ct);
}

public interface IFiscalDeviceDriver
{
    string Name { get; }

    Task<FiscalPrintOutcome> PrintReceiptAsync(FiscalReceipt receipt, CancellationToken ct);
}

public interface IFiscalJobStore
{
    IReadOnlyList<FiscalJob> Load();

    void Save(IReadOnlyList<FiscalJob> jobs);
}

public interface IFiscalNumberBlockStore
{
    IReadOnlyList<FiscalNumberBlock> Load();

    void Save(IReadOnlyList<FiscalNumberBlock> blocks);
}

/// <summary>
/// Queued is the only state a new job gets from FiscalJobQueue.Enqueue as used here.
/// </summary>
public enum FiscalJobState { Queued, Fiscalised, Refused, NeedsReconciliation }

/// <summary>The statutory elements of a fiscal receipt, in print order.</summary>
public enum FiscalReceiptElement
{
    /// <summary>
    /// Members are declared in print order, so inserting or reordering changes that order.
    /// </summary>
    OpeningText,
    DailySequenceNo,
    TaxpayerNameAndSeat,
    OutletNameAndAddress,
    Edb,
    VatNumber,
    ItemLines,
    RateOrTaxCode,
    Subtotals,
    MacedonianProductsTurnover,
    MacedonianProductsVatByRate,
    MacedonianProductsTotalVat,
    TotalTurnover,
    TotalVat,
    VatByRate,
    PaymentMethod,
    Change,
    TwoDimensionalBarcode,
    TimeAndDate,
    ProgressiveNumber,
    FiscalLogoAndRegistrationNos,
    ClosingText,
}
