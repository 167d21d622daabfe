using Xunit;

namespace CarHud.Tests;

[Collection("Files")]
public class AppLogTests : IDisposable
{
    private static readonly string LogFolder = AppLog.ActiveLogDirectory;

    /// <summary>
    /// Each test starts with an empty log folder, and Dispose removes it afterwards.
    /// </summary>
    public AppLogTests()
    {
        if (Directory.Exists(LogFolder))
            Directory.Delete(LogFolder, recursive: true);
        Directory.CreateDirectory(LogFolder);
    }

    public void Dispose() => Directory.Delete(LogFolder, recursive: true);

    private static string OldLog(string name, TimeSpan age)
    {
        var path = Path.Combine(LogFolder, name);
        File.WriteAllText(path, "old" + Environment.NewLine);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
        return path;
    }

    [Fact]
    public void LineLandsInTodaysFileWithItsLevel()
    {
        AppLog.Warn("watchdog tripped");

        var today = Path.Combine(LogFolder, $"carhud-{DateTime.Now:yyyyMMdd}.log");
        Assert.Contains("[WARN] watchdog tripped", File.ReadAllText(today));
    }

    [Fact]
    public void FullDailyFileGoesOnInTheNewestChunk()
    {
        var day = $"carhud-{DateTime.Now:yyyyMMdd}";
        // A 512 * 1024 = 524,288-byte daily file counts as full, so the next line must go
        // elsewhere.
        File.WriteAllText(Path.Combine(LogFolder, day + ".log"), new string('x', 512 * 1024));
        var chunk = Path.Combine(LogFolder, day + "-000000.log");
        File.WriteAllText(chunk, "earlier" + Environment.NewLine);

        AppLog.Info("later");

        Assert.Contains("[INFO] later", File.ReadAllText(chunk));
        // Only the daily file and the existing chunk remain, so no further chunk was created.
        Assert.Equal(2, Directory.GetFiles(LogFolder).Length);
    }

    [Fact]
    public void OnlyTheTenNewestFilesStay()
    {
        // The files are 1 to 12 hours old, so the first ten are the newest and the last two are
        // the oldest.
        var files = Enumerable.Range(1, 12)
            .Select(hours => OldLog($"carhud-2000{hours:D4}.log", TimeSpan.FromHours(hours)))
            .ToList();

        AppLog.Info("prune");

        Assert.All(files.Take(10), path => Assert.True(File.Exists(path), path));
        Assert.All(files.Skip(10), path => Assert.False(File.Exists(path), path));
    }

    [Fact]
    public void FileNotWrittenForFourteenDaysGoes()
    {
        // The ages of 14.5 and 13.5 days fall half a day on either side of a fourteen-day cutoff.
        var stale = OldLog("carhud-20000101.log", TimeSpan.FromDays(14.5));
        var recent = OldLog("carhud-20000102.log", TimeSpan.FromDays(13.5));

        AppLog.Info("prune");

        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(recent));
    }
}
