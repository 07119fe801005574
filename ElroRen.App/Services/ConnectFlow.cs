/*
 * Builds the connect payload for the service. It asks the API for access details for the chosen
 * server and combines them with the kill switch, excluded CIDRs and bypass apps. Only the config
 * block for the returned protocol is filled in; the other is left null.
 */
using ElroRen.Core.Api;
using ElroRen.Core.Ipc;
using ElroRen.Core.Models;

namespace ElroRen.App.Services;

/// <summary>Параметры подключения для службы: доступ к серверу от бэкенда плюс настройки пользователя.</summary>
public static class ConnectFlow
{
    public static async Task<ConnectPayload> BuildAsync(
        ElroRenApiClient api, PublicServer server, bool killSwitch,
        IReadOnlyList<string> excludedCidrs, IReadOnlyList<string> bypassApps, CancellationToken ct)
    {
        var info = (await api.ConnectAsync(server.Id, ct))!;
        var protocol = VpnProtocolExtensions.ParseProtocol(info.Protocol);
        // A missing server slug becomes an empty string; both lists are turned into new List
        // instances for the payload.
        return new ConnectPayload
        {
            Protocol = protocol,
            ServerSlug = server.Slug ?? "",
            KillSwitch = killSwitch,
            ExcludedCidrs = excludedCidrs.ToList(),
            BypassApps = bypassApps.ToList(),
            Awg = protocol == VpnProtocol.AmneziaWg ? info.AwgConfig : null,
            Tt = protocol == VpnProtocol.TrustTunnel
                ? new TrustTunnelConfig
                {
                    ConnectUri = info.ConnectUri ?? "",
                    Cert = info.Cert,
                    Host = info.Host,
                    Port = info.Port,
                    Username = info.Username,
                    Password = info.Password,
                }
                : null,
        };
    }
}
