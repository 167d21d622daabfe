using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;

namespace CarHUDUninstall;

[SupportedOSPlatform("windows")]
class Program
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        var app = new Application();
        app.Run(new UninstallerWindow());
    }
}

[SupportedOSPlatform("windows")]
class UninstallerWindow : Window
{
    const string InstallPath = @"C:\CarHUD";

    StackPanel _log    = null!;
    ScrollViewer _scroll = null!;
    Button _primaryBtn = null!;
    Button _cancelBtn  = null!;

    public UninstallerWindow()
    {
        Title  = "CarHUD Uninstaller";
        Width  = 860;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(11, 16, 22));

        BuildUI();

        // Without admin rights the Uninstall button stays disabled, while Cancel stays usable so
        // the window can still be closed.
        if (!IsAdministrator())
        {
            AppendLog("Administrator privileges required.", isError: true);
            AppendLog("Right-click the file and choose 'Run as Administrator'.", isError: true);
            _primaryBtn.IsEnabled = false;
        }
    }

    void BuildUI()
    {
        var border = new Border { Padding = new Thickness(40) };
        var dock   = new DockPanel();
        border.Child = dock;

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
        DockPanel.SetDock(header, Dock.Top);

        header.Children.Add(new TextBlock
        {
            Text = "CarHUD Uninstaller",
            Foreground = Brushes.White,
            FontSize = 30,
            FontWeight = FontWeights.Bold,
        });

        header.Children.Add(new TextBlock
        {
            Text = $"This will completely remove CarHUD from {InstallPath}",
            Foreground = new SolidColorBrush(Color.FromRgb(158, 177, 196)),
            FontSize = 16,
            Margin = new Thickness(0, 6, 0, 0),
        });

        dock.Children.Add(header);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 0),
        };
        DockPanel.SetDock(footer, Dock.Bottom);

        _primaryBtn = MakeButton("Uninstall", "#b42828");
        _primaryBtn.Click += OnUninstallClicked;

        _cancelBtn = MakeButton("Cancel", "#1e3045");
        _cancelBtn.Click += (_, _) => Close();

        footer.Children.Add(_primaryBtn);
        footer.Children.Add(_cancelBtn);
        dock.Children.Add(footer);

        _log = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };
        _scroll = new ScrollViewer
        {
            Content = _log,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        dock.Children.Add(new Border
        {
            Background   = new SolidColorBrush(Color.FromRgb(15, 21, 28)),
            BorderBrush  = new SolidColorBrush(Color.FromRgb(27, 37, 48)),
            BorderThickness = new Thickness(1),
            Child = _scroll,
        });

        Content = border;
    }

    Button MakeButton(string text, string hex)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);
        return new Button
        {
            Content    = text,
            Background = new SolidColorBrush(color),
            Foreground = Brushes.White,
            FontSize   = 20,
            FontWeight = FontWeights.SemiBold,
            Padding    = new Thickness(48, 0, 48, 0),
            Margin     = new Thickness(10, 0, 10, 0),
            BorderThickness = new Thickness(0),
            MinWidth   = 180,
            Height     = 64,
            Cursor     = System.Windows.Input.Cursors.Hand,
        };
    }

    void AppendLog(string msg, bool isError = false, bool isSuccess = false)
    {
        // Steps call this from a worker thread, so the TextBlock is created and added on the UI
        // thread; BeginInvoke queues it without waiting, and entries keep the order they were
        // queued in.
        Dispatcher.BeginInvoke(() =>
        {
            _log.Children.Add(new TextBlock
            {
                Text       = msg,
                Foreground = isError   ? new SolidColorBrush(Color.FromRgb(255, 100, 100))
                           : isSuccess ? new SolidColorBrush(Color.FromRgb(80, 200, 120))
                           :             new SolidColorBrush(Color.FromRgb(158, 177, 196)),
                FontSize   = 15,
                Margin     = new Thickness(0, 3, 0, 3),
                TextWrapping = TextWrapping.Wrap,
            });
            _scroll.ScrollToBottom();
        });
    }

    async void OnUninstallClicked(object sender, RoutedEventArgs e)
    {
        _primaryBtn.IsEnabled = false;
        _cancelBtn.IsEnabled  = false;
        _primaryBtn.Content   = "Removing…";

        // The four steps run on a worker thread so the window stays responsive. The first three
        // swallow or log their own errors; a folder that could not be removed reaches the handler
        // below, so ok is false and no success line follows.
        var ok = await Task.Run(() =>
        {
            try
            {
                // The process is stopped first so its files are not held open when the install
                // folder is deleted.
                StopApp();
                RemoveShortcut();
                RemoveLegacyTask();
                RemoveFolder();
                return true;
            }
            catch (Exception ex)
            {
                AppendLog($"Error: {ex.Message}", isError: true);
                return false;
            }
        });

        if (ok)
        {
            AppendLog("CarHUD has been removed from your PC.", isSuccess: true);
        }

        _primaryBtn.Content = "Close";
        _primaryBtn.Background = new SolidColorBrush(Color.FromRgb(38, 64, 89));
        _primaryBtn.IsEnabled = true;
        // The handler is swapped rather than added to, so a later click only closes the window and
        // never reruns the uninstall.
        _primaryBtn.Click -= OnUninstallClicked;
        _primaryBtn.Click += (_, _) => Close();
    }

    void StopApp()
    {
        AppendLog("Stopping CarHUD if running…");
        try
        {
            // GetProcessesByName matches the name without the ".exe" extension; an empty result
            // simply skips the loop.
            foreach (var proc in Process.GetProcessesByName("CarHud"))
            {
                proc.Kill();
                // Waits up to five seconds per process; a timeout is not treated as a failure.
                proc.WaitForExit(5000);
            }
        }
        catch { }
    }

    void RemoveShortcut()
    {
        AppendLog("Removing startup shortcut…");
        try
        {
            // CommonStartup is the all-users Startup folder, which needs administrator rights to
            // modify.
            var shortcutPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                "CarHUD.lnk");
            if (File.Exists(shortcutPath))
                File.Delete(shortcutPath);
        }
        catch (Exception ex)
        {
            AppendLog($"Warning: {ex.Message}", isError: true);
        }
    }

    void RemoveLegacyTask()
    {
        try
        {
            // /F suppresses the confirmation prompt; if the task does not exist, schtasks returns
            // an error that is never read, so a missing task is not reported.
            var psi = new ProcessStartInfo("schtasks.exe", @"/Delete /TN ""CarHUD AutoStart"" /F")
            {
                UseShellExecute = false,
                CreateNoWindow  = true,
            };
            using var p = Process.Start(psi);
            // Waits at most three seconds and does not check the exit code.
            p?.WaitForExit(3000);
        }
        catch { }
    }

    void RemoveFolder()
    {
        AppendLog($"Removing {InstallPath}…");
        // A missing folder is treated as already removed, so the success line is logged in that
        // case too. A failure such as a locked file is left to OnUninstallClicked's handler.
        if (Directory.Exists(InstallPath))
            Directory.Delete(InstallPath, recursive: true);
        AppendLog("Install folder removed.");
    }

    static bool IsAdministrator()
    {
        using var identity  = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
