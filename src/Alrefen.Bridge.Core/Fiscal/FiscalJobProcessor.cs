using System.Linq;

namespace Alrefen.Bridge.Core.Fiscal;

/// <summary>
/// One pass of event → driver → ack. The queue lets receipts arrive from
/// more than one source without those sources coordinating with each other.
///
/// A device prints one order at a time, so the pass blocks at the first job
/// it cannot finish rather than skipping ahead — skipping would print a
/// later daily_seq before an earlier one. If an acknowledgement keeps
/// failing the hardware simply waits until it goes through; silence is
/// cheaper than ringing it again with the same customer's money.
/// </summary>
public sealed class FiscalJobProcessor
{
    private readonly IFiscalDeviceDriver _driver;
    private readonly IFiscalChannel _channel;
    private readonly FiscalJobQueue _queue;
    private readonly string _deviceId;

    public FiscalJobProcessor(IFiscalDeviceDriver driver, IFiscalChannel channel,
                              FiscalJobQueue queue, string deviceId)
    {
        _driver = driver;
        _channel = channel;
        _queue = queue;
        _deviceId = deviceId;
    }

    public async Task<FiscalRunReport> RunOnceAsync(CancellationToken ct)
    {
        int reported = 0, printed = 0;
        string? stop = null;

        // First the outstanding acknowledgements — they are already real and
        // must not be blocked behind new printing in case of a later failure.
        foreach (var job in Mine().Where(j => j.State == FiscalJobState.Fiscalised && !j.Reported)
                                  .OrderBy(j => j.Receipt.BusinessDate, StringComparer.Ordinal)
                                  .ThenBy(j => j.Receipt.DailySeq))
        {
            // A failed acknowledgement ends the pass before fetching or printing, so nothing new
            // prints while the server lacks an earlier result.
            if (!await ReportAsync(job, ct).ConfigureAwait(false)) { stop = "report_pending"; break; }
            reported++;
        }
        if (stop is not null)
            return new FiscalRunReport(0, printed, reported, stop);

        // Then take over whatever is addressed to this terminal.
        int fetched = 0;
        bool fetchFailed = false;
        try
        {
            // If Enqueue throws daily_seq_taken, the catch below ends the batch: receipts already
            // enqueued stay, later ones wait for the next fetch, and fetched counts only the
            // enqueued ones.
            foreach (var receipt in await _channel.FetchPendingAsync(_deviceId, ct).ConfigureAwait(false))
            { _queue.Enqueue(receipt); fetched++; }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        // A local queue is still workable if the server cannot be reached.
        catch (Exception) { fetchFailed = true; }

        // Jobs come in queue insertion order. Fiscalised jobs acknowledged above drop out here,
        // because Mine() takes a fresh snapshot.
        foreach (var job in Mine().Where(j => j.State != FiscalJobState.Fiscalised || !j.Reported))
        {
            if (job.State != FiscalJobState.Queued)
            {
                // A Refused or NeedsReconciliation job stays in the queue and blocks every later
                // pass until something outside this class changes it, e.g. "blocked_by_Refused_7".
                stop = $"blocked_by_{job.State}_{job.Receipt.DailySeq}"; break;
            }
            if (FiscalReceiptValidator.Validate(job.Receipt).Count > 0)
            {
                // The device is never called, but the job now blocks later passes through the
                // check above.
                _queue.Replace(job with { State = FiscalJobState.Refused, Code = "validation" });
                stop = $"refused_{job.Receipt.DailySeq}"; break;
            }

            var result = await PrintAsync(job.Receipt, ct).ConfigureAwait(false);
            switch (result.Status)
            {
                case FiscalPrintStatus.Printed:
                    var done = job with
                    {
                        State = FiscalJobState.Fiscalised, Code = null,
                        FiscalNo = result.FiscalNo, FiscalMemoryNo = result.FiscalMemoryNo,
                        DeviceSeq = result.DeviceSeq, DriverName = _driver.Name,
                        PrintedAt = DateTimeOffset.UtcNow,
                    };
                    _queue.Replace(done);
                    printed++;
                    // Acknowledge at once. On failure the job stays Fiscalised and unreported, and
                    // the first loop of the next pass retries it.
                    if (await ReportAsync(done, ct).ConfigureAwait(false)) reported++;
                    else stop = "report_pending";
                    break;
                case FiscalPrintStatus.Unavailable:
                    // Nothing was printed and nothing entered: try again.
                    stop = "unavailable:" + result.Code; break;
                case FiscalPrintStatus.Refused:
                    _queue.Replace(job with { State = FiscalJobState.Refused, Code = result.Code });
                    stop = "refused:" + result.Code; break;
                // Unknown and any other status: the device may have printed, so the job is never
                // retried automatically.
                default:
                    _queue.Replace(job with { State = FiscalJobState.NeedsReconciliation, Code = result.Code });
                    stop = "needs_reconciliation:" + result.Code; break;
            }
            if (stop is not null) break;
        }
        // A stop reason outranks fetch_failed, which appears only when the local queue was worked
        // through.
        return new FiscalRunReport(fetched, printed, reported, stop ?? (fetchFailed ? "fetch_failed" : null));
    }

    private IEnumerable<FiscalJob> Mine() =>
        _queue.Snapshot().Where(j => j.Receipt.DeviceId == _deviceId);

    private async Task<FiscalPrintOutcome> PrintAsync(FiscalReceipt receipt, CancellationToken ct)
    {
        try { return await _driver.PrintReceiptAsync(receipt, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        // A driver that throws instead of returning Unknown still owes the
        // server an answer; "we do not know" is the only honest reading here.
        catch (Exception ex) { return FiscalPrintOutcome.Unknown("driver_exception", ex.GetType().Name); }
    }

    private async Task<bool> ReportAsync(FiscalJob job, CancellationToken ct)
    {
        // These fields are set only by the Printed branch; an unprinted job would throw here
        // instead of sending a report.
        var report = new FiscalisationReport(
            job.Receipt.SaleId, job.Receipt.DeviceId, job.Receipt.DailySeq,
            job.FiscalNo!, job.FiscalMemoryNo!, job.DeviceSeq!.Value, job.DriverName!, job.PrintedAt!.Value);
        try
        {
            if (!await _channel.ReportFiscalisedAsync(report, ct).ConfigureAwait(false)) return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return false; }

        // Reported is set only after the server confirmed. A false reply and an exception both
        // leave the job for the next pass.
        _queue.Replace(job with { Reported = true });
        return true;
    }
}
