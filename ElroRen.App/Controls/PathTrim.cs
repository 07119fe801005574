/*
 * Keeps a TextBlock's full path in the attached Text property and writes a possibly shortened copy
 * into the TextBlock's own Text. Each time the attached value or the block's width changes, the
 * full string is measured in the block's font. If it is too wide, a binary search finds the most
 * characters that still fit around one ellipsis in the middle, split evenly between start and end.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElroRen.App.Controls;

/// <summary>
/// Ellipsises a path in the middle (keeping the drive root and the file name)
/// so the file name stays visible where WPF's tail-trimming would otherwise
/// keep only a directory tree.
/// </summary>
public static class PathTrim
{
    private const string Ellipsis = "…";

    /// <summary>
    /// Only the attached value holds the full path, because TextBlock.Text is overwritten on each
    /// Apply, so bindings must target this property and not Text.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text", typeof(string), typeof(PathTrim),
            new FrameworkPropertyMetadata(null, OnTextChanged));

    public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb)
        {
            return;
        }
        // Removing the handler first keeps exactly one SizeChanged handler when the text changes
        // repeatedly.
        tb.SizeChanged -= OnSizeChanged;
        tb.SizeChanged += OnSizeChanged;
        Apply(tb);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            Apply((TextBlock)sender);
        }
    }

    private static void Apply(TextBlock tb)
    {
        string full = GetText(tb) ?? string.Empty;
        double width = tb.ActualWidth;
        // Before the first layout ActualWidth is 0, so the full text is shown and the SizeChanged
        // handler shortens it once the width is known.
        tb.Text = width <= 0 || Fits(tb, full, width) ? full : Shorten(tb, full, width);
    }

    /// <summary>Longest middle-ellipsised string that still fits, by binary search on length.</summary>
    private static string Shorten(TextBlock tb, string full, double width)
    {
        int lo = 0, hi = full.Length;
        while (lo < hi)
        {
            // Rounding up lets lo = mid always make progress. lo stays the largest kept count
            // known to fit, and if nothing fits the result is the bare ellipsis.
            int mid = (lo + hi + 1) / 2;
            if (Fits(tb, Middle(full, mid), width))
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return Middle(full, lo);
    }

    private static string Middle(string full, int keep)
    {
        // Odd counts favour the start: keep 5 gives front 3 and back 2, so "abcdefgh" becomes
        // "abc…gh".
        int front = (keep + 1) / 2;
        int back = keep - front;
        return full[..front] + Ellipsis + full[^back..];
    }

    private static bool Fits(TextBlock tb, string text, double width)
    {
        var face = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);
        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentUICulture,
            tb.FlowDirection,
            face,
            tb.FontSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(tb).PixelsPerDip);
        // The brush colour does not affect width, and the DPI scale makes the measurement match
        // how the block actually renders.
        return formatted.WidthIncludingTrailingWhitespace <= width;
    }
}
