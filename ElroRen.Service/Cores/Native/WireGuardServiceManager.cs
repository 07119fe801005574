/*
 * Creates, starts, stops and deletes one Windows service per tunnel through the Service Control
 * Manager, using the name from ServiceShortName. Add first removes any leftover service of that
 * name. It then creates an own-process, demand-start service that runs the host executable with
 * the tunnel config, gives it an unrestricted service SID and starts it. Remove sends a stop
 * control, optionally polls until the service reports stopped, then deletes it. Handles are closed
 * in finally blocks, and failures on open, create, configure or start are thrown as Win32Exception
 * built from the last error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace ElroRen.Service.Cores.Native;

/// <summary>
/// Управление жизненным циклом дочерней службы туннеля через SCM напрямую.
/// </summary>
internal sealed class WireGuardServiceManager
{
    private readonly ILogger _logger;

    public WireGuardServiceManager(ILogger logger) => _logger = logger;

    /// <summary>Имя дочерней службы туннеля.</summary>
    public static string ServiceShortName(string tunnelName) => "WireGuardTunnel$" + tunnelName;

    /// <summary>
    /// Регистрирует и запускает дочернюю службу туннеля: <paramref name="hostExePath"/> запускается
    /// с ключом <c>/awgservice</c> и файлом конфигурации <paramref name="configFile"/>.
    /// </summary>
    public void Add(string tunnelName, string configFile, string hostExePath)
    {
        var serviceName = ServiceShortName(tunnelName);
        // Both paths are quoted, so spaces in them stay inside one argument of the service command
        // line.
        var binPath = $"\"{hostExePath}\" /awgservice \"{configFile}\"";
        // The embedded NULs separate the dependency names in the multi-string list that service
        // creation takes.
        const string deps = "Nsi\0TcpIp\0";

        var scm = NativeMethods.OpenSCManager(null, null, NativeMethods.SC_MANAGER_ALL_ACCESS);
        if (scm == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // Идемпотентность: если прошлый запуск уже оставил службу с тем же именем, сносим её.
            var existing = NativeMethods.OpenService(scm, serviceName, NativeMethods.SERVICE_ALL_ACCESS);
            if (existing != IntPtr.Zero)
            {
                NativeMethods.CloseServiceHandle(existing);
                // Remove opens its own manager handle and blocks for up to 180 s until the old
                // service stops, before the name is created again.
                Remove(tunnelName, waitForStop: true);
            }

            var svc = NativeMethods.CreateService(scm, serviceName, "ELROREN: " + tunnelName,
                NativeMethods.SERVICE_ALL_ACCESS,
                NativeMethods.SERVICE_WIN32_OWN_PROCESS,
                NativeMethods.SERVICE_DEMAND_START,
                NativeMethods.SERVICE_ERROR_NORMAL,
                binPath, null, IntPtr.Zero, deps, null, null);
            if (svc == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var sid = new NativeMethods.ServiceSidInfo { dwServiceSidType = NativeMethods.SERVICE_SID_TYPE_UNRESTRICTED };
                // The SID type is set before the service is started, so the new process runs with
                // it.
                if (!NativeMethods.ChangeServiceConfig2(svc, NativeMethods.SERVICE_CONFIG_SERVICE_SID_INFO, ref sid))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                if (!NativeMethods.StartService(svc, 0, null))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                _logger.LogInformation("Дочерняя служба {Name} запущена", serviceName);
            }
            finally
            {
                NativeMethods.CloseServiceHandle(svc);
            }
        }
        finally
        {
            NativeMethods.CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// Останавливает и удаляет дочернюю службу. При <paramref name="waitForStop"/>=true ждёт
    /// состояния Stopped не дольше 180 с. Если службы уже нет — это не ошибка.
    /// </summary>
    public void Remove(string tunnelName, bool waitForStop)
    {
        var serviceName = ServiceShortName(tunnelName);

        var scm = NativeMethods.OpenSCManager(null, null, NativeMethods.SC_MANAGER_ALL_ACCESS);
        if (scm == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var svc = NativeMethods.OpenService(scm, serviceName, NativeMethods.SERVICE_ALL_ACCESS);
            // Any failure to open, including a missing service, ends here without error.
            if (svc == IntPtr.Zero)
                return; // уже снята — нечего делать

            try
            {
                var status = default(NativeMethods.ServiceStatus);
                // The result is ignored, so a service that is already stopped still goes on to
                // deletion.
                NativeMethods.ControlService(svc, NativeMethods.SERVICE_CONTROL_STOP, ref status);

                // Ждём SERVICE_STOPPED не дольше 180 с.
                for (int i = 0; waitForStop && i < 180; i++)
                {
                    // Polls run one second apart, so 180 iterations bound the wait near 180 s.
                    // With waitForStop false the loop never runs, and deletion follows the stop
                    // request at once.
                    if (!NativeMethods.QueryServiceStatus(svc, ref status))
                        break; // уже некого спрашивать
                    if (status.dwCurrentState == NativeMethods.SERVICE_STOPPED)
                        break;
                    Thread.Sleep(1000);
                }

                if (!NativeMethods.DeleteService(svc))
                {
                    int err = Marshal.GetLastWin32Error();
                    // A service already marked for deletion counts as done. Other errors are only
                    // logged, never thrown.
                    if (err != NativeMethods.ERROR_SERVICE_MARKED_FOR_DELETE)
                        _logger.LogWarning("DeleteService {Name} вернул ошибку {Err}", serviceName, err);
                }
            }
            finally
            {
                NativeMethods.CloseServiceHandle(svc);
            }
        }
        finally
        {
            NativeMethods.CloseServiceHandle(scm);
        }
    }
}
