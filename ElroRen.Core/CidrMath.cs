/*
 * Computes the IPv4 CIDR blocks that cover the whole address space except the given subnets.
 * SubtractFromAll keeps a list of inclusive uint ranges, starting with the full range, and cuts
 * each excluded subnet out of every range. It then splits each remaining range into aligned
 * blocks. Excluded entries that fail to parse or are not IPv4 are skipped.
 */
using System.Net;
using System.Net.Sockets;
using System.Numerics;

namespace ElroRen.Core;

/// <summary>
/// Вычитание подсетей из /0 в правильном CIDR. Только IPv4.
/// </summary>
public static class CidrMath
{
    /// <summary>
    /// Возвращает CIDR-блоки = 0.0.0.0/0 минус исключённые подсети.
    /// </summary>
    public static List<string> SubtractFromAll(IEnumerable<string> excluded)
    {
        var remaining = new List<(uint Start, uint End)> { (0u, uint.MaxValue) };

        foreach (var cidr in excluded)
        {
            if (!TryParseCidr(cidr, out var ex)) continue;
            remaining = remaining.SelectMany(r => SubtractRange(r, ex)).ToList();
        }

        var result = new List<string>();
        foreach (var r in remaining)
            result.AddRange(RangeToCidrs(r.Start, r.End));
        return result;
    }

    private static IEnumerable<(uint Start, uint End)> SubtractRange(
        (uint Start, uint End) r, (uint Start, uint End) ex)
    {
        if (ex.End < r.Start || ex.Start > r.End)
        {
            yield return r;
            yield break;
        }
        if (ex.Start > r.Start)
            yield return (r.Start, ex.Start - 1);
        if (ex.End < r.End)
            yield return (ex.End + 1, r.End);
    }

    private static IEnumerable<string> RangeToCidrs(uint start, uint end)
    {
        while (start <= end)
        {
            var maxHostBits = start == 0 ? 32 : BitOperations.TrailingZeroCount(start);
            var hostBits = Math.Min(maxHostBits, BitsForCount((ulong)end - start + 1));
            var prefix = 32 - hostBits;
            yield return $"{ToIp(start)}/{prefix}";

            if (hostBits >= 32) yield break;
            var step = 1u << hostBits;
            // Stops when stepping past the block would wrap around beyond 255.255.255.255.
            if (start > uint.MaxValue - step) yield break;
            start += step;
        }
    }

    /// <summary>Наибольшее n такое, что 2^n ≤ count.</summary>
    private static int BitsForCount(ulong count)
    {
        var b = 0;
        while (b < 32 && (1UL << (b + 1)) <= count) b++;
        return b;
    }

    private static bool TryParseCidr(string cidr, out (uint Start, uint End) range)
    {
        range = default;
        var slash = cidr.IndexOf('/');
        if (slash <= 0) return false;
        var ipPart = cidr[..slash];
        if (!int.TryParse(cidr[(slash + 1)..], out var prefix) || prefix is < 0 or > 32) return false;
        if (!IPAddress.TryParse(ipPart, out var ip) ||
            ip.AddressFamily != AddressFamily.InterNetwork) return false;

        var addr = ToUint(ip);
        // Prefix 0 needs its own branch because a uint shift by 32 is taken mod 32 and would not
        // shift at all.
        var mask = prefix == 0 ? 0u : 0xFFFFFFFFu << (32 - prefix);
        var start = addr & mask;
        var end = start | ~mask;
        range = (start, end);
        return true;
    }

    private static uint ToUint(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    private static string ToIp(uint v) =>
        $"{(v >> 24) & 0xFF}.{(v >> 16) & 0xFF}.{(v >> 8) & 0xFF}.{v & 0xFF}";
}
