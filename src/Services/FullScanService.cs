/*
 * Compares the files listed in a remote manifest with an install folder. RunAsync downloads
 * whatever is missing or fails its hash or size check, while EvaluateAsync only counts and lists
 * those files. Both entry points validate the server entry, fetch the manifest text with retries,
 * and turn JSON or plain-text listings into items with normalized hashes. They map each item to a
 * path kept under the install folder. RunAsync streams each needed file into a staging file,
 * verifies it, and moves it into place with repeated replace attempts. All HTTP requests go
 * through one shared HttpClient, progress goes out only through the caller's report callback, and
 * download and replace failures are also appended to a log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EvlaTra.Launcher.Models;

namespace EvlaTra.Launcher.Services
{
    /// <summary>
    /// Holds no per-scan state: only the shared HttpClient and JSON options live in static fields,
    /// so scans for different server entries share no counters.
    /// </summary>
    public static class FullScanService
    {
        /// <summary>
        /// Shared by the manifest fetch and the file downloads, counting the first try.
        /// </summary>
        private const int MaxAttempts = 3;

        // ------------- Public progress models -------------

        public sealed class Progress
        {
            /// <summary>
            /// Runs from 0 to 100. RunAsync computes it from the item index and, during a download,
            /// from the received fraction of the current item's share.
            /// </summary>
            public double Percent { get; set; }
            public string Message { get; set; } = "";
        }

        public sealed class EvaluationResult
        {
            /// <summary>
            /// Counts every manifest item, including ones skipped for an empty or out-of-root path,
            /// so the four category counts can add up to less than this.
            /// </summary>
            public int Total { get; init; }
            public int UpToDate { get; init; }
            public int Missing { get; init; }
            public int Mismatched { get; init; }
            public int SizeMismatch { get; init; }
            /// <summary>
            /// True when at least one file is missing, has a wrong hash, or has a wrong size. Files
            /// that could not be read during the check are counted under Mismatched.
            /// </summary>
            public bool NeedsUpdate => (Missing + Mismatched + SizeMismatch) > 0;

            /// <summary>
            /// Holds one entry per file counted in Missing, Mismatched or SizeMismatch, in manifest
            /// order.
            /// </summary>
            public List<NeededFile> NeededFiles { get; init; } = new();
        }

        public sealed class NeededFile
        {
            /// <summary>
            /// Relative path after NormalizePath, using the platform separator.
            /// </summary>
            public string RelPath { get; init; } = "";
            /// <summary>
            /// The item's own URL if given, otherwise one built from the base URL. It is null when
            /// neither could be formed.
            /// </summary>
            public string? Url { get; init; }
            public long? Size { get; init; }
            public string? Md5 { get; init; }
            public string? Sha1 { get; init; }
            public string? Sha256 { get; init; }
            /// <summary>
            /// A read error during EvaluateAsync's check is also reported as hash-mismatch.
            /// </summary>
            public string Reason { get; init; } = "missing";  // "missing" | "size-mismatch" | "hash-mismatch"
        }

        // ------------- Manifest models -------------

        private sealed class ManifestObjectRoot
        {
            /// <summary>
            /// Both spellings are accepted. ParseManifest prefers baseUrl, then base_url, then the
            /// folder of the manifest URL.
            /// </summary>
            [JsonPropertyName("baseUrl")] public string? BaseUrl { get; set; }
            [JsonPropertyName("base_url")] public string? Base_url { get; set; }
            /// <summary>
            /// An empty list makes ParseManifest treat the text as some other format.
            /// </summary>
            [JsonPropertyName("files")] public List<ManifestItem> Files { get; set; } = new();
        }

        private sealed class ManifestItem
        {
            [JsonPropertyName("path")] public string? Path { get; set; }
            /// <summary>
            /// Used as the path when Path is absent.
            /// </summary>
            [JsonPropertyName("name")] public string? Name { get; set; }
            [JsonPropertyName("url")] public string? Url { get; set; }
            [JsonPropertyName("sha1")] public string? Sha1 { get; set; }
            [JsonPropertyName("md5")] public string? Md5 { get; set; }
            [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
            /// <summary>
            /// NormalizeItem copies a 32, 40 or 64 character value into Md5, Sha1 or Sha256, and
            /// only when that field is blank.
            /// </summary>
            [JsonPropertyName("hash")] public string? Hash { get; set; } // auto-guess by length
            /// <summary>
            /// Only positive sizes are used in checks; zero or null means the size is not compared.
            /// </summary>
            [JsonPropertyName("size")] public long? Size { get; set; }
        }

        /// <summary>
        /// Case-insensitive names, skipped comments and allowed trailing commas let loosely written
        /// manifests still deserialize.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        // ------------- HTTP client with UA -------------

        private static readonly HttpClient _http = CreateHttp();

        /// <summary>
        /// One client is reused for every request. Its 60-second timeout raises
        /// OperationCanceledException without the caller's token being cancelled, and both retry
        /// loops treat that as a failed attempt.
        /// </summary>
        private static HttpClient CreateHttp()
        {
            var c = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
            // A value the header parser rejects is ignored, leaving the client without a
            // User-Agent instead of failing static initialization.
            try { c.DefaultRequestHeaders.UserAgent.ParseAdd("ElsaRa/1.0 (+fullscan)"); } catch { }
            return c;
        }

        // ------------- Manifest parsing robust to JSON/CSV -------------

        private static (string? BaseUrl, List<ManifestItem> Items) ParseManifest(string text, string manifestUrl)
        {
            // Try object-root { baseUrl, files[] }
            try
            {
                // Formats are tried in turn, and the first that yields at least one entry wins. A
                // deserialization exception or an empty result moves on, so a valid object whose
                // files list is empty falls through to the array and text attempts.
                var obj = JsonSerializer.Deserialize<ManifestObjectRoot>(text, _json);
                if (obj?.Files is { Count: > 0 })
                {
                    // Coalesce skips null and whitespace values, so a blank baseUrl still falls
                    // back to base_url and then to the manifest's folder.
                    var baseUrl = Coalesce(obj.BaseUrl, obj.Base_url, GuessBaseFromManifestUrl(manifestUrl));
                    // NormalizeItem mutates and returns the same instances.
                    var items = obj.Files.Select(NormalizeItem).ToList();
                    return (baseUrl, items);
                }
            }
            catch { /* not an object root */ }

            // Try array-of-objects
            try
            {
                // An array of plain strings throws here and is caught, reaching the next attempt.
                var arr = JsonSerializer.Deserialize<List<ManifestItem>>(text, _json);
                if (arr is { Count: > 0 })
                {
                    // Arrays carry no base URL, so files resolve against the folder that contains
                    // the manifest.
                    var baseUrl = GuessBaseFromManifestUrl(manifestUrl);
                    var items = arr.Select(NormalizeItem).ToList();
                    return (baseUrl, items);
                }
            }
            catch { /* not an array of objects */ }

            // Try array-of-strings
            try
            {
                var list = JsonSerializer.Deserialize<List<string>>(text, _json);
                if (list is { Count: > 0 })
                {
                    var baseUrl = GuessBaseFromManifestUrl(manifestUrl);
                    // Each non-blank string becomes an item whose only field is its path.
                    var items = list.Where(s => !string.IsNullOrWhiteSpace(s))
                                    .Select(s => NormalizeItem(new ManifestItem { Path = s }))
                                    .ToList();
                    return (baseUrl, items);
                }
            }
            catch { /* not an array of strings */ }

            // CSV / TXT fallback (otherwise we'd send JSON to this path)
            var trimmed = text.TrimStart();
            // Text starting with a brace or bracket that no JSON attempt accepted, including an
            // empty array, returns no items rather than being read line by line.
            if (trimmed.StartsWith("{", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                // It *looks* like JSON but didn't parse - bail out cleanly
                return (GuessBaseFromManifestUrl(manifestUrl), new List<ManifestItem>());
            }

            // Plain text: each non-blank line gives one path, taken as the first non-empty field
            // after splitting on comma, semicolon or tab. For example, "data/a.pak;1234;abc"
            // yields "data/a.pak", and the other fields are dropped.
            var lines = text.Replace("\r", "")
                            .Split('\n')
                            .Select(l => l?.Trim())
                            .Where(l => !string.IsNullOrWhiteSpace(l))
                            .Select(l => l!.Split(new[] { ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim());

            // This format carries no hashes or sizes, so RunAsync treats any existing file as
            // current and EvaluateAsync counts it as up-to-date.
            var baseUrlCsv = GuessBaseFromManifestUrl(manifestUrl);
            var itemsCsv = lines.Select(path => NormalizeItem(new ManifestItem { Path = path })).ToList();
            return (baseUrlCsv, itemsCsv);
        }

        /// <summary>
        /// Fills in derived fields in place: Path from Name, a typed hash from the generic Hash,
        /// and then every hash is cleaned to lowercase hex or dropped.
        /// </summary>
        private static ManifestItem NormalizeItem(ManifestItem it)
        {
            it.Path ??= it.Name;

            // If only Hash is provided, infer by length
            if (!string.IsNullOrWhiteSpace(it.Hash))
            {
                var h = it.Hash.Trim();
                // An explicit typed field wins over Hash. A Hash of any length other than 32, 40
                // or 64 is ignored.
                if (h.Length == 32 && string.IsNullOrWhiteSpace(it.Md5)) it.Md5 = h;
                else if (h.Length == 40 && string.IsNullOrWhiteSpace(it.Sha1)) it.Sha1 = h;
                else if (h.Length == 64 && string.IsNullOrWhiteSpace(it.Sha256)) it.Sha256 = h;
            }

            // Cleaning runs after the inference so that an inferred value passes the same length
            // check.
            it.Sha256 = NormalizeHex(it.Sha256);
            it.Sha1 = NormalizeHex(it.Sha1);
            it.Md5 = NormalizeHex(it.Md5);
            return it;
        }

        private static string? NormalizeHex(string? h)
        {
            if (string.IsNullOrWhiteSpace(h)) return null;
            // Every non-hex character is removed before the length test, so a value written with
            // spaces or colons between byte pairs keeps only its digits.
            var clean = new string(h.Trim().Where(IsHex).ToArray());
            // A null here lets VerifyHash fall back to the next weaker hash. If every hash ends up
            // null, the callers fall back to the size check.
            if (clean.Length != 32 && clean.Length != 40 && clean.Length != 64) return null; // invalid length
            // Lowercase output matches VerifyHash, which lowercases the computed hex.
            return clean.ToLowerInvariant();
        }

        private static bool IsHex(char c) => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');

        private static string? GuessBaseFromManifestUrl(string manifestUrl)
        {
            try
            {
                // Returns the absolute manifest URL cut after its last slash. A manifest at
                // .../client/files.json gives .../client/, and a relative or malformed URL gives
                // null.
                var u = new Uri(manifestUrl, UriKind.Absolute);
                var full = u.ToString();
                var i = full.LastIndexOf('/');
                return i >= 0 ? full[..(i + 1)] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// An absolute value in relative is returned unchanged. A missing base or path gives null,
        /// which RunAsync reports as having no URL.
        /// </summary>
        private static string? BuildUrl(string? baseUrl, string relative)
        {
            // If 'relative' is already absolute, use it
            if (!string.IsNullOrWhiteSpace(relative) &&
                Uri.IsWellFormedUriString(relative, UriKind.Absolute))
                return relative;

            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(relative))
                return null;

            // Ensure the base ends with a slash
            var baseFixed = baseUrl.Trim();
            // Backslashes become slashes and leading slashes are dropped, because a leading slash
            // would make Uri resolve from the host root and discard the base path.
            var relFixed = relative.Replace('\\', '/').Trim().TrimStart('/');

            // Without the trailing slash, Uri resolution would replace the base's last segment
            // instead of appending to it.
            if (!baseFixed.EndsWith("/")) baseFixed += "/";

            // Detect "just the folder name" in 'relative' (e.g. baseFixed ends with /client/)
            // and we accidentally got relFixed == "client/auto-update_version"
            // In that case, drop the first segment of relFixed.
            try
            {
                var bu = new Uri(baseFixed, UriKind.Absolute);
                // For a base whose path ends in /client/, the last segment is "client/", trimmed
                // to "client". A base at the host root gives an empty segment, and the check is
                // skipped.
                var lastSeg = bu.Segments.LastOrDefault()?.TrimEnd('/'); // e.g. "client"
                if (!string.IsNullOrEmpty(lastSeg))
                {
                    var firstRelSeg = relFixed.IndexOf('/');
                    var firstToken = firstRelSeg >= 0 ? relFixed[..firstRelSeg] : relFixed;
                    // Worked example: base .../client/ and path "client/data/a.pak" share the
                    // token "client", so the result is .../client/data/a.pak rather than
                    // .../client/client/data/a.pak. The match ignores case.
                    if (firstToken.Equals(lastSeg, StringComparison.OrdinalIgnoreCase))
                    {
                        // A path that is only the folder name, such as "client", leaves an empty
                        // remainder, so the base URL itself is returned.
                        var rest = firstRelSeg >= 0 && firstRelSeg + 1 < relFixed.Length
                            ? relFixed[(firstRelSeg + 1)..]
                            : string.Empty;
                        relFixed = rest;
                    }
                }

                // Use Uri's combiner but keep base path by using single relative segment
                return new Uri(bu, relFixed).ToString();
            }
            catch
            {
                // Fall back to naive concat if something unexpected
                return baseFixed + relFixed;
            }
        }

        private static string NormalizePath(string pathOrName)
        {
            // Backslashes become slashes, surrounding whitespace and leading slashes are removed,
            // every "../" sequence is deleted, and slashes are mapped to the platform separator.
            // The result still goes through SafeCombineUnderRoot before use.
            return pathOrName.Replace('\\', '/')
                             .Trim()
                             .TrimStart('/')
                             .Replace("../", "")
                             .Replace("..\\", "")
                             .Replace('/', Path.DirectorySeparatorChar);
        }

        private static string? SafeCombineUnderRoot(string root, string relative)
        {
            try
            {
                // Returns null unless the resolved path lies inside the root, compared
                // case-insensitively. Any path exception also yields null, which both scan loops
                // treat as a skip.
                var rootFull = Path.GetFullPath(root);
                // The root is compared with its trailing separator, so a sibling folder whose
                // name merely starts with the install folder's name does not pass.
                if (!Path.EndsInDirectorySeparator(rootFull)) rootFull += Path.DirectorySeparatorChar;
                // If relative is itself rooted, Path.Combine returns it unchanged and the prefix
                // test decides. GetFullPath collapses remaining dot segments first.
                var combined = Path.GetFullPath(Path.Combine(rootFull, relative));
                if (!combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return null;
                return combined;
            }
            catch { return null; }
        }

        // ------------- Core services -------------

        public static async Task RunAsync(
            ServerEntry server,
            Action<Progress> report,
            CancellationToken ct = default)
        {
            // Validates the server, fetches and parses the manifest, then checks each item's local
            // file and downloads a replacement when needed. A null callback becomes a no-op so
            // report can be called unconditionally. Caller cancellation propagates as
            // OperationCanceledException; other per-file failures are reported and the loop moves
            // on.
            report ??= _ => { };
            if (!ValidateServer(server, report)) return;

            // Both values were checked non-blank by ValidateServer, which also confirmed that the
            // directory exists.
            var installDir = server.InstallDir!;
            var manifestUrl = server.FullScanUrl!;

            report(new Progress { Percent = 0, Message = "Checking manifest..." });

            string manifestText;
            try
            {
                // Only caller cancellation escapes. Any other fetch failure after the retries ends
                // the run with a message, and no files are touched.
                manifestText = await GetStringWithRetryAsync(manifestUrl, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                report(new Progress { Percent = 0, Message = "Failed to fetch manifest: " + ex.Message });
                return;
            }

            var (baseUrl, items) = ParseManifest(manifestText, manifestUrl);
            // An empty list covers JSON-looking text that failed to parse as well as a manifest
            // that really lists nothing.
            if (items.Count == 0)
            {
                report(new Progress { Percent = 0, Message = "Manifest contained no files." });
                return;
            }

            report(new Progress { Percent = 0, Message = $"Preparing scan... ({items.Count} files)" });
            // Returns to the caller once before the per-file loop. The hashing inside the loop is
            // synchronous.
            await Task.Yield();

            var total = items.Count;
            var index = 0;

            foreach (var it in items)
            {
                ct.ThrowIfCancellationRequested();
                // index counts every item, skipped ones included, so messages read index/total
                // against the full manifest size.
                index++;

                // rel keeps the manifest spelling for URL building, while normRel is used for the
                // local path.
                var rel = it.Path ?? it.Name ?? "";
                var normRel = NormalizePath(rel);
                if (string.IsNullOrWhiteSpace(normRel))
                {
                    // A skipped item reports the start of its share, (index-1)*100/total, so item
                    // 3 of 4 reports 50.
                    report(new Progress { Percent = ((index - 1) * 100.0 / total), Message = $"{index}/{total} - Skipping empty path" });
                    continue;
                }

                var localPath = SafeCombineUnderRoot(installDir, normRel);
                if (localPath == null)
                {
                    report(new Progress { Percent = ((index - 1) * 100.0 / total), Message = $"{index}/{total} - Invalid path, skipping" });
                    continue;
                }

                var localDir = Path.GetDirectoryName(localPath)!;
                // The folder is created before the existence check, so it exists even when the
                // file later turns out current or has no URL.
                Directory.CreateDirectory(localDir);

                var msgPrefix = $"{index}/{total}";
                report(new Progress { Percent = ((index - 1) * 100.0 / total), Message = msgPrefix + " - Checking " + Path.GetFileName(localPath) });

                // Decide if we need to update
                var needsUpdate = true;
                // For an existing file, a hash decides if one is present, otherwise a positive
                // size, otherwise the file is assumed current. A file that does not exist always
                // needs an update.
                if (File.Exists(localPath))
                {
                    // Any error while reading or hashing the file, such as it being locked, forces
                    // a download.
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(it.Sha256) || !string.IsNullOrWhiteSpace(it.Sha1) || !string.IsNullOrWhiteSpace(it.Md5))
                        {
                            // VerifyHash checks only the strongest hash present: SHA-256, then
                            // SHA-1, then MD5.
                            needsUpdate = !VerifyHash(localPath, it.Sha256, it.Sha1, it.Md5);
                        }
                        else if (it.Size is > 0)
                        {
                            needsUpdate = new FileInfo(localPath).Length != it.Size;
                        }
                        else
                        {
                            needsUpdate = false;
                        }
                    }
                    catch { needsUpdate = true; }
                }

                if (!needsUpdate)
                {
                    // An up-to-date item reports the end of its share, index*100/total.
                    report(new Progress { Percent = (index * 100.0 / total), Message = msgPrefix + " OK Up-to-date" });
                    continue;
                }

                // The manifest's own URL wins. Otherwise the raw path is resolved against the
                // base, including the repeated-folder trimming in BuildUrl.
                var fileUrl = !string.IsNullOrWhiteSpace(it.Url) ? it.Url : BuildUrl(baseUrl, rel);
                if (string.IsNullOrWhiteSpace(fileUrl))
                {
                    report(new Progress { Percent = ((index - 1) * 100.0 / total), Message = msgPrefix + " - No URL for " + normRel + ", skipping" });
                    continue;
                }

                // Each item owns a 100/total slice. With 4 items, item 2 spans 25 to 50, and half
                // its bytes received reports 37.5.
                double startPct = (index - 1) * 100.0 / total;
                double rangePct = 100.0 / total;
                // Downloads go to a sibling ".new" file, so the current file stays in place until
                // the new one passes validation. DownloadToFileOnceAsync itself writes first to
                // ".new.download".
                var stagedPath = localPath + ".new";

                try
                {
                    await DownloadToFileWithRetryAsync(
                        fileUrl,
                        stagedPath,
                        (bytes, totalBytes) =>
                        {
                            // Without a known length, the downloader calls back only once with
                            // (1,1), so progress jumps to the end of this item's slice.
                            var frac = totalBytes > 0 ? Math.Clamp((double)bytes / totalBytes, 0.0, 1.0) : 0.0;
                            report(new Progress
                            {
                                Percent = startPct + (frac * rangePct),
                                Message = msgPrefix + " Downloading " + Path.GetFileName(localPath) + ProgressSuffix(frac)
                            });
                        },
                        ct).ConfigureAwait(false);

                    // Same rule as the check above: a hash if present, otherwise a positive size,
                    // otherwise the file is accepted unvalidated.
                    bool ok = true;
                    if (!string.IsNullOrWhiteSpace(it.Sha256) || !string.IsNullOrWhiteSpace(it.Sha1) || !string.IsNullOrWhiteSpace(it.Md5))
                        ok = VerifyHash(stagedPath, it.Sha256, it.Sha1, it.Md5);
                    else if (it.Size is > 0)
                        ok = new FileInfo(stagedPath).Length == it.Size;

                    // Throwing sends a bad download to the catch below, which reports it without
                    // touching the target file.
                    if (!ok) throw new InvalidDataException("Validation failed");

                    // Moves the staged file over the target, clearing read-only and retrying as
                    // needed, and throws if every try fails.
                    TryReplaceFileRobust(stagedPath, localPath);

                    report(new Progress { Percent = index * 100.0 / total, Message = msgPrefix + " OK Downloaded" });
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A per-file failure does not stop the scan; the progress stays at the start
                    // of this item's slice.
                    report(new Progress { Percent = startPct, Message = msgPrefix + " ERROR " + ex.Message });
                }
                finally
                {
                    // Removes any leftover staged file on every path out of the try.
                    try { if (File.Exists(stagedPath)) File.Delete(stagedPath); } catch { }
                }
            }

            // The scan time is recorded even when some files failed, and errors from the post-scan
            // patch step are swallowed so the completion message is still sent.
            try
            {
                server.LastScanUtc = DateTime.UtcNow;
                if (server.ReapplyPatchesAfterScan)
                    CfgService.ReapplyPatchesAfterScan(server);
            }
            catch { }

            report(new Progress { Percent = 100, Message = "Full scan complete." });
        }

        /// <summary>
        /// Evaluate the manifest vs disk. Does NOT download anything.
        /// </summary>
        public static async Task<EvaluationResult> EvaluateAsync(
            ServerEntry server,
            Action<Progress>? report = null,
            CancellationToken ct = default)
        {
            // Mirrors RunAsync's validation, fetch and per-item path mapping, but classifies each
            // file instead of fixing it. Failures before the loop return an empty result with
            // every count at zero.
            report ??= _ => { };

            var evalNeeded = new List<NeededFile>();
            if (!ValidateServer(server, report))
                return new EvaluationResult { NeededFiles = evalNeeded };

            var installDir = server.InstallDir!;
            var manifestUrl = server.FullScanUrl!;

            report(new Progress { Percent = 0, Message = "Checking manifest..." });

            string manifestText;
            try { manifestText = await GetStringWithRetryAsync(manifestUrl, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                report(new Progress { Percent = 0, Message = "Failed to fetch manifest: " + ex.Message });
                return new EvaluationResult { NeededFiles = evalNeeded };
            }

            var (baseUrl, items) = ParseManifest(manifestText, manifestUrl);
            if (items.Count == 0)
            {
                report(new Progress { Percent = 0, Message = "Manifest contained no files." });
                return new EvaluationResult { NeededFiles = evalNeeded };
            }

            int total = items.Count;
            int index = 0;
            int upToDate = 0, missing = 0, mismatched = 0, sizeMismatch = 0;

            foreach (var it in items)
            {
                ct.ThrowIfCancellationRequested();
                index++;
                var rel = it.Path ?? it.Name ?? "";
                var norm = NormalizePath(rel);
                // Items with an empty or out-of-root path are skipped silently here, whereas
                // RunAsync reports each skip.
                if (string.IsNullOrWhiteSpace(norm)) continue;

                var localPath = SafeCombineUnderRoot(installDir, norm);
                if (localPath == null) continue;

                var prefix = $"{index}/{total}";
                report(new Progress { Percent = ((index - 1) * 100.0 / total), Message = prefix + " - Checking " + Path.GetFileName(localPath) });

                // A missing file is recorded with whatever URL, size and hashes the manifest
                // offers, so a later step can act on NeededFiles alone. The URL may be null.
                if (!File.Exists(localPath))
                {
                    missing++;
                    evalNeeded.Add(new NeededFile
                    {
                        RelPath = norm,
                        Url = !string.IsNullOrWhiteSpace(it.Url) ? it.Url : BuildUrl(baseUrl, rel),
                        Size = it.Size,
                        Md5 = it.Md5,
                        Sha1 = it.Sha1,
                        Sha256 = it.Sha256,
                        Reason = "missing"
                    });
                    continue;
                }

                try
                {
                    // Same precedence as RunAsync: any hash decides alone, and size counts only
                    // when no hash is given and the size is positive. With neither, an existing
                    // file is counted as up to date.
                    if (!string.IsNullOrWhiteSpace(it.Sha256) || !string.IsNullOrWhiteSpace(it.Sha1) || !string.IsNullOrWhiteSpace(it.Md5))
                    {
                        if (!VerifyHash(localPath, it.Sha256, it.Sha1, it.Md5))
                        {
                            mismatched++;
                            evalNeeded.Add(new NeededFile
                            {
                                RelPath = norm,
                                Url = !string.IsNullOrWhiteSpace(it.Url) ? it.Url : BuildUrl(baseUrl, rel),
                                Size = it.Size,
                                Md5 = it.Md5,
                                Sha1 = it.Sha1,
                                Sha256 = it.Sha256,
                                Reason = "hash-mismatch"
                            });
                            continue;
                        }
                    }
                    else if (it.Size is > 0 && new FileInfo(localPath).Length != it.Size)
                    {
                        sizeMismatch++;
                        evalNeeded.Add(new NeededFile
                        {
                            RelPath = norm,
                            Url = !string.IsNullOrWhiteSpace(it.Url) ? it.Url : BuildUrl(baseUrl, rel),
                            Size = it.Size,
                            Md5 = it.Md5,
                            Sha1 = it.Sha1,
                            Sha256 = it.Sha256,
                            Reason = "size-mismatch"
                        });
                        continue;
                    }

                    upToDate++;
                }
                catch
                {
                    // Reading or hashing errors, for example on a locked file, are classed as hash
                    // mismatches.
                    mismatched++;
                    evalNeeded.Add(new NeededFile
                    {
                        RelPath = norm,
                        Url = !string.IsNullOrWhiteSpace(it.Url) ? it.Url : BuildUrl(baseUrl, rel),
                        Size = it.Size,
                        Md5 = it.Md5,
                        Sha1 = it.Sha1,
                        Sha256 = it.Sha256,
                        Reason = "hash-mismatch"
                    });
                }
            }

            var result = new EvaluationResult
            {
                Total = total,
                UpToDate = upToDate,
                Missing = missing,
                Mismatched = mismatched,
                SizeMismatch = sizeMismatch,
                NeededFiles = evalNeeded
            };

            // With 2 missing files and 1 mismatched file, the message reads "3 files need update".
            report(new Progress { Percent = 100, Message = result.NeedsUpdate
                ? $"Scan complete - {result.Missing + result.Mismatched + result.SizeMismatch} files need update"
                : "Scan complete - All files up-to-date" });

            return result;
        }

        // ------------- Helpers -------------

        private static bool ValidateServer(ServerEntry? server, Action<Progress> report)
        {
            // Checks run in order and stop at the first failure, each with its own message. The
            // install directory must already exist.
            if (server == null) { report(new Progress { Percent = 0, Message = "No server selected." }); return false; }
            if (string.IsNullOrWhiteSpace(server.InstallDir) || !Directory.Exists(server.InstallDir))
            { report(new Progress { Percent = 0, Message = "Install directory not set." }); return false; }
            if (string.IsNullOrWhiteSpace(server.FullScanUrl))
            { report(new Progress { Percent = 0, Message = "No Full Scan URL configured." }); return false; }
            return true;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, or null when there is none.
        /// </summary>
        private static string? Coalesce(params string?[] xs) =>
            xs.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));

        private static async Task DownloadToFileWithRetryAsync(
            string url, string destPath, Action<long, long> onProgress, CancellationToken ct)
        {
            // Tries up to MaxAttempts times, waiting 350 ms after the first failure and 700 ms
            // after the second. The last exception becomes the inner exception of the final
            // IOException.
            Exception? last = null;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    await DownloadToFileOnceAsync(url, destPath, onProgress, ct).ConfigureAwait(false);
                    return;
                }
                // Only the caller's cancellation stops the retries; the client's own timeout
                // also throws OperationCanceledException and counts as a failed attempt.
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    last = ex;
                    Log($"Download attempt {attempt}/{MaxAttempts} failed for '{destPath}': {ex.GetType().Name} - {ex.Message}");
                    // Deletes the partial temporary file from the failed attempt so the next
                    // attempt starts from scratch.
                    try { var tmp = destPath + ".download"; if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    if (attempt < MaxAttempts) await SafeDelay(TimeSpan.FromMilliseconds(350 * attempt), ct).ConfigureAwait(false);
                }
            }

            throw new IOException($"Download failed after {MaxAttempts} attempts", last);
        }

        private static async Task DownloadToFileOnceAsync(
            string url, string destPath, Action<long, long> onProgress, CancellationToken ct)
        {
            // Streams the body into destPath plus ".download" and only then moves it to destPath,
            // so a partial body exists only under the temporary name.
            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            var tmp = destPath + ".download";

            // ResponseHeadersRead returns once the headers arrive, so the body is read in chunks
            // below instead of being buffered in memory.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which the retry loop counts as a
            // failed attempt.
            resp.EnsureSuccessStatusCode();
            var content = resp.Content;

            // Without a Content-Length, total is -1 and per-chunk progress is suppressed.
            var total = content.Headers.ContentLength ?? -1L;
            var canReport = total > 0;

            // Both streams are disposed before the move, so the temporary file is closed by the
            // time it is placed.
            await using (var src = await content.ReadAsStreamAsync().ConfigureAwait(false))
            await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                long readTotal = 0;

                while (true)
                {
                    var read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
                    // A zero-byte read marks the end of the body.
                    if (read <= 0) break;

                    await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    readTotal += read;

                    if (canReport) onProgress(readTotal, total);
                }
            }

            TryReplaceFileRobust(tmp, destPath);
            // For a body of unknown length, completion is reported once, after the file is in
            // place.
            if (!canReport) onProgress(1, 1);
        }

        private static bool VerifyHash(string path, string? sha256Hex, string? sha1Hex, string? md5Hex)
        {
            // Returns false for a missing file and true when no hash is supplied. Otherwise only
            // the first non-blank of SHA-256, SHA-1 and MD5 is computed over the whole file and
            // compared case-insensitively.
            if (!File.Exists(path)) return false;

            if (!string.IsNullOrWhiteSpace(sha256Hex))
            {
                using var sha = SHA256.Create();
                using var fs = File.OpenRead(path);
                var hash = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
                return hash == sha256Hex.ToLowerInvariant();
            }
            if (!string.IsNullOrWhiteSpace(sha1Hex))
            {
                using var sh1 = SHA1.Create();
                using var fs = File.OpenRead(path);
                var hash = Convert.ToHexString(sh1.ComputeHash(fs)).ToLowerInvariant();
                return hash == sha1Hex.ToLowerInvariant();
            }
            if (!string.IsNullOrWhiteSpace(md5Hex))
            {
                using var md = MD5.Create();
                using var fs = File.OpenRead(path);
                var hash = Convert.ToHexString(md.ComputeHash(fs)).ToLowerInvariant();
                return hash == md5Hex.ToLowerInvariant();
            }
            return true;
        }

        private static string ProgressSuffix(double frac)
        {
            // Formats a fraction as a rounded whole percent, so 0.374 gives " (37%)". Zero or less
            // gives an empty suffix, so no "(0%)" is shown.
            if (frac <= 0) return "";
            var pct = (int)Math.Round(frac * 100.0);
            return $" ({pct}%)";
        }

        private static async Task<string> GetStringWithRetryAsync(string url, CancellationToken ct)
        {
            // Fetches the manifest text with up to MaxAttempts tries and delays of 250 ms, then
            // 500 ms. Only caller cancellation stops it early.
            Exception? last = null;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    resp.EnsureSuccessStatusCode();
                    return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    last = ex;
                    if (attempt < MaxAttempts)
                        await SafeDelay(TimeSpan.FromMilliseconds(250 * attempt), ct).ConfigureAwait(false);
                }
            }

            throw new IOException($"Manifest fetch failed after {MaxAttempts} attempts", last);
        }

        private static Task SafeDelay(TimeSpan delay, CancellationToken ct)
        {
            // The caller's token is passed to the delay, so cancelling during a backoff ends the
            // retry loop with a cancellation exception.
            try { return Task.Delay(delay, ct); }
            catch (TaskCanceledException) { throw; }
        }

        private static void TryReplaceFileRobust(string tmpPath, string finalPath)
        {
            // Tries up to six times, sleeping 150, 300 and so on up to 900 ms after each failure,
            // about 3.15 s in all, before it deletes tmpPath and throws.
            Exception? last = null;

            for (int i = 0; i < 6; i++)
            {
                try
                {
                    if (File.Exists(finalPath))
                    {
                        try
                        {
                            var attrs = File.GetAttributes(finalPath);
                            // Read-only is cleared first, because File.Replace and an overwriting
                            // File.Copy both fail on a read-only destination.
                            attrs &= ~FileAttributes.ReadOnly;
                            File.SetAttributes(finalPath, attrs);
                        }
                        catch { }
                    }

                    if (File.Exists(finalPath))
                    {
                        var backup = finalPath + ".bak";
                        // A stale backup is removed so File.Replace can create a fresh one.
                        try { if (File.Exists(backup)) File.Delete(backup); } catch { }

                        try
                        {
                            // File.Replace swaps the new content in and keeps the old file as the
                            // backup, which is deleted once the swap succeeds. A failed swap is
                            // logged and falls through to the copy below.
                            File.Replace(tmpPath, finalPath, backup, ignoreMetadataErrors: true);
                            try { if (File.Exists(backup)) File.Delete(backup); } catch { }
                            return;
                        }
                        catch (IOException ex) { last = ex; Log($"File.Replace failed for '{finalPath}': {ex.GetType().Name} - {ex.Message}"); }
                        catch (UnauthorizedAccessException ex) { last = ex; Log($"File.Replace access denied for '{finalPath}': {ex.Message}"); }
                    }

                    // Also the path for a target that does not exist yet. If the copy throws, the
                    // outer catch logs it, and the loop sleeps and retries.
                    File.Copy(tmpPath, finalPath, overwrite: true);
                    try { File.Delete(tmpPath); } catch { }
                    return;
                }
                catch (IOException ex) { last = ex; Log($"Replace retry {i + 1}: IOException for '{finalPath}': {ex.Message}"); }
                catch (UnauthorizedAccessException ex) { last = ex; Log($"Replace retry {i + 1}: Unauthorized for '{finalPath}': {ex.Message}"); }

                // Blocks the calling thread, and the delay grows linearly with the attempt number.
                Thread.Sleep(150 + 150 * i);
            }

            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            // The last logged exception becomes the inner exception.
            throw new IOException($"Unable to place '{Path.GetFileName(finalPath)}' into the game folder after multiple attempts.", last);
        }

        private static void Log(string msg)
        {
            try
            {
                // Appends one timestamped line to Data/logs/fullscan.log under the application's
                // base directory. Every logging error is swallowed, so logging cannot interrupt a
                // scan.
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "fullscan.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
