/*
 * Probes a game server by trying a TCP connection within 2.5 seconds and reports whether it is
 * online, the connect time in milliseconds and a short display summary. Every result that is not
 * online carries -1 as its latency.
 */
using System.Diagnostics;
using System.Net.Sockets;
namespace DorsaTia.Services;
public sealed record ServerStatusResult
{
    public bool IsOnline { get; init; }
    public long LatencyMs { get; init; }
    public string Summary { get; init; } = string.Empty;
    public ServerStatusResult(bool IsOnline, long LatencyMs, string Summary)
    {
        this.IsOnline = IsOnline;
        this.LatencyMs = LatencyMs;
        this.Summary = Summary;
    }
}
/// <summary>
/// 游戏服务器在线检测：通过 TcpClient 尝试连接目标端口，连接成功视为存活。
/// </summary>
public static class ServerStatusService
{
    public static async Task<ServerStatusResult> CheckAsync(string host, int port, CancellationToken ct = default)
    {
        // An empty host or an out-of-range port returns at once, without a network attempt.
        if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535)
            return new ServerStatusResult(false, -1, "地址未配置");

        using var tcp = new TcpClient();
        // The linked source cancels on either the caller's token or the 2500 ms timer.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromMilliseconds(2500));

        var sw = Stopwatch.StartNew();
        try
        {
            await tcp.ConnectAsync(host.Trim(), port, timeoutCts.Token);
            sw.Stop();
            // Clamped to at least 1 ms, so a very fast local connect never reports 0.
            var latency = Math.Max(1L, sw.ElapsedMilliseconds);
            return new ServerStatusResult(true, latency, $"服务器在线 · {latency} ms");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timer fired; if the caller cancelled, the exception falls
            // through to the general catch and is reported as offline.
            return new ServerStatusResult(false, -1, "连接超时");
        }
        catch
        {
            // Any other failure, such as a refused connection or a failed name lookup, is reported
            // as offline.
            return new ServerStatusResult(false, -1, "服务器离线 / 维护中");
        }
    }
}
