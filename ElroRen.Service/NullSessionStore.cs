using ElroRen.Core.Ipc;

namespace ElroRen.Service;

/// <summary>
/// Хранилище, которое ничего не хранит.
/// </summary>
public sealed class NullSessionStore : ISessionStore
{
    /// <summary>
    /// It holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NullSessionStore Instance = new();

    public void Save(ConnectPayload payload)
    {
    }

    public ConnectPayload? Load() => null;

    public void Clear()
    {
    }
}
