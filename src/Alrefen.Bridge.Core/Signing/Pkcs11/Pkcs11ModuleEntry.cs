using System.IO;
using Alrefen.Bridge.Core.Signing.Tokens;

namespace Alrefen.Bridge.Core.Signing.Pkcs11;

/// <summary>
/// One entry in the bundled PKCS#11 module catalog.
/// </summary>
public sealed record Pkcs11ModuleEntry
{
    public required string Id { get; init; }
    public required string Vendor { get; init; }
    /// <summary>
    /// Verified is true only when this path matched a known-good bundled module. A module found
    /// anywhere else leaves it false.
    /// </summary>
    public required string Path { get; init; }
    public required KeyProtection KeyProtection { get; init; }

    /// <summary>
    /// True when the path matched a known-good bundled module; false when the
    /// module was found elsewhere.
    /// </summary>
    public required bool Verified { get; init; }

    /// <summary>True when the module was picked by the user.</summary>
    public bool UserSelected { get; init; }
}
