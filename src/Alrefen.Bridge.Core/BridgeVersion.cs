using System.Reflection;

namespace Alrefen.Bridge.Core;

public static class BridgeVersion
{
    /// <summary>The product version of this build.</summary>
    public static string Current { get; } =
        (typeof(BridgeVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "0.0.0").Split('+')[0];
}
