/*
 * Declares the Win32 Service Control Manager calls from advapi32 and the tunnel service entry
 * point from tunnel.dll. Handles flow in the usual SCM order: a manager handle from OpenSCManager
 * goes to OpenService or CreateService. The resulting service handle then goes to StartService,
 * ControlService, QueryServiceStatus, ChangeServiceConfig2 or DeleteService, and each non-zero
 * handle is released with CloseServiceHandle. Every advapi32 import sets SetLastError, so after a
 * zero or false result the cause can be read with Marshal.GetLastWin32Error.
 */
using System.Runtime.InteropServices;

namespace ElroRen.Service.Cores.Native;

/// <summary>
/// Объявления Win32 SCM (advapi32) для <see cref="WireGuardServiceManager"/> и точка входа
/// службы туннеля из tunnel.dll для режима <c>/awgservice</c>.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Access, service-type, start-type, error-control, control and state values from the Win32
    /// service API, passed unchanged to the imports below.
    /// </summary>
    public const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
    public const uint SERVICE_ALL_ACCESS = 0xF01FF;
    public const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
    public const uint SERVICE_DEMAND_START = 0x00000003;
    public const uint SERVICE_ERROR_NORMAL = 0x00000001;
    public const uint SERVICE_CONTROL_STOP = 0x00000001;
    public const uint SERVICE_STOPPED = 0x00000001;
    public const uint SERVICE_CONFIG_SERVICE_SID_INFO = 5;
    public const uint SERVICE_SID_TYPE_UNRESTRICTED = 0x00000001;
    /// <summary>
    /// Win32 error code meaning the service has already been marked for deletion.
    /// </summary>
    public const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;

    /// <summary>
    /// Field order and sequential layout must match the native SERVICE_STATUS, which ControlService
    /// and QueryServiceStatus fill in through the ref parameter. The current state, to compare with
    /// SERVICE_STOPPED, arrives in dwCurrentState.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatus
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    /// <summary>
    /// Native SERVICE_SID_INFO, passed by ref to ChangeServiceConfig2 at the
    /// SERVICE_CONFIG_SERVICE_SID_INFO level.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceSidInfo
    {
        public uint dwServiceSidType;
    }

    /// <summary>
    /// The W entry points with CharSet.Unicode marshal strings as UTF-16. Null machine and database
    /// names select the default SCM database of the local machine.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName,
        uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPathName,
        string? loadOrderGroup, IntPtr tagId, string? dependencies, string? serviceStartName, string? password);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceSidInfo info);

    [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool StartService(IntPtr service, uint numServiceArgs, string[]? serviceArgVectors);

    /// <summary>
    /// With SERVICE_CONTROL_STOP this asks the service to stop and writes its latest status into
    /// the ref struct.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ControlService(IntPtr service, uint control, ref ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool QueryServiceStatus(IntPtr service, ref ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>Служба туннеля из tunnel.dll: блокирует поток, пока SCM не остановит службу.</summary>
    [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool WireGuardTunnelService(string configFile);
}
