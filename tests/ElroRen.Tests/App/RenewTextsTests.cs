/*
 * Checks the renewal screen texts and the Money and PlanOption formatting against exact strings.
 * Order builds a manual transfer order of 299,50 rubles with code ER-42 that expires an hour after
 * Subs.Now; each test varies only the status or the payment details. Expected amounts use Nb
 * because the formatted money strings put non-breaking spaces between thousand groups and before
 * the ruble sign.
 */
using ElroRen.App.Services;
using ElroRen.App.ViewModels;
using ElroRen.Core.Models;
using static ElroRen.Tests.App.Subs;

namespace ElroRen.Tests.App;

public class RenewTextsTests
{
    private const string Nb = "\u00A0";

    /// <summary>
    /// 29950 kopecks is what Amount prints as 299,50 ₽ in the steps and the confirmation question.
    /// </summary>
    private static ManualOrder Order(string status = "awaiting_payment", string phone = "", string card = "", string bank = "") => new()
    {
        Code = "ER-42",
        Status = status,
        AmountKop = 29950,
        ExpiresAt = At(TimeSpan.FromHours(1)),
        Details = new ManualPaymentDetails { Phone = phone, CardNumber = card, Bank = bank },
    };

    [Fact]
    public void Money_groups_rubles_and_shows_kopecks_only_when_there_are_any()
    {
        // 199000 kopecks is 1990 rubles with no kopecks, so the fraction is left out. 123456789
        // keeps ,89 and groups the rubles as 1 234 567.
        Assert.Equal($"1{Nb}990{Nb}₽", Money.Rub(199000));
        Assert.Equal($"1{Nb}234{Nb}567,89{Nb}₽", Money.Rub(123456789));
        // The clipboard form has no grouping and no sign, but keeps the comma for kopecks.
        Assert.Equal("1990", Money.ForClipboard(199000));
        Assert.Equal("199,50", Money.ForClipboard(19950));
    }

    [Fact]
    public void Plan_texts_show_the_total_the_monthly_price_devices_and_saving()
    {
        var month = new PlanOption(new PublicPlan { PeriodLabel = "1 месяц", Months = 1, MonthlyPriceKop = 29900 });
        // ToString joins the period label with the price, and a plan without MaxDevices reads as
        // unlimited devices.
        Assert.Equal($"1 месяц, 299{Nb}₽", month.ToString());
        Assert.Equal("без ограничения устройств", month.MetaText);
        Assert.Null(month.SavingText);
        Assert.Null(month.PopularText);

        var year = new PlanOption(new PublicPlan
        {
            Months = 12, MonthlyPriceKop = 19900, BaselineMonthlyPriceKop = 29900, MaxDevices = 5, Popular = true,
        });
        // The total is 19900 × 12 = 238800 kopecks, or 2 388 ₽. The saving is (29900 − 19900) × 12
        // = 120000 kopecks, or 1 200 ₽.
        Assert.Equal($"2{Nb}388{Nb}₽", year.PriceText);
        Assert.Equal($"199{Nb}₽/мес · до 5 устройств", year.MetaText);
        Assert.Equal($"Экономия 1{Nb}200{Nb}₽", year.SavingText);
        Assert.Equal("Выбирают чаще всего", year.PopularText);

        // Each with copy varies one field: a single device takes the singular form, and a baseline
        // equal to the monthly price leaves no saving text.
        Assert.Equal("1 устройство", (year with { Plan = year.Plan with { MaxDevices = 1 } }).DevicesText);
        Assert.Null((year with { Plan = year.Plan with { BaselineMonthlyPriceKop = 19900 } }).SavingText);
    }

    [Fact]
    public void Title_and_lead_follow_the_phase()
    {
        Assert.Equal("Продление подписки", RenewTexts.Title(SubscriptionPhase.EndedPaid));
        Assert.Equal("Выбор тарифа", RenewTexts.Title(SubscriptionPhase.Trial));

        // 2.5 hours left is worded as 2 hours; the leftover half hour is dropped.
        Assert.Equal("Пробный период закончится через 2 ч. Выберите тариф, чтобы VPN работал и дальше.",
            RenewTexts.Lead(Of(Active(true, TimeSpan.FromHours(2.5))), Now));
        var paid = Of(Active(false, TimeSpan.FromDays(10)));
        Assert.Equal($"Подписка действует до {paid.EndsAt!.Value.LocalDateTime:dd.MM.yyyy}. Продлите заранее, чтобы VPN не отключился.",
            RenewTexts.Lead(paid, Now));
        // An ended trial's lead is the detail line of its hero text.
        Assert.Equal("Выберите тариф — оплата займёт пару минут", RenewTexts.Lead(EndedSnapshot(true, TimeSpan.FromHours(1)), Now));
        // A trial the backend still lists although its end is an hour past gets the default lead,
        // as does the snapshot taken before any answer.
        Assert.Equal("Выберите тариф и способ оплаты.", RenewTexts.Lead(Of(Active(true, -TimeSpan.FromHours(1))), Now));
        Assert.Equal("Выберите тариф и способ оплаты.", RenewTexts.Lead(SubscriptionSnapshot.None, Now));
    }

    [Fact]
    public void Transfer_details_are_written_the_way_a_bank_app_asks_for_them()
    {
        Assert.Equal("+7 999 123-45-67", RenewTexts.Phone("8 (999) 123-45-67"));
        Assert.Equal("12-34", RenewTexts.Phone(" 12-34 "));
        Assert.Null(RenewTexts.Phone(" "));
        // Eighteen digits give four full groups and a tail of two.
        Assert.Equal("2200 1234 5678 9010 12", RenewTexts.Card("2200-1234-5678-901012"));
        Assert.Null(RenewTexts.Card(null));

        // The expected time comes from the same parser and local conversion, so the assertion
        // holds in any time zone.
        var until = SubscriptionAdvice.ParseTime(Order().ExpiresAt)!.Value.LocalDateTime;
        Assert.Equal($"Оплатите до {until:HH:mm dd.MM.yyyy} — потом заказ закроется", RenewTexts.Deadline(Order()));
        // An order no longer awaiting payment shows no deadline.
        Assert.Equal("", RenewTexts.Deadline(Order("awaiting_confirmation")));
    }

    [Fact]
    public void Steps_name_the_way_to_pay_the_exact_amount_and_the_code()
    {
        Assert.Empty(RenewTexts.Steps(null));

        // With both a phone and a card the phone wins, and the bank name is appended.
        var steps = RenewTexts.Steps(Order(phone: "+79991234567", card: "2200123456789010", bank: "Т-Банк"));
        Assert.Equal([1, 2, 3, 4], steps.Select(s => s.Number));
        Assert.Equal("Откройте приложение банка и сделайте перевод по номеру телефона в Т-Банк", steps[0].Text);
        Assert.Equal($"Переведите ровно 299,50{Nb}₽ — иначе оплату не найти", steps[1].Text);
        Assert.Equal("В комментарии к переводу укажите код ER-42", steps[2].Text);

        // With only a card and no bank, the card is named and no bank suffix follows.
        Assert.Equal("Откройте приложение банка и сделайте перевод по номеру карты",
            RenewTexts.Steps(Order(card: "2200123456789010"))[0].Text);
        Assert.Equal($"Вы перевели 299,50{Nb}₽ с кодом ER-42 в комментарии? Мы проверим перевод и включим подписку.",
            RenewTexts.ConfirmPaid(Order()));
    }

    [Fact]
    public void A_closed_order_says_why()
    {
        // awaiting_confirmation counts as still open, so no reason is given; a confirmed order is
        // not treated as closed either.
        Assert.Null(RenewTexts.Closed(Order("awaiting_confirmation")));
        Assert.Null(RenewTexts.Closed(Order("confirmed")));
        Assert.Equal("Время на оплату истекло. Выберите тариф заново.", RenewTexts.Closed(Order("expired")));
        Assert.Equal("Оплата не подтверждена. Выберите тариф заново или напишите в поддержку.", RenewTexts.Closed(Order("rejected")));
        // The backend's reason is put in before the closing advice.
        Assert.Equal("Оплата не подтверждена: сумма не совпала. Выберите тариф заново или напишите в поддержку.",
            RenewTexts.Closed(Order("rejected") with { RejectReason = "сумма не совпала" }));
        // A status the switch does not know, such as canceled, gets the generic closed text.
        Assert.Equal("Заказ закрыт. Выберите тариф заново.", RenewTexts.Closed(Order("canceled")));
    }
}
