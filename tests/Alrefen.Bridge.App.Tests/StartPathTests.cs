using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Alrefen.Bridge.App.Dialogs;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Secrets;
using Alrefen.Stubs.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Alrefen.Bridge.App.Tests;

public sealed class StartPathTests
{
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
    public async Task PairingIntoTheStandInStore_LetsTheSigningAgentStartAndConnect()
    {
        var home = Path.Combine(Path.GetTempPath(), "alrefen-home-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        Environment.SetEnvironmentVariable("ALREFEN_STUB_SECRETS", Path.Combine(home, "secrets"));
        StartupHook.Initialize();
        await using var server = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await server.StartAsync();
        var address = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var owner = new Window();
        owner.Show();

        var paired = PairingFlow.RunAsync(address, Locale.En, owner);
        var codeWindow = owner.OwnedWindows.OfType<PairingCodeInputWindow>().Single();
        codeWindow.GetLogicalDescendants().OfType<TextBox>().Single().Text = "ABCD-EFGH";
        codeWindow.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Continue")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await WaitFor(() => owner.OwnedWindows.OfType<PairingConfirmationWindow>().Any());
        owner.OwnedWindows.OfType<PairingConfirmationWindow>().Single().GetLogicalDescendants().OfType<Button>()
            .Single(b => b.Content as string == "Pair").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.True(await paired);
        Assert.NotNull(SecretStores.CreateDefault().Load("device-key"));

        await App.RefreshSigningAgentAsync();
        Assert.NotEqual("Alrefen Bridge — paired (Windows or macOS required)", App.CurrentState.StatusText);
        await WaitFor(() => App.CurrentState.StatusText == "Alrefen Bridge — connected");

        File.Delete(Path.Combine(home, "config", "Alrefen", "Bridge", "config.json"));
        await App.RefreshSigningAgentAsync();
        Assert.Equal("Alrefen Bridge — not paired", App.CurrentState.StatusText);
    }
}
