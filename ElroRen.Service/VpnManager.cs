/*
 * Keeps at most one VPN core running and publishes its state to subscribers. Explicit connect,
 * disconnect and dispose raise an epoch counter and cancel background recovery. Each core is
 * started under a one-slot semaphore, and its notifications carry the epoch it was started with,
 * so notifications from an older epoch or a replaced core are dropped. If a core fails after the
 * session has reached Connected, a background loop repeats a cycle: tear down, back off, wait for
 * network, start a new core. It stops when a time budget that excludes network waits runs out
 * while the network is up. Cross-thread fields are guarded by a lock object, and core start and
 * teardown are serialized by the semaphore.
 */
using System.Diagnostics;
using ElroRen.Core;
using ElroRen.Core.Ipc;
using ElroRen.Core.Models;
using ElroRen.Service.Cores;
using Microsoft.Extensions.Logging;

namespace ElroRen.Service;

/// <summary>
/// Владелец одного активного туннеля и единственный источник правды о состоянии VPN:
/// держит текущее ядро, сериализует подключение/отключение и разворачивает сбои
/// установленной сессии в авто-реконнект.
/// <para>Команды UI (connect/disconnect) держат <see cref="_gate"/> и отменяют любой
/// реконнект. Цикл реконнекта берёт <c>_gate</c> только на время отдельных шагов.</para>
/// </summary>
public sealed partial class VpnManager : IAsyncDisposable
{
    /// <summary>Пауза после уборки осиротевших ядер перед новым подключением.</summary>
    private const double OrphanKillSettleSec = 2.5;

    private readonly ILogger<VpnManager> _logger;
    private readonly VpnManagerHooks? _hooks;

    /// <summary>
    /// Holders include ConnectAsync, DisconnectAsync, the background release of a failed core, and
    /// each reconnect step. StartCoreAsync and TeardownAsync run only under it, so _current and
    /// _coreHandler change from one caller at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Scale multiplies every duration constant by this unit. With the default one second,
    /// Scale(2.5) is 2.5 s; a 10 ms unit from the hooks turns it into 25 ms.
    /// </summary>
    private readonly TimeSpan _unit;
    private readonly Func<bool> _networkAvailable;
    private readonly Stopwatch _clockSource;
    /// <summary>
    /// Only notifications from this core are acted on. StartCoreAsync sets it before connecting,
    /// and TeardownAsync clears it before stopping the core.
    /// </summary>
    private volatile IVpnCore? _current;
    /// <summary>
    /// The exact delegate subscribed to _current is kept here so TeardownAsync can unsubscribe that
    /// same instance.
    /// </summary>
    private Action<VpnState, string?>? _coreHandler;
    /// <summary>
    /// Holds the payload of the last explicit connect. The reconnect loop reuses it, and it is null
    /// after disconnect.
    /// </summary>
    private volatile ConnectPayload? _session;
    /// <summary>
    /// Becomes true on the first Connected of the session. It decides whether a later core error
    /// starts reconnection or ends in Error.
    /// </summary>
    private volatile bool _sessionEstablished;

    /// <summary>Пауза между проверками сети при ожидании интернета.</summary>
    private const double NetworkPollSec = 1.0;

    /// <summary>Запас после появления сети перед попыткой подключения.</summary>
    private const double NetworkSettleSec = 2.0;

    /// <summary>Сколько ждём появления сети перед одной попыткой.</summary>
    private const double NetworkWaitMaxSec = 45.0;

    /// <summary>Предельное время одной попытки восстановления.</summary>
    private const double AttemptTimeoutSec = 75.0;

    /// <summary>Бюджет реконнекта, после которого восстановление прекращается.</summary>
    private const double GiveUpAfterSec = 600.0;

    /// <summary>Потолок зазора времени, засчитываемого в бюджет за один шаг.</summary>
    private const double BudgetMaxGapSec = 15.0;

    /// <summary>Текст ошибки по исчерпании бюджета реконнекта.</summary>
    public const string GiveUpText = "Не удаётся подключиться к серверу. Попробуйте другой сервер";

    /// <summary>Текст состояния, пока ждём интернет.</summary>
    private const string NoNetworkText = "Нет сети — жду подключения к интернету…";

    /// <summary>
    /// Guards _epoch, _reconnectCts, _attempt, _failedCore and the state publications that must not
    /// overwrite a newer epoch.
    /// </summary>
    private readonly object _sync;
    /// <summary>
    /// The token source of the live reconnect loop. A loop publishes, attempts or gives up only
    /// while this still refers to its own source.
    /// </summary>
    private CancellationTokenSource? _reconnectCts;
    /// <summary>
    /// Set while a reconnect attempt waits for its new core. OnCoreConnected completes it with
    /// null, and OnCoreFailed completes it with the error text.
    /// </summary>
    private volatile TaskCompletionSource<string?>? _attempt;
    /// <summary>
    /// The core that has already reported an error, so its later notifications are ignored.
    /// StartCoreAsync resets it for each new core.
    /// </summary>
    private volatile IVpnCore? _failedCore;
    /// <summary>
    /// Incremented by CancelReconnect. Handlers and reconnect steps that captured an older value
    /// become no-ops.
    /// </summary>
    private int _epoch;

    public VpnManager(ILogger<VpnManager> logger, VpnManagerHooks? hooks = null, ISessionStore? sessions = null)
    {
        _logger = logger;
        _hooks = hooks;
        _unit = hooks?.TimeUnit ?? TimeSpan.FromSeconds(1);
        _networkAvailable = hooks?.IsNetworkAvailable ?? NetworkProbe.IsAvailable;
        _clockSource = Stopwatch.StartNew();
        _sync = new object();
        _sessions = sessions ?? NullSessionStore.Instance;
    }

    /// <summary>Монотонное время (или подменённое тестами).</summary>
    private TimeSpan Now => _hooks?.Clock is { } clock ? clock() : _clockSource.Elapsed;

    public VpnState State { get; private set; } = VpnState.Disconnected;

    public string? LastError { get; private set; }

    /// <summary>Номер текущей попытки восстановления канала; 0 вне восстановления.</summary>
    public int ReconnectAttempt { get; private set; }

    public event Action<VpnState, string?>? StateChanged;

    /// <summary>Параметры активной сессии для статуса в UI.</summary>
    public VpnProtocol? CurrentProtocol => _session?.Protocol;

    public string? CurrentServerSlug => _session?.ServerSlug;

    public bool KillSwitch => _session?.KillSwitch ?? false;

    /// <summary>
    /// False when there is no session or its excluded CIDR list is null or empty.
    /// </summary>
    public bool RuBypass => _session?.ExcludedCidrs is { Count: > 0 };

    /// <summary>
    /// Явное подключение: отменяет реконнект, стирает сохранённую сессию и поднимает ядро.
    /// Сбой переводит в <see cref="VpnState.Error"/>, снимает ядро и уходит наружу.
    /// </summary>
    public async Task ConnectAsync(ConnectPayload payload, CancellationToken ct)
    {
        // The epoch is raised and the loop cancelled before waiting for the gate. This makes
        // in-flight notifications stale and lets a reconnect step that holds or awaits the gate
        // exit promptly.
        CancelReconnect();
        // The saved session is stored again only after the new core reports Connected.
        _sessions.Clear();
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _session = payload;
            _sessionEstablished = false;
            // CurrentEpoch already includes the increment made above, so the new core's handler
            // belongs to this call.
            await StartCoreAsync(payload, CurrentEpoch, ct).ConfigureAwait(false);
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, "Connect failed");
            // On failure, Error is published, any partly started core is torn down without
            // cancellation, and the exception is rethrown to the caller.
            SetState(VpnState.Error, CoreErrors.FromException(exc));
            await TeardownAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DisconnectAsync(CancellationToken ct)
    {
        CancelReconnect();
        _sessions.Clear();
        // Disconnecting is published before the gate wait, so it appears even while a reconnect
        // step holds the gate.
        SetState(VpnState.Disconnecting, null);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await TeardownAsync(ct).ConfigureAwait(false);
            _session = null;
            _sessionEstablished = false;
            _sessions.Clear();
            SetState(VpnState.Disconnected, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns null when no core is running.
    /// </summary>
    public TunnelStats? GetStats() => _current?.GetStats();

    /// <summary>
    /// The caller must hold _gate. The order is: stop the old core, remove orphans, create,
    /// subscribe, then connect. The epoch argument tags every notification of the new core.
    /// </summary>
    private async Task StartCoreAsync(ConnectPayload payload, int epoch, CancellationToken ct)
    {
        await TeardownAsync(ct).ConfigureAwait(false);
        await KillOrphansAsync().ConfigureAwait(false);

        IVpnCore core = CreateCore(payload.Protocol);
        // The closure captures this core and epoch, so OnCoreState can reject notifications once
        // either has been superseded.
        Action<VpnState, string?> handler = (state, error) => OnCoreState(core, epoch, state, error);
        lock (_sync)
        {
            // Cleared so the new core's first error is not treated as a duplicate of the previous
            // core's.
            _failedCore = null;
        }
        // The core is published and subscribed before ConnectAsync, so notifications raised while
        // connecting pass the identity check in OnCoreState.
        _current = core;
        _coreHandler = handler;
        core.StateChanged += handler;
        await core.ConnectAsync(payload, ct).ConfigureAwait(false);
    }

    private IVpnCore CreateCore(VpnProtocol protocol)
    {
        _logger.LogInformation("Создаю ядро {Protocol}", protocol);
        if (_hooks?.CreateCore is { } create)
            return create(protocol);

        // An unknown protocol throws. ConnectAsync turns that into the Error state, and
        // TryAttemptAsync returns it as the attempt's failure text.
        return protocol switch
        {
            VpnProtocol.TrustTunnel => new TrustTunnelCore(_logger, null),
            VpnProtocol.AmneziaWg => new AmneziaWgCore(_logger),
            _ => throw new ArgumentOutOfRangeException(nameof(protocol), protocol, "Неизвестный протокол"),
        };
    }

    /// <summary>
    /// _current is cleared and the handler unsubscribed first, so notifications raised while the
    /// core stops are ignored. Exceptions from DisconnectAsync, cancellation included, are only
    /// logged, and the core is still disposed.
    /// </summary>
    private async Task TeardownAsync(CancellationToken ct)
    {
        IVpnCore? core = _current;
        if (core is null)
            return;

        _current = null;
        if (_coreHandler is { } handler)
            core.StateChanged -= handler;
        _coreHandler = null;

        try
        {
            await core.DisconnectAsync(ct).ConfigureAwait(false);
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc, "Ошибка при остановке ядра");
        }
        await core.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A hook replaces the whole sweep. Otherwise each trusttunnel_client process is killed with
    /// its tree and given up to 5 s to exit. An exception from one process ends the pass for that
    /// name but not for other names. The 2.5-unit pause happens only if something was actually
    /// killed.
    /// </summary>
    private async Task KillOrphansAsync()
    {
        if (_hooks?.KillOrphans is { } killOrphans)
        {
            await killOrphans().ConfigureAwait(false);
            return;
        }

        bool killed = false;
        foreach (var name in new[] { "trusttunnel_client" })
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    _logger.LogWarning("Убиваю осиротевшее ядро {Name} pid={Pid}", name, p.Id);
                    try
                    {
                        p.Kill(entireProcessTree: true);
                        p.WaitForExit(5000);
                        killed = true;
                    }
                    finally
                    {
                        p.Dispose();
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.LogWarning(exc, "Очистка осиротевшего {Name} не удалась", name);
            }
        }

        if (killed)
            await Task.Delay(Scale(OrphanKillSettleSec)).ConfigureAwait(false);
    }

    /// <summary>
    /// StateChanged fires synchronously on the calling thread, sometimes while _sync is held.
    /// Because attempt defaults to 0, every state other than Reconnecting resets ReconnectAttempt.
    /// </summary>
    private void SetState(VpnState state, string? error, int attempt = 0)
    {
        State = state;
        LastError = error;
        ReconnectAttempt = attempt;
        StateChanged?.Invoke(state, error);
    }

    /// <summary>
    /// The result is truncated to whole ticks; for example, 45 with a one-second unit gives 45 s.
    /// </summary>
    private TimeSpan Scale(double seconds) => TimeSpan.FromTicks((long)(seconds * _unit.Ticks));

    /// <summary>
    /// Cancelling first raises the epoch, so notifications from the core being stopped are dropped
    /// before the gate is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CancelReconnect();
        await TeardownAsync(CancellationToken.None).ConfigureAwait(false);
        _gate.Dispose();
    }

    /// <summary>
    /// _epoch is written under _sync but read here without it, so a volatile read is needed to see
    /// the latest increment.
    /// </summary>
    private int CurrentEpoch => Volatile.Read(ref _epoch);

    /// <summary>
    /// Уведомление ядра о состоянии. Уведомления устаревшей эпохи, чужого или уже
    /// упавшего ядра отбрасываются.
    /// </summary>
    private void OnCoreState(IVpnCore core, int epoch, VpnState state, string? error)
    {
        // Three filters apply: a stale epoch, a core that is no longer current, and a core already
        // marked failed.
        if (epoch != CurrentEpoch || !ReferenceEquals(core, _current) || ReferenceEquals(core, _failedCore))
            return;

        switch (state)
        {
            case VpnState.Error:
                OnCoreFailed(core, epoch, error);
                break;
            case VpnState.Connected:
                OnCoreConnected(epoch);
                break;
            case VpnState.Connecting when _attempt is not null:
                // Во время попытки восстановления UI продолжает показывать Reconnecting.
                break;
            default:
                // Other states pass straight through, for example Connecting during an explicit
                // connect.
                SetState(state, error);
                break;
        }
    }

    private void OnCoreConnected(int epoch)
    {
        TaskCompletionSource<string?>? attempt;

        lock (_sync)
        {
            // The epoch is rechecked under the lock because CancelReconnect may have run after
            // OnCoreState's unlocked check.
            if (epoch != _epoch)
                return;

            // The session is saved only on the first Connected of a session and not while
            // _systemShutdown is set.
            if (!_sessionEstablished && !_systemShutdown)
            {
                // Сессия сохраняется для авто-возобновления только после рукопожатия.
                ElroRen.Core.Ipc.ConnectPayload? saved = _session;
                if (saved is not null)
                    SaveSessionLocked(saved);
            }

            _sessionEstablished = true;
            // The pending attempt is taken and cleared under the lock but completed after it is
            // released, so the waiting reconnect step does not resume inside _sync.
            attempt = _attempt;
            _attempt = null;
            SetState(VpnState.Connected, null);
        }
        attempt?.TrySetResult(null);
    }

    /// <summary>
    /// Сбой ядра: во время попытки отдаёт причину ей, в установленной сессии запускает
    /// реконнект, иначе переводит в <see cref="VpnState.Error"/> и снимает ядро в фоне.
    /// </summary>
    private void OnCoreFailed(IVpnCore core, int epoch, string? error)
    {
        TaskCompletionSource<string?>? attempt;
        ElroRen.Core.Ipc.ConnectPayload? session;
        string cause;
        lock (_sync)
        {
            // A repeated error from the same core, or one from an older epoch, is dropped here.
            if (epoch != _epoch || ReferenceEquals(core, _failedCore))
                return;

            _failedCore = core;
            attempt = _attempt;
            session = _session;
        }
        cause = error ?? CoreErrors.Unknown;
        _logger.LogWarning("Ядро {Protocol} сообщило об ошибке: {Error}", core.Protocol, cause);

        // While an attempt is waiting, the error becomes that attempt's result, and the reconnect
        // loop decides what to do next.
        if (attempt is not null)
        {
            attempt.TrySetResult(cause);
            return;
        }

        // A failure of an established session hands over to background reconnection, with the
        // current epoch as its guard.
        if (_sessionEstablished && session is not null)
        {
            StartReconnect(session, cause, epoch);
            return;
        }

        // A failure before the first Connected ends in Error. The epoch is rechecked so a stale
        // failure cannot overwrite the state of a newer connect.
        lock (_sync)
        {
            if (epoch != _epoch)
                return;
            SetState(VpnState.Error, cause);
        }
        // Teardown needs _gate, so it runs on the thread pool instead of blocking the core's
        // notification callback.
        _ = Task.Run(() => ReleaseFailedCoreAsync(core));
    }

    /// <summary>
    /// After acquiring the gate, the core is torn down only if nothing has replaced it. Exceptions
    /// are logged, not rethrown.
    /// </summary>
    private async Task ReleaseFailedCoreAsync(IVpnCore core)
    {
        try
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Снимаем ядро, только если его ещё не заменило новое подключение.
                if (ReferenceEquals(_current, core))
                    await TeardownAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc, "Не удалось снять упавшее ядро");
        }
    }

    /// <summary>
    /// Запускает цикл реконнекта в фоне, заменяя и отменяя предыдущий.
    /// </summary>
    private void StartReconnect(ConnectPayload payload, string? cause, int epoch)
    {
        // The new source is swapped in under the lock and the previous one is cancelled outside
        // it. The epoch check keeps a failure that raced with an explicit command from starting a
        // loop.
        CancellationTokenSource cts = new();
        CancellationTokenSource? previous;
        lock (_sync)
        {
            if (epoch != _epoch)
                return;
            previous = _reconnectCts;
            _reconnectCts = cts;
        }
        previous?.Cancel();
        _ = Task.Run(() => RunReconnectAsync(payload, cause, cts));
    }

    /// <summary>
    /// Clearing _attempt detaches any waiting attempt, and the cancelled token ends the loop that
    /// owns it.
    /// </summary>
    private void CancelReconnect()
    {
        CancellationTokenSource? cts;
        lock (_sync)
        {
            _epoch++;
            cts = _reconnectCts;
            _reconnectCts = null;
            _attempt = null;
        }
        cts?.Cancel();
    }

    /// <summary>
    /// Цикл восстановления по расписанию бэкоффа с ожиданием интернета между попытками;
    /// по исчерпании бюджета <see cref="GiveUpAfterSec"/> при доступной сети — финал
    /// <see cref="VpnState.Error"/>.
    /// </summary>
    private async Task RunReconnectAsync(ConnectPayload payload, string? cause, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        var backoff = new ReconnectBackoff(_unit);
        // The loop stops trying after 600 counted units, and any single step adds at most 15 units
        // to the count.
        var budget = new ReconnectBudget(Scale(GiveUpAfterSec), Scale(BudgetMaxGapSec));
        var lastError = cause;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // A null error means the core reached Connected, so the loop ends and the
                    // finally block clears its fields.
                    var (error, parkedNoInternet) = await ReconnectStepAsync(payload, backoff, budget, lastError, cts).ConfigureAwait(false);
                    if (error is null)
                        return;
                    lastError = parkedNoInternet ? NoNetworkText : error;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the outer catch can end the loop quietly.
                    throw;
                }
                catch (Exception exc)
                {
                    // Цикл не должен умереть молча — иначе состояние навсегда осталось бы Reconnecting.
                    _logger.LogError(exc, "Авто-реконнект #{N}: неожиданный сбой", backoff.Attempt);
                    lastError = CoreErrors.FromException(exc);
                    // The one-unit pause keeps a repeating unexpected exception from spinning the
                    // loop.
                    await Task.Delay(Scale(1.0), ct).ConfigureAwait(false);
                }

                // With the budget exhausted and the network up, GiveUpAsync ends the loop. Without
                // network, the last iteration is discarded and retries continue under the
                // no-network text.
                if (budget.Exhausted)
                {
                    if (_networkAvailable())
                    {
                        if (await GiveUpAsync(cts, lastError).ConfigureAwait(false))
                            return;
                    }
                    budget.DiscardIteration();
                    lastError = NoNetworkText;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // The fields are cleared only if they still belong to this loop, so a newer loop's
            // state stays intact.
            lock (_sync)
            {
                if (ReferenceEquals(_reconnectCts, cts))
                {
                    _reconnectCts = null;
                    _attempt = null;
                }
            }
        }
    }

    /// <summary>
    /// Одна итерация: снять текущее ядро, выждать задержку, дождаться сети и попробовать
    /// подключиться. Ожидание сети в бюджет не засчитывается.
    /// </summary>
    private async Task<(string? Error, bool ParkedNoInternet)> ReconnectStepAsync(
        ConnectPayload payload,
        ReconnectBackoff backoff,
        ReconnectBudget budget,
        string? lastError,
        CancellationTokenSource cts)
    {
        var ct = cts.Token;
        // NextDelay also advances backoff.Attempt, which is the number used in the log and the
        // published state.
        var delay = backoff.NextDelay();
        _logger.LogWarning("Авто-реконнект #{N} через {Sec:0.###} с (причина: {Err})",
            backoff.Attempt, delay.TotalSeconds, lastError);
        // Reconnecting with the attempt number is published before the old core is released.
        PublishReconnecting(cts, lastError, backoff.Attempt);
        await ReleaseCurrentAsync(ct).ConfigureAwait(false);

        // Time is counted from here. Pause and Resume exclude the network wait, and the finally
        // block's Pause closes the interval even when an exception occurs.
        budget.BeginIteration(Now);
        try
        {
            await DelayWithBudgetAsync(delay, budget, ct).ConfigureAwait(false);

            budget.Pause(Now);
            bool networkUp = await WaitForNetworkAsync(cts, lastError, backoff.Attempt).ConfigureAwait(false);
            budget.Resume(Now);

            var error = await TryAttemptAsync(payload, cts, budget).ConfigureAwait(false);
            // Неудача без сети не списывается с бюджета.
            if (error is not null && !networkUp)
                budget.DiscardIteration();
            return (error, error is not null && !networkUp);
        }
        finally
        {
            budget.Pause(Now);
        }
    }

    /// <summary>
    /// Задержка до следующей попытки короткими шагами с отметкой бюджета на каждом.
    /// </summary>
    private async Task DelayWithBudgetAsync(TimeSpan delay, ReconnectBudget budget, CancellationToken ct)
    {
        // The wait sleeps in one-unit slices and ticks the budget each time. A delay of 3.4 units
        // sleeps 1, 1, 1 and 0.4, then ticks once more when the remaining time is zero or less.
        TimeSpan end = Now + delay;
        TimeSpan slice = Scale(1.0);

        while (true)
        {
            TimeSpan now = Now;
            budget.Tick(now);
            TimeSpan remaining = end - now;
            if (remaining <= TimeSpan.Zero)
                return;
            await Task.Delay(remaining < slice ? remaining : slice, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Бюджет исчерпан: снимает ядро и, если сеть всё ещё есть, переводит в
    /// <see cref="VpnState.Error"/>. Возвращает <see langword="false"/>, если сеть пропала
    /// и восстановление нужно продолжить.
    /// </summary>
    private async Task<bool> GiveUpAsync(CancellationTokenSource cts, string? lastError)
    {
        // GiveUpAfterSec / 60 logs 600 seconds as 10 minutes.
        _logger.LogError(
            "Авто-реконнект: бюджет {Min:0.#} мин исчерпан — прекращаю (последняя ошибка: {Err})",
            GiveUpAfterSec / 60, lastError);

        // The core is released before the network is rechecked. If the network has dropped, false
        // sends the loop back to retrying.
        await ReleaseCurrentAsync(cts.Token).ConfigureAwait(false);

        if (!_networkAvailable())
            return false;

        lock (_sync)
        {
            // A superseded loop returns true and stops without publishing anything.
            if (!ReferenceEquals(_reconnectCts, cts))
                return true;
            _reconnectCts = null;
            _attempt = null;
            // The session is marked not established, Error is published with GiveUpText, and the
            // saved session is cleared.
            _sessionEstablished = false;

            SetState(VpnState.Error, GiveUpText);
            _sessions.Clear();
        }

        return true;
    }

    /// <summary>
    /// Tears down the current core under the gate; only the gate wait observes the token.
    /// </summary>
    private async Task ReleaseCurrentAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await TeardownAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Ожидание интернета до <see cref="NetworkWaitMaxSec"/> перед попыткой; возвращает,
    /// появилась ли сеть.
    /// </summary>
    private async Task<bool> WaitForNetworkAsync(CancellationTokenSource cts, string? lastError, int attempt)
    {
        // Returns immediately when the network is already up. Otherwise it polls every unit for up
        // to 45 units, then waits 2 more units if the network appeared.
        if (_networkAvailable())
            return true;

        var ct = cts.Token;
        PublishReconnecting(cts, NoNetworkText, attempt);

        // The 45-unit limit is measured with a new Stopwatch, not Now, so a hook clock does not
        // shorten or extend it.
        var clock = Stopwatch.StartNew();
        TimeSpan maxWait = Scale(NetworkWaitMaxSec);
        while (!_networkAvailable() && clock.Elapsed < maxWait)
            await Task.Delay(Scale(NetworkPollSec), ct).ConfigureAwait(false);

        bool appeared = _networkAvailable();
        if (appeared)
            await Task.Delay(Scale(NetworkSettleSec), ct).ConfigureAwait(false);

        // Restores the previous error text if the network appeared, otherwise keeps the no-network
        // text.
        PublishReconnecting(cts, appeared ? lastError : NoNetworkText, attempt);
        return appeared;
    }

    /// <summary>Одна попытка восстановления: <c>null</c> — успешно, иначе причина провала.</summary>
    private async Task<string?> TryAttemptAsync(ConnectPayload payload, CancellationTokenSource cts, ReconnectBudget budget)
    {
        var ct = cts.Token;
        // Continuations run asynchronously, so completing the source from a core notification does
        // not run the waiting step on that notification's thread.
        var outcome = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            int epoch;
            lock (_sync)
            {
                // Rechecked after the gate wait. A loop superseded in the meantime throws
                // cancellation and exits.
                if (!ReferenceEquals(_reconnectCts, cts))
                    throw new OperationCanceledException(ct);
                // _attempt is set before the core starts, so Connecting notifications are
                // suppressed and the outcome is captured even if the core reports during
                // ConnectAsync.
                _attempt = outcome;
                epoch = _epoch;
            }

            await StartCoreAsync(payload, epoch, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc, "Авто-реконнект: ядро не запустилось");
            // A failure to start becomes this attempt's error text instead of ending the loop.
            return CoreErrors.FromException(exc);
        }
        finally
        {
            _gate.Release();
        }

        // The gate is released before waiting, so explicit commands can run while the attempt is
        // pending.
        return await WaitOutcomeAsync(outcome, budget, ct).ConfigureAwait(false);
    }

    private async Task<string?> WaitOutcomeAsync(TaskCompletionSource<string?> outcome, ReconnectBudget budget, CancellationToken ct)
    {
        // Polls in one-unit slices, ticking the budget each time. It returns a timeout text after
        // 75 units, and cancellation is noticed at the top of the next slice.
        TimeSpan deadline = Now + Scale(AttemptTimeoutSec);
        TimeSpan slice = Scale(1.0);

        while (!outcome.Task.IsCompleted)
        {
            ct.ThrowIfCancellationRequested();
            TimeSpan now = Now;
            budget.Tick(now);
            if (now >= deadline)
                return "Подключение не завершилось за отведённое время";
            await Task.WhenAny(outcome.Task, Task.Delay(slice, ct)).ConfigureAwait(false);
        }
        // A final tick counts the time between the last slice and completion.
        budget.Tick(Now);
        return await outcome.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Публикует Reconnecting, только если этот цикл реконнекта всё ещё текущий.
    /// </summary>
    private void PublishReconnecting(CancellationTokenSource cts, string? error, int attempt)
    {
        // A superseded loop publishes nothing.
        lock (_sync)
        {
            if (!ReferenceEquals(_reconnectCts, cts))
                return;
            SetState(VpnState.Reconnecting, error, attempt);
        }
    }
}
