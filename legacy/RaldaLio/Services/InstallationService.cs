/*
 * Checks whether a game install folder is set, exists and holds the executable, and writes
 * per-user registry values that point at the UO data folder. The check methods are independent of
 * each other and return false rather than throwing. RegisterUltimaOnlineForCurrentUser validates
 * the folder and then writes the same set of values under two registry paths through
 * WriteUoRegistryKey.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace RaldaLio.Services
{
    public class InstallationService
    {
        public bool IsInstallPathConfigured(string installPath)
        {
            // This only checks that a value is set; the folder itself may still be missing.
            return !string.IsNullOrWhiteSpace(installPath);
        }

        public bool DirectoryExists(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);
        }

        public bool IsInstallationValid(string installPath, string gameExecutableName)
        {
            if (string.IsNullOrWhiteSpace(installPath))
            {
                return false;
            }

            if (!Directory.Exists(installPath))
            {
                return false;
            }

            var gamePath = Path.Combine(installPath, gameExecutableName);

            if (!File.Exists(gamePath))
            {
                return false;
            }

            return true;
        }

        public bool IsDirectoryEmpty(string installPath)
        {
            // A missing folder counts as empty.
            if (!Directory.Exists(installPath))
            {
                return true;
            }

            // Any file or subfolder makes the folder non-empty, and Any stops the enumeration at
            // the first entry found.
            return !Directory.EnumerateFileSystemEntries(installPath).Any();
        }

        public string GetGameExecutablePath(string installPath, string gameExecutableName)
        {
            // This is a plain path join with no existence check.
            return Path.Combine(installPath, gameExecutableName);
        }

        /// <summary>
        /// Setzt die UO-Registry-Eintraege des aktuellen Benutzers auf den Datenpfad des Launchers.
        /// </summary>
        public void RegisterUltimaOnlineForCurrentUser(string uoDataPath)
        {
            if (string.IsNullOrWhiteSpace(uoDataPath) || !Directory.Exists(uoDataPath))
            {
                throw new DirectoryNotFoundException("UO-Datenordner wurde nicht gefunden: " + uoDataPath);
            }

            WriteUoRegistryKey(Registry.CurrentUser, @"SOFTWARE\Origin Worlds Online\Ultima Online\1.0", uoDataPath);
            // The same values are also written under the WOW6432Node path, so both registry views
            // under the current user hold the data path.
            WriteUoRegistryKey(Registry.CurrentUser, @"SOFTWARE\WOW6432Node\Origin Worlds Online\Ultima Online\1.0", uoDataPath);
        }

        private static void WriteUoRegistryKey(RegistryKey root, string keyName, string uoDataPath)
        {
            // CreateSubKey opens the key if it exists and creates any missing levels otherwise.
            using var key = root.CreateSubKey(keyName, writable: true);

            if (key == null)
            {
                throw new InvalidOperationException("Registry-Key konnte nicht erstellt werden: " + keyName);
            }

            var clientPath = Path.Combine(uoDataPath, "client.exe");
            var uoPath = Path.Combine(uoDataPath, "uo.exe");
            var patchPath = Path.Combine(uoDataPath, "uopatch.exe");

            // Each executable value falls back to the folder path itself when its file is missing.
            key.SetValue("ExePath", File.Exists(clientPath) ? clientPath : uoDataPath, RegistryValueKind.String);
            key.SetValue("InstCDPath", uoDataPath, RegistryValueKind.String);
            key.SetValue("PatchExePath", File.Exists(patchPath) ? patchPath : uoDataPath, RegistryValueKind.String);

            // StartExePath prefers uo.exe, then client.exe, and falls back to the folder when
            // neither file exists.
            key.SetValue(
                "StartExePath",
                File.Exists(uoPath) ? uoPath : (File.Exists(clientPath) ? clientPath : uoDataPath),
                RegistryValueKind.String);

            key.SetValue("Upgraded", "Yes", RegistryValueKind.String);
        }
    }
}
