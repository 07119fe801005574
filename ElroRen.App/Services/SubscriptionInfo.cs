using ElroRen.App.Controls;
using ElroRen.Core.Models;

namespace ElroRen.App.Services;

/// <summary>
/// What the UI knows about the user's subscription right now. The same
/// instance drives the banner, the alerts and the subscription page, so
/// every surface agrees on which state it is in.
///
/// <see cref="Known"/> separates "we have not asked the backend yet"
/// from "the user has no subscription" — the two look identical on the
/// wire but mean opposite things in the UI. Before the first answer the
/// page shows neutral text, after the answer it shows either a
/// subscription or a hero that asks for one.
/// </summary>
public sealed record SubscriptionSnapshot(
    ActiveSubscription? Current,
    LastEndedSubscription? LastEnded,
    bool Known)
{
    public static readonly SubscriptionSnapshot None = new(null, null, false);

    /// <summary>
    /// Unknown wins over everything, so a snapshot not yet answered never reads as ended even with
    /// both records null. Current counts only while IsActive; an inactive Current falls through to
    /// the ended phases.
    /// </summary>
    public SubscriptionPhase Phase => !Known
        ? SubscriptionPhase.Unknown
        : Current is not { IsActive: true }
            ? LastEnded is null
                ? SubscriptionPhase.Never
                : LastEnded.WasTrial
                    ? SubscriptionPhase.EndedTrial
                    : SubscriptionPhase.EndedPaid
            : Current.IsTrial
                ? SubscriptionPhase.Trial
                : SubscriptionPhase.Paid;

    public bool IsActive => Phase is SubscriptionPhase.Trial or SubscriptionPhase.Paid;

    /// <summary>
    /// Never counts as ended, so a running tunnel with no subscription at all still gets the danger
    /// banner. Unknown is neither active nor ended.
    /// </summary>
    public bool IsEnded => Phase is SubscriptionPhase.EndedTrial or SubscriptionPhase.EndedPaid or SubscriptionPhase.Never;

    public DateTimeOffset? EndsAt => SubscriptionAdvice.ParseTime(Current?.EndAt);

    /// <summary>
    /// Null when the end is missing or unparseable; negative once the end has passed.
    /// </summary>
    public TimeSpan? Left(DateTimeOffset now) => EndsAt - now;
}

public sealed record SubscriptionBanner(string Text, string Action, BannerKind Kind);

public sealed record SubscriptionAlert(string Key, string Text);

/// <summary>
/// Everything a surface needs apart from the one fact the user already
/// knows — that they are disconnected. The page states the problem, the
/// button beside it solves it, so repeating either is noise.
/// </summary>
public sealed record EndedHero(string Title, string Detail, string Action);

/// <summary>
/// Decides what the user is told about their subscription and how often.
///
/// The rules are fixed deliberately and nothing reads the clock apart from
/// its <c>now</c> argument, which is what lets them be tested without a
/// subscription, a timer or a screen:
///
/// – A trial that has more than 3 hours left stays silent.
/// – 3 hours before the end a trial says so as a warning with the button
///   that fixes it.
/// – 3 days before the end a paid subscription takes a banner; 1 day
///   before — a toast as well.
/// – A toast carries one event, not one state: once per threshold per
///   subscription for the warnings, once per end for the rest. The caller
///   passes in the keys already shown.
/// </summary>
public static class SubscriptionAdvice
{
    public static readonly TimeSpan TrialWarnBefore = TimeSpan.FromHours(3);
    public static readonly TimeSpan PaidBannerBefore = TimeSpan.FromDays(3);
    public static readonly TimeSpan PaidAlertBefore = TimeSpan.FromDays(1);
    public static readonly TimeSpan EndedAlertWithin = TimeSpan.FromDays(1);
    public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);

    // The floor for the next check, and how long after a threshold or the
    // end the actual status is looked at.
    private static readonly TimeSpan MinDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AfterThreshold = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The page's single hero while there is no subscription to manage.
    /// Before the first answer the page holds neutral text instead, so a
    /// user who does have a subscription never sees this.
    /// </summary>
    public static EndedHero Hero(SubscriptionPhase phase) => phase switch
    {
        SubscriptionPhase.EndedTrial => new EndedHero(
            "Пробный период закончился",
            "Выберите тариф — оплата займёт пару минут",
            "Выбрать тариф"),
        SubscriptionPhase.EndedPaid => new EndedHero(
            "Подписка закончилась",
            "Продлите, чтобы включить защиту",
            "Продлить"),
        _ => new EndedHero(
            "Нет подписки",
            "Выберите тариф, чтобы включить защиту",
            "Выбрать тариф"),
    };

    /// <summary>
    /// The one banner for this moment, if there is anything to say. The
    /// end itself outranks the 3-hour warning: a tunnel that is about to
    /// be torn down needs the loudest possible "renew".
    /// </summary>
    public static SubscriptionBanner? Banner(SubscriptionSnapshot s, DateTimeOffset now, bool tunnelRunning)
    {
        // This check comes before the time checks because an ended subscription has no positive
        // time left and would otherwise get no banner.
        if (tunnelRunning && s.IsEnded)
        {
            return s.Phase == SubscriptionPhase.EndedTrial
                ? new SubscriptionBanner(
                    "Пробный период закончился — VPN скоро отключится",
                    "Выбрать тариф",
                    BannerKind.Danger)
                : new SubscriptionBanner(
                    "Подписка закончилась — VPN скоро отключится",
                    "Продлить",
                    BannerKind.Danger);
        }

        // A missing or passed end gives no warning banner. An ended subscription with the tunnel
        // stopped shows nothing here; the page hero covers it.
        if (s.Left(now) is not { } left || left <= TimeSpan.Zero)
            return null;

        return s.Phase switch
        {
            SubscriptionPhase.Trial when left <= TrialWarnBefore => new SubscriptionBanner(
                "Пробный период закончится " + In(left) + ". Продлите, чтобы VPN не отключился",
                "Выбрать тариф",
                BannerKind.Warning),

            SubscriptionPhase.Paid when left <= PaidBannerBefore => new SubscriptionBanner(
                "Подписка закончится " + InDays(left),
                "Продлить",
                BannerKind.Warning),

            _ => null,
        };
    }

    /// <summary>
    /// The one toast that is due right now, if there is one and it has
    /// not been shown before. The caller remembers what it has shown.
    /// A paid subscription earns one warning toast — the day before it
    /// ends. The banner carries the rest.
    /// </summary>
    public static SubscriptionAlert? DueAlert(
        SubscriptionSnapshot s,
        LastEndedSubscription? ended,
        DateTimeOffset now,
        IReadOnlyCollection<string> shown)
    {
        SubscriptionAlert? alert = null;

        // Any Current, even an inactive one, skips the ended branch, so the ended toast only comes
        // with no Current at all. It reads the ended argument, not s.LastEnded.
        if (s.Current is { } current)
        {
            if (s.Left(now) is { } left && left > TimeSpan.Zero)
            {
                // Keys include the subscription Id, so each subscription gets its own once-only
                // warning.
                if (current.IsTrial && left <= TrialWarnBefore)
                    alert = new SubscriptionAlert(
                        current.Id + ":trial-3h",
                        "Пробный период закончится " + In(left) + ". Продлите, чтобы VPN не отключился.");
                else if (!current.IsTrial && left <= PaidAlertBefore)
                    alert = new SubscriptionAlert(
                        current.Id + ":paid-1d",
                        "Подписка закончится " + In(left) + ". Продлите, чтобы VPN не отключился.");
            }
        }
        else if (s.Known && s.Current is null && ended is { } e &&
                 ParseTime(e.EndAt) is { } endedAt &&
                 now - endedAt <= EndedAlertWithin)
        {
            // Keyed by the end instant in whole seconds, so the same end toasts once and a later
            // end toasts again.
            alert = new SubscriptionAlert(
                $"ended:{endedAt.ToUnixTimeSeconds()}",
                e.WasTrial
                    ? "Пробный период закончился. Выберите тариф — оплата займёт пару минут."
                    : "Подписка закончилась. Продлите, чтобы VPN снова заработал.");
        }

        // Checked last so a toast already shown is dropped, not replaced by a lesser one.
        return alert is null || shown.Contains(alert.Key) ? null : alert;
    }

    /// <summary>
    /// How long until the next look at the actual subscription state: at
    /// the next threshold, or — when one is already behind — right after
    /// the end. <see cref="PollInterval"/> is the ceiling; whatever is
    /// nearer wins.
    /// </summary>
    public static TimeSpan NextCheck(SubscriptionSnapshot s, DateTimeOffset now)
    {
        // With no parseable end there is no threshold to aim at, so polling falls back to the
        // ceiling.
        if (s.EndsAt is not { } end)
            return PollInterval;

        // Every phase but Trial uses the paid thresholds, ended phases included; with the end
        // passed they all drop out below.
        var thresholds = s.Phase == SubscriptionPhase.Trial
            ? new[] { TrialWarnBefore }
            : new[] { PaidBannerBefore, PaidAlertBefore };

        // AfterThreshold lands the check 5 s past the boundary so the comparisons with <= already
        // see it crossed. Example: paid end in 1 d 2 min, so end − 1 d is 2 min away and the
        // result is 2 min 5 s. With every point in the past this falls back to PollInterval.
        var due = thresholds
            .Select(b => end - b)
            .Append(end)
            .Where(t => t > now)
            .Select(t => t - now + AfterThreshold)
            .DefaultIfEmpty(PollInterval)
            .Min();

        // Clamped to 30 s..15 min. Example: a trial ending in 3 h 10 s would give 15 s, which
        // becomes 30 s.
        return due < MinDelay ? MinDelay : due > PollInterval ? PollInterval : due;
    }

    /// <summary>"через 2 ч" / "меньше чем через час".</summary>
    public static string In(TimeSpan left)
        => left < TimeSpan.FromHours(1)
            ? "меньше чем через час"
            : $"через {(int)left.TotalHours} ч";

    /// <summary>"через 2 дн." — days, because hours read wrong at this range.</summary>
    public static string InDays(TimeSpan left)
        => left < TimeSpan.FromDays(1)
            ? In(left)
            : $"через {(int)Math.Ceiling(left.TotalDays)} дн.";

    /// <summary>
    /// The end date a user reads. The protocol keeps UTC, and this stays
    /// null for junk – a date must never reach the screen as
    /// "DateTime.MinValue".
    /// </summary>
    public static DateTimeOffset? ParseTime(string? iso)
        => string.IsNullOrWhiteSpace(iso)
           || !DateTimeOffset.TryParse(
               iso,
               System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.AssumeUniversal,
               out var parsed)
            ? null
            : parsed;
}
