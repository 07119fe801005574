using System.Net;
using System.Net.NetworkInformation;

namespace ElroRen.Service;

/// <summary>
/// Tells whether the machine has a network adapter usable for reaching a VPN server.
///
/// Fail-open: any exception answers as if a network is there, so callers are never stuck on a false
/// "no network".
/// </summary>
internal static class NetworkProbe
{
    /// <summary>NIC names of our own virtual adapters — never count as connectivity.</summary>
    private static readonly string[] OwnAdapterMarkers = { "melvotro0", "TrustTunnel", "Wintun" };

    /// <summary>Dial-up / cellular interfaces: these may list no gateway, so a usable address
    /// is enough for them.</summary>
    private static readonly NetworkInterfaceType[] PointToPointTypes =
    {
        NetworkInterfaceType.Ppp, NetworkInterfaceType.Wwanpp, NetworkInterfaceType.Wwanpp2,
    };

    /// <summary>Whether some adapter looks usable for a VPN server handshake.</summary>
    public static bool IsAvailable()
    {
        // The catch covers both the snapshot and the checks, so a failure anywhere reports a
        // network as present.
        try { return IsAvailable(Snapshot()); }
        catch { return true; }
    }

    /// <summary>Pure form of <see cref="IsAvailable()"/> over a snapshot, for tests.</summary>
    public static bool IsAvailable(IEnumerable<NicSnapshot> nics) => nics.Any(IsUsable);

    private static bool IsUsable(NicSnapshot nic)
    {
        // Any status other than Up, such as Down, Dormant or Testing, never counts.
        if (nic.Status != OperationalStatus.Up)
        {
            return false;
        }

        var type = nic.Type;
        // Loopback and tunnel interfaces are excluded by type alone, before any name or gateway
        // check.
        if (type is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
        {
            return false; // no Tunnels: the client talks to a public endpoint, never loopback
        }

        if (IsOwnAdapter(nic))
        {
            return false; // a ElroRen adapter left Up must not look like connectivity
        }

        // A real gateway is the normal case.
        if (nic.Gateways.Any(IsRealGateway))
        {
            return true;
        }

        // No gateway: either a stale adapter, or a dial-up/cellular link where a usable address proves
        // reachability.
        return PointToPointTypes.Contains(nic.Type) && nic.Addresses.Any(IsUsableAddress);
    }

    /// <summary>
    /// This is a case-insensitive substring match on either the name or the description, so any
    /// adapter whose text merely contains a marker is excluded.
    /// </summary>
    private static bool IsOwnAdapter(NicSnapshot nic) => OwnAdapterMarkers.Any(m =>
        nic.Name.Contains(m, StringComparison.OrdinalIgnoreCase) ||
        nic.Description.Contains(m, StringComparison.OrdinalIgnoreCase));

    private static bool IsRealGateway(IPAddress g) =>
        !g.Equals(IPAddress.Any) && !g.Equals(IPAddress.IPv6Any);

    /// <summary>
    /// An address that can actually carry an outbound connection: not loopback/link-local and not an
    /// APIPA leftover on IPv4 (a 169.254.x.x adapter means DHCP failed — there is no network behind
    /// it). IPv6 link-local is deliberately rejected: a connection can never use it without a scope
    /// id, so it cannot stand for connectivity.
    /// </summary>
    private static bool IsUsableAddress(IPAddress a)
    {
        if (IPAddress.IsLoopback(a) || a.IsIPv6LinkLocal)
        {
            return false;
        }

        var b = a.GetAddressBytes();
        return b.Length != 4 || b[0] != 169 || b[1] != 254;
    }

    /// <summary>Reads the operating system's live adapter table into plain snapshots.</summary>
    private static List<NicSnapshot> Snapshot() => NetworkInterface.GetAllNetworkInterfaces().Select(nic =>
    {
        // Both lists start empty, so if the query below fails, the snapshot has no gateways or
        // addresses and IsUsable rejects that adapter.
        var gateways = new List<IPAddress>();
        var addresses = new List<IPAddress>();
        try
        {
            var props = nic.GetIPProperties();
            gateways.AddRange(props.GatewayAddresses.Select(g => g.Address));
            addresses.AddRange(props.UnicastAddresses.Select(u => u.Address));
        }
        catch
        {
            // Per-adapter query failed (removed mid-enumeration) — keep what we have; other adapters
            // still decide.
        }

        // Status, type, name and description are read outside the try, so an exception here
        // escapes to IsAvailable's catch and answers true.
        return new NicSnapshot(nic.OperationalStatus, nic.NetworkInterfaceType, nic.Name, nic.Description,
            gateways, addresses);
    }).ToList();
}

/// <summary>The fields of one network adapter that <see cref="NetworkProbe.IsAvailable()"/> reads.</summary>
internal sealed record NicSnapshot(
    OperationalStatus Status,
    NetworkInterfaceType Type,
    string Name,
    string Description,
    IReadOnlyList<IPAddress> Gateways,
    IReadOnlyList<IPAddress> Addresses);
