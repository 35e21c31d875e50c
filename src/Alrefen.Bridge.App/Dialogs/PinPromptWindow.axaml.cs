using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Signing.Engine;

namespace Alrefen.Bridge.App.Dialogs;

/// <summary>
/// Dialog that asks for the USB token's PIN: a reason line (the token
/// login or the per-signature confirmation), the token label, an attempt
/// counter, an incorrect-PIN warning, Final Try, Count Low, and the PIN
/// entry itself.
///
/// Security contract: the PIN is collected into a SecureString WE
/// allocate and never leaves it. The window allocates no plain-text
/// buffer of the PIN at any point — every keystroke goes straight into
/// _pin.
///
/// Lifecycle: exactly one of "user submitted" or "user cancelled/closed"
/// resolves the task; _resolved guards against the X-button close firing
/// the cancel path after an OK, or vice versa.
/// </summary>
public partial class PinPromptWindow : Window
{
    /// <summary>
    /// Caps the PIN length. Once 64 characters are held, further input is dropped without notice. A
    /// 3-character paste at 63 keeps only its first character.
    /// </summary>
    private const int MaxPinLength = 64;

    private readonly SecureString _pin = new();
    private readonly TaskCompletionSource<SecureString?> _tcs = new();
    private bool _resolved;

    public PinPromptWindow()
    {
        InitializeComponent();

        // Map focus → an accent-colored border as an obvious active-input
        // cue. TextInput is used (not KeyDown's .ToString()) so keyboard
        // layouts, dead keys and IME composition all produce real
        // characters.
        PinInput.TextInput += OnPinTextInput;
        PinInput.KeyDown += OnPinKeyDown;
        PinInput.GotFocus += (_, _) => { PinInput.BorderBrush = Brushes.DodgerBlue; };
        PinInput.LostFocus += (_, _) => { PinInput.BorderBrush = Brushes.Gray; };
    }

    /// <summary>
    /// Shows the dialog as a modal of <paramref name="owner"/> when one is
    /// given, otherwise as a standalone window. The task completes with the
    /// entered PIN, or null when the dialog is cancelled, closed or
    /// <paramref name="ct"/> fires.
    /// </summary>
    public static Task<SecureString?> ShowAsync(
        PinPromptContext context,
        Locale locale,
        Window? owner,
        CancellationToken ct = default)
    {
        var window = new PinPromptWindow();
        window.Populate(context, locale);

        if (ct.CanBeCanceled)
        {
            // The token callback can run on any thread, so the close is posted to the UI thread.
            // Closing then reaches OnClosed, which resolves null. The registration is disposed on
            // Closed so a later cancel does not touch a dead window.
            var registration = ct.Register(() => Dispatcher.UIThread.Post(window.Close));
            window.Closed += (_, _) => registration.Dispose();
        }

        if (owner != null)
        {
            window.ShowDialog(owner);
        }
        else
        {
            window.Show();
            window.Activate();
        }

        // Posted so focus is requested after the window has been shown, not while it is still
        // being opened.
        Dispatcher.UIThread.Post(() => window.PinInput.Focus());

        return window._tcs.Task;
    }

    private void Populate(PinPromptContext context, Locale locale)
    {
        string title = BridgeStrings.Get("dialog.pin.title", locale);
        Title = $"{title} — Alrefen Bridge";
        TitleText.Text = title;
        ReasonText.Text = BridgeStrings.Get(
            context.Reason == PinPromptReason.TokenLogin
                ? "dialog.pin.reason.token_login"
                : "dialog.pin.reason.per_signature",
            locale);

        var token = context.Token;
        string manuf = string.Join(" — ", new[] { token.Manufacturer, token.Model }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        TokenText.Text = string.IsNullOrEmpty(manuf) ? token.Label : $"{token.Label} ({manuf})";
        AttemptText.Text = $"{BridgeStrings.Get("dialog.pin.attempt_label", locale)} {context.Attempt}";

        if (context.PreviousAttemptIncorrect)
        {
            WarningsPanel.Children.Add(WarningRow(
                BridgeStrings.Get("dialog.pin.incorrect", locale)));
        }
        if (token.PinFinalTry)
        {
            WarningsPanel.Children.Add(WarningRow(
                BridgeStrings.Get("dialog.pin.final_try", locale)));
        }
        else if (token.PinCountLow)
        {
            WarningsPanel.Children.Add(WarningRow(
                BridgeStrings.Get("dialog.pin.count_low", locale)));
        }

        PinLabelText.Text = BridgeStrings.Get("dialog.pin.label", locale);
        OkButton.Content = BridgeStrings.Get("button.ok", locale);
        CancelButton.Content = BridgeStrings.Get("button.cancel", locale);
        OkButton.Click += (_, _) => ResolveOk();
        CancelButton.Click += (_, _) => ResolveCancel();
    }

    private static TextBlock WarningRow(string text) => new()
    {
        Text = text,
        Foreground = Brushes.OrangeRed,
        TextWrapping = TextWrapping.Wrap,
    };

    private void OnPinTextInput(object? sender, TextInputEventArgs e)
    {
        // Marked handled first, even for empty or control-only input, so the characters are never
        // passed on beyond this handler.
        e.Handled = true;
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        foreach (char c in e.Text)
        {
            if (char.IsControl(c))
            {
                // Control characters are dropped here; OnPinKeyDown
                // handles the keys that matter.
                continue;
            }
            // The length is checked before each append, so a long paste stops exactly at
            // MaxPinLength.
            if (_pin.Length >= MaxPinLength)
            {
                break;
            }
            _pin.AppendChar(c);
        }
        UpdateMask();
    }

    private void OnPinKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Back:
                if (_pin.Length > 0)
                {
                    // Only the last character can be removed; there is no caret, so editing is
                    // strictly from the end.
                    _pin.RemoveAt(_pin.Length - 1);
                }
                UpdateMask();
                e.Handled = true;
                break;
            case Key.Enter:
                // UpdateMask disables OK at zero length, so Enter cannot submit an empty PIN.
                if (OkButton.IsEnabled)
                {
                    ResolveOk();
                }
                e.Handled = true;
                break;
            case Key.Escape:
                ResolveCancel();
                e.Handled = true;
                break;
        }
    }

    private void UpdateMask()
    {
        // One bullet per character: the length is visible, the contents are not.
        PinMaskText.Text = _pin.Length == 0 ? string.Empty : new string('•', _pin.Length);
        OkButton.IsEnabled = _pin.Length > 0;
    }

    /// <summary>
    /// Seals the SecureString down to read-only before handing it to the
    /// awaiting caller.
    /// </summary>
    private void ResolveOk()
    {
        if (_resolved)
        {
            return;
        }
        // The flag is set before Close() because Close() reaches OnClosed, which calls
        // ResolveCancel; without the flag, that call would dispose the PIN just handed to the
        // caller.
        _resolved = true;
        // Sealed before the caller receives it, so the caller gets a value the dialog can no
        // longer change.
        _pin.MakeReadOnly();
        _tcs.TrySetResult(_pin);
        Close();
    }

    private void ResolveCancel()
    {
        if (_resolved)
        {
            return;
        }
        _resolved = true;
        // On cancel nobody else receives the SecureString, so it is disposed here and the task
        // completes with null.
        _pin.Dispose();
        _tcs.TrySetResult(null);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Catches the X/taskbar-close path, which bypasses both explicit
        // resolve calls above. No-op if one of them already fired.
        ResolveCancel();
        base.OnClosed(e);
    }
}
