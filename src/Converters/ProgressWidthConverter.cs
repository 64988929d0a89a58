/*
 * Computes a progress bar's filled width from three bound values: current, maximum and available
 * width. The result is the ratio current/max clamped to 0–1 and multiplied by the width, and it is
 * zero for any missing or unusable input.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SolleDex.Converters;

public class ProgressWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null || values.Length < 3)
        {
            return 0d;
        }

        // UnsetValue appears while one of the bindings has not resolved yet.
        if (values.Any(value => ReferenceEquals(value, DependencyProperty.UnsetValue) || value is null))
        {
            return 0d;
        }

        var current = System.Convert.ToDouble(values[0], CultureInfo.InvariantCulture);
        var max = System.Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
        var width = System.Convert.ToDouble(values[2], CultureInfo.InvariantCulture);

        if (max <= 0 || width <= 0 || double.IsNaN(width))
        {
            return 0d;
        }

        // For example, current 30, max 120 and width 200 give 0.25 × 200 = 50. A current above max
        // fills the whole width, and a negative current gives 0.
        return Math.Clamp(current / max, 0d, 1d) * width;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
