namespace Alrefen.Bridge.Core.Fiscal;

public static class FiscalOfflineSales
{
    /// <summary>Queue a sale under the next offline fiscal number; null when the reserved supply is gone.</summary>
    public static FiscalJob? Queue(FiscalNumberBlocks blocks, FiscalJobQueue queue, FiscalReceipt sale)
    {
        var existing = queue.Snapshot().FirstOrDefault(j => j.Receipt.SaleId == sale.SaleId);
        if (existing is not null) return existing;
        var seq = blocks.TakeNext(sale.DeviceId, sale.BusinessDate);
        if (seq is null) return null;
        return queue.Enqueue(sale with { DailySeq = seq.Value });
    }
}
