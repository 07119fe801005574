/*
 * Declares attached properties that only hold values. None has a change callback or metadata
 * flags, so setting one starts no work here; any effect comes from the styles, templates or code
 * that read it. Unset values read as null, false or 20.
 */
using System.Windows;
using System.Windows.Media;

namespace ElroRen.App.Controls;

/// <summary>Attached properties shared by the design system's icon and input controls.</summary>
public static class Ui
{
    /// <summary>
    /// Holds an icon as a Geometry, with a default of null meaning no icon is set.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached(
            "Icon", typeof(Geometry), typeof(Ui),
            new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Get and Set pairs are what XAML resolves for attached syntax such as Ui.Icon, and each Get
    /// casts the stored value back to its declared type.
    /// </summary>
    public static Geometry? GetIcon(DependencyObject d) => (Geometry?)d.GetValue(IconProperty);
    public static void SetIcon(DependencyObject d, Geometry? value) => d.SetValue(IconProperty, value);

    /// <summary>
    /// Both booleans default to false, so a reader sees false until one is set.
    /// </summary>
    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.RegisterAttached("IsLoading", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false));

    /// <summary>
    /// GetIsLoading unboxes the stored value, and because the default is false it never meets null.
    /// </summary>
    public static bool GetIsLoading(DependencyObject d) => (bool)d.GetValue(IsLoadingProperty);
    public static void SetIsLoading(DependencyObject d, bool value) => d.SetValue(IsLoadingProperty, value);

    public static readonly DependencyProperty GlowProperty =
        DependencyProperty.RegisterAttached("Glow", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false));

    public static bool GetGlow(DependencyObject d) => (bool)d.GetValue(GlowProperty);
    public static void SetGlow(DependencyObject d, bool value) => d.SetValue(GlowProperty, value);

    /// <summary>
    /// Hint and Error are plain strings with a null default, and nothing here checks or formats
    /// them.
    /// </summary>
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.RegisterAttached("Hint", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));

    public static string? GetHint(DependencyObject d) => (string?)d.GetValue(HintProperty);
    public static void SetHint(DependencyObject d, string? value) => d.SetValue(HintProperty, value);

    public static readonly DependencyProperty ErrorProperty =
        DependencyProperty.RegisterAttached("Error", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));

    public static string? GetError(DependencyObject d) => (string?)d.GetValue(ErrorProperty);
    public static void SetError(DependencyObject d, string? value) => d.SetValue(ErrorProperty, value);

    /// <summary>
    /// The default must be a double literal, because registering an int 20 for a double property
    /// throws when the type initialises.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.RegisterAttached("IconSize", typeof(double), typeof(Ui), new FrameworkPropertyMetadata(20.0));

    /// <summary>
    /// GetIconSize returns 20 on any object where the size was never set.
    /// </summary>
    public static double GetIconSize(DependencyObject d) => (double)d.GetValue(IconSizeProperty);
    public static void SetIconSize(DependencyObject d, double value) => d.SetValue(IconSizeProperty, value);

    /// <summary>
    /// The brush properties default to null, which readers see as no brush.
    /// </summary>
    public static readonly DependencyProperty HoverBackgroundProperty =
        DependencyProperty.RegisterAttached("HoverBackground", typeof(Brush), typeof(Ui), new FrameworkPropertyMetadata(null));
    public static Brush? GetHoverBackground(DependencyObject d) => (Brush?)d.GetValue(HoverBackgroundProperty);
    public static void SetHoverBackground(DependencyObject d, Brush? value) => d.SetValue(HoverBackgroundProperty, value);

    public static readonly DependencyProperty PressedBackgroundProperty =
        DependencyProperty.RegisterAttached("PressedBackground", typeof(Brush), typeof(Ui), new FrameworkPropertyMetadata(null));
    /// <summary>
    /// The hover, pressed and border brushes are independent, so setting one leaves the others
    /// null.
    /// </summary>
    public static Brush? GetPressedBackground(DependencyObject d) => (Brush?)d.GetValue(PressedBackgroundProperty);
    public static void SetPressedBackground(DependencyObject d, Brush? value) => d.SetValue(PressedBackgroundProperty, value);

    public static readonly DependencyProperty HoverForegroundProperty =
        DependencyProperty.RegisterAttached("HoverForeground", typeof(Brush), typeof(Ui), new FrameworkPropertyMetadata(null));
    public static Brush? GetHoverForeground(DependencyObject d) => (Brush?)d.GetValue(HoverForegroundProperty);
    public static void SetHoverForeground(DependencyObject d, Brush? value) => d.SetValue(HoverForegroundProperty, value);

    public static readonly DependencyProperty HoverBorderBrushProperty =
        DependencyProperty.RegisterAttached("HoverBorderBrush", typeof(Brush), typeof(Ui), new FrameworkPropertyMetadata(null));
    public static Brush? GetHoverBorderBrush(DependencyObject d) => (Brush?)d.GetValue(HoverBorderBrushProperty);
    public static void SetHoverBorderBrush(DependencyObject d, Brush? value) => d.SetValue(HoverBorderBrushProperty, value);

    /// <summary>
    /// Description is another free string, null until set.
    /// </summary>
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.RegisterAttached("Description", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));
    public static string? GetDescription(DependencyObject d) => (string?)d.GetValue(DescriptionProperty);
    public static void SetDescription(DependencyObject d, string? value) => d.SetValue(DescriptionProperty, value);
}
