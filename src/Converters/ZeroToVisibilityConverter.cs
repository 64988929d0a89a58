/*
 * WPF converter that shows an element when a count is nonzero and collapses it at zero, or the
 * reverse with "Inverted".
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace SolleDex.Converters
{
    /// <summary>
    /// Konversi nilai int/long ke Visibility.
    /// Param: "Inverted" agar terbalik (0 = tampil).
    /// </summary>
    public class ZeroToVisibilityConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Matched case-insensitively, so "inverted" also works; a null parameter means no
            // inversion.
            var invert = string.Equals(parameter?.ToString(), "Inverted", StringComparison.OrdinalIgnoreCase);
            // Any other type, such as double, string or null, counts as 0.
            var intVal = value is int i ? i : value is long l ? (int)l : 0;
            var isVisible = invert ? intVal == 0 : intVal != 0;
            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returning DoNothing leaves the source value unchanged on write-back.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            System.Windows.Data.Binding.DoNothing;
    }
}
