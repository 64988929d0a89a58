/*
 * Holds duty roster and attendance records built from JSON rows, plus presentation helpers: Days
 * sorts members into Monday–Friday lists for groups A and B by first or repeat date, and Clock
 * derives a 40-minute window for a session on a date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolleDex.Models;

namespace SolleDex.ViewModels;

public sealed record DutyTaskMember(string Id, string Name, string Group, string Session, DateOnly? First, DateOnly? Repeat);
public sealed record DutyTaskAttendance(string TeacherId, string Name, string Group, string Session, DateOnly? First, DateOnly? Repeat, DateOnly Date, string Arrival, string Departure, string? ManualFrom, string? Source = null)
{
    /// <summary>
    /// A missing or unparsable first_date or repeat_date becomes null, but duty_date (falling back
    /// to date) is required: if both are absent this throws InvalidOperationException, and a
    /// malformed value throws from DateOnly.Parse.
    /// </summary>
    public static DutyTaskAttendance Parse(Newtonsoft.Json.Linq.JToken row)
    {
        DateOnly? first = DateOnly.TryParse((string?)row["first_date"], out DateOnly f) ? f : null;
        DateOnly? repeat = DateOnly.TryParse((string?)row["repeat_date"], out DateOnly r) ? r : null;
        return new((string?)row["teacher_id"]!, (string?)row["teacher_name"] ?? "Guru", (string?)row["group_key"] ?? "", (string?)row["session"] ?? "",
            first, repeat, DateOnly.Parse((string?)(row["duty_date"] ?? row["date"]) ?? throw new InvalidOperationException("Tanggal piket tidak tersedia.")),
            Time((string?)row["arrival_limit"]), Time((string?)row["departure_limit"]), (string?)row["manual_from"], (string?)row["source"]);
    }
    /// <summary>
    /// Keeps only hours and minutes, so "07:30:00" becomes "07:30"; null becomes an empty string.
    /// </summary>
    private static string Time(string? value) => value is { Length: > 5 } ? value.Substring(0, 5) : value ?? "";
    /// <summary>
    /// A row counts as manual when it has a non-empty ManualFrom or its source is "personal".
    /// </summary>
    public bool IsManual => !string.IsNullOrEmpty(ManualFrom) || Source == "personal";
}
public sealed record DutyTaskDay(string Name, IReadOnlyList<DutyTaskMember> A, IReadOnlyList<DutyTaskMember> B);
public sealed record DutyTaskPeriod(string Id, DateOnly Starts, DateOnly Ends) { public string Label => $"{Starts:yyyy-MM-dd} sampai {Ends:yyyy-MM-dd}"; }
public static class DutyTaskPresentation
{
    public static DateOnly? Date(DutyTaskMember member, bool next) => next ? member.Repeat : member.First;
    /// <summary>
    /// Day numbers 1–5 map to Monday–Friday. Members with no date for the chosen week, or whose
    /// group starts with neither A nor B, appear on no day.
    /// </summary>
    public static IReadOnlyList<DutyTaskDay> Days(IReadOnlyList<DutyTaskMember> members, bool next) => Enumerable.Range(1, 5).Select(day => new DutyTaskDay(DutyWeekday.All.First(d => d.Code == day).Label, members.Where(m => m.Group.StartsWith('A') && Date(m, next)?.DayOfWeek == (DayOfWeek)day).ToArray(), members.Where(m => m.Group.StartsWith('B') && Date(m, next)?.DayOfWeek == (DayOfWeek)day).ToArray())).ToArray();
    public static string Clock(DateOnly date, string session)
    {
        // Any session other than pagi and siang_bawah takes the last branch. For example,
        // siang_bawah on a Friday starts at 10:30, giving "10:30–11:10".
        string start = session == "pagi" ? date.DayOfWeek == DayOfWeek.Monday ? "07:05" : "07:15" : session == "siang_bawah" ? (date.DayOfWeek == DayOfWeek.Friday ? "10:30" : date.DayOfWeek == DayOfWeek.Monday ? "13:30" : "13:50") : (date.DayOfWeek == DayOfWeek.Friday ? "10:40" : date.DayOfWeek == DayOfWeek.Monday ? "13:45" : "14:00");
        TimeOnly value = TimeOnly.ParseExact(start, "HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return $"{value:HH:mm}–{value.AddMinutes(40):HH:mm}";
    }
}
