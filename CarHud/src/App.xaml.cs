using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Linq;

namespace CarHud;

[SupportedOSPlatform("windows")]
public partial class App : Application
{
    private bool _restartAttempted;

    /// <summary>
    /// Flags are matched case-insensitively anywhere in the argument list.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // A process launched by the crash handler starts with this set, so it will never spawn
        // another restart.
        _restartAttempted = e.Args?.Any(arg => arg.Equals("--restarted", StringComparison.OrdinalIgnoreCase)) == true;
        var safeMode = e.Args?.Any(arg => arg.Equals("--safe-mode", StringComparison.OrdinalIgnoreCase)) == true;

        AppLog.Info("=== CarHUD Startup ===");
        AppLog.Info("OS: " + RuntimeInformation.OSDescription);
        AppLog.Info(".NET: " + RuntimeInformation.FrameworkDescription);
        AppLog.Info($"Args: Restarted={_restartAttempted}, SafeMode={safeMode}");

        // Startup delay (skipped only in safe mode)
        if (!safeMode)
        {
            // Settings are only read here for the delay; safe mode skips loading them entirely.
            var settings = AppSettings.Load();
            if (settings.StartupDelaySeconds > 0)
            {
                AppLog.Info($"Startup delay: {settings.StartupDelaySeconds}s");
                // Blocks the UI thread before any window exists, so nothing is shown during the
                // delay.
                Task.Delay(TimeSpan.FromSeconds(settings.StartupDelaySeconds)).Wait();
            }
        }

        // Handlers are attached after the delay, so a crash during the wait is not caught by them.
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        base.OnStartup(e);

        try
        {
            AppLog.Info("Creating MainWindow...");
            var window = new MainWindow(safeMode);
            MainWindow = window;
            AppLog.Info("Showing window...");
            window.Show();
            AppLog.Info("Window shown successfully");
        }
        catch (Exception ex)
        {
            AppLog.Error("CRITICAL: Failed to show window: " + ex.GetType().Name + ": " + ex.Message, ex);

            // Show error to user before exiting
            try
            {
                var logPath = GetLogPath();
                System.Windows.MessageBox.Show(
                    $"CarHUD failed to start:\n\n{ex.GetType().Name}\n{ex.Message}\n\nCheck logs at:\n{logPath}",
                    "CarHUD - Startup Failure",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            catch { }

            // Rethrown after the message box so startup still fails instead of running without a
            // window.
            throw;
        }
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("Unhandled dispatcher exception.", e.Exception);
        TryRestartAfterCrash();
        // Marking handled stops WPF from terminating on its own; TryRestartAfterCrash has already
        // requested shutdown.
        e.Handled = true;
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        AppLog.Error("Unhandled app domain exception.", e.ExceptionObject as Exception);
        TryRestartAfterCrash();
    }

    private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        AppLog.Error("Unobserved task exception.", e.Exception);
        TryRestartAfterCrash();
        // Prevents the unobserved exception from escalating after it has been logged.
        e.SetObserved();
    }

    /// <summary>
    /// Restarts at most once per process chain, then always shuts down this process, even when the
    /// restart is skipped or fails. Shutdown goes through the dispatcher, since the app-domain and
    /// task handlers run off the UI thread.
    /// </summary>
    private void TryRestartAfterCrash()
    {
        if (_restartAttempted)
        {
            AppLog.Warn("Restart already attempted. Skipping additional restart.");
            Dispatcher.Invoke(() => Shutdown());
            return;
        }

        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exe))
            {
                AppLog.Warn("Attempting recovery restart after crash.");
                Process.Start(new ProcessStartInfo(exe, "--restarted") { UseShellExecute = true });
                // Set only after Process.Start succeeds, so a second crash in this process does
                // not launch another copy.
                _restartAttempted = true;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Failed to restart after crash.", ex);
        }
        finally
        {
            AppLog.Warn("Shutting down process after crash handling.");
            Dispatcher.Invoke(() => Shutdown());
        }
    }

    /// <summary>
    /// Must mirror AppLog.GetLogDirectory so the message box points at the folder that is actually
    /// written to.
    /// </summary>
    private static string GetLogPath()
    {
        var baseDir = AppContext.BaseDirectory;
        var normalizedBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        var devDir = Path.GetFullPath(@"C:\CarHUD").TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        if (normalizedBase.StartsWith(devDir))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CarHud", "Logs");
        return Path.Combine(baseDir, "logs");
    }
}
