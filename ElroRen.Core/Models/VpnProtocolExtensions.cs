/*
 * Maps VPN protocols to and from their lowercase wire strings, matching input case-insensitively
 * after trimming.
 */
using System;

namespace ElroRen.Core.Models;

public static class VpnProtocolExtensions
{
    /// <summary>Parse a raw protocol value; unknown → TrustTunnel.</summary>
    public static VpnProtocol ParseProtocol(string? raw) =>
        raw?.Trim().ToLowerInvariant() switch
        {
            "amneziawg" => VpnProtocol.AmneziaWg,
            "trusttunnel" => VpnProtocol.TrustTunnel,
            _ => VpnProtocol.TrustTunnel,
        };

    /// <summary>
    /// Every value other than AmneziaWg is written as trusttunnel, matching the fallback that
    /// ParseProtocol uses for null input.
    /// </summary>
    public static string ToWire(this VpnProtocol p) =>
        p == VpnProtocol.AmneziaWg ? "amneziawg" : "trusttunnel";
}
