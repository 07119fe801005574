/*
 * Coordinates processes that share a name through a named mutex and a pipe name derived from it.
 * The process that creates the mutex becomes primary and runs a background loop that reads one
 * JSON line of arguments per connection and raises Activated. A secondary process sends its
 * arguments with SignalFirstInstance. Dispose cancels the loop, then releases and disposes the
 * mutex.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElroRen.Core;

namespace ElroRen.App.Services;

/// <summary>
/// Single instance for the GUI: the first launch owns a mutex and listens on a pipe; any
/// later launch forwards its command line there and exits.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly string _pipeName;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _cts = new();

    public bool IsPrimaryInstance { get; }

    /// <summary>Invoked (on a threadpool thread) with the arguments of a second instance.</summary>
    public event Action<string[]>? Activated;

    public SingleInstance(string name)
    {
        _pipeName = name + ".activation";
        // created is false when another process already made the mutex, and the caller then does
        // not own it, which is why only the primary releases it.
        _mutex = new Mutex(initiallyOwned: true, name + ".mutex", out bool created);
        IsPrimaryInstance = created;

        if (IsPrimaryInstance)
        {
            _ = Task.Run(() => ListenAsync(_cts.Token));
        }
    }

    /// <summary>Delivers our command line to the running instance.</summary>
    public void SignalFirstInstance(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            // Waits up to 2000 ms for the listener; a timeout or write failure is swallowed, so
            // the caller gets no sign of failure.
            client.Connect(timeout: 2000);
            using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine(Json.Serialize(args));
        }
        catch
        {
        }
    }

    private async Task ListenAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Each pass opens a fresh server stream, reads one line and disposes the stream,
                // so every sender gets its own connection.
                using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                using var reader = new StreamReader(server, Encoding.UTF8);
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(line))
                {
                    var args = Json.Deserialize<string[]>(line) ?? Array.Empty<string>();
                    Activated?.Invoke(args);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Other failures back off 200 ms and retry; cancellation during this delay throws
                // out of the loop and ends it.
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try
        {
            if (IsPrimaryInstance)
            {
                _mutex.ReleaseMutex();
            }
        }
        catch { /* not owned */ }
        _mutex.Dispose();
        _cts.Dispose();
    }
}
