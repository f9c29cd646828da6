/*
 * JSON-bound launcher configuration: API and manifest URLs, the game executable name, a launcher
 * update URL and game server settings, with keys fixed by attributes. ResolvedGameExe passes
 * GameExe through GameExecutableResolver on every read.
 */
using System.Text.Json.Serialization;

namespace RaldaLio.Models;

public class LauncherConfig
{
    [JsonPropertyName("apiBaseUrl")]
    public string ApiBaseUrl { get; set; } = string.Empty;

    [JsonPropertyName("manifestUrl")]
    public string ManifestUrl { get; set; } = string.Empty;

    /// <summary>
    /// Ignored by JSON, so only the raw GameExe name is written and read back.
    /// </summary>
    [JsonIgnore]
    public string ResolvedGameExe => GameExecutableResolver.Resolve(GameExe);

    [JsonPropertyName("gameExe")]
    public string GameExe { get; set; } = "ClassicUO.exe";

    [JsonPropertyName("launcherUpdateUrl")]
    public string LauncherUpdateUrl { get; set; } = string.Empty;

    [JsonPropertyName("gameServer")]
    public GameServerConfig GameServer { get; set; } = new();
}
