/*
 * Defines the fixed set of attendance status codes with their display labels, and the JSON shapes
 * for one student or one teacher attendance entry.
 */
using Newtonsoft.Json;

namespace SolleDex.Models;

public sealed class AttendanceStatusOption
{
    public AttendanceStatusOption(string code, string label)
    {
        Code = code;
        Label = label;
    }

    public string Code { get; }
    public string Label { get; }

    /// <summary>
    /// Built once and shared, and the options appear in the order listed here. Both record types
    /// default to "hadir", which matches the first entry's Code.
    /// </summary>
    public static IReadOnlyList<AttendanceStatusOption> All { get; } =
    [
        new AttendanceStatusOption("hadir", "Hadir"),
        new AttendanceStatusOption("izin", "Izin"),
        new AttendanceStatusOption("sakit", "Sakit"),
        new AttendanceStatusOption("alpha", "Tanpa Keterangan"),
    ];
}

public class StudentAttendanceRecord
{
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [JsonProperty("class_member_id")]
    public Guid ClassMemberId { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; } = "hadir";
}

public class TeacherAttendanceRecord
{
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [JsonProperty("teacher_id")]
    public Guid TeacherId { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; } = "hadir";
}
