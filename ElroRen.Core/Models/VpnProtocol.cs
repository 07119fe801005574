using System.Text.Json.Serialization;

namespace ElroRen.Core.Models
{
    /// <summary>
    /// VPN protocol. Serialised as the string literal, not ordinal, so wire compatibility with the API is stable.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum VpnProtocol
    {
        /// <summary>
        /// The wire value comes from this attribute, so renaming the member leaves API
        /// compatibility intact.
        /// </summary>
        [JsonStringEnumMemberName("trusttunnel")] TrustTunnel,
        [JsonStringEnumMemberName("amneziawg")] AmneziaWg,
    }
}
