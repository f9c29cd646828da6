/*
 * Per-user launcher state kept by SettingsService in settings.json: install path, last username,
 * auto-login flag and two stored credential strings, each string defaulting to empty rather than
 * null.
 */
using System.Text.Json.Serialization;

namespace RaldaLio.Models;

public class LauncherSettings
{
    [JsonPropertyName("installPath")]
    public string InstallPath { get; set; } = string.Empty;

    [JsonPropertyName("lastUsername")]
    public string LastUsername { get; set; } = string.Empty;

    [JsonPropertyName("autoLogin")]
    public bool AutoLogin { get; set; }

    [JsonPropertyName("encryptedToken")]
    public string EncryptedToken { get; set; } = string.Empty;

    [JsonPropertyName("encryptedPassword")]
    public string EncryptedPassword { get; set; } = string.Empty;
}
