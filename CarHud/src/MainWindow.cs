/*
 * Builds the weather forecast rows, reads Wi-Fi, Bluetooth and local IP status, queues toast
 * messages, sends volume keys, switches between launcher, web-app and full-screen browser layouts,
 * and syncs the settings toggles. Status readers call Run, which starts a console command with a
 * timeout and returns its output text. They turn failures into fixed status words instead of
 * throwing. The layout path sets _webAppMode or _browserFull first and then calls
 * ApplyLayoutState, which reads both flags. Toasts pass through _toastQueue, with
 * _toastQueueProcessing and _toastTimer making sure only one message is on screen at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Svg.Skia;
using SkiaSharp;

namespace CarHud;

public partial class MainWindow : Window, IDisposable
{
    private void UpdateForecastDisplay(List<ForecastDay> forecast)
    {
        // Clearing first means each call replaces the previous rows instead of appending to them,
        // so the method can be called again whenever a new forecast arrives.
        ForecastContainer.Children.Clear();

        // An empty list shows one placeholder line instead of leaving the container blank.
        if (forecast.Count == 0)
        {
            var forecastPlaceholder = new TextBlock
            {
                Text = "Forecast unavailable",
                Foreground = new SolidColorBrush(Color.FromArgb(255, 158, 177, 196)),
                FontSize = 14,
            };
            ForecastContainer.Children.Add(forecastPlaceholder);
            return;
        }

        foreach (var day in forecast)
        {
            // Each day is a two-row, two-column grid. Icon and date sit top-left, the condition
            // wraps across the bottom row, and the temperatures sit on the right, centered across
            // both rows.
            var dayRow = new Grid
            {
                Margin = new Thickness(0, 0, 0, 6)
            };

            dayRow.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            dayRow.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            dayRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            // The star column takes whatever width the icon and date leave, so the right-aligned
            // temperatures stay pinned to the container's right edge.
            dayRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var topLeft = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            var iconText = new TextBlock
            {
                Text = day.Icon,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 244, 247, 251)),
                FontSize = 46,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            var dateText = new TextBlock
            {
                Text = day.Date,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 244, 247, 251)),
                FontSize = 20,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };

            topLeft.Children.Add(iconText);
            topLeft.Children.Add(dateText);

            Grid.SetRow(topLeft, 0);
            Grid.SetColumn(topLeft, 0);
            dayRow.Children.Add(topLeft);

            var conditionText = new TextBlock
            {
                Text = day.Condition,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 158, 177, 196)),
                FontSize = 15,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };

            Grid.SetRow(conditionText, 1);
            Grid.SetColumn(conditionText, 0);
            // Spanning both columns gives long condition text the full row width before it wraps.
            Grid.SetColumnSpan(conditionText, 2);
            dayRow.Children.Add(conditionText);

            var topRight = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            // MaxTemp and MinTemp are concatenated as-is; for example, 24 and 15 render as "24°",
            // "/", "15°", with the low value in the dimmer color.
            var maxText = new TextBlock
            {
                Text = day.MaxTemp + "°",
                Foreground = new SolidColorBrush(Color.FromArgb(255, 244, 247, 251)),
                FontSize = 22,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 4, 0)
            };

            var slashText = new TextBlock
            {
                Text = "/",
                Foreground = new SolidColorBrush(Color.FromArgb(255, 109, 123, 140)),
                FontSize = 22,
                Margin = new Thickness(0, 0, 4, 0)
            };

            var minText = new TextBlock
            {
                Text = day.MinTemp + "°",
                Foreground = new SolidColorBrush(Color.FromArgb(255, 109, 123, 140)),
                FontSize = 20
            };

            topRight.Children.Add(maxText);
            topRight.Children.Add(slashText);
            topRight.Children.Add(minText);

            Grid.SetRow(topRight, 0);
            Grid.SetColumn(topRight, 1);
            // Spanning both rows centers the temperature block vertically against the icon/date
            // line and the condition line together.
            Grid.SetRowSpan(topRight, 2);
            dayRow.Children.Add(topRight);

            ForecastContainer.Children.Add(dayRow);
        }
    }
    
    
    /// <summary>
    /// Returns the SSID only when netsh reports the interface state as "connected"; otherwise it
    /// returns the state upper-cased (e.g. "disconnected" gives "DISCONNECTED"), or "Unavailable"
    /// when no State line exists or anything throws.
    /// </summary>
    private static string GetWifiName()
    {
        try
        {
            string output = Run("netsh", "wlan show interfaces");
            // Multiline makes ^ and $ match per line, and the first matching line wins. The
            // pattern needs "SSID" right after leading whitespace, so a "BSSID" line does not
            // match.
            var state = Regex.Match(output, @"^\s*State\s*:\s*(.+)$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            var ssid = Regex.Match(output, @"^\s*SSID\s*:\s*(.+)$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

            if (ssid.Success && state.Success && state.Groups[1].Value.Trim().Equals("connected", StringComparison.OrdinalIgnoreCase))
            {
                // Trim strips surrounding spaces and any trailing carriage return left inside the
                // capture, since $ stops before the line feed only.
                return ssid.Groups[1].Value.Trim();
            }

            return state.Success ? state.Groups[1].Value.Trim().ToUpperInvariant() : "Unavailable";
        }
        catch
        {
            return "Unavailable";
        }
    }

    /// <summary>
    /// Runs netsh separately from GetWifiName and returns the Signal value as printed (such as a
    /// percentage). When Run returns empty text, or the call throws, there is no match and the
    /// result is "OFFLINE".
    /// </summary>
    private static string GetWifiSignal()
    {
        try
        {
            var match = Regex.Match(Run("netsh", "wlan show interfaces"), @"^\s*Signal\s*:\s*(.+)$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : "OFFLINE";
        }
        catch
        {
            return "OFFLINE";
        }
    }

    /// <summary>
    /// Queries the Bluetooth support service. Output containing "RUNNING" in any case means
    /// "ENABLED", any other non-empty text means "DISABLED", and empty output means "UNAVAILABLE".
    /// </summary>
    private static string GetBluetoothStatus()
    {
        try
        {
            var output = Run("sc", "query bthserv");
            if (output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
            {
                return "ENABLED";
            }
            // Run falls back to stderr when stdout is blank, so an error message from sc also
            // counts as non-empty here and yields "DISABLED".
            return output.Length > 0 ? "DISABLED" : "UNAVAILABLE";
        }
        catch
        {
            return "UNAVAILABLE";
        }
    }

    /// <summary>
    /// Returns the first IPv4 address in the host's DNS entry that is not loopback. Lookup failures
    /// are swallowed and fall through to "Offline", as does a host with only IPv6 or loopback
    /// addresses.
    /// </summary>
    private static string GetLocalIp()
    {
        try
        {
            foreach (var entry in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (entry.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(entry))
                {
                    return entry.ToString();
                }
            }
        }
        catch
        {
        }

        return "Offline";
    }

    /// <summary>
    /// Runs a command hidden with both streams redirected. It waits up to 3 s for exit, then up to
    /// 1 s more for the stream readers. It returns stdout when that has non-whitespace text,
    /// otherwise stderr, and returns "" when the process fails to start or anything throws.
    /// </summary>
    private static string Run(string fileName, string args)
    {
        try
        {
            var startInfo = new ProcessStartInfo(fileName, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                AppLog.Warn($"Command process did not start: {fileName} {args}");
                return "";
            }

            // Both reads start before waiting, so a child that fills a pipe buffer can keep
            // writing instead of blocking while this thread waits for it to exit.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            try
            {
                if (!process.WaitForExit(3000))
                {
                    AppLog.Warn($"Command timed out and will be terminated: {fileName} {args}");
                    try
                    {
                        // Killing the whole tree also ends any processes the command spawned. A
                        // failure here, such as the process having just exited, is ignored.
                        process.Kill(entireProcessTree: true);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            try
            {
                // WaitAll throws if a reader faulted. That is swallowed, and the
                // IsCompletedSuccessfully checks below turn an unfinished or faulted read into
                // empty text.
                Task.WaitAll(new[] { stdoutTask, stderrTask }, millisecondsTimeout: 1000);
            }
            catch
            {
            }

            var stdout = stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : "";
            var stderr = stderrTask.IsCompletedSuccessfully ? stderrTask.Result : "";

            if (!string.IsNullOrWhiteSpace(stdout))
            {
                return stdout;
            }

            // Stderr is logged only when stdout had nothing useful. It is still returned, so
            // callers treat it as ordinary output.
            if (!string.IsNullOrWhiteSpace(stderr))
            {
                AppLog.Warn($"Command returned stderr: {fileName} {args} -> {stderr.Trim()}");
            }

            return stderr ?? "";
        }
        catch (Exception ex)
        {
            AppLog.Error($"Command execution failed: {fileName} {args}", ex);
            return "";
        }
    }

    /// <summary>
    /// The using block only releases this app's handle to the process; the started program keeps
    /// running. A null result from Process.Start is tolerated by using.
    /// </summary>
    private static void StartDetachedProcess(ProcessStartInfo startInfo)
    {
        using var process = Process.Start(startInfo);
    }

    private void TryLaunchShellTarget(string target, string failureMessage)
    {
        try
        {
            // UseShellExecute lets the shell resolve non-executable targets such as the
            // "ms-settings:" URI through their registered handler.
            StartDetachedProcess(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures are logged and shown as a toast, so a broken launch never escapes to the
            // click handler.
            AppLog.Warn($"Failed to launch shell target '{target}': {ex.Message}");
            ShowToast(failureMessage);
        }
    }

    /// <summary>
    /// Every message is queued. ProcessToastQueue decides whether it shows now or waits behind the
    /// one on screen.
    /// </summary>
    private void ShowToast(string text)
    {
        _toastQueue.Enqueue(text);
        ProcessToastQueue();
    }

    private void ProcessToastQueue()
    {
        // While a toast is on screen the flag stays set, so new messages only queue. For example,
        // three calls in a row show the first, and the other two follow one at a time.
        if (_toastQueueProcessing || _toastQueue.Count == 0)
        {
            return;
        }

        _toastQueueProcessing = true;
        var toastMessage = _toastQueue.Dequeue();
        ToastText.Text = toastMessage;
        ToastBorder.Visibility = Visibility.Visible;
        // Stopping before starting restarts the timer's full interval for the new message.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void OnToastTimerComplete()
    {
        // Hiding, stopping the timer and clearing the flag must all happen before the next message
        // is pulled, or ProcessToastQueue would return early.
        ToastBorder.Visibility = Visibility.Collapsed;
        _toastTimer.Stop();
        _toastQueueProcessing = false;

        if (_toastQueue.Count > 0)
        {
            // A 300 ms gap separates consecutive toasts. The continuation runs off the UI thread,
            // so Dispatcher.Invoke moves ProcessToastQueue back onto the UI thread to touch the
            // controls.
            Task.Delay(300).ContinueWith(_ =>
            {
                Dispatcher.Invoke(ProcessToastQueue);
            });
        }
    }

    private void ShowVolumeOSD(string icon, string text)
    {
        VolumeIcon.Text = icon;
        VolumeText.Text = text;
        VolumeOSD.Visibility = Visibility.Visible;
        // Restarting the timer on each call keeps the overlay up while volume keys are pressed
        // repeatedly, and it hides only after the last one.
        _volumeOSDTimer.Stop();
        _volumeOSDTimer.Start();
    }

    /// <summary>
    /// Flag passed to keybd_event to mark a key release instead of a press.
    /// </summary>
    private const int KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

    /// <summary>
    /// Synthesizes a full key press, down then up, for the given virtual-key code, so the system
    /// handles it like a physical media key.
    /// </summary>
    private static void SendVolumeKey(byte vk)
    {
        keybd_event(vk, 0, 0, 0);
        keybd_event(vk, 0, KEYEVENTF_KEYUP, 0);
    }

    /// <summary>
    /// Derives the visible panes from _browserFull and _webAppMode. Full screen wins over both
    /// other modes, then web-app mode shows the browser, and otherwise the launcher shows.
    /// SettingsPane is not touched here.
    /// </summary>
    private void ApplyLayoutState()
    {
        if (_browserFull)
        {
            // In full screen the top hotspot and hint stretch over all three rows, because the top
            // bar and dock rows are collapsed and the browser fills the grid.
            Grid.SetRowSpan(TopHotspot, 3);
            Grid.SetRowSpan(FullscreenHint, 3);
            BrowserPane.Visibility = Visibility.Visible;
            TopBar.Visibility = Visibility.Collapsed;
            BottomDock.Visibility = Visibility.Collapsed;
            LauncherPane.Visibility = Visibility.Collapsed;
            Grid.SetColumn(BrowserPane, 0);
            Grid.SetColumnSpan(BrowserPane, 2);
            MainGrid.Margin = new Thickness(0);
        }
        else
        {
            Grid.SetRowSpan(TopHotspot, 1);
            Grid.SetRowSpan(FullscreenHint, 1);
            TopBar.Visibility = Visibility.Visible;
            BottomDock.Visibility = Visibility.Visible;

            if (_webAppMode)
            {
                BrowserPane.Visibility = Visibility.Visible;
                LauncherPane.Visibility = Visibility.Collapsed;
                Grid.SetColumn(BrowserPane, 0);
                Grid.SetColumnSpan(BrowserPane, 2);
                // Docked modes keep a side and bottom margin, which the full-screen branch
                // removes.
                MainGrid.Margin = new Thickness(12, 0, 12, 8);
            }
            else
            {
                BrowserPane.Visibility = Visibility.Collapsed;
                LauncherPane.Visibility = Visibility.Visible;
                Grid.SetColumn(LauncherPane, 0);
                Grid.SetColumnSpan(LauncherPane, 2);
                MainGrid.Margin = new Thickness(12, 0, 12, 8);
            }
        }
    }

    /// <summary>
    /// Entering web-app mode counts as user activity and dismisses the screen saver. The settings
    /// then decide whether the screen-saver and night-mode timers pause during media. Leaving
    /// restarts both timers regardless of those settings and re-evaluates night mode for the
    /// current time.
    /// </summary>
    private void SetWebAppMode(bool enabled)
    {
        _webAppMode = enabled;
        if (enabled)
        {
            RegisterUserActivity();
            HideScreenSaver();
            if (_settings.KeepAwakeWhileMedia)
            {
                _screenSaverTimer.Stop();
            }

            if (_settings.DisableNightOverlayDuringMedia)
            {
                _nightModeTimer.Stop();
                // The overlay is hidden and its opacity reset, so it does not stay visible while
                // its timer is stopped.
                NightModeOverlay.Visibility = Visibility.Collapsed;
                NightModeOverlay.Opacity = 0;
            }
        }
        else
        {
            _screenSaverTimer.Start();
            _nightModeTimer.Start();
            ApplyNightModeForCurrentTime();
        }
        ApplyLayoutState();
    }

    private void SetBrowserFull(bool full)
    {
        // The flag must be set before ApplyLayoutState, which reads it to pick the full-screen
        // arrangement.
        _browserFull = full;
        FullscreenHint.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        ApplyLayoutState();
    }

    private void HomeButton_Click(object sender, RoutedEventArgs e)
    {
        if (Browser.CoreWebView2 != null)
        {
            // Navigating to a blank page unloads the running web app, so its page does not keep
            // playing behind the launcher.
            Browser.CoreWebView2.Navigate("about:blank");
        }

        BrowserWelcome.Visibility = Visibility.Visible;
        SetWebAppMode(false);
        SetBrowserFull(false);
        SetOfflinePanel(false);
        HideRecoveryPanel();
        ShowToast("Returned to home");
    }

    private async void PlexButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenWebAppAsync("Plex", "https://app.plex.tv/desktop/");
    }

    private async void YouTubeButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenWebAppAsync("YouTube", GetPreferredYouTubeUrl());
    }

    /// <summary>
    /// Systems flagged as integrated-graphics-only get the mobile YouTube site, and all others get
    /// the desktop site.
    /// </summary>
    private string GetPreferredYouTubeUrl()
    {
        return _integratedOnlyGraphicsSystem ? "https://m.youtube.com/" : "https://www.youtube.com/";
    }

    /// <summary>
    /// Saves the chosen app as the last one before checking the browser, so the choice persists
    /// even when the browser is not ready. The active name and URL are recorded before the
    /// connectivity check, so the retry handler can reopen the same app after an offline result.
    /// </summary>
    private async Task OpenWebAppAsync(string appName, string url)
    {
        RegisterUserActivity();
        _settings.LastWebAppName = appName;
        _settings.LastWebAppUrl = url;
        _settings.Save();

        if (Browser.CoreWebView2 == null)
        {
            // In Safe Mode the browser is never created, so the user is offered a restart instead
            // of a "not ready" toast.
            if (_safeMode)
            {
                if (MessageBox.Show("WebView2 is disabled in Safe Mode.\n\nRestart CarHUD in normal mode now?", "Enable Browser", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    RestartInNormalMode();
                }
            }
            else
            {
                ShowToast("Browser not ready yet");
            }
            return;
        }

        _activeWebAppName = appName;
        _activeWebAppUrl = url;
        var internetAvailable = await IsInternetAvailableAsync();
        if (!internetAvailable)
        {
            // When offline, the app still enters web-app mode, but it shows the offline panel with
            // the app name instead of navigating.
            SetWebAppMode(true);
            BrowserWelcome.Visibility = Visibility.Collapsed;
            SetBrowserFull(false);
            SetOfflinePanel(true, $"Internet unavailable for {appName}");
            return;
        }

        BrowserWelcome.Visibility = Visibility.Collapsed;
        SetWebAppMode(true);
        SetOfflinePanel(false);
        Browser.CoreWebView2.Navigate(url);
        SetBrowserFull(false);
        ShowToast($"Opening {appName}");
    }

    /// <summary>
    /// Rate-limits retries with NetworkRetryMinSeconds. For example, with 10 s configured and 3.4 s
    /// elapsed, 6.6 s remain, and the int cast shows "Wait 6s".
    /// </summary>
    private async void RetryYouTubeButton_Click(object sender, RoutedEventArgs e)
    {
        var now = DateTime.UtcNow;
        var retryDelay = TimeSpan.FromSeconds(_settings.NetworkRetryMinSeconds);
        var elapsed = now - _lastNetworkRetryAttempt;
        if (elapsed < retryDelay)
        {
            var waitSeconds = (int)(retryDelay - elapsed).TotalSeconds;
            ShowToast($"Wait {waitSeconds}s before retry");
            return;
        }

        // The timestamp updates before the browser and internet checks, so failed attempts also
        // start a new waiting period.
        _lastNetworkRetryAttempt = now;

        if (Browser.CoreWebView2 == null)
        {
            ShowToast("Browser not ready");
            return;
        }

        var internetAvailable = await IsInternetAvailableAsync();
        if (!internetAvailable)
        {
            SetOfflinePanel(true, "Still offline");
            return;
        }

        SetOfflinePanel(false);
        BrowserWelcome.Visibility = Visibility.Collapsed;
        SetWebAppMode(true);
        // Without a recorded app, the retry falls back to the preferred YouTube URL and the
        // generic name "app".
        var retryUrl = string.IsNullOrWhiteSpace(_activeWebAppUrl) ? GetPreferredYouTubeUrl() : _activeWebAppUrl;
        var retryName = string.IsNullOrWhiteSpace(_activeWebAppName) ? "app" : _activeWebAppName;
        Browser.CoreWebView2.Navigate(retryUrl);
        ShowToast($"Retrying {retryName}");
    }

    private async void RetryBrowserButton_Click(object sender, RoutedEventArgs e)
    {
        ShowToast("Retrying browser startup");
        var ok = await InitializeBrowserAsync();
        if (!ok)
        {
            ShowRecoveryPanel("Retry failed. Check network/settings then retry.");
            return;
        }

        // A successful re-initialization resets the watchdog's failure count, so earlier failures
        // don't count toward the next recovery decision.
        _watchdogFailureCount = 0;
        HideRecoveryPanel();
        ShowToast("Browser recovered");
    }

    private void KeyboardButton_Click(object sender, RoutedEventArgs e)
    {
        var ok = ShowTouchKeyboard();
        ShowToast(ok ? "Touch keyboard opened" : "Could not open touch keyboard");
    }

    private void BrowserBackButton_Click(object sender, RoutedEventArgs e)
    {
        // Navigation buttons act only while a web app is shown and the browser exists; otherwise
        // the user gets a prompt to open an app.
        if (!_webAppMode || Browser.CoreWebView2 == null)
        {
            ShowToast("Open an app first");
            return;
        }

        if (Browser.CoreWebView2.CanGoBack)
        {
            Browser.CoreWebView2.GoBack();
        }
        else
        {
            ShowToast("No previous page");
        }
    }

    private void BrowserForwardButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_webAppMode || Browser.CoreWebView2 == null)
        {
            ShowToast("Open an app first");
            return;
        }

        if (Browser.CoreWebView2.CanGoForward)
        {
            Browser.CoreWebView2.GoForward();
        }
        else
        {
            ShowToast("No next page");
        }
    }

    private void BrowserRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_webAppMode || Browser.CoreWebView2 == null)
        {
            ShowToast("Open an app first");
            return;
        }

        Browser.CoreWebView2.Reload();
        ShowToast("Browser refreshed");
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        TryLaunchShellTarget("ms-settings:", "Could not open Settings");
    }

    private void SettingsMenuButton_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before the toggles are filled in, because changing IsChecked in code
        // raises the Changed handlers. Those handlers return early while it is set, instead of
        // saving half-loaded values.
        _loadingSettings = true;
        PlexToggle.IsChecked = _settings.PlexEnabled;
        YouTubeToggle.IsChecked = _settings.YouTubeEnabled;
        WeatherToggle.IsChecked = _settings.WeatherEnabled;
        NetflixToggle.IsChecked = _settings.NetflixEnabled;
        HuluToggle.IsChecked = _settings.HuluEnabled;
        PrimeVideoToggle.IsChecked = _settings.PrimeVideoEnabled;
        DisneyPlusToggle.IsChecked = _settings.DisneyPlusEnabled;
        HBOMaxToggle.IsChecked = _settings.HBOMaxEnabled;
        SpotifyToggle.IsChecked = _settings.SpotifyEnabled;
        TidalToggle.IsChecked = _settings.TidalEnabled;
        AppleTvToggle.IsChecked = _settings.AppleTvEnabled;
        ParamountPlusToggle.IsChecked = _settings.ParamountPlusEnabled;
        TwitchToggle.IsChecked = _settings.TwitchEnabled;
        _loadingSettings = false;
        // The settings pane replaces both the launcher and the browser. ApplyLayoutState restores
        // the right one when the pane closes.
        SettingsPane.Visibility = Visibility.Visible;
        LauncherPane.Visibility = Visibility.Collapsed;
        BrowserPane.Visibility = Visibility.Collapsed;
    }

    private void CloseSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // "== true" maps an unset or indeterminate toggle to false. All thirteen toggles are saved
        // here, whereas each Changed handler below saves only its own group.
        _settings.PlexEnabled = PlexToggle.IsChecked == true;
        _settings.YouTubeEnabled = YouTubeToggle.IsChecked == true;
        _settings.WeatherEnabled = WeatherToggle.IsChecked == true;
        _settings.NetflixEnabled = NetflixToggle.IsChecked == true;
        _settings.HuluEnabled = HuluToggle.IsChecked == true;
        _settings.PrimeVideoEnabled = PrimeVideoToggle.IsChecked == true;
        _settings.DisneyPlusEnabled = DisneyPlusToggle.IsChecked == true;
        _settings.HBOMaxEnabled = HBOMaxToggle.IsChecked == true;
        _settings.SpotifyEnabled = SpotifyToggle.IsChecked == true;
        _settings.TidalEnabled = TidalToggle.IsChecked == true;
        _settings.AppleTvEnabled = AppleTvToggle.IsChecked == true;
        _settings.ParamountPlusEnabled = ParamountPlusToggle.IsChecked == true;
        _settings.TwitchEnabled = TwitchToggle.IsChecked == true;
        _settings.Save();
        ApplyPanelVisibility();
        SettingsPane.Visibility = Visibility.Collapsed;
        // ApplyLayoutState brings back the launcher or browser that SettingsMenuButton_Click hid,
        // based on the current mode flags.
        ApplyLayoutState();
        ShowToast("Settings saved");
    }

    private void PanelToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings)
        {
            return;
        }
        // Only the Plex, YouTube and Weather toggles belong to this group. The streaming-service
        // toggles are saved by ServiceToggle_Changed.
        _settings.PlexEnabled = PlexToggle.IsChecked == true;
        _settings.YouTubeEnabled = YouTubeToggle.IsChecked == true;
        _settings.WeatherEnabled = WeatherToggle.IsChecked == true;
        _settings.Save();
        ApplyPanelVisibility();
    }

    private void ServiceToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings)
        {
            return;
        }
        _settings.NetflixEnabled = NetflixToggle.IsChecked == true;
        _settings.HuluEnabled = HuluToggle.IsChecked == true;
        _settings.PrimeVideoEnabled = PrimeVideoToggle.IsChecked == true;
        _settings.DisneyPlusEnabled = DisneyPlusToggle.IsChecked == true;
        _settings.HBOMaxEnabled = HBOMaxToggle.IsChecked == true;
        _settings.SpotifyEnabled = SpotifyToggle.IsChecked == true;
        _settings.TidalEnabled = TidalToggle.IsChecked == true;
        _settings.AppleTvEnabled = AppleTvToggle.IsChecked == true;
        _settings.ParamountPlusEnabled = ParamountPlusToggle.IsChecked == true;
        _settings.TwitchEnabled = TwitchToggle.IsChecked == true;
        _settings.Save();
        ApplyPanelVisibility();
    }

    /// <summary>
    /// Loading stored visibility needs no extra work beyond applying it, because the values already
    /// live in _settings.
    /// </summary>
    private void LoadPanelVisibilitySettings()
    {
        ApplyPanelVisibility();
    }

    /// <summary>
    /// The weather card and panel follow WeatherEnabled, so the Weather toggle hides both.
    /// </summary>
    private void ApplyPanelVisibility()
    {
        WeatherCardTop.Visibility = _settings.WeatherEnabled ? Visibility.Visible : Visibility.Collapsed;
        WeatherPanel.Visibility = _settings.WeatherEnabled ? Visibility.Visible : Visibility.Collapsed;
        RebuildVideoAppPanels();
    }
}
