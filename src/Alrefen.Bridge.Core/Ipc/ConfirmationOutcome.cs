namespace Alrefen.Bridge.Core.Ipc;

/// <summary>
/// Only two outcomes; a timeout or cancellation has no value of its own.
/// </summary>
public enum ConfirmationOutcome { Accepted, Declined }
