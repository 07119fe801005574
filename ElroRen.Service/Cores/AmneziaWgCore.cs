using System.IO;
using System.Net;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using ElroRen.Core.Ipc;
using ElroRen.Service.Cores.Native;
using Models = ElroRen.Core.Models;

namespace ElroRen.Service.Cores;

/// <summary>
/// AWG-ядро через отдельную службу туннеля WireGuard
/// (см. <see cref="WireGuardServiceManager"/>).
///
///  - запуск — через SCM: службе передаётся путь к конфигу;
///  - установление — ждём появления адаптера, затем первого входящего трафика
///    (с пробными DNS-запросами через туннель);
///  - живость — по состоянию службы и счётчикам адаптера: исходящий растёт,
///    входящий стоит — туннель считается мёртвым;
///  - статистика — через UAPI, при недоступности — счётчики адаптера.
/// </summary>
public sealed class AmneziaWgCore : IVpnCore
{
    /// <summary>Имя туннеля = имя адаптера.</summary>
    private const string TunnelName = "melvotro0";

    // ---- тайминги watchdog-а ----
    /// <summary>Сколько ждём, пока адаптер появится после старта службы.</summary>
    private static readonly TimeSpan AdapterUpTimeout = TimeSpan.FromSeconds(10);
    /// <summary>Сколько ждём первого входящего трафика после появления адаптера.</summary>
    private static readonly TimeSpan FirstTrafficTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Poll period for both establishment waits. A probe step first spends up to ProbeTimeout (1.5
    /// s) on DNS.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan WatchTick = TimeSpan.FromSeconds(3);
    /// <summary>Дольше 30 с без входящих при растущем исходящем — кандидат в мёртвый туннель.</summary>
    private static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxTickGap = TimeSpan.FromSeconds(15);

    /// <summary>Сколько пробных DNS-запросов делаем, прежде чем признать туннель мёртвым.</summary>
    private const int ProbeAttempts = 3;

    /// <summary>Пропусков UAPI до перехода на счётчики адаптера.</summary>
    private const int UapiMaxMisses = 1;

    private readonly ILogger _logger;
    private readonly WireGuardServiceManager _svc;

    private CancellationTokenSource? _watchCts;
    private string? _confPath;
    private IPAddress? _probeTarget;

    private volatile bool _running;
    private int _failed; // 0/1 — Fail отрабатывает однократно (Interlocked)

    /// <summary>UAPI хоть раз отработал — дальше всегда пробуем его первым.</summary>
    private volatile bool _uapiWorked;
    /// <summary>
    /// Counts UAPI failures. With UapiMaxMisses = 1, one miss before any success stops UAPI polling
    /// for this instance.
    /// </summary>
    private int _uapiMisses;

    public AmneziaWgCore(ILogger logger)
    {
        _logger = logger;
        _svc = new WireGuardServiceManager(logger);
    }

    public Models.VpnProtocol Protocol => Models.VpnProtocol.AmneziaWg;

    public event Action<Models.VpnState, string?>? StateChanged;

    public async Task ConnectAsync(ConnectPayload payload, CancellationToken ct)
    {
        if (payload.Awg is null)
            throw new InvalidOperationException("AWG-конфиг отсутствует в payload");

        StateChanged?.Invoke(Models.VpnState.Connecting, null);

        // Конфиг с приватным ключом — в защищённую папку конфигов.
        var configDir = SecureDirectories.EnsureConfigs(_logger);
        _confPath = Path.Combine(configDir, TunnelName + ".conf");
        // Переподключение всегда пишет конфиг с нуля.
        File.Delete(_confPath);
        var content = AwgConfigBuilder.Build(payload.Awg, payload.ExcludedCidrs);
        await File.WriteAllTextAsync(_confPath, content, ct).ConfigureAwait(false);

        // The probe target comes from the config's DNS. When it is null, no probes are sent, the
        // first-traffic wait only polls, and a stall is declared dead without checking.
        _probeTarget = TunnelProbe.ParseTarget(payload.Awg.Dns);

        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Не удалось определить путь к exe службы");

        _svc.Add(TunnelName, _confPath, exe);

        // Set before the watcher starts so that its monitor loop does not exit at once.
        _running = true;
        _watchCts = new CancellationTokenSource();
        // Fire-and-forget: WatchAsync catches its own exceptions and turns them into Fail.
        _ = WatchAsync(_watchCts.Token);
    }

    public Task DisconnectAsync(CancellationToken ct)
    {
        StateChanged?.Invoke(Models.VpnState.Disconnecting, null);
        // The watcher is cancelled before the service is removed, so it does not see the stop as
        // an outside interruption and raise Error.
        _watchCts?.Cancel();
        _running = false;

        try
        {
            _svc.Remove(TunnelName, true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка остановки AWG-службы");
        }

        DeleteConfig();
        StateChanged?.Invoke(Models.VpnState.Disconnected, null);
        return Task.CompletedTask;
    }

    /// <summary>Конфиг c приватным ключом стираем — не копим артефакты на диске.</summary>
    private void DeleteConfig()
    {
        // There is nothing to delete if ConnectAsync never got as far as choosing the path.
        if (_confPath is null) return;
        try
        {
            File.Delete(_confPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AWG: не удалось стереть конфиг с ключами");
        }
    }

    public TunnelStats? GetStats()
    {
        // Пока адаптер поднят, сначала пробуем UAPI (даёт и возраст хэндшейка).
        // Если UAPI ни разу не отработал и промахов уже UapiMaxMisses —
        // больше его не опрашиваем и берём счётчики адаптера.
        if (IsAdapterUp() && (_uapiWorked || _uapiMisses < UapiMaxMisses))
        {
            var uapi = UapiClient.TryGet(TunnelName);
            if (uapi is not null)
            {
                _uapiWorked = true;
                return new TunnelStats
                {
                    RxBytes = uapi.RxBytes,
                    TxBytes = uapi.TxBytes,
                    HandshakeAgeSec = uapi.HandshakeAgeSec,
                };
            }
            // Counted on every failed try, even after UAPI has worked; only the count before the
            // first success matters.
            _uapiMisses++;
        }

        var adapter = AdapterMonitor.GetStats(TunnelName);
        if (adapter is null)
            return null;

        return new TunnelStats
        {
            RxBytes = adapter.Value.RxBytes,
            TxBytes = adapter.Value.TxBytes,
            // У счётчиков адаптера возраста хэндшейка нет.
            HandshakeAgeSec = null,
        };
    }

    /// <summary>
    /// Сторожевой цикл: ждём установления → Connected → следим за живостью.
    /// </summary>
    private async Task WatchAsync(CancellationToken ct)
    {
        try
        {
            if (!await WaitEstablishedAsync(ct).ConfigureAwait(false))
                return; // Fail уже вызван внутри

            StateChanged?.Invoke(Models.VpnState.Connected, null);

            await MonitorAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Штатный останов.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AWG: сбой сторожа");
            // Unexpected errors roll back the tunnel, just like a failed connect.
            Fail(CoreErrors.InternalFailure, rollback: true);
        }
    }

    /// <summary>Ждём полного подключения: адаптер → входящий трафик.</summary>
    private async Task<bool> WaitEstablishedAsync(CancellationToken ct)
    {
        // ЭТАП 1 — поднялся ли адаптер.
        if (!await WaitUntilAsync(() => IsAdapterUp(), AdapterUpTimeout,
                t => Task.Delay(PollInterval, t), ct).ConfigureAwait(false))
        {
            _logger.LogWarning("AWG: адаптер не поднялся за {Sec}с — авто-откат", AdapterUpTimeout.TotalSeconds);
            Fail(CoreErrors.AdapterFailed, rollback: true);
            return false;
        }

        // ЭТАП 2 — пришли ли входящие байты (подгоняем пробными DNS-запросами).
        var baseline = AdapterMonitor.GetStats(TunnelName)?.RxBytes ?? 0;
        if (!await WaitUntilAsync(() => RxGrewSince(baseline), FirstTrafficTimeout,
                ProbeStepAsync, ct).ConfigureAwait(false))
        {
            _logger.LogWarning("AWG: адаптер Up, но входящих байт нет {Sec}с — сервер не отвечает",
                FirstTrafficTimeout.TotalSeconds);
            Fail(CoreErrors.ServerNotResponding, rollback: true);
            return false;
        }

        return true;
    }

    /// <summary>Пробный DNS-запрос + пауза.</summary>
    private async Task ProbeStepAsync(CancellationToken ct)
    {
        if (_probeTarget is not null)
            await TunnelProbe.DnsAsync(_probeTarget, ProbeTimeout, ct).ConfigureAwait(false);

        await Task.Delay(PollInterval, ct).ConfigureAwait(false);
    }

    /// <summary>Контроль живости: служба туннеля и счётчики адаптера.</summary>
    private async Task MonitorAsync(CancellationToken ct)
    {
        var detector = new TunnelStallDetector(StallAfter, MaxTickGap);
        var clock = System.Diagnostics.Stopwatch.StartNew();

        while (!ct.IsCancellationRequested && _running)
        {
            await Task.Delay(WatchTick, ct).ConfigureAwait(false);

            if (!IsServiceRunning())
            {
                ct.ThrowIfCancellationRequested(); // службу снимает штатное отключение
                _logger.LogWarning("AWG: служба туннеля {Name} остановлена снаружи", TunnelName);
                // Rollback is false because the service is already gone. The config is removed
                // later by DisposeAsync, since Fail clears _running.
                Fail(CoreErrors.ConnectionInterrupted, rollback: false);
                return;
            }

            var stats = AdapterMonitor.GetStats(TunnelName);
            // A tick without adapter stats is skipped and leaves the detector untouched.
            if (stats is null) continue;

            if (!NetworkProbe.IsAvailable())
            {
                // Без сети отсчёт зависания не ведём.
                detector.Reset(stats.Value.RxBytes, stats.Value.TxBytes, clock.Elapsed);
                continue;
            }

            if (!detector.Update(stats.Value.RxBytes, stats.Value.TxBytes, clock.Elapsed))
                continue;

            // Кандидат на зависание: проверяем пробными запросами,
            // не придут ли входящие байты.
            if (await ProbeAliveAsync(stats.Value.RxBytes, ct).ConfigureAwait(false))
            {
                // A successful probe restarts stall timing from the current counters.
                detector.Reset(stats.Value.RxBytes, stats.Value.TxBytes, clock.Elapsed);
                continue;
            }

            _logger.LogWarning(
                "AWG: исходящий трафик растёт, входящий стоит {Sec}с — туннель мёртв",
                StallAfter.TotalSeconds);
            Fail(CoreErrors.ServerNotResponding, rollback: true);
            return;
        }
    }

    /// <summary>
    /// Жив ли туннель: до <see cref="ProbeAttempts"/> DNS-запросов, ждём роста входящих байт.
    /// </summary>
    private async Task<bool> ProbeAliveAsync(long rxBefore, CancellationToken ct)
    {
        // Without a probe target, liveness cannot be confirmed, so a stall candidate is treated as
        // dead.
        if (_probeTarget is null) return false;

        // At most ProbeAttempts (3) probes of up to ProbeTimeout (1.5 s) each, roughly 4.5 s. Only
        // bytes received after rxBefore count.
        for (var i = 0; i < ProbeAttempts; i++)
        {
            await TunnelProbe.DnsAsync(_probeTarget, ProbeTimeout, ct).ConfigureAwait(false);
            if (RxGrewSince(rxBefore))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Фатальный отказ — однократно за подключение. При rollback снимаем
    /// службу туннеля и стираем конфиг.
    /// </summary>
    private void Fail(string message, bool rollback)
    {
        // Only the first call on this instance acts, so concurrent failure paths raise Error once.
        if (Interlocked.Exchange(ref _failed, 1) != 0)
            return;

        // Cleared before rollback so that the monitor loop stops on its next check.
        _running = false;

        if (rollback)
        {
            try
            {
                _svc.Remove(TunnelName, true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AWG: откат службы не удался");
            }
            DeleteConfig();
        }

        StateChanged?.Invoke(Models.VpnState.Error, message);
    }

    /// <summary>
    /// Ждёт, пока <paramref name="condition"/> не станет true или не выйдет
    /// таймаут; между проверками выполняет <paramref name="step"/>.
    /// </summary>
    private static async Task<bool> WaitUntilAsync(
        Func<bool> condition, TimeSpan timeout,
        Func<CancellationToken, Task> step, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();

        while (true)
        {
            // Order is cancellation, then condition, then deadline. A condition met exactly at the
            // timeout still counts, and one slow step can overrun the timeout.
            ct.ThrowIfCancellationRequested();
            if (condition()) return true;
            if (clock.Elapsed >= timeout) return false;

            await step(ct).ConfigureAwait(false);
        }
    }

    private static bool RxGrewSince(long baseline)
    {
        var stats = AdapterMonitor.GetStats(TunnelName);
        return stats is not null && stats.Value.RxBytes > baseline;
    }

    /// <summary>
    /// Состояние службы туннеля из SCM: Running или StartPending.
    /// </summary>
    private bool IsServiceRunning()
    {
        try
        {
            using var sc = new ServiceController(WireGuardServiceManager.ServiceShortName(TunnelName));
            // StartPending counts as running, so a service that is still starting is not reported
            // as stopped.
            return sc.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending;
        }
        catch
        {
            // Any SCM error, including a missing service, reads as not running and ends the tunnel
            // as interrupted.
            return false;
        }
    }

    private static bool IsAdapterUp() => AdapterMonitor.IsUp(TunnelName);

    public ValueTask DisposeAsync()
    {
        // Stops the watcher only; the tunnel service itself is left alone here.
        _watchCts?.Cancel();
        _watchCts?.Dispose();

        // Если туннель уже не работает — убираем оставшийся конфиг.
        if (!_running)
            DeleteConfig();

        return ValueTask.CompletedTask;
    }
}
