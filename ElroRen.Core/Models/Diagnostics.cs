/*
 * Defines the JSON shapes for a diagnostics batch and its reply, using System.Text.Json with
 * snake_case keys fixed by JsonPropertyName attributes. A batch holds optional lists of discrete
 * events and numeric samples. The reply carries an ok flag and optional event and sample counts.
 */
using System.Text.Json.Serialization;

namespace ElroRen.Core.Models;

public sealed record DiagnosticsBatch
{
    [JsonPropertyName("events")]
    public List<DiagnosticEvent>? Events { get; init; }

    [JsonPropertyName("samples")]
    public List<DiagnosticSample>? Samples { get; init; }
}

public sealed record DiagnosticEvent
{
    /// <summary>
    /// Marked non-null with null!, yet a payload without "type" deserializes it as null.
    /// </summary>
    [JsonPropertyName("type")]
    public string EventType { get; init; } = null!;

    [JsonPropertyName("server_slug")]
    public string? ServerSlug { get; init; }

    [JsonPropertyName("protocol")]
    public string? Protocol { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("network_type")]
    public string? NetworkType { get; init; }

    [JsonPropertyName("operator")]
    public string? Operator { get; init; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    /// <summary>
    /// Kept as a raw string, so its format is neither parsed nor checked here.
    /// </summary>
    [JsonPropertyName("client_ts")]
    public string? ClientTs { get; init; }

    /// <summary>
    /// Values must be JSON strings, since System.Text.Json by default rejects numbers or objects
    /// for a Dictionary of strings.
    /// </summary>
    [JsonPropertyName("meta")]
    public Dictionary<string, string>? Meta { get; init; }
}

public sealed record DiagnosticSample
{
    [JsonPropertyName("server_slug")]
    public string? ServerSlug { get; init; }

    [JsonPropertyName("protocol")]
    public string? Protocol { get; init; }

    /// <summary>
    /// Nullable measurements let a missing reading stay distinct from a real zero.
    /// </summary>
    [JsonPropertyName("latency_ms")]
    public long? LatencyMs { get; init; }

    [JsonPropertyName("rx_bytes")]
    public long? RxBytes { get; init; }

    [JsonPropertyName("tx_bytes")]
    public long? TxBytes { get; init; }

    [JsonPropertyName("handshake_age_sec")]
    public long? HandshakeAgeSec { get; init; }

    [JsonPropertyName("network_type")]
    public string? NetworkType { get; init; }

    [JsonPropertyName("operator")]
    public string? Operator { get; init; }

    [JsonPropertyName("client_ts")]
    public string? ClientTs { get; init; }
}

public sealed record DiagnosticsBatchResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    /// <summary>
    /// These counts stay null whenever the reply omits them.
    /// </summary>
    [JsonPropertyName("events")]
    public int? Events { get; init; }

    [JsonPropertyName("samples")]
    public int? Samples { get; init; }
}
