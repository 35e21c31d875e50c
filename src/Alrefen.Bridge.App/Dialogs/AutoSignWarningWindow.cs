/*
 * Builds a modal warning that must be acknowledged before automatic signing of invoices, or
 * automatic decisions, is enabled, and reports the choice as a Task<bool>. ShowAsync creates the
 * window, shows it as a dialog over the owner and hands back a completion source's task. The
 * enable button resolves true, cancel resolves false, and closing the window any other way also
 * yields false. Enable stays disabled until the acknowledgement box is ticked.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Alrefen.Bridge.Core.Localization;

namespace Alrefen.Bridge.App.Dialogs;

public sealed class AutoSignWarningWindow : Window
{
    private static readonly string[] AutoSignWarningKeys =
    {
        "autosign.warning.1",
        "autosign.warning.2",
        "autosign.warning.3",
        "autosign.warning.4",
        "autosign.warning.5",
        "autosign.warning.6",
        "autosign.warning.7",
    };

    /// <summary>
    /// The decisions list ends with the invoice key "autosign.warning.7", so both variants share
    /// their last line.
    /// </summary>
    private static readonly string[] AutoDecisionsWarningKeys =
    {
        "autodecisions.warning.1",
        "autodecisions.warning.2",
        "autodecisions.warning.3",
        "autodecisions.warning.4",
        "autodecisions.warning.5",
        "autodecisions.warning.6",
        "autosign.warning.7",
    };

    /// <summary>
    /// The first outcome wins because both Resolve and OnClosed use TrySetResult. After
    /// Resolve(true), the false from the following close is ignored.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();

    private AutoSignWarningWindow(Locale locale, AutoSignWarningKind kind)
    {
        var decisions = kind == AutoSignWarningKind.Decisions;
        Title = BridgeStrings.Get(decisions ? "autodecisions.warning.title" : "autosign.warning.title", locale);
        Width = 520;
        // Height follows the content up to MaxHeight. Past that, the ScrollViewer set as Content
        // lets the list scroll.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 680;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 10 };

        panel.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.OrangeRed,
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = BridgeStrings.Get(decisions ? "autodecisions.warning.intro" : "autosign.warning.intro", locale),
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        foreach (var key in decisions ? AutoDecisionsWarningKeys : AutoSignWarningKeys)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "- " + BridgeStrings.Get(key, locale),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var understand = new CheckBox
        {
            Content = BridgeStrings.Get("autosign.understand", locale),
            Margin = new Avalonia.Thickness(0, 8, 0, 0)
        };
        var enable = new Button
        {
            Content = BridgeStrings.Get(decisions ? "autodecisions.enable" : "autosign.enable", locale),
            IsEnabled = false,
        };
        // Cancel is the default button, so pressing Enter refuses rather than enables.
        var cancel = new Button
        {
            Content = BridgeStrings.Get("button.cancel", locale),
            IsDefault = true,
        };

        // This is re-evaluated on each click. IsChecked is nullable, so only an explicit true
        // enables the button, and unticking disables it again.
        understand.Click += (_, _) => enable.IsEnabled = understand.IsChecked == true;
        enable.Click += (_, _) => Resolve(true);
        cancel.Click += (_, _) => Resolve(false);

        panel.Children.Add(understand);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, enable },
        });

        Content = new ScrollViewer { Content = panel };
    }

    public static Task<bool> ShowAsync(
        Window owner,
        Locale locale,
        AutoSignWarningKind kind = AutoSignWarningKind.Invoices)
    {
        var window = new AutoSignWarningWindow(locale, kind);
        // The ShowDialog task is not awaited. Callers wait on the completion source, which a
        // button click or a close completes.
        window.ShowDialog(owner);
        return window._tcs.Task;
    }

    private void Resolve(bool confirmed)
    {
        _tcs.TrySetResult(confirmed);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // This covers closing by the title bar or the owner. If Resolve already set a result, this
        // call has no effect.
        _tcs.TrySetResult(false);
        base.OnClosed(e);
    }
}
