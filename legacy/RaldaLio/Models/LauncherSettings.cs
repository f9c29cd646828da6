/*
 * Per-user launcher preferences stored as JSON under camelCase keys. Every value defaults to empty
 * or false, so a new instance means no stored settings.
 */
using System.Text.Json.Serialization;

namespace RaldaLio.Models
{
    public class LauncherSettings
    {
        [JsonPropertyName("installPath")]
        public string InstallPath { get; set; } = string.Empty;

        [JsonPropertyName("lastUsername")]
        public string LastUsername { get; set; } = string.Empty;

        [JsonPropertyName("encryptedToken")]
        public string EncryptedToken { get; set; } = string.Empty;

        [JsonPropertyName("autoLogin")]
        public bool AutoLogin { get; set; } = false;
    }
}
