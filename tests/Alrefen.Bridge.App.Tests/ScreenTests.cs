/*
 * Headless Avalonia tests that drive the app's windows with real mouse clicks and key presses,
 * then check what each dialog's task resolves to. A static class handler records every window as
 * it opens. A test starts a dialog's ShowAsync, takes the newest window of that type with Latest,
 * and finds its controls by their exact text in the logical tree. The tests run one at a time
 * because they share the dispatcher and that one list.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Alrefen.Bridge.App;
using Alrefen.Bridge.App.Dialogs;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Ipc;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Signing.Confirmation;
using Alrefen.Bridge.Core.Signing.Engine;
using Alrefen.Bridge.Core.Signing.Tokens;

[assembly: AvaloniaTestApplication(typeof(Alrefen.Bridge.App.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)] // the screens share one dispatcher and one list of opened windows

namespace Alrefen.Bridge.App.Tests;

/// <summary>
/// The assembly attribute points here, and BuildAvaloniaApp starts the real App on the headless
/// platform instead of a screen.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class ScreenTests
{
    /// <summary>
    /// This list is never cleared, so it fills up over the whole run, and Latest depends on the
    /// newest window of a type being last.
    /// </summary>
    private static readonly List<Window> Opened = [];

    /// <summary>
    /// The static constructor registers the handler once for the class, so each Window that opens
    /// in any test is appended to Opened.
    /// </summary>
    static ScreenTests() => Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));

    private static T Latest<T>() where T : Window
    {
        // Pending dispatcher work runs first, so a window that ShowAsync has just queued is opened
        // and recorded before the list is read. Last throws if none of that type has opened.
        Dispatcher.UIThread.RunJobs();
        return Opened.OfType<T>().Last();
    }

    /// <summary>
    /// A null Text becomes an empty string. Assert.Contains on this list matches whole elements, so
    /// each expected string must be the full text of one TextBlock.
    /// </summary>
    private static List<string> Texts(Control root) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    /// <summary>
    /// Single throws unless exactly one control of type T has exactly this string as its content,
    /// so each looked-up label must be unique within its window.
    /// </summary>
    private static T Find<T>(Control root, string content) where T : ContentControl =>
        root.GetLogicalDescendants().OfType<T>().Single(c => c.Content as string == content);

    /// <summary>A real mouse click in the middle of the control.</summary>
    private static void Click(Control control)
    {
        var top = TopLevel.GetTopLevel(control)!;
        // Running jobs first lets layout finish, so Bounds hold real sizes and not zeros.
        Dispatcher.UIThread.RunJobs();
        // Gives the centre in top-level coordinates; for example, a 100×30 button placed at
        // (20,40) is clicked at (70,55).
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(centre, MouseButton.Left);
        top.MouseUp(centre, MouseButton.Left);
        // Lets the click's handlers, and any close they cause, finish before the test goes on.
        Dispatcher.UIThread.RunJobs();
    }

    private static Window Owner()
    {
        var owner = new Window();
        owner.Show();
        return owner;
    }

    /// <summary>
    /// Each call uses a new folder named with 32 hex digits, so no test sees another test's config.
    /// </summary>
    private static BridgeConfigStore Store() => new(Path.Combine(Path.GetTempPath(), "alrefen-app-" + Guid.NewGuid().ToString("N"), "config.json"));

    private static MainWindow Main(BridgeConfigStore store)
    {
        var window = new MainWindow();
        // English locale, with two callbacks: one returns an empty collection and one returns a
        // finished task.
        window.Configure(Locale.En, store, new CompanyCertificateBindings(store), () => [], () => Task.CompletedTask);
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public void MainWindow_NotPaired_ShowsTheHeadingAndThePairButton()
    {
        var window = Main(Store());

        Assert.Contains("Alrefen Bridge is not paired with a Alrefen tenant yet.", Texts(window));
        Assert.True(Find<Button>(window, "Pair with Alrefen").IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public void MainWindow_Paired_ShowsTenantStatusCompaniesAndKeepsAutoSignOffUntilTheServerAllows()
    {
        var store = Store();
        var bound = new PairedCompany { Id = Guid.NewGuid(), Name = "Alrefen Demo", TaxNumber = "4030999123456" };
        var unbound = new PairedCompany { Id = Guid.NewGuid(), Name = "Alrefen Trade", TaxNumber = "4030999654321" };
        store.Save(new BridgeConfig { AgentId = Guid.NewGuid(), TenantName = "Demo Tenant", Companies = [bound, unbound] });
        var bindings = new CompanyCertificateBindings(store);
        // The binding is 64 characters, 56 'a's then "12345678"; the window shows it as its first
        // eight and last eight characters, "aaaaaaaa…12345678".
        bindings.SetBinding(bound.Id, new string('a', 56) + "12345678");
        bindings.MarkRegistered(bound.Id, new string('a', 56) + "12345678");

        var texts = Texts(Main(store));

        Assert.Contains("Demo Tenant", texts);
        Assert.Contains(App.DisplayStatusText, texts);
        Assert.Contains("Alrefen Demo (4030999123456)", texts);
        Assert.Contains("Certificate: aaaaaaaa…12345678", texts);
        Assert.Contains("Registered — activate it in the console", texts);
        Assert.Contains("Certificate: No certificate chosen yet", texts);
        // The saved config grants no automatic signing, so every toggle in the newest main window
        // must stay disabled.
        Assert.All(Opened.OfType<MainWindow>().Last().GetLogicalDescendants().OfType<CheckBox>(), toggle => Assert.False(toggle.IsEnabled));
    }

    [AvaloniaFact]
    public async Task PinPrompt_ReturnsWhatWasTyped_AndNullOnCancelOrEscape()
    {
        using var rsa = RSA.Create(2048);
        // A self-signed RSA certificate valid for one day, only to build a TokenCertificate for
        // the prompt.
        var certificate = new CertificateRequest("CN=Pin", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        var token = new TokenInfo { Id = "t", Kind = TokenProviderKind.Pkcs11, Label = "Token", RequiresPin = true };
        var context = new PinPromptContext(token, new TokenCertificate(token, certificate, [], KeyProtection.Software), null,
            PinPromptReason.TokenLogin, 1, false);
        var owner = Owner();

        var typed = PinPromptWindow.ShowAsync(context, Locale.En, owner);
        var window = Latest<PinPromptWindow>();
        // The text goes to whichever control has focus, so this relies on the PIN box having focus
        // when the window opens.
        window.KeyTextInput("1234");
        Click(Find<Button>(window, "OK"));
        // The returned secret is read back as plain text through NetworkCredential's Password.
        Assert.Equal("1234", new NetworkCredential("", await typed).Password);

        var cancelled = PinPromptWindow.ShowAsync(context, Locale.En, owner);
        Click(Find<Button>(Latest<PinPromptWindow>(), "Cancel"));
        Assert.Null(await cancelled);

        var escaped = PinPromptWindow.ShowAsync(context, Locale.En, owner);
        // Escape is sent to the window itself, not to a button, and must still give null.
        Latest<PinPromptWindow>().KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.Null(await escaped);
    }

    /// <summary>
    /// A minimal write request that expires three minutes from now; only the payload changes
    /// between uses.
    /// </summary>
    private static SigningRequest Request(string payload) => new()
    {
        Id = Guid.NewGuid(), CompanyId = Guid.NewGuid(), Environment = SigningEnvironment.Test, Purpose = SigningRequestPurpose.Send,
        Class = SigningRequestClass.Write, CertificateSerial = "01", SigningInput = "a.b", Payload = payload,
        Summary = new SigningRequestSummary(), RequestTimestamp = "2026-12-10T10:00:00", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(3),
    };

    [AvaloniaFact]
    public async Task SigningConfirmation_ResolvesAcceptAndDecline_AndKeepsAcceptDisabledForAnUnreadablePayload()
    {
        const string payload = "{\"requestTimestamp\":\"2026-12-10T10:00:00\",\"document\":{\"header\":{\"docNumber\":\"INV-7\"}}}";

        var accepted = SigningConfirmationWindow.ShowAsync(SigningConfirmationParser.Parse(Request(payload)), Locale.En);
        var window = Latest<SigningConfirmationWindow>();
        Assert.Contains("Sending an e-invoice", Texts(window));
        Click(Find<Button>(window, "Accept"));
        Assert.Equal(ConfirmationOutcome.Accepted, (await accepted).Outcome);

        var declined = SigningConfirmationWindow.ShowAsync(SigningConfirmationParser.Parse(Request(payload)), Locale.En);
        Click(Find<Button>(Latest<SigningConfirmationWindow>(), "Decline"));
        Assert.Equal(ConfirmationOutcome.Declined, (await declined).Outcome);

        // The payload is not JSON, so the parsed confirmation cannot be read.
        var unreadable = SigningConfirmationWindow.ShowAsync(SigningConfirmationParser.Parse(Request("not json")), Locale.En);
        window = Latest<SigningConfirmationWindow>();
        // Accept is disabled, which leaves Decline as the only way to close the window.
        Assert.False(Find<Button>(window, "Accept").IsEnabled);
        Click(Find<Button>(window, "Decline"));
        Assert.False((await unreadable).Accepted);
    }

    [AvaloniaFact]
    public async Task PairingCode_RefusesAnEmptyCode_AndReturnsTheTypedOne()
    {
        var code = PairingCodeInputWindow.ShowAsync(Locale.En, Owner());
        var window = Latest<PairingCodeInputWindow>();

        Click(Find<Button>(window, "Continue"));
        Assert.Contains("A pairing code is required.", Texts(window));
        // An empty code shows the message and leaves the window open, with its task still
        // unfinished.
        Assert.False(code.IsCompleted);

        window.GetLogicalDescendants().OfType<TextBox>().Single().Text = " ABCD-EFGH ";
        Click(Find<Button>(window, "Continue"));
        // The spaces around the typed code are trimmed before the code is returned.
        Assert.Equal("ABCD-EFGH", await code);
    }

    [AvaloniaFact]
    public async Task AutoSignWarning_EnablesItsButtonOnlyAfterTheCheckbox()
    {
        var enabled = AutoSignWarningWindow.ShowAsync(Owner(), Locale.En, AutoSignWarningKind.Invoices);
        var window = Latest<AutoSignWarningWindow>();
        var enable = Find<Button>(window, "Turn on automatic signing");

        // The button starts disabled. Ticking the checkbox with a real click enables it, and
        // clicking it then resolves the task to true.
        Assert.False(enable.IsEnabled);
        Click(window.GetLogicalDescendants().OfType<CheckBox>().Single());
        Assert.True(enable.IsEnabled);
        Click(enable);
        Assert.True(await enabled);
    }
}
