using Avalonia.Controls;
using Avalonia.Interactivity;
using Alrefen.Bridge.Core.Localization;

namespace Alrefen.Bridge.App.Dialogs;

/// <summary>
/// Small reusable window that shows a title + body + OK button and
/// closes itself when the operator acknowledges. The returned task completes
/// once the window is acknowledged or closed.
/// </summary>
public partial class MessageWindow : Window
{
    private readonly TaskCompletionSource<bool> _tcs = new();

    public MessageWindow()
    {
        InitializeComponent();
    }

    public static Task ShowAsync(string title, string message, Locale locale, Window? owner = null)
    {
        var window = new MessageWindow();
        window.TitleText.Text = title;
        window.MessageText.Text = message;
        window.OkButton.Content = BridgeStrings.Get("button.ok", locale);
        window.OkButton.Click += (_, _) => window.Resolve();

        if (owner is not null)
        {
            window.ShowDialog(owner);
        }
        else
        {
            window.Show();
            window.Activate();
        }

        // Returned instead of the ShowDialog task, so both display paths complete the same way.
        return window._tcs.Task;
    }

    private void Resolve()
    {
        // Set before Close, so the OnClosed call it triggers finds the task already completed.
        _tcs.TrySetResult(true);
        Close();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Covers title-bar closes. TrySetResult does nothing if Resolve already completed the
        // task.
        _tcs.TrySetResult(true);
        base.OnClosed(e);
    }
}
