using System.IO;
using ElroRen.Core;

namespace ElroRen.App.Services;

/// <summary>
/// Журнал приложения — файл app.log в данных пользователя; его просят приложить к отчёту о проблеме.
/// Запись никогда не бросает: журнал зовут из обработчиков ошибок.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppPaths.UserData, "app.log");

    public static void Info(string message) => Write("INFO", message);

    /// <summary>
    /// Exception.ToString includes the stack trace and inner exceptions.
    /// </summary>
    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}: {ex}");

    private static void Write(string level, string text)
    {
        try
        {
            // Local time with its UTC offset and milliseconds, so entries can be lined up with
            // service logs.
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {text}{Environment.NewLine}";
            // The lock serialises appends from several threads of this process.
            lock (Gate) File.AppendAllText(FilePath, line);
        }
        catch
        {
            // журнал недоступен — работе приложения это не мешает
        }
    }
}
