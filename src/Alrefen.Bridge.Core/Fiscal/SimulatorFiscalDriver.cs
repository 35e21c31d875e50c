namespace Alrefen.Bridge.Core.Fiscal;

/// <summary>
/// Fake fiscal driver for tests — no I/O.
///
/// It assigns device sequences starting from `firstDeviceSeq`; normally that's 1 for a single
/// cash register, but the parameter is preserved so a later multi-cash-register model can be tested directly.
///
/// Modes:
///  - Online      → a successful printing.
///  - Offline     → the device is unavailable.
///  - RefuseNext  → the fiscal memory has refused printing (device_refused) once, directly from
///                  the device path, returning the manager to Online.
///  - LoseNextAnswer → the printing has taken place, but the answer is not received by us (Unknown).
/// </summary>
public sealed class SimulatorFiscalDriver : IFiscalDeviceDriver
{
    public enum SimulatorMode { Online, Offline, RefuseNext, LoseNextAnswer }

    private readonly string _memoryNo;
    private int _nextSeq;
    private readonly object _lock = new();
    private readonly List<TapeEntry> _tape = new();

    public sealed record TapeEntry(
        string SaleId,
        int DailySeq,
        int DeviceSeq,
        string FiscalNo,
        IReadOnlyList<FiscalReceiptLayoutElement> Layout);

    public SimulatorFiscalDriver(int firstDeviceSeq = 1, string memoryNo = "SIM-MEM-0001")
    {
        if (firstDeviceSeq <= 0) throw new ArgumentOutOfRangeException(nameof(firstDeviceSeq));
        _nextSeq = firstDeviceSeq;
        _memoryNo = memoryNo;
    }

    public string Name => "simulator";
    public SimulatorMode Mode { get; set; } = SimulatorMode.Online;

    /// <summary>The progressive of the next receipt through the bridge.</summary>
    public int NextDeviceSeq { get { lock (_lock) return _nextSeq; } }

    /// <summary>A copy of the tape printed through the bridge, in order.</summary>
    public IReadOnlyList<TapeEntry> Tape { get { lock (_lock) return _tape.ToArray(); } }

    public Task<FiscalPrintOutcome> PrintReceiptAsync(FiscalReceipt receipt, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The duplicate check, the tape append and the sequence increment must happen under one
        // lock, or two concurrent calls could share a device sequence.
        lock (_lock)
        {
            if (Mode == SimulatorMode.Offline)
                return Task.FromResult(FiscalPrintOutcome.Unavailable("device_offline"));

            var validation = FiscalReceiptValidator.Validate(receipt);
            if (validation.Count > 0)
                return Task.FromResult(FiscalPrintOutcome.Refused("validation", string.Join(",", validation)));

            // Idempotency: the same sale doesn't get printed twice (the cashiers re-sell after a crash/restart).
            if (_tape.Any(t => t.SaleId == receipt.SaleId))
                return Task.FromResult(FiscalPrintOutcome.Refused("duplicate_sale", receipt.SaleId));

            // This is checked only after validation and the duplicate check, so an invalid or
            // duplicate receipt does not use up the one-shot refusal.
            if (Mode == SimulatorMode.RefuseNext)
            {
                Mode = SimulatorMode.Online; // a single event, then return to a healthy device
                return Task.FromResult(FiscalPrintOutcome.Refused("device_refused"));
            }

            var devSeq = _nextSeq;
            // For example, sequence 42 gives "SIM-000042".
            var fiscalNo = $"SIM-{devSeq:D6}";
            // In the lost-answer mode the receipt is still taped and the sequence is still
            // consumed. A retry of the same sale is then refused as duplicate_sale.
            _tape.Add(new TapeEntry(receipt.SaleId, receipt.DailySeq, devSeq, fiscalNo, FiscalReceiptLayout.Build(receipt)));
            _nextSeq++;

            if (Mode == SimulatorMode.LoseNextAnswer)
            {
                Mode = SimulatorMode.Online;
                return Task.FromResult(FiscalPrintOutcome.Unknown("response_lost", "printed, answer not received"));
            }

            return Task.FromResult(FiscalPrintOutcome.Printed(fiscalNo, _memoryNo, devSeq));
        }
    }
}
