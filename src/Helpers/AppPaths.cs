/*
 * Decides where the launcher keeps its data. If a .portable marker file exists in the Data folder
 * beside the executable, that folder is used; otherwise a per-user folder under local application
 * data is used. The choice is made on the first read of DataDir and cached, and the config,
 * server, log and background paths are all built from it. When the per-user folder is chosen, the
 * config and server files are copied over from the portable folder if they exist there and are
 * still missing in the new location.
 */
using System;
using System.IO;

namespace EvlaTra.Launcher.Helpers;

public static class AppPaths
{
    private static readonly string BaseDir =
        AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static readonly string PortableDataDir = Path.Combine(BaseDir, "Data");
    private static readonly string LocalDataDir =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Corvid Shard",
            "Launcher",
            "Data");
    private static readonly string PortableMarker = Path.Combine(PortableDataDir, ".portable");

    private static string? _resolvedDataDir;

    public static string DataDir
    {
        get
        {
            // The marker is checked only on the first read, so creating or deleting it later has
            // no effect until the process restarts.
            if (_resolvedDataDir != null)
                return _resolvedDataDir;

            var portable = File.Exists(PortableMarker);
            _resolvedDataDir = portable ? PortableDataDir : LocalDataDir;

            try
            {
                Directory.CreateDirectory(_resolvedDataDir);
            }
            catch
            {
                // Best effort.
            }

            if (!portable)
            {
                try
                {
                    MigrateFromPortableIfNeeded();
                }
                catch
                {
                    // Best effort only.
                }
            }

            return _resolvedDataDir;
        }
    }
    public static string ConfigPath => Path.Combine(DataDir, "launcher.json");
    public static string ServersPath => Path.Combine(DataDir, "servers.json");
    public static string LogsDir => Path.Combine(DataDir, "logs");
    public static string UserBackgroundsDir => Path.Combine(DataDir, "Backgrounds", "user");

    private static void MigrateFromPortableIfNeeded()
    {
        var oldConfig = Path.Combine(PortableDataDir, "launcher.json");
        var oldServers = Path.Combine(PortableDataDir, "servers.json");
        var newConfig = Path.Combine(LocalDataDir, "launcher.json");
        var newServers = Path.Combine(LocalDataDir, "servers.json");

        Directory.CreateDirectory(LocalDataDir);

        // Existing per-user files are never overwritten, so each file is copied at most once and
        // later edits in the new location survive.
        if (File.Exists(oldConfig) && !File.Exists(newConfig))
            File.Copy(oldConfig, newConfig, overwrite: false);

        if (File.Exists(oldServers) && !File.Exists(newServers))
            File.Copy(oldServers, newServers, overwrite: false);
    }
}
