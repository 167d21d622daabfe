/*
 * Runs a window that shows a clock, network and Bluetooth status, weather, a screen saver and a
 * night-dimming overlay, and hosts a WebView2 browser for web apps. The constructor loads settings
 * and starts dispatcher timers. Their ticks drive the clock, status and weather refresh,
 * screen-saver idle checks, the night overlay and a browser watchdog, while a thread-pool timer
 * checks that the UI thread still answers. Two scripts are injected into every page: one hides
 * some video codecs, and the other posts string messages that CoreWebView2_WebMessageReceived
 * turns into full-screen changes, touch-keyboard launches and activity that holds off the screen
 * saver. Shared fields such as _webAppMode, _screenSaverActive and the watchdog counters tie these
 * paths together, and Dispose stops them all when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace CarHud
{
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Posts the page events that CoreWebView2_WebMessageReceived reads.
        /// </summary>
        private const string BrowserMessageScript = """
            (function () {
                const post = function (m) { window.chrome.webview.postMessage(m); };
                document.addEventListener('fullscreenchange', function () { post(document.fullscreenElement ? 'fullscreen-on' : 'fullscreen-off'); });
                document.addEventListener('focusin', function (e) {
                    const t = e.target;
                    if (t.isContentEditable || t.tagName === 'TEXTAREA' || (t.tagName === 'INPUT' && /^(text|search|email|password|url|tel|number)$/.test(t.type))) {
                        post('keyboard-show');
                    }
                });
                ['pointerdown', 'touchstart', 'keydown'].forEach(function (n) { document.addEventListener(n, function () { post('user-activity'); }, true); });
                // "playing" does not bubble, so it is caught on its way down.
                document.addEventListener('playing', function () { post('video-playing'); }, true);
            })();
            """;

        /// <summary>
        /// Settings must be loaded before ApplyTimerIntervals reads them. The intervals are applied
        /// before any timer starts, so the first tick already uses the configured period; safeMode
        /// is only read later by MainWindow_Loaded.
        /// </summary>
        public MainWindow(bool safeMode)
        {
            InitializeComponent();
            _safeMode = safeMode;
            _settings = AppSettings.Load();
            _integratedOnlyGraphicsSystem = DetectIntegratedOnlyGraphics();
            AppLog.Info($"Integrated-only graphics: {_integratedOnlyGraphicsSystem}");

            _clockTimer.Tick += (_, _) => RefreshClock();
            // Status is refreshed first and weather second on every status tick.
            // RefreshWeatherAsync throttles itself, so a short status interval does not mean a
            // weather request on each tick.
            _statusTimer.Tick += async (_, _) =>
            {
                await RefreshStatusAsync();
                await RefreshWeatherAsync();
            };
            _screenSaverTimer.Tick += (_, _) => EvaluateScreenSaver();
            _nightModeTimer.Tick += (_, _) => ApplyNightModeForCurrentTime();
            // The "timer" source string only labels the log and recovery-panel text.
            _watchdogTimer.Tick += async (_, _) => await RunBrowserWatchdogAsync("timer");
            _toastTimer.Tick += (_, _) => OnToastTimerComplete();
            _volumeOSDTimer.Tick += (_, _) =>
            {
                _volumeOSDTimer.Stop();
                this.VolumeOSD.Visibility = Visibility.Collapsed;
            };
            ApplyTimerIntervals();
            // The toast and volume timers start when there is something to show.
            foreach (System.Windows.Threading.DispatcherTimer timer in new[] { _clockTimer, _statusTimer, _screenSaverTimer, _nightModeTimer, _watchdogTimer })
            {
                timer.Start();
            }
            // Runs CheckMainThreadHealth on a thread-pool thread every 10 seconds, first after 10
            // seconds, so it can notice a stalled UI thread that the dispatcher timers, which run
            // on that thread, could not.
            _mainThreadWatchdogTimer = new System.Threading.Timer(CheckMainThreadHealth, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));

            Loaded += MainWindow_Loaded;
            // Closing the window disposes it, which stops every timer and the browser.
            Closed += (_, _) => Dispose();
        }

        /// <summary>
        /// Takes the intervals from the settings; run again when the advanced settings change them.
        /// </summary>
        private void ApplyTimerIntervals()
        {
            _statusTimer.Interval = TimeSpan.FromSeconds(_settings.StatusRefreshSeconds);
            _watchdogTimer.Interval = TimeSpan.FromSeconds(_settings.WatchdogIntervalSeconds);
            // ToastDurationMs is in milliseconds while the other two settings are in seconds; for
            // example StatusRefreshSeconds of 5 gives a 5-second status tick.
            _toastTimer.Interval = TimeSpan.FromMilliseconds(_settings.ToastDurationMs);
        }

        /// <summary>
        /// Runs once the window is loaded, so the XAML elements and the Browser control exist.
        /// Panels, clock and night overlay are set before the browser is created so the dashboard
        /// shows at once; resuming the last web app and the update check run only after browser
        /// setup.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadPanelVisibilitySettings();
            RefreshClock();
            ApplyNightModeForCurrentTime();
            EnsureTouchKeyboardAutoInvoke();
            // Not awaited, so a slow network does not hold back the browser.
            _ = RefreshStatusAsync();
            _ = RefreshWeatherAsync(force: true);
            // In safe mode the browser is never created, so Browser.CoreWebView2 stays null, no
            // web app is resumed and the update check does not run.
            if (_safeMode)
            {
                return;
            }

            // The bool result is not checked; ShowStartupDiagnostics reports the outcome from
            // whether CoreWebView2 exists.
            await InitializeBrowserAsync();
            ShowStartupDiagnostics();
            if (_settings.ResumeLastWebApp && !string.IsNullOrWhiteSpace(_settings.LastWebAppUrl))
            {
                await OpenWebAppAsync(_settings.LastWebAppName, _settings.LastWebAppUrl);
            }
            if (_settings.AutoCheckUpdatesOnLaunch)
            {
                await CheckOnlineUpdateAsync(true);
            }
        }

        /// <summary>
        /// True when no video adapter names a discrete GPU; false when WMI cannot be read.
        /// </summary>
        private static bool DetectIntegratedOnlyGraphics()
        {
            // Matching is a case-insensitive substring test, so an adapter called "NVIDIA GeForce
            // RTX" hits two entries, and any single hit ends the search with false.
            string[] discreteNames = { "NVIDIA", "GeForce", "Radeon RX", "Arc" };
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
                foreach (ManagementBaseObject adapter in searcher.Get())
                {
                    string name = adapter["Name"]?.ToString() ?? "";
                    if (discreteNames.Any(discrete => name.Contains(discrete, StringComparison.OrdinalIgnoreCase)))
                    {
                        return false;
                    }
                }
                // Reached when every adapter was checked without a hit, including when the query
                // lists no adapters at all, so an empty list also counts as integrated-only.
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Video adapter query failed: " + ex.Message);
                // A failed query gives false, so the codec guard then stays limited to the guarded
                // hosts instead of every site.
                return false;
            }
        }

        /// <summary>
        /// Creates the WebView2 environment, attaches it to the Browser control, and registers both
        /// page scripts and the message handler. Any failure is logged and gives false, leaving the
        /// control without a core.
        /// </summary>
        private async Task<bool> InitializeBrowserAsync()
        {
            try
            {
                // A retry from the recovery panel finds the core already made: reload it instead.
                if (this.Browser.CoreWebView2 != null)
                {
                    this.Browser.CoreWebView2.Reload();
                    return true;
                }

                // The null first argument lets WebView2 use the installed runtime;
                // BrowserUserDataFolder holds the browser profile data.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, BrowserUserDataFolder);
                await this.Browser.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = this.Browser.CoreWebView2!;
                // Both scripts are registered before any navigation, so they run at the start of
                // every later document, before page code can call the media APIs the guard wraps.
                // The codec guard is registered first.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(GetCodecGuardScript(_integratedOnlyGraphicsSystem));
                await core.AddScriptToExecuteOnDocumentCreatedAsync(BrowserMessageScript);
                // Subscribed only on first creation, because the retry path above returns early
                // and so never adds a second handler.
                core.WebMessageReceived += CoreWebView2_WebMessageReceived;
                AppLog.Info("Browser ready: WebView2 " + environment.BrowserVersionString);
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("Browser initialization failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Can run more than once; the _disposed flag makes later calls return at once, and
        /// CheckMainThreadHealth reads the same flag to stop probing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Stops all seven dispatcher timers, including the toast and volume timers that may
            // never have started, before the thread-pool timer and the browser are disposed.
            foreach (System.Windows.Threading.DispatcherTimer timer in new[] { _clockTimer, _statusTimer, _screenSaverTimer, _nightModeTimer, _watchdogTimer, _toastTimer, _volumeOSDTimer })
            {
                timer.Stop();
            }
            _mainThreadWatchdogTimer.Dispose();
            this.Browser.Dispose();
        }

        /// <summary>
        /// Builds the codec-guard page script. applyAllHosts comes from
        /// DetectIntegratedOnlyGraphics, so on an integrated-only system the block applies on every
        /// site. The script marks window on its first run so a repeat in the same document does not
        /// wrap the APIs twice. It wraps MediaSource.isTypeSupported, canPlayType and
        /// VideoDecoder.isConfigSupported so a blocked codec gets each API's own "unsupported"
        /// answer: false, an empty string, or a promise of supported false.
        /// </summary>
        private static string GetCodecGuardScript(bool applyAllHosts)
        {
            // Example: with the flag true, 'video/webm; codecs="vp9"' matches the vp9 pattern and
            // isTypeSupported returns false on any site, while 'video/mp4; codecs="avc1.4d401f"'
            // matches no pattern and gets the browser's own answer.
            string hostFlag = applyAllHosts ? "true" : "false";
            // The script is a single raw string literal; only the token __HOST_FLAG__ is
            // substituted, with the JavaScript literal true or false. When the flag is false,
            // only the guarded hosts (YouTube, Twitch) have the listed codecs blocked; elsewhere
            // every wrapped API passes straight through to the browser's own answer.
            return """
                (function () {
                    if (window.__carHudCodecGuardInstalled) {
                        return;
                    }
                    window.__carHudCodecGuardInstalled = true;
                    const applyAllHosts = __HOST_FLAG__;

                    const isGuardedHost = function () {
                        try {
                            const host = (location && location.hostname ? location.hostname : '').toLowerCase();
                            return host === 'youtube.com' || host.endsWith('.youtube.com') ||
                                   host === 'youtu.be' || host.endsWith('.youtu.be') ||
                                   host === 'twitch.tv' || host.endsWith('.twitch.tv');
                        } catch (_) {
                            return false;
                        }
                    };

                    const blockedCodecRegex = /(av01|av1|vp09|vp9|hev1|hvc1|hdr)/i;
                    const shouldBlock = function (type) {
                        const hostAllowed = applyAllHosts || isGuardedHost();
                        return hostAllowed && typeof type === 'string' && blockedCodecRegex.test(type);
                    };

                    try {
                        if (window.MediaSource && typeof window.MediaSource.isTypeSupported === 'function') {
                            const originalMs = window.MediaSource.isTypeSupported.bind(window.MediaSource);
                            window.MediaSource.isTypeSupported = function (type) {
                                if (shouldBlock(type)) {
                                    return false;
                                }
                                return originalMs(type);
                            };
                        }
                    } catch (_) {
                    }

                    try {
                        if (window.HTMLMediaElement && window.HTMLMediaElement.prototype && typeof window.HTMLMediaElement.prototype.canPlayType === 'function') {
                            const mediaProto = window.HTMLMediaElement.prototype;
                            const originalCanPlayType = mediaProto.canPlayType;
                            mediaProto.canPlayType = function (type) {
                                if (shouldBlock(type)) {
                                    return '';
                                }
                                return originalCanPlayType.call(this, type);
                            };
                        }
                    } catch (_) {
                    }

                    try {
                        if (window.VideoDecoder && typeof window.VideoDecoder.isConfigSupported === 'function') {
                            const originalIsConfigSupported = window.VideoDecoder.isConfigSupported.bind(window.VideoDecoder);
                            window.VideoDecoder.isConfigSupported = function (config) {
                                try {
                                    const codec = config && config.codec ? String(config.codec) : '';
                                    if (shouldBlock(codec)) {
                                        return Promise.resolve({ supported: false, config: config });
                                    }
                                } catch (_) {
                                }
                                return originalIsConfigSupported(config);
                            };
                        }
                    } catch (_) {
                    }
                })();
                """.Replace("__HOST_FLAG__", hostFlag);
        }

        /// <summary>
        /// Turns the strings posted by BrowserMessageScript into window actions, and ignores any
        /// other string. A video starting counts as user activity, so it resets the idle time and
        /// hides the screen saver if it is up. Errors are logged instead of leaving the event
        /// handler.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Only string messages are handled; the injected script posts nothing else.
                string message = e.TryGetWebMessageAsString();
                if (message == "fullscreen-on")
                {
                    SetBrowserFull(true);
                }
                else if (message == "fullscreen-off")
                {
                    SetBrowserFull(false);
                }
                else if (message == "keyboard-show")
                {
                    // The bool result of ShowTouchKeyboard is not used here; failures are already
                    // logged inside it.
                    ShowTouchKeyboard();
                }
                else if (message == "user-activity" || message == "video-playing")
                {
                    RegisterUserActivity();
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Web message handling failed.", ex);
            }
        }

        /// <summary>
        /// Writes EnableDesktopModeAutoInvoke as DWORD 1 under the current user's TabletTip key,
        /// creating the key if it is missing. This runs on every load; a failure is only logged,
        /// and the page-driven ShowTouchKeyboard path still works.
        /// </summary>
        private static void EnsureTouchKeyboardAutoInvoke()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\TabletTip\1.7");
                key?.SetValue("EnableDesktopModeAutoInvoke", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Touch keyboard auto-invoke registry update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Launches the first keyboard found, in this order: each existing TouchKeyboardPaths
        /// entry, then osk.exe in the Windows System32 folder, then plain osk.exe for the shell to
        /// resolve. It returns true once a launch was attempted, and false only when a launch
        /// throws; the last step does not check that any file exists.
        /// </summary>
        private static bool ShowTouchKeyboard()
        {
            try
            {
                foreach (string keyboardPath in TouchKeyboardPaths)
                {
                    if (!File.Exists(keyboardPath))
                    {
                        continue;
                    }

                    StartDetachedProcess(new ProcessStartInfo(keyboardPath)
                    {
                        UseShellExecute = true
                    });
                    return true;
                }

                string oskPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "osk.exe");
                if (File.Exists(oskPath))
                {
                    StartDetachedProcess(new ProcessStartInfo(oskPath)
                    {
                        UseShellExecute = true
                    });
                    return true;
                }

                StartDetachedProcess(new ProcessStartInfo("osk.exe")
                {
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Could not launch touch keyboard: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Shows one toast such as "WebView ready • Touch keyboard fallback (OSK)". Keyboard
        /// readiness means only that some TouchKeyboardPaths entry exists, the same test
        /// ShowTouchKeyboard makes first.
        /// </summary>
        private void ShowStartupDiagnostics()
        {
            bool webViewReady = Browser.CoreWebView2 != null;
            bool keyboardReady = TouchKeyboardPaths.Any(File.Exists);
            string webText = webViewReady ? "WebView ready" : "WebView unavailable";
            string keyboardText = keyboardReady ? "Touch keyboard ready" : "Touch keyboard fallback (OSK)";
            ShowToast($"{webText} • {keyboardText}");
        }

        /// <summary>
        /// Checks that the page still answers script calls while in web-app mode. The in-flight
        /// flag stops overlapping runs, because the async timer handler can tick again while a slow
        /// probe still waits; the finally clears it on every exit after it was set.
        /// </summary>
        private async Task RunBrowserWatchdogAsync(string source)
        {
            if (_watchdogProbeInFlight)
            {
                return;
            }

            // Outside web-app mode there is no browser to watch, so the failure count is reset.
            // This keeps stale failures from tripping the recovery panel the next time web-app
            // mode is entered.
            if (!_webAppMode)
            {
                _watchdogFailureCount = 0;
                return;
            }

            _watchdogProbeInFlight = true;
            try
            {
                if (Browser.CoreWebView2 == null)
                {
                    RegisterWatchdogFailure($"Browser unavailable ({source}).");
                    return;
                }

                // Only completion within 3 seconds is checked. The readyState string the script
                // returns is not read, and a probe that loses the race is left to finish on its
                // own.
                Task<string> probeTask = Browser.CoreWebView2.ExecuteScriptAsync("document.readyState");
                Task delayTask = Task.Delay(3000);
                Task completed = await Task.WhenAny(probeTask, delayTask);
                if (completed != probeTask)
                {
                    RegisterWatchdogFailure($"Browser probe timed out ({source}).");
                    return;
                }

                // A completed probe resets the consecutive-failure count and removes the recovery
                // panel, which shows the browser again.
                _watchdogFailureCount = 0;
                HideRecoveryPanel();
            }
            catch (Exception ex)
            {
                RegisterWatchdogFailure($"Browser probe failed ({source}): {ex.Message}");
            }
            finally
            {
                _watchdogProbeInFlight = false;
            }
        }

        /// <summary>
        /// Counts consecutive failures. With WatchdogMaxFailures of 3, the third failed probe in a
        /// row shows the recovery panel, and because the count keeps rising, each later failure
        /// calls ShowRecoveryPanel again with the newest reason. A setting of 0 or less shows the
        /// panel on the first failure.
        /// </summary>
        private void RegisterWatchdogFailure(string reason)
        {
            _watchdogFailureCount++;
            AppLog.Warn(reason);
            if (_watchdogFailureCount >= _settings.WatchdogMaxFailures)
            {
                ShowRecoveryPanel(reason);
            }
        }

        /// <summary>
        /// Brings the window forward maximized, hides the browser and its welcome view, and shows
        /// RecoveryPanel with the reason text. Each named element is null-checked before use, and
        /// any exception falls back to making the window visible and maximized.
        /// </summary>
        private void ShowRecoveryPanel(string reason)
        {
            try
            {
                // Bind window to screen first
                this.Visibility = Visibility.Visible;
                this.WindowState = WindowState.Maximized;
                this.Topmost = false; // Temporarily allow other windows to show
                this.ShowInTaskbar = true;
                
                // Bring window to foreground
                this.BringIntoView();
                this.Activate();
                this.Focus();

                // Hide browser-related panels
                if (Browser != null) this.Browser.Visibility = Visibility.Collapsed;
                if (BrowserWelcome != null) this.BrowserWelcome.Visibility = Visibility.Collapsed;
                
                // Show and focus recovery panel
                if (RecoveryPanel != null)
                {
                    if (RecoveryText != null)
                    {
                        RecoveryText.Text = reason;
                    }
                    RecoveryPanel.Visibility = Visibility.Visible;
                    RecoveryPanel.BringIntoView();
                }

                // Invoking an empty action at Render priority returns only after the dispatcher
                // has worked through queued items of that priority or higher, so the panel is laid
                // out and drawn before the method ends.
                this.Dispatcher.Invoke(() =>
                {
                }, System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                AppLog.Error($"Error showing recovery panel: {ex.Message}", ex);
                try
                {
                    // Last resort: ensure the window is visible
                    this.Visibility = Visibility.Visible;
                    this.WindowState = WindowState.Maximized;
                }
                catch { }
            }
        }

        /// <summary>
        /// Called after every healthy probe, not only after a failure, so each successful check
        /// also sets the browser visible.
        /// </summary>
        private void HideRecoveryPanel()
        {
            // ShowRecoveryPanel collapsed the browser; it shows again once the panel goes.
            this.Browser.Visibility = Visibility.Visible;
            this.RecoveryPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Answers whether name resolution works, with the result cached for 8 seconds so callers
        /// close together share one check. When the OS reports no network, false is cached at once.
        /// Otherwise the three hosts are tried in order with 1.5 seconds each, and the first that
        /// returns at least one address gives true. In the worst case, three slow lookups take
        /// about 4.5 seconds before false is cached.
        /// </summary>
        private async Task<bool> IsInternetAvailableAsync()
        {
            DateTime now = DateTime.UtcNow;
            // Example: a check at 12:00:00 that returned true answers every call until 12:00:08
            // from the cache, with no lookup.
            if (now - _lastNetworkCheckUtc < TimeSpan.FromSeconds(8))
            {
                return _lastNetworkCheckResult;
            }

            // If Windows says no adapters are up, skip the probe entirely.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                _lastNetworkCheckUtc = now;
                _lastNetworkCheckResult = false;
                return false;
            }

            string[] hosts = { "www.youtube.com", "www.google.com", "one.one.one.one" };
            foreach (string host in hosts)
            {
                try
                {
                    // Raw DNS resolution - no TCP connection needed.
                    Task<IPAddress[]> lookup = Task.Run(() => Dns.GetHostAddresses(host));
                    // Dns.GetHostAddresses blocks, so it runs on the thread pool and races a
                    // 1.5-second delay. A lookup that throws, including one that fails after
                    // winning the race, falls into the empty catch and the next host is tried.
                    Task completed = await Task.WhenAny(lookup, Task.Delay(1500));
                    if (completed == lookup)
                    {
                        IPAddress[] addresses = await lookup;
                        if (addresses != null && addresses.Length > 0)
                        {
                            _lastNetworkCheckUtc = now;
                            _lastNetworkCheckResult = true;
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }

            _lastNetworkCheckUtc = now;
            _lastNetworkCheckResult = false;
            return false;
        }

        /// <summary>
        /// Shows or hides OfflinePanel. A toast appears only when showing, with "No internet
        /// connection" when no reason is given.
        /// </summary>
        private void SetOfflinePanel(bool visible, string? reason = null)
        {
            this.OfflinePanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible)
            {
                ShowToast(reason ?? "No internet connection");
            }
        }

        /// <summary>
        /// Also stamps _lastUiHeartbeatUtc with the UTC time on every call. Formats follow the
        /// current culture, for example "3:07 PM" and "Tuesday, Mar 05"; the screen-saver copies
        /// are updated only while it is active.
        /// </summary>
        private void RefreshClock()
        {
            DateTime now = DateTime.Now;
            _lastUiHeartbeatUtc = DateTime.UtcNow;
            this.TimeText.Text = now.ToString("h:mm tt");
            this.DateText.Text = now.ToString("dddd, MMM dd");
            if (_screenSaverActive)
            {
                this.ScreenSaverTimeText.Text = now.ToString("h:mm tt");
                this.ScreenSaverDateText.Text = now.ToString("dddd, MMM dd");
            }
        }

        /// <summary>
        /// Every page input event and video start arrives here. It restarts the idle interval that
        /// EvaluateScreenSaver measures and hides the screen saver if it is up.
        /// </summary>
        private void RegisterUserActivity()
        {
            _lastInputActivityUtc = DateTime.UtcNow;
            if (_screenSaverActive)
            {
                HideScreenSaver();
            }
        }

        /// <summary>
        /// Starts the screen saver once idle time reaches ScreenSaverMinutes; a setting of 0 or
        /// less turns it off, and an active saver is left alone. Example: with 5 minutes and the
        /// last input at 10:00 UTC, a tick at 10:05 or later shows it, but a tick at 10:04:59 does
        /// not.
        /// </summary>
        private void EvaluateScreenSaver()
        {
            if (_settings.ScreenSaverMinutes <= 0 || _screenSaverActive)
            {
                return;
            }

            // The screen saver never starts while the web-app browser pane is visible, so video
            // playback is not covered. ShowScreenSaver repeats this check for callers that skip
            // this method.
            if (_webAppMode && this.BrowserPane.Visibility == Visibility.Visible)
            {
                return;
            }

            TimeSpan idle = DateTime.UtcNow - _lastInputActivityUtc;
            if (idle >= TimeSpan.FromMinutes(_settings.ScreenSaverMinutes))
            {
                ShowScreenSaver();
            }
        }

        /// <summary>
        /// Time and date are filled in at once instead of waiting for the next RefreshClock, which
        /// updates these texts only while _screenSaverActive is already true.
        /// </summary>
        private void ShowScreenSaver()
        {
            if (_screenSaverActive)
            {
                return;
            }

            if (_webAppMode && this.BrowserPane.Visibility == Visibility.Visible)
            {
                return;
            }

            _screenSaverActive = true;
            this.ScreenSaverTimeText.Text = DateTime.Now.ToString("h:mm tt");
            this.ScreenSaverDateText.Text = DateTime.Now.ToString("dddd, MMM dd");
            this.ScreenSaverOverlay.Visibility = Visibility.Visible;
            ShowToast("Screen saver active");
        }

        /// <summary>
        /// Only clears the flag and the overlay; the idle timestamp is reset by
        /// RegisterUserActivity. If this is called alone with no new input, EvaluateScreenSaver
        /// shows the saver again on its next tick.
        /// </summary>
        private void HideScreenSaver()
        {
            _screenSaverActive = false;
            this.ScreenSaverOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs on each night-mode tick and on load. Web-app mode with
        /// DisableNightOverlayDuringMedia set wins over every other setting, then the enabled flag,
        /// then the hour window.
        /// </summary>
        private void ApplyNightModeForCurrentTime()
        {
            // Safety override: never dim web-app playback with night-mode overlay.
            if (_settings.DisableNightOverlayDuringMedia && _webAppMode)
            {
                this.NightModeOverlay.Visibility = Visibility.Collapsed;
                this.NightModeOverlay.Opacity = 0;
                return;
            }

            if (!_settings.NightModeEnabled)
            {
                this.NightModeOverlay.Visibility = Visibility.Collapsed;
                this.NightModeOverlay.Opacity = 0;
                return;
            }

            int hour = DateTime.Now.Hour;
            int start = Math.Clamp(_settings.NightModeStartHour, 0, 23);
            int end = Math.Clamp(_settings.NightModeEndHour, 0, 23);

            bool isNightNow;
            // Hours are whole and the end hour is exclusive. With start 1 and end 5, hours 1 to 4
            // are night. With start 22 and end 6 the window wraps past midnight, so hours 23 and 5
            // are night and hour 6 is not. Equal start and end give no night hours.
            if (start <= end)
            {
                isNightNow = hour >= start && hour < end;
            }
            else
            {
                isNightNow = hour >= start || hour < end;
            }

            if (!isNightNow)
            {
                this.NightModeOverlay.Visibility = Visibility.Collapsed;
                this.NightModeOverlay.Opacity = 0;
                return;
            }

            // Brightness is inverted into overlay opacity: 30 gives 0.7 and 100 gives 0, visible
            // but clear. A setting of 0 would give 1.0 but is capped at 0.85, so the overlay never
            // fully covers the screen.
            int shade = Math.Clamp(_settings.NightModeBrightness, 0, 100);
            double overlayOpacity = 1.0 - (shade / 100.0);
            this.NightModeOverlay.Opacity = Math.Clamp(overlayOpacity, 0.0, 0.85);
            this.NightModeOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs on the thread-pool timer, not the UI thread. It queues an empty action to the
        /// dispatcher and waits up to 2 seconds. A timeout increments _mainThreadWatchdogFailures
        /// and logs the running count, and a prompt answer resets the count to 0; here the count is
        /// only logged.
        /// </summary>
        private void CheckMainThreadHealth(object? state)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                Task probe = Dispatcher.InvokeAsync(() => { }).Task;
                bool completed = probe.Wait(TimeSpan.FromSeconds(2));
                if (!completed)
                {
                    _mainThreadWatchdogFailures++;
                    AppLog.Warn($"Main thread watchdog timeout ({_mainThreadWatchdogFailures})");
                    return;
                }

                _mainThreadWatchdogFailures = 0;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Main thread watchdog check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the Wi-Fi name and signal, Bluetooth state and local IP on the thread pool so that
        /// work stays off the UI thread. It then writes the four texts after the await resumes on
        /// the dispatcher. Exceptions from these helpers are not caught here and reach the caller.
        /// </summary>
        private async Task RefreshStatusAsync()
        {
            (string wifiName, string wifiSignal, string bluetooth, string ip) = await Task.Run(() =>
            {
                string net = GetWifiName();
                string sig = GetWifiSignal();
                string bt = GetBluetoothStatus();
                string address = GetLocalIp();
                return (net, sig, bt, address);
            });

            this.NetworkText.Text = wifiName;
            this.SignalText.Text = wifiSignal;
            this.BluetoothText.Text = bluetooth;
            this.IpText.Text = "IP " + ip;
        }

        #region Weather

        /// <summary>
        /// Panel visibility follows WeatherEnabled on every call, before the throttle, so changing
        /// the setting takes effect on the next status tick. The refresh period is
        /// WeatherRefreshSeconds clamped to 15–300 seconds, so 600 becomes 300 and 5 becomes 15.
        /// force skips the throttle, as on load.
        /// </summary>
        private async Task RefreshWeatherAsync(bool force = false)
        {
            this.WeatherCardTop.Visibility = _settings.WeatherEnabled ? Visibility.Visible : Visibility.Collapsed;
            this.WeatherPanel.Visibility = _settings.WeatherEnabled ? Visibility.Visible : Visibility.Collapsed;
            TimeSpan refreshEvery = TimeSpan.FromSeconds(Math.Clamp(_settings.WeatherRefreshSeconds, 15, 300));
            if (!force && DateTime.UtcNow - _lastWeatherCheckUtc < refreshEvery)
            {
                return;
            }
            // The timestamp is set before the fetch, so an offline result or an error also waits a
            // full period before the next try.
            _lastWeatherCheckUtc = DateTime.UtcNow;

            try
            {
                bool internetAvailable = await IsInternetAvailableAsync();
                // Offline shows "Offline" and clears the forecast, but the last temperature and
                // icon stay on screen.
                if (!internetAvailable)
                {
                    this.WeatherConditionTextTop.Text = "Offline";
                    UpdateForecastDisplay(new List<ForecastDay>());
                    return;
                }

                WeatherSnapshot snapshot = await FetchWeatherAsync();
                this.WeatherTempTextTop.Text = snapshot.Temp;
                this.WeatherIconTextTop.Text = snapshot.Icon;
                this.WeatherConditionTextTop.Text = snapshot.Condition;
                UpdateForecastDisplay(snapshot.Forecast);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Weather refresh failed: " + ex.Message);
                AppLog.Warn("Weather stack trace: " + ex.StackTrace);
                this.WeatherConditionTextTop.Text = "Error";
                UpdateForecastDisplay(new List<ForecastDay>());
            }
        }

        /// <summary>
        /// Looks up an approximate position from the public IP, keeping fixed fallback coordinates
        /// when that fails. It then fetches current conditions and a 5-day daily forecast in
        /// Fahrenheit. Errors in the location step are swallowed, while errors in the forecast step
        /// propagate to RefreshWeatherAsync.
        /// </summary>
        private static async Task<WeatherSnapshot> FetchWeatherAsync()
        {
            double latitude = 40.7128;
            double longitude = -74.0060;
            string? locationName = null;

            // Derive approximate location from the public IP address.
            try
            {
                using var geoRequest = new HttpRequestMessage(HttpMethod.Get, "http://ip-api.com/json/?fields=lat,lon,city,region");
                geoRequest.Headers.UserAgent.ParseAdd("CarHud/1.2");
                using var geoResponse = await WeatherHttpClient.SendAsync(geoRequest);
                if (geoResponse.IsSuccessStatusCode)
                {
                    await using var geoStream = await geoResponse.Content.ReadAsStreamAsync();
                    using var geoJson = await JsonDocument.ParseAsync(geoStream);
                    JsonElement geoRoot = geoJson.RootElement;
                    // Each field is applied only if present, so a reply with lat but no lon moves
                    // only the latitude. GetDouble throws on a non-number, and the catch below
                    // absorbs that, keeping whatever coordinates were set up to that point.
                    if (geoRoot.TryGetProperty("lat", out JsonElement latEl))
                    {
                        latitude = latEl.GetDouble();
                    }
                    if (geoRoot.TryGetProperty("lon", out JsonElement lonEl))
                    {
                        longitude = lonEl.GetDouble();
                    }
                    if (geoRoot.TryGetProperty("city", out JsonElement cityEl) &&
                        cityEl.ValueKind == JsonValueKind.String)
                    {
                        locationName = cityEl.GetString();
                        if (geoRoot.TryGetProperty("region", out JsonElement regionEl) &&
                            regionEl.ValueKind == JsonValueKind.String)
                        {
                            string? region = regionEl.GetString();
                            // "region" is the short code, such as "TX", so the label reads
                            // "Austin, TX"; a code longer than 2 characters is left out.
                            if (!string.IsNullOrWhiteSpace(region) && region.Length <= 2)
                            {
                                locationName += $", {region}";
                            }
                        }
                    }
                }
            }
            catch
            {
                // Keep fallback coordinates on failure.
            }

            // FormattableString.Invariant keeps a dot as the decimal separator under any culture,
            // and F4 rounds to four places, so 12.345678 is sent as 12.3457.
            string url = FormattableString.Invariant($"https://api.open-meteo.com/v1/forecast?latitude={latitude:F4}&longitude={longitude:F4}&current=temperature_2m,weather_code&daily=weather_code,temperature_2m_max,temperature_2m_min&temperature_unit=fahrenheit&timezone=auto&forecast_days=5");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("CarHud/1.2");

            using var response = await WeatherHttpClient.SendAsync(request);
            // A non-success status throws here, as does a missing "current" object below; both
            // reach the catch in RefreshWeatherAsync.
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync();
            using var json = await JsonDocument.ParseAsync(stream);
            JsonElement root = json.RootElement;
            JsonElement current = root.GetProperty("current");

            // F0 rounds to whole degrees, so 72.6 becomes "73"; a missing value shows as "--°F".
            string temp = current.TryGetProperty("temperature_2m", out JsonElement tempEl)
                ? tempEl.GetDouble().ToString("F0")
                : "--";

            // A missing code falls back to "0", which maps to "Clear sky" and the sun icon.
            string code = current.TryGetProperty("weather_code", out JsonElement codeEl)
                ? codeEl.GetInt32().ToString()
                : "0";

            string condition = GetWeatherConditionText(code);
            string icon = GetWeatherIconFromCode(code);
            List<ForecastDay> forecast = ExtractOpenMeteoForecast(root);

            // Condition reads "<condition> · <location>" when a city was found, and just the
            // condition otherwise.
            return new WeatherSnapshot
            {
                Temp = $"{temp}°F",
                Condition = string.IsNullOrWhiteSpace(locationName) ? condition : $"{condition} · {locationName}",
                Icon = icon,
                Forecast = forecast
            };
        }

        /// <summary>
        /// Builds up to five ForecastDay entries from the parallel daily arrays, matched by index.
        /// A day that cannot be read, for example because one array is shorter than time, is logged
        /// and skipped, so the list can hold fewer than five days. A missing daily object or
        /// missing daily array gives an empty list.
        /// </summary>
        private static List<ForecastDay> ExtractOpenMeteoForecast(JsonElement root)
        {
            List<ForecastDay> forecast = new();

            try
            {
                if (!root.TryGetProperty("daily", out JsonElement daily))
                {
                    AppLog.Warn("Weather forecast: 'daily' property not found in API response");
                    return forecast;
                }

                JsonElement times = daily.GetProperty("time");
                JsonElement maxTemps = daily.GetProperty("temperature_2m_max");
                JsonElement minTemps = daily.GetProperty("temperature_2m_min");
                JsonElement codes = daily.GetProperty("weather_code");

                int daysToShow = Math.Min(times.GetArrayLength(), 5);
                for (int i = 0; i < daysToShow; i++)
                {
                    try
                    {
                        string date = times[i].GetString() ?? "";
                        string maxTemp = maxTemps[i].GetDouble().ToString("F0");
                        string minTemp = minTemps[i].GetDouble().ToString("F0");
                        string code = codes[i].GetInt32().ToString();
                        string conditionText = GetWeatherConditionText(code);
                        string icon = GetWeatherIconFromCode(code);
                        forecast.Add(new ForecastDay
                        {
                            Date = FormatDate(date),
                            MaxTemp = maxTemp,
                            MinTemp = minTemp,
                            Condition = conditionText,
                            Icon = icon
                        });
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn($"Weather forecast: Error parsing day {i}: {ex.Message}");
                    }
                }

                AppLog.Info($"Weather forecast: Successfully extracted {forecast.Count} days");
            }
            catch (Exception ex)
            {
                AppLog.Warn($"Weather forecast: Error extracting forecast data: {ex.Message}");
            }

            return forecast;
        }

        /// <summary>
        /// Maps the numeric weather code from the forecast response to a short label. Codes arrive
        /// as strings, so a non-number or any unlisted code gives "Unknown".
        /// </summary>
        private static string GetWeatherConditionText(string code)
        {
            if (!int.TryParse(code, out int parsed))
            {
                return "Unknown";
            }

            return parsed switch
            {
                0 => "Clear sky",
                1 => "Mainly clear",
                2 => "Partly cloudy",
                3 => "Overcast",
                45 or 48 => "Foggy",
                51 or 53 or 55 => "Drizzle",
                56 or 57 => "Freezing drizzle",
                61 or 63 or 65 => "Rain",
                66 or 67 => "Freezing rain",
                71 or 73 or 75 => "Snow",
                77 => "Snow grains",
                80 or 81 or 82 => "Rain showers",
                85 or 86 => "Snow showers",
                95 => "Thunderstorm",
                96 or 99 => "Thunderstorm with hail",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Uses the same codes as GetWeatherConditionText but groups them more coarsely: drizzle
        /// and freezing drizzle share one icon, and rain, freezing rain and rain showers share
        /// another. Unlisted or non-numeric codes give the thermometer.
        /// </summary>
        private static string GetWeatherIconFromCode(string code)
        {
            if (!int.TryParse(code, out int parsed))
            {
                return "🌡";
            }

            return parsed switch
            {
                0 => "☀️",
                1 => "🌤️",
                2 => "⛅",
                3 => "☁️",
                45 or 48 => "🌫️",
                51 or 53 or 55 or 56 or 57 => "🌦️",
                61 or 63 or 65 => "🌧️",
                66 or 67 => "🌧️",
                71 or 73 or 75 or 77 => "❄️",
                80 or 81 or 82 => "🌧️",
                85 or 86 => "🌨️",
                95 or 96 or 99 => "⛈️",
                _ => "🌡"
            };
        }

        /// <summary>
        /// Turns an API date into a label relative to the local date: today gives "Today", the next
        /// day gives "Tomorrow", and any other date gives a short form such as "Fri, Mar 8". Past
        /// dates also take that short form, text that does not parse is returned unchanged, and
        /// blank input gives "Today".
        /// </summary>
        private static string FormatDate(string dateStr)
        {
            if (string.IsNullOrWhiteSpace(dateStr))
            {
                return "Today";
            }

            if (DateTime.TryParse(dateStr, out DateTime date))
            {
                int daysFromNow = (date.Date - DateTime.Today).Days;
                return daysFromNow switch
                {
                    0 => "Today",
                    1 => "Tomorrow",
                    _ => date.ToString("ddd, MMM d")
                };
            }

            return dateStr;
        }

        #endregion
    }
}
