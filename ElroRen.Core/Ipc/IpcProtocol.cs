using System.Text.Json;

namespace ElroRen.Core.Ipc;

/// <summary>Named-pipe IPC between the app and the service.</summary>
public static class IpcProtocol
{
    /// <summary>
    /// Both the app and the service must open this exact pipe name.
    /// </summary>
    public const string PipeName = "elroren-service";
}

public enum IpcOp
{
    Ping,
    Status,
    Connect,
    Disconnect,
    GetState,
    GetLastError,
}
