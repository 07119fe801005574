/*
 * PublicServer describes a server entry without credentials and builds a display string for it.
 * DisplayName puts a flag emoji, made from EffectiveCountryCode, in front of Label. Label picks
 * the first non-blank choice in a fixed order and falls back to "Сервер". ToString returns Label
 * without the flag.
 */
using System.Text.Json.Serialization;

namespace ElroRen.Core.Models;

/// <summary>Публичная запись из GET /public-list (без учётных данных).</summary>
public sealed record PublicServer
{
    public PublicServer()
    {
        Id = "";
    }

    public string Id { get; init; }
    public string? Slug { get; init; }
    public string? Name { get; init; }
    public string? Country { get; init; }
    public string? CountryCode { get; init; }
    public string? City { get; init; }
    public int? Load { get; init; }
    public string? Protocol { get; init; }
    public string? Host { get; init; }
    public int? Port { get; init; }

    /// <summary>CountryCode → Country fallback.</summary>
    [JsonIgnore]
    public string? EffectiveCountryCode => CountryCode ?? Country;

    /// <summary>Флаг страны + Name / «Страна, Город» / Страна / Город / CountryCode / «Сервер».</summary>
    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            var flag = FlagEmoji(EffectiveCountryCode);
            // Two spaces separate flag and label; with no valid code, only the label is shown.
            return string.IsNullOrEmpty(flag) ? Label : $"{flag}  {Label}";
        }
    }

    private string Label
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Name))
                return Name!;
            // Blank and whitespace-only values count as missing, so the combined "Country, City"
            // form needs both to have text.
            if (!string.IsNullOrWhiteSpace(Country) && !string.IsNullOrWhiteSpace(City))
                return $"{Country}, {City}";
            if (!string.IsNullOrWhiteSpace(Country))
                return Country!;
            if (!string.IsNullOrWhiteSpace(City))
                return City!;
            if (!string.IsNullOrWhiteSpace(CountryCode))
                return CountryCode!;
            return "Сервер";
        }
    }

    /// <summary>
    /// Lists or text that use ToString get the label without a flag.
    /// </summary>
    public override string ToString() => Label;

    private static string FlagEmoji(string? code)
    {
        // Only a two-character code can yield a flag. When CountryCode is null and Country is
        // "Germany", the length check fails and the result is empty.
        if (string.IsNullOrWhiteSpace(code) || code.Length != 2)
            return "";
        var u = code.ToUpperInvariant();
        if (u[0] is < 'A' or > 'Z' || u[1] is < 'A' or > 'Z')
            return "";
        // Each letter becomes a regional indicator symbol. For "de", the code is upper-cased to
        // "DE". 'D' gives 0x1F1E6+3 and 'E' gives 0x1F1E6+4, and the pair of symbols shows as one
        // flag.
        return char.ConvertFromUtf32(0x1F1E6 + (u[0] - 'A')) + char.ConvertFromUtf32(0x1F1E6 + (u[1] - 'A'));
    }
}
