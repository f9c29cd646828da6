/*
 * Loads and saves LauncherSettings as JSON in settings.json under the platform app-data directory.
 * LoadAsync hands back defaults when the file is absent, blank, the literal null, or when any
 * exception occurs. SaveAsync creates the directory if needed, writes indented JSON over the whole
 * file and lets exceptions reach the caller.
 */
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using RaldaLio.Models;

namespace RaldaLio.Services;

public class SettingsService
{
    private readonly string _settingsDirectory;
    private readonly string _settingsFilePath;

    public SettingsService()
    {
        _settingsDirectory = PlatformPaths.AppDataDirectory;
        _settingsFilePath = Path.Combine(_settingsDirectory, "settings.json");
    }

    public async Task<LauncherSettings> LoadAsync()
    {
        try
        {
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

            // Case-insensitive matching also binds keys such as "InstallPath"; JSON null
            // deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<LauncherSettings>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new LauncherSettings();
        }
        catch
        {
            // Malformed JSON or an I/O error also ends here, so bad settings read as defaults
            // until the next save replaces the file.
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
