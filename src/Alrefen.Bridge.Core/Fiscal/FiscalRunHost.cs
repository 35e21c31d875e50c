using Alrefen.Bridge.Core.Config;
using Serilog;

namespace Alrefen.Bridge.Core.Fiscal;

/// <summary>
/// Builds the bridge's fiscal run loop from config (<c>bridge-design.md</c> #13):
/// the driver named in <c>fiscal.driver</c>, plus the persistent job queue and
/// number-block store. Not every driver is usable from the generic console
/// host, and the caller owns the <see cref="IFiscalChannel"/>, so
/// <see cref="CreateDriver"/> returns <c>null</c> for drivers it cannot construct
/// and the caller skips the loop with a warning instead of crashing the bridge.
/// </summary>
public static class FiscalRunHost
{
    /// <summary>The transports config may name; empty also means the default transport.</summary>
    public static readonly IReadOnlyList<string> Transports = ["wired", "lan", "bluetooth"];

    /// <summary>
    /// The driver for <paramref name="name"/>, or <c>null</c> when the driver is
    /// unknown or not generically constructible here. Case- and
    /// whitespace-insensitive: <c>"simulator"</c>, <c>"SIMULATOR"</c>.
    /// Simulator jobs carry fake fiscal numbers, so the loop only runs one when
    /// config explicitly allows it.
    /// </summary>
    public static IFiscalDeviceDriver? CreateDriver(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "simulator" => new SimulatorFiscalDriver(1, "SIM-MEM-0001"),
        _ => null,
    };

    /// <summary>Whether <paramref name="transport"/> is a known transport name (or empty).</summary>
    public static bool IsKnownTransport(string? transport) =>
        string.IsNullOrWhiteSpace(transport) || Transports.Contains(transport.Trim().ToLowerInvariant());

    /// <summary>
    /// The fiscal run loop for <paramref name="config"/>, or <c>null</c> when the
    /// loop should not run: fiscal disabled, or a driver this build cannot
    /// construct (each with a warning). The driver channel is the caller's to
    /// build; queue and number-block stores are JSON files under
    /// <paramref name="dataDirectory"/> (the app passes
    /// <c>LocalApplicationData\Alrefen\Bridge</c>).
    /// </summary>
    public static FiscalRunLoop? Create(
        BridgeFiscalConfig config,
        IFiscalChannel channel,
        string dataDirectory,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(channel);

        // Disabled is a normal setting, so it returns without a log line.
        if (!config.Enabled)
        {
            return null;
        }

        // The checks run in order: device id, transport, simulator opt-in, driver. The first
        // failure stops with its own message.
        if (string.IsNullOrWhiteSpace(config.DeviceId))
        {
            logger?.Warning("Alrefen Bridge: fiscal is enabled but the config has no deviceId; the fiscal loop is not started");
            return null;
        }

        if (!IsKnownTransport(config.Transport))
        {
            logger?.Warning(
                "Alrefen Bridge: fiscal transport '{Transport}' is not one of wired, lan, bluetooth; the fiscal loop is not started",
                config.Transport ?? "(none)");
            return null;
        }

        // This check must precede CreateDriver, which builds the simulator with no opt-in check of
        // its own.
        if (IsSimulator(config.Driver) && !config.AllowSimulator)
        {
            // The simulator's jobs carry fake fiscal numbers. Refuse it unless the
            // config explicitly opts in (dev/test only) — a stray "driver": "simulator"
            // in a production config.json must not start printing made-up numbers.
            logger?.Error(
                "Alrefen Bridge: fiscal driver 'simulator' issues fake fiscal numbers and runs only with fiscal.allowSimulator set to true (dev/test); the fiscal loop is not started");
            return null;
        }

        // A null or unrecognised name ends here.
        var driver = CreateDriver(config.Driver);
        if (driver is null)
        {
            logger?.Warning(
                "Alrefen Bridge: fiscal driver '{Driver}' is not available in this release; the fiscal loop is not started",
                config.Driver ?? "(none)");
            return null;
        }

        // The file names are fixed, so any other run given the same dataDirectory shares these
        // queue and block files.
        var queue = new FiscalJobQueue(new JsonFileFiscalJobStore(Path.Combine(dataDirectory, "fiscal-jobs.json")));
        var blocks = new FiscalNumberBlocks(new JsonFileFiscalNumberBlockStore(Path.Combine(dataDirectory, "fiscal-blocks.json")));
        // PollSeconds is taken as whole seconds; 0 gives a zero interval.
        var options = new FiscalRunOptions
        {
            BlockSize = config.BlockSize,
            LowWatermark = config.LowWatermark,
            Interval = TimeSpan.FromSeconds(config.PollSeconds),
        };
        return new FiscalRunLoop(driver, channel, queue, blocks, config.DeviceId, options, logger);
    }

    /// <summary>
    /// This uses the same trimmed, case-insensitive match as CreateDriver, so the opt-in check and
    /// the driver switch agree on "SIMULATOR".
    /// </summary>
    private static bool IsSimulator(string? name) =>
        string.Equals(name?.Trim(), "simulator", StringComparison.OrdinalIgnoreCase);
}
