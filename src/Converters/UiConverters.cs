/*
 * Three WPF value converters for boolean bindings: one picks a brush, one picks Indonesian button
 * text, and one maps to visibility with true meaning hidden. Each converter falls back to a fixed
 * result for non-bool input.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SolleDex.Converters;

/// <summary>
/// Converts boolean value to a color.
/// Parameter: 'trueColor|falseColor', e.g. '#FF00FF|#FF0000'
/// </summary>
public class BoolToColorConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            var colorConfig = parameter as string;
            // Only a parameter containing '|' takes the custom path. A parameter that splits into
            // other than two parts, such as "a|b|c", yields black. A non-bool value, or a
            // parameter without '|', falls through to the default green and gray brushes.
            if (colorConfig != null && colorConfig.Contains('|'))
            {
                var colors = colorConfig.Split('|');
                if (colors.Length == 2)
                {
                    var selectedColor = boolValue ? colors[0] : colors[1];
                    var converter = new System.Windows.Media.BrushConverter();
                    // BrushConverter throws on text it cannot parse as a colour or brush, so a
                    // malformed parameter fails the conversion instead of falling back to black.
                    var brush = converter.ConvertFromString(selectedColor);
                    if (brush != null)
                    {
                        return brush;
                    }
                }

                return Brushes.Black;
            }
        }

        // Default colors
        return value is bool boolResult && boolResult
            ? new SolidColorBrush(Color.FromRgb(5, 150, 105))
            : new SolidColorBrush(Color.FromRgb(156, 163, 175));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Converts boolean value to toggle button text.
/// Parameter: pin or active (affects displayed text); any other text yields Ya/Tidak.
/// </summary>
public class BoolToToggleTextConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            var text = parameter as string;
            
            if (text != null)
            {
                // Case is folded with the current culture before matching, so "Pin" and "ACTIVE"
                // select their texts under typical cultures.
                switch (text.ToLower())
                {
                    case "pin":
                        return boolValue ? "Lepas Pin" : "Sematkan";
                    case "active":
                        return boolValue ? "⏸️ Nonaktifkan" : "▶️ Aktifkan";
                    default:
                        return boolValue ? "Ya" : "Tidak";
                }
            }

            // A null parameter behaves like "pin".
            return boolValue ? "Lepas Pin" : "Sematkan";
        }
        // A non-bool value, including null, shows the unpinned text whatever the parameter.
        return "Sematkan";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Generic inverted boolean-to-visibility converter.
/// </summary>
[System.Windows.Data.ValueConversion(typeof(bool), typeof(System.Windows.Visibility))]
public class InvertedBooleanToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only true collapses the element; false, null and non-bool values leave it visible.
        return value is bool boolValue && boolValue ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Returns false only for Visible, and true for Collapsed, Hidden or any non-Visibility
        // value.
        return !(value is System.Windows.Visibility visibility && visibility == System.Windows.Visibility.Visible);
    }
}
