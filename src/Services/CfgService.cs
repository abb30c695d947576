/*
 * Reads, edits and writes the game client's line-based .cfg text. LoadCfg returns a file's
 * contents in a StringBuilder, the key and section helpers split that text into lines, rewrite
 * them and hand the caller a new builder through ref, and SaveCfg writes the result back through a
 * temporary file. ApplyDefaults and ApplyDefaultsAll set camera, vsync and frame-cap keys in
 * user.cfg and options.cfg files under an install folder, while ApplyLoginTargets and
 * ApplyLoginCredentials point login configs at a host and port and write or remove stored login
 * values. The helpers only change text in memory, so each edit has to sit between a LoadCfg and a
 * SaveCfg on the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EvlaTra.Launcher.Models;

namespace EvlaTra.Launcher.Services;

public static class CfgService
{
    /// <summary>
    /// Returns an empty builder both when the file is missing and when any read error occurs, so
    /// callers can't tell a missing file from an unreadable or empty one. FileShare.ReadWrite lets
    /// the read succeed while another process has the file open for writing, and BOM detection
    /// decodes BOM-marked files correctly, with UTF-8 as the default.
    /// </summary>
    public static StringBuilder LoadCfg(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new StringBuilder();

            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return new StringBuilder(sr.ReadToEnd());
        }
        catch
        {
            return new StringBuilder();
        }
    }

    /// <summary>
    /// Writes to path + ".tmp" first and then swaps that file in, so a failure part-way through the
    /// write leaves the old file intact. On any exception it falls back to writing the target
    /// directly, and if that also fails the change is dropped without notice. Output is UTF-8
    /// without a byte order mark.
    /// </summary>
    public static void SaveCfg(string path, StringBuilder sb)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            // GetDirectoryName gives an empty string for a bare file name, and then nothing is
            // created and the current directory is used.
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            string tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));

            if (File.Exists(path))
            {
                // first-time backup only
                string firstBak = path + ".bak";
                // The .bak is created only when none exists yet, so it keeps the file as it stood
                // before the first save and later saves never overwrite it. A failed copy is
                // ignored so it can't block the save.
                if (!File.Exists(firstBak))
                {
                    try { File.Copy(path, firstBak, overwrite: false); }
                    catch { }
                }

                // File.Replace needs the target to exist, which is why a new file goes through the
                // Move branch instead.
                File.Replace(tmp, path, null);
            }
            else
            {
                // If the target appeared after the Exists check, Move throws and the catch below
                // writes the file directly.
                File.Move(tmp, path);
            }
        }
        catch
        {
            try { File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false)); }
            catch { }
        }
    }

    /// <summary>
    /// Rewrites every uncommented line starting with key= anywhere in the text, whatever its
    /// section, comparing case-insensitively after trimming and keeping the line's leading
    /// whitespace. The key is written with the argument's spelling, so "  MaxFps=60" with key
    /// "maxFPS" and value "144" becomes "  maxFPS=144". When no line matches, key=value is added as
    /// a new last line.
    /// </summary>
    public static void SetKey(ref StringBuilder sb, string key, string value)
    {
        var lines = sb.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();

        bool found = false;
        for (int i = 0; i < lines.Count; i++)
        {
            var raw = lines[i];
            var t = raw.Trim();
            // Lines beginning with //, ; or # are treated as comments and never match, so a
            // commented-out key is left alone and a fresh line is written.
            if (t.StartsWith("//") || t.StartsWith(";") || t.StartsWith("#")) continue;

            // The = must follow the key directly, so "maxFPS = 60" does not match, while
            // "maxFPSx=1" is not taken for "maxFPS".
            if (t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                int indent = raw.Length - raw.TrimStart().Length;
                string prefix = indent > 0 ? raw.Substring(0, indent) : string.Empty;

                // Preserve the original indentation instead of wiping it out
                lines[i] = prefix + key + "=" + value;
                found = true;
            }
        }

        // Text ending in a newline splits into a trailing empty entry, so "a=1\n" becomes "a=1",
        // "", and the new key lands after that blank line.
        if (!found)
            lines.Add(key + "=" + value);

        // The lines are rejoined with Environment.NewLine, so a file that used bare "\n" is
        // written back with the platform's line ending.
        sb = new StringBuilder(string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Deletes every uncommented key= line in any section. The loop walks backwards so that
    /// RemoveAt does not shift lines that have not been checked yet.
    /// </summary>
    private static void RemoveKey(ref StringBuilder sb, string key)
    {
        var lines = sb.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();

        for (int i = lines.Count - 1; i >= 0; i--)
        {
            var raw = lines[i];
            var t = raw.Trim();
            if (t.StartsWith("//") || t.StartsWith(";") || t.StartsWith("#")) continue;

            if (t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                lines.RemoveAt(i);
        }

        sb = new StringBuilder(string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Uses the first header equal to [sectionName], ignoring case, and ends the section at the
    /// next line shaped like a header, or at the end of the text. A key found inside the section is
    /// rewritten with its indentation kept. A missing key is inserted at the section end, and a
    /// missing section is appended with the key.
    /// </summary>
    private static void EnsureIniKeyInSection(ref StringBuilder sb, string sectionName, string key, string value)
    {
        var lines = sb.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();

        int sectionStart = -1;
        int sectionEnd = lines.Count;
        string sectionHeader = "[" + sectionName + "]";
        
        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            // The check runs on the trimmed line, so indented headers count, but "[ClientGame] ;
            // note" fails the EndsWith test and is not treated as a header.
            if (t.StartsWith("[") && t.EndsWith("]") && string.Equals(t, sectionHeader, StringComparison.OrdinalIgnoreCase))
            {
                sectionStart = i;
                sectionEnd = lines.Count;
                for (int j = i + 1; j < lines.Count; j++)
                {
                    var t2 = lines[j].Trim();
                    if (t2.StartsWith("[") && t2.EndsWith("]"))
                    {
                        sectionEnd = j;
                        break;
                    }
                }
                break;
            }
        }

        if (sectionStart == -1)
        {
            // For "a=1" this adds a blank separator, then the header, then the key, giving three
            // new lines. Empty text splits into a single empty string, which already counts as
            // blank, so no separator is added.
            if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines.Last()))
                lines.Add("");

            lines.Add(sectionHeader);
            lines.Add(key + "=" + value);
        }
        else
        {
            bool found = false;
            for (int i = sectionStart + 1; i < sectionEnd; i++)
            {
                var raw = lines[i];
                var t = raw.Trim();
                if (t.StartsWith("//") || t.StartsWith("#") || t.StartsWith(";")) continue;

                if (t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                {
                    int indent = raw.Length - raw.TrimStart().Length;
                    string prefix = indent > 0 ? raw.Substring(0, indent) : string.Empty;

                    // Preserve the original indentation instead of wiping it out
                    lines[i] = prefix + key + "=" + value;
                    found = true;
                }
            }

            // Example: for lines [A], x=1, "", [B], sectionEnd is 3, so y=1 goes after the blank
            // line and just before [B]. When the section runs to the end of the text, sectionEnd
            // equals Count and Insert appends.
            if (!found)
            {
                // Insert right before the end of the section
                lines.Insert(sectionEnd, key + "=" + value);
            }
        }

        sb = new StringBuilder(string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Uses the same section lookup as EnsureIniKeyInSection, but removes only the first
    /// uncommented matching key line in that section and then stops.
    /// </summary>
    private static void RemoveIniKeyInSection(ref StringBuilder sb, string sectionName, string key)
    {
        var lines = sb.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();

        int sectionStart = -1;
        int sectionEnd = lines.Count;
        string sectionHeader = "[" + sectionName + "]";

        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            if (t.StartsWith("[") && t.EndsWith("]") && string.Equals(t, sectionHeader, StringComparison.OrdinalIgnoreCase))
            {
                sectionStart = i;
                sectionEnd = lines.Count;
                for (int j = i + 1; j < lines.Count; j++)
                {
                    var t2 = lines[j].Trim();
                    if (t2.StartsWith("[") && t2.EndsWith("]"))
                    {
                        sectionEnd = j;
                        break;
                    }
                }
                break;
            }
        }

        // Returning here leaves the caller's builder unchanged.
        if (sectionStart == -1) return;

        for (int i = sectionStart + 1; i < sectionEnd; i++)
        {
            var t = lines[i].Trim();
            if (t.StartsWith("//") || t.StartsWith("#") || t.StartsWith(";")) continue;

            if (t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                lines.RemoveAt(i);
                break;
            }
        }

        sb = new StringBuilder(string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Deletes the first section whose trimmed header equals [sectionName], ignoring case, from the
    /// header up to the line before the next header, or to the end of the text. Example: for lines
    /// [A], a=1, [LoginServer], x=1, [B], start is 2 and end is 4, which leaves [A], a=1, [B].
    /// </summary>
    private static void RemoveIniSection(ref StringBuilder sb, string sectionName)
    {
        var lines = sb.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();

        string header = "[" + sectionName + "]";
        int start = lines.FindIndex(line =>
            string.Equals(line.Trim(), header, StringComparison.OrdinalIgnoreCase));

        if (start < 0)
            return;

        int end = start + 1;
        for (; end < lines.Count; end++)
        {
            string trimmed = lines[end].Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                break;
        }

        lines.RemoveRange(start, end - start);

        // Collapse possible extra blank line left behind.
        while (start < lines.Count - 1 &&
               string.IsNullOrWhiteSpace(lines[start]) &&
               string.IsNullOrWhiteSpace(lines[start + 1]))
        {
            lines.RemoveAt(start);
        }

        sb = new StringBuilder(string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Acts only on paths whose name ends in user.cfg or options.cfg, ignoring case, so a name like
    /// "myuser.cfg" also qualifies. A missing file is created. Keys are first set per section, and
    /// then SetKey or RemoveKey repeats the frame-cap and vsync changes for matching lines in any
    /// section.
    /// </summary>
    public static void ApplyDefaults(string cfgPath, int maxFps = 144, bool applyFpsLimit = true)
    {
        bool isUserCfg =
            cfgPath.EndsWith("user.cfg", StringComparison.OrdinalIgnoreCase);

        bool isOptionsCfg =
            cfgPath.EndsWith("options.cfg", StringComparison.OrdinalIgnoreCase);

        if (!isUserCfg && !isOptionsCfg)
            return;

        // The number comes from ServerEntry.NormalizeFpsLimit and is written as plain digits.
        int effectiveFps = ServerEntry.NormalizeFpsLimit(maxFps);

        string effectiveFpsText =
            effectiveFps.ToString();

        var sb = File.Exists(cfgPath)
            ? LoadCfg(cfgPath)
            : new StringBuilder();

        // A new file starts as "[ClientGame]" and "[ClientGraphics]" on consecutive lines, so the
        // ClientGame keys are inserted between the two headers.
        if (!File.Exists(cfgPath))
        {
            sb.AppendLine("[ClientGame]");
            sb.AppendLine("[ClientGraphics]");
        }

        // Camera distance tuning: wider follow range and more initial distance.
        EnsureIniKeyInSection(ref sb, "ClientGame", "freeChaseCameraMaximumZoom", "5");
        EnsureIniKeyInSection(ref sb, "ClientGame", "freeChaseCameraZoom", "3");
        EnsureIniKeyInSection(ref sb, "ClientGame", "useNewCamera", "0");
        // When the cap is turned off, five spellings of a frame-cap key are removed from
        // [ClientGame], and the second block removes them from every section.
        if (applyFpsLimit)
            EnsureIniKeyInSection(ref sb, "ClientGame", "maxFPS", effectiveFpsText);
        else
        {
            RemoveIniKeyInSection(ref sb, "ClientGame", "maxFPS");
            RemoveIniKeyInSection(ref sb, "ClientGame", "maxFps");
            RemoveIniKeyInSection(ref sb, "ClientGame", "maxFrameRate");
            RemoveIniKeyInSection(ref sb, "ClientGame", "targetFPS");
            RemoveIniKeyInSection(ref sb, "ClientGame", "limitFps");
        }

        EnsureIniKeyInSection(ref sb, "ClientGraphics", "disableVSync", "1");
        // The maxFPS line set in [ClientGame] above already matches, so SetKey rewrites it in
        // place rather than appending, and maxFPS lines in other sections get the same value.
        if (applyFpsLimit)
            SetKey(ref sb, "maxFPS", effectiveFpsText);
        else
        {
            RemoveKey(ref sb, "maxFPS");
            RemoveKey(ref sb, "maxFps");
            RemoveKey(ref sb, "maxFrameRate");
            RemoveKey(ref sb, "targetFPS");
            RemoveKey(ref sb, "limitFps");
        }
        SetKey(ref sb, "disableVSync", "1");

        SaveCfg(cfgPath, sb);
    }

    /// <summary>
    /// Skips a blank or missing folder. Candidate paths are de-duplicated ignoring case because the
    /// fixed list and the recursive profiles scan overlap. Fixed candidates that don't exist are
    /// created by ApplyDefaults, and each file has its own try block so that one failure does not
    /// stop the others.
    /// </summary>
    public static void ApplyDefaultsAll(string installDir, int maxFps = 144, bool applyFpsLimit = true)
    {
        if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
            return;

        foreach (var cfgPath in EnumerateCfgTargets(installDir).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Only names ending in user.cfg or options.cfg pass, so the other fixed names in
                // EnumerateCfgTargets are skipped here.
                string lower = cfgPath.ToLowerInvariant();

                if (!lower.EndsWith("user.cfg") &&
                    !lower.EndsWith("options.cfg"))
                {
                    continue;
                }

                ApplyDefaults(cfgPath, maxFps, applyFpsLimit);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// For each path relative to installDir, this makes a one-time .bak copy and then writes the
    /// host and port according to the file name. The six known names get loginServerAddress0 and
    /// loginServerPort0 under [ClientGame], and any other name gets bare loginServerAddress and
    /// loginServerPort lines through SetKey. A listed file that does not exist is created.
    /// </summary>
    public static void ApplyLoginTargets(string installDir, IEnumerable<string> cfgFiles, string host, int port)
    {
        if (string.IsNullOrWhiteSpace(installDir) || cfgFiles == null)
            return;

        if (string.IsNullOrWhiteSpace(host) || port <= 0)
            return;

        foreach (var cfgRel in cfgFiles)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(cfgRel))
                    continue;

                // Path.Combine returns cfgRel unchanged when it is already rooted.
                string cfgPath = Path.Combine(installDir, cfgRel);
                string fileName = Path.GetFileName(cfgPath).ToLowerInvariant();

                try
                {
                    if (File.Exists(cfgPath))
                    {
                        string bak = cfgPath + ".bak";
                        // This uses the same .bak name as SaveCfg, so whichever runs first makes
                        // the backup and the other skips it.
                        if (!File.Exists(bak))
                        {
                            string? bakDir = Path.GetDirectoryName(bak);
                            if (!string.IsNullOrWhiteSpace(bakDir))
                                Directory.CreateDirectory(bakDir);

                            File.Copy(cfgPath, bak, overwrite: false);
                        }
                    }
                }
                catch
                {
                }

                // The match uses only the lower-cased file name, so the same name in any subfolder
                // is treated alike.
                if (fileName == "swgemu_login.cfg")
                {
                    var sb = LoadCfg(cfgPath);
                    EnsureIniKeyInSection(ref sb, "ClientGame", "loginServerAddress0", host);
                    EnsureIniKeyInSection(ref sb, "ClientGame", "loginServerPort0", port.ToString());
                    SaveCfg(cfgPath, sb);
                    continue;
                }

                if (fileName == "swgemu.cfg" ||
                    fileName == "swgemu_live.cfg" ||
                    fileName == "swgemu_preload.cfg" ||
                    fileName == "swg_live.cfg" ||
                    fileName == "login.cfg")
                {
                    var sb = LoadCfg(cfgPath);

                    // Prevent bad custom .cfg files from winning at the end of profile-loaded config.
                    if (fileName == "login.cfg")
                        RemoveIniSection(ref sb, "LoginServer");

                    EnsureIniKeyInSection(ref sb, "ClientGame", "loginServerAddress0", host);
                    EnsureIniKeyInSection(ref sb, "ClientGame", "loginServerPort0", port.ToString());
                    SaveCfg(cfgPath, sb);
                    continue;
                }

                // Any other file name falls through to here.
                var sbLegacy = LoadCfg(cfgPath);
                SetKey(ref sbLegacy, "loginServerAddress", host);
                SetKey(ref sbLegacy, "loginServerPort", port.ToString());
                SaveCfg(cfgPath, sbLegacy);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Edits a single file: login.cfg when isNge is set, otherwise swgemu_login.cfg, and the first
    /// listed entry when the preferred name is not in the list. When writeCreds is set the three
    /// keys are written, and mirrored into [LoginClient] for NGE; otherwise the same keys are
    /// removed from those sections.
    /// </summary>
    public static void ApplyLoginCredentials(
        string installDir,
        IEnumerable<string> cfgFiles,
        bool isNge,
        string username,
        string password,
        bool autoConnect,
        bool writeCreds)
    {
        if (string.IsNullOrWhiteSpace(installDir))
            return;

        if (cfgFiles == null || !cfgFiles.Any())
            return;

        // Use the first login config we expect to launch with
        var primary = isNge
            ? "login.cfg"
            : "swgemu_login.cfg";

        var cfgRel = cfgFiles.FirstOrDefault(f =>
            f.Equals(primary, StringComparison.OrdinalIgnoreCase))
            ?? cfgFiles.First();

        var cfgPath = Path.Combine(installDir, cfgRel);

        var sb = LoadCfg(cfgPath);

        // An empty builder here means the file was missing, unreadable or empty. Because
        // AppendLine leaves a trailing newline, the text splits into "[ClientGame]" and "", and
        // the keys are inserted after that blank line.
        if (sb.Length == 0)
        {
            sb.AppendLine("[ClientGame]");
        }

        if (writeCreds)
        {
            EnsureIniKeyInSection(ref sb, "ClientGame", "loginClientID", username);
            EnsureIniKeyInSection(ref sb, "ClientGame", "loginClientPassword", password);
            EnsureIniKeyInSection(ref sb, "ClientGame", "autoConnectToLoginServer", autoConnect ? "1" : "0");

            // NGE profiles often read credentials from [LoginClient], not [ClientGame].
            if (isNge)
            {
                EnsureIniKeyInSection(ref sb, "LoginClient", "loginClientID", username);
                EnsureIniKeyInSection(ref sb, "LoginClient", "loginClientPassword", password);
                EnsureIniKeyInSection(ref sb, "LoginClient", "autoConnectToLoginServer", autoConnect ? "1" : "0");
            }
        }
        else
        {
            RemoveIniKeyInSection(ref sb, "ClientGame", "loginClientID");
            RemoveIniKeyInSection(ref sb, "ClientGame", "loginClientPassword");
            RemoveIniKeyInSection(ref sb, "ClientGame", "autoConnectToLoginServer");

            if (isNge)
            {
                RemoveIniKeyInSection(ref sb, "LoginClient", "loginClientID");
                RemoveIniKeyInSection(ref sb, "LoginClient", "loginClientPassword");
                RemoveIniKeyInSection(ref sb, "LoginClient", "autoConnectToLoginServer");
            }
        }

        SaveCfg(cfgPath, sb);
    }

    /// <summary>
    /// Returns without doing anything when the entry, its install folder, host or port is missing
    /// or not positive. When no login files are listed, it targets swgemu_login.cfg and swgemu.cfg.
    /// </summary>
    public static void ApplyServerNetworkToCfg(ServerEntry s)
    {
        try
        {
            if (s == null)
                return;

            if (string.IsNullOrWhiteSpace(s.InstallDir))
                return;

            if (string.IsNullOrWhiteSpace(s.LoginHost) || s.LoginPort <= 0)
                return;

            var cfgFiles =
                (s.LoginCfgFiles != null && s.LoginCfgFiles.Count > 0)
                    ? s.LoginCfgFiles
                    : new List<string> { "swgemu_login.cfg", "swgemu.cfg" };

            ApplyLoginTargets(
                s.InstallDir,
                cfgFiles,
                s.LoginHost,
                s.LoginPort
            );
        }
        catch
        {
            // Never let cfg patching crash launch, scan, or install actions.
        }
    }

    /// <summary>
    /// Returns the fixed candidate paths whether or not they exist, followed by every .cfg found
    /// under profiles at any depth. The list can hold duplicates, and a failed scan drops only the
    /// scanned part.
    /// </summary>
    private static IEnumerable<string> EnumerateCfgTargets(string installDir)
    {
        var results =
            new List<string>();

        var rootTargets =
            new[]
            {
                Path.Combine(installDir, "user.cfg"),
                Path.Combine(installDir, "options.cfg"),

                Path.Combine(installDir, "swgemu.cfg"),
                Path.Combine(installDir, "swgemu_live.cfg"),
                Path.Combine(installDir, "swg_live.cfg"),
                Path.Combine(installDir, "swgemu_preload.cfg"),
                Path.Combine(installDir, "login.cfg"),

                Path.Combine(
                    installDir,
                    "profiles",
                    "default",
                    "user.cfg"),

                Path.Combine(
                    installDir,
                    "profiles",
                    "default",
                    "options.cfg")
            };

        results.AddRange(rootTargets);

        try
        {
            string profilesDir =
                Path.Combine(
                    installDir,
                    "profiles");

            if (Directory.Exists(profilesDir))
            {
                results.AddRange(
                    Directory.GetFiles(
                        profilesDir,
                        "*.cfg",
                        SearchOption.AllDirectories));
            }
        }
        catch
        {
        }

        return results;
    }

    /// <summary>
    /// Frame and camera defaults are applied first, and the login host and port second, using the
    /// entry's FpsLimit and FpsOn values.
    /// </summary>
    public static void ReapplyPatchesAfterScan(ServerEntry? s)
    {
        if (s == null || string.IsNullOrWhiteSpace(s.InstallDir)) return;
        ApplyDefaultsAll(s.InstallDir, s.FpsLimit, s.FpsOn);
        ApplyServerNetworkToCfg(s);
    }
}
