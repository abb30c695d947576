/*
 * Reads and sets the large-address-aware bit in a PE executable's COFF Characteristics field. Both
 * methods follow the e_lfanew pointer at offset 60 to the PE header and read the 16-bit field 22
 * bytes past it. The setter keeps a one-time .bak_laa copy and writes only when the bit actually
 * changes.
 */
using System.IO;

namespace EvlaTra.Launcher.Services;

public static class PeUtil
{
    /// <summary>
    /// Only this bit is changed; all other Characteristics bits are written back as read.
    /// </summary>
    private const ushort IMAGE_FILE_LARGE_ADDRESS_AWARE = 0x0020;

    public static bool IsLargeAddressAware(string exePath)
    {
        using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var r = new BinaryReader(fs);

        fs.Position = 60;
        int peHeaderOffset = r.ReadInt32();
        // A zero or negative pointer is rejected; a pointer past the end of the file fails at the
        // read instead.
        if (peHeaderOffset <= 0) throw new InvalidDataException("Invalid PE header (e_lfanew).");

        // Skips the 4-byte signature and 18 bytes of COFF header to reach Characteristics.
        fs.Position = peHeaderOffset + 4 + 18;
        ushort characteristics = r.ReadUInt16();
        return (characteristics & IMAGE_FILE_LARGE_ADDRESS_AWARE) != 0;
    }

    public static void SetLargeAddressAware(string exePath, bool enable)
    {
        if (!File.Exists(exePath)) throw new FileNotFoundException("EXE not found", exePath);

        string backup = exePath + ".bak_laa";
        // The backup is made before the file is opened for writing and is never replaced, so it
        // holds the file as first seen.
        if (!File.Exists(backup))
            File.Copy(exePath, backup, overwrite: false);

        // FileShare.None keeps other handles out during the read-modify-write.
        using var fs = new FileStream(exePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        using var r = new BinaryReader(fs);
        using var w = new BinaryWriter(fs);

        fs.Position = 60;
        int peHeaderOffset = r.ReadInt32();
        if (peHeaderOffset <= 0) throw new InvalidDataException("Invalid PE header (e_lfanew).");

        fs.Position = peHeaderOffset + 4 + 18;
        long pos = fs.Position;

        ushort current = r.ReadUInt16();
        ushort updated = enable ? (ushort)(current | IMAGE_FILE_LARGE_ADDRESS_AWARE)
                                : (ushort)(current & ~IMAGE_FILE_LARGE_ADDRESS_AWARE);

        // If the value is unchanged nothing is written, so re-running on an already patched exe
        // leaves it untouched.
        if (updated != current)
        {
            fs.Position = pos;
            w.Write(updated);
            w.Flush();
            // Flush(true) asks the OS to push the change to disk before the handle closes.
            fs.Flush(true);
        }
    }
}
