using System.Text.Json.Serialization;

namespace RaldaLio.Models;

/// <summary>
/// The game server written into the client's settings.json at launch.
/// </summary>
public class GameServerConfig
{
    [JsonPropertyName("ip")]
    public string Ip { get; set; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("clientVersion")]
    public string ClientVersion { get; set; } = string.Empty;

    [JsonPropertyName("serverNum")]
    public int ServerNum { get; set; }

    [JsonPropertyName("serverName")]
    public string ServerName { get; set; } = string.Empty;

    [JsonPropertyName("language")]
    public string Language { get; set; } = string.Empty;

    [JsonPropertyName("encryption")]
    public int Encryption { get; set; }
}
