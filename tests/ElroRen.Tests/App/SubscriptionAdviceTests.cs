/*
 * Pins down the rules of SubscriptionAdvice against the fixed Subs.Now. These cover which phase a
 * snapshot is in, when a banner appears and how it words the time left, which toast is due and its
 * deduplication key, when to look again, and the ended hero texts. Banner's last argument says
 * whether a tunnel is running. DueAlert takes the snapshot, the last ended subscription and the
 * keys already shown, and returns null when nothing new is due.
 */
using ElroRen.App.Controls;
using ElroRen.App.Services;
using ElroRen.Core.Models;
using static ElroRen.Tests.App.Subs;

namespace ElroRen.Tests.App;

public class SubscriptionAdviceTests
{
    private static readonly TimeSpan H = TimeSpan.FromHours(1);
    private static readonly TimeSpan D = TimeSpan.FromDays(1);

    [Fact]
    public void Phase_tells_no_answer_from_no_subscription_and_trial_from_paid()
    {
        // No answer yet is Unknown, while an answered snapshot holding nothing is Never; a
        // canceled current subscription also counts as Never.
        Assert.Equal(SubscriptionPhase.Unknown, SubscriptionSnapshot.None.Phase);
        Assert.Equal(SubscriptionPhase.Never, new SubscriptionSnapshot(null, null, true).Phase);
        Assert.Equal(SubscriptionPhase.Never, Of(Active(false, D) with { Status = "canceled" }).Phase);
        // Without IsTrialFlag or a plan, a "trial" payment provider alone still marks a trial.
        Assert.Equal(SubscriptionPhase.Trial, Of(Active(false, D) with { IsTrialFlag = null, PaymentProvider = "trial", Plan = null }).Phase);
        Assert.Equal(SubscriptionPhase.Paid, Of(Active(false, D)).Phase);
        Assert.Equal(SubscriptionPhase.EndedTrial, EndedSnapshot(true, H).Phase);
        Assert.Equal(SubscriptionPhase.EndedPaid, EndedSnapshot(false, H).Phase);
        Assert.False(SubscriptionSnapshot.None.IsEnded);
    }

    [Fact]
    public void Trial_warns_only_in_its_last_three_hours()
    {
        // One minute more than three hours left gives no banner.
        Assert.Null(SubscriptionAdvice.Banner(Of(Active(true, 3 * H + TimeSpan.FromMinutes(1))), Now, false));

        // 2.5 hours reads as "через 2 ч", whole hours rounded down; under an hour a separate
        // phrase is used.
        var banner = SubscriptionAdvice.Banner(Of(Active(true, 2.5 * H)), Now, true);
        Assert.Equal(new SubscriptionBanner(
            "Пробный период закончится через 2 ч. Продлите, чтобы VPN не отключился", "Выбрать тариф", BannerKind.Warning), banner);
        Assert.StartsWith("Пробный период закончится меньше чем через час.",
            SubscriptionAdvice.Banner(Of(Active(true, TimeSpan.FromMinutes(40))), Now, false)!.Text);

        // срок прошёл, а бэкенд ещё числит подписку активной: говорить нечего
        Assert.Null(SubscriptionAdvice.Banner(Of(Active(true, -H)), Now, true));
    }

    [Fact]
    public void Paid_subscription_counts_days_in_its_last_three()
    {
        // Paid subscriptions warn from three days out: 3 days 1 hour is silent, 2.2 days rounds up
        // to 3 days, and 5.5 hours reads as 5 hours.
        Assert.Null(SubscriptionAdvice.Banner(Of(Active(false, 3 * D + H)), Now, false));
        Assert.Equal(new SubscriptionBanner("Подписка закончится через 3 дн.", "Продлить", BannerKind.Warning),
            SubscriptionAdvice.Banner(Of(Active(false, 2.2 * D)), Now, false));
        Assert.Equal("Подписка закончится через 5 ч", SubscriptionAdvice.Banner(Of(Active(false, 5.5 * H)), Now, false)!.Text);
    }

    [Fact]
    public void The_end_with_a_running_tunnel_outranks_everything_and_is_silent_without_one()
    {
        // An ended subscription with a tunnel still up is a Danger banner, and its button differs
        // by whether a trial or a paid subscription ended.
        Assert.Equal(new SubscriptionBanner("Пробный период закончился — VPN скоро отключится", "Выбрать тариф", BannerKind.Danger),
            SubscriptionAdvice.Banner(EndedSnapshot(true, H), Now, true));
        Assert.Equal(new SubscriptionBanner("Подписка закончилась — VPN скоро отключится", "Продлить", BannerKind.Danger),
            SubscriptionAdvice.Banner(EndedSnapshot(false, H), Now, true));

        // With no tunnel running, the same ended snapshot produces no banner.
        Assert.Null(SubscriptionAdvice.Banner(EndedSnapshot(true, H), Now, false));
        // до первого ответа бэкенда конец не объявляется
        Assert.Null(SubscriptionAdvice.Banner(SubscriptionSnapshot.None, Now, true));
    }

    [Fact]
    public void Warning_alerts_come_once_per_threshold_and_subscription()
    {
        // The key joins the subscription id and the threshold, so a shown key silences that
        // subscription while another id, s2, alerts again; 4 hours is outside the trial's
        // three-hour window.
        var trial = SubscriptionAdvice.DueAlert(Of(Active(true, 2 * H)), null, Now, [])!;
        Assert.Equal("s1:trial-3h", trial.Key);
        Assert.Equal("Пробный период закончится через 2 ч. Продлите, чтобы VPN не отключился.", trial.Text);
        Assert.Null(SubscriptionAdvice.DueAlert(Of(Active(true, 2 * H)), null, Now, ["s1:trial-3h"]));
        Assert.Equal("s2:trial-3h", SubscriptionAdvice.DueAlert(Of(Active(true, H, "s2")), null, Now, ["s1:trial-3h"])!.Key);
        Assert.Null(SubscriptionAdvice.DueAlert(Of(Active(true, 4 * H)), null, Now, []));

        // платная: баннер за 3 дня, а тост — только в последний день
        Assert.Null(SubscriptionAdvice.DueAlert(Of(Active(false, 2 * D)), null, Now, []));
        // At 20 hours the paid one-day alert fires; the trial key in the shown set does not block
        // it.
        var paid = SubscriptionAdvice.DueAlert(Of(Active(false, 20 * H)), null, Now, ["s1:trial-3h"])!;
        Assert.Equal(new SubscriptionAlert("s1:paid-1d", "Подписка закончится через 20 ч. Продлите, чтобы VPN не отключился."), paid);
    }

    [Fact]
    public void The_end_is_announced_once_within_a_day_after_the_backend_answered()
    {
        var ended = Ended(true, 2 * H);
        // The ended key is the end time in Unix seconds, so each ended subscription is announced
        // once.
        var key = $"ended:{(Now - 2 * H).ToUnixTimeSeconds()}";
        Assert.Equal(new SubscriptionAlert(key, "Пробный период закончился. Выберите тариф — оплата займёт пару минут."),
            SubscriptionAdvice.DueAlert(new SubscriptionSnapshot(null, ended, true), ended, Now, []));
        Assert.Null(SubscriptionAdvice.DueAlert(new SubscriptionSnapshot(null, ended, true), ended, Now, [key]));

        var paid = Ended(false, 23 * H);
        // A paid subscription ended 23 hours ago has a different end time and key, so it alerts
        // with the paid wording.
        Assert.Equal("Подписка закончилась. Продлите, чтобы VPN снова заработал.",
            SubscriptionAdvice.DueAlert(new SubscriptionSnapshot(null, paid, true), paid, Now, [key])!.Text);

        var old = Ended(false, 25 * H);
        // 25 hours after the end is outside the one-day window. A missing backend answer, or an
        // EndAt that does not parse, announces nothing.
        Assert.Null(SubscriptionAdvice.DueAlert(new SubscriptionSnapshot(null, old, true), old, Now, []));
        Assert.Null(SubscriptionAdvice.DueAlert(SubscriptionSnapshot.None, ended, Now, []));
        Assert.Null(SubscriptionAdvice.DueAlert(new SubscriptionSnapshot(null, null, true), new LastEndedSubscription { EndAt = "вчера" }, Now, []));
    }

    [Fact]
    public void Next_check_lands_just_after_the_nearest_threshold_within_floor_and_ceiling()
    {
        var min = TimeSpan.FromMinutes(1);
        var after = TimeSpan.FromSeconds(5);

        Assert.Equal(SubscriptionAdvice.PollInterval, SubscriptionAdvice.NextCheck(SubscriptionSnapshot.None, Now));
        // NextCheck lands five seconds past the nearest threshold: with 3 h 10 min left, the
        // three-hour mark is 10 minutes away, giving 10 min 5 s.
        Assert.Equal(10 * min + after, SubscriptionAdvice.NextCheck(Of(Active(true, 3 * H + 10 * min)), Now));
        // порог позади — следующий взгляд сразу после конца
        Assert.Equal(5 * min + after, SubscriptionAdvice.NextCheck(Of(Active(true, 5 * min)), Now));
        // Paid: with one day plus a minute left, the one-day toast threshold is a minute away;
        // with three days plus two minutes, the three-day banner threshold is two minutes away.
        Assert.Equal(min + after, SubscriptionAdvice.NextCheck(Of(Active(false, D + min)), Now));
        Assert.Equal(2 * min + after, SubscriptionAdvice.NextCheck(Of(Active(false, 3 * D + 2 * min)), Now));

        // 10 s to the threshold plus 5 s is 15 s, raised to the 30-second floor.
        Assert.Equal(TimeSpan.FromSeconds(30), SubscriptionAdvice.NextCheck(Of(Active(true, 3 * H + TimeSpan.FromSeconds(10))), Now));
        // With 2 h left only the end remains, 2 h 5 s away, so the PollInterval ceiling applies; a
        // past end also waits PollInterval.
        Assert.Equal(SubscriptionAdvice.PollInterval, SubscriptionAdvice.NextCheck(Of(Active(true, 2 * H)), Now));
        Assert.Equal(SubscriptionAdvice.PollInterval, SubscriptionAdvice.NextCheck(Of(Active(false, -min)), Now));
    }

    [Fact]
    public void Hero_asks_for_a_plan_or_a_renewal_by_what_ended()
    {
        // The hero wording depends only on the phase: an ended trial and never-subscribed both ask
        // for a plan, while an ended paid subscription asks for a renewal.
        Assert.Equal(new EndedHero("Пробный период закончился", "Выберите тариф — оплата займёт пару минут", "Выбрать тариф"),
            SubscriptionAdvice.Hero(SubscriptionPhase.EndedTrial));
        Assert.Equal(new EndedHero("Подписка закончилась", "Продлите, чтобы включить защиту", "Продлить"),
            SubscriptionAdvice.Hero(SubscriptionPhase.EndedPaid));
        Assert.Equal(new EndedHero("Нет подписки", "Выберите тариф, чтобы включить защиту", "Выбрать тариф"),
            SubscriptionAdvice.Hero(SubscriptionPhase.Never));
    }
}
