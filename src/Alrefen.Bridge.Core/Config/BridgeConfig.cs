using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Alrefen.Bridge.Core.Config;

/// <summary>
/// One company and the company number its signing certificate is bound to, as the
/// application recorded it when the company was paired. The name is for display only —
/// the number is what the bridge checks against the card
/// (<see cref="BridgeConfig.CertificateBindings"/>).
/// </summary>
public sealed record PairedCompany
{
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("taxNumber")]
    public required string TaxNumber { get; init; }
}

/// <summary>
/// Local bridge configuration (%AppData%\Alrefen\Bridge\config.json).
/// </summary>
public sealed record BridgeConfig
{
    [JsonPropertyName("apiBaseUrl")]
    public string ApiBaseUrl { get; init; } = "https://api.efaktura.alrefen.example";

    /// <summary>
    /// The eFaktura host the bridge checks certificates against and opens documents from.
    /// </summary>
    [JsonPropertyName("efakturaBaseUrl")]
    public string EfakturaBaseUrl { get; init; } = "";

    [JsonPropertyName("agentId")]
    public Guid? AgentId { get; init; }

    [JsonPropertyName("tenantName")]
    public string? TenantName { get; init; }

    /// <summary>
    /// The companies this connection pairs, each with the company number its signing
    /// certificate is required to be bound to.
    /// </summary>
    [JsonPropertyName("companies")]
    public IReadOnlyList<PairedCompany> Companies { get; init; } = [];

    /// <summary>
    /// Which company number each signing certificate is bound to.
    /// </summary>
    [JsonPropertyName("certificateBindings")]
    public IReadOnlyList<CompanyCertificateBinding> CertificateBindings { get; init; } = [];

    [JsonPropertyName("localPort")]
    public int LocalPort { get; init; }

    [JsonPropertyName("unattendedWrite")]
    public bool UnattendedWrite { get; init; }

    /// <summary>
    /// Whether the install signs unattended.
    /// </summary>
    [JsonPropertyName("serverMode")]
    public bool ServerMode { get; init; }

    /// <summary>
    /// Whether unattended decisions are switched on on this install. Off and absent both
    /// mean off.
    /// </summary>
    [JsonPropertyName("unattendedDecisions")]
    public bool UnattendedDecisions { get; init; }

    /// <summary>
    /// When the operator last assured the bridge about unattended decisions; absent until then.
    /// </summary>
    [JsonPropertyName("decisionsAcknowledgedAt")]
    public DateTimeOffset? AutoSignDecisionsAcknowledgedAt { get; init; }

    /// <summary>
    /// Whether the local decisions switch is on.
    /// </summary>
    [JsonIgnore]
    public bool AutoSignDecisionsLocallyOn => UnattendedDecisions;

    /// <summary>
    /// When the operator last assured this install about unattended writing, recorded like
    /// <see cref="AutoSignDecisionsAcknowledgedAt"/>.
    /// </summary>
    [JsonPropertyName("autoSignAcknowledgedAt")]
    public DateTimeOffset? AutoSignAcknowledgedAt { get; init; }

    /// <summary>
    /// Whether this install is standing by to sign unattended — the operator set
    /// <see cref="ServerMode"/> with <see cref="UnattendedWrite"/>.
    /// </summary>
    [JsonIgnore]
    public bool AutoSignLocallyOn => ServerMode && UnattendedWrite;

    /// <summary>
    /// The PKCS#11 client modules this device may load.
    /// </summary>
    [JsonPropertyName("pkcs11Modules")]
    public IReadOnlyList<string> Pkcs11Modules { get; init; } = [];

    /// <summary>The pinned fiscal printer behind this install.</summary>
    [JsonPropertyName("fiscal")]
    public BridgeFiscalConfig Fiscal { get; init; } = new();

    /// <summary>
    /// Whether this configuration belongs to a paired installation.
    /// </summary>
    [JsonIgnore]
    public bool IsPaired => AgentId is not null;
}

/// <summary>The pinned fiscal printer behind this install, and permission to let the
/// bridge drive it.</summary>
public sealed record BridgeFiscalConfig
{
    /// <summary>Master switch.</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    /// <summary>eFaktura printer id this install is registered to print for.</summary>
    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; init; }

    /// <summary>Driver name the admin chose.</summary>
    [JsonPropertyName("driver")]
    public string? Driver { get; init; }

    /// <summary>Transport the printer is reached by (e.g. <c>raw:USB001</c>).</summary>
    [JsonPropertyName("transport")]
    public string? Transport { get; init; }

    [JsonPropertyName("blockSize")]
    public int BlockSize { get; init; } = 50;

    [JsonPropertyName("lowWatermark")]
    public int LowWatermark { get; init; } = 10;

    [JsonPropertyName("pollSeconds")]
    public int PollSeconds { get; init; } = 30;

    [JsonPropertyName("allowSimulator")]
    public bool AllowSimulator { get; init; }
}
