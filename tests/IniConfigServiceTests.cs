/*
 * Tests config.ini loading and saving as the quick resolution, the display mode and the settings
 * overlay use them.
 */
using System.Text;
using DorsaTia.Models;
using DorsaTia.Services;
using Xunit;
namespace DorsaTia.Tests;
public sealed class IniConfigServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dorsatia-ini-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string IniPath => Path.Combine(_dir, "config.ini");

    [Fact]
    public void Save_RewritesKnownKeys_KeepsOtherLines_AndLoadReadsThemBack()
    {
        File.WriteAllLines(IniPath,
        [
            "; player notes",
            "[General]",
            "Width = 800",
            "height=600",
            "CustomKey=keep me",
            "",
            "[extra]",
            "foo=bar",
        ]);
        var config = IniConfigService.Load(_dir);
        Assert.Equal(800, config.Width);

        config.Width = 1920;
        config.Height = 1080;
        config.WindowedMode = false;
        config.ServerIpAddress = "127.0.0.1";
        config.ServerIpPort = 9000;
        config.ClimbSpeed = 1.25;
        IniConfigService.Save(_dir, config);

        var lines = File.ReadAllLines(IniPath);
        Assert.Equal(["; player notes", "[General]", "Width=1920", "height=1080", "CustomKey=keep me"], lines[..5]);
        Assert.Contains("foo=bar", lines);
        Assert.Equal(1, lines.Count(l => l == "[optional]"));
        var loaded = IniConfigService.Load(_dir);
        Assert.Equal((1920, 1080, false, "127.0.0.1", 9000, 1.25),
            (loaded.Width, loaded.Height, loaded.WindowedMode, loaded.ServerIpAddress, loaded.ServerIpPort, loaded.ClimbSpeed));
    }

    [Fact]
    public void Save_WithoutFile_WritesTheTemplateWithCurrentValues()
    {
        IniConfigService.Save(_dir, new GameConfig { Width = 1366, Height = 768 });

        var text = File.ReadAllText(IniPath, Encoding.UTF8);
        Assert.StartsWith("[general]\r\nimeType=1\r\nwidth=1366\r\nheight=768\r\n", text);
        Assert.Contains("\r\n\r\n[optional]\r\n", text);
        Assert.NotEqual(0xEF, File.ReadAllBytes(IniPath)[0]);
    }

    [Fact]
    public void Load_KeepsDefaultsForValuesThatDoNotParse_AndIgnoresOtherSections()
    {
        File.WriteAllLines(IniPath,
        [
            "width=640",
            "[general]",
            "width=wide",
            "serverIP_Port=port",
            "SwitchChinese=yes",
            "WindowedMode=0",
            "[other]",
            "height=480",
            "[optional]",
            "climbSpeed=2,5",
            "talkRepeat=TRUE",
        ]);

        var config = IniConfigService.Load(_dir);

        Assert.Equal((1280, 720, 8484, true, false, 1.0, true),
            (config.Width, config.Height, config.ServerIpPort, config.SwitchChinese, config.WindowedMode,
                config.ClimbSpeed, config.TalkRepeat));
    }
}
