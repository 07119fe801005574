/*
 * Checks the config text AwgConfigBuilder.Build writes. Exclusions are cut only from a full-tunnel
 * AllowedIPs, blank optional keys are left out, a default DNS is filled in, and a value containing
 * a line break is refused.
 */
using ElroRen.Core.Models;
using ElroRen.Service.Cores;

namespace ElroRen.Tests.Service;

public class AwgConfigBuilderTests
{
    /// <summary>
    /// H1 is above int.MaxValue, so the builder must print it in full as 3000000000.
    /// </summary>
    private static readonly AwgClientConfig Config = new()
    {
        PrivateKey = "priv", Address = "10.8.0.2/32", PeerPublicKey = "pub", Endpoint = "203.0.113.5:51820",
        AllowedIps = "0.0.0.0/0, ::/0", Mtu = 1280, PersistentKeepalive = 25, H1 = 3_000_000_000,
    };

    /// <summary>
    /// Splitting on \n and trimming each line also tolerates \r\n line ends.
    /// </summary>
    private static string[] Lines(string conf) => conf.Split('\n', StringSplitOptions.TrimEntries);

    [Fact]
    public void Excluded_networks_are_cut_out_of_the_full_tunnel()
    {
        var lines = Lines(AwgConfigBuilder.Build(Config, ["0.0.0.0/1"]));
        Assert.Contains("AllowedIPs = 128.0.0.0/1, ::/0", lines);
        Assert.Contains("H1 = 3000000000", lines);
    }

    [Fact]
    public void AllowedIps_stay_as_given_without_full_tunnel_or_exclusions()
    {
        // Empty Dns and whitespace-only PresharedKey both count as absent.
        var noExclusions = Lines(AwgConfigBuilder.Build(Config with { Dns = "", PresharedKey = " " }, []));
        Assert.Contains("AllowedIPs = 0.0.0.0/0, ::/0", noExclusions);
        Assert.DoesNotContain(noExclusions, l => l.StartsWith("DNS") || l.StartsWith("PresharedKey"));

        var split = Lines(AwgConfigBuilder.Build(Config with { AllowedIps = "10.8.0.0/24" }, ["10.0.0.0/8"]));
        Assert.Contains("AllowedIPs = 10.8.0.0/24", split);
        Assert.Contains("DNS = 1.1.1.1", split);
    }

    [Fact]
    public void Values_must_fit_on_one_line()
    {
        Assert.Throws<ArgumentException>(() =>
            AwgConfigBuilder.Build(Config with { Endpoint = "203.0.113.5:51820\n[Interface]" }, []));
    }
}
