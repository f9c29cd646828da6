using System.Text.Json.Serialization;

namespace RaldaLio.Models;

public class LauncherLoginResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName("account")]
    public LauncherAccount? Account { get; set; }
}
