/*
 * Shows the loader icon and spins it one full turn every 900 ms, repeating forever, with the frame
 * rate capped at 24 per second. A VisibilityGate with an always-true condition is given Start and
 * Stop to switch the animation on and off.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElroRen.App.Controls;

public sealed class Spinner : ContentControl
{
    private static readonly Duration Turn = new(TimeSpan.FromMilliseconds(900));
    private const int FrameRate = 24;

    private readonly RotateTransform _rotate = new();

    public Spinner()
    {
        Focusable = false;
        IsTabStop = false;

        var icon = new NxIcon
        {
            RenderTransform = _rotate,
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        icon.SetResourceReference(NxIcon.GeometryProperty, "Nx.Icon.Loader");
        Content = icon;

        new VisibilityGate(this, () => true, Start, Stop, startNow: true);
    }

    private void Start()
    {
        var spin = new DoubleAnimation(0, 360, Turn) { RepeatBehavior = RepeatBehavior.Forever };
        Timeline.SetDesiredFrameRate(spin, FrameRate);
        _rotate.BeginAnimation(RotateTransform.AngleProperty, spin);
    }

    /// <summary>
    /// Passing null removes the animation, so the angle falls back to its base value.
    /// </summary>
    private void Stop() => _rotate.BeginAnimation(RotateTransform.AngleProperty, null);
}
