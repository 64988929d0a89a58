using System.Windows.Data;

namespace SolleDex.Converters;

// Returns true when an int is greater than zero, false otherwise.
public class GreaterThanZeroToBoolConverter : IValueConverter
{
    /// <summary>
    /// Non-int values, including null, give false rather than an error.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is int count && count > 0;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
