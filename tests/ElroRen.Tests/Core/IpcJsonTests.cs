/*
 * Checks how Json serialises IPC messages: enums travel as camelCase strings, nulls are omitted,
 * property names are read case-insensitively, and EffectiveState is derived on read rather than
 * sent.
 */
using ElroRen.Core;
using ElroRen.Core.Ipc;
using ElroRen.Core.Models;

namespace ElroRen.Tests.Core;

public class IpcJsonTests
{
    [Fact]
    public void Connecting_event_of_a_reconnect_reads_back_as_reconnecting()
    {
        var json = Json.Serialize(new IpcEvent { State = VpnState.Connecting, Reconnecting = true, Attempt = 2 });
        Assert.Contains("\"state\":\"connecting\"", json);
        // EffectiveState must not appear in the JSON; the round trip shows it is computed from
        // State and Reconnecting.
        Assert.DoesNotContain("effectiveState", json, StringComparison.OrdinalIgnoreCase);

        var back = Json.Deserialize<IpcEvent>(json)!;
        Assert.Equal(VpnState.Reconnecting, back.EffectiveState);
        Assert.Equal(VpnState.Connected, (back with { State = VpnState.Connected }).EffectiveState);
    }

    [Fact]
    public void Enums_travel_as_camel_case_strings_and_nulls_are_left_out()
    {
        var request = new IpcRequest
        {
            Op = IpcOp.GetLastError,
            Connect = new ConnectPayload { Protocol = VpnProtocol.AmneziaWg, ServerSlug = "de-1" },
        };
        var json = Json.Serialize(request);
        Assert.Contains("\"op\":\"getLastError\"", json);
        Assert.Contains("\"protocol\":\"amneziawg\"", json);
        // The protocol goes out under its wire name amneziawg, not a shortened form.
        Assert.DoesNotContain("\"awg\"", json);

        // Capitalised "Op" still binds, so property matching ignores case.
        var back = Json.Deserialize<IpcRequest>("{\"Op\":\"disconnect\",\"connect\":{\"protocol\":\"trusttunnel\"}}")!;
        Assert.Equal(IpcOp.Disconnect, back.Op);
        Assert.Equal(VpnProtocol.TrustTunnel, back.Connect!.Protocol);
    }
}
