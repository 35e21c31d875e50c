using Alrefen.Bridge.Core.Ipc;

namespace Alrefen.Bridge.Core.Signing.Confirmation;

/// <summary>The operator's decision on a <c>confirm_signing</c> prompt.</summary>
public sealed record ConfirmationResult(ConfirmationOutcome Outcome)
{
    /// <summary>True only for <see cref="ConfirmationOutcome.Accepted"/> — the sole signing gate.</summary>
    public bool Accepted => Outcome == ConfirmationOutcome.Accepted;

    /// <summary>The operator approved the signing.</summary>
    public static ConfirmationResult Accept() => new(ConfirmationOutcome.Accepted);

    /// <summary>The operator refused the signing (window closed or answered "no").</summary>
    public static ConfirmationResult Decline() => new(ConfirmationOutcome.Declined);
}
