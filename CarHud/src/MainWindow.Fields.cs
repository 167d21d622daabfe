/*
 * Holds the window's shared state: static HTTP clients for weather and updates, candidate
 * executable paths, the browser profile folder, mode flags, timestamps, UI-thread timers, and
 * small data types for weather, release info and menu choices. The one method here,
 * ParseAndApplySettings, reads key=value text and writes clamped integers straight into _settings.
 * It collects every validation message across all lines and throws once at the end. Because the
 * clamped values are stored before that throw, a caller that catches the exception still has the
 * corrected settings in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace CarHud;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Static, so one client and its connection pool serve every weather request for the life of
    /// the process; each call is cut off after 20 seconds.
    /// </summary>
    private static readonly HttpClient WeatherHttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    // Update feeds and installer downloads; an installer can take minutes on a car's connection
    private static readonly HttpClient UpdateHttpClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    // Common installation paths for Plex application
    private static readonly string[] PlexPaths = new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Plex\\Plex.exe"),
        @"C:\Program Files\Plex\Plex\Plex.exe",
        @"C:\Program Files (x86)\Plex\Plex\Plex.exe",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\WindowsApps\\Plex.exe")
    };

    // Common installation paths for Windows touch keyboard
    private static readonly string[] TouchKeyboardPaths = new[]
    {
        @"C:\Program Files\Common Files\microsoft shared\ink\TabTip.exe",
        @"C:\Program Files (x86)\Common Files\microsoft shared\ink\TabTip.exe"
    };

    // One user data folder for every run; the admin Chrome import copies into its EBWebView profile
    private static readonly string BrowserUserDataFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CarHud", "WebView2");

    /// <summary>
    /// The reference is readonly, but ParseAndApplySettings changes its properties in place.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly bool _safeMode;
    private readonly bool _integratedOnlyGraphicsSystem;

    // Mode flags
    private bool _webAppMode;
    private bool _browserFull;
    private bool _screenSaverActive;
    private bool _loadingSettings;
    private bool _disposed;

    // The web app last opened, for the offline retry
    private string _activeWebAppName = "";
    /// <summary>
    /// Kept together with _activeWebAppName, so the same name and address can be reopened later.
    /// </summary>
    private string _activeWebAppUrl = "";

    // Watchdog state
    private int _watchdogFailureCount;
    private bool _watchdogProbeInFlight;
    private int _mainThreadWatchdogFailures;

    // Timestamps; input activity starts now so the screen saver waits its full idle time
    private DateTime _lastInputActivityUtc = DateTime.UtcNow;
    private DateTime _lastUiHeartbeatUtc = DateTime.UtcNow;
    /// <summary>
    /// These start at DateTime.MinValue, so subtracting one from DateTime.UtcNow gives a span of
    /// thousands of years rather than a small or negative value.
    /// </summary>
    private DateTime _lastNetworkRetryAttempt = DateTime.MinValue;
    private DateTime _lastVolumeButtonPress = DateTime.MinValue;
    private DateTime _lastNetworkCheckUtc = DateTime.MinValue;
    private DateTime _lastWeatherCheckUtc = DateTime.MinValue;
    private bool _lastNetworkCheckResult;

    /// <summary>
    /// Toasts wait here in arrival order; _toastQueueProcessing records whether they are already
    /// being worked through.
    /// </summary>
    private readonly Queue<string> _toastQueue = new();
    private bool _toastQueueProcessing;

    private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// No interval is set here, so it stays at the DispatcherTimer default of zero until assigned
    /// elsewhere; the same holds for _watchdogTimer and _toastTimer.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new();
    private readonly DispatcherTimer _screenSaverTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _nightModeTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly DispatcherTimer _watchdogTimer = new();
    private readonly DispatcherTimer _toastTimer = new();
    private readonly DispatcherTimer _volumeOSDTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    // Runs off the UI thread, so it can see the UI thread stall
    private readonly System.Threading.Timer _mainThreadWatchdogTimer;

    // Inner class for weather data snapshots
    private sealed class WeatherSnapshot
    {
        /// <summary>
        /// The defaults let a snapshot built without data still show placeholder text and an icon.
        /// </summary>
        public string Temp { get; init; } = "--";
        public string Condition { get; init; } = "Unavailable";
        public string Icon { get; init; } = "🌡";
        public List<ForecastDay> Forecast { get; init; } = new();
    }

    // Inner class for weather forecast day
    private sealed class ForecastDay
    {
        /// <summary>
        /// The defaults are placeholders, like those in WeatherSnapshot, for a day with missing
        /// fields.
        /// </summary>
        public string Date { get; init; } = "";
        public string MaxTemp { get; init; } = "--";
        public string MinTemp { get; init; } = "--";
        public string Condition { get; init; } = "";
        public string Icon { get; init; } = "🌡";
    }

    // Parses key=value settings text, clamps values and reports validation errors
    private void ParseAndApplySettings(string text)
    {
        var errorMessages = new List<string>();
        // Splitting on both characters handles CRLF and LF text alike, and RemoveEmptyEntries
        // drops blank lines and the empty piece between \r and \n.
        var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var rawLine in lines)
        {
            // Leading whitespace is ignored, so an indented line starting with // is still
            // skipped.
            if (rawLine.TrimStart().StartsWith("//")) continue;
            // The count of 2 keeps any later '=' in the value: "A=1=2" gives key "A" and value
            // "1=2", which then fails the number check.
            var parts = rawLine.Split('=', 2);
            // A line with no '=' is ignored silently and produces no error.
            if (parts.Length != 2) continue;

            var key = parts[0].Trim();
            var value = parts[1].Trim();

            // This check runs before the key is matched, so a non-numeric value for an unknown key
            // still reports an error, while a numeric value for an unknown key falls through the
            // switch unnoticed.
            if (!int.TryParse(value, out int intValue))
            {
                errorMessages.Add($"{key}: Value must be a number");
                continue;
            }

            // Negative values are rejected before any range rule, so "NightModeEnabled=-1" reports
            // an error and leaves that setting unchanged.
            if (intValue < 0)
            {
                errorMessages.Add($"{key}: Value cannot be negative");
                continue;
            }

            switch (key)
            {
                // An out-of-range value both reports an error and is still stored clamped: 90 is
                // stored as 60.
                case "StartupDelaySeconds":
                    if (intValue > 60) errorMessages.Add($"{key}: Maximum value is 60");
                    _settings.StartupDelaySeconds = Math.Clamp(intValue, 0, 60);
                    break;

                case "WatchdogIntervalSeconds":
                    // A value below the minimum is raised to it: 3 is reported and stored as 5.
                    if (intValue < 5 || intValue > 120) errorMessages.Add($"{key}: Must be between 5-120");
                    _settings.WatchdogIntervalSeconds = Math.Clamp(intValue, 5, 120);
                    break;

                case "WatchdogMaxFailures":
                    if (intValue < 1 || intValue > 10) errorMessages.Add($"{key}: Must be between 1-10");
                    _settings.WatchdogMaxFailures = Math.Clamp(intValue, 1, 10);
                    break;

                case "NetworkRetryMinSeconds":
                    if (intValue < 1 || intValue > 60) errorMessages.Add($"{key}: Must be between 1-60");
                    _settings.NetworkRetryMinSeconds = Math.Clamp(intValue, 1, 60);
                    break;

                case "ToastDurationMs":
                    if (intValue < 500 || intValue > 10000) errorMessages.Add($"{key}: Must be between 500-10000");
                    _settings.ToastDurationMs = Math.Clamp(intValue, 500, 10000);
                    break;

                case "StatusRefreshSeconds":
                    if (intValue < 1 || intValue > 60) errorMessages.Add($"{key}: Must be between 1-60");
                    _settings.StatusRefreshSeconds = Math.Clamp(intValue, 1, 60);
                    break;

                case "NightModeEnabled":
                    // Any nonzero value turns this on; 7 counts the same as 1.
                    _settings.NightModeEnabled = intValue != 0;
                    break;

                case "NightModeStartHour":
                    if (intValue < 0 || intValue > 23) errorMessages.Add($"{key}: Must be between 0-23");
                    _settings.NightModeStartHour = Math.Clamp(intValue, 0, 23);
                    break;

                case "NightModeEndHour":
                    if (intValue < 0 || intValue > 23) errorMessages.Add($"{key}: Must be between 0-23");
                    _settings.NightModeEndHour = Math.Clamp(intValue, 0, 23);
                    break;

                case "NightModeBrightness":
                    if (intValue < 0 || intValue > 100) errorMessages.Add($"{key}: Must be between 0-100");
                    _settings.NightModeBrightness = Math.Clamp(intValue, 0, 100);
                    break;

                case "ScreenSaverMinutes":
                    // Zero is accepted here without error, unlike keys such as WatchdogMaxFailures
                    // whose minimum is 1.
                    if (intValue < 0 || intValue > 120) errorMessages.Add($"{key}: Must be between 0-120");
                    _settings.ScreenSaverMinutes = Math.Clamp(intValue, 0, 120);
                    break;

                case "WeatherEnabled":
                    _settings.WeatherEnabled = intValue != 0;
                    break;

                case "WeatherRefreshSeconds":
                    if (intValue < 15 || intValue > 300) errorMessages.Add($"{key}: Must be between 15-300");
                    _settings.WeatherRefreshSeconds = Math.Clamp(intValue, 15, 300);
                    break;
            }
        }

        // Only the first five messages are listed: with 7 errors, the summary shows five lines
        // followed by "...and 2 more errors".
        if (errorMessages.Any())
        {
            var summary = string.Join("\n", errorMessages.Take(5));
            if (errorMessages.Count > 5)
                summary += $"\n...and {errorMessages.Count - 5} more errors";
            // Every line has already been applied by this point, so throwing does not undo the
            // settings stored above.
            throw new Exception("Validation errors:\n" + summary);
        }
    }

    // Inner class for version release info
    private sealed class LatestReleaseInfo
    {
        /// <summary>
        /// An empty Version and a Source of "unknown" are what an instance holds when these are not
        /// set.
        /// </summary>
        public string Version { get; init; } = "";
        public string Source { get; init; } = "unknown";
    }

    // Inner enums for admin actions and power actions
    private enum AdminAction
    {
        /// <summary>
        /// Cancel comes first and so has the value 0, which makes it default(AdminAction).
        /// </summary>
        Cancel,
        RestartExplorer,
        CheckUsbUpdate,
        CheckOnlineUpdate,
        Diagnostics,
        ClearCache,
        ImportChromeData,
        ExportLogs,
        Brightness,
        Bookmarks,
        InstallCertificate,
        AdvancedControls
    }

    private enum PowerAction
    {
        /// <summary>
        /// As with AdminAction, Cancel is the zero value and thus default(PowerAction).
        /// </summary>
        Cancel,
        Shutdown,
        Exit
    }
}
