/*
 * Turns a configured Windows client path into the client binary for the current OS. Windows, or a
 * blank setting, returns the path unchanged. Elsewhere the path's folder gets an -osx or -linux
 * suffix and a fixed binary name.
 */
namespace RaldaLio;

public static class GameExecutableResolver
{
    public static string Resolve(string configuredWindowsExe)
    {
        if (string.IsNullOrWhiteSpace(configuredWindowsExe) || OperatingSystem.IsWindows())
        {
            return configuredWindowsExe;
        }

        var folder = GetWindowsFolder(configuredWindowsExe);

        if (OperatingSystem.IsMacOS())
        {
            return $"{folder}-osx/ClassicUO.bin.osx";
        }

        return $"{folder}-linux/ClassicUO.bin.x86_64";
    }

    /// <summary>
    /// Backslashes become slashes first, so "Client\\x.exe" gives "Client" on any OS. A bare
    /// "x.exe" has no folder and gives "", so the default name is used.
    /// </summary>
    public static string GetWindowsFolder(string configuredWindowsExe)
    {
        var fromConfig = string.IsNullOrWhiteSpace(configuredWindowsExe)
            ? null
            : Path.GetDirectoryName(configuredWindowsExe.Replace('\\', '/'));

        return string.IsNullOrWhiteSpace(fromConfig) ? "ClassicUO" : fromConfig;
    }
}
