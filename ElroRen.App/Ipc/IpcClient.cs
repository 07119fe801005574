using System.IO;
using System.IO.Pipes;
using System.Text;
using ElroRen.Core;
using ElroRen.Core.Ipc;

namespace ElroRen.App.Ipc;

/// <summary>
/// Клиент пайпа службы (<see cref="IpcProtocol.PipeName"/>): JSON по строкам, опции <see cref="Json"/>.
/// Служба сразу шлёт снимок состояния, затем каждое изменение и статистику; клиент пишет
/// <see cref="IpcRequest"/>. Пока службы нет, клиент раз за разом пробует подключиться снова.
/// События приходят в фоновом потоке.
/// </summary>
public sealed class IpcClient : IAsyncDisposable
{
    /// <summary>
    /// Each attempt waits up to 2 s, then the loop pauses 1 s. A missing service is therefore
    /// probed about every 3 s.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    private readonly string _pipeName;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Written by the loop thread and read by senders, hence volatile.
    /// </summary>
    private volatile StreamWriter? _writer;
    private volatile IpcEvent? _lastEvent;
    private Task? _loop;

    public IpcClient(string pipeName = IpcProtocol.PipeName) => _pipeName = pipeName;

    /// <summary>Связь со службой появилась (true) или пропала (false).</summary>
    public event Action<bool>? ConnectedChanged;

    /// <summary>Каждое событие службы, включая приветственный снимок.</summary>
    public event Action<IpcEvent>? EventReceived;

    /// <summary>
    /// Connected means a writer exists. It is set only after the pipe connects and cleared when
    /// reading stops.
    /// </summary>
    public bool IsConnected => _writer is not null;

    public IpcEvent? LastEvent => _lastEvent;

    /// <summary>Запускает фоновый цикл: подключение, чтение, переподключение.</summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_cts.Token));

    public Task ConnectVpnAsync(ConnectPayload payload, CancellationToken ct) =>
        SendAsync(new IpcRequest { Op = IpcOp.Connect, Connect = payload }, ct);

    public Task DisconnectVpnAsync() => SendAsync(new IpcRequest { Op = IpcOp.Disconnect }, CancellationToken.None);

    /// <exception cref="InvalidOperationException">Служба не подключена.</exception>
    private async Task SendAsync(IpcRequest request, CancellationToken ct)
    {
        // Takes a snapshot of the writer. If the pipe drops after this line, the failure surfaces
        // as an exception from the write.
        var writer = _writer ?? throw new InvalidOperationException("Служба VPN не подключена");
        // One writer at a time, so concurrent requests never interleave within a line.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await writer.WriteLineAsync(Json.Serialize(request).AsMemory(), ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(ConnectTimeout, ct).ConfigureAwait(false);
                // No BOM, so the first line arrives clean. leaveOpen is used because the pipe has
                // its own using.
                using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);
                // AutoFlush sends each request line at once instead of leaving it in the buffer.
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
                SetWriter(writer);
                try
                {
                    string? line;
                    // Null means the service closed the pipe. The outer loop then reconnects.
                    while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
                    {
                        if (!string.IsNullOrWhiteSpace(line)) Receive(line);
                    }
                }
                finally
                {
                    // Cleared on every exit from reading, before the writer is disposed, so
                    // ConnectedChanged(false) always fires.
                    SetWriter(null);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                // службы нет (ещё не запущена, перезапускается) или пайп оборвался — пробуем снова
            }

            try
            {
                await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void Receive(string line)
    {
        IpcEvent? evt;
        try
        {
            evt = Json.Deserialize<IpcEvent>(line);
        }
        catch (System.Text.Json.JsonException)
        {
            return; // битая строка не должна рвать связь
        }
        // A JSON "null" line deserializes to null and is ignored.
        if (evt is null) return;
        // Kept so that code subscribing later can still read the latest state.
        _lastEvent = evt;
        EventReceived?.Invoke(evt);
    }

    private void SetWriter(StreamWriter? writer)
    {
        var was = _writer is not null;
        _writer = writer;
        // Fires only when the connected state actually flips.
        if (was != writer is not null) ConnectedChanged?.Invoke(writer is not null);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the loop leaves connect, read or delay. The token source and lock are
        // disposed only after the loop has stopped using them.
        _cts.Cancel();
        // цикл ловит свои ошибки сам и на отмене просто выходит
        if (_loop is not null) await _loop.ConfigureAwait(false);
        _cts.Dispose();
        _writeLock.Dispose();
    }
}
