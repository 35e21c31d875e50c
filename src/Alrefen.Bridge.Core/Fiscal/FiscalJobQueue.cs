namespace Alrefen.Bridge.Core.Fiscal;

/// <summary>
/// One record per sale_id. Fiscal fields stay null until the device prints.
/// </summary>
public sealed record FiscalJob(
    FiscalReceipt Receipt,
    FiscalJobState State,
    string? Code,
    string? FiscalNo,
    string? FiscalMemoryNo,
    int? DeviceSeq,
    string? DriverName,
    DateTimeOffset? PrintedAt,
    bool Reported);

public sealed class InMemoryFiscalJobStore : IFiscalJobStore
{
    private List<FiscalJob> _jobs = [];
    public IReadOnlyList<FiscalJob> Load() => _jobs.ToArray();
    public void Save(IReadOnlyList<FiscalJob> jobs) => _jobs = jobs.ToList();
}

public sealed class JsonFileFiscalJobStore : IFiscalJobStore
{
    private readonly string _path;
    // Jobs cross a restart: a fiscalised sale the bridge forgot about would
    // be ringed a second time, so the state has to be durable.
    private static readonly System.Text.Json.JsonSerializerOptions Options = new(Http.BridgeJson.Options)
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public JsonFileFiscalJobStore(string path) => _path = path;

    public IReadOnlyList<FiscalJob> Load()
    {
        // A missing file is a first run and means an empty queue.
        if (!File.Exists(_path)) return Array.Empty<FiscalJob>();
        // A file holding JSON null also loads as empty.
        return System.Text.Json.JsonSerializer.Deserialize<List<FiscalJob>>(File.ReadAllText(_path), Options) ?? [];
    }

    public void Save(IReadOnlyList<FiscalJob> jobs)
    {
        // GetFullPath gives a bare file name a real directory; otherwise GetDirectoryName returns
        // an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        // Writing to a temp file and then moving it means a crash mid-write leaves the previous
        // file whole, not truncated.
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(jobs, Options));
        File.Move(tmp, _path, overwrite: true);
    }
}

public sealed class FiscalJobQueue
{
    private readonly IFiscalJobStore _store;
    private readonly List<FiscalJob> _jobs;
    private readonly object _lock = new();

    public FiscalJobQueue(IFiscalJobStore store)
    {
        _store = store;
        _jobs = store.Load().ToList();
    }

    public IReadOnlyList<FiscalJob> Snapshot()
    {
        // Callers get a copy, so they can enumerate while Replace changes the list.
        lock (_lock) return _jobs.ToArray();
    }

    /// <summary>
    /// Idempotent on <c>sale_id</c>: the same receipt may arrive by pull and
    /// by push, or again after a reconnect, and must become one job.
    /// </summary>
    public FiscalJob Enqueue(FiscalReceipt receipt)
    {
        lock (_lock)
        {
            var existing = _jobs.FirstOrDefault(j => j.Receipt.SaleId == receipt.SaleId);
            // The job comes back unchanged even if the new receipt's content differs.
            if (existing is not null) return existing;

            // One device has one counter per day. Two different sales wearing
            // the same one is a fiscal fault, not a scheduling detail.
            if (_jobs.Any(j => j.Receipt.DeviceId == receipt.DeviceId
                               && j.Receipt.BusinessDate == receipt.BusinessDate
                               && j.Receipt.DailySeq == receipt.DailySeq))
                throw new InvalidOperationException(
                    $"daily_seq_taken: {receipt.DeviceId} {receipt.BusinessDate} #{receipt.DailySeq}");

            var job = new FiscalJob(receipt, FiscalJobState.Queued, null, null, null, null, null, null, false);
            _jobs.Add(job);
            // Every change is saved inside the lock before returning, so the file never lags
            // behind the list.
            _store.Save(_jobs);
            return job;
        }
    }

    public void Replace(FiscalJob job)
    {
        lock (_lock)
        {
            // Replace only updates, keyed on sale_id; it never adds a job.
            var idx = _jobs.FindIndex(j => j.Receipt.SaleId == job.Receipt.SaleId);
            if (idx < 0) throw new InvalidOperationException("unknown sale " + job.Receipt.SaleId);
            _jobs[idx] = job;
            _store.Save(_jobs);
        }
    }
}
