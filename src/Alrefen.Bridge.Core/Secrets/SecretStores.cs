using System;

namespace Alrefen.Bridge.Core.Secrets;

/// <summary>
/// Platform dispatcher for secret storage. Windows uses DPAPI-protected files
/// (<see cref="DpapiSecretStore"/>); macOS uses the login keychain
/// (<see cref="KeychainSecretStore"/>).
/// </summary>
public static class SecretStores
{
    /// <summary>True when a secret store exists for the current operating system.</summary>
    public static bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || HostStore is not null;

    /// <summary>A store the host supplies where the operating system has none; used only there.</summary>
    public static ISecretStore? HostStore { get; set; }

    /// <summary>Picks the secret store for the current operating system.</summary>
    public static ISecretStore CreateDefault()
    {
        if (OperatingSystem.IsWindows())
        {
            return new DpapiSecretStore();
        }

        if (OperatingSystem.IsMacOS())
        {
            return new KeychainSecretStore();
        }

        // HostStore is checked only after Windows and macOS, so on those systems it is never
        // returned even when set.
        if (HostStore is not null)
        {
            return HostStore;
        }

        // Reached only when no platform store applies and no host store was supplied; callers can
        // test IsSupported first to avoid this exception.
        throw new PlatformNotSupportedException(
            "Alrefen Bridge has no secret store for this operating system yet (Windows and macOS only).");
    }
}
