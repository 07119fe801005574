/*
 * Serves the VPN manager to local clients over a named pipe. RunAsync subscribes to manager state
 * changes, starts a two-second stats timer and runs MaxInstances accept loops. Each loop serves
 * one client at a time and registers its writer in _clients, so broadcasts reach it. Requests
 * arrive as JSON lines and are dispatched; connect and disconnect run in the background and report
 * back only through broadcast state events. The timer, manager events and client loops can write
 * to the same client at once, so every write goes through WriteLocked.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;
using ElroRen.Core;
using ElroRen.Core.Ipc;
using Models = ElroRen.Core.Models;

namespace ElroRen.Service.Ipc;

/// <summary>
/// Namedpipe-сервер: <c>\\.\pipe\elroren-service</c>.
///
/// Протокол — JSON по линиям (UTF-8): запрос <see cref="IpcRequest"/> → ответ <see cref="IpcEvent"/>.
/// Пока клиент подключён, сервер шлёт ему каждое изменение состояния,
/// а раз в 2с (пока подключение активно) — срез статистики.
///
/// ACL пайпа: LocalSystem (служба) + Authenticated Users (GUI из-под
/// обычной учётки) — схема WireGuard-Windows.
/// </summary>
public sealed class IpcServer
{
    /// <summary>
    /// Sets both the number of accept loops and the pipe's instance limit, so each loop can hold
    /// one instance.
    /// </summary>
    private const int MaxInstances = 8;

    private readonly VpnManager _manager;
    private readonly ILogger<IpcServer> _logger;

    /// <summary>Подключённые клиенты: id → их поток вывода.</summary>
    private readonly ConcurrentDictionary<Guid, StreamWriter> _clients = new();

    public IpcServer(VpnManager manager, ILogger<IpcServer> logger)
    {
        _manager = manager;
        _logger = logger;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Removed again in the finally, so a stopped server stops broadcasting manager changes.
        _manager.StateChanged += OnManagerState;

        // The callback runs on a thread-pool thread, concurrently with the client loops; the first
        // tick comes after two seconds.
        using var statsTimer = new Timer(_ => BroadcastStats(), null,
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

        try
        {
            var loops = new List<Task>();
            for (var i = 0; i < MaxInstances; i++)
                loops.Add(AcceptLoopAsync(ct));

            // Completes only when every loop has exited, which normally happens on cancellation.
            await Task.WhenAll(loops).ConfigureAwait(false);
        }
        finally
        {
            _manager.StateChanged -= OnManagerState;
        }
    }

    /// <summary>Один цикл accept: создаём пайп → ждём клиента → обслуживаем.</summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A new pipe instance per client; disposing it after the client is served frees
                // the slot for the next CreatePipe.
                using var server = CreatePipe();
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                await HandleClientAsync(server, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Сбой одного клиента (или accept) — цикл не умирает.
                _logger.LogWarning(ex, "Ошибка IPC-соединения");
                // The pause stops a repeatedly failing accept from spinning.
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Пайп с ACL: LocalSystem + Authenticated Users (схема WireGuard-Windows).</summary>
    private static NamedPipeServerStream CreatePipe()
    {
        // Authenticated users get only read/write, enough to exchange lines but not to change the
        // pipe's ACL; LocalSystem gets full control.
        var security = new PipeSecurity();
        var authenticated = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
        security.AddAccessRule(new PipeAccessRule(
            authenticated, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        security.AddAccessRule(new PipeAccessRule(
            system, PipeAccessRights.FullControl, AccessControlType.Allow));

        // Byte mode: requests and events are delimited by newlines, not by pipe message
        // boundaries.
        return NamedPipeServerStreamAcl.Create(
            IpcProtocol.PipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: MaxInstances,
            transmissionMode: PipeTransmissionMode.Byte,
            options: PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: security);
    }

    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        var id = Guid.NewGuid();
        // The reader leaves the stream open, so only the writer's disposal closes it; the writer
        // has no BOM, so the first line is pure JSON, and AutoFlush sends each line at once.
        var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true);
        var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
        // Registered before the greeting, so a broadcast can arrive before or after it; the
        // per-writer lock keeps each line whole.
        _clients[id] = writer;
        _logger.LogInformation("IPC-клиент подключился {Id}", id);

        try
        {
            // Приветственный снимок текущего состояния — чтобы GUI сразу
            // знал, в каком состоянии служба.
            await SendAsync(writer, BuildEvent(_manager.State, _manager.LastError)).ConfigureAwait(false);

            string? line;
            // ReadLineAsync returns null when the client closes its end, which ends the loop
            // normally.
            while (!ct.IsCancellationRequested && (line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                await DispatchAsync(line, writer, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "IPC-клиент {Id} отвалился", id);
        }
        finally
        {
            // Removed before the writer is disposed; a broadcast already iterating may still hit
            // the disposed writer, and Broadcast's catch drops it.
            _clients.TryRemove(id, out _);
            writer.Dispose();
            reader.Dispose();
            _logger.LogInformation("IPC-клиент отключился {Id}", id);
        }
    }

    private async Task DispatchAsync(string line, StreamWriter writer, CancellationToken ct)
    {
        IpcRequest? req;
        try
        {
            // Malformed JSON is logged and dropped with no reply; the connection stays open.
            req = Json.Deserialize<IpcRequest>(line);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Невалидный IPC-запрос");
            return;
        }
        if (req is null) return;

        switch (req.Op)
        {
            case IpcOp.GetState:
                // GetState always replies without an error, while GetLastError includes the
                // manager's last error; unknown ops get no reply.
                await SendAsync(writer, BuildEvent(_manager.State, null)).ConfigureAwait(false);
                break;

            case IpcOp.GetLastError:
                await SendAsync(writer, BuildEvent(_manager.State, _manager.LastError)).ConfigureAwait(false);
                break;

            case IpcOp.Connect:
                if (req.Connect is null)
                {
                    // This error goes only to the requesting client; the manager's state is not
                    // changed.
                    await SendAsync(writer, new IpcEvent
                    {
                        State = Models.VpnState.Error,
                        Error = "Пустой connect-payload",
                    }).ConfigureAwait(false);
                    break;
                }
                // Fire-and-forget: подключение долгое, блокировать поток ответа
                // нельзя. Ошибка уходит через StateChanged.
                _ = Task.Run(() => SafeConnectAsync(req.Connect, ct), ct);
                break;

            case IpcOp.Disconnect:
                // No acknowledgement is sent; the outcome arrives as broadcast state events.
                _ = Task.Run(() => SafeDisconnectAsync(ct), ct);
                break;
        }
    }

    /// <summary>
    /// Catches every exception, so a faulted background task is never left unobserved; nothing is
    /// written to the client from here.
    /// </summary>
    private async Task SafeConnectAsync(ConnectPayload payload, CancellationToken ct)
    {
        try
        {
            await _manager.ConnectAsync(payload, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connect через IPC упал");
        }
    }

    private async Task SafeDisconnectAsync(CancellationToken ct)
    {
        try
        {
            await _manager.DisconnectAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Disconnect через IPC упал");
        }
    }

    /// <summary>Состояние менеджера изменилось → рассылаем всем клиентам событие.</summary>
    private void OnManagerState(Models.VpnState state, string? error)
    {
        // Runs on whichever thread raises the manager event, so it can race with the timer and the
        // client loops.
        Broadcast(BuildEvent(state, error));
    }

    /// <summary>
    /// Периодический срез статистики (раз в 2с). Рассылается только
    /// в состоянии Connected.
    /// </summary>
    private void BroadcastStats()
    {
        // Runs on every tick, whatever the state, before the Connected check.
        _manager.RefreshSavedSessionIfStale();

        if (_manager.State != Models.VpnState.Connected) return;
        // Periodic snapshots never carry an error text.
        Broadcast(BuildEvent(_manager.State, null));
    }

    private IpcEvent BuildEvent(Models.VpnState state, string? error)
    {
        // Сервер/протокол и прочие параметры сессии маркируют события
        // во всех состояниях, кроме Disconnected.
        var active = state != Models.VpnState.Disconnected;

        var reconnecting = state == Models.VpnState.Reconnecting;

        // Example: Reconnecting gives State Connecting, Reconnecting true, the session fields
        // filled and Attempt set; Disconnected gives null slug, protocol and fingerprint and all
        // flags false. Stats are read for every event.
        return new IpcEvent
        {
            // Переподключение приходит как Connecting + флаг Reconnecting.
            State = reconnecting ? Models.VpnState.Connecting : state,
            Reconnecting = reconnecting,
            Error = error,
            Stats = _manager.GetStats(),
            ServerSlug = active ? _manager.CurrentServerSlug : null,
            Protocol = active ? _manager.CurrentProtocol : null,
            KillSwitch = active && _manager.KillSwitch,
            RuBypass = active && _manager.RuBypass,
            BypassAppsFingerprint = active ? _manager.BypassAppsFingerprint : null,
            BypassUnavailable = active && _manager.BypassAppsUnavailable,
            Attempt = reconnecting ? _manager.ReconnectAttempt : 0,
        };
    }

    private void Broadcast(IpcEvent evt)
    {
        // Сериализуем один раз на рассылку → N записей в пайп.
        var json = Json.Serialize(evt);

        // Enumerating a ConcurrentDictionary allows removal during the loop; a client added
        // mid-broadcast may or may not get this event.
        foreach (var (id, writer) in _clients)
        {
            try
            {
                // The write is synchronous, so the loop moves to the next client only after this
                // one's write returns.
                WriteLocked(writer, json);
            }
            catch
            {
                // Запись не удалась — клиент мёртв, убираем его из рассылки.
                _clients.TryRemove(id, out _);
            }
        }
    }

    /// <summary>
    /// Despite the Task return the write is synchronous, under the same lock as broadcasts, so a
    /// reply and a broadcast never mix within one line.
    /// </summary>
    private static Task SendAsync(StreamWriter writer, IpcEvent evt)
    {
        WriteLocked(writer, Json.Serialize(evt));
        return Task.CompletedTask;
    }

    /// <summary>Запись с залочиванием на writer: StreamWriter не потокобезопасен.</summary>
    private static void WriteLocked(StreamWriter writer, string json)
    {
        // Locks on the writer instance itself; every write to a client passes through here.
        lock (writer)
        {
            writer.WriteLine(json);
        }
    }
}
