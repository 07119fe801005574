using System.Windows;

namespace ElroRen.App.Controls;

/// <summary>
/// Keeps an animation or timer running only while the owner is loaded, visible and the condition holds.
/// Lives as long as the owner: it is held by the owner's events.
/// </summary>
public sealed class VisibilityGate
{
    private readonly FrameworkElement _owner;
    private readonly Func<bool> _shouldRun;
    private readonly Action _start;
    private readonly Action _stop;
    private bool _running;

    public VisibilityGate(FrameworkElement owner, Func<bool> shouldRun, Action start, Action stop, bool startNow)
    {
        _owner = owner;
        _shouldRun = shouldRun;
        _start = start;
        _stop = stop;
        // Every trigger re-evaluates. A change in the condition itself must be reported by calling
        // Update.
        owner.Loaded += (_, _) => Update();
        owner.Unloaded += (_, _) => Update();
        owner.IsVisibleChanged += (_, _) => Update();
        // Without startNow, nothing runs until the first Loaded or visibility event.
        if (startNow) Update();
    }

    /// <summary>Re-evaluates the condition and starts or stops.</summary>
    public void Update()
    {
        var run = _owner.IsLoaded && _owner.IsVisible && _shouldRun();
        // Start and stop run only on transitions, never twice in a row.
        if (run == _running) return;
        _running = run;
        if (run) _start();
        else _stop();
    }
}
