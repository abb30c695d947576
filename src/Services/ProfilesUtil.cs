/*
 * Moves an install's profiles folder aside to profiles_backup and back again. Both methods use the
 * same two folder names, and Restore acts only when profiles is absent, so calling Backup and then
 * Restore puts the folder back in place.
 */
using System.IO;

namespace EvlaTra.Launcher.Services;

public static class ProfilesUtil
{
    public static string Backup(string installDir)
    {
        string profiles = Path.Combine(installDir, "profiles");
        string backup = Path.Combine(installDir, "profiles_backup");

        // When both folders exist, the current profiles folder is deleted and the older backup
        // passes through profiles back to profiles_backup below, so the existing backup is what
        // survives.
        if (Directory.Exists(backup) && Directory.Exists(profiles))
        {
            Directory.Delete(profiles, true);
            Directory.Move(backup, profiles);
        }

        if (Directory.Exists(profiles))
        {
            if (Directory.Exists(backup))
                Directory.Delete(backup, true);

            Directory.Move(profiles, backup);
        }

        // The backup path is returned even when nothing was moved.
        return backup;
    }

    public static void Restore(string installDir)
    {
        string profiles = Path.Combine(installDir, "profiles");
        string backup = Path.Combine(installDir, "profiles_backup");

        // Nothing happens if profiles already exists or there is no backup.
        if (Directory.Exists(backup) && !Directory.Exists(profiles))
            Directory.Move(backup, profiles);
    }
}
