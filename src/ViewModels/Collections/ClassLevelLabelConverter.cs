using System.Globalization;
using System.Windows.Data;

namespace SolleDex.ViewModels.Collections;

/// <summary>
/// Turns a stored grade level into the group label of the class list, e.g. "Kelas 1". It reads the
/// level through BulkClassSubjectsViewModel.NormalizeLevel, so "1", "Kelas 1", "I" and "1A" all
/// land in the same group, and every unrecognised level shares one group.
/// </summary>
public class ClassLevelLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var level = BulkClassSubjectsViewModel.NormalizeLevel(value as string);
        return level is null ? "Tingkat belum ditetapkan" : $"Kelas {level}";
    }

    // The label is display-only; the stored level is never written back from it.
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
