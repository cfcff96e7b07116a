/*
 * Keeps launcher options in an indented JSON file and reads them back with repairs. Load and Save
 * find the file through GetSettingsFilePath, which prefers the program folder and otherwise uses a
 * per-user folder. Load then fixes a missing client folder, a blank server address or an
 * out-of-range download count, and returns defaults when the file is absent or unreadable.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DorsaTia.Models;

public sealed class LauncherSettings
{
    public const string DefaultClientPath = @"D:\SyriNia-ClientV16.1\maplestory";
    public const string DefaultUpdateServer = "http://203.0.113.10:19888";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Runs on every construction, including during deserialization, before any stored value
    /// overwrites it.
    /// </summary>
    public string ClientDirectory { get; set; } = ResolveInitialClientDirectory();
    public string UpdateServerUrl { get; set; } = DefaultUpdateServer;
    public bool PreserveConfigOnUpdate { get; set; } = true;
    public bool AutoCheckUpdateOnStart { get; set; } = true;
    public int ConcurrentDownloads { get; set; } = 4;
    public bool CloseLauncherAfterStart { get; set; }

    /// <summary>
    /// Prefers the program folder when the client executable is in it, then the fixed default
    /// folder if it exists, and otherwise still returns the program folder; trailing separators are
    /// trimmed.
    /// </summary>
    public static string ResolveInitialClientDirectory()
    {
        var exeDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (File.Exists(Path.Combine(exeDir, "maplestory.exe")))
        {
            return exeDir;
        }

        if (Directory.Exists(DefaultClientPath))
        {
            return DefaultClientPath;
        }

        return exeDir;
    }

    public static string GetSettingsFilePath()
    {
        var appDir = AppContext.BaseDirectory;
        var portablePath = Path.Combine(appDir, "launcher-settings.json");
        try
        {
            if (File.Exists(portablePath))
                return portablePath;
            // Writing and deleting this throwaway file proves the folder is writable; any failure
            // here sends the settings to the per-user folder instead.
            var probe = Path.Combine(appDir, ".write-probe.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return portablePath;
        }
        catch
        {
            var localDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraneTra");
            Directory.CreateDirectory(localDir);
            return Path.Combine(localDir, "launcher-settings.json");
        }
    }

    public static LauncherSettings Load()
    {
        var settingsPath = GetSettingsFilePath();
        if (!File.Exists(settingsPath))
        {
            return new LauncherSettings();
        }

        try
        {
            var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(settingsPath));
            if (settings == null)
            {
                return new LauncherSettings();
            }

            // A folder that was moved or deleted since the last save is resolved again.
            if (string.IsNullOrWhiteSpace(settings.ClientDirectory) || !Directory.Exists(settings.ClientDirectory))
            {
                settings.ClientDirectory = ResolveInitialClientDirectory();
            }

            if (string.IsNullOrWhiteSpace(settings.UpdateServerUrl))
            {
                settings.UpdateServerUrl = DefaultUpdateServer;
            }

            // A stored 0 becomes 1, and a stored 20 becomes 8.
            settings.ConcurrentDownloads = Math.Clamp(settings.ConcurrentDownloads, 1, 8);
            return settings;
        }
        catch
        {
            // Malformed JSON or an unreadable file yields defaults instead of an exception.
            return new LauncherSettings();
        }
    }

    public void Save()
    {
        try
        {
            var path = GetSettingsFilePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Property names are written unchanged, so Load's default deserializer matches them on
            // read.
            var json = JsonSerializer.Serialize(this, JsonOptions);
            File.WriteAllText(path, json);
        }
        catch
        {
            // 磁盘不可写或权限不足时不阻塞启动
        }
    }
}
