using System.Collections.Generic;

namespace ElroRen.Core.Models
{
    // POST /diagnostics/batch, GET /app/version.

    public sealed record class DiagnosticLog(
        DiagSeverity Level = DiagSeverity.Info,
        string Message = "",
        string? Area = null,
        string? ServerId = null,
        long? Ts = null,
        string? Session = null,
        string? Category = null,
        object? Meta = null,
        object? Details = null
    );

    public sealed record class DiagnosticsBatch(List<DiagnosticLog> Logs);

    public sealed record class AppVersionInfo(
        string Platform = "",
        string Version = "",
        int VersionCode = 0,
        string MinVersion = "",
        int MinVersionCode = 0,
        bool ForceUpdate = false,
        string? DownloadUrl = null,
        string? Notes = null
    );

    /// <summary>POST /diagnostics/batch response.</summary>
    public sealed record class DiagnosticsBatchResponse(bool Saved = false, object? Device = null);
}
