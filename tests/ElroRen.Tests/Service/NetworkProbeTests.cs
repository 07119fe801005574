/*
 * Checks NetworkProbe.IsAvailable, which reports a network when at least one adapter snapshot is
 * usable: up, not loopback or tunnel, not the VPN's own adapter, and with a real gateway or, for
 * point-to-point links, a usable address.
 */
using System.Net;
using System.Net.NetworkInformation;
using ElroRen.Service;

namespace ElroRen.Tests.Service;

public class NetworkProbeTests
{
    private static readonly IPAddress Gateway = IPAddress.Parse("192.168.1.1");
    /// <summary>
    /// Neither loopback nor link-local, so it passes the address check.
    /// </summary>
    private static readonly IPAddress Public = IPAddress.Parse("100.64.10.20");

    private static bool Usable(NicSnapshot nic) => NetworkProbe.IsAvailable([nic]);

    /// <summary>
    /// Defaults describe a usable Ethernet adapter, so each test changes one field.
    /// </summary>
    private static NicSnapshot Nic(
        NetworkInterfaceType type = NetworkInterfaceType.Ethernet, OperationalStatus status = OperationalStatus.Up,
        string name = "Ethernet", string description = "Intel NIC",
        IPAddress[]? gateways = null, IPAddress[]? addresses = null)
        => new(status, type, name, description, gateways ?? [Gateway], addresses ?? [Public]);

    [Fact]
    public void Adapter_that_is_up_with_a_real_gateway_counts()
    {
        Assert.True(Usable(Nic()));
        Assert.True(NetworkProbe.IsAvailable([Nic(status: OperationalStatus.Down), Nic()]));
        Assert.False(NetworkProbe.IsAvailable([]));
    }

    [Fact]
    public void Down_loopback_tunnel_own_and_gatewayless_adapters_do_not_count()
    {
        Assert.False(Usable(Nic(status: OperationalStatus.Down)));
        Assert.False(Usable(Nic(NetworkInterfaceType.Loopback)));
        Assert.False(Usable(Nic(NetworkInterfaceType.Tunnel)));
        // Adapters named after the tunnel core or described as a userspace tunnel count as the
        // app's own.
        Assert.False(Usable(Nic(name: "trusttunnel")));
        Assert.False(Usable(Nic(description: "Wintun Userspace Tunnel")));
        Assert.False(Usable(Nic(gateways: [IPAddress.Any, IPAddress.IPv6Any])));
        Assert.False(Usable(Nic(gateways: [])));   // не point-to-point: адреса мало
    }

    [Fact]
    public void Point_to_point_link_needs_only_a_usable_address()
    {
        Assert.True(Usable(Nic(NetworkInterfaceType.Ppp, gateways: [])));
        Assert.True(Usable(Nic(NetworkInterfaceType.Wwanpp, gateways: [], addresses: [IPAddress.Parse("2001:db8::5")])));
        // Loopback, IPv4 link-local and IPv6 link-local addresses are all rejected.
        Assert.False(Usable(Nic(NetworkInterfaceType.Wwanpp2, gateways: [],
            addresses: [IPAddress.Loopback, IPAddress.Parse("169.254.3.4"), IPAddress.Parse("fe80::1")])));
    }
}
