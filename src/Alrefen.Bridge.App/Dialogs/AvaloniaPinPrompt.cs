using Avalonia.Controls;
using Avalonia.Threading;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Signing.Engine;

namespace Alrefen.Bridge.App.Dialogs;

/// <summary>
/// Shows the PIN prompt on the UI thread, owned by the window the owner provider returns.
/// </summary>
public sealed class AvaloniaPinPrompt : IPinPrompt
{
    private readonly Func<Window?> _ownerProvider;
    private readonly Locale _locale;

    public AvaloniaPinPrompt(Func<Window?> ownerProvider, Locale? locale = null)
    {
        _ownerProvider = ownerProvider;
        // The locale is fixed when the prompt is built and does not follow later system changes.
        _locale = locale ?? LocaleExtensions.DetectCurrent();
    }

    public Task<System.Security.SecureString?> RequestPinAsync(
        PinPromptContext context,
        CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(
            () => PinPromptWindow.ShowAsync(context, _locale, _ownerProvider(), ct));
}
