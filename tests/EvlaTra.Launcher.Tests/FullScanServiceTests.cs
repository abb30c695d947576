/*
 * Tests FullScanService against a LocalHttpServer. EvaluateAsync classifies install files against
 * a manifest. RunAsync downloads, validates and places missing or outdated files, points the login
 * cfg at the server and stamps LastScanUtc. Further tests cover refusals and the manifest formats
 * EvaluateAsync accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EvlaTra.Launcher.Models;
using EvlaTra.Launcher.Services;
using Xunit;

namespace EvlaTra.Launcher.Tests;

/// <summary>
/// The manifest and the files are served on 127.0.0.1. The scan logs into the data folder.
/// </summary>
[Collection("DataDir")]
public class FullScanServiceTests
{
    /// <summary>
    /// Lowercase hex MD5 of the UTF-8 text, matching the form of the md5 values in these manifests.
    /// </summary>
    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// A pre-CU server with a local login target, so the cfg repoint can be checked.
    /// </summary>
    private static ServerEntry Server(string dir, string manifestUrl) =>
        new() { Type = "PreCU", InstallDir = dir, FullScanUrl = manifestUrl, LoginHost = "127.0.0.1", LoginPort = 45123 };

    [Fact]
    public async Task RunAsync_repairs_what_EvaluateAsync_finds_and_then_repoints_the_client()
    {
        var dir = Directory.CreateTempSubdirectory("evlatra-scan-").FullName;
        File.WriteAllText(Path.Combine(dir, "b.txt"), "stale");
        // c.bin holds 3 bytes while the manifest expects 8, so it counts as a size mismatch. b.txt
        // counts as a content mismatch, and a.pak is missing.
        File.WriteAllText(Path.Combine(dir, "c.bin"), "123");
        using var http = new LocalHttpServer();
        http.Files["data/a.pak"] = Encoding.UTF8.GetBytes("pak");
        http.Files["b.txt"] = Encoding.UTF8.GetBytes("fresh");
        http.Files["c.bin"] = Encoding.UTF8.GetBytes("12345678");
        // A path that climbs out into a sibling folder whose name starts with the install folder's.
        var sibling = dir + "-x";
        var escape = "....//" + Path.GetFileName(sibling) + "/evil.txt";
        // The entries cover an md5 check, a size-only check, and an explicit download url.
        http.Files["required-files.json"] = Encoding.UTF8.GetBytes(
            $$"""{ "files": [ { "path": "data/a.pak", "md5": "{{Md5("pak")}}" }, { "path": "b.txt", "md5": "{{Md5("fresh")}}" }, { "path": "c.bin", "size": 8 }, { "path": "{{escape}}", "url": "{{http.BaseUrl}}b.txt" } ] }""");
        var server = Server(dir, http.BaseUrl + "required-files.json");

        var before = await FullScanService.EvaluateAsync(server);
        // The climbing entry is counted in none of the three totals.
        Assert.Equal((1, 1, 1), (before.Missing, before.Mismatched, before.SizeMismatch));

        var reports = new List<FullScanService.Progress>();
        await FullScanService.RunAsync(server, reports.Add);

        Assert.Equal("Full scan complete.", reports.Last().Message);
        Assert.Equal("pak", File.ReadAllText(Path.Combine(dir, "data", "a.pak")));
        Assert.Equal("fresh", File.ReadAllText(Path.Combine(dir, "b.txt")));
        // After the repair, RunAsync writes the server's login address into swgemu_login.cfg.
        Assert.Contains("loginServerAddress0=127.0.0.1", File.ReadAllText(Path.Combine(dir, "swgemu_login.cfg")));
        Assert.NotNull(server.LastScanUtc);
        // The sibling folder was never created, so nothing was written outside the install folder.
        Assert.False(Directory.Exists(sibling));

        var after = await FullScanService.EvaluateAsync(server);
        // Three of the four entries are now up to date. The climbing entry is counted in no total.
        Assert.Equal(3, after.UpToDate);
        Assert.False(after.NeedsUpdate);
    }

    [Fact]
    public async Task RunAsync_keeps_the_live_file_when_the_download_fails_validation()
    {
        var dir = Directory.CreateTempSubdirectory("evlatra-scan-").FullName;
        File.WriteAllText(Path.Combine(dir, "b.txt"), "stale");
        using var http = new LocalHttpServer();
        http.Files["b.txt"] = Encoding.UTF8.GetBytes("tampered");
        // A bare JSON array is accepted as a manifest. The served bytes do not match its md5.
        http.Files["m.json"] = Encoding.UTF8.GetBytes($$"""[ { "path": "b.txt", "md5": "{{Md5("fresh")}}" } ]""");

        var reports = new List<FullScanService.Progress>();
        await FullScanService.RunAsync(Server(dir, http.BaseUrl + "m.json"), reports.Add);

        Assert.Contains(reports, r => r.Message.Contains("ERROR Validation failed"));
        Assert.Equal("stale", File.ReadAllText(Path.Combine(dir, "b.txt")));
        // The rejected download leaves no b.txt.new behind.
        Assert.False(File.Exists(Path.Combine(dir, "b.txt.new")));
    }

    [Fact]
    public async Task RunAsync_refuses_a_server_without_install_folder_or_scan_url()
    {
        var dir = Directory.CreateTempSubdirectory("evlatra-scan-").FullName;
        var reports = new List<string>();

        // Port 1 is never contacted, because the empty install folder is refused first.
        await FullScanService.RunAsync(Server("", "http://127.0.0.1:1/m.json"), p => reports.Add(p.Message));
        await FullScanService.RunAsync(Server(dir, ""), p => reports.Add(p.Message));

        // Each refused run reports exactly one message, in call order.
        Assert.Equal(new[] { "Install directory not set.", "No Full Scan URL configured." }, reports);
    }

    /// <summary>
    /// x.bin is on disk with old content, y.bin is missing.
    /// </summary>
    [Theory]
    [InlineData("""[ { "name": "x.bin", "hash": "22af645d1859cb5ca6da0c484f1f37ea" }, { "path": "y.bin" } ]""", 0, 1, 1)]
    [InlineData("""[ "x.bin", "y.bin" ]""", 1, 0, 1)]
    [InlineData("x.bin,123\r\ny.bin;456\n", 1, 0, 1)]
    [InlineData("""{ "other": 1 }""", 0, 0, 0)]
    public async Task EvaluateAsync_reads_each_manifest_shape(string manifest, int upToDate, int mismatched, int missing)
    {
        var dir = Directory.CreateTempSubdirectory("evlatra-scan-").FullName;
        File.WriteAllText(Path.Combine(dir, "x.bin"), "old");
        using var http = new LocalHttpServer();
        http.Files["m.txt"] = Encoding.UTF8.GetBytes(manifest);
        var last = "";

        // Case by case: x.bin with a hash is checked and counts as mismatched. A bare name, or a
        // line with a comma or semicolon, has no hash, so x.bin counts as up to date. An object
        // without a file list yields no files.
        var result = await FullScanService.EvaluateAsync(Server(dir, http.BaseUrl + "m.txt"), p => last = p.Message);

        Assert.Equal((upToDate, mismatched, missing), (result.UpToDate, result.Mismatched, result.Missing));
        // Only the last case has no files, and it reports this message.
        if (missing == 0) Assert.Equal("Manifest contained no files.", last);
    }
}
