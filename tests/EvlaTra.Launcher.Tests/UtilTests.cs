/*
 * Covers small helpers for downloads and stored secrets: file MD5, byte and ETA formatting,
 * transfer rate tracking, and how the Dpapi wrappers return empty results.
 */
using System;
using System.IO;
using System.Threading;
using EvlaTra.Launcher.Helpers;
using EvlaTra.Launcher.Services;
using EvlaTra.Launcher.Utils;
using Xunit;

namespace EvlaTra.Launcher.Tests;

public class UtilTests
{
    [Fact]
    public void Transfer_figures_hash_format_and_rate_a_download()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("evlatra-util-").FullName, "abc.txt");
        File.WriteAllText(file, "abc");
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Md5Util.Compute(file));

        // 1536 bytes over a 1024 base gives 1.5 KB, and a negative ETA shows as 0s.
        Assert.Equal("1.5 KB", Pretty.Bytes(1536));
        Assert.Equal("0s", Pretty.Eta(TimeSpan.FromSeconds(-5)));

        var metrics = new TransferMetrics();
        metrics.Update(0, 1000);
        // The pause gives the second Update elapsed time, so 500 of 1000 bytes yields a positive
        // rate and remaining time.
        Thread.Sleep(50);
        var (bps, eta) = metrics.Update(500, 1000);
        Assert.True(bps > 0);
        Assert.True(eta > TimeSpan.Zero);
    }

    [Fact]
    public void Dpapi_maps_empty_and_unreadable_secrets_to_empty()
    {
        Assert.Equal("", Dpapi.Protect(""));
        Assert.Equal("", Dpapi.Unprotect("not base64!"));
        // A failed TryUnprotect still sets the out value to an empty string.
        Assert.False(Dpapi.TryUnprotect("AAAA", out var plain));
        Assert.Equal("", plain);
    }
}
