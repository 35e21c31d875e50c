namespace Alrefen.Bridge.Core.Policy;

using System.Threading.Tasks;
using Alrefen.Bridge.Core.Generated;
using Serilog;

/// <summary>
/// The default when nothing is wired (headless/tests): require-confirm stays a
/// hard stop, so there is no silent path to a create/post.
/// </summary>
public sealed class NullConfirmationPrompt : IConfirmationPrompt
{
    private readonly ILogger? _logger;

    public NullConfirmationPrompt(ILogger? logger = null)
    {
        _logger = logger;
    }

    public Task<bool> ConfirmAsync(SigningRequest request, ParsedPayload payload)
    {
        // With no logger injected, the refusal leaves no trace at all.
        _logger?.Warning(
            "No confirmation UI is wired in; declining write request {RequestId} ({Purpose}) unconfirmed",
            request.Id,
            request.Purpose);
        // The answer is always false, so require-confirm never passes through this prompt.
        return Task.FromResult(false);
    }
}
