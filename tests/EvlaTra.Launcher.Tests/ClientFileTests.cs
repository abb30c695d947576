using System.IO;
using System.Linq;
using EvlaTra.Launcher.Services;
using Xunit;

namespace EvlaTra.Launcher.Tests;

public class ClientFileTests
{
    private static string NewDir() => Directory.CreateTempSubdirectory("evlatra-client-").FullName;

    [Fact]
    public void PatchFpsLimitPreCu_rewrites_the_cap_once_and_RestoreLatestBackup_brings_back_the_newest_copy()
    {
        var exe = Path.Combine(NewDir(), "SWGEmu.exe");
        var original = LaunchServiceTests.StandInClient(60f);
        File.WriteAllBytes(exe, original);
        // A one-byte backup with an older stamp already exists, so the restore must pick the
        // newest copy and not this one.
        File.WriteAllBytes(exe + ".bak_fps_20000101_000000", new byte[] { 1 });

        Assert.True(FpsService.PatchFpsLimitPreCu(exe, 144f));
        // The float at FpsValueOffset goes from 60 to 144.
        Assert.Equal(144f, System.BitConverter.ToSingle(File.ReadAllBytes(exe), LaunchServiceTests.FpsValueOffset));
        // Already at the value: nothing is written and no second copy is made.
        Assert.True(FpsService.PatchFpsLimitPreCu(exe, 144f));
        // Two copies: the one made beforehand plus the one from the first patch.
        Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(exe)!, "SWGEmu.exe.bak_fps_*").Length);
        // A cap the store cannot hold is refused, so the client stays patchable.
        Assert.False(FpsService.PatchFpsLimitPreCu(exe, 500f));
        Assert.True(FpsService.LooksLikePreCuFpsPatchable(exe));

        // The newest backup is the unpatched 60 client, so the bytes must match the original
        // exactly.
        Assert.True(FpsService.RestoreLatestBackup(exe));
        Assert.Equal(original, File.ReadAllBytes(exe));
    }

    [Fact]
    public void A_client_without_the_store_or_with_an_implausible_cap_is_not_patchable()
    {
        var dir = NewDir();
        var plain = Path.Combine(dir, "plain.exe");
        // 128 zero bytes carry neither a PE header nor the FPS store.
        File.WriteAllBytes(plain, new byte[128]);
        var odd = Path.Combine(dir, "odd.exe");
        // This client has the store, but it holds a cap of 1000.
        File.WriteAllBytes(odd, LaunchServiceTests.StandInClient(1000f));

        Assert.False(FpsService.LooksLikePreCuFpsPatchable(plain));
        Assert.False(FpsService.PatchFpsLimitPreCu(plain));
        Assert.False(FpsService.LooksLikePreCuFpsPatchable(odd));
        // There is no backup beside plain.exe to restore.
        Assert.False(FpsService.RestoreLatestBackup(plain));
    }

    [Fact]
    public void Backup_moves_profiles_aside_and_Restore_only_fills_an_empty_place()
    {
        var dir = NewDir();
        var profiles = Path.Combine(dir, "profiles");
        Directory.CreateDirectory(Path.Combine(profiles, "default"));
        File.WriteAllText(Path.Combine(profiles, "default", "user.cfg"), "mine");

        // Backup returns the folder it moved the profiles into.
        var backup = ProfilesUtil.Backup(dir);
        Assert.False(Directory.Exists(profiles));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(backup, "default", "user.cfg")));

        ProfilesUtil.Restore(dir);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(profiles, "default", "user.cfg")));
        Assert.False(Directory.Exists(backup));

        // A profiles folder the game made again is never overwritten.
        ProfilesUtil.Backup(dir);
        Directory.CreateDirectory(profiles);
        // The profiles folder now exists but is empty, so Restore leaves it empty and keeps the
        // backup.
        ProfilesUtil.Restore(dir);
        Assert.Empty(Directory.GetFileSystemEntries(profiles));
        Assert.True(Directory.Exists(backup));
    }
}
