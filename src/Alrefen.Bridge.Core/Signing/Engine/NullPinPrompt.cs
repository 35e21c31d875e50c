using System.Security;
using Serilog;

namespace Alrefen.Bridge.Core.Signing.Engine;

/// <summary>
/// Default <see cref="IPinPrompt"/> used when no PIN-entry UI is wired in - logs and declines
/// every prompt by returning <see langword="null"/>.
/// </summary>
public sealed class NullPinPrompt : IPinPrompt
{
    private readonly ILogger? _logger;

    public NullPinPrompt(ILogger? logger = null) => _logger = logger;

    public Task<SecureString?> RequestPinAsync(PinPromptContext context, CancellationToken ct)
    {
        // context.Request may be null, in which case the request id is logged as null.
        _logger?.Warning("No PIN-entry UI is wired in; declining request {RequestId} on token {Token}", context.Request?.Id, context.Token.Label);
        // Completes at once with null instead of throwing, so declining never blocks; ct is not
        // observed.
        return Task.FromResult<SecureString?>(null);
    }
}
