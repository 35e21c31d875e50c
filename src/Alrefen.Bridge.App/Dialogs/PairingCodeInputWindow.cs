/*
 * Asks for a pairing code and hands it back through a task that completes with the trimmed text on
 * Continue, or with null on Cancel or close. ShowAsync builds the window, localizes it and wires
 * its buttons through Populate, then shows it modal to an owner or standalone and activated.
 * Resolve and OnClosed complete the same TaskCompletionSource, so only the first result counts.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Alrefen.Bridge.Core.Localization;

namespace Alrefen.Bridge.App.Dialogs;

/// <summary>
/// Asks the operator to type in the pairing code.
/// Cancelling or closing the window returns null.
/// </summary>
public partial class PairingCodeInputWindow : Window
{
    /// <summary>
    /// TrySetResult lets the close that follows Resolve leave the earlier code in place.
    /// </summary>
    private readonly TaskCompletionSource<string?> _tcs = new();

    public PairingCodeInputWindow()
    {
        InitializeComponent();
    }

    public static Task<string?> ShowAsync(Locale locale, Window? owner = null)
    {
        var window = new PairingCodeInputWindow();
        window.Populate(locale);

        if (owner is not null)
        {
            window.ShowDialog(owner);
        }
        else
        {
            window.Show();
            window.Activate();
        }

        return window._tcs.Task;
    }

    private void Populate(Locale locale)
    {
        Title = BridgeStrings.Get("dialog.pairing.code_title", locale);
        LabelText.Text = BridgeStrings.Get("dialog.pairing.code_label", locale);
        HintText.Text = BridgeStrings.Get("dialog.pairing.code_hint", locale);
        ContinueButton.Content = BridgeStrings.Get("button.continue", locale);
        CancelButton.Content = BridgeStrings.Get("button.cancel", locale);

        ContinueButton.Click += (_, _) =>
        {
            // Whitespace-only input such as "  " trims to empty, shows the error and keeps the
            // window open.
            var raw = CodeBox.Text?.Trim();
            if (string.IsNullOrEmpty(raw))
            {
                ErrorText.Text = BridgeStrings.Get("dialog.pairing.code_required", locale);
                ErrorText.IsVisible = true;
                return;
            }
            Resolve(raw);
        };

        CancelButton.Click += (_, _) => Resolve(null);
    }

    private void Resolve(string? code)
    {
        _tcs.TrySetResult(code);
        Close();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Closing from the title bar yields null.
        _tcs.TrySetResult(null);
        base.OnClosed(e);
    }
}
