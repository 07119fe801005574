/*
 * Immutable records for account, acknowledgement and subscription data, bound through
 * System.Text.Json. ActiveSubscription computes display and status values from its raw fields, and
 * JsonIgnore keeps those computed values out of serialization. SubscriptionWrap holds an optional
 * current subscription and an optional last ended one.
 */
using System;
using System.Text.Json.Serialization;

namespace ElroRen.Core.Models;

public sealed record MeResponse
{
    public string Id { get; init; } = "";
    public string Email { get; init; } = "";
    public string? Name { get; init; }
    public string? Role { get; init; }
}

public sealed record GenericOk
{
    public bool Ok { get; init; } = true;
    public string? Message { get; init; }
}

public sealed record SubscriptionWrap
{
    public ActiveSubscription? Subscription { get; init; }
    public LastEndedSubscription? LastEnded { get; init; }
}

public sealed record ActiveSubscription
{
    public const string TrialPlanSlug = "trial";

    public string Id { get; init; } = "";
    public string Status { get; init; } = "";
    public PlanInfo? Plan { get; init; }
    public string? StartAt { get; init; }
    public string? EndAt { get; init; }
    public string? PaymentProvider { get; init; }
    /// <summary>
    /// JSON "isTrial" binds here, leaving the name IsTrial free for the computed property.
    /// </summary>
    [JsonPropertyName("isTrial")]
    public bool? IsTrialFlag { get; init; }

    [JsonIgnore]
    public string PlanName => Plan?.PeriodLabel ?? Plan?.Slug ?? "";

    [JsonIgnore]
    public string? ExpiresAt => EndAt;

    /// <summary>
    /// Matching ignores case, so "Active" counts; the empty default is false.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsTrial =>
        IsTrialFlag ??
        (string.Equals(PaymentProvider, TrialPlanSlug, StringComparison.OrdinalIgnoreCase) ||
         string.Equals(Plan?.Slug, TrialPlanSlug, StringComparison.OrdinalIgnoreCase));
}

public sealed record LastEndedSubscription
{
    public string PlanLabel { get; init; } = "";
    public string? EndAt { get; init; }
    public bool WasTrial { get; init; }
}

public sealed record PlanInfo
{
    public string? Id { get; init; }
    public string? Slug { get; init; }
    public string? PeriodLabel { get; init; }
    public int? Months { get; init; }
}
