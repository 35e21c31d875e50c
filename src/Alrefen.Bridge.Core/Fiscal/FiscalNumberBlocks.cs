/*
 * Tracks ranges of reserved fiscal sequence numbers per device and business day, and hands the
 * numbers out one at a time. FiscalNumberBlocks loads every block once in its constructor and then
 * guards its list with a lock. Each Add or TakeNext writes the whole list back through the store.
 * The JSON store writes a temporary file and moves it over the target, while the in-memory store
 * keeps a copy of the list.
 */
using Alrefen.Bridge.Core.Http;
using System.Text.Json;

namespace Alrefen.Bridge.Core.Fiscal;

/// <summary>
/// NextSeq is the next number to hand out; a block is used up once NextSeq passes LastSeq.
/// </summary>
public sealed record FiscalNumberBlock(string ReservationId, string DeviceId, string BusinessDate, int FirstSeq, int LastSeq, int NextSeq);

public sealed class InMemoryFiscalNumberBlockStore : IFiscalNumberBlockStore
{
    private List<FiscalNumberBlock> _blocks = new();
    public IReadOnlyList<FiscalNumberBlock> Load() => _blocks.ToArray();
    public void Save(IReadOnlyList<FiscalNumberBlock> blocks) => _blocks = blocks.ToList();
}

public sealed class JsonFileFiscalNumberBlockStore : IFiscalNumberBlockStore
{
    private static readonly JsonSerializerOptions Options = new(BridgeJson.Options) { WriteIndented = true };
    private readonly string _path;

    public JsonFileFiscalNumberBlockStore(string path) => _path = path;

    public IReadOnlyList<FiscalNumberBlock> Load() =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<List<FiscalNumberBlock>>(File.ReadAllText(_path), Options) ?? new()
            : Array.Empty<FiscalNumberBlock>();

    public void Save(IReadOnlyList<FiscalNumberBlock> blocks)
    {
        // GetFullPath lets a bare file name still resolve to a parent directory that can be
        // created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(blocks, Options));
        // The target file is replaced only after the full text has been written to the temporary
        // file.
        File.Move(tmp, _path, overwrite: true);
    }
}

public sealed class FiscalNumberBlocks
{
    private readonly IFiscalNumberBlockStore _store;
    private readonly List<FiscalNumberBlock> _blocks;
    private readonly object _lock = new();

    public FiscalNumberBlocks(IFiscalNumberBlockStore store)
    {
        _store = store;
        _blocks = store.Load().ToList();
    }

    public IReadOnlyList<FiscalNumberBlock> Snapshot() { lock (_lock) return _blocks.ToArray(); }

    public void Add(FiscalNumberBlock block)
    {
        // This rejects ranges such as 0-5 or 10-9, while a single-number block such as 7-7 passes.
        if (block.FirstSeq <= 0 || block.LastSeq < block.FirstSeq)
            throw new ArgumentException($"invalid_block: {block.FirstSeq}-{block.LastSeq}");
        lock (_lock)
        {
            // A repeated ReservationId returns silently, so adding the same reservation twice is
            // harmless.
            if (_blocks.Any(b => b.ReservationId == block.ReservationId)) return;
            // Ranges overlap when each starts no later than the other ends: 1-10 and 10-20
            // overlap, but 1-10 and 11-20 do not.
            if (_blocks.Any(b => b.DeviceId == block.DeviceId && b.BusinessDate == block.BusinessDate
                && b.FirstSeq <= block.LastSeq && block.FirstSeq <= b.LastSeq))
                throw new InvalidOperationException($"reservation_overlaps: {block.DeviceId} {block.BusinessDate} {block.FirstSeq}-{block.LastSeq}");
            // NextSeq always restarts at FirstSeq, whatever value the caller passed.
            _blocks.Add(block with { NextSeq = block.FirstSeq });
            _store.Save(_blocks);
        }
    }

    /// <summary>
    /// Math.Max counts spent blocks as zero; for example, block 5-9 with NextSeq 7 leaves 3.
    /// </summary>
    public int Remaining(string deviceId, string businessDate)
    {
        lock (_lock)
            return _blocks.Where(b => b.DeviceId == deviceId && b.BusinessDate == businessDate)
                .Sum(b => Math.Max(0, b.LastSeq - b.NextSeq + 1));
    }

    public int? TakeNext(string deviceId, string businessDate)
    {
        lock (_lock)
        {
            // The first block in list order that still has numbers is drained before later ones.
            var i = _blocks.FindIndex(b => b.DeviceId == deviceId && b.BusinessDate == businessDate && b.NextSeq <= b.LastSeq);
            if (i < 0) return null;
            var seq = _blocks[i].NextSeq;
            _blocks[i] = _blocks[i] with { NextSeq = seq + 1 };
            // Saving after every number keeps a taken number from being issued again after a
            // reload.
            _store.Save(_blocks);
            return seq;
        }
    }
}
