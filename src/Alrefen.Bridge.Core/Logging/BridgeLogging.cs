using Serilog;
using Serilog.Events;

namespace Alrefen.Bridge.Core.Logging;

/// <summary>
/// Shared rolling file logger (§6.7, §2.7) — one directory under %LOCALAPPDATA% per (machine, windows user), which
/// is the same trust boundary that isolates each user's separately-protected signing key (§6.7).
/// </summary>
public static class BridgeLogging
{
    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Alrefen", "Bridge", "logs");

    /// <summary>
    /// Builds the logger every host uses. The file sink is always on; Console is opt-in per host.
    /// </summary>
    /// <param name="logDirectory">Defaults to <see cref="DefaultDirectory"/>.</param>
    /// <param name="writeToConsole">Also writes every (redacted) line to the console when true.</param>
    /// <returns>An <see cref="ILogger"/> the caller owns for the process lifetime.</returns>
    public static ILogger Configure(string? logDirectory = null, bool writeToConsole = false)
    {
        var dir = logDirectory ?? DefaultDirectory;
        // Returns without error when the directory already exists.
        Directory.CreateDirectory(dir);

        // Information drops Debug and Verbose events. shared: true lets several host processes
        // append to one file. Each day's file also rolls at 10 MiB (10,485,760 bytes), and those
        // size rolls count toward the 7 retained files, so busy days keep less than a week.
        var config = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.File(
                formatter: new RedactingTextFormatter(new Serilog.Formatting.Display.MessageTemplateTextFormatter(OutputTemplate)),
                path: Path.Combine(dir, "bridge-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                shared: true,
                retainedFileCountLimit: 7);

        if (writeToConsole)
        {
            // Its own redacting formatter, so console lines are redacted like file lines.
            config = config.WriteTo.Console(
                new RedactingTextFormatter(new Serilog.Formatting.Display.MessageTemplateTextFormatter(OutputTemplate)));
        }

        return config.CreateLogger();
    }
}
