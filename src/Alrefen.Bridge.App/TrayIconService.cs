/*
 * Creates the tray icon and its native menu, wiring the items to caller-supplied callbacks: open
 * the main window, pair and then refresh the agent, lock, and shut down. The icon is registered on
 * the application through TrayIcon.IconsProperty. The disabled status item at the top is returned
 * to the caller.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Alrefen.Bridge.App.Dialogs;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Localization;

namespace Alrefen.Bridge.App;

/// <summary>
/// Installs the tray icon and its right-click menu. The returned menu item
/// is the disabled status entry at the top of the menu.
/// </summary>
internal static class TrayIconService
{
    public static NativeMenuItem Install(
        IClassicDesktopStyleApplicationLifetime desktop,
        Action openMainWindow,
        Func<Task> refreshAgent,
        Func<Task> lockAgent)
    {
        var locale = LocaleExtensions.DetectCurrent();

        // Top item: disabled service status.
        var serviceStatus = new NativeMenuItem("Alrefen Bridge") { IsEnabled = false };

        var openItem = new NativeMenuItem(BridgeStrings.Get("tray.open_bridge", locale));
        openItem.Click += (_, _) => openMainWindow();

        var pairItem = new NativeMenuItem(BridgeStrings.Get("button.pair_with_alrefen", locale));
        pairItem.Click += async (_, _) =>
        {
            // Config is loaded fresh on each click, so a changed API base URL is used without
            // reinstalling the menu.
            var apiBaseUrl = new BridgeConfigStore().Load().ApiBaseUrl;
            // The refresh runs only when pairing reports success. ConfigureAwait(true) keeps the
            // continuation on the UI thread.
            if (await PairingFlow.RunAsync(apiBaseUrl, locale).ConfigureAwait(true))
            {
                await refreshAgent().ConfigureAwait(true);
            }
        };

        var lockItem = new NativeMenuItem(BridgeStrings.Get("tray.lock", locale));
        lockItem.Click += async (_, _) => await lockAgent().ConfigureAwait(true);

        // Only the macOS label is localized; other platforms show the fixed text "Exit".
        var exitLabel = OperatingSystem.IsMacOS()
            ? BridgeStrings.Get("tray.quit_mac", locale)
            : "Exit";
        var exitItem = new NativeMenuItem(exitLabel);
        exitItem.Click += (_, _) =>
        {
            // The flag is set before Shutdown, so anything reading it during shutdown sees it as
            // true.
            App.IsExiting = true;
            desktop.Shutdown(0);
        };

        var menu = new NativeMenu
        {
            Items =
            {
                serviceStatus,
                new NativeMenuItemSeparator(),
                openItem,
                pairItem,
                lockItem,
                exitItem,
            },
        };

        var trayIcon = new TrayIcon
        {
            Icon = LoadTrayIcon(),
            ToolTipText = "Alrefen Bridge",
            Menu = menu,
            IsVisible = true,
        };

        // macOS menu bar template icon.
        if (OperatingSystem.IsMacOS())
        {
            MacOSProperties.SetIsTemplateIcon(trayIcon, true);
        }

        // This replaces the application's tray icon collection with one that holds only this icon.
        Application.Current!.SetValue(
            TrayIcon.IconsProperty,
            new TrayIcons { trayIcon });

        return serviceStatus;
    }

    private static WindowIcon LoadTrayIcon()
    {
        var assemblyName = typeof(TrayIconService).Assembly.GetName().Name;
        var asset = OperatingSystem.IsMacOS()
            ? "alrefen-bridge-template.png"
            : "alrefen-bridge.ico";
        var uri = new Uri($"avares://{assemblyName}/Assets/{asset}");
        using var stream = AssetLoader.Open(uri);
        return new WindowIcon(stream);
    }
}
