/*
 * Test fixtures that build subscriptions and snapshots around one fixed Now, so that every time
 * left, deadline and alert key in the app tests is reproducible.
 */
using ElroRen.App.Services;
using ElroRen.Core.Models;

namespace ElroRen.Tests.App;

/// <summary>Подписки и снимки относительно одного неподвижного «сейчас».</summary>
internal static class Subs
{
    public static readonly DateTimeOffset Now = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Times are written in the round-trip ISO 8601 form.
    /// </summary>
    public static string At(TimeSpan fromNow) => (Now + fromNow).ToString("O");

    public static ActiveSubscription Active(bool trial, TimeSpan left, string id = "s1") => new()
    {
        Id = id,
        Status = "active",
        EndAt = At(left),
        IsTrialFlag = trial,
        Plan = new PlanInfo { Slug = trial ? "trial" : "m1", PeriodLabel = trial ? "Пробный" : "1 месяц" },
    };

    /// <summary>
    /// The third argument true marks an answered snapshot: with both parts null it gives Never,
    /// unlike SubscriptionSnapshot.None, which is Unknown.
    /// </summary>
    public static SubscriptionSnapshot Of(ActiveSubscription current) => new(current, null, true);

    public static LastEndedSubscription Ended(bool trial, TimeSpan ago) => new() { EndAt = At(-ago), WasTrial = trial };

    public static SubscriptionSnapshot EndedSnapshot(bool trial, TimeSpan ago) => new(null, Ended(trial, ago), true);
}
