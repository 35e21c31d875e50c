using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Signing.Tokens;

namespace Alrefen.Bridge.App.Dialogs;

/// <summary>
/// Modal confirmation step shown after <see cref="CertificateSelectionWindow"/>
/// returns a chosen certificate: names the company, the certificate, the
/// binding consequence, gives the qualified-eligibility warning, and asks the
/// operator to confirm or cancel. Confirming returns true.
/// </summary>
public partial class CertificateBindingConfirmationWindow : Window
{
    /// <summary>
    /// Settled once only: whichever of a button click or the window closing comes first decides the
    /// result, and later TrySetResult calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();

    public CertificateBindingConfirmationWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the confirmation modally over <paramref name="owner"/> (or
    /// free-floating when null) and resolves with true when the operator
    /// confirms, false when they cancel or close.
    /// </summary>
    public static Task<bool> ShowAsync(
        string companyName,
        TokenCertificate certificate,
        Locale locale,
        Window? owner)
    {
        var window = new CertificateBindingConfirmationWindow();
        window.Populate(companyName, certificate, locale);

        if (owner is not null)
        {
            // The ShowDialog task is deliberately discarded; callers await _tcs instead, so the
            // result is the same whether or not there is an owner.
            _ = window.ShowDialog(owner);
        }
        else
        {
            window.Show();
            window.Activate();
        }

        // Completes only through Resolve or OnClosed, so an open window keeps the caller waiting.
        return window._tcs.Task;
    }

    private void Populate(string companyName, TokenCertificate certificate, Locale locale)
    {
        var title = BridgeStrings.Get("cert_confirm.title", locale);
        Title = title + " — Alrefen Bridge";
        TitleText.Text = title;

        // "Bind {company}?"
        HeadingText.Text = BridgeStrings.Get("cert_confirm.heading_prefix", locale) + " " + companyName + "?";

        // Certificates without a usable simple name fall back to the full subject, so this line is
        // never blank.
        var commonName = certificate.Certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        CertificateText.Text = string.IsNullOrEmpty(commonName)
            ? certificate.Certificate.Subject
            : commonName;

        var expiresLabel = BridgeStrings.Get("cert_picker.expires_label", locale);
        ExpiryText.Text = $"{expiresLabel}: {certificate.NotAfter:yyyy-MM-dd}";

        ConsequenceText.Text = BridgeStrings.Get("cert_confirm.warning", locale);

        // A non-qualified certificate only gets a visible warning; Bind stays enabled.
        if (!certificate.IsQualified)
        {
            WarningText.IsVisible = true;
            WarningText.Text = BridgeStrings.Get("cert_picker.not_eligible_qualified", locale);
        }
        else
        {
            WarningText.IsVisible = false;
        }

        CancelButton.Content = BridgeStrings.Get("button.cancel", locale);
        BindButton.Content = BridgeStrings.Get("button.bind", locale);

        // Populate runs once per new window in ShowAsync, so each button has exactly one handler.
        BindButton.Click += (_, _) => Resolve(confirmed: true);
        CancelButton.Click += (_, _) => Resolve(confirmed: false);
    }

    private void Resolve(bool confirmed)
    {
        // The result is set before Close because Close raises OnClosed, which would otherwise
        // settle the task as false.
        _tcs.TrySetResult(confirmed);
        Close();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Closing without a button press counts as a cancellation.
        _tcs.TrySetResult(false);
        base.OnClosed(e);
    }
}
