/*
 * Decides whether this process can load a token library: the path must be absolute, the file must
 * exist, and on macOS the file's Mach-O architectures must include the process architecture. The
 * one-argument Check passes in the real OS and process architecture, while the three-argument
 * overload accepts any values. On other systems any existing absolute file is reported Compatible
 * without its content being read. Describe turns a result into a message and, for
 * WrongArchitecture, reads the file again to name the architectures it found.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Alrefen.Bridge.Core.Signing.Pkcs11;

/// <summary>
/// Whether a token's library can actually be loaded by this process — mostly about CPU
/// architecture.
/// </summary>
public static partial class Pkcs11ModuleCompatibility
{
    /// <summary>
    /// Add recognises only these two CPU types; every other type is ignored.
    /// </summary>
    private const uint CpuTypeX86_64 = 0x0100_0007;
    private const uint CpuTypeArm64 = 0x0100_000C;

    /// <summary>
    /// Validate a token library by its path and, on macOS, its architectures: a library the
    /// process loads must be an absolute path that exists on this machine.
    /// </summary>
    public static Pkcs11ModuleCheck Check(string path)
        => Check(path, OperatingSystem.IsMacOS(), RuntimeInformation.ProcessArchitecture);

    /// <summary>
    /// The checks run in a fixed order, so a relative path returns NotAbsolute before the file
    /// system is touched.
    /// </summary>
    public static Pkcs11ModuleCheck Check(string path, bool isMacOs, Architecture processArchitecture)
    {
        if (!Path.IsPathFullyQualified(path))
        {
            return Pkcs11ModuleCheck.NotAbsolute;
        }
        if (!File.Exists(path))
        {
            return Pkcs11ModuleCheck.NotFound;
        }
        if (!isMacOs)
        {
            return Pkcs11ModuleCheck.Compatible;
        }
        var architectures = ReadMachOArchitectures(path);
        // A null result, meaning no architecture set could be read from the file, is reported as
        // NotALibrary.
        if (architectures is null)
        {
            return Pkcs11ModuleCheck.NotALibrary;
        }
        // For example, a library with only {X64} checked by an Arm64 process returns
        // WrongArchitecture.
        return architectures.Contains(processArchitecture)
            ? Pkcs11ModuleCheck.Compatible
            : Pkcs11ModuleCheck.WrongArchitecture;
    }

    /// <summary>A line for the CLI / diagnostics.</summary>
    public static string Describe(Pkcs11ModuleCheck check, string path) => check switch
    {
        Pkcs11ModuleCheck.Compatible => path + ": OK",
        Pkcs11ModuleCheck.NotAbsolute => path + ": the path must be absolute",
        Pkcs11ModuleCheck.NotFound => path + ": file not found",
        Pkcs11ModuleCheck.NotALibrary => path + ": not a macOS library (.dylib)",
        Pkcs11ModuleCheck.WrongArchitecture =>
            $"{path}: this token library is built for {DescribeArchitectures(path)} only, but this copy of " +
            $"Alrefen Bridge runs as {RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}. " +
            $"Install the vendor's Apple Silicon (universal) version of the token software, or use the Intel (x64) " +
            $"download of Alrefen Bridge, which runs under Rosetta 2 and can load Intel-only libraries.",
        _ => $"{path}: {check}",
    };

    /// <summary>
    /// A null or empty set, for example from a file whose CPU types are all unrecognised, is
    /// described as "another processor type". X64 is shown as "Intel (x86_64)" and Arm64 as
    /// "arm64".
    /// </summary>
    private static string DescribeArchitectures(string path)
    {
        var found = ReadMachOArchitectures(path);
        return found is { Count: > 0 }
            ? string.Join(" + ", found.Select(a => a == Architecture.X64 ? "Intel (x86_64)" : a.ToString().ToLowerInvariant()))
            : "another processor type";
    }

    // ---- Mach-O / fat header reader -------------------------------------------------------

    private static void Add(HashSet<Architecture> set, uint cpuType)
    {
        // A value matching neither constant leaves the set unchanged.
        if (cpuType == CpuTypeX86_64)
        {
            set.Add(Architecture.X64);
        }
        else if (cpuType == CpuTypeArm64)
        {
            set.Add(Architecture.Arm64);
        }
    }
}
