/*
 * Checks TrustTunnelStateTracker, which turns trusttunnel_client state lines plus clock readings
 * supplied by the caller into signals: Connected once, Dropped, RecoveryAnnounced after a notice
 * delay, Recovered only after an announcement, and RecoveryTimedOut. Recovery time is counted like
 * a budget, skipping steps longer than the max gap argument.
 */
using ElroRen.Service.Cores;

namespace ElroRen.Tests.Service;

public class TrustTunnelStateTrackerTests
{
    private static TimeSpan S(double s) => TimeSpan.FromSeconds(s);

    // Уведомление через 2 с, отказ через 10 с, зазор дольше 5 с не считается.
    private static TrustTunnelStateTracker Connected()
    {
        var t = new TrustTunnelStateTracker(S(2), S(10), S(5));
        t.OnLine("state: VPN_SS_CONNECTING", S(0));
        // Connected() returns a tracker that has seen CONNECTING and then CONNECTED.
        Assert.Equal(TtSignal.Connected, t.OnLine("state: VPN_SS_CONNECTED", S(0)));
        return t;
    }

    [Fact]
    public void Connected_is_reported_once()
    {
        var t = Connected();
        Assert.True(t.Connected);
        // A repeat CONNECTED gives None; lines match without the "state:" prefix too.
        Assert.Equal(TtSignal.None, t.OnLine("VPN_SS_CONNECTED", S(1)));
    }

    [Fact]
    public void Drop_counts_only_after_connecting_and_connected()
    {
        var fresh = new TrustTunnelStateTracker(S(2), S(10), S(5));
        Assert.Equal(TtSignal.None, fresh.OnLine("VPN_SS_DISCONNECTED", S(0)));

        var noConnecting = new TrustTunnelStateTracker(S(2), S(10), S(5));
        noConnecting.OnLine("VPN_SS_CONNECTED", S(0));
        // CONNECTED without a prior CONNECTING still sets Connected, but a later DISCONNECTED is
        // not reported as a drop.
        Assert.Equal(TtSignal.None, noConnecting.OnLine("VPN_SS_DISCONNECTED", S(1)));
        Assert.True(noConnecting.Connected);

        var t = Connected();
        Assert.Equal(TtSignal.Dropped, t.OnLine("VPN_SS_DISCONNECTED", S(1)));
        Assert.False(t.Connected);
    }

    [Fact]
    public void Recovery_is_announced_once_after_the_notice_delay()
    {
        var before = new TrustTunnelStateTracker(S(2), S(10), S(5));
        before.OnLine("VPN_SS_RECOVERING", S(0));
        Assert.False(before.Recovering);   // до подключения восстанавливать нечего

        var t = Connected();
        // WAITING_RECOVERY at 10 s starts recovery; with the 2 s notice delay, 11 gives nothing
        // and 12.5 announces.
        t.OnLine("VPN_SS_WAITING_RECOVERY", S(10));
        Assert.True(t.Recovering);
        Assert.Equal(TtSignal.None, t.Tick(S(11)));
        Assert.Equal(TtSignal.RecoveryAnnounced, t.Tick(S(12.5)));
        Assert.Equal(TtSignal.None, t.Tick(S(13)));
    }

    [Fact]
    public void Recovered_only_after_an_announcement()
    {
        var t = Connected();
        // WAITING_FOR_NETWORK also starts recovery; CONNECTED before the 2 s notice ends it
        // silently.
        t.OnLine("VPN_SS_WAITING_FOR_NETWORK", S(0));
        t.Tick(S(1));
        Assert.Equal(TtSignal.None, t.OnLine("VPN_SS_CONNECTED", S(1)));
        Assert.False(t.Recovering);

        t.OnLine("VPN_SS_RECOVERING", S(5));
        Assert.Equal(TtSignal.RecoveryAnnounced, t.Tick(S(7)));
        Assert.Equal(TtSignal.Recovered, t.OnLine("VPN_SS_CONNECTED", S(8)));
        Assert.False(t.Recovering);
    }

    [Fact]
    public void Recovery_times_out()
    {
        var t = Connected();
        t.OnLine("VPN_SS_RECOVERING", S(0));
        // Counted recovery time reaches the 10 s timeout only at the tick of 10.
        for (var s = 1; s < 10; s++) Assert.NotEqual(TtSignal.RecoveryTimedOut, t.Tick(S(s)));
        Assert.Equal(TtSignal.RecoveryTimedOut, t.Tick(S(10)));
    }

    [Fact]
    public void Long_gap_is_not_counted()
    {
        var t = Connected();
        t.OnLine("VPN_SS_RECOVERING", S(0));
        Assert.Equal(TtSignal.None, t.Tick(S(1)));
        // The 60 s step exceeds the 5 s max gap, so counted time stays at 1 s, and 62 adds 1 s to
        // reach the 2 s notice delay.
        Assert.Equal(TtSignal.None, t.Tick(S(61)));      // сон машины: 60 с не в счёт
        Assert.Equal(TtSignal.RecoveryAnnounced, t.Tick(S(62)));
    }
}
