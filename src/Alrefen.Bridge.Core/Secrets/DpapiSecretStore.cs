using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Alrefen.Bridge.Core.Secrets;

/// <summary>
/// Windows secret store: each secret is a file under the user-profile directory, protected with
/// DPAPI at CurrentUser scope (no additional entropy). Only the same Windows user on the same
/// machine can read it back, and nothing secret lands on disk in plaintext.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : ISecretStore
{
    private readonly string _directory;

    /// <param name="directory">Override the directory; defaults to
    /// <c>%LOCALAPPDATA%\Alrefen\Bridge\secrets</c>.</param>
    public DpapiSecretStore(string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Alrefen",
            "Bridge",
            "secrets");
    }

    public void Save(string name, byte[] value)
    {
        // This runs on every save, so a removed directory is recreated.
        Directory.CreateDirectory(_directory);
        var protectedData = ProtectedData.Protect(value, optionalEntropy: null, DataProtectionScope.CurrentUser);
        // Any existing file is replaced. The name becomes part of the file path, so it must be
        // usable as a file name.
        File.WriteAllBytes(PathFor(name), protectedData);
    }

    public byte[]? Load(string name)
    {
        var path = PathFor(name);
        if (!File.Exists(path))
        {
            return null;
        }

        // Only a missing file gives null. A file protected by another user or machine makes
        // Unprotect throw a CryptographicException.
        return ProtectedData.Unprotect(File.ReadAllBytes(path), optionalEntropy: null, DataProtectionScope.CurrentUser);
    }

    public void Delete(string name)
    {
        var path = PathFor(name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private string PathFor(string name) => Path.Combine(_directory, name + ".bin");
}
