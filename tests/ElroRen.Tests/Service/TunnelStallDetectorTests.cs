/*
 * Feeds TunnelStallDetector.Update cumulative byte counters and a timestamp, and checks when it
 * reports a stall. The first argument is incoming (rx) and the second is outgoing (tx). A stall
 * needs tx growth while rx stays flat for the window.
 */
using ElroRen.Service.Cores;

namespace ElroRen.Tests.Service;

public class TunnelStallDetectorTests
{
    private static TimeSpan S(double s) => TimeSpan.FromSeconds(s);

    // Застой через 10 с, отсчёты дальше 5 с друг от друга не сравниваются.
    private static TunnelStallDetector Detector() => new(S(10), S(5));

    [Fact]
    public void Stall_is_proved_when_tx_grows_and_rx_stands_long_enough()
    {
        var d = Detector();
        Assert.False(d.Update(100, 100, S(0)));
        Assert.False(d.Update(100, 200, S(4)));
        Assert.False(d.Update(100, 300, S(8)));
        // rx has been flat at 100 since 0 s, which makes 10 s and reaches the window, and tx grew
        // in that time. At 8 s only 8 s had passed.
        Assert.True(d.Update(100, 300, S(10)));
    }

    [Fact]
    public void Idle_tunnel_is_not_a_stall()
    {
        var d = Detector();
        // Samples every 4 s stay under the gap limit, but neither counter moves, so no stall is
        // reported however long this runs.
        for (var s = 0; s <= 20; s += 4) Assert.False(d.Update(100, 100, S(s)));
    }

    [Fact]
    public void Incoming_traffic_clears_the_suspicion()
    {
        var d = Detector();
        d.Update(100, 100, S(0));
        d.Update(100, 200, S(4));
        Assert.False(d.Update(150, 200, S(8)));   // ответы пошли
        Assert.False(d.Update(150, 200, S(12)));
        Assert.False(d.Update(150, 200, S(16)));
        // Flat rx alone is not enough; the stall is reported at 20 s only because tx grows again.
        Assert.False(d.Update(150, 200, S(19)));  // rx стоит 11 с, но исходящий с тех пор не рос
        Assert.True(d.Update(150, 300, S(20)));
    }

    [Fact]
    public void Long_gap_restarts_the_count()
    {
        var d = Detector();
        d.Update(100, 100, S(0));
        d.Update(100, 200, S(4));
        // The 56 s gap exceeds the 5 s limit, so counting restarts from 60 s, and the 10 s window
        // is reached at 70 s.
        Assert.False(d.Update(100, 300, S(60)));  // после сна всё заново
        Assert.False(d.Update(100, 400, S(65)));
        Assert.True(d.Update(100, 500, S(70)));
    }
}
