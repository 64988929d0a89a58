using System;
using Newtonsoft.Json;

namespace SolleDex.Models;

/// <summary>
/// A teacher's request for leave on one day (teacher_leave_requests, with the teacher's name
/// embedded). Status is "menunggu" until the administration reviews it.
/// </summary>
public class TeacherLeaveRequest
{
    [JsonProperty("id")] public Guid Id { get; set; }
    [JsonProperty("teacher_id")] public Guid TeacherId { get; set; }
    [JsonProperty("date")] public string Date { get; set; } = "";
    [JsonProperty("kind")] public string Kind { get; set; } = "";
    [JsonProperty("note")] public string? Note { get; set; }
    [JsonProperty("status")] public string Status { get; set; } = "";
    [JsonProperty("teacher")] public Profile? Teacher { get; set; }

    public string TeacherName => Teacher?.FullName ?? "";
    public string KindDisplay => Kind switch
    {
        "sakit" => "Sakit",
        "tugas_dinas" => "Tugas dinas",
        "lainnya" => "Lainnya",
        _ => "Izin"
    };
}

/// <summary>
/// One row of the teacher_duty_task_schedule_range rpc: a teacher's duty on a weekday, or a
/// calendar A/B task (TaskOnly) that carries no clock times.
/// </summary>
public class TeacherDutySchedule
{
    [JsonProperty("id")] public Guid Id { get; set; }
    [JsonProperty("source_id")] public Guid? SourceId { get; set; }
    [JsonProperty("teacher_id")] public Guid TeacherId { get; set; }
    [JsonProperty("teacher_name")] public string TeacherName { get; set; } = "";
    [JsonProperty("weekday")] public int Weekday { get; set; }
    [JsonProperty("check_in_time")] public string? CheckInTime { get; set; }
    [JsonProperty("check_out_time")] public string? CheckOutTime { get; set; }
    [JsonProperty("task_only")] public bool TaskOnly { get; set; }
    [JsonProperty("teacher")] public Profile? Teacher { get; set; }

    public string DayLabel => DutyWeekday.All.FirstOrDefault(day => day.Code == Weekday)?.Label ?? "";
}

/// <summary>The school's check-in time and the minutes of grace before a teacher is late.</summary>
public class TeacherDutyRules
{
    [JsonProperty("check_in_time")] public string CheckInTime { get; set; } = "";
    [JsonProperty("late_grace_minutes")] public int GraceMinutes { get; set; }
}

/// <summary>One teacher's month in the teacher_discipline_month rpc.</summary>
public class TeacherAttendanceMonth
{
    [JsonProperty("teacher_id")] public Guid TeacherId { get; set; }
    [JsonProperty("machine_number")] public string MachineNumber { get; set; } = "";
    [JsonProperty("full_name")] public string FullName { get; set; } = "";
    [JsonProperty("hadir")] public int Present { get; set; }
    [JsonProperty("izin")] public int Leave { get; set; }
    [JsonProperty("sakit")] public int Sick { get; set; }
    [JsonProperty("alpha")] public int Absent { get; set; }
    [JsonProperty("terlambat")] public int Late { get; set; }
    [JsonProperty("poin")] public int Points { get; set; }
}

/// <summary>One day of a teacher's record in the teacher_discipline_days rpc.</summary>
public class TeacherAttendanceDay
{
    [JsonProperty("date")] public string Date { get; set; } = "";
    [JsonProperty("check_in")] public DateTimeOffset? CheckIn { get; set; }
    [JsonProperty("check_out")] public DateTimeOffset? CheckOut { get; set; }
    [JsonProperty("status")] public string Status { get; set; } = "";
    [JsonProperty("note")] public string? Note { get; set; }
    [JsonProperty("pengurangan")] public int Deduction { get; set; }

    /// <summary>Times are shown in the school's zone, UTC+8.</summary>
    public string CheckInText => CheckIn?.ToOffset(TimeSpan.FromHours(8)).ToString("HH:mm") ?? "—";
    public string CheckOutText => CheckOut?.ToOffset(TimeSpan.FromHours(8)).ToString("HH:mm") ?? "—";
}

/// <summary>
/// One student on a class's daily roll (student_attendance_roll). MemberId is the class member
/// the roll is saved under.
/// </summary>
public class StudentAttendanceRow
{
    [JsonProperty("member_id")] public Guid MemberId { get; set; }
    [JsonProperty("student_id")] public Guid StudentId { get; set; }
    [JsonProperty("full_name")] public string FullName { get; set; } = "";
    [JsonProperty("nisn")] public string? Nisn { get; set; }
    [JsonProperty("status")] public string? Status { get; set; }
}

/// <summary>One student's totals over a date range (student_attendance_recap).</summary>
public class StudentAttendanceRecap
{
    [JsonProperty("student_id")] public Guid StudentId { get; set; }
    [JsonProperty("full_name")] public string FullName { get; set; } = "";
    [JsonProperty("nisn")] public string? Nisn { get; set; }
    [JsonProperty("hadir")] public int Present { get; set; }
    [JsonProperty("izin")] public int Leave { get; set; }
    [JsonProperty("sakit")] public int Sick { get; set; }
    [JsonProperty("alpha")] public int Absent { get; set; }
}
