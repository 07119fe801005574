namespace ElroRen.Core.Models;

// ---------- REST v1 ----------

/// <summary>POST /api/v1/auth/login — passwordless, магик-ссылка на имейл.</summary>
public sealed record LoginRequest(string Email, string? Client = null);

/// <summary>POST /api/v1/auth/register — создаёт аккаунт + шлёт магик-ссылку.</summary>
public sealed record RegisterRequest(string Email, string? Name = null, string? Client = null);

/// <summary>POST /api/v1/auth/verify — обмен одно-разового токена из письма на JWT.</summary>
public sealed record VerifyRequest(string Token);

/// <summary>ответ verify → { ok, userId, jwt }</summary>
public sealed record VerifyResponse
{
    /// <summary>
    /// Under Json.Options, a missing ok reads as false and a missing userId or jwt as null. Check
    /// Ok and Jwt before storing anything.
    /// </summary>
    public bool Ok { get; init; }
    public string? UserId { get; init; }
    public string? Jwt { get; init; }
}

/// <summary>POST /vpn/v1/handoff/exchange — обмен одно-разового токена из vpn-ссылки на отдельный JWT.</summary>
public sealed record HandoffExchangeRequest(string Token);
