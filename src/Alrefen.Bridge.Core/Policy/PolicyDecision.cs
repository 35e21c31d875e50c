namespace Alrefen.Bridge.Core.Policy;

using Alrefen.Bridge.Core.Generated;

/// <summary>
/// The policy engine's outcome, before any wire mapping exists. A refusal here
/// is a local decision and never implies the server detected anything.
/// </summary>
public sealed record PolicyDecision(
    bool Allowed,
    PolicyOutcome Outcome,
    SigningRequestRefusalReason? Reason = null,
    string? Message = null)
{
    /// <summary>
    /// Reason and Message stay null, and the outcome is AutoSignedRead unless one is passed.
    /// </summary>
    public static PolicyDecision Allow(PolicyOutcome outcome = PolicyOutcome.AutoSignedRead) =>
        new(Allowed: true, Outcome: outcome);

    /// <summary>
    /// Outcome is always Refused here, so it never disagrees with Allowed.
    /// </summary>
    public static PolicyDecision Refuse(SigningRequestRefusalReason reason, string message) =>
        new(Allowed: false, Outcome: PolicyOutcome.Refused, Reason: reason, Message: message);
}
