/*
 * Tests JsonUtil.LoadOrCreate, which seeds, recovers and migrates launcher.json, and
 * ServersBootstrap.EnsureDefaults, which merges the shipped profiles into servers.json. The
 * DataDir collection stops these tests from running in parallel with other classes that use the
 * same folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvlaTra.Launcher.Helpers;
using EvlaTra.Launcher.Models;
using EvlaTra.Launcher.Services;
using Xunit;

namespace EvlaTra.Launcher.Tests;

/// <summary>
/// launcher.json and servers.json in the test's own data folder (Data/.portable).
/// </summary>
[Collection("DataDir")]
public class ConfigTests
{
    private static void ResetConfig()
    {
        // Also removes corrupt-*.bak copies from earlier runs, so Assert.Single sees only this
        // run's copy.
        foreach (var f in Directory.GetFiles(AppPaths.DataDir, "launcher.json*"))
            File.Delete(f);
    }

    [Fact]
    public void LoadOrCreate_seeds_both_servers_without_a_file_and_reseeds_over_a_corrupt_one()
    {
        ResetConfig();
        var seeded = JsonUtil.LoadOrCreate();
        // With no file, both shipped servers are seeded, the first is selected, and the file is
        // written.
        Assert.Equal(new[] { "talon-nge", "talon-precu" }, seeded.Servers.Select(s => s.Id));
        Assert.Equal("talon-nge", seeded.SelectedServerId);
        Assert.True(File.Exists(AppPaths.ConfigPath));

        File.WriteAllText(AppPaths.ConfigPath, "{ not json");
        // Unparseable text is replaced by a fresh seed, and the original text is kept in a
        // launcher.json.corrupt-*.bak file.
        Assert.Equal(2, JsonUtil.LoadOrCreate().Servers.Count);
        var kept = Assert.Single(Directory.GetFiles(AppPaths.DataDir, "launcher.json.corrupt-*.bak"));
        Assert.Equal("{ not json", File.ReadAllText(kept));
    }

    [Fact]
    public void LoadOrCreate_moves_bg_1_to_bg_15_and_drops_legacy_servers()
    {
        ResetConfig();
        var old = new LauncherConfig
        {
            SelectedServerId = "mine",
            Servers = { new ServerEntry { Id = "mine", Name = "Mine" }, new ServerEntry { Id = "nb", Name = "New Beginnings PvP" } }
        };
        old.Background.Global.SelectedId = "builtin:bg_1";
        // The upper-case "BG_1" is migrated too, so the id match ignores case.
        old.Background.PerServer["mine"] = new PerServerBackground { SelectedId = "builtin:BG_1" };
        File.WriteAllText(AppPaths.ConfigPath, JsonSerializer.Serialize(old));

        var cfg = JsonUtil.LoadOrCreate();

        Assert.Equal("builtin:bg_15", cfg.Background.Global.SelectedId);
        Assert.Equal("builtin:bg_15", cfg.Background.PerServer["mine"].SelectedId);
        // The legacy "nb" entry is dropped. The selected id comes back empty even though "mine"
        // remained.
        Assert.Equal("mine", Assert.Single(cfg.Servers).Id);
        Assert.Equal("", cfg.SelectedServerId);

        // With only legacy servers left the list would be empty, so both defaults come back.
        old.Servers.RemoveAt(0);
        File.WriteAllText(AppPaths.ConfigPath, JsonSerializer.Serialize(old));
        // Dropping the last legacy server would leave no servers, so the two defaults are seeded
        // instead.
        Assert.Equal(new[] { "talon-nge", "talon-precu" }, JsonUtil.LoadOrCreate().Servers.Select(s => s.Id));
    }

    [Fact]
    public void EnsureDefaults_layers_the_shipped_profiles_over_servers_json()
    {
        // A custom server plus an outdated talon-precu entry that carries a user's install folder.
        var saved = new List<ServerEntry>
        {
            new() { Id = "custom", Name = "Custom", LoginHost = "custom.example" },
            new() { Id = "talon-precu", Name = "Old name", LoginHost = "old.example", InstallDir = "/games/precu" }
        };
        File.WriteAllText(ServersBootstrap.ServersPath, JsonSerializer.Serialize(saved));

        ServersBootstrap.EnsureDefaults();

        var result = JsonSerializer.Deserialize<List<ServerEntry>>(File.ReadAllText(ServersBootstrap.ServersPath))!;
        // The result is exactly the two shipped profiles, in this order, and the custom entry is
        // not kept.
        Assert.Equal(new[] { "talon-nge", "talon-precu" }, result.Select(s => s.Id));
        var precu = result[1];
        // The shipped name, host, port, scan URL and cfg files replace the saved values.
        Assert.Equal("Talon Pre-CU", precu.Name);
        Assert.Equal("203.0.113.10", precu.LoginHost);
        Assert.Equal(44453, precu.LoginPort);
        Assert.Equal("https://patches.example/patches/precu/required-files.json", precu.FullScanUrl);
        Assert.Equal(new[] { "swgemu_login.cfg", "swgemu.cfg" }, precu.LoginCfgFiles);
        // The install folder comes from the saved entry, because the shipped profile leaves it to
        // the user.
        Assert.Equal("/games/precu", precu.InstallDir);
        Assert.Equal("SwgClient_r.exe", result[0].ExeName);
    }
}
