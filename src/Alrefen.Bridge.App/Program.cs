/*
 * A single "--version" argument prints the bridge version and exits with 0 without starting the
 * UI. Any other arguments start the Avalonia desktop app and return its exit code.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Alrefen.Bridge.Core;

namespace Alrefen.Bridge.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--version")
        {
            Console.WriteLine(BridgeVersion.Current);
            return 0;
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new MacOSPlatformOptions { DisableDefaultApplicationMenuItems = true })
            .LogToTrace();
}
