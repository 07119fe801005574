/*
 * Pins the Russian texts SubscriptionFormatter produces for a subscription. Chip returns a label
 * plus an alarm flag, and Format returns the longer status line. Trial and paid cases are checked
 * separately, including end times that are missing or cannot be parsed.
 */
using ElroRen.App.Services;
using static ElroRen.Tests.App.Subs;

namespace ElroRen.Tests.App;

public class SubscriptionFormatterTests
{
    /// <summary>
    /// One hour, scaled to build the time offsets passed to Active.
    /// </summary>
    private static readonly TimeSpan H = TimeSpan.FromHours(1);

    [Fact]
    public void Trial_chip_always_shows_its_hours_without_alarm()
    {
        // An offset of 5.5 H is expected to read 5 ч, so a part hour is dropped rather than
        // rounded up; under an hour gets its own wording.
        Assert.Equal(("Пробный · 5 ч", false), SubscriptionFormatter.Chip(Active(true, 5.5 * H), Now));
        Assert.Equal(("Пробный · меньше часа", false), SubscriptionFormatter.Chip(Active(true, 0.5 * H), Now));
        // An EndAt that is not a date leaves only the bare trial label, still without alarm.
        Assert.Equal(("Пробный", false), SubscriptionFormatter.Chip(Active(true, H) with { EndAt = "скоро" }, Now));

        Assert.Equal("Пробный период: осталось 5 ч", SubscriptionFormatter.Format(Active(true, 5.5 * H), Now));
        Assert.Equal("Пробный период: осталось меньше часа", SubscriptionFormatter.Format(Active(true, 0.5 * H), Now));
        Assert.Equal("Пробный период", SubscriptionFormatter.Format(Active(true, H) with { EndAt = null }, Now));
    }

    [Fact]
    public void Paid_chip_appears_loudly_only_in_the_last_three_days()
    {
        // At 73 H there is no chip at all, while 49 H reads 3 days, so part days round up; an end
        // already past still shows 1 day.
        Assert.Equal((null, false), SubscriptionFormatter.Chip(Active(false, 73 * H), Now));
        Assert.Equal(("Осталось 3 дн.", true), SubscriptionFormatter.Chip(Active(false, 49 * H), Now));
        Assert.Equal(("Осталось 1 дн.", true), SubscriptionFormatter.Chip(Active(false, -H), Now));
        Assert.Equal((null, false), SubscriptionFormatter.Chip(Active(false, H) with { EndAt = "" }, Now));

        var sub = Active(false, 49 * H);
        var until = DateTimeOffset.Parse(sub.EndAt!).LocalDateTime;
        Assert.Equal($"Подписка: 1 месяц (до {until:dd.MM.yyyy})", SubscriptionFormatter.Format(sub, Now));
        // An unparseable EndAt drops only the date in brackets.
        Assert.Equal("Подписка: 1 месяц", SubscriptionFormatter.Format(sub with { EndAt = "junk" }, Now));
    }
}
