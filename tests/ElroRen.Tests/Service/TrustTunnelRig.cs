/*
 * Test harness that builds a VpnManager through a service collection, with hooks that create real
 * TrustTunnelCore instances running the trusttunnel_client executable beside the test assembly,
 * inside a temp directory. Every StateChanged event is recorded with the session stored at that
 * moment, and WaitAsync lets tests await a given state in that record. MemorySessionStore keeps
 * the session in memory and can hold a Clear open to test races. TcpEndpoint accepts connections
 * on loopback and can stop listening and drop them.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using ElroRen.Core.Ipc;
using ElroRen.Core.Models;
using ElroRen.Service;
using ElroRen.Service.Cores;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElroRen.Tests.Service;

/// <summary>Опубликованное VpnManager состояние и сохранённая в этот момент сессия.</summary>
public sealed record Published(VpnState State, string? Error, int Attempt, ConnectPayload? Saved);

/// <summary>
/// VpnManager, собранный как в службе (DI из Program.cs), с хуками: реальный TrustTunnelCore
/// запускает стенд-ин trusttunnel_client, каталоги — во временной папке, сессия — в памяти.
/// </summary>
public sealed class TrustTunnelRig : IAsyncDisposable
{
    /// <summary>
    /// Shared upper bound for the rig's waits, the store's held Clear and the endpoint's read.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly ServiceProvider _provider;
    private readonly string _dir = Directory.CreateTempSubdirectory("elroren-tt-").FullName;
    private readonly List<Published> _seen = new();
    /// <summary>
    /// Completed and replaced on each published state; waiters take the current instance under the
    /// _seen lock.
    /// </summary>
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TrustTunnelRig(TimeSpan? recoveryTimeout = null, bool listening = true)
    {
        // With listening false the port is obtained and then closed, leaving a port where nothing
        // answers.
        Endpoint = new TcpEndpoint(listening);
        // Millisecond notice and monitor tick values make recovery states appear quickly.
        var options = new TrustTunnelCoreOptions
        {
            ExePath = Path.Combine(AppContext.BaseDirectory,
                OperatingSystem.IsWindows() ? "trusttunnel_client.exe" : "trusttunnel_client"),
            ConfigDir = Path.Combine(_dir, "configs"),
            LogDir = _dir,
            RecoveryNoticeAfter = TimeSpan.FromMilliseconds(200),
            RecoveryTimeout = recoveryTimeout ?? TimeSpan.FromSeconds(30),
            MonitorTick = TimeSpan.FromMilliseconds(50),
            ConnectTimeout = TimeSpan.FromSeconds(15),
        };
        // The network always counts as available and orphan cleanup does nothing.
        var hooks = new VpnManagerHooks
        {
            CreateCore = _ =>
            {
                var core = new TrustTunnelCore(NullLogger.Instance, options);
                // Every core the factory makes is kept, under the list's own lock.
                lock (Cores) Cores.Add(core);
                return core;
            },
            IsNetworkAvailable = () => true,
            KillOrphans = () => Task.CompletedTask,
            TimeUnit = TimeSpan.FromMilliseconds(10),
        };
        // Store comes from its property initializer, which runs before this body, so manager and
        // tests share one instance.
        _provider = new ServiceCollection()
            .AddLogging()
            .AddSingleton<ISessionStore>(Store)
            .AddSingleton(hooks)
            .AddSingleton<VpnManager>()
            .BuildServiceProvider();
        Manager = _provider.GetRequiredService<VpnManager>();
        Manager.StateChanged += (state, error) =>
        {
            lock (_seen)
            {
                // The session is read inside the handler, so each record shows what was stored
                // when that state was published.
                _seen.Add(new Published(state, error, Manager.ReconnectAttempt, Store.Load()));
                // The old source is completed before the swap, all under the lock, so a waiter
                // holding the old task wakes and rescans.
                _changed.TrySetResult();
                _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        };
    }

    public VpnManager Manager { get; }
    public MemorySessionStore Store { get; } = new();
    public TcpEndpoint Endpoint { get; }
    public List<TrustTunnelCore> Cores { get; } = new();
    public string ConfigPath => Path.Combine(_dir, "configs", "trusttunnel.toml");

    /// <summary>
    /// Pass this as from to WaitAsync or StatesFrom to look only at later events.
    /// </summary>
    public int Count { get { lock (_seen) return _seen.Count; } }

    public VpnState[] StatesFrom(int from)
    {
        lock (_seen) return _seen.Skip(from).Select(p => p.State).ToArray();
    }

    /// <summary>
    /// Defaults target this rig's endpoint; a port argument can point elsewhere.
    /// </summary>
    public ConnectPayload Payload(string slug = "nl-1", int? port = null, bool killSwitch = false) => new()
    {
        Protocol = VpnProtocol.TrustTunnel,
        ServerSlug = slug,
        KillSwitch = killSwitch,
        ExcludedCidrs = ["10.0.0.0/8", "192.168.0.0/16"],
        Tt = new TrustTunnelConfig { Host = "127.0.0.1", Port = port ?? Endpoint.Port, Username = "u", Password = "secret" },
    };

    /// <summary>Первое опубликованное начиная с <paramref name="from"/> состояние <paramref name="state"/>.</summary>
    public async Task<Published> WaitAsync(VpnState state, int from = 0, Func<Published, bool>? also = null)
    {
        // One deadline for the whole wait, so a stream of unrelated events cannot extend it.
        var deadline = Task.Delay(Timeout);
        while (true)
        {
            Task changed;
            lock (_seen)
            {
                // The scan and the capture of _changed share one lock, so a state published after
                // the scan completes the captured task.
                var hit = _seen.Skip(from).FirstOrDefault(p => p.State == state && (also?.Invoke(p) ?? true));
                if (hit is not null) return hit;
                changed = _changed.Task;
            }
            if (await Task.WhenAny(changed, deadline) == deadline)
                throw new TimeoutException($"нет {state}; было: {string.Join(", ", StatesFrom(0))}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _provider.DisposeAsync();
        Endpoint.Stop();
        // An IOException is ignored, so a file still open does not fail disposal.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Сессия в памяти вместо DpapiSessionStore; следующий Clear можно задержать.</summary>
public sealed class MemorySessionStore : ISessionStore
{
    /// <summary>
    /// volatile so Load on another thread sees the latest Save or Clear.
    /// </summary>
    private volatile ConnectPayload? _saved;
    private int _saves;
    private Hold? _hold;

    private sealed record Hold(TaskCompletionSource Entered, ManualResetEventSlim Release);

    /// <summary>
    /// Written with Interlocked and read with Volatile, so the count is current across threads.
    /// </summary>
    public int Saves => Volatile.Read(ref _saves);

    public void Save(ConnectPayload payload)
    {
        _saved = payload;
        Interlocked.Increment(ref _saves);
    }

    public ConnectPayload? Load() => _saved;

    public void Clear()
    {
        // Exchange hands the hold to exactly one caller, so only the first Clear after
        // HoldNextClear blocks.
        if (Interlocked.Exchange(ref _hold, null) is { } hold)
        {
            hold.Entered.TrySetResult();
            // While blocked here the session is still stored; it is cleared only after Release or
            // the rig timeout.
            hold.Release.Wait(TrustTunnelRig.Timeout);
        }
        _saved = null;
    }

    /// <summary>Следующий Clear сообщит о входе и подождёт <paramref name="release"/>.</summary>
    public Task HoldNextClear(ManualResetEventSlim release)
    {
        var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Set before the Clear it is meant to hold.
        _hold = new Hold(entered, release);
        return entered.Task;
    }
}

/// <summary>Эндпоинт на 127.0.0.1: принимает соединения; Stop закрывает и их, и слушатель.</summary>
public sealed class TcpEndpoint
{
    /// <summary>
    /// Every accepted client, so Stop can close them.
    /// </summary>
    private readonly List<TcpClient> _open = new();
    /// <summary>
    /// Unbounded queue that FirstPeerClosedAsync reads accepted clients from.
    /// </summary>
    private readonly Channel<TcpClient> _accepted = Channel.CreateUnbounded<TcpClient>();
    private TcpListener? _listener;

    public TcpEndpoint(bool listening = true)
    {
        Listen();
        if (!listening) Stop();
    }

    public int Port { get; private set; }

    public void Listen()
    {
        // Port is 0 on the first call, so the OS picks a free port; later calls reuse that same
        // port.
        var listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _listener = listener;
        // The accept loop is not awaited and ends when Stop closes the listener.
        _ = AcceptAsync(listener);
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                lock (_open) _open.Add(client);
                _accepted.Writer.TryWrite(client);
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Port is not reset, so a later Listen restarts on the same port.
    /// </summary>
    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
        lock (_open)
        {
            foreach (var c in _open) c.Dispose();
            _open.Clear();
        }
    }

    /// <summary>Ждёт первое принятое соединение и его закрытие другой стороной.</summary>
    public async Task FirstPeerClosedAsync()
    {
        using var cts = new CancellationTokenSource(TrustTunnelRig.Timeout);
        // Reads only the first client ever accepted.
        var client = await _accepted.Reader.ReadAsync(cts.Token);
        var buf = new byte[256];
        // Data is discarded; a read of 0 means the peer closed, and the rig timeout throws through
        // the token.
        while (await client.GetStream().ReadAsync(buf, cts.Token) > 0) { }
    }
}
