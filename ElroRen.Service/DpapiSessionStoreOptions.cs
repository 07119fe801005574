using System.Security.Principal;

namespace ElroRen.Service;

/// <summary>
/// Настройки хранилища сессии: путь к файлу, нужно ли ограничивать права на него,
/// источники времени загрузки системы и текущего времени, а также дополнительные
/// доверенные владельцы.
/// </summary>
public sealed record DpapiSessionStoreOptions
{
    public string? Path { get; init; }

    /// <summary>
    /// True unless set otherwise, so an initializer that leaves it out keeps the restriction on.
    /// </summary>
    public bool RestrictAcl { get; init; } = true;

    public Func<DateTime>? BootTimeUtc { get; init; }

    public Func<DateTime>? UtcNow { get; init; }

    public IReadOnlyCollection<SecurityIdentifier>? ExtraTrustedOwners { get; init; }
}
