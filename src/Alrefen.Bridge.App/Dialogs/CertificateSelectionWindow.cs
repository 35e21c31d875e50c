/*
 * Shows a window listing certificates from a token and hands the user's choice back through a
 * task. ShowAsync creates the window, Populate localizes the labels and wires the buttons, and
 * SetCandidates rebuilds the list with one BuildRow entry per certificate. The returned task
 * completes when Select, Cancel or closing the window calls TrySetResult. A list row's index is
 * mapped back to a certificate through _candidates, so the list items and that field are always
 * replaced together.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Signing.Tokens;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Alrefen.Bridge.App.Dialogs
{
    /// <summary>
    /// Certificate selection window listing the certificates found on a token.
    /// </summary>
    public partial class CertificateSelectionWindow : Window
    {
        /// <summary>
        /// Whichever TrySetResult call runs first decides the result. Later calls, such as the one
        /// in OnClosed after a selection, do not change it.
        /// </summary>
        private readonly TaskCompletionSource<TokenCertificate?> _tcs = new();
        private IReadOnlyList<TokenCertificate> _candidates = Array.Empty<TokenCertificate>();
        /// <summary>
        /// Returns an empty list until Populate replaces it with the caller's callback.
        /// </summary>
        private Func<IReadOnlyList<TokenCertificate>> _refresh = () => Array.Empty<TokenCertificate>();
        private Locale _locale;

        public CertificateSelectionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns _tcs.Task right away, without waiting for the dialog. With an owner the window
        /// opens modally. Without one it is shown and activated so it comes to the front.
        /// </summary>
        public static Task<TokenCertificate?> ShowAsync(
            string companyName,
            IReadOnlyList<TokenCertificate> candidates,
            Func<IReadOnlyList<TokenCertificate>> refresh,
            Locale locale,
            Window? owner)
        {
            var window = new CertificateSelectionWindow();
            window.Populate(companyName, candidates, refresh, locale);
            if (owner != null)
                window.ShowDialog(owner);
            else
            {
                window.Show();
                window.Activate();
            }
            return window._tcs.Task;
        }

        private void Populate(
            string companyName,
            IReadOnlyList<TokenCertificate> candidates,
            Func<IReadOnlyList<TokenCertificate>> refresh,
            Locale locale)
        {
            _refresh = refresh;
            _locale = locale;

            var title = BridgeStrings.Get("cert_picker.title", locale);
            Title = $"{title} — Alrefen Bridge";
            TitleText.Text = title;
            HeadingText.Text = $"{BridgeStrings.Get("cert_picker.heading_prefix", locale)} {companyName}:";
            EmptyText.Text = BridgeStrings.Get("cert_picker.no_candidates", locale);
            RefreshButton.Content = BridgeStrings.Get("button.refresh", locale);
            CancelButton.Content = BridgeStrings.Get("button.cancel", locale);
            SelectButton.Content = BridgeStrings.Get("button.select", locale);

            // Refresh calls the callback again and rebuilds the whole list, so any previous
            // selection is lost.
            RefreshButton.Click += (_, _) => SetCandidates(_refresh());
            CancelButton.Click += (_, _) => Resolve(null);
            SelectButton.Click += (_, _) => Resolve(SelectedCertificate());
            // Select is enabled only while a row is highlighted, because SelectedIndex is -1 when
            // nothing is selected.
            CandidateList.SelectionChanged += (_, _) => SelectButton.IsEnabled = CandidateList.SelectedIndex >= 0;

            SetCandidates(candidates);
        }

        private void SetCandidates(IReadOnlyList<TokenCertificate> candidates)
        {
            _candidates = candidates;
            CandidateList.Items.Clear();
            EmptyText.IsVisible = candidates.Count == 0;

            foreach (var candidate in candidates)
                CandidateList.Items.Add(new ListBoxItem { Content = BuildRow(candidate) });

            // After each rebuild, Select stays disabled until the user picks a row again.
            SelectButton.IsEnabled = false;
        }

        private Control BuildRow(TokenCertificate candidate)
        {
            var commonName = candidate.Certificate.GetNameInfo(
                System.Security.Cryptography.X509Certificates.X509NameType.SimpleName,
                forIssuer: false);
            // Uses the simple name when there is one. If it is empty, the full subject
            // distinguished name is shown instead, so no row is left blank.
            var displayName = string.IsNullOrEmpty(commonName) ? candidate.Certificate.Subject : commonName;

            var row = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(4) };
            row.Children.Add(new TextBlock
            {
                Text = displayName,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });

            var expires = BridgeStrings.Get("cert_picker.expires_label", _locale);
            row.Children.Add(new TextBlock
            {
                Text = $"{expires}: {candidate.NotAfter:yyyy-MM-dd}",
                Opacity = 0.7
            });

            var keyProtectionLabel = BridgeStrings.Get("cert_picker.key_protection_label", _locale);
            row.Children.Add(new TextBlock
            {
                Text = $"{keyProtectionLabel}: {KeyProtectionLabel(candidate.KeyProtection)}",
                Opacity = 0.7
            });

            // Qualified certificates get a green eligible note, the rest an orange-red warning.
            // Both kinds can still be selected.
            var eligibility = candidate.IsQualified
                ? BridgeStrings.Get("cert_picker.eligible", _locale)
                : BridgeStrings.Get("cert_picker.not_eligible_qualified", _locale);
            row.Children.Add(new TextBlock
            {
                Text = eligibility,
                Foreground = candidate.IsQualified ? Brushes.SeaGreen : Brushes.OrangeRed,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });

            return row;
        }

        /// <summary>
        /// Any enum value without its own case falls back to the unknown label.
        /// </summary>
        private string KeyProtectionLabel(KeyProtection protection) => protection switch
        {
            KeyProtection.HardwareToken => BridgeStrings.Get("key_protection.hardware_token", _locale),
            KeyProtection.PlatformTpm => BridgeStrings.Get("key_protection.platform_tpm", _locale),
            KeyProtection.Software => BridgeStrings.Get("key_protection.software", _locale),
            _ => BridgeStrings.Get("key_protection.unknown", _locale)
        };

        private TokenCertificate? SelectedCertificate()
        {
            var index = CandidateList.SelectedIndex;
            // An index outside _candidates gives null, which Resolve treats the same as Cancel.
            if (index < 0 || index >= _candidates.Count) return null;
            return _candidates[index];
        }

        private void Resolve(TokenCertificate? certificate)
        {
            // Close then runs OnClosed, whose TrySetResult(null) has no effect because the task is
            // already complete.
            _tcs.TrySetResult(certificate);
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Covers closing the window without pressing a button, which ends the task with null.
            _tcs.TrySetResult(null);
            base.OnClosed(e);
        }
    }
}
