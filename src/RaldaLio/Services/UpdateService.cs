/*
 * Updates the launcher in three steps that callers run in order. First it fetches a JSON update
 * description and keeps it only if its version is newer than the running assembly. Then it
 * downloads and verifies the package ZIP in the temp folder. Finally it copies an updater program
 * out of the install folder, starts it with the package and install paths, and ends this process.
 * Every step writes timestamped lines to a log file under local application data. The first two
 * steps log and rethrow failures, while the last shows an error dialog and returns, leaving the
 * launcher running.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using RaldaLio.Models;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RaldaLio.Services
{
    public class UpdateService
    {
        /// <summary>
        /// Shared by every deserialization, so update JSON keys match properties regardless of
        /// case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// SpecialFolderOption.Create has the system create the base folder if it is missing,
        /// instead of verifying it and returning an empty path.
        /// </summary>
        private static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "RaldaLio",
            "Logs");

        private static readonly string LogPath = Path.Combine(LogDirectory, "LauncherUpdate.log");

        /// <summary>
        /// Returns update info only when the remote description is complete and strictly newer.
        /// Null covers a blank URL, a JSON null body, a missing version or URL, an unparsable
        /// version, and an equal or older version. Network failures, non-success status codes, the
        /// 15 second timeout and malformed JSON are logged and rethrown.
        /// </summary>
        public async Task<LauncherUpdateInfo?> CheckForUpdateAsync(string launcherUpdateUrl)
        {
            Log("CheckForUpdateAsync gestartet.");
            Log("UpdateUrl: " + launcherUpdateUrl);

            if (string.IsNullOrWhiteSpace(launcherUpdateUrl))
            {
                Log("Keine launcherUpdateUrl vorhanden.");
                return null;
            }

            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(15);

            try
            {
                // ResponseHeadersRead lets the body be deserialized straight from the stream
                // instead of being buffered first.
                using var response = await httpClient.GetAsync(
                    launcherUpdateUrl,
                    HttpCompletionOption.ResponseHeadersRead);

                Log("Update-Response Status: " + (int)response.StatusCode + " " + response.StatusCode);

                // Throws HttpRequestException for any non-2xx status, which the catch below logs
                // and rethrows.
                response.EnsureSuccessStatusCode();

                await using var stream = await response.Content.ReadAsStreamAsync();

                var updateInfo = await JsonSerializer.DeserializeAsync<LauncherUpdateInfo>(
                    stream,
                    JsonOptions);

                if (updateInfo == null)
                {
                    Log("UpdateInfo ist null.");
                    return null;
                }

                Log("Remote Version: " + updateInfo.Version);
                Log("Remote Url: " + updateInfo.Url);
                Log("Remote Sha256: " + updateInfo.Sha256);
                Log("Remote Mandatory: " + updateInfo.Mandatory);

                if (string.IsNullOrWhiteSpace(updateInfo.Version) ||
                    string.IsNullOrWhiteSpace(updateInfo.Url))
                {
                    Log("UpdateInfo unvollständig.");
                    return null;
                }

                var newer = IsNewerThanCurrent(updateInfo.Version);
                Log("Remote ist neuer: " + newer);

                return newer ? updateInfo : null;
            }
            catch (Exception ex)
            {
                Log("CheckForUpdateAsync FEHLER:");
                Log(ex.ToString());
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Downloads the package to a .tmp file beside its final name, optionally checks its
        /// SHA-256, and confirms it opens as a non-empty ZIP. Only then does it move the file to
        /// the final path and return that path. Progress receives whole percentages from 0 to 100.
        /// </summary>
        public async Task<string> DownloadUpdatePackageAsync(
            LauncherUpdateInfo updateInfo,
            IProgress<int>? progress = null)
        {
            Log("DownloadUpdatePackageAsync gestartet.");

            if (updateInfo == null)
            {
                throw new ArgumentNullException(nameof(updateInfo));
            }

            if (string.IsNullOrWhiteSpace(updateInfo.Url))
            {
                throw new Exception("Update-URL ist leer.");
            }

            // This is a fixed folder shared across runs, so files from earlier downloads can still
            // be there. That is why both the tmp and final names are cleared before use.
            var tempRoot = Path.Combine(
                Path.GetTempPath(),
                "RaldaLioUpdate");

            Directory.CreateDirectory(tempRoot);

            // The version becomes part of the name after invalid characters are replaced. For
            // example, version 2.0/rc gives RaldaLio-2.0_rc.zip.
            var zipPath = Path.Combine(
                tempRoot,
                "RaldaLio-" + SanitizeFileName(updateInfo.Version) + ".zip");

            var tempZipPath = zipPath + ".tmp";

            Log("Download URL: " + updateInfo.Url);
            Log("TempRoot: " + tempRoot);
            Log("TempZipPath: " + tempZipPath);
            Log("FinalZipPath: " + zipPath);

            if (File.Exists(tempZipPath))
            {
                Log("Alte tmp ZIP wird gelöscht.");
                File.Delete(tempZipPath);
            }

            using var httpClient = new HttpClient();
            // This timeout is far longer than the 15 seconds used for the update check, since this
            // request fetches the package itself.
            httpClient.Timeout = TimeSpan.FromMinutes(10);

            try
            {
                using var response = await httpClient.GetAsync(
                    updateInfo.Url,
                    HttpCompletionOption.ResponseHeadersRead);

                Log("Download-Response Status: " + (int)response.StatusCode + " " + response.StatusCode);

                response.EnsureSuccessStatusCode();

                // Without a Content-Length header the total stays 0. Then nothing is reported
                // during the loop, and only the final 100 arrives.
                var totalBytes = response.Content.Headers.ContentLength ?? 0L;
                long downloadedBytes = 0;

                Log("ContentLength: " + totalBytes);

                await using (var input = await response.Content.ReadAsStreamAsync())
                await using (var output = new FileStream(
                    tempZipPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    1024 * 1024,
                    true))
                {
                    var buffer = new byte[1024 * 1024];
                    int read;

                    // Copies in 1 MiB chunks until the stream ends. The output file was opened for
                    // asynchronous I/O with a matching buffer size.
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read);
                        downloadedBytes += read;

                        if (totalBytes > 0)
                        {
                            // The percentage is computed in long arithmetic and clamped. For
                            // example, 524288 of 2097152 bytes gives 25. The clamp caps the value
                            // at 100 if the server sends more than it announced.
                            var percent = (int)Math.Clamp(
                                downloadedBytes * 100L / totalBytes,
                                0L,
                                100L);

                            progress?.Report(percent);
                        }
                    }
                }

                Log("Download abgeschlossen. Bytes: " + downloadedBytes);

                if (!File.Exists(tempZipPath))
                {
                    throw new FileNotFoundException("Temporäre ZIP wurde nicht erstellt.", tempZipPath);
                }

                var tempZipSize = new FileInfo(tempZipPath).Length;
                Log("Temp ZIP Größe: " + tempZipSize);

                // A blank Sha256 skips hash checking entirely. Otherwise the lowercase hex digest
                // must match the expected value ignoring case, so an uppercase value in the
                // description still passes.
                if (!string.IsNullOrWhiteSpace(updateInfo.Sha256))
                {
                    Log("SHA256 Prüfung gestartet.");

                    var actualHash = await CalculateSha256Async(tempZipPath);

                    Log("SHA256 Erwartet: " + updateInfo.Sha256);
                    Log("SHA256 Erhalten: " + actualHash);

                    if (!string.Equals(actualHash, updateInfo.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception(
                            "Launcher-Update Hash stimmt nicht. Erwartet: " +
                            updateInfo.Sha256 +
                            ", erhalten: " +
                            actualHash);
                    }

                    Log("SHA256 OK.");
                }
                else
                {
                    Log("SHA256 leer, Prüfung wird übersprungen.");
                }

                Log("ZIP Validierung gestartet.");

                // A matching hash does not prove the bytes form a usable archive. This check also
                // catches damage when no hash was supplied.
                if (!IsValidZip(tempZipPath))
                {
                    throw new Exception("Launcher-Update ZIP ist beschädigt oder ungültig.");
                }

                Log("ZIP Validierung OK.");

                // The explicit delete and the overwrite flag let the move succeed when a package
                // for the same version is already there.
                if (File.Exists(zipPath))
                {
                    Log("Alte finale ZIP wird gelöscht.");
                    File.Delete(zipPath);
                }

                File.Move(tempZipPath, zipPath, true);

                Log("ZIP nach finalem Pfad verschoben.");
                Log("FinalZipPath: " + zipPath);

                // Reports 100 even when a missing Content-Length prevented any progress during the
                // loop.
                progress?.Report(100);

                return zipPath;
            }
            catch (Exception ex)
            {
                Log("DownloadUpdatePackageAsync FEHLER:");
                Log(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Does not return on success: Environment.Exit ends the process once the updater has
        /// started. On any failure it logs, shows a modal error dialog with the full exception
        /// text, and then returns normally, so the caller carries on.
        /// </summary>
        public void StartUpdaterAndExit(string zipPath)
        {
            Log("StartUpdaterAndExit gestartet.");

            try
            {
                if (string.IsNullOrWhiteSpace(zipPath))
                {
                    throw new ArgumentException("zipPath ist leer.", nameof(zipPath));
                }

                if (!File.Exists(zipPath))
                {
                    throw new FileNotFoundException("ZIP fehlt.", zipPath);
                }

                // The install folder comes from the running executable, so the updater must sit
                // next to that file.
                var launcherExePath = GetCurrentExecutablePath();
                var installDir = Path.GetDirectoryName(launcherExePath);

                if (string.IsNullOrWhiteSpace(installDir))
                {
                    throw new Exception("Installationsordner konnte nicht ermittelt werden.");
                }

                // The single-file updater has no ".exe" outside Windows.
                var updaterFileName = OperatingSystem.IsWindows() ? "GarneraUpdater.exe" : "GarneraUpdater";
                var updaterSourcePath = Path.Combine(installDir, updaterFileName);

                Log("LauncherExePath: " + launcherExePath);
                Log("InstallDir: " + installDir);
                Log("UpdaterSourcePath: " + updaterSourcePath);
                Log("ZipPath: " + zipPath);
                Log("ProcessId: " + Environment.ProcessId);
                Log("BaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory);
                Log("CurrentDirectory: " + Environment.CurrentDirectory);

                if (!File.Exists(updaterSourcePath))
                {
                    throw new FileNotFoundException("Updater fehlt.", updaterSourcePath);
                }

                // Updater vorher in temporären Ordner kopieren.
                // Dadurch kann er den Installationsordner später überschreiben,
                // ohne selbst gelockt zu sein.
                var tempUpdaterDir = Path.Combine(
                    Path.GetTempPath(),
                    "RaldaLioUpdater",
                    Guid.NewGuid().ToString("N"));

                // A new GUID-named folder for each run keeps copies from earlier attempts from
                // colliding with this one.
                Directory.CreateDirectory(tempUpdaterDir);

                var tempUpdaterPath = Path.Combine(tempUpdaterDir, updaterFileName);

                File.Copy(updaterSourcePath, tempUpdaterPath, true);

                Log("TempUpdaterDir: " + tempUpdaterDir);
                Log("TempUpdaterPath: " + tempUpdaterPath);

                if (!File.Exists(tempUpdaterPath))
                {
                    throw new FileNotFoundException("Temporärer Updater wurde nicht erstellt.", tempUpdaterPath);
                }

                // Passes this process id, the package, the install folder and the executable path
                // as quoted named arguments.
                var arguments =
                    $"--pid {Environment.ProcessId} " +
                    $"--zip {Quote(zipPath)} " +
                    $"--target {Quote(installDir)} " +
                    $"--restart {Quote(launcherExePath)}";

                Log("Updater Arguments: " + arguments);

                // UseShellExecute must be true for Verb to take effect. If the user declines the
                // elevation prompt on Windows, Process.Start throws and the catch below reports
                // it.
                var startInfo = new ProcessStartInfo
                {
                    FileName = tempUpdaterPath,
                    Arguments = arguments,
                    WorkingDirectory = tempUpdaterDir,
                    UseShellExecute = true,
                    // "runas" (elevation) exists only on Windows; elsewhere Process.Start throws on it.
                    Verb = OperatingSystem.IsWindows() ? "runas" : string.Empty
                };

                Log("Process.Start wird ausgeführt.");

                var process = Process.Start(startInfo);

                // A null result is treated as failure, so the launcher does not exit without a
                // started updater.
                if (process == null)
                {
                    throw new Exception("Process.Start hat null zurückgegeben.");
                }

                Log("Updater gestartet. PID: " + process.Id);
                Log("Launcher wird beendet.");

                // Ends the process at once: the caller gets no return, and no finally blocks
                // around this call run.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Log("StartUpdaterAndExit FEHLER:");
                Log(ex.ToString());

                // The dialog shows the full exception, stack trace included, and blocks until it
                // is dismissed.
                System.Windows.Forms.MessageBox.Show(
                    ex.ToString(),
                    "Updater konnte nicht gestartet werden",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prefers Environment.ProcessPath and falls back to the main module's file name. Throws if
        /// both are blank.
        /// </summary>
        private static string GetCurrentExecutablePath()
        {
            if (!string.IsNullOrWhiteSpace(Environment.ProcessPath))
            {
                return Environment.ProcessPath;
            }

            var processPath = Process.GetCurrentProcess().MainModule?.FileName;

            if (!string.IsNullOrWhiteSpace(processPath))
            {
                return processPath;
            }

            throw new Exception("Aktueller EXE-Pfad konnte nicht ermittelt werden.");
        }

        private static bool IsNewerThanCurrent(string version)
        {
            var current =
                Assembly.GetExecutingAssembly().GetName().Version
                ?? new Version(0, 0, 0, 0);

            Log("Current Assembly Version: " + current);
            Log("Remote Version Raw: " + version);

            if (!Version.TryParse(NormalizeVersion(version), out var remote))
            {
                Log("Remote Version konnte nicht geparsed werden.");
                return false;
            }

            Log("Remote Version Parsed: " + remote);

            return remote > current;
        }

        /// <summary>
        /// Strips surrounding spaces and leading v or V characters, drops empty segments, and pads
        /// to at least three parts. For example, v1.2 becomes 1.2.0 and 1..3 becomes 1.3.0. More
        /// than four parts, or a suffix like -beta, makes Version.TryParse fail.
        /// </summary>
        private static string NormalizeVersion(string value)
        {
            var parts = value.Trim()
                .TrimStart('v', 'V')
                .Split('.', StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            while (parts.Count < 3)
            {
                parts.Add("0");
            }

            return string.Join('.', parts);
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters, which the
        /// download check compares ignoring case.
        /// </summary>
        private static async Task<string> CalculateSha256Async(string path)
        {
            await using var stream = File.OpenRead(path);

            var hash = await SHA256.HashDataAsync(stream);

            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Reading the central directory rejects truncated or non-ZIP files, and an archive with no
        /// entries also counts as invalid. Any exception is logged and turned into false.
        /// </summary>
        private static bool IsValidZip(string path)
        {
            try
            {
                using var zip = ZipFile.OpenRead(path);
                return zip.Entries.Count > 0;
            }
            catch (Exception ex)
            {
                Log("IsValidZip FEHLER:");
                Log(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Replaces each character that the current platform forbids in file names with an
        /// underscore. The forbidden set differs between Windows and other systems.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(invalidChar, '_');
            }

            return value;
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash, so a"b
        /// becomes "a\"b".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Appends one timestamped line per call, opening and closing the file each time. Any
        /// failure is swallowed, so logging can never interrupt the update flow.
        /// </summary>
        private static void Log(string text)
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);

                File.AppendAllText(
                    LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {text}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
