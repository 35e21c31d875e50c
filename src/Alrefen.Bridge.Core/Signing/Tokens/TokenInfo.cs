namespace Alrefen.Bridge.Core.Signing.Tokens;

/// <summary>Snapshot of a token/slot with a present token.</summary>
public sealed record TokenInfo
{
    public required string Id { get; init; }
    public required TokenProviderKind Kind { get; init; }
    public required string Label { get; init; }
    /// <summary>
    /// These three are not required, so they stay null unless the provider sets them.
    /// </summary>
    public string Manufacturer { get; init; }
    public string Model { get; init; }
    public string SerialNumber { get; init; }

    /// <summary>PKCS#11 module file path; not set for PFX/store.</summary>
    public string ModulePath { get; init; }

    /// <summary>
    /// True when <see cref="ModulePath"/> matched the bundled-module allowlist.
    /// </summary>
    public bool ModuleVerified { get; init; }

    /// <summary>
    /// True when normal PIN APIs are allowed. False for PKCS#11 tokens with the
    /// protected-authentication path flag: the device PIN pad asks the holder for
    /// each token operation.
    /// </summary>
    public bool RequiresPin { get; init; }

    /// <summary>
    /// Goes with RequiresPin: on a protected-authentication path the holder enters the PIN on the
    /// device pad instead of through the PIN APIs.
    /// </summary>
    public bool ProtectedAuthenticationPath { get; init; }

    /// <summary>
    /// These are independent flags, so more than one can be set at once and each needs its own
    /// check.
    /// </summary>
    public bool PinCountLow { get; init; }
    public bool PinFinalTry { get; init; }
    public bool PinLocked { get; init; }

    /// <summary>
    /// Where the local private key actually lives. Useful for disclosure UI and
    /// session policy, but not sufficient by itself to establish a qualified
    /// signature: the certificate must also pass <see
    /// cref="TokenCertificate"/>'s qualified-SSCD evidence checks.
    /// </summary>
    public KeyProtection KeyProtection { get; init; }
}
