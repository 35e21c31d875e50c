using System.Text.Json;
using System.Text.Json.Serialization;
using Alrefen.Bridge.Core.Http;
using Alrefen.Bridge.Core.Registration;

namespace Alrefen.Bridge.Core.Config;

/// <summary>Reads and writes config.json under ApplicationData/Alrefen/Bridge.</summary>
public sealed class BridgeConfigStore
{
    private static readonly JsonSerializerOptions Options = new(BridgeJson.Options) { WriteIndented = true };

    public BridgeConfigStore(string? path = null)
    {
        Path = path ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Alrefen", "Bridge", "config.json");
    }

    public string Path { get; }

    /// <summary>The saved configuration; a missing file is the defaults.</summary>
    public BridgeConfig Load() =>
        File.Exists(Path)
            ? JsonSerializer.Deserialize<BridgeConfig>(File.ReadAllText(Path), Options) ?? new BridgeConfig()
            : new BridgeConfig();

    public void Save(BridgeConfig config)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(config, Options));
        File.Move(tmp, Path, overwrite: true);
    }
}

/// <summary>The certificate bound to one company, and whether the server has it registered.</summary>
public sealed record CompanyCertificateBinding(
    [property: JsonPropertyName("companyId")] Guid CompanyId,
    [property: JsonPropertyName("certificateSha256")] string CertificateSha256,
    [property: JsonPropertyName("registered")] bool Registered);

/// <summary>The company ↔ certificate bindings, kept in <see cref="BridgeConfig.CertificateBindings"/>.</summary>
public sealed class CompanyCertificateBindings : ICompanyCertificateBindings
{
    private readonly BridgeConfigStore _store;

    public CompanyCertificateBindings(BridgeConfigStore? store = null) => _store = store ?? new BridgeConfigStore();

    public string? GetBoundCertificateSha256(Guid companyId) => Find(companyId)?.CertificateSha256;

    public bool IsRegistered(Guid companyId) => Find(companyId)?.Registered ?? false;

    public IReadOnlyList<CompanyCertificateBinding> ListBindings() => _store.Load().CertificateBindings;

    /// <summary>Binds a certificate to the company; a new binding is not registered yet.</summary>
    public void SetBinding(Guid companyId, string sha256) =>
        Replace(companyId, new CompanyCertificateBinding(companyId, sha256, false));

    /// <summary>Records the registration, unless the company was bound to another certificate meanwhile.</summary>
    public void MarkRegistered(Guid companyId, string sha256)
    {
        if (Find(companyId)?.CertificateSha256 == sha256)
        {
            Replace(companyId, new CompanyCertificateBinding(companyId, sha256, true));
        }
    }

    private CompanyCertificateBinding? Find(Guid companyId) =>
        _store.Load().CertificateBindings.FirstOrDefault(b => b.CompanyId == companyId);

    private void Replace(Guid companyId, CompanyCertificateBinding binding)
    {
        var config = _store.Load();
        _store.Save(config with
        {
            CertificateBindings = config.CertificateBindings.Where(b => b.CompanyId != companyId).Append(binding).ToList(),
        });
    }
}
