/*
 * Opens pages and mailto links through the shell. It maps an e-mail domain to a web-mail page
 * using a fixed, case-insensitive table. It also composes a problem-report message to SupportEmail
 * with the app version, the OS and the log path. Open logs any launch error and returns false, so
 * callers only get a bool.
 */
using System.Diagnostics;
using ElroRen.Core;

namespace ElroRen.App.Services;

/// <summary>Браузер и почтовый клиент пользователя.</summary>
public static class ExternalLinks
{
    public const string SupportEmail = "support@helpdesk.example";

    /// <summary>Веб-почта крупных провайдеров по домену адреса.</summary>
    private static readonly Dictionary<string, string> WebMail = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gmail.com"] = "https://mail.google.com/",
        ["googlemail.com"] = "https://mail.google.com/",
        ["yandex.ru"] = "https://mail.yandex.ru/",
        ["ya.ru"] = "https://mail.yandex.ru/",
        ["yandex.com"] = "https://mail.yandex.com/",
        ["mail.ru"] = "https://e.mail.ru/inbox/",
        ["inbox.ru"] = "https://e.mail.ru/inbox/",
        ["list.ru"] = "https://e.mail.ru/inbox/",
        ["bk.ru"] = "https://e.mail.ru/inbox/",
        ["rambler.ru"] = "https://mail.rambler.ru/",
        ["outlook.com"] = "https://outlook.live.com/mail/",
        ["hotmail.com"] = "https://outlook.live.com/mail/",
        ["live.com"] = "https://outlook.live.com/mail/",
        ["icloud.com"] = "https://www.icloud.com/mail",
        ["me.com"] = "https://www.icloud.com/mail",
        ["yahoo.com"] = "https://mail.yahoo.com/",
        ["proton.me"] = "https://mail.proton.me/",
        ["protonmail.com"] = "https://mail.proton.me/",
    };

    /// <summary>Открывает адрес (страницу или mailto:) программой по умолчанию.</summary>
    /// <returns>false — открыть не удалось.</returns>
    public static bool Open(string url)
    {
        try
        {
            // UseShellExecute lets the default handler open a web address or mailto; the returned
            // process, if any, is disposed at once.
            using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error($"Не удалось открыть {url}", ex);
            return false;
        }
    }

    /// <summary>Веб-почта для адреса; <c>null</c>, если провайдер неизвестен.</summary>
    public static string? WebMailFor(string? email)
    {
        var at = email?.LastIndexOf('@') ?? -1;
        return at < 0 ? null : WebMail.GetValueOrDefault(email![(at + 1)..].Trim());
    }

    /// <summary>Письмо в поддержку с версией приложения и системы; журнал пользователь прикладывает сам.</summary>
    public static bool SendProblemReport()
    {
        var subject = $"Проблема в ElroRen {AppInfo.VersionName}";
        var body = $"""
            Опишите, что произошло:


            Версия: {AppInfo.VersionName} ({AppInfo.VersionCode})
            Система: {Environment.OSVersion}
            Журнал: {AppLog.FilePath}
            """;
        // Subject and body are escaped, so the body's spaces, line breaks and any '&' do not break
        // the mailto query.
        return Open($"mailto:{SupportEmail}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}");
    }
}
