using System;
using System.IO;
using System.Linq;

namespace CarHud;

/// <summary>
/// Every write holds a single lock, prunes old files, then appends one line; logging never throws
/// to the caller.
/// </summary>
internal static class AppLog
{
    private static readonly object Sync = new();
    private static readonly string LogDirectory = GetLogDirectory();

    internal static string ActiveLogDirectory => LogDirectory;
    private static readonly TimeSpan MaxLogAge = TimeSpan.FromDays(14);
    private const int MaxLogFiles = 10;
    /// <summary>
    /// 512 KB, that is 524,288 bytes, per file before a new chunk starts.
    /// </summary>
    private const long MaxLogFileBytes = 512 * 1024;

    private static string GetLogDirectory()
    {
        var baseDir = AppContext.BaseDirectory;
        var normalizedBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        var devDir = Path.GetFullPath(@"C:\CarHUD").TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        // Dev (C:\CarHUD): use the user's local application data folder
        // Installed: use relative logs folder next to exe
        if (normalizedBase.StartsWith(devDir))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CarHud", "Logs");
        return Path.Combine(baseDir, "logs");
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null)
    {
        if (ex is null) Write("ERROR", message);
        else Write("ERROR", message + Environment.NewLine + ex);
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(LogDirectory);
                // Pruning runs on every write, so the directory is scanned each time a line is
                // logged.
                PruneOldLogs();
                var filePath = GetCurrentLogFilePath();
                // Timestamps use local time, while pruning compares file times in UTC.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
                File.AppendAllText(filePath, line);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Uses the daily file until it reaches the size cap, then today's newest chunk until it too
    /// is full, then a new per-second chunk name such as carhud-20240101-134500.log. Once today's
    /// file is full every write checks it first.
    /// </summary>
    private static string GetCurrentLogFilePath()
    {
        var today = $"carhud-{DateTime.Now:yyyyMMdd}.log";
        var todayPath = Path.Combine(LogDirectory, today);

        if (!File.Exists(todayPath))
            return todayPath;

        try
        {
            var info = new FileInfo(todayPath);
            if (info.Length < MaxLogFileBytes)
                return todayPath;
        }
        catch
        {
        }

        var newestChunk = Directory.GetFiles(LogDirectory, $"carhud-{DateTime.Now:yyyyMMdd}-*.log").Max(StringComparer.Ordinal);
        if (newestChunk != null && new FileInfo(newestChunk).Length < MaxLogFileBytes)
            return newestChunk;

        var chunkFileName = $"carhud-{DateTime.Now:yyyyMMdd-HHmmss}.log";
        return Path.Combine(LogDirectory, chunkFileName);
    }

    private static void PruneOldLogs()
    {
        var now = DateTime.UtcNow;
        // Newest first, so the index cut below keeps the most recently written files.
        var logFiles = Directory.GetFiles(LogDirectory, "carhud-*.log")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();

        foreach (var logFile in logFiles)
        {
            // Drops anything not written for over 14 days, whatever its name says.
            if ((now - logFile.LastWriteTimeUtc) > MaxLogAge)
                TryDelete(logFile.FullName);
        }

        // Listed again because the age pass may have removed files.
        logFiles = Directory.GetFiles(LogDirectory, "carhud-*.log")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();

        // Keeps at most 10 files. With 13 left, indexes 10 to 12, the three oldest, are deleted.
        for (int i = MaxLogFiles; i < logFiles.Count; i++)
            TryDelete(logFiles[i].FullName);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
