/*
 * Holds the launcher's view of config.ini fields, with the defaults that apply when the file or a
 * key is absent, and the resolution presets offered for selection. ResolutionOption pairs a size
 * with its display text and badge. Three presets are flagged as recommended, and the 1280 × 720
 * preset matches the default size.
 */
using System.Collections.Generic;
namespace DorsaTia.Models;
public sealed record ResolutionOption
{
    public int Width { get; init; }
    public int Height { get; init; }
    public string DisplayName { get; init; }
    public string Badge { get; init; }
    public bool IsRecommended { get; init; }
    public ResolutionOption(int Width, int Height, string DisplayName, string Badge = "", bool IsRecommended = false)
    {
        this.Width = Width;
        this.Height = Height;
        this.DisplayName = DisplayName;
        this.Badge = Badge;
        this.IsRecommended = IsRecommended;
    }
    /// <summary>
    /// Combines the size into one string; 1920 and 1080 give '1920x1080'.
    /// </summary>
    public string Key => $"{Width}x{Height}";
    /// <summary>
    /// Without a badge this is the display name alone; otherwise the badge follows after two
    /// spaces, as in '1600 × 900  高清宽屏'.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Badge)
        ? DisplayName
        : $"{DisplayName}  {Badge}";
}
/// <summary>
/// 映射游戏目录下 config.ini 的字段。
/// </summary>
public sealed class GameConfig
{
    /// <summary>
    /// These defaults equal the values in IniConfigService's default template, so a missing file
    /// and a freshly generated one load the same settings.
    /// </summary>
    public int ImeType { get; set; } = 1;
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;

    public string ServerIpAddress { get; set; } = "203.0.113.10";
    /// <summary>
    /// Load keeps this default when the stored value isn't an integer.
    /// </summary>
    public int ServerIpPort { get; set; } = 8484;

    public bool SwitchChinese { get; set; } = true;
    public int MsgAmount { get; set; } = 10;
    public bool EzorsiaV2WzIncluded { get; set; } = true;
    public bool CustomLoginFrame { get; set; } = true;
    public bool BigLoginFrame { get; set; } = true;
    public bool WindowedMode { get; set; } = true;
    public bool RemoveLogos { get; set; } = true;
    public bool UseVirtuProtect { get; set; } = true;

    public bool UseTubi { get; set; } = true;
    public bool ClimbSpeedAuto { get; set; }
    /// <summary>
    /// Saved with the format '0.0#', so any digits past two decimals are rounded on write.
    /// </summary>
    public double ClimbSpeed { get; set; } = 1.0;
    public bool TalkRepeat { get; set; }
    public int TalkTime { get; set; } = 2000;

    /// <summary>界面下拉用分辨率档位。</summary>
    public static IReadOnlyList<ResolutionOption> Presets { get; } =
    [
        new ResolutionOption(1920, 1080, "1920 × 1080", "全高清", IsRecommended: true),
        new ResolutionOption(1600,  900, "1600 × 900",  "高清宽屏"),
        new ResolutionOption(1366,  768, "1366 × 768",  "推荐", IsRecommended: true),
        new ResolutionOption(1280,  720, "1280 × 720",  "推荐", IsRecommended: true),
        new ResolutionOption(1024,  768, "1024 × 768",  "经典 4:3"),
        new ResolutionOption( 800,  600, "800 × 600",   "复古"),
    ];
}
