using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElroRen.Core.Models
{
    public sealed record class ConnectionInfo(
        VpnProtocol Protocol,
        string Host,
        int Port,
        string Username,
        string Password,
        string Sni,
        string ServerCert = "",
        bool IpPrivemode = false,
        string BypassMethod = "",
        AwgConfig? Awg = null
    );

    public sealed record class AwgConfig(
        string ClientIpv4 = "",
        string ClientIpv6 = "",
        string PrivateKey = "",
        string ServerPublicKey = "",
        string PresharedKey = "",
        JsonElement? Junk = null,
        JsonElement? Dns = null,
        string Endpoint = ""
    );
}
