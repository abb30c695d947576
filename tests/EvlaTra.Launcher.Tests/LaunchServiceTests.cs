using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvlaTra.Launcher.Models;
using EvlaTra.Launcher.Services;
using Xunit;

namespace EvlaTra.Launcher.Tests;

[Collection("DataDir")]
public class LaunchServiceTests
{
    // The stand-in client's PE header sits at offset 64 and the FPS store follows it.
    private const int PeOffset = 64;
    internal const int FpsValueOffset = PeOffset + 24 + 3;

    /// <summary>
    /// A shell script that leaves a marker beside itself, padded so that it also reads as a
    /// pre-CU client: e_lfanew at offset 60, a PE header without the large-address flag, and
    /// the FPS store C7 45 94 imm32 C6 45 98 01.
    /// </summary>
    internal static byte[] StandInClient(float fps)
    {
        var exe = new byte[PeOffset + 24 + 11];
        var script = Encoding.ASCII.GetBytes("#!/bin/sh\ntouch \"$(dirname \"$0\")/ran.marker\"\nexit 0\n");
        Array.Fill(exe, (byte)'#', 0, 60);
        script.CopyTo(exe, 0);
        BitConverter.GetBytes(PeOffset).CopyTo(exe, 60);
        Encoding.ASCII.GetBytes("PE\0\0").CopyTo(exe, PeOffset);
        new byte[] { 0xC7, 0x45, 0x94 }.CopyTo(exe, PeOffset + 24);
        BitConverter.GetBytes(fps).CopyTo(exe, FpsValueOffset);
        new byte[] { 0xC6, 0x45, 0x98, 0x01 }.CopyTo(exe, FpsValueOffset + 4);
        return exe;
    }

    [Fact]
    public async Task LaunchAsync_points_the_client_at_the_server_patches_it_and_starts_it()
    {
        var dir = Directory.CreateTempSubdirectory("evlatra-launch-").FullName;
        var exe = Path.Combine(dir, "SWGEmu.exe");
        File.WriteAllBytes(exe, StandInClient(60f));
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var server = new ServerEntry { Type = "PreCU", InstallDir = dir, LoginHost = "127.0.0.1", LoginPort = 45123, FpsLimit = 120 };

        await LaunchService.LaunchAsync(server, "alice", "secret");

        var marker = Path.Combine(dir, "ran.marker");
        for (var i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.True(File.Exists(marker), "the client did not run");

        var login = File.ReadAllText(Path.Combine(dir, "swgemu_login.cfg"));
        Assert.Contains("loginServerAddress0=127.0.0.1", login);
        Assert.Contains("loginServerPort0=45123", login);
        Assert.Contains("loginClientID=alice", login);
        Assert.DoesNotContain("secret", login);

        Assert.True(PeUtil.IsLargeAddressAware(exe));
        Assert.Equal(120f, BitConverter.ToSingle(File.ReadAllBytes(exe), FpsValueOffset));
    }
}
