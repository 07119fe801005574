using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ElroRen.App.Controls;

/// <summary>
/// Visible for true, a non-empty string or any other non-null value; the parameter "!" inverts it,
/// any other parameter shows the element when the value's text equals it (an enum step).
/// </summary>
public sealed class ShowIf : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Example: value Connected with parameter "Connected" gives Visible. A null value with
        // such a parameter gives Collapsed. A non-string parameter falls back to the truth test,
        // without inverting it.
        var shown = parameter is string p and not "!"
            ? value?.ToString() == p
            : value switch { bool b => b, string s => s.Length > 0, null => false, _ => true } != (parameter is "!");
        return shown ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A resource key (such as <c>MethodOption.IconKey</c>) → the resource.</summary>
public sealed class ResourceByKey : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string key ? Application.Current.TryFindResource(key) : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
