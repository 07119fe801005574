using System.Security.Cryptography;
using System.Text;

namespace ElroRen.Core.Security;

/// <summary>
/// Секреты (JWT) — только зашифрованными, привязка к учётной записи Windows (DPAPI user scope).
/// Токен в открытом виде нигде не лежит: расшифровка возможна только под той же учёткой, что и шифрование.
/// </summary>
public sealed class SecureStore
{
    // Дополнительная энтропия, чтобы другие приложения под тем же пользователем не вскрыли нашу капсулу.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElroRen.v1.dpapi");
    private readonly string _dir;
    public const string KeyJwt = "jwt";
    public const string KeyEmail = "email";
    public const string KeyUserId = "userId";
    public const string KeyDeviceId = "deviceId";

    /// <summary>
    /// The default directory is created by AppPaths.UserData. A directory passed in must already
    /// exist, or Write throws.
    /// </summary>
    public SecureStore(string? dir = null) => _dir = dir ?? AppPaths.UserData;

    public string? Read(string key)
    {
        var path = PathFor(key);
        if (!File.Exists(path)) return null;
        try
        {
            // Entropy is part of the protection, so changing that string makes every stored value
            // unreadable. Read then returns null, while IO errors still propagate.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException) { return null; } // порча/чужая учётка → трактуем как «нет сессии»
    }

    public void Write(string key, string value)
    {
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        // Replaces the whole file each time. There is one .bin file per key, named from the key as
        // given.
        File.WriteAllBytes(PathFor(key), cipher);
    }

    public void Delete(string key)
    {
        var path = PathFor(key);
        if (File.Exists(path)) File.Delete(path);
    }

    private string PathFor(string key) => Path.Combine(_dir, key + ".bin");
}
