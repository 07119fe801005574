/*
 * Renders a client AWG config as INI-style text: an [Interface] section, a blank line, then a
 * [Peer] section, each setting written as one "Key = value" line. String fields pass through
 * Value, which refuses embedded CR, LF or NUL, so a field cannot add lines or sections of its own.
 * Numeric fields are formatted with the invariant culture. The peer's AllowedIPs are rewritten by
 * ResolveAllowedIps only when the peer covers all of IPv4 and exclusions are given.
 */
using System.Globalization;
using System.Text;
using ElroRen.Core;
using ElroRen.Core.Models;

namespace ElroRen.Service.Cores;

/// <summary>
/// Сборка AWG-конфига на стороне службы из клиентского конфига.
/// Исключённые сети (<c>ExcludedCidrs</c>) вычитаются из
/// <c>AllowedIPs</c> пира, если там <c>0.0.0.0/0</c>, — они идут мимо туннеля.
/// </summary>
public static class AwgConfigBuilder
{
    public static string Build(AwgClientConfig c, IReadOnlyList<string> excludedCidrs)
    {
        // Invariant formatting keeps the numbers in the written config the same whatever the
        // service's culture is.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine("[Interface]");
        sb.AppendLine($"PrivateKey = {Value(c.PrivateKey)}");
        sb.AppendLine($"Address = {Value(c.Address)}");
        // DNS and PresharedKey are optional: a blank or whitespace value drops the whole line, not
        // just the value.
        if (!string.IsNullOrWhiteSpace(c.Dns))
            sb.AppendLine($"DNS = {Value(c.Dns)}");
        sb.AppendLine($"MTU = {c.Mtu.ToString(inv)}");
        sb.AppendLine($"Jc = {c.Jc.ToString(inv)}");
        sb.AppendLine($"Jmin = {c.Jmin.ToString(inv)}");
        sb.AppendLine($"Jmax = {c.Jmax.ToString(inv)}");
        sb.AppendLine($"S1 = {c.S1.ToString(inv)}");
        sb.AppendLine($"S2 = {c.S2.ToString(inv)}");
        sb.AppendLine($"H1 = {c.H1.ToString(inv)}");
        sb.AppendLine($"H2 = {c.H2.ToString(inv)}");
        sb.AppendLine($"H3 = {c.H3.ToString(inv)}");
        sb.AppendLine($"H4 = {c.H4.ToString(inv)}");

        sb.AppendLine();
        sb.AppendLine("[Peer]");
        sb.AppendLine($"PublicKey = {Value(c.PeerPublicKey)}");
        if (!string.IsNullOrWhiteSpace(c.PresharedKey))
            sb.AppendLine($"PresharedKey = {Value(c.PresharedKey)}");
        sb.AppendLine($"AllowedIPs = {Value(ResolveAllowedIps(c.AllowedIps, excludedCidrs))}");
        sb.AppendLine($"Endpoint = {Value(c.Endpoint)}");
        sb.AppendLine($"PersistentKeepalive = {c.PersistentKeepalive.ToString(inv)}");

        return sb.ToString();
    }

    /// <summary>Значение поля конфига: должно умещаться в одну строку.</summary>
    private static string Value(string? value)
    {
        // A null value becomes an empty string, so a required key still gets its line, with
        // nothing after the equals sign.
        if (value is not null && value.AsSpan().IndexOfAny('\r', '\n', '\0') >= 0)
            throw new ArgumentException("Значение поля AWG-конфига должно быть одной строкой");
        return value ?? string.Empty;
    }

    /// <summary>
    /// <c>0.0.0.0/0</c> заменяется на «весь IPv4 минус <c>excludedCidrs</c>»;
    /// остальные сети пира добавляются как есть. Без <c>0.0.0.0/0</c>
    /// или без исключений список не меняется.
    /// </summary>
    private static string ResolveAllowedIps(string allowed, IReadOnlyList<string> excludedCidrs)
    {
        // Both early exits return the peer's string untouched, spacing included.
        if (excludedCidrs.Count == 0)
            return allowed;

        var peerNets = allowed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!peerNets.Any(p => p == "0.0.0.0/0"))
            return allowed;

        var ipv4MinusExcluded = CidrMath.SubtractFromAll(excludedCidrs);
        var otherNets = peerNets.Where(p => p != "0.0.0.0/0");
        // The computed IPv4 ranges come first, then the peer's other networks in their original
        // order, all joined with ", ".
        return string.Join(", ", ipv4MinusExcluded.Concat(otherNets));
    }
}
