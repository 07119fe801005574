using System;
using System.Threading.Tasks;
using ElroRen.Core.Models;
using ElroRen.Service.Cores;

namespace ElroRen.Service;

/// <summary>
/// Хуки-коллабораторы <see cref="VpnManager"/>. В рантайме используются дефолтные
/// (реальный демон, сеть, рассылка по пайпу); тесты подставляют фейки.
/// </summary>
public sealed record VpnManagerHooks
{
    /// <summary>Протокол → реализация ядра VPN.</summary>
    public Func<VpnProtocol, IVpnCore>? CreateCore { get; init; }

    /// <summary>Первичная сетевая сверка при Connect.</summary>
    public Func<bool>? IsNetworkAvailable { get; init; }

    /// <summary>Очистка оставшихся процессов.</summary>
    public Func<Task>? KillOrphans { get; init; }

    /// <summary>Единица времени; 1 с в продакшене, в тестах ужимается.</summary>
    public TimeSpan TimeUnit { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>«Сейчас» для измерения устойчивости подключения.</summary>
    public Func<TimeSpan>? Clock { get; init; }
}
