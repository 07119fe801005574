/*
 * Checks tunnel connectivity by sending a fixed DNS query over UDP to one server address and
 * treating any reply within the timeout as success. ParseTarget picks that address from a
 * comma-separated server list before DnsAsync is called.
 */
using System.Net;
using System.Net.Sockets;

namespace ElroRen.Service.Cores.Native;

/// <summary>Пробники проверки связности туннеля.</summary>
internal static class TunnelProbe
{
    private const int DnsPort = 53;

    // DNS-запрос A-записи для example.com.
    private static readonly byte[] DnsQuery =
    [
        0x4E, 0x58,             // ID
        0x01, 0x00,             // RD=1, стандартный запрос
        0x00, 0x01,             // QDCOUNT = 1
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, // ANCOUNT/NSCOUNT/ARCOUNT = 0
        0x07, (byte)'e', (byte)'x', (byte)'a', (byte)'m', (byte)'p', (byte)'l', (byte)'e',
        0x03, (byte)'c', (byte)'o', (byte)'m',
        0x00, 0x00, 0x01, 0x00, 0x01,
    ];

    /// <summary>Первый разбираемый IPv4/IPv6-адрес из строки DNS-серверов (доменные имена здесь не резолвим).</summary>
    public static IPAddress? ParseTarget(string? dns)
    {
        if (string.IsNullOrWhiteSpace(dns)) return null;
        // Entries are trimmed and blanks are dropped. Names and other non-address entries are
        // skipped, so null, blank or address-free input yields null.
        foreach (var part in dns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (IPAddress.TryParse(part, out var ip)) return ip;
        }
        return null;
    }

    public static async Task<bool> DnsAsync(IPAddress server, TimeSpan timeout, CancellationToken ct)
    {
        using var udp = new UdpClient(server.AddressFamily);
        try
        {
            // Connecting the UDP socket fixes the remote endpoint, so Send needs no address and
            // replies are accepted only from that server.
            udp.Connect(server, DnsPort);
            await udp.SendAsync(DnsQuery, ct).ConfigureAwait(false);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(timeout);
            // Only the receive is bounded by the timeout. Any datagram counts as success, and its
            // contents are not checked.
            await udp.ReceiveAsync(linked.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the probe timeout lands here. Cancellation by the caller's token is not caught
            // and propagates to the caller.
            return false; // таймаут пробы
        }
        catch (SocketException)
        {
            return false; // ICMP unreachable и прочие ошибки = нет связности
        }
    }
}
