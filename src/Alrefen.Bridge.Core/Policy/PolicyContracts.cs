namespace Alrefen.Bridge.Core.Policy;

using Alrefen.Bridge.Core.Generated;

public interface IPolicy
{
    PolicyDecision Evaluate(SigningRequest request, ParsedPayload payload);
}

/// <summary>
/// ConfirmedByUser marks a write the operator accepted. The AutoSigned values mark a signature made
/// without asking.
/// </summary>
public enum PolicyOutcome { AutoSignedRead, AutoSignedWrite, AutoSignedDecision, ConfirmedByUser, Refused }

/// <summary>Asks the operator to confirm a write; true only on an explicit accept.</summary>
public interface IConfirmationPrompt
{
    Task<bool> ConfirmAsync(SigningRequest request, ParsedPayload payload);
}

public interface IAutoSignLog
{
    void Append(AutoSignLogEntry entry);

    /// <summary>The newest entries first.</summary>
    IReadOnlyList<AutoSignLogEntry> ReadRecent(int max);
}
