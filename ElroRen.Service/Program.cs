using Microsoft.Extensions.Hosting.WindowsServices;
using ElroRen.Core;

namespace ElroRen.Service;

/// <summary>
/// The privileged ElroRen service host (headless).
///
/// WireGuard re-invokes this SAME exe with argv[0]=="/awgservice" to host each tunnel service
/// (NativeMethods.WireGuardTunnelService).
/// </summary>
internal class Program
{
    private static void Main(string[] args)
    {
        // ---- Per-tunnel service mode ----
        // "<this exe>" "/awgservice" <configPath> hosts one tunnel. This mode must NEVER build or start
        // the full ElroRen host, so it short-circuits BEFORE the host is built.
        if (args.Length >= 2 && args[0] == "/awgservice")
        {
            // A lone "/awgservice" with no config path does not match and falls through to the
            // full host below.
            ElroRen.Service.Cores.Native.NativeMethods.WireGuardTunnelService(args[1]);
            return;
        }

        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

        // Run under the Windows Service Control Manager.
        builder.Services.AddWindowsService(o => o.ServiceName = "ElroRenService");

        // When started by the SCM, replace the default lifetime with one that handles system shutdown.
        // `AddWindowsService` registers its default ahead of this call; a later AddSingleton wins, a
        // TryAdd would not.
        if (WindowsServiceHelpers.IsWindowsService())
        {
            // Outside the SCM, for example in a console run, the default lifetime stays in place.
            builder.Services.AddSingleton<IHostLifetime, MelvotroServiceLifetime>();
        }

        // Session store: DPAPI-protected.
        builder.Services.AddSingleton<ISessionStore>(sp => new DpapiSessionStore(sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DpapiSessionStore>>(), null));
        // VpnManager is a singleton, so the lifetime above gets the same VpnManager instance as
        // every other consumer resolved from this container.
        builder.Services.AddSingleton<VpnManager>();
        builder.Services.AddSingleton<Ipc.IpcServer>();
        builder.Services.AddHostedService<Worker>();

        // Run blocks until the host stops.
        builder.Build().Run();
    }
}
