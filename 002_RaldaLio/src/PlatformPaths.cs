namespace RaldaLio;

public static class PlatformPaths
{
    /// <summary>
    /// Computed once on first use and fixed for the process lifetime; the log folder is derived
    /// from it.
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

        // Linux
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RaldaLio"
        );
    }
}
