/*
 * Reports the running OS as the agent platform sent when pairing: Windows, then macOS, and any
 * other OS as Linux.
 */
using System.Runtime.InteropServices;
using Alrefen.Bridge.Core.Generated;

namespace Alrefen.Bridge.Core.Pairing;

public static class PairingPlatform
{
    public static AgentPlatform Current => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? AgentPlatform.Windows
        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? AgentPlatform.Macos
            : AgentPlatform.Linux;
}
