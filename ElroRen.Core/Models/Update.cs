/*
 * Describes an app release as a JSON record, with the download location, SHA-256 hash, size and
 * mandatory flag.
 */
using System.Text.Json.Serialization;

namespace ElroRen.Core.Models;

public sealed record AppVersionInfo
{
    [JsonPropertyName("version_code")]
    public int VersionCode { get; init; }

    [JsonPropertyName("version_name")]
    public string VersionName { get; init; } = "";

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; init; } = "";

    /// <summary>
    /// Missing string fields default to empty rather than null.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; init; }

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; init; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; init; }

    /// <summary>
    /// Null when the JSON gives no minimum.
    /// </summary>
    [JsonPropertyName("min_version_code")]
    public int? MinVersionCode { get; init; }
}
