/*
 * Loads, repairs and saves the launcher configuration JSON. LoadOrCreate seeds a default with two
 * built-in servers when the file is missing or unreadable, and keeps a timestamped copy of a
 * corrupt file. Otherwise it fills null sections, rewrites an obsolete background id, drops
 * retired server entries and reseeds the list if it ends up empty, saving after each change. Save
 * snapshots the current file, writes a temp file flushed to disk, then swaps it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvlaTra.Launcher.Models;

namespace EvlaTra.Launcher.Helpers;

public static class JsonUtil
{
    /// <summary>
    /// Both paths are captured once, when the type initializes, which also triggers AppPaths' data
    /// folder resolution.
    /// </summary>
    private static readonly string AppDir = AppPaths.DataDir;
    private static readonly string ConfigPath = AppPaths.ConfigPath;

    /// <summary>
    /// Reading is lenient, accepting case-insensitive names, trailing commas and comments, so
    /// hand-edited files still load.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true
    };

    public static LauncherConfig LoadOrCreate()
    {
        Directory.CreateDirectory(AppDir);

        if (!File.Exists(ConfigPath))
        {
            var seeded = SeedDefault();
            Save(seeded);
            return seeded;
        }

        try
        {
            var json = File.ReadAllText(ConfigPath, Encoding.UTF8);
            // A JSON literal null deserializes to null and is replaced with a fresh config; the
            // nested sections are defaulted next so later code can dereference them without
            // checks.
            var cfg = JsonSerializer.Deserialize<LauncherConfig>(json, ReadOptions) ?? new LauncherConfig();

            cfg.Servers ??= new List<ServerEntry>();
            cfg.Background ??= new BackgroundConfig();
            cfg.Theme ??= new ThemeConfig();
            cfg.Ui ??= new UiConfig();

            var changed = false;

            // Migrate removed default built-in background BG_1 back to BG_15.
            cfg.Background.Global ??= new GlobalBackground();
            if (string.Equals(cfg.Background.Global.SelectedId, "builtin:bg_1", StringComparison.OrdinalIgnoreCase))
            {
                cfg.Background.Global.SelectedId = "builtin:bg_15";
                changed = true;
            }

            cfg.Background.PerServer ??= new Dictionary<string, PerServerBackground>();
            // Null entries in the per-server map are skipped, not removed.
            foreach (var ps in cfg.Background.PerServer.Values)
            {
                if (ps is not null && string.Equals(ps.SelectedId, "builtin:bg_1", StringComparison.OrdinalIgnoreCase))
                {
                    ps.SelectedId = "builtin:bg_15";
                    changed = true;
                }
            }

            // The migration saves are best effort: a locked file must not make a valid config
            // look corrupt.
            if (changed)
                try { Save(cfg); } catch { }


            // An entry is removed on an id prefix, a name or website substring, or the exact
            // temporary seed shape; null entries are kept. Any removal clears the selection
            // because the selected server may be gone.
            var removed = cfg.Servers.RemoveAll(s =>
                s is not null && (
                    (s.Id ?? string.Empty).StartsWith("newbeginnings-", StringComparison.OrdinalIgnoreCase) ||
                    (s.Name ?? string.Empty).Contains("New Beginnings", StringComparison.OrdinalIgnoreCase) ||
                    (s.WebsiteUrl ?? string.Empty).Contains("swgnb.com", StringComparison.OrdinalIgnoreCase) ||
                    IsTemporaryReturnsSeed(s)));
            if (removed > 0)
            {
                cfg.SelectedServerId = string.Empty;
                try { Save(cfg); } catch { }
            }


            // An empty list, whether read from the file or left after removal, is refilled with
            // the defaults and their selection.
            if (cfg.Servers.Count == 0)
            {
                var seeded = SeedDefault();
                cfg.Servers = seeded.Servers;
                cfg.SelectedServerId = seeded.SelectedServerId;
                try { Save(cfg); } catch { }
            }

            return cfg;
        }
        catch
        {
            // Any read or parse failure lands here, and the bad file is copied aside before the
            // default overwrites it. Save is not wrapped, so a write failure propagates to the
            // caller.
            BackupCorrupt(ConfigPath);
            var seeded = SeedDefault();
            Save(seeded);
            return seeded;
        }
    }

    public static void Save(LauncherConfig cfg)
    {
        Directory.CreateDirectory(AppDir);

        try
        {
            if (File.Exists(ConfigPath))
            {
                // Each save leaves a timestamped copy of the previous file. Stamps have one-second
                // resolution, so two saves within the same second keep only the first snapshot,
                // because the copy refuses to overwrite and the error is swallowed.
                BackupSnapshot(ConfigPath);
            }
        }
        catch { }

        var tmpPath = ConfigPath + ".tmp";
        var json = JsonSerializer.Serialize(cfg, WriteOptions);
        // The whole document goes to a temp file without a BOM and is flushed through to disk
        // before the swap, so a crash mid-write leaves the old config in place.
        using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var sw = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            sw.Write(json);
            sw.Flush();
            fs.Flush(flushToDisk: true);
        }

        try
        {
            var backupPath = ConfigPath + ".bak";
            // Replace swaps in the new file and keeps the prior contents in .bak; Move covers the
            // first save, when no config exists yet.
            if (File.Exists(ConfigPath))
                File.Replace(tmpPath, ConfigPath, backupPath);
            else
                File.Move(tmpPath, ConfigPath);
        }
        catch
        {
            // If Replace fails, the old file is deleted and the temp file moved in. If that also
            // fails, the temp file stays beside the config and the call returns without error.
            try
            {
                if (File.Exists(ConfigPath))
                    File.Delete(ConfigPath);

                File.Move(tmpPath, ConfigPath);
            }
            catch
            {
                // Best-effort replace.
            }
        }
    }

    /// <summary>
    /// The selected id must match the id of one of the seeded entries.
    /// </summary>
    private static LauncherConfig SeedDefault() => new()
    {
        Servers = new List<ServerEntry>
        {
            CreateOfficialNgeServer(),
            CreateOfficialPreCuServer()
        },
        SelectedServerId = "talon-nge"
    };

    private static ServerEntry CreateOfficialPreCuServer() => new()
    {
        Id = "talon-precu",
        Name = "Corvid Pre-CU",
        Type = "PreCU",
        ExeName = "SWGEmu.exe",
        InstallDir = "",
        LoginHost = "203.0.113.10",
        LoginPort = 44453,
        LoginCfgFiles = new List<string> { "swgemu_login.cfg", "swgemu.cfg" },
        FullScanEnabled = true,
        FpsLimit = 144,
        FullScanUrl = "https://patches.corvid.example/precu/required-files.json",
        PatchNotesUrl = "https://register.corvid.example/precu-patch-notes.html",
        WebsiteUrl = "https://register.corvid.example/",
        DiscordUrl = "https://discord.gg/EXAMPLE_INVITE",
        DonateUrl = "https://paypal.me/ExampleDonations"
    };

    private static ServerEntry CreateOfficialNgeServer() => new()
    {
        Id = "talon-nge",
        Name = "Corvid NGE",
        Type = "NGE",
        ExeName = "SwgClient_r.exe",
        InstallDir = "",
        LoginHost = "login.corvid.example",
        LoginPort = 44452,
        LoginCfgFiles = new List<string> { "login.cfg" },
        FullScanEnabled = true,
        FpsLimit = 144,
        FullScanUrl = "https://patches.corvid.example/nge/required-files.json",
        PatchNotesUrl = "https://register.corvid.example/nge-patch-notes.html",
        WebsiteUrl = "https://register.corvid.example/",
        DiscordUrl = "https://discord.gg/EXAMPLE_INVITE",
        DonateUrl = "https://paypal.me/ExampleDonations"
    };


    /// <summary>
    /// All four conditions must hold, so an entry with the same id and name but a login host or
    /// scan URL is kept.
    /// </summary>
    private static bool IsTemporaryReturnsSeed(ServerEntry s)
        => string.Equals(s.Id, "returns-live", StringComparison.OrdinalIgnoreCase)
           && string.Equals(s.Name, "SWG Returns", StringComparison.OrdinalIgnoreCase)
           && string.IsNullOrWhiteSpace(s.LoginHost)
           && string.IsNullOrWhiteSpace(s.FullScanUrl);

    private static void BackupCorrupt(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            // The timestamp uses local time to the second; a second corrupt copy within the same
            // second is not written because the copy will not overwrite.
            var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            var dest = path + ".corrupt-" + stamp + ".bak";
                        File.Copy(path, dest, overwrite: false);
        }
        catch { }
    }

    private static void BackupSnapshot(string path)
    {
        try
        {
            var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            var dest = path + ".bak-" + stamp;
            File.Copy(path, dest, overwrite: false);
        }
        catch { }
    }
}
