/*
 * Builds TOML with TrustTunnelTomlBuilder.Build from one fixed config and checks for exact output
 * lines, so the tests depend on the key names, spacing and quoting the builder writes. The tests
 * cover the kill switch, endpoint addressing, certificate verification and the optional
 * bypass_apps list.
 */
using ElroRen.Core.Ipc;
using ElroRen.Service.Cores;

namespace ElroRen.Tests.Service;

public class TrustTunnelTomlBuilderTests
{
    /// <summary>
    /// The password contains a double quote so the tests can check how string values are escaped.
    /// </summary>
    private static readonly TrustTunnelConfig Tt = new()
    {
        Host = "vpn.test", Port = 8443, Username = "u", Password = "p\"w",
    };

    /// <summary>
    /// Splits on '\n' only and trims each piece, which drops indentation and any trailing '\r', so
    /// Assert.Contains compares whole lines.
    /// </summary>
    private static string[] Lines(string toml) => toml.Split('\n', StringSplitOptions.TrimEntries);

    [Fact]
    public void Kill_switch_endpoint_and_excluded_routes_are_written()
    {
        var lines = Lines(TrustTunnelTomlBuilder.Build(Tt, killSwitch: true, ["10.0.0.0/8", "192.168.0.0/16"]));
        Assert.Contains("killswitch_enabled = true", lines);
        Assert.Contains("hostname = \"vpn.test\"", lines);
        Assert.Contains("addresses = [\"vpn.test:8443\"]", lines);
        // The expected line is password = "p\"w": the quote inside the value is escaped with a
        // backslash.
        Assert.Contains("password = \"p\\\"w\"", lines);
        Assert.Contains("excluded_routes = [\"10.0.0.0/8\", \"192.168.0.0/16\"]", lines);

        Assert.Contains("killswitch_enabled = false", Lines(TrustTunnelTomlBuilder.Build(Tt, false, [])));
    }

    [Fact]
    public void Endpoint_given_by_address_gets_the_fixed_name_and_default_port()
    {
        // An IPv6 address with no port is expected in brackets with port 443 in addresses, and
        // hostname gets the fixed name instead of the address.
        var lines = Lines(TrustTunnelTomlBuilder.Build(Tt with { Host = "2001:db8::1", Port = null }, false, []));
        Assert.Contains("hostname = \"vpn-endpoint.example\"", lines);
        Assert.Contains("addresses = [\"[2001:db8::1]:443\"]", lines);

        // A host made only of whitespace must be refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => TrustTunnelTomlBuilder.Build(Tt with { Host = " " }, false, []));
    }

    [Fact]
    public void Server_is_verified_with_or_without_a_certificate()
    {
        // The PEM mixes CRLF and LF endings, and each becomes one escaped \n in the expected
        // value, so the certificate fits on one TOML line.
        var pem = "-----BEGIN CERTIFICATE-----\r\nMIIB\r\n-----END CERTIFICATE-----\n";
        var with = Lines(TrustTunnelTomlBuilder.Build(Tt with { Cert = pem }, false, []));
        Assert.Contains("skip_verification = false", with);
        Assert.Contains("certificate = \"-----BEGIN CERTIFICATE-----\\nMIIB\\n-----END CERTIFICATE-----\\n\"", with);

        var without = Lines(TrustTunnelTomlBuilder.Build(Tt, false, []));
        Assert.Contains("skip_verification = false", without);
        Assert.Contains("certificate = \"\"", without);
    }

    [Fact]
    public void Bypass_apps_are_written_only_when_given()
    {
        // Checks the raw output rather than Lines, so the key must not appear anywhere in the
        // text.
        Assert.DoesNotContain("bypass_apps", TrustTunnelTomlBuilder.Build(Tt, false, []));
        // Blank entries are dropped, and if none are left the key is not written at all.
        Assert.DoesNotContain("bypass_apps", TrustTunnelTomlBuilder.Build(Tt, false, [], [" ", ""]));

        // Paths that differ only in case count as duplicates: the second Game.exe entry is
        // dropped, the first spelling is kept, and backslashes are doubled in the TOML string.
        var lines = Lines(TrustTunnelTomlBuilder.Build(Tt, false, [],
            [@"C:\Games\Game.exe", @"c:\games\GAME.EXE", @"D:\Tools\x.exe"]));
        Assert.Contains(@"bypass_apps = [""C:\\Games\\Game.exe"", ""D:\\Tools\\x.exe""]", lines);
    }
}
