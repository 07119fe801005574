namespace ElroRen.Core;

/// <summary>
/// Все пути в одном месте. Нигде в коде нет литерала %APPDATA% или %PROGRAMDATA% —
/// UI и демон без этих путей точки друг с другом не находят.
/// </summary>
public static class AppPaths
{
    public const string ProductName = "ElroRen";

    /// <summary>Общие данные машины: конфиг туннеля и логи (ProgramData).</summary>
    public static string ProgramData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);

    public static string Logs => Path.Combine(ProgramData, "logs");

    /// <summary>Данные текущего пользователя: сессия UI и настройки.</summary>
    public static string UserData
    {
        get
        {
            var d = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName);
            // Reading UserData creates the folder, so SecureStore can write files into it without
            // checking first. ProgramData and Logs only build the path and create nothing.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>Где лежат native-бинарники — рядом с exe (и UI и демон).</summary>
    public static string NativeDir => AppContext.BaseDirectory;
}
