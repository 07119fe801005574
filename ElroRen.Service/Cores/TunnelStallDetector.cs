namespace ElroRen.Service.Cores;

/// <summary>
/// Чистое ядро распознавания «пакеты ещё идут, а ответы уже нет».
///
/// Выделено отдельно, чтобы его можно было проверить ОФЛАЙН: только счётчики и
/// время, без единого соединения.
///
/// Статистику туннеля берёт вызывающий код снаружи, чтобы здесь не зависеть
/// от конкретного адаптера.
/// </summary>
public sealed class TunnelStallDetector
{
    private readonly TimeSpan _stallAfter;
    private readonly TimeSpan _maxGap;

    private bool _started;
    private long _lastRx;
    private long _lastTx;
    private TimeSpan _lastTickAt;
    private TimeSpan _rxChangedAt;
    private bool _txGrew;

    public TunnelStallDetector(TimeSpan stallAfter, TimeSpan maxGap)
    {
        _stallAfter = stallAfter;
        _maxGap = maxGap;
    }

    /// <summary>Подать текущие суммарно-байтовые счётчики; вернуть true, когда застой доказан.</summary>
    public bool Update(long rx, long tx, TimeSpan now)
    {
        // A gap beyond maxGap restarts the stall clock from now, so time spent asleep never proves
        // a stall.
        if (!_started || now - _lastTickAt > _maxGap)
        {
            // Первый отсчёт или слишком большой зазор между отсчётами:
            // предыдущее состояние к выводу не подходит.
            Reset(rx, tx, now);
            return false;
        }
        _lastTickAt = now;

        bool txGrewNow = tx > _lastTx;
        _lastTx = tx;

        // Any change counts, including a drop in the counter.
        if (rx != _lastRx)
        {
            _lastRx = rx;
            _rxChangedAt = now;
            _txGrew = false;   // входящий снова двигается — этого бывшего застоя тоже больше нет
            return false;
        }

        if (txGrewNow) _txGrew = true;
        // A stall needs tx to have grown at least once since rx last moved. With stallAfter 10s,
        // rx flat from 0s and tx rising at 3s, this first returns true at 10s and stays true on
        // each later update until rx moves.
        return _txGrew && now - _rxChangedAt >= _stallAfter;
    }

    public void Reset(long rx, long tx, TimeSpan now)
    {
        _started = true;
        _lastRx = rx;
        _lastTx = tx;
        _lastTickAt = now;
        _rxChangedAt = now;
        _txGrew = false;
    }
}
