using System.Text.Json;
using Xunit;

namespace CarHud.Tests;

[Collection("Files")]
public class AppSettingsTests : IDisposable
{
    private static readonly string SettingsFile = AppSettings.ActiveSettingsPath;

    /// <summary>
    /// Each test starts without a settings file.
    /// </summary>
    public AppSettingsTests() => File.Delete(SettingsFile);

    public void Dispose() => File.Delete(SettingsFile);

    [Fact]
    public void MissingFileYieldsDefaultsAndWritesThem()
    {
        var settings = AppSettings.Load();

        // 20 is the default interval, and the written file uses camelCase property names.
        Assert.Equal(20, settings.WatchdogIntervalSeconds);
        Assert.True(settings.PlexEnabled);
        Assert.True(File.Exists(SettingsFile));
        using var written = JsonDocument.Parse(File.ReadAllText(SettingsFile));
        Assert.Equal(20, written.RootElement.GetProperty("watchdogIntervalSeconds").GetInt32());
    }

    [Fact]
    public void SavedValuesAreReadBackByLoad()
    {
        var settings = AppSettings.Load();
        settings.PrimeVideoEnabled = true;
        settings.ScreenSaverMinutes = 3;
        settings.YouTubeBookmarks.Add("https://www.youtube.com/watch?v=abc");
        settings.Save();

        Assert.Contains("\"primevideEnabled\": true", File.ReadAllText(SettingsFile));
        // A second Load reads the saved file back rather than returning the first instance.
        var loaded = AppSettings.Load();
        Assert.True(loaded.PrimeVideoEnabled);
        Assert.Equal(3, loaded.ScreenSaverMinutes);
        Assert.Equal(new[] { "https://www.youtube.com/watch?v=abc" }, loaded.YouTubeBookmarks);
    }

    [Fact]
    public void InvalidJsonYieldsDefaultsAndLeavesTheFile()
    {
        // The JSON is cut off after a comma, so it can't be parsed.
        const string broken = "{ \"screenSaverMinutes\": 3,";
        File.WriteAllText(SettingsFile, broken);

        var settings = AppSettings.Load();

        // 15 is the default, so the 3 in the broken file is not applied.
        Assert.Equal(15, settings.ScreenSaverMinutes);
        // Unlike a missing file, an unparsable one is not overwritten with defaults.
        Assert.Equal(broken, File.ReadAllText(SettingsFile));
    }
}
