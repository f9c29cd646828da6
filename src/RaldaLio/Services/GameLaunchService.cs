/*
 * Starts the game client from an install folder. It checks that the folder and binary exist, adds
 * execute permission off Windows, rewrites the existing settings.json with login and server
 * values, then starts the process with the install folder as its data path. After two seconds it
 * throws with the exit code and captured output if the client has already quit. Otherwise it
 * returns and leaves the client running.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using RaldaLio.Models;

namespace RaldaLio.Services;

public class GameLaunchService
{
    public async Task LaunchAsync(
        string installPath,
        string gameExecutableName,
        string username,
        string password,
        GameServerConfig serverConfig)
    {
        if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
        {
            throw new DirectoryNotFoundException("Installationsordner wurde nicht gefunden.");
        }

        // The name may contain a subfolder, such as "x-linux/bin", so classicUoDir can be a child
        // of installPath. settings.json is then looked up there.
        var gameExePath = Path.Combine(installPath, gameExecutableName);

        if (!File.Exists(gameExePath))
        {
            throw new FileNotFoundException($"Spieldatei nicht gefunden: {gameExecutableName}", gameExePath);
        }

        var classicUoDir = Path.GetDirectoryName(gameExePath) ?? installPath;

        // Both steps run before Process.Start. Without execute permission a Unix start fails, and
        // the settings must be on disk before the client reads them.
        EnsureExecutable(gameExePath);
        EnsureClassicUOSettings(classicUoDir, username, password, installPath, serverConfig);

        var processInfo = new ProcessStartInfo
        {
            FileName = gameExePath,
            WorkingDirectory = classicUoDir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false
        };

        // Mit ArgumentList wird der Pfad als einzelnes Argument übergeben,
        // auch wenn er Leerzeichen enthält.
        processInfo.ArgumentList.Add("-uopath");
        // The same installPath is also written into settings.json as ultimaonlinedirectory, so the
        // argument and the file agree.
        processInfo.ArgumentList.Add(installPath);

        // Client-Ausgabe mitschneiden und kurz beobachten, ob der Prozess sofort
        // wieder beendet wird; nur dann einen Fehler melden.
        var process = Process.Start(processInfo) ?? throw new InvalidOperationException("Der Spielprozess konnte nicht gestartet werden.");

        var clientOutput = new StringBuilder();
        var clientOutputLock = new object();

        // This handler serves both stdout and stderr on background threads, hence the lock around
        // the shared builder. Empty lines and the final null at end of stream are skipped.
        void CaptureClientOutput(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            lock (clientOutputLock)
            {
                clientOutput.AppendLine(e.Data);
            }
        }

        process.OutputDataReceived += CaptureClientOutput;
        process.ErrorDataReceived += CaptureClientOutput;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The grace period is fixed. A client that quits within two seconds is reported; one that
        // fails later is not.
        await Task.Delay(TimeSpan.FromSeconds(2));

        if (process.HasExited)
        {
            string trimmedOutput;

            lock (clientOutputLock)
            {
                trimmedOutput = clientOutput.ToString().Trim();
            }

            var outputDiagnostics = string.IsNullOrEmpty(trimmedOutput)
                ? "keine Ausgabe vom Client erhalten"
                : trimmedOutput;

            throw new InvalidOperationException(
                $"Der Client wurde gestartet, hat sich aber sofort wieder beendet (Exit-Code {process.ExitCode}). " +
                "Mögliche Ursachen: eine unvollständige Installation (bitte zuerst updaten), beschädigte settings.json " +
                $"oder ein Virenscanner blockiert die Datei. Client-Ausgabe: {outputDiagnostics}"
            );
        }

        // Der Launcher bleibt offen, die Client-Ausgabe wird nicht mehr mitgeschnitten.
        // Das asynchrone Lesen läuft weiter, damit der Client nicht an vollen Pipes hängen bleibt.
        process.OutputDataReceived -= CaptureClientOutput;
        process.ErrorDataReceived -= CaptureClientOutput;
    }

    /// <summary>
    /// Adds execute bits for user, group and other while keeping the existing bits. For example,
    /// mode 644 becomes 755.
    /// </summary>
    private static void EnsureExecutable(string gameExePath)
    {
        if (OperatingSystem.IsWindows() || !File.Exists(gameExePath))
        {
            return;
        }

        var mode = File.GetUnixFileMode(gameExePath);
        File.SetUnixFileMode(
            gameExePath,
            mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute
        );
    }

    /// <summary>
    /// Aktualisiert die bereits in der ClassicUO-Installation liegende settings.json
    /// mit den Zugangsdaten und dem UO-Datenordner, bevor das Spiel startet.
    /// </summary>
    private static void EnsureClassicUOSettings(
        string classicUoDir,
        string username,
        string password,
        string uoDataPath,
        GameServerConfig serverConfig)
    {
        var settingsPath = Path.Combine(classicUoDir, "settings.json");

        if (!File.Exists(settingsPath))
        {
            throw new FileNotFoundException(
                "ClassicUO settings.json fehlt.",
                settingsPath
            );
        }

        var settingsRaw = File.ReadAllText(settingsPath);

        // Values arrive as JsonElement, so keys the launcher does not set are written back
        // unchanged. A file containing only null yields an empty dictionary, and malformed JSON
        // throws and aborts the launch.
        var settings = JsonSerializer.Deserialize<Dictionary<string, object?>>(settingsRaw)
            ?? new Dictionary<string, object?>();

        // These keys are overwritten on every launch, so any change made to them outside the
        // launcher is replaced.
        settings["username"] = username ?? "";
        settings["password"] = EncryptForClassicUo(password ?? "");
        settings["ultimaonlinedirectory"] = uoDataPath;
        settings["profilespath"] = Path.Combine(classicUoDir, "Data", "Profiles");
        settings["ip"] = serverConfig.Ip;
        settings["port"] = serverConfig.Port;
        settings["clientversion"] = serverConfig.ClientVersion;
        settings["lastservernum"] = serverConfig.ServerNum;
        settings["last_server_name"] = serverConfig.ServerName;
        settings["lang"] = serverConfig.Language;
        settings["encryption"] = serverConfig.Encryption;

        // CharLogPlugin gehört immer zu einer Garnera-Installation, auch wenn
        // die Datei von einem Vorgänger-Updater/-Installer stammt. Historische
        // settings.json-Dateien können "plugins": null enthalten.
        var plugins = new List<string>();
        // Keeps existing entries that are non-blank strings. A missing, null or non-array value
        // starts from an empty list, and non-string entries are dropped.
        if (settings.TryGetValue("plugins", out var pluginsRaw) &&
            pluginsRaw is JsonElement pluginsElement &&
            pluginsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in pluginsElement.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var pluginName = entry.GetString();
                if (!string.IsNullOrWhiteSpace(pluginName))
                {
                    plugins.Add(pluginName);
                }
            }
        }

        // The case-insensitive check means an entry such as "charlogplugin.dll" is not duplicated.
        if (!plugins.Contains("CharLogPlugin.dll", StringComparer.OrdinalIgnoreCase))
        {
            plugins.Add("CharLogPlugin.dll");
        }

        settings["plugins"] = plugins;

        var updatedSettings = JsonSerializer.Serialize(
            settings,
            new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }
        );

        File.WriteAllText(settingsPath, updatedSettings);
    }

    /// <summary>
    /// ClassicUO-Konvention: "1-" + pro Zeichen charValue ^ machineNameValue im Hex.
    /// </summary>
    private static string EncryptForClassicUo(string password)
    {
        // An empty password gives an empty string without the prefix. So does an empty machine
        // name, whatever the password.
        if (string.IsNullOrEmpty(password))
        {
            return string.Empty;
        }

        var machine = Environment.MachineName;
        if (string.IsNullOrEmpty(machine))
        {
            return string.Empty;
        }

        // Encoding.ASCII replaces each non-ASCII character with '?', so such characters are stored
        // as '?'.
        var bytes = Encoding.ASCII.GetBytes(password);
        var result = new StringBuilder(bytes.Length * 2 + 2);
        result.Append("1-");

        var keyIndex = 0;
        foreach (var inputByte in bytes)
        {
            // With machine "AB" and password "xyz": 0x78^0x41 gives 39 and 0x79^0x42 gives 3B. The
            // key then wraps back to 'A', and 0x7A^0x41 gives 3B, for "1-393B3B". Because the key
            // is the machine name, the result differs between machines.
            result.Append(((byte)(inputByte ^ machine[keyIndex])).ToString("X2"));
            keyIndex = (keyIndex + 1) % machine.Length;
        }

        return result.ToString();
    }
}
