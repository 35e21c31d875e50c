using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Alrefen.Bridge.App.Dialogs;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Policy;
using Alrefen.Bridge.Core.Signing.Pkcs11;
using Alrefen.Bridge.Core.Signing.Tokens;

namespace Alrefen.Bridge.App;

/// <summary>
/// Main tray window. Shows either the "not paired" state (when no config exists) or the
/// full status (when paired) — the paired company list with their certificate bindings.
/// </summary>
public partial class MainWindow : Window
{
    private Locale _locale = Locale.En;
    /// <summary>
    /// These fields are set only by Configure. Render and every handler assume it has run first.
    /// </summary>
    private BridgeConfigStore _configStore = null!;
    private CompanyCertificateBindings _bindings = null!;
    private Func<IReadOnlyList<TokenCertificate>> _discoverCertificates = null!;
    private Func<Task> _refreshSigningAgent = null!;

    // The status value line, set when the window is rendered paired. Held so the tray
    // app can refresh it in place when the status changes, without rebuilding the whole window.
    private TextBlock? _statusValueText;

    // The auto-sign controls, kept so the toggles and the recent-activity list can
    // refresh in place. Null when the window is rendered not-paired.
    private StackPanel? _autoSignPanel;

    public MainWindow()
    {
        InitializeComponent();
    }

    public void Configure(
        Locale locale,
        BridgeConfigStore configStore,
        CompanyCertificateBindings bindings,
        Func<IReadOnlyList<TokenCertificate>> discoverCertificates,
        Func<Task> refreshSigningAgent)
    {
        _locale = locale;
        _configStore = configStore;
        _bindings = bindings;
        _discoverCertificates = discoverCertificates;
        _refreshSigningAgent = refreshSigningAgent;

        // Closing the window hides it instead of shutting down — the tray is the resident part.
        Closing += OnClosing;
        Render();
    }

    // Exit and application or OS shutdown actually close the window; the title-bar X just hides it to the tray.
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Every other close reason is cancelled and the window hidden, keeping this instance alive
        // for the tray to show again.
        if (!App.IsExiting && e.CloseReason is not (WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown))
        {
            e.Cancel = true;
            Hide();
        }
    }

    public void Render()
    {
        // The config is re-read on every render, so saves made anywhere show up here.
        var config = _configStore.Load();
        // Clearing drops every control built before. The held status line and auto-sign panel are
        // replaced on the paired path or nulled on the not-paired path.
        ContentPanel.Children.Clear();

        if (!config.IsPaired)
        {
            RenderNotPaired();
            return;
        }

        RenderPaired(config);
    }

    /// <summary>Update the status line in place from the tray (on a status change) without a full rebuild.</summary>
    public void UpdateStatusText(string statusText)
    {
        // Null when rendered not-paired, so the update is a no-op. The next paired render reads
        // App.DisplayStatusText afresh.
        if (_statusValueText is not null)
            _statusValueText.Text = statusText;
    }

    private void RenderNotPaired()
    {
        _statusValueText = null;
        _autoSignPanel = null;
        ContentPanel.Children.Add(new TextBlock
        {
            Text = BridgeStrings.Get("main.not_paired.heading", _locale),
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        });
        ContentPanel.Children.Add(new TextBlock
        {
            Text = BridgeStrings.Get("main.not_paired.body", _locale),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        });
        var pairButton = new Button { Content = BridgeStrings.Get("button.pair_with_alrefen", _locale), HorizontalAlignment = HorizontalAlignment.Left };
        pairButton.Click += async (_, _) =>
        {
            // The base URL is read from the store at click time, not from a value captured at
            // render.
            var didPair = await PairingFlow.RunAsync(_configStore.Load().ApiBaseUrl, _locale, this);
            if (!didPair) return;
            // The signing agent is refreshed before the rebuild, and nothing happens if pairing
            // did not complete.
            await _refreshSigningAgent();
            Render();
        };
        ContentPanel.Children.Add(pairButton);
    }

    private void RenderPaired(BridgeConfig config)
    {
        ContentPanel.Children.Add(LabelledRow(BridgeStrings.Get("dialog.pairing.tenant", _locale), config.TenantName ?? "—"));
        // The current signing status, up top where it's visible without scrolling. The tray app
        // refreshes this line in place when the status changes (UpdateStatusText).
        ContentPanel.Children.Add(BuildStatusRow());

        // The auto-sign master toggle — whether the bridge signs fiscal documents on its own.
        _autoSignPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 16, 0, 0) };
        FillAutoSignPanel(_autoSignPanel, config);
        ContentPanel.Children.Add(_autoSignPanel);

        ContentPanel.Children.Add(new TextBlock
        {
            Text = BridgeStrings.Get("dialog.pairing.companies", _locale),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 16, 0, 4),
        });
        var refreshButton = new Button
        {
            Content = BridgeStrings.Get("main.refresh_tokens", _locale),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Hidden until the button is clicked — then shows the number of certificates found
        // below the button.
        var discoveredCountText = new TextBlock { Opacity = 0.7, FontSize = 11, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        refreshButton.Click += (_, _) =>
        {
            // Discovery runs synchronously on the UI thread. Only the count is shown; bindings are
            // untouched.
            var found = _discoverCertificates();
            discoveredCountText.Text = $"{BridgeStrings.Get("main.certificates_found_label", _locale)}: {found.Count}";
            discoveredCountText.IsVisible = true;
        };
        ContentPanel.Children.Add(refreshButton);
        ContentPanel.Children.Add(discoveredCountText);
        ContentPanel.Children.Add(new TextBlock
        {
            Text = BridgeStrings.Get("main.refresh_tokens_hint", _locale),
            Opacity = 0.6,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 12),
        });

        // A custom PKCS#11 token library, for tokens the bridge didn't auto-detect. Not offered
        // on Windows.
        if (!OperatingSystem.IsWindows())
            AddTokenLibrarySection();

        foreach (var company in config.Companies)
            ContentPanel.Children.Add(BuildCompanyRow(company));
    }

    /// <summary>
    /// The "custom PKCS#11 token library" control. The picked file is checked first and
    /// rejected unless it looks like a usable PKCS#11 module.
    /// </summary>
    private void AddTokenLibrarySection()
    {
        var addButton = new Button { Content = BridgeStrings.Get("button.add_token_library", _locale), HorizontalAlignment = HorizontalAlignment.Left };
        // The UI context is kept because the continuation opens dialogs and re-renders.
        addButton.Click += async (_, _) => await PickTokenLibraryAsync().ConfigureAwait(true);
        ContentPanel.Children.Add(addButton);
        ContentPanel.Children.Add(new TextBlock
        {
            Text = BridgeStrings.Get("token_library.hint", _locale),
            Opacity = 0.6,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 12),
        });
    }

    private async Task PickTokenLibraryAsync()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = BridgeStrings.Get("token_library.picker_title", _locale),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("PKCS#11")
                {
                    // The patterns only filter the picker. Pkcs11ModuleCompatibility.Check decides
                    // acceptance.
                    Patterns = new[] { "*.dylib", "*.so" }
                }
            }
        }).ConfigureAwait(true);

        // TryGetLocalPath can yield null for a file without a local path; then nothing is saved or
        // shown.
        var path = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(path)) return;

        var check = Pkcs11ModuleCompatibility.Check(path);
        switch (check)
        {
            case Pkcs11ModuleCheck.Compatible:
                break;
            case Pkcs11ModuleCheck.NotALibrary:
                await MessageWindow.ShowAsync(BridgeStrings.Get("token_library.rejected_title", _locale),
                    BridgeStrings.Get("token_library.not_a_library", _locale), _locale, this).ConfigureAwait(true);
                return;
            case Pkcs11ModuleCheck.WrongArchitecture:
                await MessageWindow.ShowAsync(BridgeStrings.Get("token_library.rejected_title", _locale),
                    BridgeStrings.Get("token_library.wrong_architecture", _locale), _locale, this).ConfigureAwait(true);
                return;
            default:
                await MessageWindow.ShowAsync(BridgeStrings.Get("token_library.rejected_title", _locale),
                    Pkcs11ModuleCompatibility.Describe(check, path), _locale, this).ConfigureAwait(true);
                return;
        }

        // Loaded after the picker and the check were awaited, so the save builds on the latest
        // stored config.
        var current = _configStore.Load();
        // An exact (ordinal) duplicate is not stored again, but the confirmation and agent refresh
        // still run.
        if (!current.Pkcs11Modules.Contains(path, StringComparer.Ordinal))
        {
            _configStore.Save(current with { Pkcs11Modules = current.Pkcs11Modules.Concat(new[] { path }).ToArray() });
        }

        await MessageWindow.ShowAsync(BridgeStrings.Get("token_library.added_title", _locale),
            string.Concat(BridgeStrings.Get("token_library.added", _locale), "\n", path), _locale, this).ConfigureAwait(true);
        await _refreshSigningAgent().ConfigureAwait(true);
        Render();
    }

    /// <summary>
    /// Re-render just the auto-sign section (toggles, notes and recent activity) in place,
    /// without a full Render().
    /// </summary>
    public void RefreshAutoSignSection()
    {
        // Does nothing while the window is rendered not-paired.
        if (_autoSignPanel is null) return;
        FillAutoSignPanel(_autoSignPanel, _configStore.Load());
    }

    /// <summary>
    /// The auto-sign section, for invoices and for decisions: a heading, a red badge when on,
    /// the toggle and a line describing the server's setting. A toggle is disabled while it is
    /// off and the server doesn't allow it. Below them, the recent auto-sign activity when either
    /// kind is on or allowed.
    /// </summary>
    private void FillAutoSignPanel(StackPanel panel, BridgeConfig config)
    {
        panel.Children.Clear();
        var localOn = config.AutoSignLocallyOn;
        // This is a three-state value: true allows, false refuses, null means not yet known or the
        // check failed.
        var serverAllows = App.ServerAllowsAutoSign;

        panel.Children.Add(new TextBlock
        {
            Text = BridgeStrings.Get("autosign.heading", _locale),
            FontWeight = FontWeight.Bold,
        });

        // Red badge while auto-sign is on, and a further note when the PIN is held in memory.
        if (localOn && serverAllows != false)
        {
            panel.Children.Add(new TextBlock
            {
                Text = BridgeStrings.Get("autosign.on_badge", _locale),
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.OrangeRed
            });
        }
        if (localOn && serverAllows != false && App.PinHeld)
        {
            panel.Children.Add(new TextBlock
            {
                Text = BridgeStrings.Get("autosign.pin_held", _locale),
                FontWeight = FontWeight.SemiBold
            });
        }

        var toggle = new CheckBox
        {
            Content = BridgeStrings.Get("autosign.toggle", _locale),
            IsChecked = localOn,
            IsEnabled = localOn || serverAllows == true,
        };
        toggle.Click += async (_, _) => await OnAutoSignToggledAsync(toggle.IsChecked == true).ConfigureAwait(true);
        panel.Children.Add(toggle);

        // null is split by App.ServerCheckFailed: a failed check reads as unreachable, otherwise
        // as still checking.
        var hintKey = serverAllows == true
            ? "autosign.server_allowed"
            : serverAllows == false
                ? "autosign.server_off"
                : App.ServerCheckFailed
                    ? "autosign.server_unreachable"
                    : "autosign.server_checking";
        panel.Children.Add(new TextBlock
        {
            Text = BridgeStrings.Get(hintKey, _locale),
            Opacity = 0.75,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });

        // Decisions auto-sign — same shape, with its own warning dialog.
        var localDecisionsOn = config.AutoSignDecisionsLocallyOn;
        var serverAllowsDecisions = App.ServerAllowsDecisionsAutoSign;

        panel.Children.Add(new TextBlock
        {
            Text = BridgeStrings.Get("autodecisions.heading", _locale),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 12, 0, 0),
        });
        if (localDecisionsOn && serverAllowsDecisions != false)
        {
            panel.Children.Add(new TextBlock
            {
                Text = BridgeStrings.Get("autodecisions.on_badge", _locale),
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.OrangeRed
            });
        }
        var decisionsToggle = new CheckBox
        {
            Content = BridgeStrings.Get("autodecisions.toggle", _locale),
            IsChecked = localDecisionsOn,
            IsEnabled = localDecisionsOn || serverAllowsDecisions == true,
        };
        decisionsToggle.Click += async (_, _) => await OnAutoDecisionsToggledAsync(decisionsToggle.IsChecked == true).ConfigureAwait(true);
        panel.Children.Add(decisionsToggle);

        var decisionsHintKey = serverAllowsDecisions == true
            ? "autodecisions.server_allowed"
            : serverAllowsDecisions == false
                ? "autodecisions.server_off"
                : App.ServerCheckFailed
                    ? "autodecisions.server_unreachable"
                    : "autodecisions.server_checking";
        panel.Children.Add(new TextBlock
        {
            Text = BridgeStrings.Get(decisionsHintKey, _locale),
            Opacity = 0.75,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });

        // The activity list appears when either kind is on locally or explicitly allowed by the
        // server.
        if (localOn || serverAllows == true || localDecisionsOn || serverAllowsDecisions == true)
        {
            panel.Children.Add(new TextBlock
            {
                Text = BridgeStrings.Get("autosign.recent.heading", _locale),
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 8, 0, 0),
            });
            // At most the 10 most recent entries are shown.
            var recent = App.AutoSignLog.ReadRecent(10);
            if (recent.Count == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = BridgeStrings.Get("autosign.recent.none", _locale),
                    Opacity = 0.7,
                    FontSize = 12,
                });
            }
            else
            {
                foreach (var row in recent)
                {
                    // Each empty part is left out together with its two-space separator.
                    var documentPart = string.IsNullOrEmpty(row.DocumentNumber) ? "" : "  " + row.DocumentNumber;
                    var decisionPart = (string.IsNullOrEmpty(row.Euid) ? "" : "  " + row.Euid)
                                       + (string.IsNullOrEmpty(row.Decision) ? "" : "  " + row.Decision)
                                       + (string.IsNullOrEmpty(row.Totals) ? "" : "  " + row.Totals);
                    panel.Children.Add(new TextBlock
                    {
                        Text = $"{row.At.ToLocalTime():yyyy-MM-dd HH:mm:ss}  {row.Purpose}{documentPart}{decisionPart}  ({row.RequestId.ToString()[..8]})",
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                    });
                }
            }
            panel.Children.Add(new TextBlock
            {
                Text = BridgeStrings.Get("autosign.recent.note", _locale),
                Opacity = 0.6,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    private async Task OnAutoSignToggledAsync(bool wantOn)
    {
        var current = _configStore.Load();
        if (!wantOn)
        {
            // Switching off clears both flags at once and needs no server check.
            _configStore.Save(current with
            {
                ServerMode = false,
                UnattendedWrite = false,
            });
        }
        else
        {
            // Ask the server first; only when it allows auto-sign is the warning dialog shown,
            // and only the operator's confirmation there turns it on.
            var serverAllows = await App.RefreshServerAutoSignFlagAsync().ConfigureAwait(true) == true;
            if (serverAllows)
            {
                serverAllows = await AutoSignWarningWindow
                    .ShowAsync(this, _locale, AutoSignWarningKind.Invoices)
                    .ConfigureAwait(true);
            }

            if (serverAllows)
            {
                // The config is re-loaded because dialogs were awaited since `current` was read.
                _configStore.Save(_configStore.Load() with
                {
                    ServerMode = true,
                    UnattendedWrite = true,
                    AutoSignAcknowledgedAt = DateTimeOffset.UtcNow,
                });
            }
            // else: the server refused, or the operator cancelled at the warning dialog —
            // the config stays unchanged.
        }

        // RefreshAutoSignSection rebuilds the checkbox from the saved config. A refused or
        // cancelled request therefore un-ticks the box the click had already ticked.
        App.PublishStatus();
        RefreshAutoSignSection();
    }

    private async Task OnAutoDecisionsToggledAsync(bool wantOn)
    {
        var current = _configStore.Load();
        if (!wantOn)
        {
            _configStore.Save(current with { UnattendedDecisions = false });
        }
        else
        {
            // Ask the server first; only when it allows decisions auto-sign is the warning
            // dialog shown, and only the operator's confirmation there turns it on.
            var serverAllows = (await App.RefreshServerPolicyAsync().ConfigureAwait(true)).Decisions == true;
            if (serverAllows)
            {
                serverAllows = await AutoSignWarningWindow
                    .ShowAsync(this, _locale, AutoSignWarningKind.Decisions)
                    .ConfigureAwait(true);
            }

            if (serverAllows)
            {
                _configStore.Save(_configStore.Load() with
                {
                    UnattendedDecisions = true,
                    AutoSignDecisionsAcknowledgedAt = DateTimeOffset.UtcNow,
                });
            }
        }

        App.PublishStatus();
        RefreshAutoSignSection();
    }

    private Control BuildCompanyRow(PairedCompany company)
    {
        // A null SHA-256 means no certificate is bound. The line then reads "not bound" in
        // orange-red, and registration is described as unbound.
        var boundSha = _bindings.GetBoundCertificateSha256(company.Id);
        var section = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 14) };
        section.Children.Add(new TextBlock { Text = $"{company.Name} ({company.TaxNumber})", FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        var certificateLabel = BridgeStrings.Get("main.certificate_label", _locale);
        var certificateValue = boundSha is null ? BridgeStrings.Get("main.certificate_not_bound", _locale) : ShortThumbprint(boundSha);
        section.Children.Add(new TextBlock
        {
            Text = certificateLabel + ": " + certificateValue,
            Opacity = 0.85,
            Foreground = boundSha is null ? Brushes.OrangeRed : Brushes.SeaGreen,
        });

        var registrationLine = App.DescribeRegistration(company.Id, boundSha is not null, _bindings.IsRegistered(company.Id), _locale);
        if (registrationLine is { } line)
        {
            section.Children.Add(new TextBlock
            {
                Text = line.Text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = line.Ok ? Brushes.SeaGreen : Brushes.OrangeRed,
            });
            // The retry button is left out while a registration is already running for this
            // company.
            if (!line.Ok && !App.IsRegistering(company.Id))
            {
                var retryButton = new Button { Content = BridgeStrings.Get("button.retry_registration", _locale), HorizontalAlignment = HorizontalAlignment.Left };
                retryButton.Click += async (_, _) => await App.RegisterCertificateAsync(company.Id).ConfigureAwait(true);
                section.Children.Add(retryButton);
            }
        }

        var chooseButton = new Button { Content = BridgeStrings.Get("main.choose_certificate", _locale), HorizontalAlignment = HorizontalAlignment.Left };
        chooseButton.Click += async (_, _) =>
        {
            var didBind = await CertificateBindingFlow.RunAsync(this, company, _discoverCertificates, _bindings, _locale);
            if (!didBind) return;
            // Render runs before registration is awaited, so the new binding shows at once.
            Render();
            await App.RegisterCertificateAsync(company.Id).ConfigureAwait(true);
        };
        section.Children.Add(chooseButton);

        return section;
    }

    private static Control LabelledRow(string label, string value)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 4) };
        row.Children.Add(new TextBlock { Text = label + ':', FontWeight = FontWeight.SemiBold, Width = 90 });
        row.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });
        return row;
    }

    private Control BuildStatusRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 4) };
        row.Children.Add(new TextBlock { Text = BridgeStrings.Get("main.status_label", _locale) + ':', FontWeight = FontWeight.SemiBold, Width = 90 });
        _statusValueText = new TextBlock { Text = App.DisplayStatusText, TextWrapping = TextWrapping.Wrap };
        row.Children.Add(_statusValueText);
        return row;
    }

    /// <summary>"1234abcd…wxyz7890" — show enough of a thumbprint that the operator can tell two apart.</summary>
    private static string ShortThumbprint(string sha256)
    {
        // Thumbprints of 16 characters or fewer are shown whole. A 64-character SHA-256 hex string
        // becomes 8 + "…" + 8 = 17 characters.
        if (sha256.Length <= 16) return sha256;
        return sha256[..8] + "…" + sha256[^8..];
    }
}
