namespace ElroRen.Core.Models
{
    // Lifecycle states for the VPN tunnel
    public enum VpnState
    {
        /// <summary>
        /// Members are numbered by position, so adding one mid-list renumbers later values.
        /// </summary>
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Error,
        Reconnecting,
        Paused,
    }
}
