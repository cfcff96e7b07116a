/*
 * Tests the status pill's probe against the login-port stand-in, a closed port and a blank address.
 */
using System.Net;
using System.Net.Sockets;
using DorsaTia.Services;
using DorsaTia.Stubs;
using Xunit;
namespace DorsaTia.Tests;
public sealed class ServerStatusServiceTests
{
    [Fact]
    public async Task CheckAsync_ReportsOnlineOfflineAndUnconfigured()
    {
        using (var loginPort = new LoginPortStub(0))
        {
            var online = await ServerStatusService.CheckAsync("127.0.0.1", loginPort.Port);
            Assert.True(online.IsOnline);
            Assert.True(online.LatencyMs >= 1);
        }

        var offline = await ServerStatusService.CheckAsync("127.0.0.1", FreePort());
        Assert.Equal(new ServerStatusResult(false, -1, "服务器离线 / 维护中"), offline);

        var unconfigured = await ServerStatusService.CheckAsync(" ", 8484);
        Assert.Equal(new ServerStatusResult(false, -1, "地址未配置"), unconfigured);
    }

    /// <summary>
    /// A loopback port that was free a moment ago and now has no listener.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
