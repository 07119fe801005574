/*
 * Measures round-trip time to a host in milliseconds. ICMP is tried first, and a TCP connect to
 * the port is used only when ICMP gives no result and the port is positive. Both paths discard the
 * first probe unless only one probe is requested, sort the remaining times and take the element at
 * index Count/2. An exception on any ping abandons the ICMP series, while a failed TCP probe only
 * skips that sample. A blank host, zero probes or no successful probe yields null.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ElroRen.App.Telemetry;

/// <summary>
/// Замер пинга до сервера: первый пробеер только прогревает канал и в зачёт
/// не идёт (если он не единственный), итог — медиана успешных в мс.
/// Сначала ICMP, TCP-connect — запасной замер, если ICMP не дал результата.
/// </summary>
public static class LatencyTester
{
    public static async Task<int?> MeasureAsync(
        string host,
        int port,
        int probes = 3,
        int timeoutMs = 1500,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }
        // ICMP ignores ct per ping, and only the loop checks it between probes.
        var icmp = await IcmpMedianAsync(host, probes, timeoutMs, ct).ConfigureAwait(false);
        if (icmp is not null)
        {
            return icmp;
        }
        // If ICMP fails, only a positive port gives a TCP fallback; otherwise the result is null.
        return port > 0 ? await TcpMedianAsync(host, port, probes, timeoutMs, ct).ConfigureAwait(false) : null;
    }

    private static async Task<int?> IcmpMedianAsync(string host, int probes, int timeoutMs, CancellationToken ct)
    {
        var samples = new List<long>();
        for (int i = 0; i < probes && !ct.IsCancellationRequested; i++)
        {
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(host, timeoutMs).ConfigureAwait(false);
                // Первый пробеер только прогревает канал (ARP/DNS) и в зачёт не идёт.
                if (reply.Status == IPStatus.Success && i > 0)
                {
                    samples.Add(reply.RoundtripTime);
                }
                else if (reply.Status == IPStatus.Success && probes == 1)
                {
                    samples.Add(reply.RoundtripTime);
                }
            }
            catch
            {
                return null;
            }
        }

        if (samples.Count == 0)
        {
            return null;
        }
        samples.Sort();
        // Example: with probes=3, replies of 12, 30 and 18 ms keep [30, 18], which sorts to [18,
        // 30]. Index 1 gives 30, the upper middle of an even count.
        return (int)samples[samples.Count / 2];
    }

    private static async Task<int?> TcpMedianAsync(string host, int port, int probes, int timeoutMs, CancellationToken ct)
    {
        var samples = new List<double>();
        for (int i = 0; i < probes && !ct.IsCancellationRequested; i++)
        {
            var rtt = await TcpProbeAsync(host, port, timeoutMs, ct).ConfigureAwait(false);
            // Первый пробеер — прогрев (как в ICMP-цикле), в зачёт не идёт.
            if (rtt is { } ms && i > 0)
            {
                samples.Add(ms);
            }
            else if (rtt is { } single && probes == 1)
            {
                samples.Add(single);
            }
        }

        if (samples.Count == 0)
        {
            return null;
        }
        samples.Sort();
        // The fractional milliseconds from the Stopwatch are rounded to the nearest whole number.
        return (int)Math.Round(samples[samples.Count / 2]);
    }

    private static async Task<double?> TcpProbeAsync(string host, int port, int timeoutMs, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source limits each probe to timeoutMs and still honours the caller's ct.
            timeout.CancelAfter(timeoutMs);
            // The timing covers the whole ConnectAsync call, including any name resolution it
            // does.
            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            sw.Stop();
            return sw.Elapsed.TotalMilliseconds;
        }
        catch
        {
            // A timeout, cancellation or refused connection all become null, which skips that
            // probe.
            return null;
        }
    }
}
