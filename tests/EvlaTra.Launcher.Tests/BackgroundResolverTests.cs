/*
 * Checks how BackgroundResolver picks a background id and file path from LauncherConfig: global
 * versus per-server choices under ApplyToAll, and the fallback when nothing is chosen.
 */
using System.IO;
using EvlaTra.Launcher.Models;
using EvlaTra.Launcher.Services;
using Xunit;

namespace EvlaTra.Launcher.Tests;

/// <summary>
/// The output folder's Assets hold the shipped placeholder bg_15.png and nothing else.
/// </summary>
public class BackgroundResolverTests
{
    [Fact]
    public void The_effective_background_follows_the_per_server_choice_only_when_ApplyToAll_is_off()
    {
        var cfg = new LauncherConfig();
        cfg.Background.Global.SelectedId = "builtin:bg_15";
        cfg.Background.PerServer["a"] = new PerServerBackground { SelectedId = "user:mine.png" };
        cfg.Background.PerServer["b"] = new PerServerBackground();

        // A fresh LauncherConfig has ApplyToAll on, so server a still gets the global choice.
        Assert.Equal("builtin:bg_15", BackgroundResolver.GetEffectiveBackgroundId(cfg, "a"));
        cfg.Background.ApplyToAll = false;
        Assert.Equal("user:mine.png", BackgroundResolver.GetEffectiveBackgroundId(cfg, "a"));
        // Server b has an entry with no SelectedId, so it falls back to the global choice.
        Assert.Equal("builtin:bg_15", BackgroundResolver.GetEffectiveBackgroundId(cfg, "b"));
    }

    [Fact]
    public void An_id_without_extension_resolves_to_its_file_and_nothing_chosen_falls_back_to_the_first_builtin()
    {
        var cfg = new LauncherConfig();
        cfg.Background.Global.SelectedId = "";

        Assert.Equal("bg_15.png", Path.GetFileName(BackgroundResolver.GetEffectiveBackgroundPath(new LauncherConfig(), "any")));
        // An empty global choice yields the first builtin, with its extension in the id.
        Assert.Equal("builtin:bg_15.png", BackgroundResolver.GetEffectiveBackgroundId(cfg, "any"));
        // An unknown builtin maps to "", which MainWindow treats as no background.
        Assert.Equal("", BackgroundResolver.MapIdToPath("builtin:missing"));
    }
}
