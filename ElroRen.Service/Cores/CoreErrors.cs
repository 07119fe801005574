using System.IO;

namespace ElroRen.Service.Cores;

/// <summary>
/// Тексты ошибок подключения для пользователя — стабильные,
/// без системных деталей, единые для всех ядер.
/// </summary>
public static class CoreErrors
{
    /// <summary>
    /// These texts reach the user as they stand, so they must carry no exception messages or system
    /// details. Cores choose the others directly, because FromException only ever returns
    /// ComponentMissing or StartFailed.
    /// </summary>
    public const string ServerUnreachable     = "Не удаётся связаться с сервером";
    public const string ServerNotResponding   = "Сервер не отвечает";
    public const string ConnectionDropped     = "Соединение с сервером разорвано";
    public const string RecoveryFailed        = "Не удаётся восстановить соединение с сервером";
    public const string ConnectionInterrupted = "Подключение неожиданно прервалось";
    public const string AdapterFailed         = "Не удалось создать сетевой адаптер VPN";
    public const string InternalFailure       = "Подключение прервалось из-за внутренней ошибки VPN";
    /// <summary>
    /// Returned only for FileNotFoundException. A missing directory yields StartFailed instead.
    /// </summary>
    public const string ComponentMissing      = "Не найден компонент VPN — переустановите приложение";
    /// <summary>
    /// Fallback for every other exception. A null argument also lands here, because the discard
    /// pattern matches null.
    /// </summary>
    public const string StartFailed           = "Не удалось запустить VPN-подключение";
    public const string Unknown               = "Неизвестная ошибка подключения";

    /// <summary>
    /// Текст для исключения: отсутствующий файл — компонент не найден,
    /// всё прочее — общая ошибка запуска.
    /// </summary>
    public static string FromException(Exception ex) =>
        ex switch
        {
            FileNotFoundException => ComponentMissing,
            _                     => StartFailed,
        };
}
