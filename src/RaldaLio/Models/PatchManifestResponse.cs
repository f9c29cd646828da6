using System.Text.Json.Serialization;

namespace RaldaLio.Models;

public class PatchManifestResponse
{
    /// <summary>
    /// The files are downloaded from this URL plus their relative path.
    /// </summary>
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = string.Empty;

    [JsonPropertyName("files")]
    public List<PatchFileEntry> Files { get; set; } = new();
}
