using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Signing.Tokens;

namespace Alrefen.Bridge.App.Dialogs;

/// <summary>
/// The per-company certificate-binding flow as one testable unit: discover
/// certificates -> picker -> confirmation -> persist via
/// <see cref="CompanyCertificateBindings"/>. The menu handler just invokes
/// this; discovery and persistence are injected so the flow is exercisable
/// without a live token or a settings file.
/// </summary>
internal static class CertificateBindingFlow
{
    /// <summary>
    /// Runs discovery, picker, and confirmation for <paramref name="company"/>.
    /// Returns true when a binding was saved; false when the operator
    /// cancelled at any step (the existing binding is left untouched).
    /// </summary>
    public static async Task<bool> RunAsync(
        Window? owner,
        PairedCompany company,
        System.Func<IReadOnlyList<TokenCertificate>> discoverCertificates,
        CompanyCertificateBindings bindings,
        Locale locale)
    {
        // The picker gets both this first result and the discovery delegate, so it can run
        // discovery again itself.
        IReadOnlyList<TokenCertificate> first = discoverCertificates();
        TokenCertificate? chosen = await CertificateSelectionWindow.ShowAsync(
            company.Name,
            first,
            discoverCertificates,
            locale,
            owner).ConfigureAwait(true);

        if (chosen is null)
        {
            return false;
        }

        // ConfigureAwait(true) keeps each continuation on the UI thread, where the next window
        // must be created.
        if (!await CertificateBindingConfirmationWindow.ShowAsync(
                company.Name, chosen, locale, owner).ConfigureAwait(true))
        {
            return false;
        }

        // Persisted only after both the picker and the confirmation succeed. The key is the
        // company Id and the value is the certificate's SHA-256 thumbprint, not its name.
        bindings.SetBinding(company.Id, chosen.Sha256Thumbprint);
        return true;
    }
}
