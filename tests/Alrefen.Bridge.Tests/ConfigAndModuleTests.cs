using System.Runtime.InteropServices;
using Alrefen.Bridge.Core.Autostart;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Signing.Pkcs11;

namespace Alrefen.Bridge.Tests;

public sealed class ConfigAndModuleTests
{
    private static string TempPath(string name = "") => Path.Combine(Path.GetTempPath(), "alrefen-" + Guid.NewGuid().ToString("N"), name);

    [Fact]
    public void Bindings_AreKeptInTheConfigFile_AndARebindIsNotRegistered()
    {
        var path = TempPath("config.json");
        var company = Guid.NewGuid();
        Assert.False(new BridgeConfigStore(path).Load().IsPaired);

        var bindings = new CompanyCertificateBindings(new BridgeConfigStore(path));
        bindings.SetBinding(company, "aa");
        Assert.False(bindings.IsRegistered(company));
        bindings.MarkRegistered(company, "aa");

        var reloaded = new CompanyCertificateBindings(new BridgeConfigStore(path));
        Assert.Equal(("aa", true), (reloaded.GetBoundCertificateSha256(company), reloaded.IsRegistered(company)));
        reloaded.SetBinding(company, "bb");
        reloaded.MarkRegistered(company, "aa");
        Assert.Equal(new CompanyCertificateBinding(company, "bb", false), Assert.Single(reloaded.ListBindings()));
    }

    [Fact]
    public void ModuleCatalog_TakesThisOsEntries_AddsUserModulesOnce_AndDiscoversOnlyFilesThatExist()
    {
        var catalog = Pkcs11ModuleCatalog.LoadEmbedded();
        Assert.All(catalog.Entries, e => Assert.True(e.Verified));
        Assert.Contains(catalog.Entries, e => e.Vendor == "OpenSC");

        var user = Pkcs11ModuleCatalog.FromEntries([]).WithUserModules(["relative.so", "/usr/lib/softhsm/libsofthsm2.so", "/usr/lib/softhsm/libsofthsm2.so", "/nowhere/x.so"]);
        Assert.Equal(["/usr/lib/softhsm/libsofthsm2.so", "/nowhere/x.so"], user.Entries.Select(e => e.Path));
        Assert.Equal("/usr/lib/softhsm/libsofthsm2.so", Assert.Single(user.Discover()).Path);

        using var wrongVersion = new MemoryStream("{\"version\":2,\"modules\":[]}"u8.ToArray());
        Assert.Throws<InvalidDataException>(() => Pkcs11ModuleCatalog.Parse(wrongVersion, "linux"));
    }

    [Fact]
    public void MachOCheck_ReadsThinAndUniversalHeaders_AndRejectsOtherFiles()
    {
        var thinX64 = TempPath("thin.dylib");
        Directory.CreateDirectory(Path.GetDirectoryName(thinX64)!);
        File.WriteAllBytes(thinX64, [0xCF, 0xFA, 0xED, 0xFE, 0x07, 0x00, 0x00, 0x01, 0, 0, 0, 0]);
        var universal = Path.ChangeExtension(thinX64, ".fat");
        var fat = new byte[8 + 2 * 20];
        new byte[] { 0xCA, 0xFE, 0xBA, 0xBE, 0, 0, 0, 2 }.CopyTo(fat, 0);
        new byte[] { 0x01, 0, 0, 0x0C }.CopyTo(fat, 8);
        new byte[] { 0x01, 0, 0, 0x07 }.CopyTo(fat, 28);
        File.WriteAllBytes(universal, fat);
        var text = Path.ChangeExtension(thinX64, ".txt");
        File.WriteAllText(text, "not a library");

        Assert.Equal([Architecture.X64], Pkcs11ModuleCompatibility.ReadMachOArchitectures(thinX64)!);
        Assert.Equal([Architecture.X64, Architecture.Arm64], Pkcs11ModuleCompatibility.ReadMachOArchitectures(universal)!.Order());
        Assert.Null(Pkcs11ModuleCompatibility.ReadMachOArchitectures(text));
        Assert.Equal(Pkcs11ModuleCheck.WrongArchitecture, Pkcs11ModuleCompatibility.Check(thinX64, true, Architecture.Arm64));
        Assert.Equal(Pkcs11ModuleCheck.Compatible, Pkcs11ModuleCompatibility.Check(universal, true, Architecture.Arm64));
        Assert.Equal(Pkcs11ModuleCheck.NotALibrary, Pkcs11ModuleCompatibility.Check(text, true, Architecture.Arm64));
        Assert.Equal(Pkcs11ModuleCheck.NotAbsolute, Pkcs11ModuleCompatibility.Check("lib.dylib", true, Architecture.Arm64));
        Assert.Equal(Pkcs11ModuleCheck.NotFound, Pkcs11ModuleCompatibility.Check("/nowhere/lib.dylib", true, Architecture.Arm64));
    }

    [Fact]
    public void Autostart_WritesTheXdgEntryOnce()
    {
        var config = TempPath();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var entry = Path.Combine(config, "autostart", "alrefen-bridge.desktop");

        Autostarts.EnsureRegistered(null);
        Assert.False(File.Exists(entry));
        Autostarts.EnsureRegistered("/opt/alrefen/Alrefen.Bridge.App");
        var written = File.GetLastWriteTimeUtc(entry);
        File.SetLastWriteTimeUtc(entry, written.AddHours(-1));
        Autostarts.EnsureRegistered("/opt/alrefen/Alrefen.Bridge.App");

        Assert.Contains("Exec=\"/opt/alrefen/Alrefen.Bridge.App\"", File.ReadAllText(entry));
        Assert.Equal(written.AddHours(-1), File.GetLastWriteTimeUtc(entry));
    }
}
