/*
 * Tests ClientUpdaterService against the update server stand-in, started in this process on a free
 * loopback port, and its byte formatting.
 */
using DorsaTia.Models;
using DorsaTia.Services;
using DorsaTia.Stubs;
using Xunit;
namespace DorsaTia.Tests;
public sealed class ClientUpdaterServiceTests : IDisposable
{
    private readonly string _published = Directory.CreateTempSubdirectory("dorsatia-server-").FullName;
    private readonly string _client = Directory.CreateTempSubdirectory("dorsatia-client-").FullName;
    private readonly ClientUpdaterService _updater = new();
    private readonly List<UpdateServerStub> _servers = [];

    public ClientUpdaterServiceTests()
    {
        Publish("maplestory.exe", "game");
        Publish("Data/Sound/bgm.wz", new string('m', 300_000));
        Publish("config.ini", "[general]\r\nwidth=1280");
    }

    public void Dispose()
    {
        _servers.ForEach(server => server.Dispose());
        _updater.Dispose();
        Directory.Delete(_published, true);
        Directory.Delete(_client, true);
    }

    private void Publish(string path, string content)
    {
        var full = Path.Combine(_published, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    private string Serve(string version)
    {
        var server = new UpdateServerStub(_published, version, ServerStatusServiceTests.FreePort());
        _servers.Add(server);
        return server.Url;
    }

    private Task<UpdateResult> UpdateAsync(string url, bool fullVerify = false, bool preserveConfig = true,
        IProgress<UpdateProgressInfo>? progress = null, CancellationToken ct = default) =>
        _updater.UpdateAsync(_client, url, fullVerify, preserveConfig, 2,
            progress ?? new Progress<UpdateProgressInfo>(), _ => { }, ct);

    private sealed class SyncProgress(Action<UpdateProgressInfo> report) : IProgress<UpdateProgressInfo>
    {
        public void Report(UpdateProgressInfo value) => report(value);
    }

    [Fact]
    public async Task UpdateAsync_FillsAnEmptyFolder_ThenFindsItUpToDate()
    {
        var url = Serve("1.0.0");
        Assert.Equal("0.0.0", ClientUpdaterService.ReadLocalVersion(_client));

        var first = await UpdateAsync(url);

        Assert.Equal(new UpdateResult(true, true, "1.0.0", 3, 0), first);
        Assert.Equal(File.ReadAllBytes(Path.Combine(_published, "Data/Sound/bgm.wz")),
            File.ReadAllBytes(Path.Combine(_client, "Data", "Sound", "bgm.wz")));
        Assert.Equal("1.0.0", ClientUpdaterService.ReadLocalVersion(_client));

        var second = await UpdateAsync(url);
        Assert.Equal(new UpdateResult(true, false, "1.0.0", 0, 0), second);
    }

    [Fact]
    public async Task UpdateAsync_ComparesHashesOnlyOnRepairOrNewVersion()
    {
        var url = Serve("1.0.0");
        await UpdateAsync(url);
        var game = Path.Combine(_client, "maplestory.exe");
        File.WriteAllText(game, "GAME");

        Assert.False((await UpdateAsync(url)).Updated);
        var repaired = await UpdateAsync(url, fullVerify: true);

        Assert.Equal(1, repaired.UpdatedFilesCount);
        Assert.Equal("game", File.ReadAllText(game));
    }

    [Fact]
    public async Task UpdateAsync_OnNewVersion_DeletesDroppedFiles_AndKeepsOrReplacesConfig()
    {
        await UpdateAsync(Serve("1.0.0"));
        var config = Path.Combine(_client, "config.ini");
        File.WriteAllText(config, "[general]\r\nwidth=1920");
        File.Delete(Path.Combine(_published, "Data/Sound/bgm.wz"));

        var next = await UpdateAsync(Serve("1.1.0"));

        Assert.Equal(new UpdateResult(true, true, "1.1.0", 0, 1), next);
        Assert.False(File.Exists(Path.Combine(_client, "Data", "Sound", "bgm.wz")));
        Assert.EndsWith("width=1920", File.ReadAllText(config));

        await UpdateAsync(Serve("1.2.0"), preserveConfig: false);
        Assert.EndsWith("width=1280", File.ReadAllText(config));
    }

    [Fact]
    public async Task UpdateAsync_CancelledMidDownload_ThrowsAndLeavesNoTemporaryFile()
    {
        Publish("Data/Map.wz", new string('x', 8_000_000));
        using var cts = new CancellationTokenSource();
        var progress = new SyncProgress(info =>
        {
            if (info.Stage == UpdateStage.Downloading && info.DownloadedBytes > 0) cts.Cancel();
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => UpdateAsync(Serve("1.0.0"), progress: progress, ct: cts.Token));

        Assert.Empty(Directory.GetFiles(_client, "*.download", SearchOption.AllDirectories));
        Assert.Equal("0.0.0", ClientUpdaterService.ReadLocalVersion(_client));
    }

    [Fact]
    public async Task UpdateAsync_ThrowsWhenTheServerIsUnreachableOrFails()
    {
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            UpdateAsync($"http://127.0.0.1:{ServerStatusServiceTests.FreePort()}"));
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateAsync(Serve("1.0.0") + "missing"));
        Assert.Equal("0.0.0", ClientUpdaterService.ReadLocalVersion(_client));
    }

    [Fact]
    public void FormatBytes_UsesBase1024Units()
    {
        Assert.Equal(["512 B", "1.5 KB", "3.2 MB", "1.1 GB"],
            new[] { 512L, 1536L, 3355443L, 1181116006L }.Select(ClientUpdaterService.FormatBytes));
    }
}
