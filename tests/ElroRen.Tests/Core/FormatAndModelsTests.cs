/*
 * Covers three small pieces of Core: Format.Bytes, protocol name parsing and wire names, and
 * PublicServer.DisplayName with its fallbacks.
 */
using ElroRen.Core;
using ElroRen.Core.Models;

namespace ElroRen.Tests.Core;

public class FormatAndModelsTests
{
    [Fact]
    public void Bytes_use_binary_units_and_stop_at_terabytes()
    {
        // Negative sizes clamp to 0 Б; 1023 stays in bytes, and 1536 / 1024 gives 1.5 КБ with one
        // decimal.
        Assert.Equal("0 Б", Format.Bytes(-5));
        Assert.Equal("1023 Б", Format.Bytes(1023));
        Assert.Equal("1.5 КБ", Format.Bytes(1536));
        // 2048 TiB is still shown as 2048.0 ТБ, since terabytes are the largest unit.
        Assert.Equal("2048.0 ТБ", Format.Bytes(2048L << 40));
    }

    [Fact]
    public void Protocol_parses_loosely_and_unknown_falls_back_to_trusttunnel()
    {
        Assert.Equal(VpnProtocol.AmneziaWg, VpnProtocolExtensions.ParseProtocol(" AmneziaWG "));
        Assert.Equal(VpnProtocol.TrustTunnel, VpnProtocolExtensions.ParseProtocol("vless"));
        Assert.Equal("amneziawg", VpnProtocol.AmneziaWg.ToWire());
    }

    [Fact]
    public void Server_display_name_falls_back_in_order_and_flags_only_two_letter_codes()
    {
        Assert.Equal("🇩🇪  Франкфурт-1", new PublicServer { Name = "Франкфурт-1", CountryCode = "de" }.DisplayName);
        Assert.Equal("Германия, Берлин", new PublicServer { Country = "Германия", City = "Берлин" }.DisplayName);
        // A two-letter Country also gets a flag, while D1 contains a digit and gets none.
        Assert.Equal("🇳🇱  NL", new PublicServer { Country = "NL" }.DisplayName);
        Assert.Equal("D1", new PublicServer { CountryCode = "D1" }.DisplayName);
        Assert.Equal("Сервер", new PublicServer().DisplayName);
    }
}
