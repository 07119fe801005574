// Стенд-ин клиента TrustTunnel (trusttunnel_client) — туннеля не создаёт, TUN-устройства нет.
// Вызывается так же, как настоящий: `trusttunnel_client --config <path>`. Читает TOML,
// который пишет TrustTunnelTomlBuilder, подключается по TCP к первому адресу из
// [endpoint].addresses и печатает в stdout метки, которые читает TrustTunnelStateTracker:
// VPN_SS_CONNECTING, VPN_SS_CONNECTED; когда эндпоинт закрыл соединение —
// VPN_SS_WAITING_RECOVERY и повторные попытки до возвращения эндпоинта.
// Если первое подключение не удалось — выход с ненулевым кодом.
using System.Net.Sockets;

int ix = Array.IndexOf(args, "--config");
if (ix < 0 || ix + 1 >= args.Length)
{
    Console.Error.WriteLine("использование: trusttunnel_client --config <path>");
    return 2;
}

var (host, port) = ReadEndpoint(File.ReadAllLines(args[ix + 1]));
Say("VPN_SS_CONNECTING");
TcpClient? tcp = await TryConnectAsync(host, port);
if (tcp is null)
    return 1;

while (true)
{
    Say("VPN_SS_CONNECTED");
    await WaitClosedAsync(tcp);
    tcp.Dispose();
    Say("VPN_SS_WAITING_RECOVERY");
    while ((tcp = await TryConnectAsync(host, port)) is null)
        await Task.Delay(250);
}

static void Say(string line)
{
    Console.Out.WriteLine(line);
    Console.Out.Flush();
}

// Первый адрес из `addresses = ["host:port", ...]` секции [endpoint]; IPv6 — "[v6]:port".
static (string Host, int Port) ReadEndpoint(string[] lines)
{
    string section = "";
    foreach (var raw in lines)
    {
        string line = raw.Trim();
        if (line.StartsWith('['))
        {
            section = line.Trim('[', ']');
            continue;
        }
        int eq = line.IndexOf('=');
        if (section != "endpoint" || eq < 0 || line[..eq].Trim() != "addresses")
            continue;
        string[] quoted = line[(eq + 1)..].Split('"');
        if (quoted.Length < 3)
            break;
        string address = quoted[1];
        int colon = address.LastIndexOf(':');
        return (address[..colon].Trim('[', ']'), int.Parse(address[(colon + 1)..]));
    }
    throw new InvalidDataException("в конфиге нет [endpoint].addresses");
}

static async Task<TcpClient?> TryConnectAsync(string host, int port)
{
    var tcp = new TcpClient();
    try
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await tcp.ConnectAsync(host, port, cts.Token);
        return tcp;
    }
    catch (Exception ex) when (ex is SocketException or OperationCanceledException)
    {
        Console.Error.WriteLine($"нет соединения с {host}:{port}: {ex.Message}");
        tcp.Dispose();
        return null;
    }
}

// Ждёт, пока эндпоинт закроет соединение (чтение вернуло 0 или сброс).
static async Task WaitClosedAsync(TcpClient tcp)
{
    var buf = new byte[4096];
    try
    {
        var stream = tcp.GetStream();
        while (await stream.ReadAsync(buf) > 0) { }
    }
    catch (IOException) { }
}
