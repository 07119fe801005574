using System.Linq;
using System.Net.NetworkInformation;

namespace ElroRen.App.Telemetry;

/// <summary>
/// Тип и наименование текущего сетевого подключения для отчётов. Только факты ОС:
/// тип интерфейса и его имя, без координат и адресов.
/// </summary>
public static class NetworkInfo
{
    /// <summary>Значение для <c>sample.network_type</c>.</summary>
    public static string NetworkType()
    {
        var nic = ActivePhysical();
        if (nic is null)
        {
            return "none";
        }
        // Any other active interface, not only a wired one, is reported as "ethernet".
        return nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "wifi" : "ethernet";
    }

    /// <summary>
    /// Имя действующего интерфейса как <c>sample.operator</c>, не длиннее 64 символов;
    /// <c>null</c>, если активного интерфейса нет.
    /// </summary>
    public static string? Operator()
    {
        var name = ActivePhysical()?.Name;
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        // Longer names are cut to their first 64 characters. A 70-character name loses its last 6.
        return name.Length > 64 ? name[..64] : name;
    }

    /// <summary>
    /// Первый активный интерфейс, кроме loopback, туннелей и виртуальных адаптеров VPN.
    /// </summary>
    private static NetworkInterface? ActivePhysical()
    {
        NetworkInterface[] all;
        try
        {
            all = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            // A failed enumeration is treated as no connection: "none" and a null operator.
            return null;
        }
        // With several qualifying adapters, the one that comes first in the OS enumeration order
        // wins.
        return all.FirstOrDefault(n =>
            n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            && !IsVirtual(n));
    }

    private static bool IsVirtual(NetworkInterface n)
    {
        var desc = n.Description.ToLowerInvariant();
        var name = n.Name.ToLowerInvariant();
        // These are lowercase substring matches, so any adapter whose description merely contains
        // "vpn" is skipped.
        return desc.Contains("wintun") || desc.Contains("wireguard") || desc.Contains("tap-")
            || desc.Contains("vpn") || name.Contains("melvotro");
    }
}
