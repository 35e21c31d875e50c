using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Alrefen.Bridge.App.Dialogs;
using Alrefen.Bridge.Core.Autostart;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Connection;
using Alrefen.Bridge.Core.Fiscal;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Logging;
using Alrefen.Bridge.Core.Policy;
using Alrefen.Bridge.Core.Registration;
using Alrefen.Bridge.Core.Secrets;
using Alrefen.Bridge.Core.Signing;
using Alrefen.Bridge.Core.Signing.Engine;
using Alrefen.Bridge.Core.Signing.Pkcs11;
using Alrefen.Bridge.Core.Signing.Tokens;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Alrefen.Bridge.App;

/// <summary>
/// Tray application that holds the signing agent, server connection, policy client and registration
/// state as statics. Refreshes replace them as a group under RefreshGate.
/// </summary>
public class App : Application
{
    // Singletons — тримаються весь час роботи tray-застосунку, щоб сертифікат був готовий до WS-запиту.
    private static SigningEngine? _signingEngine;
    private static ConnectionManager? _connectionManager;
    private static MainWindow? _mainWindow;
    private static NativeMenuItem? _statusItem;
    private static ILogger? _logger;
    private static CertificateRegistrationService? _registration;
    private static CancellationTokenSource? _registrationCts;
    // Оновлення агента йдуть по черзі: друге чекає, поки перше прибере старі екземпляри й запустить нові.
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);
    // Transport до сервера для прапорців агента. Створюється до SigningEngine і лишається доступним,
    // навіть якщо сам engine не стартував.
    private static AgentPolicyClient? _policyClient;
    /// <summary>Чи дозволяє сервер автопідпис. <c>null</c>, поки відповідь не прийшла.</summary>
    internal static bool? ServerAllowsAutoSign { get; private set; }

    /// <summary>Чи дозволяє сервер автоматичні рішення. <c>null</c>, поки відповідь не прийшла.</summary>
    internal static bool? ServerAllowsDecisionsAutoSign { get; private set; }

    /// <summary>Остання перевірка прапорця автопідпису на сервері не дала відповіді.</summary>
    internal static bool ServerCheckFailed { get; private set; }

    /// <summary>
    /// Set from outside this file; nothing shown here reads it.
    /// </summary>
    internal static bool IsExiting { get; set; }

    /// <summary>DispatcherTimer, що раз на хвилину перезапитує прапорці на сервері. Запускається один раз
    /// і щоразу читає поточний _policyClient, тож після RefreshSigningAgentAsync підхоплює новий клієнт
    /// без перезапуску таймера.</summary>
    private static DispatcherTimer? _autoSignMonitor;

    /// <summary>Facade фіскального боку агента: читання з ПРРО та віддача на сервер. <c>null</c>, поки
    /// агент не спарений або фіскальний цикл не створено.</summary>
    private static FiscalRunLoop? _fiscalLoop;
    private static CancellationTokenSource? _fiscalCts;

    // Локальний журнал автопідпису — один на процес.
    internal static IAutoSignLog AutoSignLog { get; } = new FileAutoSignLog();

    /// <summary>
    /// Stays NotStarted until the first StartSigningAgent returns, then connection state changes
    /// overwrite it.
    /// </summary>
    internal static BridgeStartupState CurrentState { get; private set; } = BridgeStartupState.NotStarted;

    // Результати останньої спроби реєстрації сертифіката — по одному запису на компанію, тільки в пам'яті.
    private static readonly Dictionary<Guid, CertificateRegistrationResult> RegistrationResults = new();

    // Компанії, чий сертифікат якраз зараз реєструється, щоб інтерфейс міг показати «реєструється…».
    private static readonly HashSet<Guid> Registering = new();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Це tray-застосунок: закриття вікна не повинно завершувати процес, тому вихід лише явний.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The tray menu gets the same refresh and lock entry points as the window, so a
            // refresh from the tray also goes through RefreshGate.
            _statusItem = TrayIconService.Install(desktop, ShowMainWindow, RefreshSigningAgentAsync, LockAsync);

            EnsureAutostartRegistered();

            // Агент стартує синхронно на UI-потоці ще до показу головного вікна.
            RefreshSigningAgentAsync().GetAwaiter().GetResult();
            // On first start there is no previous connection manager to dispose, so the blocking
            // refresh above completes without yielding the UI thread it holds. The window opens
            // after CurrentState is set.
            ShowMainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    internal static void ShowMainWindow()
    {
        // The window is built once and reused. Later calls only re-render it with the current
        // bindings and status.
        if (_mainWindow is null)
        {
            var locale = LocaleExtensions.DetectCurrent();
            _mainWindow = new MainWindow();
            _mainWindow.Configure(
                locale,
                new BridgeConfigStore(),
                new CompanyCertificateBindings(),
                () => DiscoverCertificatesForPicker(_logger),
                RefreshSigningAgentAsync);
        }
        else
        {
            _mainWindow.Render();
        }

        _mainWindow.Show();
        // Restores a minimised window before activating it, so reopening from the tray always
        // brings it to front.
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();

        // Прапорці автопідпису приходять з сервера — перечитуємо їх при кожному відкритті вікна.
        _ = RefreshAutoSignSectionAfterCheckAsync();
    }

    /// <summary>Перечитує серверні прапорці й після цього оновлює блок автопідпису в головному вікні.</summary>
    private static async Task RefreshAutoSignSectionAfterCheckAsync()
    {
        await RefreshServerAutoSignFlagAsync();
        _mainWindow?.RefreshAutoSignSection();
    }

    /// <summary>
    /// Піднімає новий <see cref="SigningEngine"/> і нове підключення до сервера (після зміни налаштувань
    /// або з меню tray): старі екземпляри прибираються перед стартом нових.
    /// </summary>
    internal static async Task RefreshSigningAgentAsync()
    {
        // ConfigureAwait(true) keeps every step on the UI thread, which owns the statics and the
        // window.
        await RefreshGate.WaitAsync().ConfigureAwait(true);
        try
        {
            // Попередній connection manager треба спочатку зупинити — інакше два підключення до сервера
            // працювали б одночасно.
            if (_connectionManager is not null)
            {
                var previous = _connectionManager;
                // The field is cleared before disposal so that states the old manager posts while
                // shutting down fail the source check in OnConnectionStateChanged.
                _connectionManager = null;
                try
                {
                    await previous.DisposeAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    _logger?.Warning(ex, "Alrefen Bridge: error disposing the previous connection manager");
                }
            }

            // Background work of the old agent is cancelled and the engine disposed only after the
            // connection that feeds it requests has stopped.
            _registrationCts?.Cancel();
            _registrationCts = null;
            _registration = null;
            _fiscalCts?.Cancel();
            _fiscalCts = null;
            _fiscalLoop = null;
            _signingEngine?.Dispose();
            _signingEngine = null;
            // Dropping the policy client makes late observer callbacks from it fail the source
            // check. The flags go back to null, meaning "no answer yet".
            _policyClient = null;
            ServerAllowsAutoSign = null;
            ServerAllowsDecisionsAutoSign = null;

            // StartSigningAgent catches its own failures and always returns a state, so the gate
            // is always released.
            CurrentState = StartSigningAgent();
            PublishStatus();

            // Прапорці сервера й реєстрацію сертифікатів запускаємо у фоні: старт агента від них не залежить.
            _ = RefreshAutoSignSectionAfterCheckAsync();
            _ = RegisterPendingCertificatesAsync();
        }
        finally
        {
            RefreshGate.Release();
        }
    }

    /// <summary>Рядок статусу з бейджами автопідпису, автоматичних рішень і утримуваного PIN.</summary>
    internal static string DisplayStatusText
    {
        get
        {
            var state = CurrentState.StatusText;
            try
            {
                // Config is reread on every status read, so a toggle saved by the window shows
                // without a refresh. Example: local auto-sign on and server flag null gives the
                // badge; server flag false hides it.
                var config = new BridgeConfigStore().Load();
                // Локальний вмикач діє, поки сервер явно не відповів «ні».
                var autoSignOn = config.AutoSignLocallyOn && ServerAllowsAutoSign != false;
                var decisionsOn = config.AutoSignDecisionsLocallyOn && ServerAllowsDecisionsAutoSign != false;
                if (autoSignOn || decisionsOn)
                {
                    var locale = LocaleExtensions.DetectCurrent();
                    var text = state;
                    if (autoSignOn)
                    {
                        text += " | " + BridgeStrings.Get("autosign.on_badge", locale);
                    }

                    if (decisionsOn)
                    {
                        text += " | " + BridgeStrings.Get("autodecisions.on_badge", locale);
                    }

                    // The PIN badge only appears alongside an auto-sign badge; with both modes off
                    // the bare state is shown even if a PIN is held.
                    if (PinHeld)
                    {
                        text += " | " + BridgeStrings.Get("autosign.pin_held", locale);
                    }

                    return text;
                }
            }
            catch
            {
                // Файл конфігу може бути нечитабельний — статус все одно потрібно показати.
            }

            return state;
        }
    }

    /// <summary>Просить engine відпустити утримуваний PIN і оновлює статус та блок автопідпису.</summary>
    internal static async Task LockAsync()
    {
        // Works on a snapshot so a concurrent refresh that disposes and replaces the engine does
        // not change which engine is locked.
        var engine = _signingEngine;
        if (engine is null)
        {
            return;
        }

        try
        {
            await engine.LockAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "Alrefen Bridge: lock failed");
        }

        PublishStatus();
        _mainWindow?.RefreshAutoSignSection();
    }

    internal static bool PinHeld => _signingEngine?.HasHeldPin ?? false;

    /// <summary>Приймає прапорець автопідпису тільки від поточного <see cref="_policyClient"/>: спостерігач
    /// замінного клієнта може доставити значення пізніше і не повинен перезаписати новий стан.</summary>
    private static void OnServerFlagObserved(AgentPolicyClient source, bool? answer)
    {
        if (_policyClient != source)
        {
            return;
        }

        // A failed observation marks the check as failed but keeps the last known flag instead of
        // resetting it to null.
        ServerCheckFailed = answer is null;
        if (answer is not null)
        {
            ServerAllowsAutoSign = answer;
        }

        PublishStatus();
        _mainWindow?.RefreshAutoSignSection();
    }

    /// <summary>Те саме для прапорця автоматичних рішень.</summary>
    private static void OnServerDecisionsFlagObserved(AgentPolicyClient source, bool? answer)
    {
        if (_policyClient != source)
        {
            return;
        }

        // This flag never touches ServerCheckFailed; only the auto-sign answer drives it.
        if (answer is not null)
        {
            ServerAllowsDecisionsAutoSign = answer;
        }

        PublishStatus();
        _mainWindow?.RefreshAutoSignSection();
    }

    /// <summary>Оновлює рядок статусу в меню tray і в головному вікні; перед цим engine застосовує
    /// поточний стан автопідпису.</summary>
    internal static void PublishStatus()
    {
        // The engine applies the current auto-sign state first, so the badges and the engine's
        // behaviour are based on the same flags.
        _signingEngine?.ApplyAutoSignState();

        var text = DisplayStatusText;
        if (_statusItem is not null)
        {
            _statusItem.Header = text;
        }

        _mainWindow?.UpdateStatusText(text);
    }

    /// <summary>Перечитує політику сервера й повертає лише прапорець автопідпису.</summary>
    internal static async Task<bool?> RefreshServerAutoSignFlagAsync()
    {
        return (await RefreshServerPolicyAsync()).AutoSign;
    }

    /// <summary>Перечитує обидва прапорці сервера одним запитом. Відповідь записується, тільки якщо
    /// _policyClient за цей час не замінили.</summary>
    internal static async Task<(bool? AutoSign, bool? Decisions)> RefreshServerPolicyAsync()
    {
        // Snapshot of the client, compared again after the await to detect a refresh in between.
        var client = _policyClient;
        if (client is null)
        {
            ServerAllowsAutoSign = null;
            ServerAllowsDecisionsAutoSign = null;
            PublishStatus();
            return (null, null);
        }

        bool? autoSign;
        bool? decisions;
        try
        {
            // The 8 s budget ends before the policy HttpClient's own 10 s timeout, so a hung
            // server yields null here after 8 s.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var (allowsAutoSign, allowsDecisions) = await Task.Run(() => client.GetPolicyAsync(cts.Token), cts.Token).ConfigureAwait(true);
            autoSign = allowsAutoSign;
            decisions = allowsDecisions;
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "Alrefen Bridge: could not read the automatic-signing flags from the server");
            autoSign = null;
            decisions = null;
        }

        // The answer belongs to a replaced client: it is returned to the caller but not stored.
        if (_policyClient != client)
        {
            return (autoSign, decisions);
        }

        // Unlike the observer path, a failed poll overwrites both flags with null.
        // DisplayStatusText and AutoSignActive treat null as "not refused".
        ServerCheckFailed = autoSign is null;
        ServerAllowsAutoSign = autoSign;
        ServerAllowsDecisionsAutoSign = decisions;
        PublishStatus();
        return (autoSign, decisions);
    }

    /// <summary>Запускає раз на процес таймер, що щохвилини перечитує прапорці сервера.</summary>
    private static void EnsureAutoSignMonitor()
    {
        // Created once per process and never stopped. Each tick reads whatever _policyClient is
        // current.
        if (_autoSignMonitor is not null)
        {
            return;
        }

        _autoSignMonitor = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _autoSignMonitor.Tick += async (_, _) =>
        {
            // RefreshServerPolicyAsync catches request failures itself, so a failed poll does not
            // surface from this handler.
            await RefreshServerAutoSignFlagAsync();
            _mainWindow?.RefreshAutoSignSection();  // плашка у вікні статусу оновлюється всередині PublishStatus
        };
        _autoSignMonitor.Start();
    }

    /// <summary>Останній результат спроби реєстрації сертифіката компанії в цій сесії.</summary>
    internal static CertificateRegistrationResult? LastRegistrationResult(Guid companyId)
        => RegistrationResults.GetValueOrDefault(companyId);

    /// <summary>Чи триває зараз реєстрація сертифіката цієї компанії.</summary>
    internal static bool IsRegistering(Guid companyId) => Registering.Contains(companyId);

    /// <summary>
    /// Реєструє сертифікат компанії на сервері; викликається і для автоматичної спроби після старту агента.
    /// </summary>
    internal static async Task RegisterCertificateAsync(Guid companyId)
    {
        var service = _registration;
        if (service is null)
        {
            // With no agent running the attempt is recorded as a refusal with no HTTP status,
            // which DescribeRegistration shows as offline.
            RegistrationResults[companyId] = new CertificateRegistrationResult(
                companyId, CertificateRegistrationState.ServerRefused, null, "network", "Alrefen Bridge is not connected");
            _mainWindow?.Render();
            return;
        }

        // Without a running agent's token the attempt cannot be cancelled by a later refresh.
        var ct = _registrationCts?.Token ?? CancellationToken.None;
        // Marked before rendering so the list shows "registering" for the whole attempt.
        Registering.Add(companyId);
        _mainWindow?.Render();
        try
        {
            var result = await Task.Run(() => service.RegisterAsync(companyId, ct), ct);
            RegistrationResults[companyId] = result;
        }
        catch (OperationCanceledException)
        {
            // Агента зупинили посеред спроби — нічого цікавого користувачеві зафіксувати.
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "Alrefen Bridge: certificate registration failed unexpectedly");
            // Unexpected failures are stored without an HTTP status, so they also render as
            // offline with the exception message.
            RegistrationResults[companyId] = new CertificateRegistrationResult(
                companyId, CertificateRegistrationState.ServerRefused, null, "network", ex.Message);
        }
        finally
        {
            Registering.Remove(companyId);
            _mainWindow?.Render();
        }
    }

    /// <summary>
    /// Реєструє сертифікати прив'язаних компаній, які ще не зареєстровані. Спроби йдуть по черзі,
    /// кожна через UI-диспетчер.
    /// </summary>
    private static async Task RegisterPendingCertificatesAsync()
    {
        var service = _registration;
        if (service is null)
        {
            return;
        }

        // Snapshot of unregistered bindings taken once. Bindings added later wait for the next
        // refresh or a manual attempt.
        var pending = new CompanyCertificateBindings()
            .ListBindings()
            .Where(b => !b.Registered)
            .Select(b => b.CompanyId)
            .ToList();

        foreach (var companyId in pending)
        {
            if (_registration != service)
            {
                return;  // агента за цей час зупинили або запустили знов — поточний список уже неактуальний
            }

            // InvokeAsync awaits the whole attempt, so companies are registered one at a time. The
            // loop itself may continue off the UI thread.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => RegisterCertificateAsync(companyId)).ConfigureAwait(false);
        }
    }

    /// <summary>Опис стану реєстрації для списку компаній: текст і чи все гаразд; <c>null</c>, якщо
    /// компанію ще не прив'язано.</summary>
    internal static (string Text, bool Ok)? DescribeRegistration(
        Guid companyId, bool bound, bool registered, Locale locale)
    {
        if (!bound)
        {
            return null;
        }

        // Order matters: an attempt in progress outranks a stored "registered" flag, which
        // outranks the last session result.
        if (Registering.Contains(companyId))
        {
            return (BridgeStrings.Get("reg.registering", locale), false);
        }

        if (registered)
        {
            return (BridgeStrings.Get("reg.registered", locale), true);
        }

        var result = RegistrationResults.GetValueOrDefault(companyId);
        // Example: HttpStatus 403 with message "x" renders "rejected (403): x"; 403 with no
        // message renders "rejected (403)"; no result at all renders "not registered".
        return result?.State switch
        {
            CertificateRegistrationState.TokenNotPresent => (BridgeStrings.Get("reg.token_not_present", locale), false),
            CertificateRegistrationState.SigningFailed => (BridgeStrings.Get("reg.signing_failed", locale), false),
            CertificateRegistrationState.ServerRefused when result!.HttpStatus is null
                => (BridgeStrings.Get("reg.offline", locale)
                    + (string.IsNullOrWhiteSpace(result.ErrorMessage) ? "" : $" ({result.ErrorMessage})"), false),
            CertificateRegistrationState.ServerRefused
                => ($"{BridgeStrings.Get("reg.rejected", locale)} ({result!.HttpStatus}"
                    + (string.IsNullOrWhiteSpace(result.ErrorMessage) ? ")" : "): " + result.ErrorMessage), false),
            _ => (BridgeStrings.Get("reg.not_registered", locale), false),
        };
    }

    private static void StartFiscalLoop(
        BridgeConfig config,
        Uri apiBaseUrl,
        Guid agentId,
        string agentSecret,
        Alrefen.Signing.Ed25519Key key,
        ILogger? logger)
    {
        try
        {
            var channel = new FiscalHttpChannel(apiBaseUrl, agentId, agentSecret, key);
            var statePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alrefen", "Bridge");
            // A null loop leaves _fiscalLoop and _fiscalCts null and the signing side unaffected.
            // Fiscal state files go under LocalApplicationData/Alrefen/Bridge.
            var loop = FiscalRunHost.Create(config.Fiscal, channel, statePath, logger);
            if (loop is null)
            {
                return;
            }

            _fiscalLoop = loop;
            _fiscalCts = new CancellationTokenSource();
            // Not awaited. The loop runs until the next refresh cancels _fiscalCts.
            loop.RunAsync(_fiscalCts.Token);
        }
        catch (Exception ex)
        {
            logger?.Warning(ex, "Alrefen Bridge: could not start the fiscal loop");
        }
    }

    /// <summary>
    /// Builds the whole agent. On any failure the catch returns a "not connected" state instead of
    /// throwing. Statics assigned before the failure point keep their values.
    /// </summary>
    private static BridgeStartupState StartSigningAgent()
    {
        var config = new BridgeConfigStore().Load();

        if (!config.IsPaired)
        {
            return new BridgeStartupState("Alrefen Bridge — not paired");
        }

        if (!SecretStores.IsSupported)
        {
            // Спарено, але на цій платформі немає підтримуваного сховища секретів.
            return new BridgeStartupState("Alrefen Bridge — paired (Windows or macOS required)");
        }

        ILogger? logger = null;
        try
        {
            logger = BridgeLogging.Configure();
            _logger = logger;

            var secretStore = SecretStores.CreateDefault();
            var seed = secretStore.Load("device-key")
                       ?? throw new InvalidOperationException("paired, but the device key is missing from the secret store");
            var secret = secretStore.Load("agent-secret")
                         ?? throw new InvalidOperationException("paired, but the agent secret is missing from the secret store");

            // IsPaired is taken to guarantee AgentId has a value.
            var agentId = config.AgentId!.Value;
            // The secret store holds the agent secret as UTF-8 bytes, the form PairingFlow.Persist
            // writes.
            var agentSecret = System.Text.Encoding.UTF8.GetString(secret);
            var key = Alrefen.Signing.Ed25519Key.FromSeed(seed);

            var apiBaseUrl = new Uri(config.ApiBaseUrl);
            var providers = TokenDiscovery.Discover(Pkcs11ModuleCatalog.LoadForUser(config), logger: logger);

            var drift = new ServerClockDrift();

            var policyHttp = new HttpClient { BaseAddress = apiBaseUrl, Timeout = TimeSpan.FromSeconds(10) };
            var policyClient = new AgentPolicyClient(policyHttp, agentId, agentSecret, key);
            // Published before the engine is built, so flag checks work even if a later step
            // throws.
            _policyClient = policyClient;
            // Спостерігачі викликаються не з UI-потоку, а PublishStatus торкається вікна й меню tray,
            // тому обробка йде через UI-диспетчер.
            var observedSource = new ObservedServerPolicy(
                policyClient,
                answer =>
                {
                    // Each callback captures this client instance, letting the handler ignore
                    // answers from a client that a refresh has already replaced.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => OnServerFlagObserved(policyClient, answer));
                },
                answer =>
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => OnServerDecisionsFlagObserved(policyClient, answer));
                });

            var configStore = new BridgeConfigStore();
            var policy = new SigningPolicy(
                configProvider: () => configStore.Load(),
                confirmationPrompt: new AvaloniaConfirmationPrompt(),
                logger: logger,
                serverPolicy: observedSource,
                autoSignLog: AutoSignLog);

            // The PIN dialog is owned by the main window only while it is visible. Otherwise it
            // opens without an owner.
            var pinPrompt = new AvaloniaPinPrompt(() => _mainWindow is { IsVisible: true } ? _mainWindow : null);
            var bindings = new CompanyCertificateBindings();
            var signingOptions = new SigningEngineOptions
            {
                AutoSignActive = () =>
                {
                    // Same rule as DisplayStatusText: a local switch counts unless the server has
                    // explicitly answered false.
                    var current = configStore.Load();
                    return (current.AutoSignLocallyOn && ServerAllowsAutoSign != false)
                           || (current.AutoSignDecisionsLocallyOn && ServerAllowsDecisionsAutoSign != false);
                },
            };
            var engine = new SigningEngine(providers, pinPrompt, policy, signingOptions, drift: drift, bindings: bindings, logger: logger);
            // Зміна утримуваного PIN оновлює статус у меню tray і в головному вікні.
            engine.HeldPinChanged += () => Avalonia.Threading.Dispatcher.UIThread.Post(PublishStatus);

            var handler = new SigningRequestHandler(apiBaseUrl, agentId, agentSecret, key, engine, logger: logger);
            var connectionManager = new ConnectionManager(apiBaseUrl, agentId, agentSecret, key, handler, logger: logger, clockDrift: drift);

            // Published only after every component was built, so a failure above never leaves a
            // half-built engine in the statics.
            _signingEngine = engine;
            _connectionManager = connectionManager;

            _registrationCts = new CancellationTokenSource();
            _registration = new CertificateRegistrationService(
                agentId,
                bindings,
                engine,
                new CertificateRegistrationClient(new HttpClient { BaseAddress = apiBaseUrl }, agentId, agentSecret, key),
                logger: logger);

            // Subscribed before Start so the first state change is not missed.
            connectionManager.StateChanged += state => OnConnectionStateChanged(connectionManager, state);
            connectionManager.Start();

            EnsureAutoSignMonitor();

            StartFiscalLoop(config, apiBaseUrl, agentId, agentSecret, key, logger);

            // This text holds only until the connection manager reports its first state.
            return new BridgeStartupState(engine.ListCertificates().Count > 0
                ? BridgeStrings.Get("status.connecting", LocaleExtensions.DetectCurrent())
                : "Alrefen Bridge — token not found");
        }
        catch (Exception ex)
        {
            logger?.Warning(ex, "Alrefen Bridge: could not start the signing agent");
            return new BridgeStartupState("Alrefen Bridge — not connected");
        }
    }

    /// <summary>
    /// States not listed fall back to the "connecting" text.
    /// </summary>
    private static void OnConnectionStateChanged(ConnectionManager source, ConnectionState state)
    {
        var locale = LocaleExtensions.DetectCurrent();
        string statusText;
        switch (state)
        {
            case ConnectionState.Connecting:
                statusText = BridgeStrings.Get("status.connecting", locale);
                break;
            case ConnectionState.ConnectedWebSocket:
                statusText = BridgeStrings.Get("status.connected", locale);
                break;
            case ConnectionState.ConnectedLongPoll:
                statusText = BridgeStrings.Get("status.connected_long_poll", locale);
                break;
            case ConnectionState.Reconnecting:
                statusText = BridgeStrings.Get("status.reconnecting", locale);
                break;
            default:
                statusText = BridgeStrings.Get("status.connecting", locale);
                break;
        }

        // StateChanged приходить з фонового потоку: статус оновлюємо на UI-потоці і лише для поточного
        // manager-а — попередній після Dispose ще може надіслати свій стан.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_connectionManager != source)
            {
                return;
            }

            CurrentState = new BridgeStartupState(statusText);
            PublishStatus();
        });
    }

    private static IReadOnlyList<TokenCertificate> DiscoverCertificatesForPicker(ILogger? logger)
    {
        // Rediscovers tokens on every picker open, independently of the engine's provider list, so
        // a token plugged in after start shows up.
        var config = new BridgeConfigStore().Load();
        var providers = TokenDiscovery.Discover(Pkcs11ModuleCatalog.LoadForUser(config), logger: logger);
        return TokenDiscovery.ListSigningCertificates(providers, logger);
    }

    private static void EnsureAutostartRegistered()
    {
        try
        {
            // ProcessPath can be null. Any failure here is swallowed below.
            Autostarts.EnsureRegistered(Environment.ProcessPath);
        }
        catch
        {
            // Не вдалося зареєструвати автозапуск — це лише побічний ефект, користувач може увімкнути
            // автозапуск вручну в налаштуваннях ОС; запуск самого додатка не залежить від цього.
        }
    }
}
