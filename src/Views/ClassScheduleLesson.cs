/*
 * Turns a JSON lesson row into a display record, shortening times to hours and minutes and filling
 * fallback labels when the subject or teacher is missing.
 */
namespace SolleDex.Views;

public sealed record ClassScheduleLesson(string Id, string SubjectId, string? TeacherId, string Day, string Start, string End, string Subject, string Teacher, string Version)
{
    public string DayLabel => Day == "jumat" ? "Jumat" : System.Globalization.CultureInfo.GetCultureInfo("id-ID").TextInfo.ToTitleCase(Day);
    public string Clock => Start + "–" + End;
    /// <summary>
    /// Absent fields become empty strings, and Version takes the row's updated_at value.
    /// </summary>
    public static ClassScheduleLesson From(Newtonsoft.Json.Linq.JObject row) =>
        new((string?)row["id"] ?? "", (string?)row["subject_id"] ?? "", (string?)row["teacher_id"], (string?)row["day_of_week"] ?? "", ShortClock((string?)row["start_time"]), ShortClock((string?)row["end_time"]),
            (string?)(row["subject"] as Newtonsoft.Json.Linq.JObject)?["name"] ?? "Mata pelajaran", (string?)(row["teacher"] as Newtonsoft.Json.Linq.JObject)?["full_name"] ?? "Belum ditentukan", (string?)row["updated_at"] ?? "");

    /// <summary>
    /// Keeps the first five characters, so "07:30:00" becomes "07:30". Shorter values pass through
    /// unchanged, and null becomes empty.
    /// </summary>
    private static string ShortClock(string? value) =>
        value is { Length: >= 5 } ? value[..5] : value ?? "";
}
