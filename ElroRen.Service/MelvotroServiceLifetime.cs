using Microsoft.Extensions.Hosting.WindowsServices;

namespace ElroRen.Service;

/// <summary>
/// The service's host lifetime: Windows' service lifetime with one override — system shutdown,
/// which first notifies VpnManager before the normal stop path runs.
/// </summary>
public sealed class MelvotroServiceLifetime : WindowsServiceLifetime
{
    private readonly VpnManager _manager;

    public MelvotroServiceLifetime(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, Microsoft.Extensions.Options.IOptions<HostOptions> hostOptions,
        Microsoft.Extensions.Options.IOptions<WindowsServiceLifetimeOptions> serviceOptions, VpnManager manager)
        : base(environment, applicationLifetime, loggerFactory, hostOptions, serviceOptions)
        => _manager = manager;

    /// <summary>
    /// Called by the service control manager only when the system is shutting down, not on an
    /// ordinary service stop.
    /// </summary>
    protected override void OnShutdown()
    {
        // Runs before base.OnShutdown, so VpnManager learns the stop comes from system shutdown
        // before the normal stop path begins.
        _manager.NoteSystemShutdown();
        base.OnShutdown();
    }
}
