/*
 * Starts the game client from an install folder after rewriting its settings.json with the current
 * login, data path and target server. LaunchAsync first validates the folder and executable, then
 * calls EnsureClassicUOSettings, which uses EncryptForClassicUo for the password. It then starts
 * the process with the install folder passed as -uopath. Finally it waits two seconds and throws
 * if the process has already exited, so an immediate crash surfaces as an error rather than a
 * silent return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RaldaLio.Models;

namespace RaldaLio.Services
{
    public class GameLaunchService
    {
        public async Task LaunchAsync(string installPath, string gameExecutableName, string username, string password, GameServerConfig serverConfig)
        {
            if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
            {
                throw new DirectoryNotFoundException("Installationsordner wurde nicht gefunden.");
            }

            // If gameExecutableName contains a subfolder, the settings folder derived from exePath
            // below differs from installPath.
            var exePath = Path.Combine(installPath, gameExecutableName);

            if (!File.Exists(exePath))
            {
                throw new FileNotFoundException("Spieldatei nicht gefunden: " + gameExecutableName, exePath);
            }

            // Im Ordner der Spieldatei liegt die settings.json.
            var classicUoDir = Path.GetDirectoryName(exePath) ?? installPath;

            // ClassicUO-Settings setzen: Ziel-IP/Port sowie Benutzername und Passwort aus der Konfiguration/Anmeldung.
            EnsureClassicUOSettings(classicUoDir, username, password, installPath, serverConfig);

            // The executable is started directly rather than through the shell, and none of its
            // streams are redirected, so the client's output is not captured.
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                // WorkingDirectory ist der Ordner der Spieldatei.
                WorkingDirectory = classicUoDir,
                UseShellExecute = false,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
                RedirectStandardInput = false
            };

            // Daten-Ordner explizit als UO-Pfad uebergeben, als eigenes Argument.
            startInfo.ArgumentList.Add("-uopath");
            // ArgumentList passes each entry as a single argument, so an install path containing
            // spaces reaches the client intact.
            startInfo.ArgumentList.Add(installPath);

            // Disposing releases only the Process handle when LaunchAsync returns; the client
            // itself keeps running.
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                throw new InvalidOperationException("Der Spielprozess konnte nicht gestartet werden.");
            }

            // Kurz warten und pruefen, ob der Client direkt wieder beendet wurde.
            await Task.Delay(2000);
            // Only an exit within the first two seconds is detected; a later crash is not reported
            // here.
            if (process.HasExited)
            {
                throw new InvalidOperationException(
                    $"Der Client wurde gestartet, hat sich aber sofort wieder beendet (Exit-Code {process.ExitCode}). " +
                    "Mögliche Ursachen: eine unvollständige Installation (bitte zuerst updaten), beschädigte settings.json oder ein Virenscanner blockiert die Datei.");
            }
        }

        // Schreibt Login-Account (Name/Passwort), Ziel (IP/Port) und UO-Datenpfad in die settings.json.
        private static void EnsureClassicUOSettings(string classicUoDir, string username, string password, string uoDataPath, GameServerConfig serverConfig)
        {
            // The file must already exist; this method updates it and never creates it.
            var settingsPath = Path.Combine(classicUoDir, "settings.json");
            if (!File.Exists(settingsPath))
            {
                throw new FileNotFoundException("ClassicUO settings.json fehlt.", settingsPath);
            }

            var json = File.ReadAllText(settingsPath);
            // Deserialising into object values keeps every existing key, with values as
            // JsonElement, so unrelated settings are written back unchanged. A null document
            // becomes an empty dictionary.
            var settings = JsonSerializer.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();

            // Launcher-Anmeldedaten uebernehmen, das Passwort im ClassicUO-Format.
            settings["username"] = username ?? "";
            // A null or empty password is stored as an empty string.
            settings["password"] = EncryptForClassicUo(password ?? "");

            // UO-Datenpfad aktuell halten.
            settings["ultimaonlinedirectory"] = uoDataPath;
            // Profiles are placed under Data/Profiles next to the executable.
            settings["profilespath"] = Path.Combine(classicUoDir, "Data", "Profiles");

            // Ziel-Server aus der Konfiguration ueberschreiben.
            settings["ip"] = serverConfig.Ip;
            settings["port"] = serverConfig.Port;
            settings["clientversion"] = serverConfig.ClientVersion;
            settings["lastservernum"] = serverConfig.ServerNum;
            settings["last_server_name"] = serverConfig.ServerName;
            settings["lang"] = serverConfig.Language;
            settings["encryption"] = serverConfig.Encryption;

            // Indented output keeps the file readable and hand-editable after it is rewritten.
            var updatedJson = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(settingsPath, updatedJson);
        }

        // ClassicUO-Konvention: "1-" + pro Zeichen charValue ^ machineNameValue im Hex.
        private static string EncryptForClassicUo(string password)
        {
            // The machine name is the XOR key, so the stored value depends on the computer it was
            // written on.
            var machine = Environment.MachineName;
            // An empty password or machine name yields an empty string, without the "1-" prefix.
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(machine))
            {
                return string.Empty;
            }

            var result = new StringBuilder("1-");
            // ASCII encoding replaces any non-ASCII character with '?' before the XOR.
            var bytes = Encoding.ASCII.GetBytes(password);
            for (var i = 0; i < bytes.Length; i++)
            {
                // Each byte is XORed with the machine-name character at the same index, cycling
                // through the name, and appended as two uppercase hex digits. For example,
                // password "ab" with machine name "XY" gives 0x61^0x58=0x39 and 0x62^0x59=0x3B,
                // producing "1-393B".
                result.Append(((byte)(bytes[i] ^ machine[i % machine.Length])).ToString("X2"));
            }

            return result.ToString();
        }
    }
}
