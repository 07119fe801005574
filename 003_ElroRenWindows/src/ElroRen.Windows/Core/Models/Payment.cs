using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElroRen.Core.Models
{
    /// <summary>One product option within a <see cref="PaymentMethod"/> (GET /billing/methods → products).</summary>
    public sealed record PaymentProduct(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("price")] int Price,
        [property: JsonPropertyName("currency")] string Currency,
        [property: JsonPropertyName("duration_days")] int DurationDays,
        [property: JsonPropertyName("trial")] bool Trial,
        [property: JsonPropertyName("device_limit")] int? DeviceLimit
    );

    /// <summary>One payment method entry as returned inside <see cref="PaymentMethodsWrap.Methods"/>.</summary>
    public sealed record PaymentMethod(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("instructions")] string? Instructions,
        [property: JsonPropertyName("recipient")] string? Recipient,
        [property: JsonPropertyName("details")] string? Details,
        [property: JsonPropertyName("products")] List<PaymentProduct>? Products
    );

    /// <summary>GET /billing/methods. Only the client-actionable subset.</summary>
    public sealed record PaymentMethodsWrap(
        [property: JsonPropertyName("enabled")] bool Enabled,
        [property: JsonPropertyName("default_method_id")] string? DefaultMethodId,
        [property: JsonPropertyName("methods")] List<PaymentMethod>? Methods
    );

    /// <summary>POST /subscriptions/checkout body.</summary>
    public sealed record CheckoutResponse(
        [property: JsonPropertyName("payment_id")] string? PaymentId,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("amount")] int Amount,
        [property: JsonPropertyName("currency")] string Currency,
        [property: JsonPropertyName("product_id")] string ProductId,
        [property: JsonPropertyName("payment_method_id")] string PaymentMethodId,
        [property: JsonPropertyName("approve_url")] string? ApproveUrl,
        [property: JsonPropertyName("expires_at")] string? ExpiresAt,
        [property: JsonPropertyName("order_id")] string? OrderId
    );

    /// <summary>GET /me/payment-status. DerivedStatus is server-derived.</summary>
    public sealed record PaymentStatusInfo(
        [property: JsonPropertyName("latest_payment_id")] string? LatestPaymentId,
        [property: JsonPropertyName("latest_status")] string? LatestStatus,
        [property: JsonPropertyName("derived_status")] string DerivedStatus,
        [property: JsonPropertyName("expires_at")] string? ExpiresAt,
        [property: JsonPropertyName("total_paid")] int TotalPaid,
        [property: JsonPropertyName("product_id")] string? ProductId,
        [property: JsonPropertyName("has_active_subscription")] bool HasActiveSubscription
    );

    public sealed record CheckoutRequest(
        [property: JsonPropertyName("product_id")] string ProductId,
        [property: JsonPropertyName("payment_method_id")] string PaymentMethodId
    );

    /// <summary>GET /me/manual-order response. Nullable Order mirrors the server's {"order": null} for "nothing pending".</summary>
    public sealed record ManualOrderWrap(
        [property: JsonPropertyName("order")] ManualOrder? Order
    );

    /// <summary>A manual payment order. ExpiresAt is an ISO datetime string.</summary>
    public sealed record ManualOrder(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("amount")] int Amount,
        [property: JsonPropertyName("currency")] string Currency,
        [property: JsonPropertyName("product_id")] string ProductId,
        [property: JsonPropertyName("payment_method_id")] string PaymentMethodId,
        [property: JsonPropertyName("instructions")] string? Instructions,
        [property: JsonPropertyName("recipient")] string? Recipient,
        [property: JsonPropertyName("details")] string? Details,
        [property: JsonPropertyName("expires_at")] string? ExpiresAt,
        [property: JsonPropertyName("created_at")] string? CreatedAt
    );

    /// <summary>Status values of a manual order.</summary>
    public static class ManualOrderStatus
    {
        public const string AwaitingPayment = "awaiting_payment";
        public const string AwaitingConfirmation = "awaiting_confirmation";
        public const string Confirmed = "confirmed";
        public const string Rejected = "rejected";
        public const string Expired = "expired";
        public const string Cancelled = "cancelled";
    }
}
