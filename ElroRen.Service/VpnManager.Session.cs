using ElroRen.Core;
using ElroRen.Core.Ipc;
using ElroRen.Core.Models;

namespace ElroRen.Service;

/// <summary>
/// Часть <see cref="VpnManager"/>: сохранение сессии, её обновление, стирание при
/// выключении Windows и авто-возобновление после перезапуска службы.
/// </summary>
public sealed partial class VpnManager
{
    /// <summary>Причина реконнекта при возобновлении сохранённой сессии.</summary>
    public const string ResumeText = "Возобновляю VPN после перезапуска службы";

    private readonly ISessionStore _sessions;
    /// <summary>
    /// Nothing in VpnManager resets this flag, so once shutdown is noted, sessions are never saved
    /// again.
    /// </summary>
    private volatile bool _systemShutdown;
    /// <summary>
    /// This timestamp comes from Now, the monotonic or test clock, not wall time.
    /// </summary>
    private TimeSpan _sessionSavedAt;

    /// <summary>
    /// Windows завершает работу: сохранённая сессия стирается и больше не пишется.
    /// </summary>
    public void NoteSystemShutdown()
    {
        lock (_sync)
        {
            _systemShutdown = true;
            // Clearing under _sync pairs with the _systemShutdown check in OnCoreConnected, so no
            // save can land after this clear.
            _sessions.Clear();
        }
        _logger.LogInformation("Windows завершает работу — сессия для авто-возобновления стёрта");
    }

    /// <summary>Отпечаток списка приложений в обход туннеля; без сессии — <c>null</c>.</summary>
    public string? BypassAppsFingerprint
        => _session is { } s ? BypassAppsPolicy.Fingerprint(s.BypassApps) : null;

    /// <summary>
    /// Приложения в обход выбраны, но текущее ядро их не поддерживает.
    /// </summary>
    public bool BypassAppsUnavailable
        => _session is { BypassApps.Count: > 0 } && _current is { BypassAppsSupported: false };

    private void SaveSessionLocked(ConnectPayload session)
    {
        _sessions.Save(session);
        _sessionSavedAt = Now;
    }

    /// <summary>Период перезаписи сохранённой сессии при установленном соединении.</summary>
    private static readonly TimeSpan SessionRefreshInterval = TimeSpan.FromDays(1);

    public void RefreshSavedSessionIfStale()
    {
        lock (_sync)
        {
            if (!_sessionEstablished || _systemShutdown || _session is not { } session)
                return;

            // Example: a session saved at 3 h of uptime is rewritten on the first stats tick at or
            // after 27 h, while still connected.
            if (Now - _sessionSavedAt >= SessionRefreshInterval)
                SaveSessionLocked(session);
        }
    }

    /// <summary>
    /// Возобновляет сохранённую сессию через цикл реконнекта; неполную сессию стирает.
    /// </summary>
    public void ResumeSavedSession()
    {
        ConnectPayload? session = _sessions.Load();
        if (session is null)
            return;

        if (!IsResumable(session))
        {
            _logger.LogWarning("Сохранённая сессия неполна ({Protocol}) — стираю", session.Protocol);
            _sessions.Clear();
            return;
        }

        int epoch;
        lock (_sync)
        {
            // A user command or an earlier resume already set a session, so the saved one is not
            // applied over it.
            if (_session is not null)
                return;
            _session = session;
            // A resumed session counts as established only after its first Connected, which is
            // when it is re-saved.
            _sessionEstablished = false;
            // The epoch is captured so a user command arriving after this lock turns
            // StartReconnect into a no-op.
            epoch = _epoch;
        }

        _logger.LogInformation("Возобновляю сессию {Slug} ({Protocol}) после перезапуска службы",
            session.ServerSlug, session.Protocol);
        StartReconnect(session, ResumeText, epoch);
    }

    /// <summary>
    /// A payload is resumable only with the config for its own protocol. Other protocols are never
    /// resumed.
    /// </summary>
    private static bool IsResumable(ConnectPayload payload)
        => payload.Protocol switch
        {
            VpnProtocol.TrustTunnel => payload.Tt is not null,
            VpnProtocol.AmneziaWg => payload.Awg is not null,
            _ => false,
        };
}
