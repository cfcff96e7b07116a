/*
 * Reads config.ini from a client directory into a GameConfig and writes it back, changing only the
 * keys this launcher knows. Load walks the lines, tracks the current section in lowercase, and
 * passes each pair to ApplyKeyValue, which parses it field by field and keeps the current value on
 * bad input. Save builds a map from section to formatted values and rewrites matching lines in
 * place, in the existing file or in a default template. It then adds any keys it did not find, at
 * the end of their section or in a new section, and writes UTF-8 without a byte-order mark.
 */
using System.Globalization;
using System.IO;
using System.Text;
using DorsaTia.Models;
namespace DorsaTia.Services;
/// <summary>
/// 读取/写回游戏客户端目录下的 config.ini（UTF-8 编码）。
/// </summary>
public static class IniConfigService
{
    /// <summary>
    /// Passing false leaves out the byte-order mark; Load reads with Encoding.UTF8, which still
    /// accepts a file that has one.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    /// <summary>
    /// Starts from GameConfig defaults, so a missing file, section or key leaves the default value
    /// in place.
    /// </summary>
    public static GameConfig Load(string clientDir)
    {
        var cfg = new GameConfig();
        var path = Path.Combine(clientDir, "config.ini");
        if (!File.Exists(path)) return cfg;

        var lines = File.ReadAllLines(path, Encoding.UTF8);
        var section = string.Empty;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Blank lines and lines starting with ; or # are skipped and never change the current
            // section.
            if (string.IsNullOrEmpty(line) || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Lowercased so [General] and [GENERAL] both match the checks in ApplyKeyValue;
                // keys before any header get an empty section, which ApplyKeyValue ignores.
                section = line[1..^1].Trim().ToLowerInvariant();
                continue;
            }
            var eq = line.IndexOf('=');
            // Skips lines with no '=' or with an empty key such as '=5'; only the first '='
            // splits, so a value may contain more of them.
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            // A key repeated in a section is applied again, so the last occurrence that parses
            // wins.
            ApplyKeyValue(cfg, section, key, value);
        }
        return cfg;
    }
    /// <summary>
    /// 保留原有 config.ini 其它未知字段，只覆盖本启动器支持的键（大小写不敏感），
    /// 若文件不存在则以默认模板生成。
    /// </summary>
    public static void Save(string clientDir, GameConfig config)
    {
        // Keys are compared without regard to case, so an existing 'Width' under '[General]' is
        // matched; the spellings in this map are written only for keys that have to be added.
        // climbSpeed uses '0.0#', so 1 becomes '1.0' and 1.25 stays '1.25'.
        var path = Path.Combine(clientDir, "config.ini");
        var keyMap = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["general"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["imeType"] = config.ImeType.ToString(CultureInfo.InvariantCulture),
                ["width"] = config.Width.ToString(CultureInfo.InvariantCulture),
                ["height"] = config.Height.ToString(CultureInfo.InvariantCulture),
                ["ServerIP_Address"] = config.ServerIpAddress.Trim(),
                ["serverIP_Port"] = config.ServerIpPort.ToString(CultureInfo.InvariantCulture),
                ["SwitchChinese"] = BoolStr(config.SwitchChinese),
                ["MsgAmount"] = config.MsgAmount.ToString(CultureInfo.InvariantCulture),
                ["EzorsiaV2WzIncluded"] = BoolStr(config.EzorsiaV2WzIncluded),
                ["CustomLoginFrame"] = BoolStr(config.CustomLoginFrame),
                ["bigLoginFrame"] = BoolStr(config.BigLoginFrame),
                ["WindowedMode"] = BoolStr(config.WindowedMode),
                ["RemoveLogos"] = BoolStr(config.RemoveLogos),
                ["UseVirtuProtect"] = BoolStr(config.UseVirtuProtect),
            },
            ["optional"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["useTubi"] = BoolStr(config.UseTubi),
                ["climbSpeedAuto"] = BoolStr(config.ClimbSpeedAuto),
                ["climbSpeed"] = config.ClimbSpeed.ToString("0.0#", CultureInfo.InvariantCulture),
                ["talkRepeat"] = BoolStr(config.TalkRepeat),
                ["talkTime"] = config.TalkTime.ToString(CultureInfo.InvariantCulture),
            },
        };

        // When the file is missing, the template goes through the same merge, so every template
        // line receives the current value.
        var source = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).ToList() : BuildDefaultTemplate();
        // Records, per section, which keys were already rewritten, so the append pass knows what
        // is still missing.
        var written = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var currentSection = string.Empty;
        // The index of each section's last line, including its header, blank and comment lines,
        // which is where missing keys are inserted.
        var sectionLastLine = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < source.Count; i++)
        {
            var trimmed = source[i].Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                // Unlike Load, the case is kept here; the dictionary lookups ignore case instead.
                currentSection = trimmed[1..^1].Trim();
                sectionLastLine[currentSection] = i;
                continue;
            }

            // Updated before the blank and comment check, so trailing blank and comment lines
            // extend the section; lines before any header belong to no section.
            if (!string.IsNullOrEmpty(currentSection))
                sectionLastLine[currentSection] = i;

            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(';') || trimmed.StartsWith('#')) continue;
            var eq = source[i].IndexOf('=');
            if (eq <= 0) continue;
            // The key is cut from the raw line and trimmed, so indentation and spaces before '='
            // are dropped.
            var key = source[i][..eq].Trim();

            // Lines outside the two mapped sections, or with unknown keys, stay exactly as they
            // were, which keeps fields this launcher doesn't manage.
            if (!keyMap.TryGetValue(currentSection, out var sec) || !sec.TryGetValue(key, out var newValue)) continue;
            // The file's own spelling of the key is kept, but spaces around '=' and any trailing
            // text after the value are replaced; a key repeated in a section is rewritten each
            // time.
            source[i] = key + "=" + newValue;
            if (!written.TryGetValue(currentSection, out var set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                written[currentSection] = set;
            }
            set.Add(key);
        }

        foreach (var (section, pairs) in keyMap)
        {
            written.TryGetValue(section, out var writtenKeys);
            // A section with no rewritten keys has no set, so every one of its keys counts as
            // missing.
            var missing = pairs.Where(kv => writtenKeys == null || !writtenKeys.Contains(kv.Key)).ToList();
            if (missing.Count == 0) continue;

            if (sectionLastLine.TryGetValue(section, out var pos))
            {
                // Missing keys follow the section's last line in map order; if [general] ends at
                // index 14 and two keys are missing, they land at 15 and 16.
                var offset = pos + 1;
                foreach (var kv in missing)
                    source.Insert(offset++, kv.Key + "=" + kv.Value);
                // Sections recorded after this position move down by the number of inserted lines,
                // so a later insertion still targets the end of its own section.
                foreach (var other in sectionLastLine.Keys.ToList())
                    if (sectionLastLine[other] > pos) sectionLastLine[other] += missing.Count;
            }
            else
            {
                // A section absent from the file is appended at the end, after one blank separator
                // line unless the last line is already blank.
                if (source.Count > 0 && !string.IsNullOrWhiteSpace(source[^1])) source.Add(string.Empty);
                source.Add("[" + section + "]");
                foreach (var kv in missing)
                    source.Add(kv.Key + "=" + kv.Value);
            }
        }

        // Lines are joined with CRLF, and no trailing newline is added.
        var content = string.Join("\r\n", source);
        File.WriteAllText(path, content, Utf8NoBom);
    }

    /// <summary>
    /// Load has already lowercased the section; keys are lowercased here. Integer fields use
    /// int.TryParse with the current culture and change only when the value parses, and unknown
    /// keys fall through unchanged.
    /// </summary>
    private static void ApplyKeyValue(GameConfig config, string section, string key, string value)
    {
        if (section == "general")
        {
            switch (key.ToLowerInvariant())
            {
                case "imetype" when int.TryParse(value, out var imeType): config.ImeType = imeType; break;
                case "width" when int.TryParse(value, out var width): config.Width = width; break;
                case "height" when int.TryParse(value, out var height): config.Height = height; break;
                case "serverip_address": config.ServerIpAddress = value; break;
                case "serverip_port" when int.TryParse(value, out var port): config.ServerIpPort = port; break;
                case "switchchinese": config.SwitchChinese = ParseBool(value, config.SwitchChinese); break;
                case "msgamount" when int.TryParse(value, out var msgAmount): config.MsgAmount = msgAmount; break;
                case "ezorsiav2wzincluded": config.EzorsiaV2WzIncluded = ParseBool(value, config.EzorsiaV2WzIncluded); break;
                case "customloginframe": config.CustomLoginFrame = ParseBool(value, config.CustomLoginFrame); break;
                case "bigloginframe": config.BigLoginFrame = ParseBool(value, config.BigLoginFrame); break;
                case "windowedmode": config.WindowedMode = ParseBool(value, config.WindowedMode); break;
                case "removelogos": config.RemoveLogos = ParseBool(value, config.RemoveLogos); break;
                case "usevirtuprotect": config.UseVirtuProtect = ParseBool(value, config.UseVirtuProtect); break;
            }
            return;
        }
        if (section == "optional")
        {
            switch (key.ToLowerInvariant())
            {
                case "usetubi": config.UseTubi = ParseBool(value, config.UseTubi); break;
                case "climbspeedauto": config.ClimbSpeedAuto = ParseBool(value, config.ClimbSpeedAuto); break;
                // Invariant culture with Float style, so '1.5' parses even where the local decimal
                // separator is a comma.
                case "climbspeed" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var cs):
                    config.ClimbSpeed = cs; break;
                case "talkrepeat": config.TalkRepeat = ParseBool(value, config.TalkRepeat); break;
                case "talktime" when int.TryParse(value, out var tt): config.TalkTime = tt; break;
            }
        }
    }
    /// <summary>
    /// bool.TryParse accepts true or false in any case; '1' and '0' are accepted next, and anything
    /// else, such as 'yes', keeps the fallback, which callers pass as the current value.
    /// </summary>
    private static bool ParseBool(string value, bool fallback) =>
        bool.TryParse(value, out var b) ? b : value == "1" ? true : value == "0" ? false : fallback;
    /// <summary>
    /// Always lowercase, which ParseBool reads back.
    /// </summary>
    private static string BoolStr(bool value) => value ? "true" : "false";
    /// <summary>
    /// Used only by Save when config.ini is missing. Every key here is in Save's map and gets
    /// overwritten, so the template mainly fixes line order, key spelling and the blank line
    /// between sections.
    /// </summary>
    private static List<string> BuildDefaultTemplate() =>
    [
        "[general]",
        "imeType=1",
        "width=1280",
        "height=720",
        "ServerIP_Address=203.0.113.10",
        "serverIP_Port=8484",
        "SwitchChinese=true",
        "MsgAmount=10",
        "EzorsiaV2WzIncluded=true",
        "CustomLoginFrame=true",
        "bigLoginFrame=true",
        "WindowedMode=true",
        "RemoveLogos=true",
        "UseVirtuProtect=true",
        "",
        "[optional]",
        "useTubi=true",
        "climbSpeedAuto=false",
        "climbSpeed=1.0",
        "talkRepeat=false",
        "talkTime=2000",
    ];
}
