using System.IO;
using ElroRen.Core;

namespace ElroRen.App.Services;

/// <summary>Настройки пользователя; хранятся в settings.json в данных пользователя.</summary>
public sealed record UserSettings
{
    public bool KillSwitch { get; init; }
    public bool RuBypass { get; init; }
    public bool StartWithWindows { get; init; }
    public bool AutoConnect { get; init; }
    public string? ServerSlug { get; init; }
    /// <summary>Подсказку «приложение свёрнуто в трей» уже показали.</summary>
    public bool TrayHintShown { get; init; }
    /// <summary>Программы, чей трафик идёт мимо VPN.</summary>
    public IReadOnlyList<string> ExcludedApps { get; init; } = [];
    /// <summary>Ключи уже показанных напоминаний о подписке.</summary>
    public IReadOnlyList<string> SubscriptionAlerts { get; init; } = [];
}

/// <summary>
/// Читает настройки при старте (нет файла или он испорчен — значения по умолчанию)
/// и записывает их при каждом изменении.
/// </summary>
public sealed class SettingsStore
{
    private readonly object _gate = new();
    /// <summary>
    /// The path is fixed when the store is created.
    /// </summary>
    private readonly string _path = Path.Combine(AppPaths.UserData, "settings.json");

    public SettingsStore()
    {
        // Read once. Later edits to the file are not picked up.
        Current = Load();
    }

    public UserSettings Current { get; private set; }

    public void Update(Func<UserSettings, UserSettings> change)
    {
        lock (_gate)
        {
            // The change is applied to the current value under the lock, so concurrent updates do
            // not overwrite each other.
            Current = change(Current);
            // If saving fails, the new value still stays in memory and the failure is only logged.
            Save(Current);
        }
    }

    private UserSettings Load()
    {
        try
        {
            // A missing file or a JSON "null" gives the defaults.
            if (File.Exists(_path)) return Json.Deserialize<UserSettings>(File.ReadAllText(_path)) ?? new UserSettings();
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось прочитать настройки, беру значения по умолчанию", ex);
        }
        return new UserSettings();
    }

    private void Save(UserSettings settings)
    {
        try
        {
            File.WriteAllText(_path, Json.Serialize(settings));
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось сохранить настройки", ex);
        }
    }
}
