using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Signing.Confirmation;

namespace Alrefen.Bridge.App.Dialogs;

/// <summary>
/// Signing confirmation window. Shows the summary of a signing request and lets the user
/// accept or decline it.
///
/// <para>Uses a <c>TaskCompletionSource</c> instead of <c>DialogResult</c> plumbing;
/// multi-locale via <see cref="BridgeStrings"/>.</para>
/// </summary>
public partial class SigningConfirmationWindow : Window
{
    /// <summary>
    /// TrySetResult keeps only the first result, so whichever comes first, a button click or the
    /// close in OnClosed, decides.
    /// </summary>
    private readonly TaskCompletionSource<ConfirmationResult> _tcs = new();

    public SigningConfirmationWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the window populated from <paramref name="summary"/> and resolves with the
    /// user's decision.
    /// </summary>
    public static Task<ConfirmationResult> ShowAsync(
        SigningConfirmationSummary summary,
        Locale locale,
        CancellationToken ct = default)
    {
        SigningConfirmationWindow window = new();
        window.Populate(summary, locale);

        // Cancellation: close the window and treat as Decline (the user never clicked).
        if (ct.CanBeCanceled)
        {
            // Closing leads to OnClosed, which resolves Decline, so a cancelled token always ends
            // in Decline.
            var registration = ct.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(window.Close));
            window.Closed += (_, _) => registration.Dispose();
        }

        // Shown non-modal and without an owner, unlike the PIN prompt, which can be modal.
        window.Show();
        window.Activate();
        return window._tcs.Task;
    }

    private void Populate(SigningConfirmationSummary summary, Locale locale)
    {
        string purposeLabel = BridgeStrings.Get(summary.PurposeLabelKey, locale);
        Title = BridgeStrings.Get("dialog.signing.title", locale) + " — Alrefen Bridge";
        TitleText.Text = purposeLabel;
        AcceptButton.Content = BridgeStrings.Get("button.accept", locale);
        DeclineButton.Content = BridgeStrings.Get("button.decline", locale);

        if (!summary.IsParseable)
        {
            // Fail-closed display: Accept stays disabled, Decline is default/Enter.
            HeadingText.Text = BridgeStrings.Get("dialog.signing.unparseable", locale);
            if (summary.ParseErrorDetail is not null)
            {
                string detailLabel = BridgeStrings.Get("dialog.signing.unparseable_detail", locale);
                FieldsPanel.Children.Add(new TextBlock
                {
                    Text = detailLabel + ": " + summary.ParseErrorDetail,
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.7,
                });
            }
            // With Accept disabled, the only result either button can give is Decline.
            AcceptButton.IsEnabled = false;
            DeclineButton.IsDefault = true;
            DeclineButton.Focus();
        }
        else
        {
            HeadingText.Text = BridgeStrings.Get("dialog.signing.heading", locale);

            // Signed (bridge-activity) section first, then a labeled, visually demarcated
            // unsigned (alrefen-activity) section if present. Unsigned rows are
            // muted — presentational emphasis, not a security control.
            IEnumerable<ConfirmationFieldRow> signedRows = summary.Fields.Where(f => !f.FromAlrefenUnsigned);
            foreach (ConfirmationFieldRow row in signedRows)
            {
                // LabelSuffix is appended as-is, after the localized label, and is not itself
                // translated.
                string label = BridgeStrings.Get(row.LabelKey, locale) + row.LabelSuffix;
                // Localize decision values; raw-hex values stay raw (not a translatable label).
                string value = row.LabelKey == "field.decision"
                    ? BridgeStrings.Get(row.Value, locale)
                    : row.Value;
                FieldsPanel.Children.Add(BuildFieldRow(label, value));
            }

            // Materialized so the same set drives both the Count check and the loop.
            List<ConfirmationFieldRow> unsignedRows = summary.Fields.Where(f => f.FromAlrefenUnsigned).ToList();
            if (unsignedRows.Count > 0)
            {
                // Demarcation: a separator + the "Unsigned activity" heading visually separate
                // the presentational-only section from the bridge-activity section above.
                FieldsPanel.Children.Add(new Border
                {
                    Height = 1,
                    Opacity = 0.35,
                    Background = Brushes.Gray,
                    Margin = new Thickness(0, 8, 0, 4),
                });
                FieldsPanel.Children.Add(new TextBlock
                {
                    Text = BridgeStrings.Get("dialog.signing.unsigned_heading", locale),
                    FontWeight = FontWeight.Bold,
                    TextWrapping = TextWrapping.Wrap,
                });
                FieldsPanel.Children.Add(new TextBlock
                {
                    Text = BridgeStrings.Get("dialog.signing.unsigned_note", locale),
                    FontSize = 11,
                    Opacity = 0.7,
                    TextWrapping = TextWrapping.Wrap,
                });
                foreach (ConfirmationFieldRow row in unsignedRows)
                {
                    // Unsigned rows get neither LabelSuffix nor decision-value localization.
                    FieldsPanel.Children.Add(BuildFieldRow(BridgeStrings.Get(row.LabelKey, locale), row.Value, muted: true));
                }
            }
        }

        // Both handlers are attached in either branch. Accept stays unreachable in the unparseable
        // case only because the button is disabled.
        AcceptButton.Click += (_, _) => Resolve(ConfirmationResult.Accept());
        DeclineButton.Click += (_, _) => Resolve(ConfirmationResult.Decline());
    }

    /// <summary>
    /// One label/value row. <paramref name="muted"/> dims it for the presentational-only
    /// (<c>fromAlrefenUnsigned</c>) section. Values wrap instead of being truncated.
    /// </summary>
    private static Control BuildFieldRow(string label, string value, bool muted = false)
    {
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        row.Children.Add(new TextBlock
        {
            Text = label + ":",
            FontWeight = FontWeight.SemiBold,
            Width = 170,
            TextWrapping = TextWrapping.Wrap,
            Opacity = muted ? 0.75 : 1.0,
        });
        // The value column is capped at 260 and wraps, so long hex values stay visible in full.
        row.Children.Add(new TextBlock
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 260,
            FontStyle = muted ? FontStyle.Italic : FontStyle.Normal,
            Opacity = muted ? 0.85 : 1.0,
        });
        return row;
    }

    private void Resolve(ConfirmationResult result)
    {
        // The result is set before Close(), so the Decline that OnClosed then attempts is ignored.
        _tcs.TrySetResult(result);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closed by the title-bar X (no button click) — treat as decline so the awaiting
        // caller always resolves (fail-closed).
        _tcs.TrySetResult(ConfirmationResult.Decline());
        base.OnClosed(e);
    }
}
