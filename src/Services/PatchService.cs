/*
 * Edits the selected server's user.cfg in a fixed way: it loads the file into a buffer, removes
 * every deferTerrain line, sets the maximum free-chase camera zoom to 27 and saves the buffer
 * back. ApplyAsync does all of this work synchronously and returns an already-completed task.
 * RemoveKeysFromBuffer replaces the caller's buffer through its ref parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EvlaTra.Launcher.Models;

namespace EvlaTra.Launcher.Services;
  public static class PatchService
    {
        // Best-effort EXE name detector (used to pick a sane default EXE).
        private static string ResolveExeName(ServerEntry? s)
        {
            var id = s?.Id ?? s?.Name ?? string.Empty;
            var low = id.ToLowerInvariant();

            if (low.Contains("nge"))
                return "SwgClient_r.exe";

            // Default to Pre-CU
            return "SWGEmu.exe";
        }
        public static Task ApplyAsync(ServerEntry server)
        {
            if (server == null) return Task.CompletedTask;

            // Any failure in loading, editing or saving is swallowed, so callers can't tell
            // whether the file changed.
            try
            {
                var installDir = server.InstallDir ?? string.Empty;
                // A null, blank or missing install directory ends the call before any file is
                // touched.
                if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
                    return Task.CompletedTask;

                var userCfgPath = Path.Combine(installDir, "user.cfg");
                var raw = CfgService.LoadCfg(userCfgPath);

                // REMOVE deferTerrain Workaround for Some Players.
                RemoveKeysFromBuffer(ref raw, "deferTerrain=");

                CfgService.SetKey(ref raw, "freeChaseCameraMaximumZoom", "27");

                CfgService.SaveCfg(userCfgPath, raw);
            }
            catch { /* no-op */ }

            return Task.CompletedTask;
        }

        private static void RemoveKeysFromBuffer(ref StringBuilder sb, params string[] keyPrefixes)
        {
            if (keyPrefixes == null || keyPrefixes.Length == 0) return;

            var text = sb.ToString();
            // The text is split on both CRLF and LF and rejoined with Environment.NewLine, so
            // every line ending becomes the platform form. A trailing newline leaves an empty last
            // element, which is kept.
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            var keep = new List<string>(lines.Length);

            foreach (var raw in lines)
            {
                var trimmed = raw?.TrimStart() ?? string.Empty;

                // Comment lines are checked after leading whitespace is trimmed, and they are
                // always kept. So "// deferTerrain=1" survives, while "  DeferTerrain=1" is
                // dropped because the prefix match is case-insensitive.
                if (trimmed.StartsWith("//"))
                {
                    keep.Add(raw ?? string.Empty);
                    continue;
                }

                var shouldRemove = false;
                foreach (var p in keyPrefixes)
                {
                    if (string.IsNullOrEmpty(p)) continue;

                    if (trimmed.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    {
                        shouldRemove = true;
                        break;
                    }
                }

                if (!shouldRemove)
                    keep.Add(raw ?? string.Empty);
            }

            sb = new StringBuilder(string.Join(Environment.NewLine, keep));
        }
    }
