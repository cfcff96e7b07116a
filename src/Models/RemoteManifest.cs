/*
 * Maps the server's snake_case update manifest onto objects: the package version and full-archive
 * details, plus one entry per file with its path, byte size and SHA-256 hash.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorsaTia.Models;

public sealed class RemoteManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("generated_at")]
    public string GeneratedAt { get; set; } = string.Empty;

    [JsonPropertyName("full_url")]
    public string FullUrl { get; set; } = string.Empty;

    [JsonPropertyName("full_size")]
    public long FullSize { get; set; }

    [JsonPropertyName("full_sha256")]
    public string FullSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list, so a manifest without a files key still deserializes with no
    /// entries.
    /// </summary>
    [JsonPropertyName("files")]
    public List<ManifestFileEntry> Files { get; set; } = [];
}

public sealed class ManifestFileEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}
