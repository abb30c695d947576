using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvlaTra.Launcher.Models;

namespace EvlaTra.Launcher.Services;

/// <summary>
/// Live status service.
/// Canonical: GetStatusAsync(ServerEntry, CancellationToken)
/// Aliases:  FetchAsync(...) so older/newer UI code can call either name.
/// </summary>
public class ServerLiveStatus
{
    public bool Online { get; set; }
    public int? PingMs { get; set; }
    public string? Uptime { get; set; }
}

public static class StatusService
{
    private static readonly HttpClient http = new();

    /// <summary>
    /// Canonical method used by MainWindow. Keep stable.
    /// </summary>
    public static async Task<ServerLiveStatus> GetStatusAsync(ServerEntry s, CancellationToken ct)
    {
        ServerLiveStatus res = new() { Online = false, PingMs = null, Uptime = null };

        // 1) TCP login ping (authoritative online check)
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var tcp = new TcpClient();
            // A null or invalid host or port throws here and is reported as offline.
            var connect = tcp.ConnectAsync(s.LoginHost, s.LoginPort);
            // Closing the socket is how cancellation stops the pending connect: the await then
            // throws and the result is offline.
            using var reg = ct.Register(() => { try { tcp.Close(); } catch { } });
            await connect.ConfigureAwait(false);
            sw.Stop();

            res.Online = true;
            // A connect measured at 0 ms is reported as 1, so PingMs is never 0 when online.
            res.PingMs = (int)Math.Max(1, sw.ElapsedMilliseconds);
        }
        catch
        {
            res.Online = false;
        }

        // 2) Optional StatusUrl JSON
        // Supports: { "uptime": "..." } OR { "uptimeSeconds": 123 }
        try
        {
            if (!string.IsNullOrWhiteSpace(s.StatusUrl))
            {
                using var resp = await http.GetAsync(s.StatusUrl, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(text);

                    // uptimeSeconds takes priority over uptime. For example, 93784 seconds formats
                    // as "1d 2h 3m".
                    if (doc.RootElement.TryGetProperty("uptimeSeconds", out var secEl) &&
                        secEl.ValueKind == JsonValueKind.Number)
                    {
                        var ts = TimeSpan.FromSeconds(secEl.GetInt64());
                        res.Uptime = $"{(int)ts.TotalDays}d {ts.Hours}h {ts.Minutes}m";
                    }
                    else if (doc.RootElement.TryGetProperty("uptime", out var upEl) &&
                             upEl.ValueKind == JsonValueKind.String)
                    {
                        res.Uptime = upEl.GetString();
                    }
                }
            }
        }
        catch { /* ignore */ }

        return res;
    }

    /// <summary>
    /// Back-compat: some UI code expects FetchAsync(...).
    /// This simply forwards to GetStatusAsync.
    /// </summary>
    public static Task<ServerLiveStatus> FetchAsync(ServerEntry s, CancellationToken ct) => GetStatusAsync(s, ct);

    /// <summary>
    /// Back-compat: FetchAsync without cancellation token.
    /// </summary>
    public static Task<ServerLiveStatus> FetchAsync(ServerEntry s) => GetStatusAsync(s, CancellationToken.None);
}
