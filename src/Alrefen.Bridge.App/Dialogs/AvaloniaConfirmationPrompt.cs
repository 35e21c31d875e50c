/*
 * Parses the signing request into a summary, shows the confirmation window on the UI thread, and
 * returns whether the user accepted.
 */
using Avalonia.Threading;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Policy;
using Alrefen.Bridge.Core.Signing.Confirmation;

namespace Alrefen.Bridge.App.Dialogs;

/// <summary>
/// Shows a modal signing confirmation on the UI thread.
/// </summary>
public sealed class AvaloniaConfirmationPrompt : IConfirmationPrompt
{
    private readonly Locale _locale;

    public AvaloniaConfirmationPrompt(Locale? locale = null) =>
        _locale = locale ?? LocaleExtensions.DetectCurrent();

    public async Task<bool> ConfirmAsync(SigningRequest request, ParsedPayload payload)
    {
        var summary = SigningConfirmationParser.Parse(request);
        // InvokeAsync with a task-returning delegate waits for the window's result, not just its
        // creation. ConfigureAwait(false) lets the continuation run off the UI thread.
        var result = await Dispatcher.UIThread.InvokeAsync(
                () => SigningConfirmationWindow.ShowAsync(summary, _locale))
            .ConfigureAwait(false);
        return result.Accepted;
    }
}
