using ElroRen.Core.Models;

namespace ElroRen.App.Services;

/// <summary>
/// What the user has, where they stand with the server and how much of it
/// is left. Shared by the status banner and the subscription page — both
/// read the same thing, so they say the same thing.
/// </summary>
public static class SubscriptionFormatter
{
    /// <summary>
    /// Same span as SubscriptionAdvice.PaidBannerBefore; changing only one makes the chip and the
    /// banner start on different days.
    /// </summary>
    private const int EndingSoonDays = 3;

    public static string Format(ActiveSubscription sub, DateTimeOffset? now = default)
        => IsTrial(sub)
            ? FormatTrial(sub.EndAt, now ?? DateTimeOffset.UtcNow)
            : "Подписка: " + sub.PlanName + FormatUntil(sub.EndAt);

    /// <summary>
    /// The short right-side status chip: remaining time, with whether to
    /// draw the user's eye. Trials always show their hours without alarm;
    /// paid subscriptions show up only in their last days, and then loudly.
    /// </summary>
    public static (string? Text, bool Soon) Chip(ActiveSubscription sub, DateTimeOffset? now = default)
    {
        var current = now ?? DateTimeOffset.UtcNow;

        // Without a parseable end a trial still shows its bare label and a paid subscription shows
        // nothing.
        if (!TryParseTime(sub.EndAt, out var end))
            return (IsTrial(sub) ? "Пробный" : null, false);

        var left = end - current;

        // A trial already past its end also lands in the "less than an hour" text.
        if (IsTrial(sub))
            return (left < TimeSpan.FromHours(1)
                ? "Пробный · меньше часа"
                : $"Пробный · {(int)left.TotalHours} ч", false);

        if (left > TimeSpan.FromDays(EndingSoonDays))
            return (null, false);

        // Rounded up, with a floor of 1: 2.1 days reads 3, and a passed end (ceiling 0 or below)
        // reads 1.
        var days = Math.Max(1, (int)Math.Ceiling(left.TotalDays));
        return ($"Осталось {days} дн.", true);
    }

    private static bool IsTrial(ActiveSubscription sub) => sub.IsTrial;

    private static string FormatTrial(string? iso, DateTimeOffset now)
    {
        if (!TryParseTime(iso, out var end))
            return "Пробный период";

        var left = end - now;
        return left < TimeSpan.FromHours(1)
            ? "Пробный период: осталось меньше часа"
            : $"Пробный период: осталось {(int)left.TotalHours} ч";
    }

    /// <summary>
    /// Shown in the machine's local time zone.
    /// </summary>
    private static string FormatUntil(string? iso)
        => TryParseTime(iso, out var end) ? $" (до {end.LocalDateTime:dd.MM.yyyy})" : "";

    /// <summary>
    /// The protocol hands over ISO-8601 in UTC. Empty and junk values are
    /// the unknown case — the UI keeps its neutral look for them rather
    /// than showing a date nobody asked for.
    /// </summary>
    private static bool TryParseTime(string? iso, out DateTimeOffset time)
    {
        // Needed because TryParse is skipped for blank input and the out value must still be set.
        time = default;
        return !string.IsNullOrWhiteSpace(iso)
               && DateTimeOffset.TryParse(
                   iso,
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeUniversal,
                   out time);
    }
}
