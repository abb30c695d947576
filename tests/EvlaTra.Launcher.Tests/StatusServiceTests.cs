/*
 * Runs GetStatusAsync against a local TCP listener that stands in for the login port and a small
 * HTTP server serving status JSON, then checks online state, ping, uptime and the result for a
 * closed port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvlaTra.Launcher.Models;
using EvlaTra.Launcher.Services;
using Xunit;

namespace EvlaTra.Launcher.Tests;

public class StatusServiceTests
{
    [Fact]
    public async Task GetStatusAsync_reports_online_with_ping_and_uptime_and_offline_for_a_closed_port()
    {
        // Port 0 lets the OS pick a free port; the listener never accepts, yet a connection to it
        // still reports online.
        var login = new TcpListener(IPAddress.Loopback, 0);
        login.Start();
        var port = ((IPEndPoint)login.LocalEndpoint).Port;
        using var http = new LocalHttpServer();
        // 93784 seconds is 1 day, 2 hours, 3 minutes and 4 seconds; the expected text drops the
        // seconds.
        http.Files["seconds"] = Encoding.UTF8.GetBytes("""{"uptimeSeconds": 93784}""");
        http.Files["text"] = Encoding.UTF8.GetBytes("""{"uptime": "5 hours"}""");

        var online = await StatusService.GetStatusAsync(
            new ServerEntry { LoginHost = "127.0.0.1", LoginPort = port, StatusUrl = http.BaseUrl + "seconds" }, CancellationToken.None);
        var text = await StatusService.GetStatusAsync(
            new ServerEntry { LoginHost = "127.0.0.1", LoginPort = port, StatusUrl = http.BaseUrl + "text" }, CancellationToken.None);
        login.Stop();
        // The listener is stopped and a fresh free port is used, so this probe finds nothing
        // listening and PingMs stays null.
        var offline = await StatusService.GetStatusAsync(
            new ServerEntry { LoginHost = "127.0.0.1", LoginPort = LocalHttpServer.FreePort() }, CancellationToken.None);

        Assert.True(online.Online);
        Assert.True(online.PingMs >= 1);
        Assert.Equal("1d 2h 3m", online.Uptime);
        Assert.Equal("5 hours", text.Uptime);
        Assert.False(offline.Online);
        Assert.Null(offline.PingMs);
    }
}
