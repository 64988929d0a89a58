/*
 * Computes one stat card's width. The viewport width less 88, bounded to 320–1136, gives the page
 * content width; a 16-unit gap per column is subtracted, the rest is split over the columns, and
 * the result is never below 150.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SolleDex.Converters;

/// <summary>
/// Estimates a dashboard stat-card width from the shell viewport.
/// </summary>
public sealed class ResponsiveStatWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-double or non-positive input is treated as 800, and a missing or non-numeric
        // parameter gives 4 columns.
        var availableWidth = value is double width && width > 0 ? width : 800d;
        var maxColumns = int.TryParse(parameter?.ToString(), out var parsedColumns)
            ? Math.Max(1, parsedColumns)
            : 4;
        // For example, width 1200 with parameter "3" gives content 1112 and (1112 − 48) / 3 ≈
        // 354.7. Below 760 only two columns are used, whatever the parameter.
        var columns = availableWidth < 760d ? 2 : maxColumns;
        const double gap = 16d;
        var pageContentWidth = Math.Max(320d, Math.Min(availableWidth - 88d, 1136d));

        return Math.Max(150d, (pageContentWidth - columns * gap) / columns);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
