using System.IO;
using System.Windows;
using static System.Environment;

namespace CarHud;

/// <summary>
/// Install location. The app counts as installed when it runs from
/// <see cref="InstallDirectory"/> (under Program Files) or from the legacy
/// C:\CarHUD path that existing installs keep.
/// </summary>
internal static class AppPaths
{
    public static readonly string InstallDirectory =
        Path.Combine(GetFolderPath(SpecialFolder.ProgramFiles),
            "CarHUD");

    public const string LegacyInstallDirectory = @"C:\CarHUD";

    public static string InstalledExePath => Path.Combine(InstallDirectory,
        "CarHud.exe");

    static bool IsWithin(string path, string directory)
    {
        // Both sides are made full and stripped of a trailing separator, so "C:\CarHUD\" and
        // "C:\CarHUD" compare equal.
        var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var d = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        // The prefix test appends a separator, so a sibling such as "C:\CarHUD2" is not counted as
        // inside "C:\CarHUD". Windows paths are case-insensitive, hence the ordinal ignore-case
        // comparison.
        return p.Equals(d, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(d + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Evaluated once at type initialization from the process base directory, so moving the files
    /// while the app runs does not change the result.
    /// </summary>
    public static readonly bool IsInstalled =
        IsWithin(AppContext.BaseDirectory, InstallDirectory)
        || IsWithin(AppContext.BaseDirectory, LegacyInstallDirectory);
}
