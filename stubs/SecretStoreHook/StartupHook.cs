// Stand-in for the operating system's secret store (DPAPI on Windows, the login keychain on macOS),
// which this Linux machine lacks. Attached to the unchanged program as a .NET startup hook:
//   DOTNET_STARTUP_HOOKS=stubs/SecretStoreHook/bin/Debug/net10.0/SecretStoreHook.dll
// It hands the program a store that keeps each secret as a file only this user can read, in a folder
// of its own ($ALREFEN_STUB_SECRETS, else ~/.local/share/Alrefen/Bridge/stand-in-secrets).
using Alrefen.Bridge.Core.Secrets;

public static class StartupHook
{
    public static void Initialize()
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            SecretStores.HostStore = new FileSecretStore(Environment.GetEnvironmentVariable("ALREFEN_STUB_SECRETS")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Alrefen", "Bridge", "stand-in-secrets"));
        }
    }
}

/// <summary>Stand-in secret store: one file a secret, readable and writable by the user only.</summary>
internal sealed class FileSecretStore(string directory) : ISecretStore
{
    private const UnixFileMode UserOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    public void Save(string name, byte[] value)
    {
        Directory.CreateDirectory(directory, UserOnly | UnixFileMode.UserExecute);
        var path = PathFor(name);
        var temporary = path + ".tmp";
        using (var file = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UserOnly }))
        {
            file.Write(value);
        }

        File.Move(temporary, path, overwrite: true);
    }

    public byte[]? Load(string name) => File.Exists(PathFor(name)) ? File.ReadAllBytes(PathFor(name)) : null;

    public void Delete(string name) => File.Delete(PathFor(name));

    private string PathFor(string name) => Path.Combine(directory, name + ".secret");
}
