/*
 * Reads and writes launcher settings as a JSON file in a RaldaLio folder under the roaming
 * application data directory. Loading never throws: a missing, blank, unreadable or malformed file
 * yields a default settings object. Saving lets I/O and serialization errors reach the caller, and
 * it replaces the whole file each time.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using RaldaLio.Models;

namespace RaldaLio.Services
{
    public class SettingsService
    {
        private readonly string _settingsDirectory;
        private readonly string _settingsFilePath;

        public SettingsService()
        {
            _settingsDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RaldaLio");

            _settingsFilePath = Path.Combine(_settingsDirectory, "settings.json");
        }

        public async Task<LauncherSettings> LoadAsync()
        {
            try
            {
                // The folder is created even on a read. If creating it fails, the catch below
                // still returns defaults.
                if (!Directory.Exists(_settingsDirectory))
                {
                    Directory.CreateDirectory(_settingsDirectory);
                }

                if (!File.Exists(_settingsFilePath))
                {
                    return new LauncherSettings();
                }

                var json = await File.ReadAllTextAsync(_settingsFilePath);

                if (string.IsNullOrWhiteSpace(json))
                {
                    return new LauncherSettings();
                }

                // Case-insensitive matching also accepts keys such as InstallPath alongside the
                // attribute names. A literal JSON null deserializes to null and is replaced by
                // defaults.
                return JsonSerializer.Deserialize<LauncherSettings>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new LauncherSettings();
            }
            catch
            {
                return new LauncherSettings();
            }
        }

        public async Task SaveAsync(LauncherSettings settings)
        {
            if (!Directory.Exists(_settingsDirectory))
            {
                Directory.CreateDirectory(_settingsDirectory);
            }

            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            await File.WriteAllTextAsync(_settingsFilePath, json);
        }
    }
}
