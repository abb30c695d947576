/*
 * Formats byte counts, transfer rates and remaining times as short display strings.
 */
using System;

namespace EvlaTra.Launcher.Utils
{
    public static class Pretty
    {
        public static string Bytes(double value)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            // Divides by 1024 until the value is below 1024 or the unit reaches TB, e.g. 1536
            // gives "1.5 KB".
            int i = 0; while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
            return $"{value:0.##} {units[i]}";
        }
        public static string Rate(double bps) => $"{Bytes(bps)}/s";
        public static string Eta(TimeSpan t)
        {
            // e.g. 3725 seconds gives "1h 2m"; negative spans give "0s".
            if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m";
            if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes}m {t.Seconds}s";
            return $"{Math.Max(0, (int)t.TotalSeconds)}s";
        }
    }
}
