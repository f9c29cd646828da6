/*
 * Appends timestamped INFO and ERROR lines to one log file under the per-user app data folder.
 * Each write creates the folder if needed and swallows every I/O failure, so callers never see a
 * logging exception.
 */
namespace RaldaLio;

public static class LauncherLogger
{
    /// <summary>
    /// Serializes appends within this process, so lines written concurrently from different threads
    /// do not collide on the file.
    /// </summary>
    private static readonly object LockObj = new();

    public static readonly string LogDirectory =
        Path.Combine(PlatformPaths.AppDataDirectory, "Logs");

    public static readonly string LogFilePath =
        Path.Combine(LogDirectory, "launcher.log");

    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Error(string message, Exception? ex = null)
    {
        Write("ERROR", ex == null ? message : $"{message}{Environment.NewLine}{ex}");
    }

    private static void Write(string level, string message)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);

            lock (LockObj)
            {
                File.AppendAllText(
                    LogFilePath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}"
                );
            }
        }
        catch
        {
            // Logging darf nie die App killen
        }
    }
}
