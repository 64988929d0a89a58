using System.Windows.Data;

namespace SolleDex.Converters;

// Returns an int plus one; any other value is passed through unchanged.
public class IncrementConverter : IValueConverter
{
    /// <summary>
    /// Used to turn a zero-based count or index into a one-based display number, e.g. 0 shows as 1.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is int count ? count + 1 : value;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
