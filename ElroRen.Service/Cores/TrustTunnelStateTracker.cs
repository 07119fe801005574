namespace ElroRen.Service.Cores;

public enum TtSignal
{
    None,
    Connected,
    /// <summary>Клиент начал сам восстанавливать соединение, и это уже не мигнуло.</summary>
    RecoveryAnnounced,
    /// <summary>
    /// Клиент вернулся в состояние «подключено» сам. Нужен только ПОСЛЕ
    /// <see cref="RecoveryAnnounced"/>; иначе пользователь увидел бы «подключено»
    /// после обрыва, о котором ему не сообщали.
    /// </summary>
    Recovered,
    Dropped,
    RecoveryTimedOut,
}

/// <summary>
/// Переходы состояния по stdout <c>trusttunnel_client.exe</c>.
///
/// Чистая логика без таймеров и без процесса: строки туда подаёт [OnLine], течение
/// реального времени — [Tick].
/// </summary>
public sealed class TrustTunnelStateTracker
{
    private readonly TimeSpan _noticeAfter;
    private readonly TimeSpan _timeoutAfter;
    private readonly TimeSpan _maxGap;

    private const string MarkConnected = "VPN_SS_CONNECTED";
    private const string MarkConnecting = "VPN_SS_CONNECTING";
    private const string MarkDisconnected = "VPN_SS_DISCONNECTED";

    private static readonly string[] RecoveryMarks =
    [
        // Клиент сообщает о потере пути по-разному, но каждая из этих меток —
        // именно «восстановление», а не «готово / нет».
        "VPN_SS_WAITING_RECOVERY",
        "VPN_SS_RECOVERING",
        "VPN_SS_WAITING_FOR_NETWORK",
    ];

    private readonly object _lock = new();
    private bool _sawConnecting;
    private bool _connected;
    private bool _recovering;
    private bool _announced;
    private TimeSpan _spent;
    // Время последнего Tick: зазор между вызовами и есть прожитое время восстановления.
    private TimeSpan _lastTick;

    public TrustTunnelStateTracker(TimeSpan noticeAfter, TimeSpan timeoutAfter, TimeSpan maxGap)
    {
        _noticeAfter = noticeAfter;
        _timeoutAfter = timeoutAfter;
        _maxGap = maxGap;
    }

    /// <summary>True после VPN_SS_CONNECTED и до обрыва.</summary>
    public bool Connected { get { lock (_lock) return _connected; } }

    /// <summary>True пока клиент сам возвращает соединение.</summary>
    public bool Recovering { get { lock (_lock) return _recovering; } }

    /// <summary>
    /// Разбирает строку stdout клиента; <paramref name="now"/> — текущее время часов,
    /// от которого отсчитывается начатое восстановление.
    /// </summary>
    public TtSignal OnLine(string line, TimeSpan now)
    {
        lock (_lock)
        {
            // A line with several marks is handled only by the first check that matches, so
            // CONNECTED takes precedence over every other mark.
            if (line.Contains(MarkConnected, StringComparison.Ordinal))
                return HandleConnectedMark();

            if (line.Contains(MarkConnecting, StringComparison.Ordinal))
            {
                _sawConnecting = true;
                return TtSignal.None;
            }

            if (line.Contains(MarkDisconnected, StringComparison.Ordinal))
                return HandleDisconnectedMark();

            // Recovery marks only start the clock. Time is counted in Tick, and nothing is
            // returned from here.
            if (RecoveryMarks.Any(m => line.Contains(m, StringComparison.Ordinal)))
                OnRecoveryMark(now);

            return TtSignal.None;
        }
    }

    /// <summary>Продвигает время восстановления до <paramref name="now"/>.</summary>
    public TtSignal Tick(TimeSpan now)
    {
        lock (_lock)
        {
            // _lastTick moves on every call, even when not recovering. A gap that started before
            // recovery therefore never counts.
            TimeSpan gap = now - _lastTick;
            _lastTick = now;
            if (!_recovering) return TtSignal.None;
            // Зазор длиннее _maxGap (сон, приостановка процесса) не засчитывается.
            if (gap > TimeSpan.Zero && gap <= _maxGap) _spent += gap;

            // Timeout is checked before the notice. If both are crossed in one tick,
            // RecoveryAnnounced is never sent. The state is not reset, so every later Tick keeps
            // returning RecoveryTimedOut until a mark clears it.
            if (_spent >= _timeoutAfter) return TtSignal.RecoveryTimedOut;
            if (!_announced && _spent >= _noticeAfter)
            {
                _announced = true;
                return TtSignal.RecoveryAnnounced;
            }
            return TtSignal.None;
        }
    }

    private TtSignal HandleConnectedMark()
    {
        if (!_connected)
        {
            _connected = true;
            ResetRecovery();
            return TtSignal.Connected;
        }
        // A repeated CONNECTED while connected and not recovering is ignored.
        if (!_recovering)
            return TtSignal.None;

        // «Восстановлено» сообщаем, только если пользователь видел предупреждение.
        bool wasAnnounced = _announced;
        ResetRecovery();
        return wasAnnounced ? TtSignal.Recovered : TtSignal.None;
    }

    private TtSignal HandleDisconnectedMark()
    {
        // Обрыв считается только после VPN_SS_CONNECTING и подключения.
        if (!_sawConnecting || !_connected)
            return TtSignal.None;

        _connected = false;
        ResetRecovery();
        return TtSignal.Dropped;
    }

    private void OnRecoveryMark(TimeSpan now)
    {
        // A repeated recovery mark does not restart the clock. Without an earlier connection it is
        // ignored.
        if (!_connected || _recovering)
            return;
        _recovering = true;
        _announced = false;
        _spent = TimeSpan.Zero;
        // The first Tick counts from the mark, not from the previous Tick.
        _lastTick = now;
    }

    private void ResetRecovery()
    {
        _recovering = false;
        _announced = false;
        _spent = TimeSpan.Zero;
    }
}
