using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Signing.Tokens;

namespace Alrefen.Bridge.Core.Signing.Engine;

/// <summary>
/// Why the engine is asking for the token PIN.
/// </summary>
public enum PinPromptReason { TokenLogin, PerSignature }

/// <summary>
/// Attempt counts from 1 within one login or one signature. PreviousAttemptIncorrect is set once
/// the token has rejected an earlier PIN.
/// </summary>
public sealed record PinPromptContext(
    TokenInfo Token,
    TokenCertificate Certificate,
    SigningRequest? Request,
    PinPromptReason Reason,
    int Attempt,
    bool PreviousAttemptIncorrect);

/// <summary>
/// Prompts the user for the token PIN. Returns null when the user declines/cancels.
/// </summary>
public interface IPinPrompt
{
    Task<System.Security.SecureString?> RequestPinAsync(PinPromptContext context, CancellationToken ct);
}
