using System.Collections.Generic;

namespace ElroRen.Core.Models
{
    public sealed record class RegisterRequest(string Email, string Password);
    public sealed record class LoginRequest(string Email, string Password);
    public sealed record class VerifyRequest(string Email, string CodeOrToken);
    public sealed record class HandoffExchangeRequest(string HandoffToken);

    /// <summary>Plain acknowledgement returned by /register and /login.</summary>
    public sealed record class GenericOk(bool Ok = true, string? Message = null);

    /// <summary>Missing-subscription notification.</summary>
    public sealed record class SubscriptionMissing(
        int Code = 0,
        string? Error = null,
        string? Message = null,
        string? PaymentUrl = null,
        List<string>? RequiredProducts = null
    );

    public sealed record class VerifyResponse(
        bool Ok = false,
        string AccessToken = "",
        string TokenType = "Bearer",
        long ExpiresAt = 0,
        User? User = null,
        DeviceInfo? Device = null,
        bool DeviceChanged = false,
        SubscriptionMissing? SubscriptionMissing = null
    );

    public sealed record class MeResponse(
        User? User = null,
        Subscription? Subscription = null,
        DeviceInfo? Device = null
    );
}
