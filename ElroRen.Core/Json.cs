using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElroRen.Core;

/// <summary>
/// Единые опции JSON на всех границах процессов: UI↔сервис и клиент↔сервис.
/// </summary>
public static class Json
{
    // Одни и те же опции для чтения и записи: иначе границы расходятся на регистре имён
    // и на записи перечислений.
    public static readonly JsonSerializerOptions Options = Build();

    /// <summary>
    /// Writes camelCase names and reads them ignoring case. Enums travel as camelCase strings. Null
    /// properties are omitted on write, so readers get null for absent fields.
    /// </summary>
    private static JsonSerializerOptions Build() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// Returns null when the JSON text is the literal null.
    /// </summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
