using System.Text.Json.Serialization;

namespace ElroRen.Core.Models
{
    /// <summary>Server-known status of a subscription.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SubscriptionStatus
    {
        Active,
        Trial,
        Unknown,
        Expired,
    }

    public sealed record class Subscription(
        bool Active = false,
        string Name = "",
        string SubUrl = "",
        string SubId = "",
        string DisplayUsername = "",
        int? TrafficUploadBytes = null,
        int? TrafficDownloadBytes = null,
        int? TrafficLimitBytes = null,
        long? ExpiresAt = null,
        int? DaysLeft = null,
        string Plan = "",
        int Price = 0,
        string Currency = "RUB",
        SubscriptionStatus Status = SubscriptionStatus.Unknown
    );

    public sealed record class SubscriptionWrap(bool Sub = false);
}
