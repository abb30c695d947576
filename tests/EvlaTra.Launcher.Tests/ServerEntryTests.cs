/*
 * Checks ServerEntry's model rules: frame-rate limits snap to a fixed set of rates, the client
 * executable and login config list follow Type unless overridden, and Normalize tidies URLs.
 */
using System.Text.Json;
using EvlaTra.Launcher.Models;
using Xunit;

namespace EvlaTra.Launcher.Tests;

public class ServerEntryTests
{
    [Fact]
    public void NormalizeFpsLimit_snaps_to_the_nearest_rate_and_clamps_the_ends()
    {
        // 100 lands on 90 rather than 120, and 130 is 10 from 120 but 14 from 144; values below 30
        // or above 144 clamp to those ends.
        Assert.Equal(90, ServerEntry.NormalizeFpsLimit(100));
        Assert.Equal(120, ServerEntry.NormalizeFpsLimit(130));
        Assert.Equal(30, ServerEntry.NormalizeFpsLimit(5));
        Assert.Equal(144, ServerEntry.NormalizeFpsLimit(500));
    }

    [Fact]
    public void Changing_Type_swaps_the_automatic_exe_and_cfg_list_but_keeps_an_exe_the_user_set()
    {
        var auto = new ServerEntry { Type = "NGE" };
        Assert.Equal("SwgClient_r.exe", auto.ExeName);
        Assert.Equal(new[] { "login.cfg" }, auto.LoginCfgFiles);

        auto.Type = "PreCU";
        Assert.Equal("SWGEmu.exe", auto.ExeName);
        Assert.Equal(new[] { "swgemu_login.cfg", "swgemu.cfg" }, auto.LoginCfgFiles);

        // An ExeName set before Type counts as the user's choice, so the later Type change leaves
        // it alone.
        var custom = new ServerEntry { ExeName = "MyClient.exe" };
        custom.Type = "NGE";
        Assert.Equal("MyClient.exe", custom.ExeName);

        // A config list loaded from saved JSON survives Normalize instead of being reset to the
        // NGE default.
        var saved = JsonSerializer.Deserialize<ServerEntry>("""{ "Type": "NGE", "LoginCfgFiles": [ "my.cfg" ] }""")!;
        saved.Normalize();
        Assert.Equal(new[] { "my.cfg" }, saved.LoginCfgFiles);
    }

    [Fact]
    public void Normalize_adds_https_to_bare_urls_and_keeps_full_ones()
    {
        // The inputs cover surrounding spaces, an explicit http scheme and a blank value, which
        // Normalize turns into null.
        var s = new ServerEntry { WebsiteUrl = " example.org ", DiscordUrl = "http://chat.example", DonateUrl = "  " };

        s.Normalize();

        Assert.Equal("https://example.org", s.WebsiteUrl);
        Assert.Equal("http://chat.example", s.DiscordUrl);
        Assert.Null(s.DonateUrl);
    }
}
