/*
 * Asks the fiscal channel to reserve a range of numbers and checks that the reply is for the
 * requested device and day. It then records the range in FiscalNumberBlocks as a fresh block.
 */
namespace Alrefen.Bridge.Core.Fiscal;

public sealed record FiscalNumberReservation(string ReservationId, string DeviceId, string BusinessDate, int FirstSeq, int LastSeq);

public static class FiscalNumberPull
{
    public static async Task<FiscalNumberBlock> PullAsync(IFiscalChannel channel, FiscalNumberBlocks blocks,
        string deviceId, string businessDate, int size, CancellationToken ct)
    {
        var r = await channel.ReserveNumbersAsync(deviceId, businessDate, size, ct).ConfigureAwait(false);
        // A mismatched reply throws before Add, so it never reaches the store.
        if (r.DeviceId != deviceId || r.BusinessDate != businessDate)
            throw new InvalidDataException($"reservation {r.ReservationId} is for another device or day");
        var block = new FiscalNumberBlock(r.ReservationId, deviceId, businessDate, r.FirstSeq, r.LastSeq, r.FirstSeq);
        blocks.Add(block);
        return block;
    }
}
