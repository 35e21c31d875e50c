using System.Globalization;
using Alrefen.Bridge.Core.Config;
using Alrefen.Signing;
using Serilog;

namespace Alrefen.Bridge.Core.Fiscal;

/// <summary>
/// Options for the bridge fiscal run loop (<c>bridge-design.md</c> #13). Every
/// <see cref="Interval"/> the loop drives unfinished jobs through a
/// <see cref="FiscalJobProcessor"/>, then reserves a fresh number block when the
/// local supply of the current business day drops below <see cref="LowWatermark"/>.
/// </summary>
public sealed record FiscalRunOptions
{
    /// <summary>Numbers reserved per pull. Default 50 (config <c>fiscal.blockSize</c>).</summary>
    public int BlockSize { get; init; } = 50;

    /// <summary>
    /// Pull a fresh block when the device's remaining numbers for the business day
    /// fall below this. Default 10 (config <c>fiscal.lowWatermark</c>).
    /// </summary>
    public int LowWatermark { get; init; } = 10;

    /// <summary>Wall-clock spacing between ticks. Default 30 seconds (<c>fiscal.pollSeconds</c>).</summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Clock; the business day is Skopje time (<c>SkopjeTime</c>). Tests inject this.</summary>
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;
}

/// <summary>
/// The result of one fiscal tick: the job-processing run and the number pull, if
/// one was needed.
/// </summary>
/// <param name="Run">The processor's run outcome.</param>
/// <param name="Pulled">Whether a fresh block was reserved this tick.</param>
/// <param name="PullError">
/// Why the pull was skipped or failed (the exception type name), or <c>null</c>
/// when the supply was healthy or the pull succeeded. Never a raw message — the
/// channel error contract forbids leaking device or transport detail.
/// </param>
public sealed record FiscalTickReport(FiscalRunReport Run, bool Pulled, string? PullError);

/// <summary>
/// The bridge's fiscal run loop (<c>bridge-design.md</c> #13): the driver as a
/// local service. One tick pushes unfinished jobs through a
/// <see cref="FiscalJobProcessor"/>, then reserves a new number block when the
/// device's supply for the current business day is low.
/// </summary>
public sealed class FiscalRunLoop
{
    private readonly FiscalJobProcessor _processor;
    private readonly IFiscalChannel _channel;
    private readonly FiscalNumberBlocks _blocks;
    private readonly string _deviceId;
    private readonly FiscalRunOptions _options;
    private readonly ILogger? _logger;

    /// <summary>Creates the loop over an assembled driver, channel and stores.</summary>
    public FiscalRunLoop(
        IFiscalDeviceDriver driver,
        IFiscalChannel channel,
        FiscalJobQueue queue,
        FiscalNumberBlocks blocks,
        string deviceId,
        FiscalRunOptions? options = null,
        ILogger? logger = null)
    {
        // The queue goes only into the processor; the loop itself keeps no reference to it.
        _processor = new FiscalJobProcessor(driver, channel, queue, deviceId);
        _channel = channel;
        _blocks = blocks;
        _deviceId = deviceId;
        // A null options value means the defaults: block 50, watermark 10, 30 seconds.
        _options = options ?? new FiscalRunOptions();
        _logger = logger;
    }

    /// <summary>
    /// One tick: drive unfinished jobs, then top up the number supply when it is
    /// low. Supply trouble never throws out of the pull — the next tick retries.
    /// </summary>
    public async Task<FiscalTickReport> TickAsync(CancellationToken ct)
    {
        // If the job pass throws, the pull is skipped for this tick and RunAsync logs the failure.
        var run = await _processor.RunOnceAsync(ct).ConfigureAwait(false);
        // Idle ticks are not logged, so only a tick that printed, reported or stopped leaves a
        // trace.
        if (run.Printed > 0 || run.Reported > 0 || run.StoppedBecause is not null)
        {
            _logger?.Information(
                "Alrefen Bridge: fiscal run device {DeviceId}: fetched {Fetched}, printed {Printed}, reported {Reported}, stopped {Stopped}",
                _deviceId, run.Fetched, run.Printed, run.Reported, run.StoppedBecause ?? "-");
        }

        var (pulled, pullError) = await PullIfLowAsync(ct).ConfigureAwait(false);
        return new FiscalTickReport(run, pulled, pullError);
    }

    /// <summary>Ticks until cancelled, sleeping <see cref="FiscalRunOptions.Interval"/> between ticks.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(_options.Interval);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                _logger?.Warning(
                    exception,
                    "Alrefen Bridge: fiscal run failed for device {DeviceId}; retrying on the next tick",
                    _deviceId);
            }

            try
            {
                // PeriodicTimer does not queue missed ticks. After a tick longer than Interval,
                // this wait returns at once rather than once per missed period.
                if (!await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                {
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>The current business date, Skopje time as <c>yyyy-MM-dd</c>.</summary>
    public string BusinessDate()
    {
        // The instant is unchanged and only the offset moves, so the date follows the Skopje wall
        // clock: 22:30 UTC at a UTC+2 offset is already 00:30 on the next Skopje date.
        var now = TimeZoneInfo.ConvertTime(_options.Clock(), SkopjeTime.TimeZone);
        return now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private async Task<(bool Pulled, string? PullError)> PullIfLowAsync(CancellationToken ct)
    {
        var date = BusinessDate();
        // The pull happens only below the watermark. With the default 10, a remaining supply of 10
        // skips the pull and 9 triggers it.
        if (_blocks.Remaining(_deviceId, date) >= _options.LowWatermark)
        {
            return (false, null);
        }

        try
        {
            await FiscalNumberPull
                .PullAsync(_channel, _blocks, _deviceId, date, _options.BlockSize, ct)
                .ConfigureAwait(false);
            _logger?.Information(
                "Alrefen Bridge: reserved {Size} fiscal numbers for device {DeviceId} on {Date}",
                _options.BlockSize, _deviceId, date);
            return (true, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation escapes, so RunAsync can stop. Any other exception,
            // including a cancellation the caller did not request, becomes a PullError.
            throw;
        }
        catch (Exception exception)
        {
            _logger?.Warning(
                "Alrefen Bridge: number reservation for device {DeviceId} failed: {Error}",
                _deviceId, exception.GetType().Name);
            // Only the type name is kept, so no device or transport detail reaches the report.
            return (false, exception.GetType().Name);
        }
    }
}
