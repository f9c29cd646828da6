using System.Text.Json.Serialization;

namespace RaldaLio.Models;

public class LauncherAccount
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Any value other than 0 means the account is blocked.
    /// </summary>
    [JsonPropertyName("blocked")]
    public int Blocked { get; set; }

    [JsonPropertyName("roles")]
    public List<string> Roles { get; set; } = new();
}
