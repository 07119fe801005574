using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ElroRen.Core;
using ElroRen.Core.Ipc;

namespace ElroRen.Service;

public sealed class DpapiSessionStore : ISessionStore
{
    /// <summary>
    /// Просрочка: без неё давнее подключение всплывало бы при каждом пуске службы.
    /// Сессия старше этого срока не возобновляется, а файл стирается.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    /// <summary>Допуск расхождения вычисленного момента загрузки между записью и чтением.</summary>
    private static readonly TimeSpan BootTolerance = TimeSpan.FromSeconds(60);

    /// <summary>Запись с часов, бегущих на сутки вперёд, считается вырожденной и не возобновляется никогда.</summary>
    private static readonly TimeSpan FutureTolerance = TimeSpan.FromDays(1);

    private const int FormatVersion = 1;
    private const string FileName = "session.dat";

    /// <summary>
    /// Не секрет: машинная область привязывает ключ к ПК автоматически, энтропию берём ради разделения
    /// форматов, чтобы чужой DPAPI-блоб не «раскрывался» этой записью.
    /// </summary>
    private static readonly byte[] Entropy = "ElroRen.Service.session.v1"u8.ToArray();

    private readonly ILogger<DpapiSessionStore> _logger;
    private readonly DpapiSessionStoreOptions _opt;
    private readonly string? _fixedPath;

    public DpapiSessionStore(ILogger<DpapiSessionStore> logger, DpapiSessionStoreOptions? options = null)
    {
        _logger = logger;
        _opt = options ?? new DpapiSessionStoreOptions();
        // A null Path means the default file under ProgramData, whose root is prepared through
        // SecureDirectories.
        _fixedPath = options?.Path;
    }

    private DateTime UtcNow => _opt.UtcNow?.Invoke() ?? DateTime.UtcNow;

    /// <summary>
    /// Both clocks can be replaced through options so that expiry and reboot checks can be tested
    /// with fixed times.
    /// </summary>
    private DateTime BootTimeUtc => _opt.BootTimeUtc?.Invoke() ?? CurrentBootTimeUtc();

    /// <summary>
    /// Время последней загрузки: текущее время минус <see cref="Environment.TickCount64"/>.
    /// </summary>
    private static DateTime CurrentBootTimeUtc() =>
        DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    private string PathToFile => _fixedPath ?? System.IO.Path.Combine(AppPaths.ProgramData, FileName);

    private void PrepareDirectory()
    // При явно заданном пути SecureDirectories не трогается: каталог просто создаётся.
    {
        if (_fixedPath is null)
            SecureDirectories.EnsureRoot(_logger);
        else
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_fixedPath)!);
    }

    public void Save(ConnectPayload payload)
    {
        byte[]? plain = null;
        try
        {
            PrepareDirectory();
            var envelope = new Envelope
            {
                Version = FormatVersion,
                SavedAtUtc = UtcNow,
                BootTimeUtc = BootTimeUtc,
                Payload = payload,
            };
            plain = Encoding.UTF8.GetBytes(Json.Serialize(envelope));
            // LocalMachine scope lets any account on this PC decrypt, so the file ACL and the
            // entropy are what keep this record distinct.
            var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
            WriteAtomically(cipher);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось сохранить сессию для авто-возобновления ({File})", FileName);
        }
        finally
        {
            // Открытый пароль в массиве не должен доживать до сборщика: GC не затирает освобождённую память
            if (plain is not null)
                CryptographicOperations.ZeroMemory(plain);
        }
    }

    public ConnectPayload? Load()
    {
        try
        {
            PrepareDirectory();
            var file = PathToFile;
            if (!System.IO.File.Exists(file))
                return null;
            if (_opt.RestrictAcl)
            {
                // Файл с недоверенным владельцем или ACL не читается: запись стирается,
                // а сессия не возобновляется
                var problem = SecureDirectories.InspectFile(file, _opt.ExtraTrustedOwners);
                if (problem is not null)
                {
                    _logger.LogWarning("{File}: {Problem} — не доверяю, стираю", FileName, problem);
                    // Clear checks the ACL again if deletion fails, so an untrusted file is
                    // deleted or left alone, never zeroed.
                    Clear();
                    return null;
                }
            }
            // Load itself catches only IO and access errors. Decryption and JSON errors are
            // handled and erased inside Decode.
            return Decode(System.IO.File.ReadAllBytes(file));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Не удалось прочитать {File} — сессию не возобновляю", FileName);
            return null;
        }
    }

    public void Clear()
    {
        var file = PathToFile;
        try
        {
            if (System.IO.File.Exists(file))
                System.IO.File.Delete(file);
            // A temp file left by an interrupted save can still hold a full ciphertext, so it is
            // removed along with the main file.
            var stale = file + ".tmp";
            if (System.IO.File.Exists(stale))
                System.IO.File.Delete(stale);
        }
        catch (Exception ex)
        {
            // Стереть не получилось — обнулить содержимое, чтобы секрет не выжил,
            // даже если сам файл остался
            _logger.LogError(ex, "Не удалось стереть {File}: пробую обнулить содержимое", FileName);
            if (_opt.RestrictAcl)
            {
                // Файл, которому Load не доверяет, не трогается
                var problem = SecureDirectories.InspectFile(file, _opt.ExtraTrustedOwners);
                if (problem is not null)
                {
                    _logger.LogWarning("{File}: {Problem} — не обнуляю (Load такой файл не использует)", FileName, problem);
                    return;
                }
            }
            try
            {
                System.IO.File.WriteAllBytes(file, Array.Empty<byte>());
            }
            catch (Exception ex2)
            {
                _logger.LogError(ex2, "Не удалось обнулить {File}: сессия может возобновиться", FileName);
            }
        }
    }

    private ConnectPayload? Decode(byte[] cipher)
    {
        byte[]? plain = null;
        try
        {
            plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);
            var envelope = Json.Deserialize<Envelope>(Encoding.UTF8.GetString(plain));
            // A null payload or another version is handled like unreadable content, and the file
            // is erased below.
            if (envelope?.Payload is not null && envelope.Version == FormatVersion)
            {
                var reject = RejectReason(envelope);
                if (reject is null)
                    return envelope.Payload;
                _logger.LogInformation("{File}: {Reason} — не возобновляю, стираю", FileName, reject);
            }
            else
            {
                _logger.LogWarning("{File}: неизвестный формат — стираю", FileName);
            }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            _logger.LogWarning(ex, "{File}: содержимое нечитаемо — стираю", FileName);
        }
        finally
        {
            if (plain is not null)
                CryptographicOperations.ZeroMemory(plain);
        }
        // Непригодная или истёкшая сессия не должна оставлять логин и пароль на диске.
        Clear();
        return null;
    }

    private string? RejectReason(Envelope envelope)
    {
        // Запись без отметки загрузки (default), запись до перезагрузки, просроченная
        // и запись из будущего не возобновляются.
        if (envelope.BootTimeUtc == default || (envelope.BootTimeUtc - BootTimeUtc).Duration() > BootTolerance)
            return "сессия записана до перезагрузки ПК";
        // A negative age means the record is stamped later than now. Example: saved 8 days ago
        // gives 8 > 7, so it is rejected. Saved 3 hours ahead gives -3 h, which is still accepted.
        var age = UtcNow - envelope.SavedAtUtc;
        if (age > MaxAge)
            return $"сессии {age.TotalDays:0.#} сут. (больше {MaxAge.TotalDays:0} сут.)";
        // Only a record more than one day in the future is rejected, so small clock corrections
        // between save and load do not drop a valid session.
        if (age < -FutureTolerance)
            return "время записи сессии в будущем";
        return null;
    }

    /// <summary>
    /// Через временный файл и перемещение: при сбое посреди записи старый файл не трогается.
    /// Временный файл создаётся сразу с ограниченным ACL.
    /// </summary>
    private void WriteAtomically(byte[] cipher)
    {
        var file = PathToFile;
        var tmp = file + ".tmp";
        // CreateNew throws if the file exists, so a temp file left by an interrupted save must go
        // first.
        if (System.IO.File.Exists(tmp))
            System.IO.File.Delete(tmp);

        using (var stream = CreateFile(tmp))
            stream.Write(cipher);
        // Overwrite happens only after the temp file is fully written and closed, so a reader sees
        // either the old ciphertext or the new one.
        System.IO.File.Move(tmp, file, overwrite: true);
    }

    /// <param name="file">Путь, куда пишется файл.</param>
    /// <returns>FileStream на создание нового файла с выверенным доступом либо обычный FileStream без ACL.</returns>
    private System.IO.FileStream CreateFile(string file)
    {
        // Without ACL restriction the file still gets CreateNew and no sharing, so a concurrent
        // writer fails instead of interleaving.
        if (!_opt.RestrictAcl)
            return new System.IO.FileStream(file, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None);

        // Доступ задаётся при создании файла, а не переустанавливается после.
        return System.IO.FileSystemAclExtensions.Create(
            new System.IO.FileInfo(file),
            System.IO.FileMode.CreateNew,
            FileSystemRights.Write,
            System.IO.FileShare.None,
            4096,
            System.IO.FileOptions.None,
            RestrictedAcl());
    }

    private static FileSecurity RestrictedAcl()
    {
        var acl = new FileSecurity();
        // Inherited rules are dropped so that SYSTEM and Administrators are the only entries that
        // grant access.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
        return acl;
    }

    private sealed record Envelope
    {
        public int Version { get; init; }
        public DateTime SavedAtUtc { get; init; }
        public DateTime BootTimeUtc { get; init; }
        public ConnectPayload? Payload { get; init; }
    }
}
