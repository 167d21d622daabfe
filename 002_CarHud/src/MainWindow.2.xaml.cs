using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using WpfMessageBox = System.Windows.MessageBox;

namespace CarHud
{
    public partial class MainWindow : Window, IDisposable
    {
        private void RebuildVideoAppPanels()
        {
            // The grid is rebuilt from scratch, so calling this again after a settings change does
            // not duplicate tiles.
            VideoAppsGrid.Children.Clear();
            var appButtons = new List<Button>();

            // Tile order follows the order of these checks, and the grid fills row by row.
            if (_settings.PlexEnabled)
            {
                string? path = FindLogoPath("plex");
                appButtons.Add(CreateVideoAppButton("Plex", System.Windows.Media.Brushes.Black, System.Windows.Media.Brushes.White, PlexButton_Click, path));
            }

            // YouTube
            if (_settings.YouTubeEnabled)
            {
                string? path = FindLogoPath("youtube");
                appButtons.Add(CreateVideoAppButton("YouTube", System.Windows.Media.Brushes.Black, System.Windows.Media.Brushes.White, YouTubeButton_Click, path));
            }

            // Netflix
            if (_settings.NetflixEnabled)
            {
                string? path = FindLogoPath("netflix");
                appButtons.Add(CreateVideoAppButton("Netflix", new SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 9, 20)), System.Windows.Media.Brushes.White, NetflixButton_Click, path));
            }

            // Hulu
            if (_settings.HuluEnabled)
            {
                string? path = FindLogoPath("hulu");
                appButtons.Add(CreateVideoAppButton("Hulu", new SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 231, 131)), System.Windows.Media.Brushes.Black, HuluButton_Click, path));
            }

            // Prime Video
            if (_settings.PrimeVideoEnabled)
            {
                // Several keys are tried because logo file names vary. Matching is by substring,
                // so a short key such as "prime" or "max" can also match an unrelated file in
                // Assets.
                string? path = FindLogoPath("primevideo", "prime_video", "amazonprime", "prime");
                appButtons.Add(CreateVideoAppButton("Prime Video", new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 168, 225)), System.Windows.Media.Brushes.White, PrimeVideoButton_Click, path));
            }

            // Disney+
            if (_settings.DisneyPlusEnabled)
            {
                string? path = FindLogoPath("disneyplus", "disney+");
                appButtons.Add(CreateVideoAppButton("Disney+", new SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 60, 207)), System.Windows.Media.Brushes.White, DisneyPlusButton_Click, path));
            }

            // HBO Max
            if (_settings.HBOMaxEnabled)
            {
                // "max" is the loosest key here. Any Assets file whose name contains it, after
                // normalisation, can be picked before an HBO file.
                string? path = FindLogoPath("hbomax", "hbo_max", "max");
                appButtons.Add(CreateVideoAppButton("HBO Max", new SolidColorBrush(System.Windows.Media.Color.FromRgb(125, 56, 252)), System.Windows.Media.Brushes.White, HBOMaxButton_Click, path));
            }

            // Spotify
            if (_settings.SpotifyEnabled)
            {
                string? path = FindLogoPath("spotify");
                appButtons.Add(CreateVideoAppButton("Spotify", new SolidColorBrush(System.Windows.Media.Color.FromRgb(29, 185, 84)), System.Windows.Media.Brushes.White, SpotifyButton_Click, path));
            }

            // TIDAL
            if (_settings.TidalEnabled)
            {
                string? path = FindLogoPath("tidal");
                appButtons.Add(CreateVideoAppButton("TIDAL", new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 15, 15)), System.Windows.Media.Brushes.White, TidalButton_Click, path));
            }

            // Apple TV+
            if (_settings.AppleTvEnabled)
            {
                string? path = FindLogoPath("appletv", "appletv+", "appletvplus");
                appButtons.Add(CreateVideoAppButton("Apple TV+", new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 16, 16)), System.Windows.Media.Brushes.White, AppleTvButton_Click, path));
            }

            // Paramount+
            if (_settings.ParamountPlusEnabled)
            {
                string? path = FindLogoPath("paramount", "paramount+", "paramountplus", "paramout");
                appButtons.Add(CreateVideoAppButton("Paramount+", new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 82, 204)), System.Windows.Media.Brushes.White, ParamountPlusButton_Click, path));
            }

            // Twitch
            if (_settings.TwitchEnabled)
            {
                string? path = FindLogoPath("twitch", "twitchtv");
                appButtons.Add(CreateVideoAppButton("Twitch", new SolidColorBrush(System.Windows.Media.Color.FromRgb(145, 70, 255)), System.Windows.Media.Brushes.White, TwitchButton_Click, path));
            }

            // Show a message if all apps are disabled
            if (appButtons.Count == 0)
            {
                // These values are overwritten below. With the single placeholder tile the formula
                // also gives 1 column and 1 row.
                VideoAppsGrid.Rows = 1;
                VideoAppsGrid.Columns = 1;
                // The placeholder tile opens settings, so enabling an app is one tap away even
                // when the grid would otherwise be empty.
                appButtons.Add(CreateVideoAppButton("No apps enabled",
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 27, 38)),
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 177, 196)),
                    (s, _) => { SettingsMenuButton_Click(s, _); }));
            }

            // Column count grows with the tile count so tiles stay large. 1-2 tiles use 1 column,
            // 3-6 use 2, 7 or more use 3. Rows are rounded up, so 7 tiles give 3 columns by 3 rows
            // with two empty cells.
            int columns = appButtons.Count <= 2 ? 1 : (appButtons.Count <= 6 ? 2 : 3);
            int rows = (int)Math.Ceiling(appButtons.Count / (double)columns);

            VideoAppsGrid.Columns = columns;
            VideoAppsGrid.Rows = rows;

            foreach (var btn in appButtons)
                VideoAppsGrid.Children.Add(btn);
        }

        /// <summary>
        /// Shows the logo when one is given and loads; otherwise, or on any load failure, it falls
        /// back to the label text. Each tile is filled with its own background.
        /// </summary>
        private Button CreateVideoAppButton(string label, System.Windows.Media.Brush background, System.Windows.Media.Brush foreground, RoutedEventHandler clickHandler, string? imagePath = null)
        {
            Button btn = new Button
            {
                Margin = new Thickness(3),
                Background = background,
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 56, 72)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            btn.Click += clickHandler;

            if (!string.IsNullOrWhiteSpace(imagePath))
            {
                Image? logoImage = TryLoadLogoImage(imagePath);
                if (logoImage != null)
                {
                    // The logo sits in a Grid so it can stretch uniformly to the tile with a
                    // 10-pixel inset.
                    Grid grid = new Grid();
                    logoImage.Stretch = System.Windows.Media.Stretch.Uniform;
                    logoImage.Margin = new Thickness(10);
                    grid.Children.Add(logoImage);
                    btn.Content = grid;
                    return btn;
                }
            }

            btn.Content = new TextBlock
            {
                Text = label,
                Foreground = foreground,
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };

            return btn;
        }

        /// <summary>
        /// Returns null instead of throwing, so a bad logo file never blocks building the grid.
        /// </summary>
        private Image? TryLoadLogoImage(string imagePath)
        {
            try
            {
                // Relative paths are resolved against the app folder first. If no file exists
                // there, the same relative path is tried as a pack resource embedded in the
                // application.
                string fullPath = Path.IsPathRooted(imagePath)
                    ? imagePath
                    : Path.Combine(AppContext.BaseDirectory, imagePath);

                if (File.Exists(fullPath))
                {
                    // WPF cannot decode SVG, so SVG files go through a separate rasterising path.
                    if (string.Equals(Path.GetExtension(fullPath), ".svg", StringComparison.OrdinalIgnoreCase))
                        return TryLoadSvgLogoImage(fullPath);

                    return new Image
                    {
                        Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(fullPath))
                    };
                }

                Uri packUri = new Uri("pack://application:,,,/" + imagePath, UriKind.Absolute);
                return new Image { Source = new System.Windows.Media.Imaging.BitmapImage(packUri) };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Renders the SVG once to a PNG in memory at the picture's own bounds and wraps it in a
        /// frozen BitmapImage. Returns null on any failure or an empty parse.
        /// </summary>
        private Image? TryLoadSvgLogoImage(string fullPath)
        {
            try
            {
                using var svg = new Svg.Skia.SKSvg();
                var picture = svg.Load(fullPath);
                if (picture == null)
                    return null;

                var bounds = picture.CullRect;
                // Bounds are rounded up and clamped to at least 1 pixel, because a zero-size
                // bitmap cannot be created. A 120.3 by 0 picture becomes 121 by 1.
                int width = Math.Max(1, (int)Math.Ceiling(bounds.Width));
                int height = Math.Max(1, (int)Math.Ceiling(bounds.Height));
                using var bitmap = new SkiaSharp.SKBitmap(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
                using (var canvas = new SkiaSharp.SKCanvas(bitmap))
                {
                    // The canvas is cleared to transparent so areas the SVG leaves unpainted stay
                    // see-through over the tile background.
                    canvas.Clear(SkiaSharp.SKColors.Transparent);
                    canvas.DrawPicture(picture);
                    canvas.Flush();
                }

                using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
                using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                using var ms = new System.IO.MemoryStream(encoded.ToArray());

                var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so disposing the MemoryStream
                // when the method returns does not break the image.
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
                // Freezing makes the bitmap immutable and usable from any thread.
                bitmapImage.Freeze();

                return new Image { Source = bitmapImage };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first PNG or SVG in the Assets folder whose normalised name contains any
        /// normalised key. The outer loop is over files, so file enumeration order decides ties,
        /// not key order. Returns null on no match, a missing folder or any IO error.
        /// </summary>
        private string? FindLogoPath(params string[] keys)
        {
            try
            {
                string assetsFolder = Path.Combine(AppContext.BaseDirectory, "Assets");
                if (!Directory.Exists(assetsFolder))
                    return null;

                // Only the top level of Assets is searched, and only .png and .svg count; other
                // image types are ignored.
                var files = Directory.GetFiles(assetsFolder, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(path => path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase));

                foreach (string filePath in files)
                {
                    string basename = NormalizeLogoKey(Path.GetFileNameWithoutExtension(filePath));
                    foreach (string key in keys)
                    {
                        string normalized = NormalizeLogoKey(key);
                        if (basename.Contains(normalized, StringComparison.OrdinalIgnoreCase))
                            return filePath;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Lower case, letters and digits only, so "disney+" and "prime_video" meet file names such
        /// as DisneyPlus.png and PrimeVideo.svg.
        /// </summary>
        private static string NormalizeLogoKey(string key)
        {
            return new string(key.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Tries the app's protocol first. If that fails, it opens a Microsoft Store search for the
        /// app. Each outcome is logged or toasted, so the user always sees feedback.
        /// </summary>
        private void TryLaunchAppOrStore(string appProtocolTarget, string storeSearchTerm, string appDisplayName)
        {
            try
            {
                StartDetachedProcess(new ProcessStartInfo(appProtocolTarget) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Warn($"Failed to launch app protocol '{appProtocolTarget}': {ex.Message}");
                try
                {
                    // The search term is URI-escaped, so names with spaces or '+' survive in the
                    // query string.
                    StartDetachedProcess(new ProcessStartInfo($"ms-windows-store://search/?query={Uri.EscapeDataString(storeSearchTerm)}")
                    {
                        UseShellExecute = true
                    });
                    ShowToast($"Opening Microsoft Store for {appDisplayName}");
                }
                catch (Exception ex2)
                {
                    AppLog.Warn($"Failed to open Store search for '{storeSearchTerm}': {ex2.Message}");
                    ShowToast($"{appDisplayName} app not available");
                }
            }
        }

        /// <summary>
        /// Starts a new instance before shutting this one down. If the start throws, the current
        /// instance keeps running.
        /// </summary>
        private void RestartInNormalMode()
        {
            try
            {
                string? exePath = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(exePath))
                {
                    ShowToast("Could not restart app");
                    return;
                }

                Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Failed to restart in normal mode: " + ex.Message);
                ShowToast("Could not restart app");
            }
        }

        // ----------------------------------------------------------
        //  MEDIA / SYSTEM BUTTONS
        // ----------------------------------------------------------

        void SoundButton_Click(object sender, RoutedEventArgs e) =>
            TryLaunchShellTarget("ms-settings:sound", "Could not open Sound settings");

        void BluetoothButton_Click(object sender, RoutedEventArgs e) =>
            TryLaunchShellTarget("ms-settings:bluetooth", "Could not open Bluetooth settings");

        void NetworkButton_Click(object sender, RoutedEventArgs e) =>
            TryLaunchShellTarget("ms-settings:network", "Could not open Network settings");

        /// <summary>
        /// Shows a modal black overlay at 85% opacity as a software dimmer. Any mouse press closes
        /// it, and it blocks input to the main window until then.
        /// </summary>
        void DimButton_Click(object sender, RoutedEventArgs e)
        {
            Window dim = new Window
            {
                WindowStyle = WindowStyle.None,
                WindowState = WindowState.Maximized,
                Background = Brushes.Black,
                Opacity = 0.85,
                Topmost = true,
            };
            dim.MouseDown += (_, __) => dim.Close();
            dim.ShowDialog();
        }

        void BrowserFullButton_Click(object sender, RoutedEventArgs e)
        {
            // Full mode is only allowed while a web app is shown and WebView2 has initialised;
            // otherwise there is nothing to enlarge.
            if (!_youtubeMode || BrowserPane.Visibility != Visibility.Visible || Browser.CoreWebView2 is null)
            {
                ShowToast("No web app is open");
                return;
            }
            SetBrowserFull(!_browserFull);
            ShowToast(_browserFull
                ? "Browser full mode on (tap top edge or press ESC to exit)"
                : "Browser full mode off");
        }

        void VolDownButton_Click(object sender, RoutedEventArgs e)
        {
            var now = DateTime.UtcNow;
            // Presses less than 200 ms after the last one are dropped, so a bouncy touch does not
            // send several steps. All three volume buttons share one timestamp, so the limit
            // applies across them.
            if ((now - _lastVolumeButtonPress).TotalMilliseconds < 200) return;
            _lastVolumeButtonPress = now;

            // The media key codes are sent as simulated keystrokes, so the change goes through
            // Windows rather than any one app.
            SendVolumeKey(0xAE);
            ShowVolumeOSD("🔉", "Volume Down");
            ShowToast("System volume down");
        }

        void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastVolumeButtonPress).TotalMilliseconds < 200) return;
            _lastVolumeButtonPress = now;

            SendVolumeKey(0xAD);
            ShowVolumeOSD("🔇", "Mute Toggled");
            ShowToast("System mute toggled");
        }

        void VolUpButton_Click(object sender, RoutedEventArgs e)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastVolumeButtonPress).TotalMilliseconds < 200) return;
            _lastVolumeButtonPress = now;

            SendVolumeKey(0xAF);
            ShowVolumeOSD("🔊", "Volume Up");
            ShowToast("System volume up");
        }

        void PowerButton_Click(object sender, RoutedEventArgs e)
        {
            PowerAction action = ShowPowerDialog();

            if (action == PowerAction.Shutdown)
            {
                // Shutdown asks a second time and defaults to No, because "/s /t 0" powers off at
                // once with no delay.
                MessageBoxResult r = WpfMessageBox.Show(
                    "Are you sure you want to shut down the computer?\n\nThis will power off the entire system.",
                    "Confirm Shutdown",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);

                if (r == MessageBoxResult.Yes)
                {
                    StartDetachedProcess(new ProcessStartInfo("shutdown", "/s /t 0")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                else ShowToast("Shutdown cancelled");
            }
            else if (action == PowerAction.Exit)
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Returns Cancel if the dialog is closed any way other than one of its buttons, because
        /// action starts as Cancel and only the buttons change it.
        /// </summary>
        PowerAction ShowPowerDialog()
        {
            PowerAction action = PowerAction.Cancel;
            Window dialog = new Window
            {
                Owner = this,
                Title = "Power",
                Width = 560,
                Height = 220,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.ToolWindow,
                Background = Brushes.Black,
                Topmost = true,
                ShowInTaskbar = false
            };

            Grid layout = new Grid { Margin = new Thickness(18) };
            TextBlock.SetTextAlignment(layout, TextAlignment.Center);
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            TextBlock title = new TextBlock
            {
                Text = "Choose power action",
                Foreground = Brushes.White,
                FontSize = 24,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 14),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            Grid.SetRow(title, 0);
            layout.Children.Add(title);

            UniformGrid buttonGrid = new UniformGrid { Rows = 1, Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
            buttonGrid.Children.Add(CreateButton("Shutdown", (Brush)new BrushConverter().ConvertFrom("#a33a12")!, () => { action = PowerAction.Shutdown; dialog.Close(); }));
            buttonGrid.Children.Add(CreateButton("Exit", (Brush)new BrushConverter().ConvertFrom("#202a35")!, () => { action = PowerAction.Exit; dialog.Close(); }));
            buttonGrid.Children.Add(CreateButton("Cancel", (Brush)new BrushConverter().ConvertFrom("#1b2530")!, () => { action = PowerAction.Cancel; dialog.Close(); }));
            Grid.SetRow(buttonGrid, 1);
            layout.Children.Add(buttonGrid);

            dialog.Content = layout;
            dialog.ShowDialog();
            return action;

            Button CreateButton(string label, Brush background, Action onClick)
            {
                Button button = new Button
                {
                    Content = label,
                    Margin = new Thickness(6),
                    Padding = new Thickness(18, 14, 18, 14),
                    Background = background,
                    Foreground = Brushes.White,
                    FontSize = 20,
                    FontWeight = FontWeights.SemiBold,
                    BorderThickness = new Thickness(0),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center
                };
                button.Click += (_, __) => onClick();
                return button;
            }
        }

        void NetflixButton_Click(object sender, RoutedEventArgs e) =>
            OpenWebAppAsync("Netflix", "https://www.netflix.com/");

        void HuluButton_Click(object sender, RoutedEventArgs e) =>
            OpenWebAppAsync("Hulu", "https://www.hulu.com/");

        void PrimeVideoButton_Click(object sender, RoutedEventArgs e) =>
            OpenWebAppAsync("Prime Video", "https://www.primevideo.com/");

        void DisneyPlusButton_Click(object sender, RoutedEventArgs e) =>
            OpenWebAppAsync("Disney+", "https://www.disneyplus.com/");

        void HBOMaxButton_Click(object sender, RoutedEventArgs e) =>
            OpenWebAppAsync("HBO Max", "https://www.max.com/");

        void SpotifyButton_Click(object sender, RoutedEventArgs e) =>
            OpenWebAppAsync("Spotify", "https://open.spotify.com/");

        void TidalButton_Click(object sender, RoutedEventArgs e) =>
            OpenWebAppAsync("TIDAL", "https://listen.tidal.com/");

        void AppleTvButton_Click(object sender, RoutedEventArgs e) =>
            OpenWebAppAsync("Apple TV+", "https://tv.apple.com/");

        void ParamountPlusButton_Click(object sender, RoutedEventArgs e) =>
            OpenWebAppAsync("Paramount+", "https://www.paramountplus.com/");

        void TwitchButton_Click(object sender, RoutedEventArgs e) =>
            OpenWebAppAsync("Twitch", "https://www.twitch.tv/");

        void AdminButton_Click(object sender, RoutedEventArgs e)
        {
            AdminAction action = ShowAdminDialog();

            if (action == AdminAction.RestartExplorer)
                RestartExplorer();
            else if (action == AdminAction.CheckUsbUpdate)
                CheckUsbUpdatePackage();
            else if (action == AdminAction.CheckOnlineUpdate)
                CheckOnlineUpdateAsync(false);
            else if (action == AdminAction.Diagnostics)
                ShowDiagnostics();
            else if (action == AdminAction.ClearCache)
                ClearBrowserCache();
            else if (action == AdminAction.ImportChromeData)
                ImportChromeProfileData();
            else if (action == AdminAction.ExportLogs)
                ExportLogsToUsb();
            else if (action == AdminAction.Brightness)
                ShowBrightnessControl();
            else if (action == AdminAction.Bookmarks)
                ShowYouTubeBookmarksDialog();
            else if (action == AdminAction.InstallCertificate)
                InstallPublisherCertificateFromInstallFolder();
            else if (action == AdminAction.AdvancedControls)
                ShowAdvancedAdminControlsDialog();
        }

        /// <summary>
        /// async void is needed to await inside a WPF event handler. An exception after the await
        /// would not reach the caller.
        /// </summary>
        async void TopHotspot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            RegisterUserActivity();
            await ExitBrowserFullscreenAsync();
        }

        async void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            RegisterUserActivity();
            // Escape is only handled in full mode, so in other states it still reaches focused
            // controls.
            if (e.Key == Key.Escape && _browserFull)
            {
                await ExitBrowserFullscreenAsync();
                e.Handled = true;
            }
        }

        async void TopHotspot_TouchDown(object sender, TouchEventArgs e)
        {
            RegisterUserActivity();
            await ExitBrowserFullscreenAsync();
            e.Handled = true;
        }

        /// <summary>
        /// Asks the page to leave HTML fullscreen first, then leaves the app's own full mode. The
        /// script result is not checked, and a script error is only logged, so the app state is
        /// always reset while full mode is on.
        /// </summary>
        async Task ExitBrowserFullscreenAsync()
        {
            if (_browserFull && Browser.CoreWebView2 is not null)
            {
                try
                {
                    // The standard and webkit-prefixed APIs are both tried because video players
                    // may have entered fullscreen through either.
                    await Browser.CoreWebView2.ExecuteScriptAsync(@"
                    (function() {
                        try {
                            if (document.fullscreenElement && document.exitFullscreen) {
                                document.exitFullscreen();
                                return true;
                            }

                            if (document.webkitFullscreenElement && document.webkitExitFullscreen) {
                                document.webkitExitFullscreen();
                                return true;
                            }

                            const active = document.activeElement;
                            if (active && active.webkitRequestFullscreen && document.webkitExitFullscreen) {
                                document.webkitExitFullscreen();
                                return true;
                            }
                        } catch (_) {}
                        return false;
                    })();");
                }
                catch (Exception ex)
                {
                    AppLog.Warn("WebView2 fullscreen-exit script failed: " + ex.Message);
                }
            }

            // This is checked again after the await because the flag may have changed while the
            // script ran.
            if (_browserFull)
            {
                SetBrowserFull(false);
                ShowToast("Exited browser full mode");
            }
        }

        /// <summary>
        /// Any tap on the screensaver counts as activity and is marked handled, so it does not also
        /// press whatever lies beneath.
        /// </summary>
        void ScreenSaverOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            RegisterUserActivity();
            e.Handled = true;
        }
    }
}
