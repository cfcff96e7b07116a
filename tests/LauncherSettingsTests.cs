/*
 * Tests that launcher settings survive a save and load, and that Load repairs bad stored values.
 */
using DorsaTia.Models;
using Xunit;
namespace DorsaTia.Tests;
public sealed class LauncherSettingsTests : IDisposable
{
    public void Dispose() => File.Delete(LauncherSettings.GetSettingsFilePath());

    [Fact]
    public void Load_ReadsSavedValues_AndRepairsBadOnes()
    {
        var clientDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        new LauncherSettings
        {
            ClientDirectory = clientDir,
            UpdateServerUrl = "http://127.0.0.1:19888",
            PreserveConfigOnUpdate = false,
            ConcurrentDownloads = 3,
        }.Save();
        var loaded = LauncherSettings.Load();
        Assert.Equal((clientDir, "http://127.0.0.1:19888", false, 3),
            (loaded.ClientDirectory, loaded.UpdateServerUrl, loaded.PreserveConfigOnUpdate, loaded.ConcurrentDownloads));

        new LauncherSettings
        {
            ClientDirectory = Path.Combine(clientDir, "moved-away"),
            UpdateServerUrl = " ",
            ConcurrentDownloads = 20,
        }.Save();
        var repaired = LauncherSettings.Load();
        Assert.Equal((LauncherSettings.ResolveInitialClientDirectory(), LauncherSettings.DefaultUpdateServer, 8),
            (repaired.ClientDirectory, repaired.UpdateServerUrl, repaired.ConcurrentDownloads));
    }

    [Fact]
    public void Load_ReturnsDefaultsForMalformedJson()
    {
        File.WriteAllText(LauncherSettings.GetSettingsFilePath(), "{ not json");

        var loaded = LauncherSettings.Load();

        Assert.Equal((LauncherSettings.DefaultUpdateServer, 4, true),
            (loaded.UpdateServerUrl, loaded.ConcurrentDownloads, loaded.AutoCheckUpdateOnStart));
    }
}
