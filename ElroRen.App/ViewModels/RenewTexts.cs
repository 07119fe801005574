/*
 * Builds each user-facing string of the renewal screen from a subscription snapshot or a manual
 * transfer order. It leans on SubscriptionAdvice for time phrases, the ended-phase hero text and
 * parsing the order deadline, and on Money for amounts held in kopecks. Every member is a pure
 * function of its arguments, so a view model can recompute them on any state change. A null order
 * yields null, an empty string or an empty list rather than an exception.
 */
using ElroRen.App.Services;
using ElroRen.Core.Models;

namespace ElroRen.App.ViewModels;

/// <summary>Тексты экрана продления: заголовок, вводная и реквизиты заказа на перевод.</summary>
public static class RenewTexts
{
    /// <summary>
    /// Only phases where something was bought get the renewal title; Trial, Never, EndedTrial and
    /// any other phase get the plan-choice title.
    /// </summary>
    public static string Title(SubscriptionPhase phase) => phase switch
    {
        SubscriptionPhase.Paid or SubscriptionPhase.EndedPaid => "Продление подписки",
        _ => "Выбор тарифа",
    };

    /// <summary>
    /// A trial whose end is unknown or already past falls through to the neutral default, like any
    /// unmatched phase. Ended and never-subscribed phases reuse the hero detail, so the main screen
    /// and this screen say the same thing.
    /// </summary>
    public static string Lead(SubscriptionSnapshot snapshot, DateTimeOffset now) => snapshot.Phase switch
    {
        SubscriptionPhase.Trial when snapshot.Left(now) is { } left && left > TimeSpan.Zero =>
            $"Пробный период закончится {SubscriptionAdvice.In(left)}. Выберите тариф, чтобы VPN работал и дальше.",
        SubscriptionPhase.Paid when snapshot.EndsAt is { } end =>
            $"Подписка действует до {end.LocalDateTime:dd.MM.yyyy}. Продлите заранее, чтобы VPN не отключился.",
        SubscriptionPhase.Never or SubscriptionPhase.EndedTrial or SubscriptionPhase.EndedPaid =>
            SubscriptionAdvice.Hero(snapshot.Phase).Detail,
        _ => "Выберите тариф и способ оплаты.",
    };

    /// <summary>
    /// Amounts are kept in kopecks: 29950 prints as 299,50 ₽.
    /// </summary>
    public static string Amount(ManualOrder order) => Money.Rub(order.AmountKop);

    public static bool HasCard(ManualOrder? order) => !string.IsNullOrWhiteSpace(order?.Details.CardNumber);

    /// <summary>«+7 999 123-45-67»; номер в другом виде — как есть.</summary>
    public static string? Phone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        // Digits are pulled out of any punctuation, so "8 (999) 123-45-67" gives 89991234567. That
        // is eleven digits starting with 8, printed as +7 999 123-45-67.
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits[0] is '7' or '8')
            return $"+7 {digits[1..4]} {digits[4..7]}-{digits[7..9]}-{digits[9..]}";
        // Anything else, such as " 12-34 " (four digits), comes back only trimmed.
        return phone.Trim();
    }

    /// <summary>Номер карты по четыре цифры.</summary>
    public static string? Card(string? cardNumber)
    {
        if (string.IsNullOrWhiteSpace(cardNumber)) return null;
        // "2200-1234-5678-901012" keeps 18 digits and is grouped as 2200 1234 5678 9010 12; the
        // last group may be shorter than four.
        var digits = new string(cardNumber.Where(char.IsDigit).ToArray());
        return string.Join(" ", digits.Chunk(4).Select(c => new string(c)));
    }

    /// <summary>
    /// Empty unless the order still awaits payment and its ExpiresAt parses; the time is shown in
    /// the machine's local zone.
    /// </summary>
    public static string Deadline(ManualOrder? order) =>
        order is { Status: "awaiting_payment" } && SubscriptionAdvice.ParseTime(order.ExpiresAt) is { } until
            ? $"Оплатите до {until.LocalDateTime:HH:mm dd.MM.yyyy} — потом заказ закроется"
            : "";

    public static IReadOnlyList<StepItem> Steps(ManualOrder? order)
    {
        if (order is null) return [];
        var bank = string.IsNullOrWhiteSpace(order.Details.Bank) ? "" : $" в {order.Details.Bank}";
        // The card is named only when there is a card and no phone; with both, or with neither,
        // the step asks for a phone transfer.
        var how = string.IsNullOrWhiteSpace(order.Details.Phone) && HasCard(order)
            ? "по номеру карты"
            : "по номеру телефона";
        return
        [
            new StepItem(1, $"Откройте приложение банка и сделайте перевод {how}{bank}"),
            new StepItem(2, $"Переведите ровно {Amount(order)} — иначе оплату не найти"),
            new StepItem(3, $"В комментарии к переводу укажите код {order.Code}"),
            new StepItem(4, "Нажмите «Я оплатил» — мы проверим перевод и включим подписку"),
        ];
    }

    /// <summary>Почему заказ закрыт; null, пока он открыт или уже подтверждён.</summary>
    public static string? Closed(ManualOrder? order)
    {
        // A rejection reason on the order takes precedence over the status-based text.
        if (order is null || order.IsOpen || order.Status == "confirmed") return null;
        if (!string.IsNullOrWhiteSpace(order.RejectReason))
            return $"Оплата не подтверждена: {order.RejectReason}. Выберите тариф заново или напишите в поддержку.";
        return order.Status switch
        {
            "expired" => "Время на оплату истекло. Выберите тариф заново.",
            "rejected" => "Оплата не подтверждена. Выберите тариф заново или напишите в поддержку.",
            _ => "Заказ закрыт. Выберите тариф заново.",
        };
    }

    public static string ConfirmPaid(ManualOrder? order) => order is null
        ? ""
        : $"Вы перевели {Amount(order)} с кодом {order.Code} в комментарии? Мы проверим перевод и включим подписку.";

    public static string WaitText(bool timedOut) => timedOut
        ? "Оплата пока не пришла. Если вы уже оплатили — нажмите «Проверить ещё раз», если нет — откройте страницу оплаты снова."
        : "Ждём оплату. Завершите её в браузере — экран обновится сам.";
}
