/*
 * Shows the tenant and companies from a pairing response and turns the user's choice into a
 * Task<bool>. ShowAsync builds the window, fills it through Populate, shows it, and returns the
 * task of a TaskCompletionSource. Pair and Cancel resolve that task and close the window, and
 * OnClosed supplies false for any other way of closing.
 */
using Avalonia.Controls;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Localization;

namespace Alrefen.Bridge.App.Dialogs;

public partial class PairingConfirmationWindow : Window
{
    /// <summary>
    /// Completed with TrySetResult, so the first result wins and any later attempt is ignored.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();

    public PairingConfirmationWindow()
    {
        InitializeComponent();
    }

    public static Task<bool> ShowAsync(AgentPairResponse response, Locale locale, Window? owner = null)
    {
        var window = new PairingConfirmationWindow();
        window.Populate(response, locale);

        if (owner is not null)
        {
            // The task from ShowDialog is not awaited; the caller gets its answer through _tcs
            // instead.
            window.ShowDialog(owner); // fire-and-forget dialog lifecycle; window resolves _tcs on close
        }
        else
        {
            window.Show();
            window.Activate();
        }

        return window._tcs.Task;
    }

    private void Populate(AgentPairResponse response, Locale locale)
    {
        Title = BridgeStrings.Get("dialog.pairing.confirm_title", locale);
        TitleText.Text = Title;

        HeadingText.Text = BridgeStrings.Get("dialog.pairing.heading", locale);
        TenantLabel.Text = BridgeStrings.Get("dialog.pairing.tenant", locale) + ":";
        TenantText.Text = response.TenantName;
        CompaniesLabel.Text = BridgeStrings.Get("dialog.pairing.companies", locale) + ":";
        // Each company becomes one line, for example Name "Acme" with TaxNumber "123" shows as
        // "Acme (123)".
        CompaniesList.ItemsSource = response.Companies
            .Select(c => $"{c.Name} ({c.TaxNumber})")
            .ToList();

        PairButton.Content = BridgeStrings.Get("button.pair", locale);
        CancelButton.Content = BridgeStrings.Get("button.cancel", locale);

        PairButton.Click += (_, _) => Resolve(true);
        CancelButton.Click += (_, _) => Resolve(false);
    }

    private void Resolve(bool confirmed)
    {
        _tcs.TrySetResult(confirmed);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing from the title bar yields false; after Resolve(true) this call does nothing
        // because the task is already complete.
        _tcs.TrySetResult(false);
        base.OnClosed(e);
    }
}
