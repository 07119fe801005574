/*
 * Switches start-with-Windows by writing or deleting a value in the current user's Run key;
 * registry errors are logged, not thrown.
 */
using Microsoft.Win32;

namespace ElroRen.App.Services;

/// <summary>Запуск вместе с Windows: значение в ключе Run текущего пользователя.</summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ElroRen";

    public static void Apply(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The quoted path stays one command even if it contains spaces.
            if (enabled) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось изменить автозапуск", ex);
        }
    }
}
