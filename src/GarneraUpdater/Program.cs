/*
 * Updates an installed program folder from a ZIP archive while that program is stopped. Main reads
 * --pid, --zip, --target and --restart from the command line, waits for the given process to exit,
 * copies the target folder to a timestamped backup under the temp folder, extracts the archive
 * over the target and starts the given executable again. Each step is logged to a file under local
 * application data. If an exception occurs after the backup is complete, RestoreBackup puts the
 * previous files back, and then Fail records the error and ends the process with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

class Program
{
    static void Main(string[] args)
    {
        string logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "RaldaLio",
            "Logs"
        );

        Directory.CreateDirectory(logDir);

        string logPath = Path.Combine(logDir, "LauncherUpdate.log");

        Log("==================================================", logPath);
        Log("Updater gestartet", logPath);
        Log("Args: " + string.Join(" ", args), logPath);

        // Set once the backup is complete; only then can a failed update be rolled back.
        string? rollbackBackupDir = null;
        string? rollbackTargetDir = null;

        try
        {
            var parameters = ParseArgs(args);

            // Fail ends the process with Environment.Exit instead of throwing, so a missing or
            // invalid argument exits here without reaching the catch block.
            if (!parameters.TryGetValue("pid", out var pidText))
                Fail("Parameter --pid fehlt.");

            if (!int.TryParse(pidText, out int pid))
                Fail("Parameter --pid ist ungültig.");

            if (!parameters.TryGetValue("zip", out var zipPath) ||
                string.IsNullOrWhiteSpace(zipPath) ||
                !File.Exists(zipPath))
            {
                Fail("Parameter --zip fehlt oder die ZIP-Datei existiert nicht.");
            }

            if (!parameters.TryGetValue("target", out var targetDir) ||
                string.IsNullOrWhiteSpace(targetDir))
            {
                Fail("Parameter --target fehlt.");
            }

            if (!parameters.TryGetValue("restart", out var restartExe) ||
                string.IsNullOrWhiteSpace(restartExe))
            {
                Fail("Parameter --restart fehlt.");
            }

            Log($"PID: {pid}", logPath);
            Log("ZIP: " + zipPath, logPath);
            Log("TargetDir: " + targetDir, logPath);
            Log("RestartExe: " + restartExe, logPath);

            // Creating the target first lets the backup enumerate it even when the folder did not
            // exist yet; in that case the backup is simply empty.
            Directory.CreateDirectory(targetDir);

            Log("Warte auf Launcher-Prozess...", logPath);
            WaitForProcessExit(pid);
            Log("Launcher beendet.", logPath);

            // The folder name is the local time to the second, so separate runs normally get
            // separate backup folders.
            string backupDir = Path.Combine(
                Path.GetTempPath(),
                "RaldaLioBackup",
                DateTime.Now.ToString("yyyyMMddHHmmss")
            );

            Directory.CreateDirectory(backupDir);

            Log("Erstelle Backup...", logPath);
            CopyDirectory(targetDir, backupDir);
            Log("Backup abgeschlossen.", logPath);
            rollbackBackupDir = backupDir;
            rollbackTargetDir = targetDir;

            Log("Extrahiere Update...", logPath);
            ExtractZipSafe(zipPath, targetDir);
            Log("Update erfolgreich extrahiert.", logPath);

            Log("Starte Launcher neu...", logPath);
            // A missing executable leads to Fail, which exits directly, so the catch below does
            // not run and the extracted update stays in place.
            if (!RestartLauncher(restartExe, targetDir))
                Fail("Launcher zum Neustart nicht gefunden: " + restartExe);
            Log("Launcher wurde neu gestartet.", logPath);

            Log("Updater erfolgreich beendet.", logPath);
        }
        catch (Exception ex)
        {
            Log("KRITISCHER FEHLER:", logPath);
            Log(ex.ToString(), logPath);

            // Rollback errors are logged and swallowed so that the original failure still reaches
            // Fail below.
            try
            {
                Log("Versuche Rollback...", logPath);

                if (rollbackBackupDir != null && rollbackTargetDir != null)
                {
                    RestoreBackup(rollbackBackupDir, rollbackTargetDir);
                    Log("Rollback abgeschlossen.", logPath);
                }
            }
            catch (Exception rollbackEx)
            {
                Log("Rollback fehlgeschlagen:", logPath);
                Log(rollbackEx.ToString(), logPath);
            }

            Fail("Update fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// Any write error is ignored, so logging can never abort the update or the rollback.
    /// </summary>
    static void Log(string message, string logPath)
    {
        try
        {
            File.AppendAllText(
                logPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}"
            );
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keys are matched case-insensitively, and each "--key" takes the next token as its value. For
    /// example, "--PID 42 x --zip a.zip" gives pid=42 and zip=a.zip, and the stray "x" is skipped.
    /// A repeated key keeps its last value, and a trailing "--key" with no value is dropped.
    /// </summary>
    static Dictionary<string, string> ParseArgs(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];

            if (!arg.StartsWith("--", StringComparison.Ordinal))
                continue;

            string key = arg[2..];

            if (i + 1 >= args.Length)
                break;

            result[key] = args[++i];
        }

        return result;
    }

    /// <summary>
    /// The process is given up to 30 seconds to exit. A PID that no longer exists throws here, and
    /// that exception is ignored. The extra 1.5 second pause always runs so that file handles have
    /// time to be released.
    /// </summary>
    static void WaitForProcessExit(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);

            if (!process.HasExited)
                process.WaitForExit(30000);
        }
        catch
        {
        }

        Thread.Sleep(1500);
    }

    static void CopyDirectory(string sourceDir, string destinationDir)
    {
        foreach (string file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceDir, file);

            // Only a top-level "Logs" folder is skipped. A nested path such as "sub\Logs\x" has a
            // different prefix and is still copied.
            if (relative.StartsWith($"Logs{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                continue;

            string destination = Path.Combine(destinationDir, relative);

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    /// <summary>
    /// Removes the files the failed update added, then copies the backup back. The "Logs" folder
    /// was not backed up and is left as it is.
    /// </summary>
    static void RestoreBackup(string backupDir, string targetDir)
    {
        // Only files missing from the backup are deleted. Files that are also in the backup are
        // overwritten by the copy below, and directories emptied here are kept.
        foreach (string file in Directory.GetFiles(targetDir, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(targetDir, file);

            if (!relative.StartsWith($"Logs{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) &&
                !File.Exists(Path.Combine(backupDir, relative)))
            {
                File.Delete(file);
            }
        }

        CopyDirectory(backupDir, targetDir);
    }

    /// <summary>
    /// Each entry is written to a ".new" file beside its destination and then moved over the old
    /// file, so the old file is replaced only once the new content is fully extracted.
    /// </summary>
    static void ExtractZipSafe(string zipPath, string targetDir)
    {
        using var archive = ZipFile.OpenRead(zipPath);

        foreach (var entry in archive.Entries)
        {
            // Entries with an empty Name are directory entries (their FullName ends in a slash);
            // their folders are created when files inside them are extracted.
            if (string.IsNullOrWhiteSpace(entry.Name))
                continue;

            string destination = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
            // The trailing separator makes the prefix check exact. With target "C:\App", the root
            // is "C:\App\", so an entry "..\x.dll" resolving to "C:\x.dll" is rejected, and so is
            // a path in a sibling folder such as "C:\AppOld".
            string root = Path.GetFullPath(targetDir + Path.DirectorySeparatorChar);

            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Ungültiger Pfad im ZIP: " + entry.FullName);

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            string tempFile = destination + ".new";

            if (File.Exists(tempFile))
                File.Delete(tempFile);

            entry.ExtractToFile(tempFile, overwrite: true);

            Exception? lastError = null;

            // The move is retried up to 30 times at 500 ms intervals, roughly 15 seconds in total.
            // This covers a destination file that is still locked; if every try fails, the last
            // error becomes the inner exception.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                try
                {
                    File.Move(tempFile, destination, overwrite: true);
                    lastError = null;
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Thread.Sleep(500);
                }
            }

            if (lastError != null)
                throw new IOException("Datei konnte nicht ersetzt werden: " + destination, lastError);
        }
    }

    static bool RestartLauncher(string restartExe, string targetDir)
    {
        // If the executable is missing, this returns false without starting anything.
        if (!File.Exists(restartExe))
            return false;

        var psi = new ProcessStartInfo
        {
            FileName = restartExe,
            WorkingDirectory = targetDir,
            UseShellExecute = true
        };

        Process.Start(psi);
        return true;
    }

    /// <summary>
    /// Fail rebuilds the same log path as Main because it takes only the message.
    /// Environment.Exit(1) means no caller ever continues past a call to Fail.
    /// </summary>
    static void Fail(string message)
    {
        try
        {
            string logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "RaldaLio",
                "Logs"
            );

            Directory.CreateDirectory(logDir);

            string logPath = Path.Combine(logDir, "LauncherUpdate.log");

            File.AppendAllText(
                logPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] FEHLER: {message}{Environment.NewLine}"
            );
        }
        catch
        {
        }

        Console.Error.WriteLine(message);
        Environment.Exit(1);
    }
}
