/*
 * Tests CfgService's rewriting of client .cfg files in a fresh temp folder per test. It covers
 * login targets, default settings with the FPS cap, and login credentials for NGE and pre-CU
 * layouts. Each test writes a starting file, calls the service, and checks the resulting text with
 * plain and regex matches.
 */
using System.IO;
using EvlaTra.Launcher.Services;
using Xunit;

namespace EvlaTra.Launcher.Tests;

public class CfgServiceTests
{
    /// <summary>
    /// A separate temp folder per call keeps tests from seeing each other's files.
    /// </summary>
    private static string NewDir() => Directory.CreateTempSubdirectory("evlatra-cfg-").FullName;

    [Fact]
    public void ApplyLoginTargets_sets_the_ClientGame_keys_drops_LoginServer_and_writes_flat_keys_elsewhere()
    {
        var dir = NewDir();
        var login = Path.Combine(dir, "login.cfg");
        File.WriteAllText(login, "[LoginServer]\nloginServerAddress0=old.example\n\n[ClientGame]\nskipIntro=1\n");

        // login.cfg exists and custom.cfg does not, so the second name shows a file created with
        // flat keys.
        CfgService.ApplyLoginTargets(dir, new[] { "login.cfg", "custom.cfg" }, "127.0.0.1", 45123);

        var text = File.ReadAllText(login);
        Assert.DoesNotContain("[LoginServer]", text);
        Assert.DoesNotContain("old.example", text);
        // The \s+ gaps require the two numbered keys, in this order, right after the existing
        // skipIntro inside ClientGame.
        Assert.Matches(@"\[ClientGame\]\s+skipIntro=1\s+loginServerAddress0=127\.0\.0\.1\s+loginServerPort0=45123", text);
        // The previous contents survive in login.cfg.bak.
        Assert.Contains("old.example", File.ReadAllText(login + ".bak"));

        var custom = File.ReadAllText(Path.Combine(dir, "custom.cfg"));
        Assert.Contains("loginServerAddress=127.0.0.1", custom);
        Assert.Contains("loginServerPort=45123", custom);
        Assert.DoesNotContain("[ClientGame]", custom);
    }

    [Fact]
    public void ApplyDefaults_writes_the_snapped_cap_and_with_the_cap_off_removes_every_spelling()
    {
        var dir = NewDir();
        var user = Path.Combine(dir, "user.cfg");
        File.WriteAllText(user, "maxFPS=30\n[ClientGame]\nmaxFps=60\nmaxFrameRate=60\ntargetFPS=60\nlimitFps=1\n[ClientGraphics]\n");

        CfgService.ApplyDefaults(user, 100, applyFpsLimit: true);
        // A requested cap of 100 is written as 90, and the old 30 is replaced.
        Assert.Contains("maxFPS=90", File.ReadAllText(user));
        Assert.DoesNotContain("maxFPS=30", File.ReadAllText(user));

        CfgService.ApplyDefaults(user, 144, applyFpsLimit: false);
        var text = File.ReadAllText(user);
        // Turning the cap off removes all five spellings, whichever section they were in.
        foreach (var key in new[] { "maxFPS=", "maxFps=", "maxFrameRate=", "targetFPS=", "limitFps=" })
            Assert.DoesNotContain(key, text);
        Assert.Contains("disableVSync=1", text);

        // Only user.cfg and options.cfg are patched.
        CfgService.ApplyDefaults(Path.Combine(dir, "login.cfg"));
        // A file name other than user.cfg or options.cfg is not created.
        Assert.False(File.Exists(Path.Combine(dir, "login.cfg")));
    }

    [Fact]
    public void ApplyLoginCredentials_writes_both_NGE_sections_strips_them_again_and_prefers_the_pre_CU_login_file()
    {
        var dir = NewDir();
        var login = Path.Combine(dir, "login.cfg");

        CfgService.ApplyLoginCredentials(dir, new[] { "login.cfg" }, isNge: true, "bob", "pw", autoConnect: true, writeCreds: true);
        var text = File.ReadAllText(login);
        // NGE writes the same three keys into both ClientGame and LoginClient.
        Assert.Matches(@"\[ClientGame\]\s+loginClientID=bob\s+loginClientPassword=pw\s+autoConnectToLoginServer=1", text);
        Assert.Matches(@"\[LoginClient\]\s+loginClientID=bob\s+loginClientPassword=pw\s+autoConnectToLoginServer=1", text);

        // With writeCreds false, the id, the password and the auto-connect key are all removed
        // again.
        CfgService.ApplyLoginCredentials(dir, new[] { "login.cfg" }, isNge: true, "bob", "pw", autoConnect: true, writeCreds: false);
        text = File.ReadAllText(login);
        Assert.DoesNotContain("bob", text);
        Assert.DoesNotContain("pw", text);
        Assert.DoesNotContain("autoConnectToLoginServer", text);

        // For a non-NGE client given both names, only swgemu_login.cfg is written, and it has no
        // LoginClient section.
        CfgService.ApplyLoginCredentials(dir, new[] { "swgemu.cfg", "swgemu_login.cfg" }, isNge: false, "amy", "pw", autoConnect: false, writeCreds: true);
        Assert.False(File.Exists(Path.Combine(dir, "swgemu.cfg")));
        var preCu = File.ReadAllText(Path.Combine(dir, "swgemu_login.cfg"));
        Assert.Contains("loginClientID=amy", preCu);
        Assert.DoesNotContain("[LoginClient]", preCu);
    }
}
