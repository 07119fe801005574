/*
 * Draws an icon geometry designed on a 24-unit square as a round-capped stroke in the Foreground
 * brush. The geometry is scaled uniformly to the smaller side of the control and centred.
 * Foreground is inherited, defaults to the system control-text brush and triggers a re-render when
 * it changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElroRen.App.Controls;

/// <summary>Design-system icon: strokes its <see cref="Geometry"/> (a 24×24 grid) in its Foreground.</summary>
public class NxIcon : Control
{
    private const double Grid = 24;

    public static readonly DependencyProperty GeometryProperty =
        DependencyProperty.Register(nameof(Geometry), typeof(Geometry), typeof(NxIcon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    static NxIcon()
    {
        ForegroundProperty.OverrideMetadata(typeof(NxIcon), new FrameworkPropertyMetadata(
            SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    }

    public Geometry? Geometry
    {
        get => (Geometry?)GetValue(GeometryProperty);
        set => SetValue(GeometryProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // For a 48×32 control the scale is 32/24 ≈ 1.33, so the grid fills 32×32 and is offset by
        // (8, 0); a zero size gives scale 0, and nothing is drawn.
        var scale = Math.Min(ActualWidth, ActualHeight) / Grid;
        if (Geometry is not { } geometry || Foreground is not { } brush || scale <= 0) return;
        // The width of 2 is in grid units, so the stroke thickens with the scale.
        var pen = new Pen(brush, 2)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round,
        };
        dc.PushTransform(new TranslateTransform((ActualWidth - Grid * scale) / 2, (ActualHeight - Grid * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(null, pen, geometry);
        dc.Pop();
        dc.Pop();
    }
}
