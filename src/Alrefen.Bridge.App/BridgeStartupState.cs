namespace Alrefen.Bridge.App;

/// Observable state of the tray status line.
internal sealed record BridgeStartupState(string StatusText)
{
    /// <summary>
    /// One shared instance; record equality means any state with this text equals it.
    /// </summary>
    public static BridgeStartupState NotStarted { get; } = new("Alrefen Bridge — starting…");
}
