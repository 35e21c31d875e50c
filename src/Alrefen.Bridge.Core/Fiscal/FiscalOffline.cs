namespace Alrefen.Bridge.Core.Fiscal;

/// <summary>
/// The lock covers only this process.
/// </summary>
public static class FiscalOfflineSales
{
    // One sale at a time: the look for it in the queue, the number it takes and its job go together.
    private static readonly object Gate = new();

    /// <summary>Queue a sale under the next offline fiscal number; null when the reserved supply is gone.</summary>
    public static FiscalJob? Queue(FiscalNumberBlocks blocks, FiscalJobQueue queue, FiscalReceipt sale)
    {
        lock (Gate)
        {
            // Queuing is idempotent per SaleId: an already queued sale returns its existing job
            // and uses no number.
            var existing = queue.Snapshot().FirstOrDefault(j => j.Receipt.SaleId == sale.SaleId);
            if (existing is not null) return existing;
            // The number is taken only after the duplicate check, so a retried sale never burns a
            // second number.
            var seq = blocks.TakeNext(sale.DeviceId, sale.BusinessDate);
            if (seq is null) return null;
            // The offline number replaces whatever DailySeq the sale arrived with.
            return queue.Enqueue(sale with { DailySeq = seq.Value });
        }
    }
}
