namespace ElroRen.App.Services;

/// <summary>Где пользователь сейчас с подпиской; см. <see cref="SubscriptionSnapshot.Phase"/>.</summary>
public enum SubscriptionPhase
{
    /// <summary>Бэкенд ещё не ответил.</summary>
    Unknown,
    /// <summary>Подписки не было.</summary>
    Never,
    Trial,
    Paid,
    EndedTrial,
    EndedPaid,
}
