using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NeoLauncher;

/// <summary>
/// Item representing a single client file to be patched / validated.
/// </summary>
public class PatchItem
{
    /// <summary>
    /// Property names are mapped to lowercase JSON keys; a missing key leaves the default shown.
    /// </summary>
    [JsonPropertyName("filename")]
    public string Filename { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = "file";
}

/// <summary>
/// Patch manifest configuration containing build identifiers, latest version, and full file list.
/// </summary>
public class PatchManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0.0";

    [JsonPropertyName("build")]
    public int Build { get; set; } = 42;

    [JsonPropertyName("news")]
    public string News { get; set; } = string.Empty;

    [JsonPropertyName("files")]
    public List<PatchItem> Files { get; set; } = new List<PatchItem>();
}
