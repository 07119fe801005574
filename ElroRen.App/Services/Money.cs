using System.Globalization;

namespace ElroRen.App.Services;

/// <summary>Рубли из копеек: для экрана и для буфера обмена.</summary>
public static class Money
{
    /// <summary>
    /// A no-break space between groups keeps an amount from wrapping.
    /// </summary>
    private static readonly NumberFormatInfo Screen = new()
    {
        NumberGroupSeparator = "\u00A0",
        NumberDecimalSeparator = ",",
    };

    /// <summary>
    /// Bank fields reject group separators, so there are none here.
    /// </summary>
    private static readonly NumberFormatInfo Plain = new()
    {
        NumberGroupSeparator = "",
        NumberDecimalSeparator = ",",
    };

    /// <summary>«1 990 ₽», с копейками — «199,50 ₽».</summary>
    public static string Rub(long kop) => Number(kop, Screen) + "\u00A0₽";

    /// <summary>Сумма для поля банка: «1990», с копейками — «199,50».</summary>
    public static string ForClipboard(long kop) => Number(kop, Plain);

    /// <summary>
    /// Whole roubles drop the decimals. Example: 199000 kop gives "1 990" and 19950 gives "199,50".
    /// </summary>
    private static string Number(long kop, NumberFormatInfo format) =>
        (kop / 100m).ToString(kop % 100 == 0 ? "#,0" : "#,0.00", format);
}
