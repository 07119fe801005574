using ElroRen.Core.Api;

namespace ElroRen.App.Services;

/// <summary>Текст ошибки для пользователя.</summary>
public static class UserErrors
{
    /// <summary>
    /// У <see cref="ApiException"/> и <see cref="ApiNetworkException"/> сообщение уже написано для человека;
    /// у остальных — технический текст, вместо него показываем <paramref name="fallback"/>.
    /// </summary>
    public static string Describe(Exception ex, string fallback) =>
        ex is ApiException or ApiNetworkException ? ex.Message : fallback;
}
