/*
 * Immutable records describe speed-test targets, submitted and stored test results, and public
 * plans; init-only properties mean values are set at construction and copied with changes through
 * with-expressions.
 */
namespace ElroRen.Core.Models;

public sealed record SpeedTarget
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Type { get; init; } = "";
    public string? Country { get; init; }
    public string DownUrl { get; init; } = "";
    public string UpUrl { get; init; } = "";
    public string PingUrl { get; init; } = "";
}

/// <summary>
/// Every measurement is nullable, so a result can be sent with any of ping, jitter, download or
/// upload left unset.
/// </summary>
public sealed record SpeedResultSubmit
{
    public string TargetKey { get; init; } = "";
    public string? TargetLabel { get; init; }
    public double? PingMs { get; init; }
    public double? JitterMs { get; init; }
    public double? DownMbps { get; init; }
    public double? UpMbps { get; init; }
    public string? NetworkType { get; init; }
    public string? Operator { get; init; }
    public string ClientTs { get; init; } = "";
}

public sealed record SpeedHistoryItem
{
    public string Id { get; init; }
    public string TargetKey { get; init; }
    public string TargetLabel { get; init; }
    public double? PingMs { get; init; }
    public double? JitterMs { get; init; }
    public double? DownMbps { get; init; }
    public double? UpMbps { get; init; }
    public string? NetworkType { get; init; }
    public string? Operator { get; init; }
    public string? ClientTs { get; init; }
    public string CreatedAt { get; init; }
}

public sealed record PublicPlan
{
    public string Id { get; init; } = "";
    public string Slug { get; init; } = "";
    public string PeriodLabel { get; init; } = "";
    public int Months { get; init; }
    public int? DurationDays { get; init; }
    public long MonthlyPriceKop { get; init; }
    public int? MaxDevices { get; init; }
    public long? BaselineMonthlyPriceKop { get; init; }
    public bool Popular { get; init; }
    public int SortOrder { get; init; }

    /// <summary>
    /// Months below one count as one. With MonthlyPriceKop 500, a plan with Months 0 totals 500,
    /// while Months 3 totals 1500.
    /// </summary>
    public long TotalPriceKop => MonthlyPriceKop * Math.Max(1, Months);
    /// <summary>
    /// True only when MaxDevices is exactly 1; a null limit yields false.
    /// </summary>
    public bool IsSolo => MaxDevices == 1;
}
