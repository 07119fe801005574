using System.Globalization;

namespace ElroRen.Core;

/// <summary>
/// Человекочитаемые величины для экрана. Логика без зависимостей.
/// </summary>
public static class Format
{
    // Двоичные префиксы — так и считает сетевой счётчик Windows.
    private static readonly string[] Units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };

    public static string Bytes(long bytes, int digits = 1)
    {
        if (bytes <= 0) return "0 Б";
        double v = bytes;
        var u = 0;
        // Stops at TB, so larger values show as thousands of TB.
        while (v >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        // Whole bytes print without decimals. With digits = 1, 1536 prints as "1.5 КБ".
        var fmt = u == 0 ? "0" : "0." + new string('0', digits);
        return v.ToString(fmt, CultureInfo.InvariantCulture) + " " + Units[u];
    }
}
