namespace Alrefen.Bridge.Core.Signing.Engine;

/// <summary>
/// Immutable record: settings left unset in an initializer or with-expression keep the defaults
/// below, and AutoSignActive stays null unless supplied.
/// </summary>
public sealed record SigningEngineOptions
{
    /// <summary>Client-side recomputation settings.</summary>
    public VerificationOptions Verification { get; init; } = new();

    /// <summary>Drop the cached PIN after this long idle. Default 15 minutes.</summary>
    public TimeSpan IdleLock { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>Wrong PIN attempts allowed. Default 3.</summary>
    public int MaxPinAttempts { get; init; } = 3;

    /// <summary>Whether the bridge is currently running in signing-enabled mode. Default <see langword="null"/>.</summary>
    public Func<bool>? AutoSignActive { get; init; }
}
