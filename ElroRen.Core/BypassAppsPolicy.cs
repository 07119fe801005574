namespace ElroRen.Core;

/// <summary>
/// Список «исключить эти программы из VPN», который пользователь собирает кнопкой — без
/// редактирования файла вручную.
///
/// Это чистая логика: нормализация, отказ, слияние. Она сознательно БЕЗ ввода-вывода —
/// здесь она тестируется как чистая функция.
///
/// Отказ — для системных процессов Windows и собственных компонентов клиента.
/// </summary>
public static class BypassAppsPolicy
{
    private const string ExeExtension = ".exe";

    /// <summary>Процессы, которые исключить из VPN нельзя — даже просто пометить.</summary>
    private static readonly HashSet<string> SystemNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost.exe", "system", "system.exe", "lsass.exe",
    };

    /// <summary>Свои компоненты тоже нельзя исключить: сайты Melvotro должны идти через шлюз.</summary>
    private static readonly HashSet<string> OwnNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "ElroRen.exe", "ElroRen.Service.exe", "trusttunnel_client.exe",
    };

    /// <summary>
    /// Приводит ввод к каноническому пути: убирает кавычки, раскручивает относительные
    /// сегменты «..».
    /// </summary>
    public static bool TryNormalize(string? raw, out string path)
    {
        path = "";
        // Trims blanks, then quotes at both ends, then blanks again. A pasted value like "
        // "C:\app.exe" " still yields a usable path.
        var s = raw?.Trim().Trim('"').Trim();
        if (string.IsNullOrEmpty(s)) return false;
        try
        {
            // A relative input resolves against the process's current directory. ".." segments
            // collapse here, before any name check.
            path = Path.GetFullPath(s);
            return true;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException
                               or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>Почему путь нельзя добавить; null — можно.</summary>
    public static string? RejectReason(string normalizedPath)
    {
        // Only the file name is checked, ignoring case, so a listed name is refused from any
        // folder. The system and own-name checks run before the .exe check. That way "system" gets
        // the system-process message.
        var name = Path.GetFileName(normalizedPath);
        if (SystemNames.Contains(name))
            return $"«{name}» — системный процесс Windows, его нельзя исключить из VPN.";
        if (OwnNames.Contains(name))
            return $"«{name}» — часть самого ELROREN, её нельзя исключить из VPN.";
        if (!name.EndsWith(ExeExtension, StringComparison.OrdinalIgnoreCase))
            return "Выберите программу — файл с расширением .exe.";
        return null;
    }

    /// <summary>
    /// Результат добавления: новый список либо внятная причина отказа. Причина годится прямо
    /// в MessageBox — без дополнительной обработки.
    /// </summary>
    public static BypassAddResult TryAdd(IReadOnlyList<string> current, string? rawPath)
    {
        if (!TryNormalize(rawPath, out var full))
            return new(current, "Не удалось определить путь к программе.");
        var reason = RejectReason(full);
        if (reason is not null) return new(current, reason);
        // Duplicates are compared ignoring case against the entries as stored. The current list is
        // not cleaned here.
        if (current.Contains(full, StringComparer.OrdinalIgnoreCase))
            return new(current, $"«{Path.GetFileName(full)}» уже в списке.");
        // Returns a new list and leaves current untouched. Every refusal returns the same current
        // instance.
        return new(current.Append(full).ToList(), null);
    }

    /// <summary>
    /// Чистка списка перед записью: убрать пустые, строки с управляющими символами и дубликаты
    /// (без учёта регистра — Windows такие пути не различает).
    /// </summary>
    public static IReadOnlyList<string> Clean(IEnumerable<string> paths) =>
        paths is null
            ? Array.Empty<string>()
            : paths.Select(p => p?.Trim() ?? "")
                   .Where(p => p.Length > 0 && !p.Any(char.IsControl))
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .ToList();

    /// <summary>
    /// Отпечаток списка для ContentHash профиля: любое добавление или удаление программы
    /// меняет профиль, и сервис перезапускает туннель, как делает при смене любых других полей.
    /// </summary>
    public static string Fingerprint(IEnumerable<string> paths)
    {
        // Lowercasing and ordinal sorting make the fingerprint independent of order and case. This
        // matches what Clean and SameSet treat as equal.
        var material = string.Join('\n',
            Clean(paths).Select(p => p.ToLowerInvariant()).Order(StringComparer.Ordinal));
        // Keeps the first 32 hex characters, which are 16 of SHA-256's 32 bytes.
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)))
            [..32].ToLowerInvariant();
    }

    /// <summary>Равны ли два списка без учёта регистра и порядка — «ничего не изменилось».</summary>
    public static bool SameSet(IEnumerable<string> a, IEnumerable<string> b) =>
        Clean(a).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(Clean(b));
}

/// <param name="Updated">Список с добавленной программой — или прежний при отказе.</param>
/// <param name="Error">Почему нельзя и есть; null — добавлено.</param>
public sealed record BypassAddResult(IReadOnlyList<string> Updated, string? Error);
