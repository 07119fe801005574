using ElroRen.Core.Ipc;
using Models = ElroRen.Core.Models;

namespace ElroRen.Service.Cores;

/// <summary>
/// VPN-ядро. Изменения состояния — через событие <see cref="StateChanged"/>,
/// статистика — по запросу.
/// </summary>
public interface IVpnCore : IAsyncDisposable
{
    Models.VpnProtocol Protocol { get; }

    Task ConnectAsync(ConnectPayload payload, CancellationToken ct);

    Task DisconnectAsync(CancellationToken ct);

    /// <summary>Статистика туннеля; null, если её нет.</summary>
    TunnelStats? GetStats();

    /// <summary>
    /// The second argument is optional text that may be null. Subscribers must accept a state
    /// change without any text.
    /// </summary>
    event Action<Models.VpnState, string?>? StateChanged;

    /// <summary>
    /// Может ли это ядро применить исключения приложений.
    /// </summary>
    bool BypassAppsSupported => true;
}
