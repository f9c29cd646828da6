/*
 * Loads launcher-config.json from the application's base directory into a LauncherConfig. A
 * missing file, blank content or a null deserialisation result each becomes an exception, so
 * callers get either a non-null config or an error.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using RaldaLio.Models;

namespace RaldaLio.Services
{
    public class ConfigService
    {
        private readonly string _configPath;

        public ConfigService()
        {
            // The path is resolved against the application's base directory, not the current
            // working directory.
            _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-config.json");
        }

        public async Task<LauncherConfig> LoadAsync()
        {
            if (!File.Exists(_configPath))
            {
                throw new FileNotFoundException("launcher-config.json wurde nicht gefunden.", _configPath);
            }

            var json = await File.ReadAllTextAsync(_configPath);

            // Blank content is caught here so an empty file gives a clear message instead of a
            // JSON parse error.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new Exception("launcher-config.json ist leer.");
            }

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var config = JsonSerializer.Deserialize<LauncherConfig>(json, options);

            // A file containing only the literal null deserialises to null, which this check
            // rejects.
            if (config == null)
            {
                throw new Exception("launcher-config.json konnte nicht gelesen werden.");
            }

            return config;
        }
    }
}
