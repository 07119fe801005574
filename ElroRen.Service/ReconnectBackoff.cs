using System;

namespace ElroRen.Service;

/// <summary>
/// Tiered reconnect backoff: 3 s, 6 s, 12 s, 24 s then 30 s cap.
/// </summary>
public sealed class ReconnectBackoff
{
    public const int CapSec = 30;
    private static readonly int[] StepsSec = { 3, 6, 12, 24 };

    private readonly TimeSpan _unit;

    /// <summary>Tests can pass a zero unit; TimeSpan.Zero * n == TimeSpan.Zero.</summary>
    public ReconnectBackoff(TimeSpan? unit = null) => _unit = unit ?? TimeSpan.FromSeconds(1);

    public int Attempt { get; private set; }

    public TimeSpan NextDelay()
    {
        // Attempt is incremented before the lookup, so the first call gives 3 s rather than 0.
        Attempt++;
        return DelayFor(Attempt, _unit);
    }

    public static TimeSpan DelayFor(int attempt, TimeSpan? unit = null)
    {
        // Attempt 0 or below gives 0 s, attempts 1 to 4 use the table, and attempt 5 or higher
        // gives 30 s. Example: attempt 3 gives 12 s and attempt 7 gives 30 s.
        var seconds = attempt <= 0 ? 0 : attempt <= StepsSec.Length ? StepsSec[attempt - 1] : CapSec;
        // Multiplying ticks scales every step by the unit. Example: with a unit of 100 ms, attempt
        // 2 gives 600 ms.
        return TimeSpan.FromTicks((unit ?? TimeSpan.FromSeconds(1)).Ticks * seconds);
    }
}

/// <summary>
/// Active-time budget for reconnect loops: only steps between ticks that go forward and are no longer
/// than maxGap are counted, so a sleep or a clock jump does not consume the budget. Pause/Resume exclude
/// a known suspend; DiscardIteration rolls back the current iteration's time.
/// </summary>
public sealed class ReconnectBudget
{
    private readonly TimeSpan _limit;
    private readonly TimeSpan _maxGap;
    private TimeSpan _spent;
    private TimeSpan _spentAtIterationStart;
    private TimeSpan? _lastTick;

    public ReconnectBudget(TimeSpan limit, TimeSpan maxGap) { _limit = limit; _maxGap = maxGap; }

    /// <summary>Active connect time counted so far (excludes paused and skipped spans).</summary>
    public TimeSpan Spent => _spent;

    /// <summary>
    /// Uses &gt;=, so time equal to the limit counts as exhausted, and a zero limit is exhausted
    /// from the start.
    /// </summary>
    public bool Exhausted => _spent >= _limit;

    /// <summary>Starts an iteration: remembers the time spent so far, so DiscardIteration can roll
    /// back this iteration's time, and re-anchors the clock.</summary>
    public void BeginIteration(TimeSpan now) { _spentAtIterationStart = _spent; _lastTick = now; }

    public void Tick(TimeSpan now)
    {
        // Ticks before any BeginIteration or Resume, or while paused, are ignored.
        if (_lastTick is not { } last) return;
        var delta = now - last;
        // Only plausible forward steps count; a backward step or a jump over maxGap is dropped,
        // and the clock re-anchors either way.
        if (delta >= System.TimeSpan.Zero && delta <= _maxGap) { _spent += delta; _lastTick = now; }
        else { _lastTick = now; }
    }

    /// <summary>Counts the active tail up to now, then stops the clock until Resume or BeginIteration.</summary>
    public void Pause(TimeSpan now)
    {
        Tick(now);     // settle the active tail up to now first
        _lastTick = null;
    }

    public void Resume(TimeSpan now) => _lastTick = now;

    /// <summary>Rolls back ONLY the in-flight iteration's own span (everything counted since its
    /// BeginIteration). Earlier iterations' time is untouched.</summary>
    public void DiscardIteration()
    {
        // Discarding twice in one iteration restores the same snapshot both times.
        _spent = _spentAtIterationStart;
        // _lastTick left as-is — next iteration's BeginIteration re-anchors it.
    }
}
