using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using EvlaTra.Launcher.Models;

namespace EvlaTra.Launcher.Services
{
    public static class BackgroundResolver
    {
        /// <summary>
        /// Only these extensions count as images, compared case-insensitively, so "BG.PNG" is
        /// listed. MapIdToPath also tries extensions in this set's enumeration order.
        /// </summary>
        private static readonly HashSet<string> _exts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png",".jpg",".jpeg"
        };

        // ---- Base folders ----
        private static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

        private static string BuiltinDir =>
            Path.Combine(BaseDir, "Assets", "Backgrounds", "builtin");

        // User backgrounds live next to the launcher under Data\Backgrounds\user
        private static string UserDir =>
            Path.Combine(BaseDir, "Data", "Backgrounds", "user");

        // Old location (pre-move). We still list these so existing user files show up.
        private static string LegacyUserDir =>
            Path.Combine(BaseDir, "Assets", "Backgrounds", "user");

        // ---- Enumerators ----

        public static IEnumerable<string> EnumerateBuiltins()
        {
            try
            {
                // Creating the folder first means a missing folder gives an empty list instead of
                // an exception. The result holds bare top-level file names and is materialised, so
                // the directory is read only once.
                Directory.CreateDirectory(BuiltinDir);

                return Directory.EnumerateFiles(BuiltinDir, "*", SearchOption.TopDirectoryOnly)
                    .Where(f => _exts.Contains(Path.GetExtension(f)))
                    .Select(Path.GetFileName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n!)
                    .ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        public static IEnumerable<string> EnumerateUsers()
        {
            try
            {
                Directory.CreateDirectory(UserDir);
                try { Directory.CreateDirectory(LegacyUserDir); } catch { /* legacy optional */ }

                // pull from both (new + legacy), dedupe case-insensitively
                var files = new List<string>();
                // Each folder is read in its own try, so an unreadable folder still lets the other
                // contribute. Files from the new folder come first.
                try { files.AddRange(Directory.EnumerateFiles(UserDir, "*", SearchOption.TopDirectoryOnly)); } catch { }
                try { files.AddRange(Directory.EnumerateFiles(LegacyUserDir, "*", SearchOption.TopDirectoryOnly)); } catch { }

                // Dedupe runs on the names, so the same file name in both folders is listed once.
                return files
                    .Where(f => _exts.Contains(Path.GetExtension(f)))
                    .Select(Path.GetFileName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        public static IEnumerable<string> EnumerateAllIds(bool includeBuiltins = true, bool includeUsers = true)
        {
            IEnumerable<string> b = Array.Empty<string>();
            IEnumerable<string> u = Array.Empty<string>();

            // Names are prefixed lazily, builtins before users, giving ids such as
            // "builtin:bg_1.png" that MapIdToPath accepts.
            if (includeBuiltins) b = EnumerateBuiltins().Select(n => $"builtin:{n}");
            if (includeUsers) u = EnumerateUsers().Select(n => $"user:{n}");

            return b.Concat(u);
        }

        public static string PickRandomId(Random? rng = null, bool includeUsers = false)
        {
            try
            {
                var all = EnumerateAllIds(includeBuiltins: true, includeUsers: includeUsers).ToArray();
                // With no images at all, the empty string is returned, and
                // GetEffectiveBackgroundId treats that as no pick.
                if (all.Length == 0) return string.Empty;

                rng ??= new Random();
                return all[rng.Next(all.Length)];
            }
            catch
            {
                return string.Empty;
            }
        }

        // ---- Resolve helpers ----

        public static string MapIdToPath(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return string.Empty;

            try
            {
                // Splitting at most once keeps any later colons in the name, e.g. "user:a:b.png"
                // gives the name "a:b.png". An id with no colon is rejected.
                var parts = id.Split(':', 2);
                if (parts.Length != 2) return string.Empty;

                var prefix = parts[0];
                var name = parts[1];

                var baseDir = prefix.Equals("builtin", StringComparison.OrdinalIgnoreCase)
                    ? BuiltinDir
                    : prefix.Equals("user", StringComparison.OrdinalIgnoreCase)
                        ? UserDir
                        : string.Empty;

                if (string.IsNullOrEmpty(baseDir)) return string.Empty;

                bool isUser = prefix.Equals("user", StringComparison.OrdinalIgnoreCase);

                // A name without an extension is tried with each image extension in turn. For user
                // ids, the new folder and then the legacy one are checked for each extension,
                // before the bare name itself is tried.
                if (string.IsNullOrWhiteSpace(Path.GetExtension(name)))
                {
                    foreach (var ext in _exts)
                    {
                        var candNew = Path.Combine(baseDir, name + ext);
                        if (File.Exists(candNew)) return candNew;

                        if (isUser)
                        {
                            try
                            {
                                var candOld = Path.Combine(LegacyUserDir, name + ext);
                                if (File.Exists(candOld)) return candOld;
                            }
                            catch { }
                        }
                    }
                }

                var primary = Path.Combine(baseDir, name);
                if (File.Exists(primary)) return primary;

                // Only user ids have a legacy folder; a builtin name that is not found resolves to
                // the empty string.
                if (isUser)
                {
                    try
                    {
                        var legacy = Path.Combine(LegacyUserDir, name);
                        if (File.Exists(legacy)) return legacy;
                    }
                    catch { }
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string GetEffectiveBackgroundId(LauncherConfig cfg, string activeServerId, Random? rng = null)
        {
            try
            {
                var bg = cfg?.Background;
                if (bg == null) return FallbackId();

                // The per-server entry wins only when ApplyToAll is false and the server has an
                // entry. If that entry neither randomises nor names an image, the global settings
                // decide.
                if (!bg.ApplyToAll && bg.PerServer != null &&
                    bg.PerServer.TryGetValue(activeServerId ?? string.Empty, out var per) && per != null)
                {
                    if (per.RandomOnStart)
                    {
                        // The per-server random pick can include user images, while the global
                        // random pick below uses builtins only.
                        var rid = PickRandomId(rng, includeUsers: true);
                        return string.IsNullOrWhiteSpace(rid) ? FallbackId() : rid;
                    }
                    // The selected id is returned as stored, without checking that it maps to a
                    // file, so the resolved path can still be empty.
                    if (!string.IsNullOrWhiteSpace(per.SelectedId))
                        return per.SelectedId!;
                }

                if (bg.Global != null)
                {
                    if (bg.Global.RandomOnStart)
                    {
                        var rid = PickRandomId(rng, includeUsers: false);
                        return string.IsNullOrWhiteSpace(rid) ? FallbackId() : rid;
                    }
                    if (!string.IsNullOrWhiteSpace(bg.Global.SelectedId))
                        return bg.Global.SelectedId!;
                }

                return FallbackId();
            }
            catch
            {
                return FallbackId();
            }
        }

        /// <summary>
        /// Chains id selection and resolution; the result is an existing file path or the empty
        /// string.
        /// </summary>
        public static string GetEffectiveBackgroundPath(LauncherConfig cfg, string activeServerId, Random? rng = null)
        {
            var id = GetEffectiveBackgroundId(cfg, activeServerId, rng);
            return MapIdToPath(id);
        }

        private static string FallbackId()
        {
            // Each common name is tried as .png and then .jpg. If none exists, the first listed
            // builtin is used, and with no builtins the result is empty.
            var common = new[] { "bg_1", "bg1", "default", "launcher_bg" };
            foreach (var cand in common)
            {
                var idPng = $"builtin:{cand}.png"; if (!string.IsNullOrWhiteSpace(MapIdToPath(idPng))) return idPng;
                var idJpg = $"builtin:{cand}.jpg"; if (!string.IsNullOrWhiteSpace(MapIdToPath(idJpg))) return idJpg;
            }

            var firstBuiltin = EnumerateBuiltins().FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstBuiltin)) return $"builtin:{firstBuiltin}";

            return string.Empty;
        }
    }
}
