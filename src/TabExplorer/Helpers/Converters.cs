/*
 * Value converters for XAML bindings: bool inversion to visibility and to bool, hiding on blank
 * strings, and a colour for a usage percentage.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TabExplorer.Helpers;

/// <summary>
/// Visible when the value is false.
/// </summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Inverse of a bool.
/// </summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is true);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is true);
}

/// <summary>Hides an element when the string is null, empty or whitespace.</summary>
public sealed class NullOrEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Colour for a usage bar by how full it is.
/// </summary>
public sealed class UsageBrushConverter : IValueConverter
{
    /// <summary>
    /// Frozen shared instances, returned by every conversion instead of a new brush each time.
    /// </summary>
    private static readonly SolidColorBrush Blue   = Freeze("#0078D7");
    private static readonly SolidColorBrush Orange = Freeze("#EAA300");
    private static readonly SolidColorBrush Red    = Freeze("#C50F1F");

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed double is read; an int or null counts as 0 and gives blue. Example: 85.0 is
        // orange, 90.0 and above red.
        double p = value is double d ? d : 0;
        if (p >= 90) return Red;
        if (p >= 80) return Orange;
        return Blue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static SolidColorBrush Freeze(string hex)
    {
        // BrushConverter parses the hex string; freezing lets the static brush be shared.
        var c = (SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;
        c.Freeze();
        return c;
    }
}
