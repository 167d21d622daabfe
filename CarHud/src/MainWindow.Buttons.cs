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
using System.Security.Cryptography.X509Certificates;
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
using CarHud.Signing;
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
                    SettingsMenuButton_Click));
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
                // Without it WPF draws the window opaque and the Opacity below is ignored.
                AllowsTransparency = true,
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
            if (!_webAppMode || BrowserPane.Visibility != Visibility.Visible || Browser.CoreWebView2 is null)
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
            Window dialog = CreateDialogWindow("Power", 560, 220);

            UniformGrid buttonGrid = new UniformGrid { Rows = 1, Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
            buttonGrid.Children.Add(CreateDialogButton("Shutdown", (Brush)new BrushConverter().ConvertFrom("#a33a12")!, () => { action = PowerAction.Shutdown; dialog.Close(); }));
            buttonGrid.Children.Add(CreateDialogButton("Exit", (Brush)new BrushConverter().ConvertFrom("#202a35")!, () => { action = PowerAction.Exit; dialog.Close(); }));
            buttonGrid.Children.Add(CreateDialogButton("Cancel", (Brush)new BrushConverter().ConvertFrom("#1b2530")!, () => { action = PowerAction.Cancel; dialog.Close(); }));

            dialog.Content = CreateDialogLayout("Choose power action", buttonGrid);
            dialog.ShowDialog();
            return action;
        }

        /// <summary>
        /// The modal tool window that every dialog of the app is built in.
        /// </summary>
        Window CreateDialogWindow(string title, double width, double height)
        {
            return new Window
            {
                Owner = this,
                Title = title,
                Width = width,
                Height = height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.ToolWindow,
                Background = Brushes.Black,
                Topmost = true,
                ShowInTaskbar = false
            };
        }

        /// <summary>
        /// A centred heading over the dialog's body, which takes the remaining height.
        /// </summary>
        static Grid CreateDialogLayout(string heading, UIElement body)
        {
            Grid layout = new Grid { Margin = new Thickness(18) };
            TextBlock.SetTextAlignment(layout, TextAlignment.Center);
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            TextBlock title = new TextBlock
            {
                Text = heading,
                Foreground = Brushes.White,
                FontSize = 24,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 14),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            Grid.SetRow(title, 0);
            layout.Children.Add(title);
            Grid.SetRow(body, 1);
            layout.Children.Add(body);
            return layout;
        }

        static Button CreateDialogButton(string label, Brush background, Action onClick)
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

        async void NetflixButton_Click(object sender, RoutedEventArgs e) =>
            await OpenWebAppAsync("Netflix", "https://www.netflix.com/");

        async void HuluButton_Click(object sender, RoutedEventArgs e) =>
            await OpenWebAppAsync("Hulu", "https://www.hulu.com/");

        async void PrimeVideoButton_Click(object sender, RoutedEventArgs e) =>
            await OpenWebAppAsync("Prime Video", "https://www.primevideo.com/");

        async void DisneyPlusButton_Click(object sender, RoutedEventArgs e) =>
            await OpenWebAppAsync("Disney+", "https://www.disneyplus.com/");

        async void HBOMaxButton_Click(object sender, RoutedEventArgs e) =>
            await OpenWebAppAsync("HBO Max", "https://www.max.com/");

        async void SpotifyButton_Click(object sender, RoutedEventArgs e) =>
            await OpenWebAppAsync("Spotify", "https://open.spotify.com/");

        async void TidalButton_Click(object sender, RoutedEventArgs e) =>
            await OpenWebAppAsync("TIDAL", "https://listen.tidal.com/");

        async void AppleTvButton_Click(object sender, RoutedEventArgs e) =>
            await OpenWebAppAsync("Apple TV+", "https://tv.apple.com/");

        async void ParamountPlusButton_Click(object sender, RoutedEventArgs e) =>
            await OpenWebAppAsync("Paramount+", "https://www.paramountplus.com/");

        async void TwitchButton_Click(object sender, RoutedEventArgs e) =>
            await OpenWebAppAsync("Twitch", "https://www.twitch.tv/");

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
        /// As ShowPowerDialog: Cancel unless one of the action buttons closed it.
        /// </summary>
        AdminAction ShowAdminDialog()
        {
            AdminAction action = AdminAction.Cancel;
            Window dialog = CreateDialogWindow("Admin", 760, 520);
            (string Label, AdminAction Action)[] choices =
            {
                ("Restart Explorer", AdminAction.RestartExplorer),
                ("USB Update", AdminAction.CheckUsbUpdate),
                ("Online Update", AdminAction.CheckOnlineUpdate),
                ("Diagnostics", AdminAction.Diagnostics),
                ("Clear Cache", AdminAction.ClearCache),
                ("Import Chrome", AdminAction.ImportChromeData),
                ("Export Logs", AdminAction.ExportLogs),
                ("Brightness", AdminAction.Brightness),
                ("Bookmarks", AdminAction.Bookmarks),
                ("Install Certificate", AdminAction.InstallCertificate),
                ("Advanced", AdminAction.AdvancedControls),
                ("Cancel", AdminAction.Cancel)
            };

            UniformGrid buttonGrid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
            foreach (var choice in choices)
            {
                string color = choice.Action == AdminAction.Cancel ? "#1b2530" : "#202a35";
                buttonGrid.Children.Add(CreateDialogButton(choice.Label, (Brush)new BrushConverter().ConvertFrom(color)!, () => { action = choice.Action; dialog.Close(); }));
            }

            dialog.Content = CreateDialogLayout("Choose admin action", buttonGrid);
            dialog.ShowDialog();
            return action;
        }

        /// <summary>
        /// The one question before an action that changes the machine or the browser's data; with
        /// RequireAdminConfirmations off it always goes ahead.
        /// </summary>
        bool ConfirmAdminAction(string question)
        {
            return !_settings.RequireAdminConfirmations
                || WpfMessageBox.Show(question, "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        void RestartExplorer()
        {
            if (!ConfirmAdminAction("Restart Windows Explorer?\n\nThe taskbar and desktop disappear for a moment."))
                return;

            try
            {
                foreach (Process explorer in Process.GetProcessesByName("explorer"))
                {
                    using (explorer)
                    {
                        explorer.Kill();
                        explorer.WaitForExit(5000);
                    }
                }
                StartDetachedProcess(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
                ShowToast("Explorer restarted");
            }
            catch (Exception ex)
            {
                AppLog.Error("Explorer restart failed.", ex);
                ShowToast("Could not restart Explorer");
            }
        }

        static IEnumerable<DriveInfo> ReadyRemovableDrives() =>
            DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Removable && drive.IsReady);

        async void CheckUsbUpdatePackage()
        {
            try
            {
                foreach (DriveInfo drive in ReadyRemovableDrives())
                {
                    string? installer = Directory.GetFiles(drive.RootDirectory.FullName, "CarHudSetup*.exe").FirstOrDefault();
                    if (installer == null)
                        continue;

                    LatestReleaseInfo release = new LatestReleaseInfo
                    {
                        Version = FileVersionInfo.GetVersionInfo(installer).ProductVersion ?? "",
                        Source = drive.Name
                    };
                    await InstallVerifiedUpdateAsync(installer, release);
                    return;
                }
                ShowToast("No update package found on USB");
            }
            catch (Exception ex)
            {
                AppLog.Error("USB update check failed.", ex);
                ShowToast("Could not read the USB drive");
            }
        }

        /// <summary>
        /// Versions are compared on all four parts, so "1.3" and "1.3.0.0" are the same release.
        /// Throws when the text is not a version.
        /// </summary>
        static Version ParseReleaseVersion(string text)
        {
            Version version = Version.Parse(text.Trim());
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        static Version RunningVersion => ParseReleaseVersion(typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "0.0");

        /// <summary>
        /// The feed at updateFeedUrl holds {UpdateChannel}.json, such as {"version": "1.3.0"}, and
        /// CarHudSetup-{version}.exe. A pinned version is installed whenever it is not the running
        /// one, even when it is older.
        /// </summary>
        async Task CheckOnlineUpdateAsync(bool silent)
        {
            string feedUrl = _settings.UpdateFeedUrl.Trim().TrimEnd('/');
            if (feedUrl.Length == 0)
            {
                if (!silent) ShowToast("Online updates are not configured");
                return;
            }

            try
            {
                LatestReleaseInfo release;
                bool upToDate;
                if (!string.IsNullOrWhiteSpace(_settings.PinnedUpdateVersion))
                {
                    release = new LatestReleaseInfo { Version = _settings.PinnedUpdateVersion.Trim(), Source = "pinned" };
                    upToDate = ParseReleaseVersion(release.Version) == RunningVersion;
                }
                else
                {
                    string channelUrl = $"{feedUrl}/{_settings.UpdateChannel}.json";
                    using JsonDocument feed = JsonDocument.Parse(await UpdateHttpClient.GetStringAsync(channelUrl));
                    release = new LatestReleaseInfo { Version = feed.RootElement.GetProperty("version").GetString() ?? "", Source = channelUrl };
                    upToDate = ParseReleaseVersion(release.Version) <= RunningVersion;
                }

                if (upToDate)
                {
                    if (!silent) ShowToast($"CarHUD {RunningVersion} is up to date");
                    return;
                }

                string installerPath = Path.Combine(Path.GetTempPath(), $"CarHudSetup-{release.Version}.exe");
                using (HttpResponseMessage response = await UpdateHttpClient.GetAsync($"{feedUrl}/CarHudSetup-{release.Version}.exe", HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    await using FileStream file = File.Create(installerPath);
                    await response.Content.CopyToAsync(file);
                }
                await InstallVerifiedUpdateAsync(installerPath, release);
            }
            catch (Exception ex)
            {
                AppLog.Error("Online update check failed.", ex);
                if (!silent) ShowToast("Update check failed");
            }
        }

        /// <summary>
        /// An installer runs only with a trusted publisher signature, and only after the user agrees.
        /// </summary>
        async Task InstallVerifiedUpdateAsync(string installerPath, LatestReleaseInfo release)
        {
            if (!PublisherSignature.IsTrusted(installerPath, out string detail))
            {
                AppLog.Warn($"Update refused, installer not trusted: {installerPath}: {detail}");
                WpfMessageBox.Show($"The update package is not trusted and was not run.\n\n{detail}", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (WpfMessageBox.Show($"Install CarHUD {release.Version} from {release.Source}?", "Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                AppLog.Info($"Running installer {installerPath} ({release.Version} from {release.Source})");
                int exitCode = await Task.Run(() =>
                {
                    using Process installer = Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true })
                        ?? throw new InvalidOperationException("The installer did not start.");
                    installer.WaitForExit();
                    return installer.ExitCode;
                });

                if (exitCode != 0)
                {
                    AppLog.Warn($"Installer exited with code {exitCode}");
                    ShowToast($"Update failed (exit code {exitCode})");
                }
                else if (string.Equals(_settings.PostUpdateBehavior, "relaunch", StringComparison.OrdinalIgnoreCase))
                {
                    StartDetachedProcess(new ProcessStartInfo(AppPaths.InstalledExePath) { UseShellExecute = true });
                    Application.Current.Shutdown();
                }
                else
                {
                    ShowToast($"CarHUD {release.Version} installed");
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Update install failed.", ex);
                ShowToast("Could not run the installer");
            }
        }

        void ShowDiagnostics()
        {
            string webViewVersion;
            try
            {
                webViewVersion = CoreWebView2Environment.GetAvailableBrowserVersionString() ?? "unavailable";
            }
            catch
            {
                webViewVersion = "unavailable";
            }

            string lastNetworkCheck = _lastNetworkCheckUtc == DateTime.MinValue ? "not run yet"
                : (_lastNetworkCheckResult ? "online" : "offline") + $" at {_lastNetworkCheckUtc.ToLocalTime():HH:mm:ss}";
            string[] lines =
            {
                $"CarHUD {RunningVersion}",
                $"OS: {RuntimeInformation.OSDescription}",
                $".NET: {RuntimeInformation.FrameworkDescription}",
                $"Installed: {(AppPaths.IsInstalled ? "yes" : "no")} ({AppPaths.InstallDirectory})",
                $"Settings: {AppSettings.ActiveSettingsPath}",
                $"Logs: {AppLog.ActiveLogDirectory}",
                $"Safe mode: {(_safeMode ? "on" : "off")}",
                $"WebView2 runtime: {webViewVersion}",
                $"Integrated-only graphics: {(_integratedOnlyGraphicsSystem ? "yes" : "no")}",
                $"Browser watchdog failures: {_watchdogFailureCount}",
                $"Main thread watchdog failures: {_mainThreadWatchdogFailures}",
                $"Last UI heartbeat: {(DateTime.UtcNow - _lastUiHeartbeatUtc).TotalSeconds:F0}s ago",
                $"Last network check: {lastNetworkCheck}"
            };
            WpfMessageBox.Show(string.Join("\n", lines), "Diagnostics", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        async void ClearBrowserCache()
        {
            if (Browser.CoreWebView2 == null)
            {
                ShowToast("Browser not ready");
                return;
            }
            if (!ConfirmAdminAction("Clear the browser cache?\n\nCookies and saved logins stay."))
                return;

            try
            {
                await Browser.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage);
                ShowToast("Browser cache cleared");
            }
            catch (Exception ex)
            {
                AppLog.Error("Browser cache clear failed.", ex);
                ShowToast("Could not clear browser cache");
            }
        }

        /// <summary>
        /// Chrome's files are copied aside first, so a file that Chrome holds open stops the import
        /// before the browser is closed. The app restarts to open the imported profile.
        /// </summary>
        async void ImportChromeProfileData()
        {
            string chromeUserData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
            if (!Directory.Exists(Path.Combine(chromeUserData, "Default")))
            {
                ShowToast("Chrome profile not found");
                return;
            }
            if (!ConfirmAdminAction("Import Chrome's bookmarks, cookies and saved logins?\n\nCarHUD restarts afterwards."))
                return;

            string[] files = { "Local State", @"Default\Bookmarks", @"Default\Network\Cookies", @"Default\Login Data", @"Default\Web Data" };
            string staging = Path.Combine(Path.GetTempPath(), "CarHud-ChromeImport");
            try
            {
                if (Directory.Exists(staging))
                    Directory.Delete(staging, recursive: true);
                foreach (string file in files.Where(file => File.Exists(Path.Combine(chromeUserData, file))))
                {
                    string staged = Path.Combine(staging, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                    File.Copy(Path.Combine(chromeUserData, file), staged);
                }
            }
            catch (IOException ex)
            {
                AppLog.Error("Chrome import failed: a Chrome file is in use.", ex);
                WpfMessageBox.Show("Chrome is still using its files. Close Chrome and try again.\n\n" + ex.Message, "Import Chrome Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The browser's processes hold its profile open until they have exited.
                CoreWebView2Environment? environment = Browser.CoreWebView2?.Environment;
                TaskCompletionSource browserExited = new TaskCompletionSource();
                if (environment != null)
                    environment.BrowserProcessExited += (_, __) => browserExited.TrySetResult();
                else
                    browserExited.TrySetResult();
                Browser.Dispose();
                await Task.WhenAny(browserExited.Task, Task.Delay(5000));

                string profile = Path.Combine(BrowserUserDataFolder, "EBWebView");
                foreach (string staged in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(profile, Path.GetRelativePath(staging, staged));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(staged, target, overwrite: true);
                }
                AppLog.Info("Chrome profile data imported.");
            }
            catch (Exception ex)
            {
                AppLog.Error("Chrome import failed.", ex);
                WpfMessageBox.Show("Chrome data could not be imported.\n\n" + ex.Message, "Import Chrome Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // The browser is closed either way, so the restart brings it back.
            RestartInNormalMode();
        }

        void ExportLogsToUsb()
        {
            DriveInfo? drive = ReadyRemovableDrives().FirstOrDefault();
            if (drive == null)
            {
                ShowToast("No USB drive found");
                return;
            }

            try
            {
                string target = Path.Combine(drive.RootDirectory.FullName, $"CarHUD-Logs-{DateTime.Now:yyyyMMdd-HHmmss}");
                Directory.CreateDirectory(target);
                foreach (string log in Directory.GetFiles(AppLog.ActiveLogDirectory, "*.log"))
                    File.Copy(log, Path.Combine(target, Path.GetFileName(log)));
                ShowToast($"Logs exported to {target}");
            }
            catch (Exception ex)
            {
                AppLog.Error("Log export failed.", ex);
                ShowToast("Could not export logs");
            }
        }

        void ShowBrightnessControl()
        {
            int current;
            try
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentBrightness FROM WmiMonitorBrightness");
                ManagementBaseObject? monitor = searcher.Get().Cast<ManagementBaseObject>().FirstOrDefault();
                if (monitor == null)
                {
                    ShowToast("Brightness control is not supported on this display");
                    return;
                }
                current = Convert.ToInt32(monitor["CurrentBrightness"]);
            }
            catch (Exception ex)
            {
                // External monitors have no WMI brightness class, so the query itself fails.
                AppLog.Warn("Brightness query failed: " + ex.Message);
                ShowToast("Brightness control is not supported on this display");
                return;
            }

            Window dialog = CreateDialogWindow("Brightness", 560, 240);
            TextBlock valueText = new TextBlock { Text = $"{current}%", Foreground = Brushes.White, FontSize = 20, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            Slider slider = new Slider { Minimum = 0, Maximum = 100, Value = current, TickFrequency = 1, IsSnapToTickEnabled = true, Margin = new Thickness(0, 10, 0, 0) };
            slider.ValueChanged += (_, args) =>
            {
                int brightness = (int)args.NewValue;
                valueText.Text = $"{brightness}%";
                SetBrightness(brightness);
            };

            StackPanel body = new StackPanel();
            body.Children.Add(valueText);
            body.Children.Add(slider);
            dialog.Content = CreateDialogLayout("Screen brightness", body);
            dialog.ShowDialog();
        }

        static void SetBrightness(int brightness)
        {
            try
            {
                using ManagementClass methods = new ManagementClass(@"root\WMI", "WmiMonitorBrightnessMethods", null);
                foreach (ManagementObject monitor in methods.GetInstances())
                {
                    using (monitor)
                    {
                        // Arguments: timeout in seconds, then the brightness in percent.
                        monitor.InvokeMethod("WmiSetBrightness", new object[] { (uint)1, (byte)brightness });
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("Brightness change failed: " + ex.Message);
            }
        }

        void ShowYouTubeBookmarksDialog()
        {
            Window dialog = CreateDialogWindow("YouTube Bookmarks", 760, 520);
            ListBox list = new ListBox
            {
                ItemsSource = _settings.YouTubeBookmarks,
                Background = (Brush)new BrushConverter().ConvertFrom("#121b26")!,
                Foreground = Brushes.White,
                FontSize = 18,
                Margin = new Thickness(6)
            };

            UniformGrid buttonGrid = new UniformGrid { Rows = 1, Columns = 4 };
            Brush buttonBrush = (Brush)new BrushConverter().ConvertFrom("#202a35")!;
            buttonGrid.Children.Add(CreateDialogButton("Open", buttonBrush, async () =>
            {
                if (list.SelectedItem is not string url)
                    return;
                dialog.Close();
                await OpenWebAppAsync("YouTube", url);
            }));
            buttonGrid.Children.Add(CreateDialogButton("Add Current", buttonBrush, () =>
            {
                if (!_webAppMode || Browser.CoreWebView2 == null)
                {
                    ShowToast("Open an app first");
                    return;
                }
                _settings.YouTubeBookmarks.Add(Browser.CoreWebView2.Source);
                _settings.Save();
                list.Items.Refresh();
            }));
            buttonGrid.Children.Add(CreateDialogButton("Remove", buttonBrush, () =>
            {
                if (list.SelectedItem is not string url)
                    return;
                _settings.YouTubeBookmarks.Remove(url);
                _settings.Save();
                list.Items.Refresh();
            }));
            buttonGrid.Children.Add(CreateDialogButton("Close", (Brush)new BrushConverter().ConvertFrom("#1b2530")!, dialog.Close));

            DockPanel body = new DockPanel();
            DockPanel.SetDock(buttonGrid, Dock.Bottom);
            body.Children.Add(buttonGrid);
            body.Children.Add(list);
            dialog.Content = CreateDialogLayout("YouTube bookmarks", body);
            dialog.ShowDialog();
        }

        void InstallPublisherCertificateFromInstallFolder()
        {
            string? certificatePath = Directory.Exists(AppPaths.InstallDirectory)
                ? Directory.GetFiles(AppPaths.InstallDirectory, "*.cer").FirstOrDefault()
                : null;
            if (certificatePath == null)
            {
                ShowToast("No certificate found in the install folder");
                return;
            }

            try
            {
                using X509Certificate2 certificate = new X509Certificate2(certificatePath);
                // Only the publisher's own certificate is trusted, matched as a whole component.
                if (!PublisherSignature.HasExactComponent(certificate.Subject, PublisherSignature.TrustedOrganization))
                {
                    AppLog.Warn($"Certificate refused, unexpected subject: {certificate.Subject}");
                    ShowToast("Certificate is not from the trusted publisher");
                    return;
                }
                if (!ConfirmAdminAction($"Add {Path.GetFileName(certificatePath)} to this PC's trusted publishers?\n\n{certificate.Subject}"))
                    return;

                using X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                AppLog.Info($"Publisher certificate installed: {certificate.Subject}");
                ShowToast("Publisher certificate installed");
            }
            catch (Exception ex)
            {
                AppLog.Error("Certificate install failed.", ex);
                ShowToast("Could not install certificate");
            }
        }

        /// <summary>
        /// Edits the settings that ParseAndApplySettings knows as Key=value lines. Valid lines stay
        /// applied when others fail, so the settings are saved and applied either way.
        /// </summary>
        void ShowAdvancedAdminControlsDialog()
        {
            Window dialog = CreateDialogWindow("Advanced Settings", 640, 640);
            string[] lines =
            {
                $"StartupDelaySeconds={_settings.StartupDelaySeconds}",
                $"WatchdogIntervalSeconds={_settings.WatchdogIntervalSeconds}",
                $"WatchdogMaxFailures={_settings.WatchdogMaxFailures}",
                $"NetworkRetryMinSeconds={_settings.NetworkRetryMinSeconds}",
                $"ToastDurationMs={_settings.ToastDurationMs}",
                $"StatusRefreshSeconds={_settings.StatusRefreshSeconds}",
                $"NightModeEnabled={(_settings.NightModeEnabled ? 1 : 0)}",
                $"NightModeStartHour={_settings.NightModeStartHour}",
                $"NightModeEndHour={_settings.NightModeEndHour}",
                $"NightModeBrightness={_settings.NightModeBrightness}",
                $"ScreenSaverMinutes={_settings.ScreenSaverMinutes}",
                $"WeatherEnabled={(_settings.WeatherEnabled ? 1 : 0)}",
                $"WeatherRefreshSeconds={_settings.WeatherRefreshSeconds}"
            };
            TextBox editor = new TextBox
            {
                Text = string.Join(Environment.NewLine, lines),
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 18,
                Margin = new Thickness(6)
            };

            UniformGrid buttonGrid = new UniformGrid { Rows = 1, Columns = 2 };
            buttonGrid.Children.Add(CreateDialogButton("Apply", (Brush)new BrushConverter().ConvertFrom("#202a35")!, () =>
            {
                bool valid = true;
                try
                {
                    ParseAndApplySettings(editor.Text);
                }
                catch (Exception ex)
                {
                    valid = false;
                    WpfMessageBox.Show(ex.Message, "Advanced Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                _settings.Save();
                ApplyTimerIntervals();
                ApplyPanelVisibility();
                ApplyNightModeForCurrentTime();
                ShowToast("Advanced settings applied");
                // A dialog with errors stays open so the lines can be corrected.
                if (valid)
                    dialog.Close();
            }));
            buttonGrid.Children.Add(CreateDialogButton("Cancel", (Brush)new BrushConverter().ConvertFrom("#1b2530")!, dialog.Close));

            DockPanel body = new DockPanel();
            DockPanel.SetDock(buttonGrid, Dock.Bottom);
            body.Children.Add(buttonGrid);
            body.Children.Add(editor);
            dialog.Content = CreateDialogLayout("Key=value settings", body);
            dialog.ShowDialog();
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
                // Handled is set before the await, while the key is still being routed.
                e.Handled = true;
                await ExitBrowserFullscreenAsync();
            }
        }

        async void TopHotspot_TouchDown(object sender, TouchEventArgs e)
        {
            RegisterUserActivity();
            // Handled before the await, so the touch is not also promoted to a mouse press.
            e.Handled = true;
            await ExitBrowserFullscreenAsync();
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
