using System.Collections.Generic;
using ElroRen.Core.Models;

namespace ElroRen.Core.Ipc;

public sealed record IpcRequest
{
    public IpcOp Op { get; init; }
    public ConnectPayload? Connect { get; init; }
}

public sealed record ConnectPayload
{
    public VpnProtocol Protocol { get; init; }
    public string ServerSlug { get; init; } = "";
    public bool KillSwitch { get; init; }
    /// <summary>
    /// Both lists start empty, so a payload built or deserialized with these fields absent
    /// enumerates zero entries instead of holding null.
    /// </summary>
    public List<string> ExcludedCidrs { get; init; } = new();
    public List<string> BypassApps { get; init; } = new();
    /// Только при Protocol == AmneziaWg.
    public AwgClientConfig? Awg { get; init; }
    /// Только при Protocol == TrustTunnel.
    public TrustTunnelConfig? Tt { get; init; }
}

public sealed record TrustTunnelConfig
{
    public string ConnectUri { get; init; } = "";   // совместимость со старыми конфигами; новый путь — структурный вид
    public string? Cert { get; init; }              // PEM корневого CA
    public string? Host { get; init; }
    public int? Port { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
}

public sealed record IpcEvent
{
    public VpnState State { get; init; }
    /// Server-managed reconnect supervisor. While true, a stale Connected event from an expiring local
    /// tunnel must not be presented as a stable connection.
    public bool Reconnecting { get; init; }
    /// <summary>
    /// Derived on each read and kept out of JSON, so receivers recompute it from State and
    /// Reconnecting. Only Connecting is shown as Reconnecting; every other state, Connected
    /// included, passes through unchanged.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public VpnState EffectiveState =>
        Reconnecting && State == VpnState.Connecting ? VpnState.Reconnecting : State;
    public string? Error { get; init; }
    public TunnelStats? Stats { get; init; }
    public string? ServerSlug { get; init; }
    public VpnProtocol? Protocol { get; init; }
    public bool KillSwitch { get; init; }
    public bool RuBypass { get; init; }
    public string? BypassAppsFingerprint { get; init; }
    public bool BypassUnavailable { get; init; }
    public int Attempt { get; init; }
}

public sealed record TunnelStats
{
    public long RxBytes { get; init; }
    public long TxBytes { get; init; }
    /// null — всё ещё нет активного рукопожатия / трафика.
    public long? HandshakeAgeSec { get; init; }
}
