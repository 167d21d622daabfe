using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CarHud;

/// <summary>
/// Settings persisted as JSON; property names are fixed by JsonPropertyName, so renaming a C#
/// property keeps existing files readable but changing the attribute string orphans saved values.
/// </summary>
internal class AppSettings
{
    /// <summary>
    /// Resolved once per process, so every Load and Save in a run uses the same file.
    /// </summary>
    private static readonly string SettingsPath = GetSettingsPath();

    internal static string ActiveSettingsPath => SettingsPath;

    private static string GetSettingsPath()
    {
        var baseDir = AppContext.BaseDirectory;
        // Both sides are full paths, trimmed of a trailing separator and upper-cased so the prefix
        // test ignores case and a trailing slash.
        var normalizedBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        var devDir = Path.GetFullPath(@"C:\CarHUD").TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        // Plain prefix match, so a sibling folder such as C:\CarHUD2 also counts as the dev tree.
        // Under it, settings go to local app data instead of beside the exe.
        if (normalizedBase.StartsWith(devDir))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CarHud", "settings.json");
        return Path.Combine(baseDir, "settings.json");
    }

    /// <summary>
    /// Defaults to 0, which means no startup wait.
    /// </summary>
    [JsonPropertyName("startupDelaySeconds")]
    public int StartupDelaySeconds { get; set; }

    [JsonPropertyName("watchdogIntervalSeconds")]
    public int WatchdogIntervalSeconds { get; set; } = 20;

    [JsonPropertyName("watchdogMaxFailures")]
    public int WatchdogMaxFailures { get; set; } = 2;

    [JsonPropertyName("networkRetryMinSeconds")]
    public int NetworkRetryMinSeconds { get; set; } = 5;

    [JsonPropertyName("nightModeEnabled")]
    public bool NightModeEnabled { get; set; } = false;

    [JsonPropertyName("toastDurationMs")]
    public int ToastDurationMs { get; set; } = 2200;

    [JsonPropertyName("statusRefreshSeconds")]
    public int StatusRefreshSeconds { get; set; } = 4;

    [JsonPropertyName("nightModeStartHour")]
    public int NightModeStartHour { get; set; } = 19;

    /// <summary>
    /// Night window wraps midnight with these defaults, 19 to 7, so the end hour is smaller than
    /// the start.
    /// </summary>
    [JsonPropertyName("nightModeEndHour")]
    public int NightModeEndHour { get; set; } = 7;

    [JsonPropertyName("nightModeBrightness")]
    public int NightModeBrightness { get; set; } = 25;

    [JsonPropertyName("screenSaverMinutes")]
    public int ScreenSaverMinutes { get; set; } = 15;

    [JsonPropertyName("weatherEnabled")]
    public bool WeatherEnabled { get; set; } = true;

    [JsonPropertyName("weatherRefreshSeconds")]
    public int WeatherRefreshSeconds { get; set; } = 30;

    [JsonPropertyName("keepAwakeWhileMedia")]
    public bool KeepAwakeWhileMedia { get; set; } = true;

    [JsonPropertyName("disableNightOverlayDuringMedia")]
    public bool DisableNightOverlayDuringMedia { get; set; } = true;

    [JsonPropertyName("autoRetryNetworkFailures")]
    public bool AutoRetryNetworkFailures { get; set; } = true;

    [JsonPropertyName("watchdogProfile")]
    public string WatchdogProfile { get; set; } = "Normal";

    [JsonPropertyName("launchOnStartup")]
    public bool LaunchOnStartup { get; set; } = true;

    [JsonPropertyName("lastWebAppName")]
    public string LastWebAppName { get; set; } = "";

    [JsonPropertyName("lastWebAppUrl")]
    public string LastWebAppUrl { get; set; } = "";

    /// <summary>
    /// Base address of the release feed; empty leaves online updates off.
    /// </summary>
    [JsonPropertyName("updateFeedUrl")]
    public string UpdateFeedUrl { get; set; } = "";

    [JsonPropertyName("updateChannel")]
    public string UpdateChannel { get; set; } = "latest";

    [JsonPropertyName("pinnedUpdateVersion")]
    public string PinnedUpdateVersion { get; set; } = "";

    [JsonPropertyName("postUpdateBehavior")]
    public string PostUpdateBehavior { get; set; } = "relaunch";

    [JsonPropertyName("autoCheckUpdatesOnLaunch")]
    public bool AutoCheckUpdatesOnLaunch { get; set; } = true;

    [JsonPropertyName("toastVerbosity")]
    public string ToastVerbosity { get; set; } = "Normal";

    [JsonPropertyName("requireAdminConfirmations")]
    public bool RequireAdminConfirmations { get; set; } = true;

    [JsonPropertyName("youtubeBookmarks")]
    public List<string> YouTubeBookmarks { get; set; } = new();

    [JsonPropertyName("resumeLastWebApp")]
    public bool ResumeLastWebApp { get; set; } = false;

    [JsonPropertyName("netflixEnabled")]
    public bool NetflixEnabled { get; set; }

    [JsonPropertyName("huluEnabled")]
    public bool HuluEnabled { get; set; }

    /// <summary>
    /// The JSON key is spelled "primevideEnabled"; existing files depend on that exact key.
    /// </summary>
    [JsonPropertyName("primevideEnabled")]
    public bool PrimeVideoEnabled { get; set; }

    [JsonPropertyName("disneyPlusEnabled")]
    public bool DisneyPlusEnabled { get; set; }

    [JsonPropertyName("hboMaxEnabled")]
    public bool HBOMaxEnabled { get; set; }

    [JsonPropertyName("spotifyEnabled")]
    public bool SpotifyEnabled { get; set; }

    [JsonPropertyName("appleTvEnabled")]
    public bool AppleTvEnabled { get; set; }

    [JsonPropertyName("paramountPlusEnabled")]
    public bool ParamountPlusEnabled { get; set; }

    [JsonPropertyName("plexEnabled")]
    public bool PlexEnabled { get; set; } = true;

    [JsonPropertyName("youtubeEnabled")]
    public bool YouTubeEnabled { get; set; } = true;

    [JsonPropertyName("tidalEnabled")]
    public bool TidalEnabled { get; set; } = true;

    [JsonPropertyName("twitchEnabled")]
    public bool TwitchEnabled { get; set; }

    /// <summary>
    /// Never throws: a missing file yields defaults and writes them out, and any read or parse
    /// failure yields defaults without overwriting the file.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                var def = new AppSettings();
                def.Save();
                return def;
            }

            var json = File.ReadAllText(SettingsPath);
            // A file holding the literal null deserializes to null, so fall back to defaults. Keys
            // absent from the file keep their initializer values.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Settings load failed, using defaults: " + ex.Message);
            return new AppSettings();
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, so callers cannot tell whether the write succeeded.
    /// </summary>
    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            // GetDirectoryName can return null or empty for a root or bare path; only create a
            // folder when there is one.
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Settings save failed: " + ex.Message);
        }
    }
}
