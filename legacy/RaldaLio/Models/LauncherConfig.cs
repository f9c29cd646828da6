/*
 * Holds launcher configuration read from JSON, mapping camelCase keys to properties. Each string
 * defaults to empty except the game executable name, and the nested server settings start as a new
 * object rather than null.
 */
using System.Text.Json.Serialization;

namespace RaldaLio.Models
{
    public class LauncherConfig
    {
        [JsonPropertyName("apiBaseUrl")]
        public string ApiBaseUrl { get; set; } = string.Empty;

        [JsonPropertyName("manifestUrl")]
        public string ManifestUrl { get; set; } = string.Empty;

        [JsonPropertyName("gameExe")]
        public string GameExe { get; set; } = "ClassicUO.exe";

        [JsonPropertyName("launcherUpdateUrl")]
        public string LauncherUpdateUrl { get; set; } = string.Empty;

        [JsonPropertyName("gameServer")]
        public GameServerConfig GameServer { get; set; } = new();
    }
}
