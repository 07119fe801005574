/*
 * Collects connection diagnostics and sends them to the backend in batches, using only state and
 * traffic counters pushed by the IPC client. OnIpcEvent turns state changes into events and keeps
 * the latest rx/tx/handshake values. A loop started by Start wakes every 20 s, records a sample
 * while connected, and flushes both queues through the API client. Items that fail to send are
 * queued again and retried on the next flush. OnConnecting should be called before a connect so
 * that the server and protocol are known before the first daemon event. DisposeAsync stops the
 * loop.
 */
using System.Collections.Concurrent;
using ElroRen.App.Ipc;
using ElroRen.App.Services;
using ElroRen.Core;
using ElroRen.Core.Api;
using ElroRen.Core.Ipc;
using ElroRen.Core.Models;

namespace ElroRen.App.Telemetry;

/// <summary>
/// Отчёты в бэкенд: события (connect / disconnect / reconnect /
/// error / freeze) сразу и типовой sample каждые 20 секунд на активной
/// сессии. Всё копится в памяти и уходит одним batch раз в минуту или при
/// переполнении буфера (20). Sample берётся из последнего IPC-события демона
/// (rx/tx/handshake), поэтому дополнительных обращений к агенту нет.
/// </summary>
public sealed class DiagnosticsService : IAsyncDisposable
{
    /// <summary>
    /// Each loop pass samples first and then checks the flush rule: 60 s since the last flush, or
    /// at least 20 queued items. A threshold reached between passes is therefore noticed up to 20 s
    /// later.
    /// </summary>
    private const int SampleIntervalMs = 20000;
    private const int FlushIntervalMs = 60000;
    private const int FlushThreshold = 20;
    /// <summary>
    /// Per-queue cap: Enqueue drops the oldest items above 500, so a long outage loses the earliest
    /// data first.
    /// </summary>
    private const int MaxBuffer = 500;
    /// <summary>
    /// With a 20 s interval, three non-growing samples in a row are about a minute of silence. Each
    /// such run produces one freeze event.
    /// </summary>
    private const int FreezeCycles = 3;
    private static readonly string AppVersion = "win-" + AppInfo.VersionName;

    private readonly ElroRenApiClient _api;
    private readonly IpcClient _ipc;
    private readonly ConcurrentQueue<DiagnosticEvent> _events = new();
    private readonly ConcurrentQueue<DiagnosticSample> _samples = new();
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Set by OnConnecting or by the first IPC event that carries a slug, and cleared on
    /// disconnect. No sample is taken while the slug is null.
    /// </summary>
    private volatile string? _serverSlug;
    private volatile string? _protocol;
    /// <summary>
    /// Written by the IPC handler and read by the loop on a thread-pool task. Interlocked keeps
    /// these 64-bit reads and writes whole.
    /// </summary>
    private long _lastRx;
    private long _lastTx;
    private long? _lastHandshakeAgeSec;
    /// <summary>
    /// -1 means there is no baseline yet, so the next sample cannot count as frozen.
    /// </summary>
    private long _prevTrafficSum = -1;
    private int _frozenCycles;
    private VpnState _state = VpnState.Disconnected;
    private Task? _loop;

    public DiagnosticsService(ElroRenApiClient api, IpcClient ipc)
    {
        _api = api;
        _ipc = ipc;
        _ipc.EventReceived += OnIpcEvent;
    }

    public void Start()
    {
        // ??= makes repeated Start calls reuse the first loop.
        _loop ??= Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>Вызывается из бизнес-логики до Connect: сервер и протокол известны только ей.</summary>
    public void OnConnecting(string serverSlug, string protocol)
    {
        _serverSlug = serverSlug;
        _protocol = protocol;
        // Resetting the baseline keeps a new session's counters, which may start below the
        // previous session's total, from being read as a freeze.
        _prevTrafficSum = -1;
        _frozenCycles = 0;
    }

    private void OnIpcEvent(IpcEvent evt)
    {
        var prev = _state;
        var cur = evt.EffectiveState;
        _state = cur;

        if (evt.ServerSlug is { } slug)
        {
            // ??= keeps the values given by OnConnecting; the daemon's values only fill gaps.
            _serverSlug ??= slug;
            _protocol ??= evt.Protocol?.ToWire();
        }
        // Stats are stored before the state check, so same-state events still refresh the numbers
        // that CollectSample reads.
        if (evt.Stats is { } stats)
        {
            Interlocked.Exchange(ref _lastRx, stats.RxBytes);
            Interlocked.Exchange(ref _lastTx, stats.TxBytes);
            _lastHandshakeAgeSec = stats.HandshakeAgeSec;
        }

        if (prev == cur)
        {
            return;
        }
        switch (cur)
        {
            case VpnState.Connecting:
            case VpnState.Paused:
                break;
            case VpnState.Connected:
                // Connecting→Connected logs connect, and recovery from Disconnected, Reconnecting
                // or Error logs reconnect. Paused→Connected logs nothing.
                if (prev == VpnState.Connecting)
                {
                    LogEvent("connect");
                }
                else if (prev is VpnState.Disconnected or VpnState.Reconnecting or VpnState.Error)
                {
                    LogEvent("reconnect");
                }
                break;
            case VpnState.Error:
                if (prev == VpnState.Connected)
                {
                    LogEvent("error", evt.Error);
                }
                break;
            case VpnState.Disconnecting:
            case VpnState.Disconnected:
                // Disconnecting followed by Disconnected logs only once, because the second step's
                // previous state is Disconnecting. The slug is cleared after LogEvent so the event
                // still names the server.
                if (prev is VpnState.Connected or VpnState.Paused)
                {
                    LogEvent("disconnect");
                    _serverSlug = null;
                    _protocol = null;
                }
                break;
            case VpnState.Reconnecting:
                // Every entry into Reconnecting logs an error, whatever the previous state was.
                LogEvent("error", evt.Error);
                break;
            default:
                break;
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // TickCount64 is monotonic, so clock changes do not shift the flush timing. The first
        // timed flush comes 60 s after start.
        long lastFlush = Environment.TickCount64;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                CollectSample();
                if (Environment.TickCount64 - lastFlush >= FlushIntervalMs
                    || _events.Count + _samples.Count >= FlushThreshold)
                {
                    await FlushAsync(ct).ConfigureAwait(false);
                    lastFlush = Environment.TickCount64;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // диагностика никогда не должна ронять приложение
            }

            try
            {
                // The delay follows the work, so the first sample is taken as soon as the loop
                // starts.
                await Task.Delay(SampleIntervalMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void CollectSample()
    {
        if (_state != VpnState.Connected || _serverSlug is not string slug)
        {
            return;
        }

        long rx = Interlocked.Read(ref _lastRx);
        long tx = Interlocked.Read(ref _lastTx);
        long sum = rx + tx;
        // Example: sums of 5000, 5000, 5000, 5000 give a baseline followed by three frozen cycles,
        // so the fourth sample logs a freeze and resets the count. Any growth resets it as well.
        if (_prevTrafficSum >= 0 && sum <= _prevTrafficSum)
        {
            if (++_frozenCycles >= FreezeCycles)
            {
                LogEvent("freeze", $"no traffic {_frozenCycles} cycles");
                _frozenCycles = 0;
            }
        }
        else
        {
            _frozenCycles = 0;
        }
        _prevTrafficSum = sum;

        Enqueue(_samples, new DiagnosticSample
        {
            ServerSlug = slug,
            Protocol = _protocol,
            RxBytes = rx,
            TxBytes = tx,
            HandshakeAgeSec = _lastHandshakeAgeSec,
            NetworkType = NetworkInfo.NetworkType(),
            Operator = NetworkInfo.Operator(),
            ClientTs = DateTimeOffset.UtcNow.ToString("o"),
        });
    }

    private void LogEvent(string type, string? reason = null)
    {
        Enqueue(_events, new DiagnosticEvent
        {
            EventType = type,
            ServerSlug = _serverSlug,
            Protocol = _protocol,
            Reason = reason,
            NetworkType = NetworkInfo.NetworkType(),
            Operator = NetworkInfo.Operator(),
            AppVersion = AppVersion,
            ClientTs = DateTimeOffset.UtcNow.ToString("o"),
        });
    }

    private static void Enqueue<T>(ConcurrentQueue<T> q, T item)
    {
        q.Enqueue(item);
        // Dropping from the head removes the oldest items.
        while (q.Count > MaxBuffer)
        {
            q.TryDequeue(out _);
        }
    }

    private async Task FlushAsync(CancellationToken ct)
    {
        var events = Drain(_events);
        var samples = Drain(_samples);
        // An empty pass makes no API call.
        if (events.Count == 0 && samples.Count == 0)
        {
            return;
        }
        try
        {
            // Empty lists are sent as null, so only the parts that have data are filled.
            await _api.SendDiagnosticsAsync(new DiagnosticsBatch
            {
                Events = events.Count == 0 ? null : events,
                Samples = samples.Count == 0 ? null : samples,
            }, ct).ConfigureAwait(false);
        }
        catch
        {
            // сеть/авторизация упали: вернуть данные в очередь, следующий цикл повторит
            foreach (var e in events)
            {
                // Re-queued items land behind anything enqueued during the send, so their order
                // changes, and the 500 cap may drop them.
                Enqueue(_events, e);
            }
            foreach (var s in samples)
            {
                Enqueue(_samples, s);
            }
        }
    }

    private static List<T> Drain<T>(ConcurrentQueue<T> q)
    {
        var list = new List<T>();
        // Takes at most 200 items per queue per flush. With 450 queued events, 200 go now and the
        // rest wait, and the count of at least 20 items triggers another flush on the next pass.
        while (list.Count < 200 && q.TryDequeue(out var item))
        {
            list.Add(item);
        }
        return list;
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops new events; the loop is then cancelled and awaited before its
        // token source is disposed.
        _ipc.EventReceived -= OnIpcEvent;
        _cts.Cancel();
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch
            {
                // отмена или ошибка цикла — диагностика уже не важна
            }
        }
        _cts.Dispose();
    }
}
