/*
 * Finds the game client executable in a server's install folder, edits its cfg files and
 * optionally its binary, then starts it. LaunchAsync resolves the executable and runs
 * PatchService, then calls EnsurePatchedAsync. That method writes the login host and port, the
 * remembered username, the large-address-aware flag, a pre-CU FPS patch and cfg defaults. Each of
 * those steps sits in its own try block, so a failed step is skipped and the launch goes on. All
 * cfg edits go through a small INI layer that splits the text into lines, edits the list and joins
 * it back into a StringBuilder passed by ref. Callers therefore read a file once, chain several
 * edits and write it once.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using EvlaTra.Launcher.Models;

namespace EvlaTra.Launcher.Services;

public static class LaunchService
{
    /// <summary>
    /// Applies config and binary patches via PatchService, CfgService and FpsService, then launches the game client.
    /// </summary>
    public static async Task LaunchAsync(ServerEntry server, string username, string password, Action<ScanProgress>? progress = null)
    {
        if (server == null) throw new ArgumentNullException(nameof(server));

        // Only a null server, a missing install folder or a missing executable throws before
        // launch; most later patching failures are swallowed.
        if (string.IsNullOrWhiteSpace(server.InstallDir) || !Directory.Exists(server.InstallDir))
            throw new DirectoryNotFoundException("Install directory not set or does not exist.");

        Report(progress, 5, "Resolving game executable...");
        // A stored ExeName on the entry wins; otherwise the name is guessed from Type or Name.
        var exeName = ResolveExeName(server);
        var exePath = Path.Combine(server.InstallDir, exeName);

        if (!File.Exists(exePath))
        {
            // If the expected file is missing, the other known client name is tried: SWGEmu.exe
            // falls back to SwgClient_r.exe, and any other name, custom ones included, falls back
            // to SWGEmu.exe.
            var alt = exeName.Equals("SWGEmu.exe", StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(server.InstallDir, "SwgClient_r.exe")
                : Path.Combine(server.InstallDir, "SWGEmu.exe");

            if (File.Exists(alt))
                exePath = alt;
            else
            {
                // As a last resort the folder is searched for any of the known client names.
                var guess = TryFindClientExe(server.InstallDir);
                if (!string.IsNullOrEmpty(guess))
                    exePath = guess;
            }
        }

        // The message names the originally resolved name, not the alternates that were tried.
        if (!File.Exists(exePath))
            throw new FileNotFoundException("Game executable not found. Looked for '" + exeName + "' in:\n" + server.InstallDir);

        // Storing the found file name back on the entry lets the next ResolveExeName return it
        // directly; a failure here is ignored.
        try { server.ExeName = Path.GetFileName(exePath); } catch { }

        // Apply config tweaks silently
        Report(progress, 15, "Applying config tweaks...");
        // Runs before EnsurePatchedAsync, and any exception it throws is dropped.
        try { await PatchService.ApplyAsync(server).ConfigureAwait(false); } catch { }

        // Each step inside catches its own errors, so this call is not wrapped here.
        await EnsurePatchedAsync(server, exePath, username);

        Report(progress, 60, "Launching " + Path.GetFileName(exePath) + "...");
        // The working directory is the exe's own folder, so relative paths the client opens
        // resolve against it.
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = Path.GetDirectoryName(exePath),
            UseShellExecute = true
        };

        try
        {
            var proc = Process.Start(psi);
            // A null process counts as failure; the catch below wraps this exception too, giving a
            // message that starts "Launch failed: Failed to start".
            if (proc == null)
                throw new InvalidOperationException("Failed to start the game process.");

            // Progress reaches 100 once the process starts; the method does not wait for it to
            // exit.
            Report(progress, 100, "Game started.");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Launch failed: " + ex.Message, ex);
        }
    }

    private static void Report(Action<ScanProgress>? progress, double pct, string msg)
    {
        // Progress is optional, and the percent is clamped to 0–100, e.g. 120 becomes 100 and -5
        // becomes 0.
        if (progress == null) return;
        progress(new ScanProgress(Math.Max(0, Math.Min(100, pct)), msg));
    }

    private static string ResolveExeName(ServerEntry s)
    {
        // A stored ExeName wins. Otherwise a Type containing "nge" in any case selects
        // SwgClient_r.exe, and anything else selects SWGEmu.exe. Name is used only when Type is
        // null, so an empty Type never falls through to Name.
        if (!string.IsNullOrWhiteSpace(s.ExeName))
            return s.ExeName;

        var type = (s.Type ?? s.Name ?? string.Empty);
        return type.IndexOf("nge", StringComparison.OrdinalIgnoreCase) >= 0
            ? "SwgClient_r.exe"
            : "SWGEmu.exe";
    }

    private static string? TryFindClientExe(string dir)
    {
        // Checks the three known names in fixed order, then lists the top-level .exe files and
        // returns the first whose name matches one of them ignoring case. Returns null when
        // nothing matches or on any IO error.
        try
        {
            var a = Path.Combine(dir, "SWGEmu.exe");
            if (File.Exists(a)) return a;

            var b = Path.Combine(dir, "SwgClient_r.exe");
            if (File.Exists(b)) return b;

            var c = Path.Combine(dir, "SwgClienf_r.exe");
            if (File.Exists(c)) return c;

            foreach (var exe in Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly))
            {
                var fn = Path.GetFileName(exe);
                if (string.Equals(fn, "SWGEmu.exe", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fn, "SwgClient_r.exe", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fn, "SwgClienf_r.exe", StringComparison.OrdinalIgnoreCase))
                    return exe;
            }
        }
        catch { }

        return null;
    }

    private static async Task EnsurePatchedAsync(ServerEntry server, string exePath, string username)
    {
        // ── Write login targets ──
        try
        {
            // Login redirects are written only when the host is set, the port is positive and the
            // install folder exists.
            if (!string.IsNullOrWhiteSpace(server.LoginHost) && server.LoginPort > 0 && !string.IsNullOrWhiteSpace(server.InstallDir) && Directory.Exists(server.InstallDir))
            {
                var loginTargets = GetLoginCfgTargets(server, exePath);
                var cfgFiles = new List<string>();

                // Each entry is trimmed and compared ignoring case. login.cfg and swgemu_login.cfg
                // get dedicated editors, and every other name goes to CfgService in one batch.
                foreach (var file in loginTargets)
                {
                    var f = (file ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(f))
                        continue;

                    var lower = f.ToLowerInvariant();
                    if (lower == "login.cfg")
                    {
                        PatchLoginCfg(Path.Combine(server.InstallDir, f), server.LoginHost, server.LoginPort);
                    }
                    else if (lower == "swgemu_login.cfg")
                    {
                        PatchSwgEmuLoginCfg(Path.Combine(server.InstallDir, f), server.LoginHost, server.LoginPort);
                    }
                    else
                    {
                        cfgFiles.Add(f);
                    }
                }

                if (cfgFiles.Count > 0)
                    CfgService.ApplyLoginTargets(server.InstallDir, cfgFiles, server.LoginHost, server.LoginPort);
            }
        }
        catch { }

        // Username + remember-me only
        try
        {
            if (!string.IsNullOrWhiteSpace(server.InstallDir) && Directory.Exists(server.InstallDir))
            {
                // RememberMe decides whether the username is written or removed. The same target
                // list as the login step is used, so both steps pick from the same file names.
                bool writeUser = server.RememberMe;
                var targets = GetLoginCfgTargets(server, exePath);
                WriteUsernameOnly(server.InstallDir, server.IsNge, targets, writeUser, username ?? "");
            }
        }
        catch { }

        // ── LAA + RAM patch ──
        try
        {
            // The flag is only ever set here; turning RamLAAOn off does not clear it from the exe.
            if (server.RamLAAOn)
            {
                PeUtil.SetLargeAddressAware(exePath, true);
            }

            try
            {
                // The flag is read back after the set, so the log records the file's actual state;
                // the log append has its own catch.
                bool isLargeAddressAware = PeUtil.IsLargeAddressAware(exePath);
                var logs = Helpers.AppPaths.LogsDir;
                try { Directory.CreateDirectory(logs); } catch { }

                var logFile = Path.Combine(logs, "launcher.log");
                var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                File.AppendAllText(logFile, $"[{ts}] LAA={isLargeAddressAware} on {Path.GetFileName(exePath)}{Environment.NewLine}");
            }
            catch { }
        }
        catch { } // never abort launch on LAA failure

        // ── Pre-CU FPS binary patch ──
        try
        {
            if (FpsService.LooksLikePreCuFpsPatchable(exePath))
            {
                // With FpsOn the user's limit is normalized and used; otherwise the binary is
                // patched to 30.
                int preCuTarget = server.FpsOn
                    ? ServerEntry.NormalizeFpsLimit(server.FpsLimit)
                    : 30;
                FpsService.PatchFpsLimitPreCu(exePath, preCuTarget);
            }
        }
        catch { }

        // ── .cfg defaults ──
        try
        {
            if (!string.IsNullOrWhiteSpace(server.InstallDir) && Directory.Exists(server.InstallDir))
            {
                // The limit is normalized even when FpsOn is false, in which case
                // StampOptionsAndUserCfg strips cap lines instead of writing them.
                int target = ServerEntry.NormalizeFpsLimit(server.FpsLimit);
                CfgService.ApplyDefaultsAll(server.InstallDir, target, server.FpsOn);
                StampOptionsAndUserCfg(server.InstallDir, target, server.FpsOn);
            }
        }
        catch { }

        // There is no other await in this method, so it completes synchronously.
        await Task.CompletedTask;
    }

    /// <summary>Pick which cfg(s) to write full login redirects into.</summary>
    private static List<string> GetLoginCfgTargets(ServerEntry server, string exePath)
    {
        // An explicit list on the entry is copied, so the caller's changes to the result do not
        // touch the stored list.
        if (server.LoginCfgFiles != null && server.LoginCfgFiles.Count > 0)
            return new List<string>(server.LoginCfgFiles);

        // NGE detection here uses Type or the exe file name, not Name as ResolveExeName does.
        if ((!string.IsNullOrWhiteSpace(server.Type) && server.Type.IndexOf("nge", StringComparison.OrdinalIgnoreCase) >= 0) ||
            string.Equals(Path.GetFileName(exePath), "SwgClient_r.exe", StringComparison.OrdinalIgnoreCase))
        {
            // NGE clients: patch both login.cfg and swg_live.cfg so whichever the client reads picks up the login server.
            return new List<string> { "login.cfg", "swg_live.cfg", "swgemu_preload.cfg", "swgemu.cfg" };
        }

        // Default set: swgemu_login.cfg goes to PatchSwgEmuLoginCfg and the other three go to
        // CfgService.
        return new List<string> { "swgemu_login.cfg", "swgemu.cfg", "swgemu_live.cfg", "swgemu_preload.cfg" };
    }

    /// <summary>Patch login.cfg: drop [LoginServer] and set the login server in [ClientGame]. [LoginClient] is left intact.</summary>
    private static void PatchLoginCfg(string path, string host, int port)
    {
        try
        {
            // Reads the file, or starts from a bare [ClientGame] header if it is missing. Then
            // removes [LoginServer], sets the address and port keys and writes the result back;
            // all errors are swallowed. The backup is taken before any edit, and only the first
            // one is ever kept.
            SafeBackup(path);

            var sb = new StringBuilder();
            if (File.Exists(path))
            {
                sb.Append(File.ReadAllText(path));
            }
            else
            {
                sb.AppendLine("[ClientGame]");
            }

            // Drops the whole [LoginServer] block, from its header to the line before the next
            // header, before the address keys are set.
            RemoveIniSection(ref sb, "LoginServer");

            // A matching key in [ClientGame] is rewritten in place; otherwise it is inserted at
            // the end of that section.
            EnsureIniKeyInSection(ref sb, "ClientGame", "loginServerAddress0", host);
            EnsureIniKeyInSection(ref sb, "ClientGame", "loginServerPort0", port.ToString());

            var parentDir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parentDir) && !Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            File.WriteAllText(path, sb.ToString());
        }
        catch { }
    }

    /// <summary>swgemu_login.cfg — the pre-CU fallback. Keep [LoginClient] intact.</summary>
    private static void PatchSwgEmuLoginCfg(string path, string host, int port)
    {
        try
        {
            // Works like PatchLoginCfg but leaves every section in place, only setting address and
            // port under [ClientGame].
            SafeBackup(path);

            var sb = new StringBuilder();
            if (File.Exists(path))
            {
                sb.Append(File.ReadAllText(path));
            }
            else
            {
                sb.AppendLine("[ClientGame]");
            }

            EnsureIniKeyInSection(ref sb, "ClientGame", "loginServerAddress0", host);
            EnsureIniKeyInSection(ref sb, "ClientGame", "loginServerPort0", port.ToString());

            var parentDir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parentDir) && !Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            File.WriteAllText(path, sb.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Rewrite the username line in login.cfg or swgemu_login.cfg (or the first
    /// candidate file). Stored password and auto-connect keys are removed; other
    /// values are preserved. The username is written only when remember-me is on,
    /// otherwise it is removed.
    /// </summary>
    private static void WriteUsernameOnly(string installDir, bool isNge, List<string> possibleFiles, bool writeUsername, string username)
    {
        // With no candidate files nothing is written. The primary file (login.cfg for NGE,
        // swgemu_login.cfg otherwise) is used only if it appears in the list; otherwise the first
        // entry is used, e.g. an explicit list ["custom.cfg"] sends the username to custom.cfg.
        if (possibleFiles == null || possibleFiles.Count == 0) return;
        string primary = isNge ? "login.cfg" : "swgemu_login.cfg";
        string target = possibleFiles.Exists(f => string.Equals(f, primary, StringComparison.OrdinalIgnoreCase))
            ? Path.Combine(installDir, primary)
            : Path.Combine(installDir, possibleFiles[0]);

        try
        {
            var sb = new StringBuilder();
            if (File.Exists(target))
                sb.Append(File.ReadAllText(target));
            else
                sb.AppendLine("[ClientGame]");

            // The backup is taken after the read but before the write, so on the first run it
            // holds the pre-edit content.
            SafeBackup(target);

            // Remove stored password and auto-connect keys
            RemoveIniKeyInSection(ref sb, "ClientGame", "loginClientPassword");
            RemoveIniKeyInSection(ref sb, "ClientGame", "autoConnectToLoginServer");
            // Both sections are cleared, and each call removes only the first matching line in its
            // section.
            RemoveIniKeyInSection(ref sb, "LoginClient", "loginClientPassword");
            RemoveIniKeyInSection(ref sb, "LoginClient", "autoConnectToLoginServer");

            if (writeUsername)
            {
                EnsureIniKeyInSection(ref sb, "ClientGame", "loginClientID", username);
                // Only NGE also gets the ID under [LoginClient]; the removal branch clears both
                // sections regardless of isNge.
                if (isNge)
                    EnsureIniKeyInSection(ref sb, "LoginClient", "loginClientID", username);
            }
            else
            {
                RemoveIniKeyInSection(ref sb, "ClientGame", "loginClientID");
                RemoveIniKeyInSection(ref sb, "LoginClient", "loginClientID");
            }

            var parentDir = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(parentDir) && !Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            File.WriteAllText(target, sb.ToString());
        }
        catch { }
    }

    /// <summary>Write .bak once — never overwrite if a backup already exists.</summary>
    private static void SafeBackup(string path)
    {
        try
        {
            // A missing source means no backup. An existing .bak is never replaced, so it keeps
            // the oldest content. Errors are ignored, so the edit that follows can proceed without
            // a backup.
            if (File.Exists(path))
            {
                string backup = path + ".bak";
                if (!File.Exists(backup))
                {
                    var parentDir = Path.GetDirectoryName(backup);
                    if (!string.IsNullOrWhiteSpace(parentDir))
                        Directory.CreateDirectory(parentDir);
                    File.Copy(path, backup, false);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Stamp options.cfg + user.cfg with a chosen max-FPS cap and disable V-Sync hints.
    /// When <paramref name="applyFpsLimit"/> is false, every cap line is removed.
    /// </summary>
    private static void StampOptionsAndUserCfg(string installDir, int maxFps, bool applyFpsLimit)
    {
        // The root options.cfg and user.cfg are always stamped, and StampOneCfg creates them if
        // they are missing.
        var cfgFiles = new List<string>
        {
            Path.Combine(installDir, "options.cfg"),
            Path.Combine(installDir, "user.cfg")
        };

        // Also stamp options.cfg and user.cfg found under profiles
        try
        {
            var profilesDir = Path.Combine(installDir, "profiles");
            if (Directory.Exists(profilesDir))
            {
                // Every options.cfg or user.cfg at any depth under profiles is added, with names
                // compared ignoring case.
                foreach (var file in Directory.GetFiles(profilesDir, "*.cfg", SearchOption.AllDirectories))
                {
                    var fileName = Path.GetFileName(file).ToLowerInvariant();
                    if (fileName == "options.cfg" || fileName == "user.cfg")
                    {
                        cfgFiles.Add(file);
                    }
                }
            }
        }
        catch { }

        foreach (var cfgPath in cfgFiles)
        {
            try
            {
                // Each file has its own catch, so one unreadable or locked file does not stop the
                // others.
                StampOneCfg(cfgPath, maxFps, applyFpsLimit);
            }
            catch { }
        }
    }

    private static void StampOneCfg(string cfgPath, int maxFps, bool applyFpsLimit)
    {
        // The cap is normalized again here, independent of what the caller passed.
        string cap = ServerEntry.NormalizeFpsLimit(maxFps).ToString();

        var sb = new StringBuilder();
        if (File.Exists(cfgPath))
        {
            sb.Append(File.ReadAllText(cfgPath));
        }
        else
        {
            // New files start with both headers, so the section keys below land inside them rather
            // than in appended duplicate sections.
            sb.AppendLine("[ClientGame]");
            sb.AppendLine("[ClientGraphics]");
        }

        // Camera zoom defaults
        EnsureIniKeyInSection(ref sb, "ClientGame", "freeChaseCameraMaximumZoom", "5");
        EnsureIniKeyInSection(ref sb, "ClientGame", "freeChaseCameraZoom", "3");
        // These camera values are written on every launch, replacing any existing values for the
        // same keys.
        EnsureIniKeyInSection(ref sb, "ClientGame", "useNewCamera", "0");

        if (applyFpsLimit)
        {
            EnsureIniKeyInSection(ref sb, "ClientGame", "maxFPS", cap);
            // Key matching ignores case, so this call finds the maxFPS line just written and
            // rewrites it, leaving one line spelled maxFps. The same happens with disableVSync and
            // disableVsync below.
            EnsureIniKeyInSection(ref sb, "ClientGame", "maxFps", cap);
            EnsureIniKeyInSection(ref sb, "ClientGame", "maxFrameRate", cap);
            EnsureIniKeyInSection(ref sb, "ClientGame", "targetFPS", cap);
            EnsureIniKeyInSection(ref sb, "ClientGame", "limitFps", "0");
        }
        else
        {
            // With the limit off, the first matching line of each key inside [ClientGame] is
            // removed.
            RemoveIniKeyInSection(ref sb, "ClientGame", "maxFPS");
            RemoveIniKeyInSection(ref sb, "ClientGame", "maxFps");
            RemoveIniKeyInSection(ref sb, "ClientGame", "maxFrameRate");
            RemoveIniKeyInSection(ref sb, "ClientGame", "targetFPS");
            RemoveIniKeyInSection(ref sb, "ClientGame", "limitFps");
        }

        EnsureIniKeyInSection(ref sb, "ClientGraphics", "disableVSync", "1");
        EnsureIniKeyInSection(ref sb, "ClientGraphics", "disableVsync", "1");
        EnsureIniKeyInSection(ref sb, "ClientGraphics", "video.waitForVsync", "0");

        // SetFlat and RemoveFlat scan every line regardless of section, so they also reach keys
        // outside any section or in other sections.
        if (applyFpsLimit)
        {
            // Rewrites every matching line ignoring case, including the [ClientGame] maxFps line
            // from above, which becomes maxFPS. Because that line is found, nothing is appended.
            SetFlat(ref sb, "maxFPS", cap);
        }
        else
        {
            // Each call drops every matching line anywhere except ones starting with //, ; or #.
            RemoveFlat(ref sb, "maxFPS");
            RemoveFlat(ref sb, "maxFps");
            RemoveFlat(ref sb, "maxFrameRate");
            RemoveFlat(ref sb, "targetFPS");
            RemoveFlat(ref sb, "limitFps");
        }

        // SetFlat skips only // comment lines, not ; or # ones.
        SetFlat(ref sb, "disableVSync", "1");
        SetFlat(ref sb, "video.waitForVsync", "0");

        var parentDir = Path.GetDirectoryName(cfgPath);
        if (!string.IsNullOrWhiteSpace(parentDir) && !Directory.Exists(parentDir))
        {
            Directory.CreateDirectory(parentDir);
        }

        File.WriteAllText(cfgPath, sb.ToString());
    }

    // .cfg INI helpers

    private static void EnsureIniKeyInSection(ref StringBuilder sb, string sectionName, string key, string value)
    {
        // Splits on CRLF or LF and rejoins with Environment.NewLine, so line endings are
        // normalized; a trailing newline survives as a final empty element.
        var lines = new List<string>(sb.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
        int sectionIdx = -1;
        int nextSectionIdx = lines.Count;

        string sectionHeader = "[" + sectionName + "]";

        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            // Headers are matched trimmed and ignoring case. Only the first matching section is
            // used, and it ends at the next header or the end of the file.
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                if (string.Equals(line, sectionHeader, StringComparison.OrdinalIgnoreCase))
                {
                    sectionIdx = i;
                    nextSectionIdx = lines.Count;
                    for (int j = i + 1; j < lines.Count; j++)
                    {
                        var nextLine = lines[j].Trim();
                        if (nextLine.StartsWith("[") && nextLine.EndsWith("]"))
                        {
                            nextSectionIdx = j;
                            break;
                        }
                    }
                    break;
                }
            }
        }

        // A missing section is appended at the end, preceded by a blank line unless the last line
        // is already blank.
        if (sectionIdx == -1)
        {
            if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[lines.Count - 1]))
                lines.Add(string.Empty);
            lines.Add(sectionHeader);
            lines.Add(key + "=" + value);
        }
        else
        {
            bool keyFound = false;
            for (int i = sectionIdx + 1; i < nextSectionIdx; i++)
            {
                string line = lines[i];
                string trimmed = line.Trim();
                // Lines starting with //, # or ; are skipped. A key matches only when the trimmed
                // line starts with key= ignoring case, so "maxFPS =" with a space would not match.
                if (!trimmed.StartsWith("//") && !trimmed.StartsWith("#") && !trimmed.StartsWith(";"))
                {
                    if (trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Leading indentation is kept, but the key is rewritten in the caller's
                        // casing and everything after = is replaced.
                        int leadingWhitespaceLength = line.Length - line.TrimStart().Length;
                        string leadingWhitespace = leadingWhitespaceLength > 0 ? line.Substring(0, leadingWhitespaceLength) : string.Empty;
                        lines[i] = leadingWhitespace + key + "=" + value;
                        keyFound = true;
                        break;
                    }
                }
            }

            if (!keyFound)
            {
                // The new key goes right before the next header, after any trailing blank lines.
                // E.g. for [ClientGame], a=1, blank, [Other], nextSectionIdx is 3, so the key
                // lands at index 3, after the blank line.
                lines.Insert(nextSectionIdx, key + "=" + value);
            }
        }

        // The ref parameter lets the helper hand back a new builder that the caller's variable
        // then points to.
        sb = new StringBuilder(string.Join(Environment.NewLine, lines));
    }

    private static void RemoveIniKeyInSection(ref StringBuilder sb, string sectionName, string key)
    {
        // Finds the section the same way as EnsureIniKeyInSection and removes only the first
        // matching, non-comment line.
        var lines = new List<string>(sb.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
        int sectionIdx = -1;
        int nextSectionIdx = lines.Count;

        string sectionHeader = "[" + sectionName + "]";

        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                if (string.Equals(line, sectionHeader, StringComparison.OrdinalIgnoreCase))
                {
                    sectionIdx = i;
                    nextSectionIdx = lines.Count;
                    for (int j = i + 1; j < lines.Count; j++)
                    {
                        var nextLine = lines[j].Trim();
                        if (nextLine.StartsWith("[") && nextLine.EndsWith("]"))
                        {
                            nextSectionIdx = j;
                            break;
                        }
                    }
                    break;
                }
            }
        }

        // With no section the method returns before rejoining, so the text keeps its original line
        // endings.
        if (sectionIdx == -1) return;

        for (int i = sectionIdx + 1; i < nextSectionIdx; i++)
        {
            var trimmed = lines[i].Trim();
            if (!trimmed.StartsWith("//") && !trimmed.StartsWith("#") && !trimmed.StartsWith(";"))
            {
                if (trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                {
                    lines.RemoveAt(i);
                    break;
                }
            }
        }

        sb = new StringBuilder(string.Join(Environment.NewLine, lines));
    }

    private static void RemoveIniSection(ref StringBuilder sb, string sectionName)
    {
        var lines = new List<string>(sb.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
        string header = "[" + sectionName + "]";

        // Only the first header matching ignoring case is removed, together with every line up to
        // the next header or the end of the file.
        int sectionStart = lines.FindIndex(line => string.Equals(line.Trim(), header, StringComparison.OrdinalIgnoreCase));
        if (sectionStart < 0)
            return;

        int sectionEnd = sectionStart + 1;
        while (sectionEnd < lines.Count)
        {
            var trimmed = lines[sectionEnd].Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                break;
            sectionEnd++;
        }

        lines.RemoveRange(sectionStart, sectionEnd - sectionStart);

        // Remove leftover empty separator that often sat before this section.
        while (sectionStart < lines.Count - 1 && string.IsNullOrWhiteSpace(lines[sectionStart]) && string.IsNullOrWhiteSpace(lines[sectionStart + 1]))
            lines.RemoveAt(sectionStart);

        sb = new StringBuilder(string.Join(Environment.NewLine, lines));
    }

    private static void SetFlat(ref StringBuilder sb, string key, string value)
    {
        // Matches every non-// line starting with key= anywhere, ignoring sections and case. When
        // none match, key=value is appended at the end, which places it in whatever section comes
        // last.
        var lines = new List<string>(sb.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
        bool found = false;
        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            if (!t.StartsWith("//") && t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = key + "=" + value;
                found = true;
            }
        }
        if (!found)
        {
            lines.Add(key + "=" + value);
        }
        sb = new StringBuilder(string.Join(Environment.NewLine, lines));
    }

    private static void RemoveFlat(ref StringBuilder sb, string key)
    {
        var lines = new List<string>(sb.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
        // Walks backward so RemoveAt does not shift lines still to be checked.
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            var t = lines[i].Trim();
            if (!t.StartsWith("//") && !t.StartsWith(";") && !t.StartsWith("#") && t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                lines.RemoveAt(i);
        }
        sb = new StringBuilder(string.Join(Environment.NewLine, lines));
    }
}
