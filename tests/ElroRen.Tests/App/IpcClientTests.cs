/*
 * Drives the app's IpcClient against a named pipe that the test serves itself, exchanging
 * newline-separated JSON. Each test instance gets its own pipe name and client. The client's
 * ConnectedChanged and EventReceived callbacks feed unbounded channels, and Next awaits the next
 * item with a ten-second limit, so a missing callback fails the test instead of hanging it.
 * AcceptAsync has to follow Start, because it waits for the client to dial in.
 */
using System.IO.Pipes;
using System.Text;
using System.Threading.Channels;
using ElroRen.App.Ipc;
using ElroRen.Core;
using ElroRen.Core.Ipc;
using ElroRen.Core.Models;

namespace ElroRen.Tests.App;

/// <summary>Клиент приложения против пайпа, который тест обслуживает сам строками JSON, как IpcServer службы.</summary>
public sealed class IpcClientTests : IAsyncDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A fresh GUID per instance keeps tests that run in parallel off each other's pipe.
    /// </summary>
    private readonly string _name = $"elroren-test-{Guid.NewGuid():N}";
    /// <summary>
    /// Unbounded channels make TryWrite always succeed, so the client's event handlers never block
    /// or drop an item.
    /// </summary>
    private readonly Channel<bool> _connected = Channel.CreateUnbounded<bool>();
    private readonly Channel<IpcEvent> _events = Channel.CreateUnbounded<IpcEvent>();
    private readonly IpcClient _client;

    public IpcClientTests()
    {
        _client = new IpcClient(_name);
        _client.ConnectedChanged += c => _connected.Writer.TryWrite(c);
        _client.EventReceived += e => _events.Writer.TryWrite(e);
    }

    public ValueTask DisposeAsync() => _client.DisposeAsync();

    /// <summary>
    /// One server instance, byte stream mode and asynchronous I/O.
    /// </summary>
    private NamedPipeServerStream Serve() =>
        new(_name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task<StreamWriter> AcceptAsync(NamedPipeServerStream server)
    {
        // WaitAsync turns a client that never connects into a TimeoutException.
        await server.WaitForConnectionAsync().WaitAsync(Timeout);
        Assert.True(await Next(_connected));
        Assert.True(_client.IsConnected);
        // UTF-8 without a byte-order mark, so the first line starts with JSON. AutoFlush pushes
        // every line to the pipe at once, and leaveOpen leaves closing the pipe to the server's
        // own using.
        return new StreamWriter(server, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
    }

    private static Task<T> Next<T>(Channel<T> channel) => channel.Reader.ReadAsync().AsTask().WaitAsync(Timeout);

    [Fact]
    public async Task Service_events_reach_the_app_and_a_lost_service_is_noticed_and_found_again()
    {
        var greeting = new IpcEvent { State = VpnState.Disconnected };
        var connected = new IpcEvent
        {
            State = VpnState.Connected, ServerSlug = "de-1", Protocol = VpnProtocol.TrustTunnel, KillSwitch = true,
            Stats = new TunnelStats { RxBytes = 1024, TxBytes = 512, HandshakeAgeSec = 3 },
        };

        await using (var server = Serve())
        {
            _client.Start();
            await using var writer = await AcceptAsync(server);
            await writer.WriteLineAsync(Json.Serialize(greeting));
            Assert.Equal(greeting, await Next(_events));

            // битая строка не рвёт связь
            await writer.WriteLineAsync("{не json");
            await writer.WriteLineAsync(Json.Serialize(connected));
            Assert.Equal(connected, await Next(_events));
            Assert.Equal(connected, _client.LastEvent);
            Assert.True(_client.IsConnected);
        }

        // Leaving the block disposes the server end, which the client must report as a false
        // ConnectedChanged.
        Assert.False(await Next(_connected));
        Assert.False(_client.IsConnected);
        // While disconnected, a request fails at once with InvalidOperationException instead of
        // waiting.
        await Assert.ThrowsAsync<InvalidOperationException>(_client.DisconnectVpnAsync);

        // служба перезапустилась — клиент подключается снова сам
        await using var again = Serve();
        // The client redials on its own; Start is not called again.
        await AcceptAsync(again);
    }

    [Fact]
    public async Task Connect_and_disconnect_are_written_as_the_service_reads_them()
    {
        await using var server = Serve();
        _client.Start();
        await AcceptAsync(server);
        using var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true);

        var payload = new ConnectPayload
        {
            Protocol = VpnProtocol.TrustTunnel, ServerSlug = "nl-2", KillSwitch = true,
            ExcludedCidrs = ["10.0.0.0/8"], BypassApps = [@"C:\Games\game.exe"],
            Tt = new TrustTunnelConfig { Host = "127.0.0.1", Port = 8443, Username = "u", Password = "p" },
        };
        await _client.ConnectVpnAsync(payload, CancellationToken.None);
        await _client.DisconnectVpnAsync();

        // Both calls have returned before any line is read, so the two requests sit in the pipe
        // and come back in the order they were sent.
        var connect = Json.Deserialize<IpcRequest>((await reader.ReadLineAsync().WaitAsync(Timeout))!)!;
        Assert.Equal(IpcOp.Connect, connect.Op);
        Assert.Equal(payload.Tt, connect.Connect!.Tt);
        Assert.Equal((payload.Protocol, payload.ServerSlug, true), (connect.Connect.Protocol, connect.Connect.ServerSlug, connect.Connect.KillSwitch));
        Assert.Equal(payload.ExcludedCidrs, connect.Connect.ExcludedCidrs);
        Assert.Equal(payload.BypassApps, connect.Connect.BypassApps);

        var disconnect = Json.Deserialize<IpcRequest>((await reader.ReadLineAsync().WaitAsync(Timeout))!)!;
        // The disconnect request is compared whole against one carrying only Op, so it must carry
        // no connect payload.
        Assert.Equal(new IpcRequest { Op = IpcOp.Disconnect }, disconnect);
    }
}
