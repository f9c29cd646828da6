using System.Text.Json.Serialization;

namespace RaldaLio.Models;

public class PatchFileEntry
{
    /// <summary>
    /// Relative to the installation folder, with "/" as separator.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}
