using System.Diagnostics;
using Microsoft.Extensions.Logging;
using ElroRen.Core;
using ElroRen.Core.Ipc;
using ElroRen.Core.Models;
using ElroRen.Service.Cores.Native;

namespace ElroRen.Service.Cores;

public sealed record TrustTunnelCoreOptions
{
    /// <summary>Явный путь к trusttunnel_client.exe; null — по AppPaths.NativeDir.</summary>
    public string? ExePath { get; init; }
    /// <summary>Явный каталог для конфига; null — SecureDirectories.EnsureConfigs.</summary>
    public string? ConfigDir { get; init; }
    /// <summary>
    /// Null lets ChildProcess pick its default log directory.
    /// </summary>
    public string? LogDir { get; init; }
    /// <summary>Как читать версию исполняемого — в тестах подменяется, без чтения файла.</summary>
    public Func<string, string?>? ClientVersionReader { get; init; }

    // Восстановление короче этого пользователю не показывается: короткий обрыв
    // клиент переживает сам, и тревога по живому соединению была бы ложной.
    public TimeSpan RecoveryNoticeAfter { get; init; } = TimeSpan.FromSeconds(3);
    // После этого считаем, что сам клиент не управится, и честно откатываем.
    public TimeSpan RecoveryTimeout { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Polling period of the monitor once the tunnel is up. The tracker's timeouts are checked on
    /// each tick even when the client prints nothing.
    /// </summary>
    public TimeSpan MonitorTick { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// How long WaitConnectedAsync waits for VPN_SS_CONNECTED.
    /// </summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// trusttunnel_client.exe как дочерний процесс. Состояние туннеля читается из stdout
/// клиента через <see cref="TrustTunnelStateTracker"/>:
///   Connected:  после первого VPN_SS_CONNECTED; дубликат — no-op.
///   Dropped:    VPN_SS_DISCONNECTED только после CONNECTING и подключения.
///   Recovery:   метки восстановления — клиент восстанавливает соединение сам;
///               затянувшееся восстановление завершается ошибкой.
/// </summary>
public sealed class TrustTunnelCore : IVpnCore, IAsyncDisposable
{
    private readonly ILogger _log;
    private const string ExeName = "trusttunnel_client.exe";
    private readonly TrustTunnelCoreOptions _opt;
    private readonly ChildProcess _proc;
    /// <summary>
    /// One monotonic clock feeds every tracker timestamp, so wall-clock changes cannot skew
    /// recovery timing.
    /// </summary>
    private readonly Stopwatch _clock;

    // Зазор между тиками дольше этого (сон, приостановка процесса) во время
    // восстановления не засчитывается.
    private static readonly TimeSpan MaxTickGap = TimeSpan.FromSeconds(15);

    private TrustTunnelStateTracker? _tracker;
    private CancellationTokenSource? _watchCts;
    private string? _confPath;   // здесь учётные данные — удаляется при отключении
    private bool _killSwitch;
    /// <summary>
    /// An int so Interlocked can switch it from 0 to 1 exactly once per failure.
    /// </summary>
    private int _failed;
    private bool _bypassSupported;

    public TrustTunnelCore(ILogger logger, TrustTunnelCoreOptions? options = null)
    {
        _log = logger;
        _opt = options ?? new TrustTunnelCoreOptions();
        // With no options given, the log directory is null and ChildProcess uses its default.
        _proc = new(logger, "tt", options?.LogDir);
        _clock = Stopwatch.StartNew();
        // Reported as supported until ConnectAsync reads the real client version.
        _bypassSupported = true;
    }

    /// <summary>Текст для пользователя по режиму.</summary>
    public static string RecoveryText(bool killSwitch)
        => killSwitch
            ? "Соединение потеряно — интернет заблокирован до восстановления"
            : "Соединение с сервером потеряно — восстанавливаю… Трафик сейчас идёт без VPN";

    public VpnProtocol Protocol => VpnProtocol.TrustTunnel;
    public bool BypassAppsSupported => _bypassSupported;

    public event Action<VpnState, string?>? StateChanged;

    public async Task ConnectAsync(ConnectPayload payload, CancellationToken ct)
    {
        if (payload.Tt is null)
            throw new InvalidOperationException("TrustTunnel-конфиг отсутствует в payload");

        StateChanged?.Invoke(VpnState.Connecting, null);

        _killSwitch = payload.KillSwitch;
        var tracker = new TrustTunnelStateTracker(
            _opt.RecoveryNoticeAfter, _opt.RecoveryTimeout, MaxTickGap);
        _tracker = tracker;

        string exe = _opt.ExePath ?? Path.Combine(AppPaths.NativeDir, ExeName);
        string clientVersion = (_opt.ClientVersionReader ?? TrustTunnelClient.ReadVersion)(exe);
        _bypassSupported = TrustTunnelClient.SupportsBypassApps(clientVersion);

        // bypass_apps понимает не каждая сборка клиента: незнакомая опция ломает
        // разбор конфига, и VPN тогда просто не поднялся бы. Подключение из-за этого
        // не отказывается — список пользователя выпускается в конфиг ТОЛЬКО для
        // совместимого клиента.
        string configDir = _opt.ConfigDir ?? SecureDirectories.EnsureConfigs(_log);
        System.IO.Directory.CreateDirectory(configDir);
        _confPath = Path.Combine(configDir, "trusttunnel.toml");
        var toml = TrustTunnelTomlBuilder.Build(
            payload.Tt, payload.KillSwitch, payload.ExcludedCidrs,
            ApplicableBypassApps(payload, clientVersion));
        // File.Delete does nothing when the file is missing, so the first connect does not throw
        // here.
        File.Delete(_confPath);
        await File.WriteAllTextAsync(_confPath, toml, ct).ConfigureAwait(false);

        // Handlers are attached before Start, so the first output line and an early exit are not
        // missed.
        _proc.LineReceived += OnCoreLine;
        _proc.Exited += OnProcessExited;
        _proc.Start(exe, ["--config", _confPath]);

        _watchCts = new CancellationTokenSource();
        _ = WatchAsync(tracker, _watchCts.Token);
    }

    public Task DisconnectAsync(CancellationToken ct)
    {
        StateChanged?.Invoke(VpnState.Disconnecting, null);
        // The watcher is cancelled and the handlers detached before Stop, so a deliberate stop is
        // not reported as a failure.
        _watchCts?.Cancel();
        _proc.LineReceived -= OnCoreLine;
        _proc.Exited -= OnProcessExited;
        _proc.Stop(TimeSpan.FromSeconds(10));
        // The config is deleted only after the process has been stopped.
        DeleteConfig();
        StateChanged?.Invoke(VpnState.Disconnected, null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Обходные приложения, которые ляжут в конфиг: только у сборки, которая их поймёт,
    /// а неприменённый список сопровождается причиной в журнале, не молчанием.
    /// </summary>
    private IReadOnlyList<string> ApplicableBypassApps(ConnectPayload payload, string? clientVersion)
    {
        // Cleaning comes before the count check, so a list of only blank entries counts as empty
        // and logs nothing.
        var apps = BypassAppsPolicy.Clean(payload.BypassApps);
        if (apps.Count == 0) return apps;
        if (!_bypassSupported)
        {
            _log.LogWarning("TT: клиент версии «{Version}» не поддерживает bypass_apps — список ({Count}) не применяю",
                clientVersion ?? "неизвестна", apps.Count);
            return Array.Empty<string>();
        }
        _log.LogInformation("TT: приложений мимо VPN: {Count}", apps.Count);
        return apps;
    }

    private void DeleteConfig()
    {
        if (_confPath is null) return;
        // Здесь логин/пароль — файл не должен оставаться на диске.
        try { File.Delete(_confPath); }
        catch (Exception ex) { _log.LogWarning(ex, "TT: не удалось стереть конфиг с учётными данными"); }
    }

    public TunnelStats? GetStats()
    {
        var stats = AdapterMonitor.GetStats(TrustTunnelTomlBuilder.AdapterName);
        return stats is null ? null : new TunnelStats { RxBytes = stats.Value.RxBytes, TxBytes = stats.Value.TxBytes };
    }

    // --- распознавание потока stdout ------------------------------------------------

    private void OnCoreLine(string line)
    {
        var tracker = _tracker;
        if (tracker is not null) Apply(tracker.OnLine(line, _clock.Elapsed));
    }

    private void Apply(TtSignal signal)
    {
        // After a fatal failure later ordinary states must not revive the tunnel UI.
        if (signal != TtSignal.None && Volatile.Read(ref _failed) != 0) return;

        switch (signal)
        {
            case TtSignal.Connected:
                _log.LogInformation("TT: ядро сообщило VPN_SS_CONNECTED");
                StateChanged?.Invoke(VpnState.Connected, null);
                return;
            case TtSignal.RecoveryAnnounced:
                _log.LogWarning("TT: клиент восстанавливает соединение сам (kill switch: {Ks})", _killSwitch);
                StateChanged?.Invoke(VpnState.Reconnecting, RecoveryText(_killSwitch));
                return;
            case TtSignal.Recovered:
                _log.LogInformation("TT: клиент восстановил соединение сам");
                StateChanged?.Invoke(VpnState.Connected, null);
                return;
            case TtSignal.Dropped:
                // До поднятия туннеля это не «обрыв» — WaitConnectedAsync там
                // отвечает за честное сообщение; здесь же обрыв ПОСЛЕ connect.
                Fail(CoreErrors.ConnectionDropped, "клиент сообщил VPN_SS_DISCONNECTED после подключения");
                return;
            case TtSignal.RecoveryTimedOut:
                Fail(
                    CoreErrors.RecoveryFailed,
                    $"восстановление клиента длится дольше {_opt.RecoveryTimeout.TotalSeconds:0} с");
                return;
        }
    }

    private async Task WatchAsync(TrustTunnelStateTracker tracker, CancellationToken ct)
    {
        try
        {
            // Steady monitoring starts only after the tunnel has come up.
            if (!await WaitConnectedAsync(tracker, ct).ConfigureAwait(false)) return;
            while (!ct.IsCancellationRequested && Volatile.Read(ref _failed) == 0)
            {
                await Task.Delay(_opt.MonitorTick, ct).ConfigureAwait(false);
                if (!_proc.IsRunning)
                {
                    Fail(ExitText(_proc.ExitCode, connected: true),
                         "процесс клиента неожиданно остановлен" + ExitSuffix());
                    return;
                }
                // Tick lets the tracker time out a recovery even when no new line arrives.
                Apply(tracker.Tick(_clock.Elapsed));
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task<bool> WaitConnectedAsync(TrustTunnelStateTracker tracker, CancellationToken ct)
    {
        // Polled every 500 ms. With the default 30 s timeout that is about 60 checks.
        var step = TimeSpan.FromMilliseconds(500);
        var clock = Stopwatch.StartNew();
        while (!ct.IsCancellationRequested && clock.Elapsed < _opt.ConnectTimeout)
        {
            if (tracker.Connected)
                return true;
            if (!_proc.IsRunning)
            {
                Fail(ExitText(_proc.ExitCode, connected: false),
                     "процесс клиента завершился до поднятия туннеля" + ExitSuffix());
                return false;
            }
            await Task.Delay(step, ct).ConfigureAwait(false);
        }
        // Cancellation means a disconnect was requested, which is not a failure.
        if (ct.IsCancellationRequested) return false;
        // Re-check so a Connected line arriving right at the timeout is not treated as a failure.
        if (tracker.Connected) return true;
        // Stop marks the process as stopping, so its exit does not raise Exited and a second
        // failure.
        _proc.Stop(TimeSpan.FromSeconds(5));
        Fail(CoreErrors.ServerNotResponding,
             $"VPN_SS_CONNECTED не пришёл за {_opt.ConnectTimeout.TotalSeconds:0} с — авто-откат");
        return false;
    }

    /// <summary>
    /// Raised only for exits that happen outside Stop.
    /// </summary>
    private void OnProcessExited(int code)
    {
        Fail(
            ExitText(code, connected: _tracker?.Connected == true),
            $"процесс клиента завершился с кодом {code}");
    }

    /// <summary>
    /// Empty when no exit code has been recorded.
    /// </summary>
    private string ExitSuffix()
        => _proc.ExitCode is { } code ? $" (код {code})" : "";

    /// <summary>
    /// Exit code 0 or an unknown code is reported as a failure to reach the server
    /// rather than as a crash of the connection.
    /// </summary>
    private static string ExitText(int? code, bool connected)
        => code is null or 0
            ? CoreErrors.ServerUnreachable
            : (connected ? CoreErrors.ConnectionInterrupted : CoreErrors.StartFailed);

    private void Fail(string message, string detail)
    {
        // Only the first failure is reported. Output lines, the Exited event and the watcher can
        // all reach here, and later calls return silently.
        if (Interlocked.Exchange(ref _failed, 1) != 0) return;
        _log.LogWarning("TT: сбой ядра — {Detail}; пользователю: «{Text}»", detail, message);
        StateChanged?.Invoke(VpnState.Error, message);
    }

    public ValueTask DisposeAsync()
    {
        // The watcher is cancelled before its token source is disposed.
        _watchCts?.Cancel();
        _watchCts?.Dispose();
        _proc.LineReceived -= OnCoreLine;
        _proc.Exited -= OnProcessExited;
        _proc.Dispose();
        DeleteConfig();
        return ValueTask.CompletedTask;
    }
}
