/*
 * Declares a three-value directory layout enum and a save, load and clear contract for one
 * ConnectPayload.
 */
using ElroRen.Core.Ipc;

namespace ElroRen.Service;

public enum DirectoryLayout { Root, Private, UsersRead }

/// <summary>Хранение последних параметров подключения.</summary>
public interface ISessionStore
{
    void Save(ConnectPayload payload);
    ConnectPayload? Load();
    void Clear();
}
