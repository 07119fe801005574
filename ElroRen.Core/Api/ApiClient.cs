/*
 * Turns failed control-API calls into exceptions with a user-facing Russian message, and keeps a
 * persistent device identity. ApiException chooses its message from the status: 429 and any 5xx
 * get fixed texts, and other codes use the JSON "message" field from the body or a generic text
 * with the code. ApiNetworkException wraps failures that produced no HTTP response. DeviceIdentity
 * loads its id from SecureStore, writing a new GUID the first time, and reports an ASCII-only
 * machine name.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ElroRen.Core.Security;

namespace ElroRen.Core.Api;

/// <summary>Typed exception for a non-success HTTP response from the VPN control API.</summary>
public sealed class ApiException : Exception
{
    public const string ServerUnavailableText = "Сервер временно недоступен. Попробуйте позже.";
    public const string TooManyRequestsText = "Слишком много запросов. Подождите немного и попробуйте снова.";
    public const string UnexpectedResponseText = "Сервер вернул неожиданный ответ. Попробуйте позже.";

    /// <summary>
    /// This one cap applies both to the extracted server message and to the body printed by
    /// ToString.
    /// </summary>
    private const int MaxLength = 300;

    /// <summary>
    /// A caller-supplied message replaces the derived one; the raw body is stored either way.
    /// </summary>
    public ApiException(HttpStatusCode statusCode, string body, string? message = null)
        : base(message ?? FriendlyMessage(statusCode, body))
    {
        StatusCode = statusCode;
        Body = body;
    }

    public HttpStatusCode StatusCode { get; }
    public string Body { get; }

    public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;
    public bool IsForbidden => StatusCode == HttpStatusCode.Forbidden;

    /// <summary>
    /// Logs get the status number and up to 300 characters of the raw body, while Message stays
    /// readable for users.
    /// </summary>
    public override string ToString() => $"{base.ToString()} [HTTP {(int)StatusCode}, body: {Truncate(Body)}]";

    private static string FriendlyMessage(HttpStatusCode status, string body)
    {
        if (status == HttpStatusCode.TooManyRequests)
            return TooManyRequestsText;
        // Any 5xx uses the generic text, even when the body carries a message.
        if ((int)status >= 500)
            return ServerUnavailableText;
        // For example, a 400 with {"message":["a","b"]} gives "a; b", and a 404 with a non-JSON
        // body falls back to the text with code 404.
        return ExtractServerMessage(body) ?? $"Запрос отклонён сервером (код {(int)status}).";
    }

    internal static string? ExtractServerMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("message", out var message))
            {
                return null;
            }
            // Array items that are not strings are skipped, and a number or object as the message
            // gives null.
            var text = message.ValueKind switch
            {
                JsonValueKind.String => message.GetString(),
                JsonValueKind.Array => string.Join("; ", message.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString())),
                _ => null
            };
            // The text is trimmed, then cut to 300 characters.
            return string.IsNullOrWhiteSpace(text) ? null : Truncate(text.Trim());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Truncate(string s) => s.Length <= MaxLength ? s : s[..MaxLength];
}

/// <summary>
/// Thrown when the request never produced an HTTP response: no internet, DNS failure, timeout,
/// TLS/connection errors. Lets callers tell "server unreachable" apart from a real server answer.
/// </summary>
public sealed class ApiNetworkException : Exception
{
    public ApiNetworkException(Exception inner)
        : base("Нет связи с сервером. Проверьте интернет и попробуйте ещё раз", inner)
    {
    }
}

public sealed class DeviceIdentity
{
    private readonly SecureStore _store;

    public DeviceIdentity(SecureStore store)
    {
        _store = store;
        // The store is read, and written if needed, once when the object is built, so DeviceId
        // never changes afterwards.
        DeviceId = EnsureDeviceId();
    }

    public string DeviceId { get; }
    public string Platform => "desktop";
    public string DeviceName => Ascii(Environment.MachineName);

    private string EnsureDeviceId()
    {
        var existing = _store.Read(SecureStore.KeyDeviceId);
        // A blank or whitespace-only stored value counts as missing and is replaced.
        if (!string.IsNullOrWhiteSpace(existing)) return existing;
        var id = Guid.NewGuid().ToString();
        _store.Write(SecureStore.KeyDeviceId, id);
        return id;
    }

    private static string Ascii(string s)
    {
        var b = new StringBuilder(s.Length);
        foreach (var c in s)
            if (c >= 0x20 && c < 0x7f) b.Append(c);
        var clean = b.ToString().Trim();
        return string.IsNullOrEmpty(clean) ? "Windows PC" : clean;
    }
}
