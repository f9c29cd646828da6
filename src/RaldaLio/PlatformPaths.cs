/*
 * Computes the launcher's per-user data folder once, when the type is first used. It picks the
 * OS-specific base folder: Application Support under the home folder on macOS, roaming app data on
 * Windows, local app data otherwise.
 */
namespace RaldaLio;

public static class PlatformPaths
{
    /// <summary>
    /// The value is cached for the process lifetime. The RaldaLio subfolder is not created here,
    /// and the logger creates it before writing.
    /// </summary>
    public static string AppDataDirectory { get; } = BuildAppDataDirectory();

    private static string BuildAppDataDirectory()
    {
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                "RaldaLio"
            );
        }

        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RaldaLio"
            );
        }

        // Linux: without Create, a missing ~/.local/share gives "" and a path relative to the
        // working directory.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "RaldaLio"
        );
    }
}
