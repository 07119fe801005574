/*
 * Looks up a network adapter by name or description and reports whether it is up and how many
 * bytes it has received and sent. Both public methods go through Find, which rescans all
 * interfaces on each call and tries exact matches before substring matches. GetStats first asks
 * iphlpapi's GetIfEntry2 for 64-bit octet counters keyed by the adapter's IPv4 interface index.
 * Only if that throws or returns nonzero does it fall back to the managed IP statistics. No state
 * is kept between calls.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace ElroRen.Service.Cores.Native;

/// <summary>Простые метрики сетевого адаптера для свежей диагностики без зависимости от winipcfg.</summary>
internal static class AdapterMonitor
{
    /// <summary>
    /// Sequential Unicode layout mirroring the native interface row that GetIfEntry2 fills. Field
    /// order and the fixed sizes of the strings and address arrays decide the offsets of InOctets
    /// and OutOctets, so no field can be moved or resized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MIB_IF_ROW2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public Guid InterfaceGuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string Alias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string Description;
        public uint PhysicalAddressLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PhysicalAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PermanentPhysicalAddress;
        public uint Mtu;
        public uint Type;
        public uint TunnelType;
        public uint MediaType;
        public uint PhysicalMediumType;
        public uint AccessType;
        public uint DirectionType;
        public byte InterfaceAndOperStatusFlags;
        public uint OperStatus;
        public uint AdminStatus;
        public uint MediaConnectState;
        public Guid NetworkGuid;
        public uint ConnectionType;
        public ulong TransmitLinkSpeed;
        public ulong ReceiveLinkSpeed;
        public ulong InOctets;
        public ulong InUcastPkts;
        public ulong InNUcastPkts;
        public ulong InDiscards;
        public ulong InErrors;
        public ulong InUnknownProtos;
        public ulong InUcastOctets;
        public ulong InMulticastOctets;
        public ulong InBroadcastOctets;
        public ulong OutOctets;
        public ulong OutUcastPkts;
        public ulong OutNUcastPkts;
        public ulong OutDiscards;
        public ulong OutErrors;
        public ulong OutUcastOctets;
        public ulong OutMulticastOctets;
        public ulong OutBroadcastOctets;
        public ulong OutQLen;
    }

    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
    private static extern int GetIfEntry2(ref MIB_IF_ROW2 pIfRow);

    /// <summary>
    /// Returns false both when no adapter matches and when the match is in any state other than Up.
    /// </summary>
    public static bool IsUp(string adapterName)
    {
        var iface = Find(adapterName);
        return iface is not null && iface.OperationalStatus == OperationalStatus.Up;
    }

    public static (long RxBytes, long TxBytes)? GetStats(string adapterName)
    {
        var iface = Find(adapterName);
        if (iface is null) return null;

        try
        {
            // Only the index is set before the call. Any exception from reading the IPv4
            // properties or from the call is swallowed, and the code drops to the managed
            // statistics below.
            uint ix = (uint)iface.GetIPProperties().GetIPv4Properties().Index;
            var row = new MIB_IF_ROW2 { InterfaceIndex = ix };
            // Zero means success. The ulong counters are cast to long, which leaves values below
            // 2^63 unchanged.
            if (GetIfEntry2(ref row) == 0)
                return ((long)row.InOctets, (long)row.OutOctets);
        }
        catch
        {
        }

        try
        {
            var stats = iface.GetIPStatistics();
            return (stats.BytesReceived, stats.BytesSent);
        }
        catch
        {
            return null;
        }
    }

    private static NetworkInterface? Find(string adapterName)
    {
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            return null;
        }

        foreach (var iface in interfaces)
        {
            // Example: with adapterName "wg", an interface named exactly "wg" wins in this pass
            // even if "wg-lan" comes earlier. Only when no exact match exists does the second pass
            // pick the first interface containing the text. An empty adapterName matches every
            // interface there.
            if (Eq(iface.Name, adapterName) || Eq(iface.Description, adapterName))
                return iface;
        }

        foreach (var iface in interfaces)
        {
            if (Contains(iface.Name, adapterName) || Contains(iface.Description, adapterName))
                return iface;
        }

        return null;
    }

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static bool Contains(string a, string b) => a.Contains(b, StringComparison.OrdinalIgnoreCase);
}
