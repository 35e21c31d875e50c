using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Alrefen.Bridge.Core.Signing.Pkcs11;

public enum Pkcs11ModuleCheck { Compatible, NotAbsolute, NotFound, NotALibrary, WrongArchitecture }

public static partial class Pkcs11ModuleCompatibility
{
    private const uint MachMagic64 = 0xFEED_FACF;
    private const uint MachMagic32 = 0xFEED_FACE;
    private const uint FatMagic = 0xCAFE_BABE;
    private const uint FatMagic64 = 0xCAFE_BABF;
    /// <summary>
    /// Caps the fat entries read. The buffer is 8 + 64 * 32 = 2056 bytes, enough for the widest
    /// table.
    /// </summary>
    private const int MaxFatArchitectures = 64;

    /// <summary>
    /// The architectures a Mach-O file or fat (universal) binary holds, or null when the file is
    /// not a Mach-O library.
    /// </summary>
    public static HashSet<Architecture>? ReadMachOArchitectures(string path)
    {
        byte[] header = new byte[8 + MaxFatArchitectures * 32];
        int read;
        using (var stream = File.OpenRead(path))
        {
            // A single read of up to 2056 bytes. A shorter file returns fewer bytes without
            // throwing.
            read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        }

        // Under 8 bytes cannot hold the magic plus the cputype or entry count.
        if (read < 8)
        {
            return null;
        }

        var set = new HashSet<Architecture>();
        uint magicBig = BinaryPrimitives.ReadUInt32BigEndian(header);
        uint magicLittle = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // A thin header may be in either byte order, so both readings of the magic are tried. The
        // cputype at offset 4 is read in the matching order.
        if (magicLittle is MachMagic64 or MachMagic32)
        {
            Add(set, BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)));
            return set;
        }

        if (magicBig is MachMagic64 or MachMagic32)
        {
            Add(set, BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4)));
            return set;
        }

        // The fat magic is only checked big-endian.
        if (magicBig is not (FatMagic or FatMagic64))
        {
            return null;
        }

        // fat headers are big-endian: nfat_arch, then fat_arch (20 bytes) or fat_arch_64 (32 bytes)
        uint count = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
        int entrySize = magicBig == FatMagic ? 20 : 32;
        // An empty, oversized or truncated table is refused. For example, 3 fat_arch_64 entries
        // need 8 + 3 * 32 = 104 bytes.
        if (count == 0 || count > MaxFatArchitectures || read < 8 + count * entrySize)
        {
            return null;
        }

        for (int i = 0; i < count; i++)
        {
            // The cputype is the first field of each entry.
            Add(set, BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8 + i * entrySize)));
        }

        return set;
    }
}
