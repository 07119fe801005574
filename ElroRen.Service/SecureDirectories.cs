using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using ElroRen.Core;

namespace ElroRen.Service;

/// <summary>
/// Каталоги, в которых сервис хранит своё: конфиг с секретами туннеля, журнал, сессию.
/// Каждый из них защищён собственным DACL без наследования. SYSTEM и Administrators получают
/// полный доступ. Обычный пользователь может читать корень (без наследования вниз) и журнал,
/// а к конфигам доступа не имеет.
///
/// Каталог принимается, только если выполнены два условия сразу:
///
///  • владелец — SYSTEM, Administrators или явно переданный доверенный SID;
///  • каталог не является ссылкой (reparse point).
///
/// Если на месте каталога лежит что-то другое, оно убирается: файл или ссылка удаляются,
/// чужой каталог переносится в карантин. После этого каталог создаётся заново с защищённым DACL.
/// </summary>
public static class SecureDirectories
{
    private static readonly SecurityIdentifier SystemSid = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier AdminsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier UsersSid = new(WellKnownSidType.BuiltinUsersSid, null);

    private const string ConfigsName = "configs";
    private const string LogsName = "logs";

    // Суффикс имени, под которым чужой каталог откладывается в карантин. Чужой каталог
    // не удаляется, а переносится, после чего освободившееся имя занимает наш.
    private const string QuarantineMark = ".stale-";

    /// <summary>Каталог под правами SYSTEM; защищённый, если его ещё не было.</summary>
    public static string EnsureRoot(ILogger logger)
        => Ensure(AppPaths.ProgramData, DirectoryLayout.Root, logger, reapplyAcl: false);

    /// <summary>
    /// Calls EnsureRoot first, so the root exists with its own DACL before the child is created
    /// under it. With reapplyAcl false, a protected DACL that is already in place stays as it is.
    /// </summary>
    public static string EnsureConfigs(ILogger logger)
        => Ensure(Path.Combine(EnsureRoot(logger), ConfigsName), DirectoryLayout.Private, logger, reapplyAcl: false);

    public static string EnsureLogs(ILogger logger)
        => Ensure(Path.Combine(EnsureRoot(logger), LogsName), DirectoryLayout.UsersRead, logger, reapplyAcl: false);

    /// <summary>
    /// Проверка и защита в запущенном сервисе. Сначала защищается корень, затем убираются
    /// пустые карантинные каталоги рядом с корнем и внутри него. Если каталог конфигов уже наш,
    /// из него стираются известные файлы. Потом DACL заново задаётся каталогам конфигов
    /// и журнала, а из каталога журнала убирается всё, чей владелец не из доверенных.
    /// </summary>
    public static void HardenAll(
        ILogger logger,
        string? root = null,
        IReadOnlyCollection<SecurityIdentifier>? extraTrustedOwners = null)
    {
        root ??= AppPaths.ProgramData;

        // The root goes first because every later step works under it. root must not be a drive
        // root, since its quarantines are searched in its parent directory.
        Ensure(root, DirectoryLayout.Root, logger, extraTrustedOwners, reapplyAcl: true);
        // Карантин самого корня лежит рядом с ним, в родительском каталоге.
        CleanQuarantines(Path.GetDirectoryName(root)!, Path.GetFileName(root) + QuarantineMark + "*", logger);

        // Карантины вложенных каталогов лежат под корнем.
        CleanQuarantines(root, "*" + QuarantineMark + "*", logger);

        var configs = Path.Combine(root, ConfigsName);
        // Checked first because Inspect reads the attributes of a path that has to exist.
        if (Exists(configs))
        {
            // Known files are erased only from a directory that is already ours. A foreign one is
            // moved to quarantine by Ensure below, with its contents untouched.
            if (Inspect(configs, extraTrustedOwners) is null)
                DeleteKnownFiles(configs, logger);
        }
        Ensure(configs, DirectoryLayout.Private, logger, extraTrustedOwners, reapplyAcl: true);

        // The DACL on the directory does not change the owners of entries already inside, so each
        // entry is then checked on its own.
        PurgeUntrustedEntries(
            Ensure(Path.Combine(root, LogsName), DirectoryLayout.UsersRead, logger, extraTrustedOwners, reapplyAcl: true),
            logger, extraTrustedOwners);
    }

    /// <summary>
    /// Каталог на месте; если его нет, он заводится. Если место занято другим (файл, ссылка,
    /// каталог не того владельца), занятое убирается, а каталог создаётся заново сразу
    /// с защищённым DACL. <paramref name="reapplyAcl"/> решает, что делать с каталогом,
    /// который уже есть и уже наш. При false DACL задаётся, только если он не защищён.
    /// При true DACL задаётся заново в любом случае.
    /// </summary>
    public static string Ensure(string path, DirectoryLayout layout, ILogger logger,
        IReadOnlyCollection<SecurityIdentifier>? extraTrustedOwners = null, bool reapplyAcl = true)
    {
        // This counts any object under the name, not only a directory, so a file or link in the
        // way reaches Inspect and gets removed.
        if (Exists(path))
        {
            var problem = Inspect(path, extraTrustedOwners);
            if (problem is null)
            {
                // With reapplyAcl false only protection is checked, not the rules themselves. A
                // protected DACL with other entries is kept.
                if (reapplyAcl || !HasProtectedDacl(path))
                {
                    new DirectoryInfo(path).SetAccessControl(BuildSecurity(layout));
                }
                return path;
            }

            logger.LogWarning("{Path}: {Problem} — убираю и создаю заново с защищённым доступом",
                path, problem);
            RemoveForeign(path, logger);
        }

        // Create does not fail when the directory already exists, so a directory made by someone
        // else since the removal would get through without the check below.
        new DirectoryInfo(path).Create(BuildSecurity(layout));

        var createProblem = Inspect(path, extraTrustedOwners);
        if (createProblem is not null)
            throw new IOException($"Не удалось создать защищённый каталог {path}: {createProblem}");

        return path;
    }

    /// <summary>Что с каталогом не так, или null, если всё как надо.</summary>
    public static string? Inspect(string path, IReadOnlyCollection<SecurityIdentifier>? extraTrustedOwners = null)
    {
        var info = new DirectoryInfo(path);
        // The link check comes before the directory check, since a directory link carries both
        // flags.
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return "это ссылка (reparse point)";
        if (!info.Attributes.HasFlag(FileAttributes.Directory))
            return "на месте каталога лежит файл";

        // A null owner is never trusted.
        var owner = info.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        if (!IsTrustedOwner(owner, extraTrustedOwners))
            return $"владелец {owner?.Value ?? "неизвестен"} не SYSTEM и не Administrators";

        return null;
    }

    /// <summary>
    /// То же, что <see cref="Inspect"/>, но для любого объекта внутри каталога, будь то файл
    /// или каталог. Проверяет, не является ли объект ссылкой и кто его владелец.
    /// Возвращает описание проблемы или null.
    /// </summary>
    public static string? InspectEntry(string path, IReadOnlyCollection<SecurityIdentifier>? extraTrustedOwners = null)
    {
        var attributes = File.GetAttributes(path);
        if (attributes.HasFlag(FileAttributes.ReparsePoint))
            return "это ссылка (reparse point)";

        // The owner is read through DirectoryInfo or FileInfo, depending on the kind of object.
        var acl = attributes.HasFlag(FileAttributes.Directory)
            ? (FileSystemSecurity)new DirectoryInfo(path).GetAccessControl(AccessControlSections.Owner)
            : new FileInfo(path).GetAccessControl(AccessControlSections.Owner);
        var owner = acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        if (!IsTrustedOwner(owner, extraTrustedOwners))
            return $"владелец {owner?.Value ?? "неизвестен"} не SYSTEM и не Administrators";

        return null;
    }

    /// <summary>
    /// Проверка файла данных. Файл должен существовать и не быть ссылкой. Его владелец должен
    /// быть доверенным, а DACL — защищённым от наследования. Разрешающих записей для кого-либо,
    /// кроме SYSTEM и Administrators, в DACL быть не должно. Возвращает описание проблемы
    /// или null.
    /// </summary>
    public static string? InspectFile(string path, IReadOnlyCollection<SecurityIdentifier>? extraTrustedOwners = null)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            return "файла нет";
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return "это ссылка (reparse point)";

        var acl = info.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        var owner = acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        if (owner is null || !IsTrustedOwner(owner, extraTrustedOwners))
            return "владелец не SYSTEM и не Administrators";
        if (!acl.AreAccessRulesProtected)
            return "права унаследованы от каталога (DACL не защищён)";

        // Любое разрешение для кого-то, кроме SYSTEM и Administrators, считается проблемой.
        var offender = acl.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .FirstOrDefault(r => r.AccessControlType == AccessControlType.Allow
                && !IsSystemOrAdmins(r.IdentityReference));
        // Deny rules are not considered, so extra deny entries never make a file fail.
        return offender is null
            ? null
            : $"в DACL есть права для {offender.IdentityReference.Value}";
    }

    /// <summary>
    /// Убирает из каталога каждый объект, который не прошёл <see cref="InspectEntry"/>.
    /// Если объект не удалось проверить или убрать, это пишется в журнал, и обход продолжается.
    /// </summary>
    public static void PurgeUntrustedEntries(string directory, ILogger logger, IReadOnlyCollection<SecurityIdentifier>? extraTrustedOwners = null)
    {
        // ToList takes a snapshot first, because removal deletes or renames entries of this same
        // directory during the loop. Exception types other than the two caught below stop the
        // walk.
        foreach (var path in Directory.EnumerateFileSystemEntries(directory).ToList())
        {
            try
            {
                var problem = InspectEntry(path, extraTrustedOwners);
                if (problem is null)
                    continue;

                logger.LogWarning("{Path}: {Problem} — убираю", path, problem);
                // A foreign subdirectory is renamed into quarantine inside this same directory.
                RemoveForeign(path, logger);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(exception, "Не удалось проверить или убрать {Path}", path);
            }
        }
    }

    private static bool Exists(string path)
    {
        try
        {
            // Any other exception, such as access denied, goes to the caller.
            File.GetAttributes(path);
            return true;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    private static bool HasProtectedDacl(string path)
    {
        var directory = new DirectoryInfo(path);
        var acl = directory.GetAccessControl(AccessControlSections.Access);
        return acl.AreAccessRulesProtected;
    }

    private static bool IsSystemOrAdmins(IdentityReference id)
        => id.Equals(SystemSid) || id.Equals(AdminsSid);

    private static bool IsTrustedOwner(SecurityIdentifier? owner, IReadOnlyCollection<SecurityIdentifier>? extra)
        => owner is not null && (IsSystemOrAdmins(owner) || extra?.Contains(owner) == true);

    /// <summary>Освобождает имя: ссылки и файлы удаляются, чужой каталог уезжает в карантин.</summary>
    private static void RemoveForeign(string path, ILogger logger)
    {
        var attributes = File.GetAttributes(path);
        if (attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            // Удаляется сама ссылка, а не то, на что она указывает.
            if (attributes.HasFlag(FileAttributes.Directory))
                Directory.Delete(path, recursive: false);
            else
                File.Delete(path);
            return;
        }

        if (!attributes.HasFlag(FileAttributes.Directory))
        {
            File.Delete(path);
            return;
        }

        // Содержимое чужого каталога не удаляется: каталог целиком переносится в карантин.
        var quarantine = $"{path}{QuarantineMark}{Guid.NewGuid():N}";
        // Each move gets a fresh Guid written as 32 hex digits. For example, "logs" becomes
        // "logs.stale-" followed by those digits, so repeated quarantines of one name do not
        // collide.
        Directory.Move(path, quarantine);
        logger.LogWarning("Чужой каталог {Path} перенесён в карантин {Quarantine}", path, quarantine);
        // Deleted at once only if it was empty. Otherwise it stays for later HardenAll passes,
        // which again delete only empty ones.
        CleanQuarantine(quarantine, logger);
    }

    private static void CleanQuarantines(string parent, string pattern, ILogger logger)
    {
        try
        {
            // Snapshot taken before the loop, since CleanQuarantine deletes the directories being
            // matched.
            foreach (var leftover in Directory.EnumerateDirectories(parent, pattern).ToList())
                CleanQuarantine(leftover, logger);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Не удалось пройти по карантину в {Path}", parent);
        }
    }

    private static void CleanQuarantine(string dir, ILogger logger)
    {
        try
        {
            // Не рекурсивно: удаляется только пустой карантин, непустой остаётся как есть.
            Directory.Delete(dir, recursive: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Directory.Delete without recursion throws IOException for a non-empty directory, and
            // that case lands here.
            logger.LogWarning(exception, "Карантин {Dir} не пуст — оставлен как есть (содержимое чужого каталога служба не удаляет)",
                dir);
        }
    }

    /// <summary>
    /// Only these names are erased. Any other file in the configs directory stays.
    /// </summary>
    private static readonly string[] KnownFiles =
    [
        "trusttunnel.toml",
        "melvotro0.conf",
        "log.bin",
        "session.dat",
        "session.dat.tmp",
        "tt.log"
    ];

    private static void DeleteKnownFiles(string dir, ILogger logger)
    {
        foreach (var name in KnownFiles)
        {
            try
            {
                // File.Delete does not throw for a missing file, so absent names pass quietly.
                File.Delete(Path.Combine(dir, name));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(exception, "Не удалось стереть {Name} в {Dir}", name, dir);
            }
        }
    }

    private static DirectorySecurity BuildSecurity(DirectoryLayout layout)
    {
        var security = new DirectorySecurity();
        // With preserveInheritance false, every ACE inherited from the parent is dropped, so only
        // the rules added below apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // Полный доступ — только тем, кому доверяем: наш сервис (SYSTEM) и администраторы.
        foreach (var sid in new[] { SystemSid, AdminsSid })
        {
            // The inheritance flags pass these rights to files and subdirectories created inside
            // later.
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        // Layouts not listed here, such as Private, get only the SYSTEM and Administrators rules.
        switch (layout)
        {
            case DirectoryLayout.Root:
                // Корень пользователь может только читать, и только на этом уровне:
                // вниз право не наследуется, а права записи у пользователя нет.
                security.AddAccessRule(new FileSystemAccessRule(
                    UsersSid,
                    FileSystemRights.ReadAndExecute,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                break;
            case DirectoryLayout.UsersRead:
                // На журнал — чтение для пользователя. Писать в него не может никто:
                // пишет только сервис, которому FullControl выше.
                security.AddAccessRule(new FileSystemAccessRule(
                    UsersSid,
                    FileSystemRights.ReadAndExecute,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                break;
        }

        return security;
    }
}
