/*
 * Covers ReconnectBackoff delays and ReconnectBudget, which sums time spent reconnecting from
 * clock readings passed in by the caller while ignoring backward steps, jumps longer than maxGap
 * and paused spans.
 */
using ElroRen.Service;

namespace ElroRen.Tests.Service;

public class ReconnectTests
{
    private static TimeSpan S(double s) => TimeSpan.FromSeconds(s);

    [Fact]
    public void Backoff_steps_up_to_the_cap_in_the_given_unit()
    {
        // The argument is the time unit; delays are whole multiples of it.
        var backoff = new ReconnectBackoff(TimeSpan.FromMilliseconds(1));
        var delays = Enumerable.Range(0, 6).Select(_ => backoff.NextDelay().TotalMilliseconds);
        // Doubling from 3 units and capped at 30.
        Assert.Equal([3, 6, 12, 24, 30, 30], delays);
        Assert.Equal(6, backoff.Attempt);
        Assert.Equal(TimeSpan.Zero, ReconnectBackoff.DelayFor(0));
    }

    [Fact]
    public void Budget_counts_only_plausible_forward_steps()
    {
        var b = new ReconnectBudget(limit: S(10), maxGap: S(5));
        b.Tick(S(3));                 // часы ещё не запущены
        Assert.Equal(TimeSpan.Zero, b.Spent);

        b.BeginIteration(S(0));
        b.Tick(S(4));
        b.Tick(S(2));                 // назад — не в счёт
        // The jump to 100 exceeds the 5 s maxGap and is not counted, but 100 becomes the new base,
        // so 104 adds 4: total 4 + 4 = 8 s.
        b.Tick(S(100));               // скачок — не в счёт
        b.Tick(S(104));
        Assert.Equal(S(8), b.Spent);
        Assert.False(b.Exhausted);
        b.Tick(S(106));
        // 106 adds 2 s and reaches the 10 s limit.
        Assert.True(b.Exhausted);
    }

    [Fact]
    public void Budget_pause_excludes_the_suspended_span()
    {
        var b = new ReconnectBudget(S(60), S(5));
        b.BeginIteration(S(0));
        b.Pause(S(2));                // хвост до паузы засчитан
        b.Tick(S(4));
        b.Resume(S(4));
        // Spent is 2 s before the pause plus 1 s after resuming at 4.
        b.Tick(S(5));
        Assert.Equal(S(3), b.Spent);
    }

    [Fact]
    public void Discard_rolls_back_only_the_current_iteration()
    {
        var b = new ReconnectBudget(S(60), S(5));
        b.BeginIteration(S(0));
        b.Tick(S(3));
        b.BeginIteration(S(10));
        b.Tick(S(14));
        b.DiscardIteration();
        // Only the 4 s of the discarded second iteration is removed.
        Assert.Equal(S(3), b.Spent);
    }
}
