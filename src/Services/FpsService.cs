using System;
using System.IO;

namespace EvlaTra.Launcher.Services;

/// <summary>
/// Patches the frame-rate cap literal compiled into pre-CU clients.
/// Each patch writes a timestamped backup next to the executable so the
/// previous file can be restored.
/// </summary>
public static class FpsService
{
    public static bool LooksLikePreCuFpsPatchable(string exePath)
    {
        if (!File.Exists(exePath))
        {
            return false;
        }

        byte[] exe = File.ReadAllBytes(exePath);
        return FindPatchSite(exe) >= 0;
    }

    /// <summary>
    /// Returns true without writing when the stored float already equals fps within 0.0009, so
    /// repeated calls add no backups.
    /// </summary>
    public static bool PatchFpsLimitPreCu(string exePath, float fps = 144f)
    {
        // A cap outside the range FindPatchSite accepts would leave the store unrecognisable, so
        // later patches could not find it again.
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath) || !(fps >= 1.0f && fps <= 300.0f))
        {
            return false;
        }

        byte[] exe = File.ReadAllBytes(exePath);
        int imm = FindPatchSite(exe);
        if (imm < 0)
        {
            return false;
        }

        // The imm32 starts three bytes past the opcode C7 45 94, so valOff is imm + 3.
        int valOff = imm + 3;
        if (valOff + 4 > exe.Length)
        {
            return false;
        }

        float currentValue = BitConverter.ToSingle(exe, valOff);
        if (Math.Abs(currentValue - fps) < 0.0009f)
        {
            return true; // already patched to this value
        }

        byte[] valueBytes = BitConverter.GetBytes(fps);

        // Timestamped backup of the exe before writing.
        string backup = exePath + ".bak_fps_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        // The timestamp has second resolution and overwrite is false, so two patches within the
        // same second throw here.
        File.Copy(exePath, backup, false);

        using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            fs.Position = valOff;
            fs.Write(valueBytes, 0, 4);
            fs.Flush(flushToDisk: true);
        }

        // Re-reads the whole file to confirm the four bytes were written exactly as intended.
        byte[] verify = File.ReadAllBytes(exePath);
        for (int j = 0; j < 4; j++)
        {
            if (verify[valOff + j] != valueBytes[j])
            {
                return false;
            }
        }

        return true;
    }

    // Instruction that directly follows the cap store:
    //    C6 45 98 01       mov byte [rbp-0x68], 1
    private static readonly byte[] SigTail = new byte[] { 0xC6, 0x45, 0x98, 0x01 };

    // Locates C7 45 94 imm32 (mov dword [rbp-0x6C], imm32) that is followed
    // by SigTail and whose immediate is a float in [1.0, 300.0].
    // Returns the instruction offset, or -1 when none matches.
    private static int FindPatchSite(byte[] data)
    {
        // The upper bound keeps the 7-byte instruction plus the 4-byte tail within the array.
        for (int i = 0; i <= data.Length - (7 + SigTail.Length); i++)
        {
            if (data[i] != 0xC7 || data[i + 1] != 0x45 || data[i + 2] != 0x94)
            {
                continue;
            }

            bool ok = true;
            for (int j = 0; j < SigTail.Length; j++)
            {
                if (data[i + 7 + j] != SigTail[j])
                {
                    ok = false;
                    break;
                }
            }

            if (!ok)
            {
                continue;
            }

            float val = BitConverter.ToSingle(data, i + 3);
            // The range check rejects matching byte patterns whose immediate is not a plausible
            // frame cap.
            if (float.IsFinite(val) && val >= 1.0f && val <= 300.0f)
            {
                return i;
            }
        }

        return -1;
    }

    public static bool RestoreLatestBackup(string exePath)
    {
        try
        {
            string dir = Path.GetDirectoryName(exePath)!;
            string name = Path.GetFileName(exePath);
            // The yyyyMMdd_HHmmss suffix sorts lexically by time, so after the reverse baks[0] is
            // the newest backup.
            string[] baks = Directory.GetFiles(dir, name + ".bak_fps_*", SearchOption.TopDirectoryOnly);
            Array.Sort(baks, StringComparer.OrdinalIgnoreCase);
            Array.Reverse(baks);

            if (baks.Length == 0)
            {
                return false;
            }

            File.Copy(baks[0], exePath, true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
