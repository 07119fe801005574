using System.Net;
using System.Text;
using ElroRen.Core;
using ElroRen.Core.Ipc;

namespace ElroRen.Service.Cores;

/// <summary>
/// Конфиг <c>trusttunnel_client</c> для нашего эндпоинта: HTTP/2, tun-листенер со всеми
/// маршрутами через туннель. Файл собирается целиком по тексту, а не правкой
/// отмеченных мест.
/// </summary>
public static class TrustTunnelTomlBuilder
{
    /// <summary>
    /// AdapterMonitor finds the adapter by this name. It must stay equal to device_name in the
    /// config.
    /// </summary>
    public const string AdapterName = "TrustTunnel";

    private static readonly string[] DnsUpstreams = ["tls://1.1.1.1", "tls://1.0.0.1", "8.8.8.8"];

    public static string Build(
        TrustTunnelConfig tt,
        bool killSwitch,
        IReadOnlyList<string> excludedCidrs,
        IReadOnlyList<string>? bypassApps = null)
    {
        if (string.IsNullOrWhiteSpace(tt.Host))
            throw new InvalidOperationException("TrustTunnel: host отсутствует в конфиге");

        // Port 443 is used when the payload gives none.
        int port = tt.Port ?? 443;
        string address = FormatAddress(tt.Host, port);
        // Если эндпоинт задан IP-адресом, имя для SNI/проверки сертификата — фиксированное;
        // если именем — берётся как есть.
        string hostname = IPAddress.TryParse(tt.Host, out _) ? "vpn-endpoint.example" : tt.Host;

        var sb = new StringBuilder();
        sb.AppendLine("loglevel = \"info\"");
        sb.AppendLine("vpn_mode = \"general\"");
        sb.AppendLine($"killswitch_enabled = {(killSwitch ? "true" : "false")}");
        sb.AppendLine("killswitch_allow_ports = []");
        sb.AppendLine("post_quantum_group_enabled = false");
        sb.AppendLine("exclusions = []");
        AppendBypassApps(sb, bypassApps);
        sb.AppendLine();
        sb.AppendLine("[endpoint]");
        sb.AppendLine($"hostname = {Quote(hostname)}");
        // Example: host "2001:db8::1" with port 443 becomes "[2001:db8::1]:443", and host
        // "vpn.example.org" becomes "vpn.example.org:443".
        sb.AppendLine($"addresses = [{Quote(address)}]");
        sb.AppendLine("has_ipv6 = false");
        sb.AppendLine($"username = {Quote(tt.Username ?? "")}");
        sb.AppendLine($"password = {Quote(tt.Password ?? "")}");
        sb.AppendLine("client_random = \"\"");
        // С сертификатом из payload сервер проверяется по нему; без сертификата —
        // по системному хранилищу. Проверка не отключается.
        sb.AppendLine("skip_verification = false");
        sb.AppendLine($"certificate = {QuoteMultiline(tt.Cert ?? "")}");
        sb.AppendLine("upstream_protocol = \"http2\"");
        sb.AppendLine("anti_dpi = false");
        sb.AppendLine($"dns_upstreams = [{string.Join(", ", DnsUpstreams.Select(Quote))}]");
        sb.AppendLine();
        sb.AppendLine("[listener.tun]");
        sb.AppendLine("bound_if = \"\"");
        // All IPv4 traffic goes through the tunnel except the excluded_routes below.
        sb.AppendLine("included_routes = [\"0.0.0.0/0\"]");
        // An empty list produces "excluded_routes = []".
        sb.AppendLine($"excluded_routes = [{string.Join(", ", excludedCidrs.Select(Quote))}]");
        sb.AppendLine("mtu_size = 1280");
        sb.AppendLine("change_system_dns = true");
        sb.AppendLine($"device_name = {Quote(AdapterName)}");
        sb.AppendLine("use_existing = false");
        return sb.ToString();
    }

    /// <summary>Ключ понимают не все сборки клиента — пишется только при непустом списке.</summary>
    private static void AppendBypassApps(StringBuilder sb, IReadOnlyList<string>? bypassApps)
    {
        // Cleaned again here, so a direct call to Build gets the same filtering as ConnectAsync.
        var apps = BypassAppsPolicy.Clean(bypassApps);
        if (apps.Count == 0) return;
        sb.AppendLine($"bypass_apps = [{string.Join(", ", apps.Select(Quote))}]");
    }

    /// <summary>
    /// A host with a colon that is not already bracketed is treated as IPv6 and wrapped in
    /// brackets. Example: "[::1]" stays as is and becomes "[::1]:443".
    /// </summary>
    private static string FormatAddress(string host, int port)
        => host.Contains(':') && !host.StartsWith('[') ? $"[{host}]:{port}" : $"{host}:{port}";

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslash added for a quote is not doubled.
    /// Example: a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string s)
        => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// PEM многострочный — переносы экранируются как <c>\n</c>, вместе с кавычками
    /// и обратными слешами, чтобы он уместился в обычную строку TOML.
    /// </summary>
    private static string QuoteMultiline(string s)
    {
        // An empty or null certificate is written as an empty TOML string.
        if (string.IsNullOrEmpty(s)) return "\"\"";
        // "\r\n" is replaced before the single "\n" and "\r", so each CRLF becomes one \n rather
        // than two.
        string escaped = s
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r\n", "\\n")
            .Replace("\n", "\\n")
            .Replace("\r", "\\n");
        return "\"" + escaped + "\"";
    }
}
