/*
 * JSON shape of the update manifest, bound by camelCase property names. UpdateChecker reads
 * Version, and UpdateInstaller uses DownloadUrl, FileName, Sha256 and SizeBytes. Missing strings
 * default to empty, which both treat as absent.
 */
using System.Text.Json.Serialization;

namespace BrareNor.Agent.Service.Update;

public class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("publishedAt")]
    public DateTime PublishedAt { get; set; }

    [JsonPropertyName("minSupported")]
    public string MinSupported { get; set; } = string.Empty;
}
