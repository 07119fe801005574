using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElroRen.Core.Models
{
    public sealed record class PublicPlan(
        string Id = "",
        int SortOrder = 0,
        string Name = "",
        string Title = "",
        int Price = 0,
        string Currency = "RUB",
        int DurationDays = 0,
        string BillingPeriod = "",
        bool IsFeatured = false,
        List<string>? Benefits = null,
        int? DeviceLimit = null,
        bool IsTrial = false
    );

    public sealed record class PublicServer(
        string Id = "",
        string Name = "",
        string Region = "",
        string Country = "",
        VpnProtocol Protocol = VpnProtocol.TrustTunnel,
        string Host = "",
        int Port = 0,
        int? MaxUsers = null,
        int? CurrentUsers = null,
        double? LoadPercent = null
    );
}
