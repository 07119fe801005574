/*
 * Immutable records for the paywall: the payment methods a client can choose, a checkout request
 * naming a plan slug and provider with its invoice reply, a manual order with the transfer details
 * to show, and a payment status. Wrapper records each hold a single list or a nullable order, so
 * an absent order stays null, while text fields without a nullable type default to empty strings.
 */
using System.Collections.Generic;

namespace ElroRen.Core.Models;

public sealed record PaymentMethodInfo
{
    public string Provider { get; init; } = "";
    public string Label { get; init; } = "";
    public string Sub { get; init; } = "";
    public string Kind { get; init; } = "";
}

public sealed record PaymentMethodsWrap
{
    /// <summary>
    /// Starts as an empty list when not set, so it can be enumerated without a null check.
    /// </summary>
    public List<PaymentMethodInfo> Methods { get; init; } = new List<PaymentMethodInfo>();
}

public sealed record CheckoutRequest(string PlanSlug, string Provider);

public sealed record CheckoutResponse
{
    public string InvoiceUrl { get; init; } = "";
    public string SubscriptionId { get; init; } = "";
}

public sealed record ManualOrder
{
    public string Id { get; init; } = "";
    public string Code { get; init; } = "";
    public string Status { get; init; } = "";
    public long AmountKop { get; init; }
    public string PlanLabel { get; init; } = "";
    public string? ExpiresAt { get; init; }
    public string? PaidMarkedAt { get; init; }
    public string? RejectReason { get; init; }
    public string? ActiveUntil { get; init; }
    public ManualPaymentDetails Details { get; init; } = new ManualPaymentDetails();

    /// <summary>
    /// True only for the two statuses still waiting on payment or confirmation; any other status,
    /// including an empty one, counts as closed.
    /// </summary>
    public bool IsOpen =>
        Status is "awaiting_payment" or "awaiting_confirmation";
}

public sealed record ManualPaymentDetails
{
    public string RecipientName { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Bank { get; init; } = "";
    public string CardNumber { get; init; } = "";
    public string Instruction { get; init; } = "";
    public string LegalNote { get; init; } = "";
}

public sealed record ManualOrderWrap
{
    public ManualOrder? Order { get; init; }
}

public sealed record PaymentStatusInfo
{
    public string Status { get; init; } = "";
    public string? Provider { get; init; }
}
