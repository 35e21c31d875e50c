using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Alrefen.Bridge.App.Dialogs;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Secrets;
using Alrefen.Stubs.Api;
using Alrefen.Stubs.SoftHsm;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Alrefen.Bridge.App.Tests;

public sealed class StartPathTests
{
    /// <summary>
    /// Polls up to 300 times, 20 ms apart (about 6 s), pumping the dispatcher each round, because
    /// the test itself runs on the UI thread.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }

        Assert.True(condition());
    }

    [AvaloniaFact]
    public async Task PairingFromTheMainWindow_ConnectsAndShowsTheServerAnswer_AndInTheTrayThePinPromptRegistersTheCertificate()
    {
        var home = Path.Combine(Path.GetTempPath(), "alrefen-home-" + Guid.NewGuid().ToString("N"));
        // These paths must be set before StartupHook.Initialize and the stores read them, so the
        // app never touches the real user's files.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        Environment.SetEnvironmentVariable("ALREFEN_STUB_SECRETS", Path.Combine(home, "secrets"));
        StartupHook.Initialize();
        var qualified = SoftHsmTokenMaker.Create(Path.Combine(home, "token"), "1234")[1];
        // Port 0 lets the system pick a free port; the real address is read back once the server
        // has started.
        await using var server = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        var streams = 0; // the agent streams the server holds open now
        // The count drops in finally, so a stream that ends with an error still counts down; the
        // middleware must be added before StartAsync.
        server.Use(async (context, next) =>
        {
            var stream = context.Request.Path.Value!.EndsWith("/stream", StringComparison.Ordinal);
            if (stream) Interlocked.Increment(ref streams);
            try { await next(context); }
            finally { if (stream) Interlocked.Decrement(ref streams); }
        });
        await server.StartAsync();
        var address = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        new BridgeConfigStore().Save(new BridgeConfig { ApiBaseUrl = address, Pkcs11Modules = [SoftHsmTokenMaker.ModulePath] });
        var opened = new List<Window>();
        // A list local to this test, so windows from earlier tests cannot be matched.
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));

        App.ShowMainWindow();
        var main = opened.OfType<MainWindow>().Single();
        Click(main, "Pair with Alrefen");
        var codeWindow = main.OwnedWindows.OfType<PairingCodeInputWindow>().Single();
        codeWindow.GetLogicalDescendants().OfType<TextBox>().Single().Text = "ABCD-EFGH";
        Click(codeWindow, "Continue");
        await WaitFor(() => main.OwnedWindows.OfType<PairingConfirmationWindow>().Any());
        Click(main.OwnedWindows.OfType<PairingConfirmationWindow>().Single(), "Pair");
        await WaitFor(() => App.CurrentState.StatusText == "Alrefen Bridge — connected");
        await WaitFor(() => main.GetLogicalDescendants().OfType<TextBlock>()
            .Any(t => t.Text?.StartsWith("Not available: the account owner has not allowed automatic signing") == true));
        Assert.NotNull(SecretStores.CreateDefault().Load("device-key"));

        // Two refreshes at once (the tray and the settings) leave one connection to the server.
        await Task.WhenAll(App.RefreshSigningAgentAsync(), App.RefreshSigningAgentAsync());
        await WaitFor(() => streams == 1);
        // Holding one more second after reaching one stream catches a second connection that opens
        // late.
        await Task.Delay(1000);
        Assert.Equal(1, streams);

        // The window closed to the tray: the PIN prompt for the registration proof opens on its own.
        var company = Guid.Parse("8a4d1c52-6f0e-4e3b-9c1a-2b7f5e9d0a11");
        // The binding key is the lowercase hex SHA-256 of the certificate's raw bytes, 64
        // characters long.
        new CompanyCertificateBindings().SetBinding(company, Convert.ToHexStringLower(SHA256.HashData(qualified.RawData)));
        main.Close();
        // Closing only hides the main window; the app keeps running in the tray.
        Assert.False(main.IsVisible);
        await App.RefreshSigningAgentAsync();
        await WaitFor(() => opened.OfType<PinPromptWindow>().Any());
        var pin = opened.OfType<PinPromptWindow>().Single();
        // With the main window hidden, the prompt opens without an owner.
        Assert.Null(pin.Owner);
        pin.KeyTextInput("1234");
        Click(pin, "OK");
        await WaitFor(() => new CompanyCertificateBindings().IsRegistered(company));

        // Deleting the config file is enough for the next refresh to report the app as not paired.
        File.Delete(Path.Combine(home, "config", "Alrefen", "Bridge", "config.json"));
        await App.RefreshSigningAgentAsync();
        Assert.Equal("Alrefen Bridge — not paired", App.CurrentState.StatusText);
    }

    /// <summary>
    /// Raises Click directly, with no pointer input, so it needs no layout or hit testing, unlike
    /// the mouse click in ScreenTests.
    /// </summary>
    private static void Click(Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == content)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
}
