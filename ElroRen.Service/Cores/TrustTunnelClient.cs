using System.Diagnostics;

namespace ElroRen.Service.Cores;

/// <summary>
/// Определение версии бинаря TrustTunnel и поддержки исключений приложений.
/// </summary>
public static class TrustTunnelClient
{
    /// <summary>Фрагмент версии бинаря, обозначающий нашу сборку.</summary>
    public const string VendorTag = "melvotro";

    /// <summary>
    /// Версия бинаря клиента: ProductVersion, а если она пуста — FileVersion.
    /// null — файл не найден.
    /// </summary>
    public static string? ReadVersion(string exePath)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exePath);
            // Whitespace-only ProductVersion counts as empty. FileVersion can itself be null, so
            // null does not always mean a missing file. Either way, SupportsBypassApps returns
            // false.
            return string.IsNullOrWhiteSpace(info.ProductVersion)
                ? info.FileVersion
                : info.ProductVersion;
        }
        catch (FileNotFoundException)
        {
            // Only a missing file is caught here. Any other exception propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// true, если версия содержит <see cref="VendorTag"/> (без учёта регистра) — это наша сборка.
    /// </summary>
    public static bool SupportsBypassApps(string? version) =>
        version?.Contains(VendorTag, StringComparison.OrdinalIgnoreCase) == true;
}
