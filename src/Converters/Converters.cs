/*
 * WPF binding converters that turn bound values into visibility, booleans, background brushes and
 * display text for question and calendar views. Each class stands alone and holds no state between
 * calls. Most converters are one-way, and their ConvertBack throws NotSupportedException. The
 * string-equality converters compare the bound value with the converter parameter, and the bool
 * version can also write the parameter back to the source. The answer-summary converter reads an
 * AssessmentQuestion and builds a short text for its answer key. For some question types it falls
 * back to parsing a JSON string.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using SolleDex.Models;

namespace SolleDex.Converters;


public class StringEqualityToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A missing value or parameter always collapses the element. The comparison is ordinal and
        // ignores case, so "Essay" against "essay" gives Visible.
        if (value == null || parameter == null) return Visibility.Collapsed;
        // ToString may return null, and "== true" treats that as no match.
        return value.ToString()?.Equals(parameter.ToString(), StringComparison.OrdinalIgnoreCase) == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Two-way variant of the converter above. Convert reports whether the value matches the parameter.
/// ConvertBack writes the parameter back only when the target becomes true.
/// </summary>
public class StringEqualityToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null || parameter == null) return false;
        return value.ToString()?.Equals(parameter.ToString(), StringComparison.OrdinalIgnoreCase) ?? false;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A false or non-bool target returns Binding.DoNothing, so clearing a control leaves the
        // source value unchanged.
        if (value is bool b && b && parameter != null)
            return parameter.ToString();
        return Binding.DoNothing;
    }
}

/// <summary>
/// Converts a question id + saved ids + unsaved ids into a background brush:
/// green if the question is in the saved ids, light yellow if in the unsaved ids, white otherwise.
/// </summary>
public class QuestionStatusToColorConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Expects, in order: the question id, the saved-id dictionary and the unsaved-id set. With
        // fewer than three values it falls back to White.
        if (values.Length < 3) return Brushes.White;
        // Anything that is not a boxed Guid becomes null, which gives White.
        var answer = values[0] as Guid?;
        var savedIds = values[1] as System.Collections.Generic.Dictionary<Guid, string>;
        var unsavedIds = values[2] as System.Collections.Generic.HashSet<Guid>;

        if (answer == null) return Brushes.White;

        // Only the dictionary keys are checked. Saved is tested before unsaved, so an id in both
        // collections shows green. Each match allocates a new brush.
        if (savedIds?.ContainsKey(answer.Value) == true)
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 238, 144)); // green
        if (unsavedIds?.Contains(answer.Value) == true)
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 224)); // light yellow
        return Brushes.White;
    }
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Converts a calendar event type constant (e.g., "holiday") → human-readable Indonesian label.
/// </summary>
public class CalendarEventTypeLabelConverter : IValueConverter
{
    /// <summary>
    /// Unknown type strings pass through unchanged, and null becomes an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value?.ToString() switch
        {
            "academic"  => "Akademik",
            "holiday"   => "Libur",
            "exam"      => "Ujian",
            "meeting"   => "Rapat",
            _           => value?.ToString() ?? ""
        };

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Converts QuestionType constant (e.g., "pilihan_ganda") → human-readable Indonesian label.
/// </summary>
public class QuestionTypeLabelConverter : IValueConverter
{
    /// <summary>
    /// Several constants share one label: both multi-answer types, and "uraian" and "essay".
    /// Unknown values pass through as their own text.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value?.ToString() switch
        {
            "pilihan_ganda"                       => "Pilihan Ganda (Satu Jawaban)",
            "pilihan_ganda_multiple"              => "Pilihan Ganda (Multi-Jawaban)",
            "pilihan_ganda_multiple_checkbox"     => "Pilihan Ganda (Multi-Jawaban)",
            "benar_salah"                         => "Benar / Salah",
            "tabel_benar_salah"                   => "Tabel Benar/Salah",
            "isian"                               => "Isian",
            "uraian"                              => "Uraian",
            "essay"                               => "Uraian",
            "menjodohkan"                         => "Menjodohkan",
            "bergambar"                           => "Bergambar",
            "stimulus"                            => "Teks Bacaan (Stimulus)",
            _                                     => value?.ToString() ?? ""
        };

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Converts an AssessmentQuestion into a one-line summary of its
/// stored answer key, in the question's own wording (A/B/C/D,
/// “Benar”/“Salah”, matched pairs, …).
/// </summary>
public class CorrectAnswerSummaryConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not AssessmentQuestion q) return string.Empty;

        // "essay" is treated as "uraian". Neither has its own case, so both reach the default
        // branch and return the raw CorrectAnswer.
        var type = q.QuestionType == "essay" ? "uraian" : q.QuestionType;
        switch (type)
        {
            case "pilihan_ganda":
            case "bergambar":
                // Single-answer key is trimmed and upper-cased, so " b " becomes "B".
                return q.CorrectAnswer?.Trim().ToUpperInvariant() ?? "";

            case "pilihan_ganda_multiple":
            case "pilihan_ganda_multiple_checkbox":
            {
                // The CorrectAnswers list is used when not null. Otherwise CorrectAnswer is parsed
                // as a JSON string array, so ["a","c"] gives "A, C". A non-null empty list shows
                // "" and skips the JSON fallback.
                var list = q.CorrectAnswers ?? TryParse<List<string>>(q.CorrectAnswer);
                return list is { Count: > 0 }
                    ? string.Join(", ", list.Select(x => x.ToUpperInvariant()))
                    : "";
            }

            case "benar_salah":
                // After trimming and lower-casing, "a" means Benar and "b" means Salah. Any other
                // key shows nothing.
                return q.CorrectAnswer?.Trim().ToLowerInvariant() switch
                {
                    "a" => "Benar",
                    "b" => "Salah",
                    _   => "",
                };

            case "tabel_benar_salah":
                // Only the number of statements is shown, not their answers.
                return q.Statements is { Count: > 0 } statements
                    ? $"{statements.Count} pernyataan"
                    : "";

            case "menjodohkan":
                // Pairs come from the Pairs list or from CorrectAnswer parsed as JSON. Each pair
                // reads "left → right", and pairs are joined by a semicolon and two spaces.
                var pairs = q.Pairs ?? TryParse<List<MatchPair>>(q.CorrectAnswer);
                return pairs is { Count: > 0 }
                    ? string.Join(";  ", pairs.Select(p => p.Left + " → " + p.Right))
                    : "";

            case "stimulus":
                return "—";

            default:
                return q.CorrectAnswer ?? "";
        }
    }

    /// <summary>
    /// Blank or whitespace input returns default without trying to parse.
    /// </summary>
    private static T? TryParse<T>(string? json) =>
        string.IsNullOrWhiteSpace(json) ? default : SafeDeserialize<T>(json);

    private static T? SafeDeserialize<T>(string json)
    {
        // Any deserialization exception yields default, so malformed JSON shows an empty summary
        // instead of failing the binding.
        try { return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json); }
        catch { return default; }
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
