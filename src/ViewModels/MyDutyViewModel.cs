/*
 * Builds the signed-in teacher's duty schedule for the next 14 days. RefreshAsync loads duty
 * plans, school hours, weekday schedules and weekday departure rules in parallel, then fetches
 * duty calendars and each calendar's attendance limits one after another. It publishes the newest
 * calendar's limits and members through GroupLimits and GroupMembers, turns each plan into a
 * MyDutyRow for its next occurrence and marks holiday dates. IsBusy blocks overlapping loads, and
 * any failure ends up in Message instead of escaping to the caller.
 */
using System.Collections.ObjectModel;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;

namespace SolleDex.ViewModels;

/// <summary>
/// Every field is display-ready text; when TaskOnly is true, Arrival and Departure come from the
/// calendar attendance record rather than from school hours.
/// </summary>
public sealed record MyDutyRow(string Day, string NextDate, string Arrival, string Departure, string EarlyText, string Validity, string HolidayNote)
{
    public string ArrivalLabel => "Batas datang piket";
    public string DepartureLabel => "Batas pulang piket";
    public bool TaskOnly { get; init; }
}

public partial class MyDutyViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    private readonly Profile _user;
    public ObservableCollection<MyDutyRow> Rows { get; } = new();
    [ObservableProperty] private IReadOnlyList<DutyTaskMember> _groupMembers = [];
    [ObservableProperty] private IReadOnlyList<DutyTaskAttendance> _groupLimits = [];
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _message = "Memuat jadwal piket…";

    public MyDutyViewModel(SupabaseService service, Profile user) => (_service, _user) = (service, user);

    public Task InitializeAsync() => RefreshAsync();

    /// <summary>
    /// Polling starts a refresh only when the service is online and no load is running; otherwise
    /// it returns an already completed task.
    /// </summary>
    public Task PollRefreshAsync() => _service.IsOnline && !IsBusy ? RefreshAsync() : Task.CompletedTask;

    /// <summary>
    /// Weekday runs 1 = Monday to 7 = Sunday, and counting starts at the later of from and today.
    /// Example: start on Wednesday (3) with weekday 1 gives (1 - 3 + 7) % 7 = 5 days, the next
    /// Monday. The same weekday adds 0 days, so today counts. A result after until gives null.
    /// </summary>
    public static DateOnly? NextDate(int weekday, DateOnly from, DateOnly? until, DateOnly today)
    {
        if (weekday is < 1 or > 7) throw new ArgumentOutOfRangeException(nameof(weekday));
        var start = from > today ? from : today;
        var startWeekday = start.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)start.DayOfWeek;
        var candidate = start.AddDays((weekday - startWeekday + 7) % 7);
        return until is { } end && candidate > end ? null : candidate;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // IsBusy is set before the try block, so the finally block always clears it, even when
        // validation throws.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // The exception is caught below, and its text becomes Message.
            if (_user.Id == Guid.Empty || _user.Role is not (UserRole.Guru or UserRole.GuruPendamping))
                throw new InvalidOperationException("Masuk dengan akun guru untuk melihat jadwal piket pribadi.");
            // UTC plus eight hours is WITA, the zone the success message names.
            var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(8));
            // The range covers today plus 13 days, which is 14 dates in all.
            var plansTask = _service.GetDutyTaskRangeAsync(today, today.AddDays(13), _user.Id);
            var rulesTask = _service.NativeReadAsync("teacher_attendance_rules?select=check_in_time,check_out_time&id=eq.1");
            var schedulesTask = _service.NativeReadAsync("teacher_weekday_schedules?select=weekday,effective_from,check_in_time,check_out_time");
            var departuresTask = _service.NativeReadAsync("teacher_duty_departure_rules?select=weekday,check_out_time");
            await Task.WhenAll(plansTask, rulesTask, schedulesTask, departuresTask);
            var rule = rulesTask.Result.FirstOrDefault() ?? throw new InvalidOperationException("Jam sekolah belum tersedia. Hubungi TU.");
            // Descending start order makes the first row the latest calendar.
            var calendars = await _service.NativeReadAsync("teacher_duty_task_calendars?select=id,starts_on,ends_on&order=starts_on.desc");
            var latest = calendars.FirstOrDefault();
            // The latest calendar is always kept, and any other calendar only if it overlaps the
            // 14-day window. ReferenceEquals short-circuits, so the latest calendar's dates are
            // never parsed here.
            var periods = calendars.Where(p => ReferenceEquals(p, latest) || DateOnly.Parse((string)p["starts_on"]!) <= today.AddDays(13) && DateOnly.Parse((string)p["ends_on"]!) >= today).ToArray();
            var allClocks = new List<DutyTaskAttendance>();
            // Both lists are cleared before the loop, so a refresh with no calendars leaves them
            // empty rather than holding the previous result.
            GroupMembers = [];
            GroupLimits = [];
            foreach (var period in periods)
            {
                // Each calendar needs its own RPC call; a response that is not an array counts as
                // no rows.
                var attendanceRows = await _service.NativeRpcAsync("teacher_duty_calendar_attendance", new { calendar = (string)period["id"]! });
                var clocks = (attendanceRows as JArray ?? new JArray()).Select(DutyTaskAttendance.Parse).ToArray();
                allClocks.AddRange(clocks);
                if (ReferenceEquals(period, latest))
                {
                    GroupLimits = clocks;
                    // Each teacher becomes one member, built from that teacher's first attendance
                    // row.
                    GroupMembers = clocks.GroupBy(c => c.TeacherId).Select(g => { var c = g.First(); return new DutyTaskMember(c.TeacherId, c.Name, c.Group, c.Session, c.First, c.Repeat); }).ToArray();
                }
            }
            var result = new List<MyDutyRow>(); var plans = plansTask.Result; var rules = rulesTask.Result;
            foreach (var p in plans)
            {
                var weekday = (int)p["weekday"]!; var from = DateOnly.Parse((string)p["effective_from"]!);
                var until = DateOnly.TryParse((string?)p["effective_until"], out var u) ? (DateOnly?)u : null;
                var next = NextDate(weekday, from, until, today); if (next is null) continue;
                var sched = TeacherWeekdaySchedule.ForDate(schedulesTask.Result, next.Value);
                var arrival = TuAttendanceTools.Clock((string?)sched?["check_in_time"], TuAttendanceTools.Clock((string?)rule["check_in_time"], "07:00"));
                // Example: arrival 07:00 with 15 early minutes gives 420 - 15 = 405 minutes, shown
                // below as 06:45.
                var early = (int)p["early_minutes"]!; var total = TimeOnly.Parse(arrival).Hour * 60 + TimeOnly.Parse(arrival).Minute - early;
                // A plan check-in of at least five characters is cut to HH:mm and overrides the
                // computed time. A negative total produces advice text instead of a time.
                var eligibleFrom = (string?)p["check_in_time"]!; string start = eligibleFrom?.Length >= 5 ? eligibleFrom[..5] : total >= 0 ? $"{total / 60:00}:{total % 60:00}" : "Periksa jadwal dengan TU";
                // The order of precedence is the plan's own time, then the weekday departure rule,
                // then the weekday schedule, then the general rule, and last 14:00.
                var departure = TuAttendanceTools.Clock((string?)p["check_out_time"], TuAttendanceTools.Clock((string?)departuresTask.Result.FirstOrDefault(d => (int?)d["weekday"] == weekday)?["check_out_time"], TuAttendanceTools.Clock((string?)sched?["check_out_time"], TuAttendanceTools.Clock((string?)rule["check_out_time"], "14:00"))));
                var taskOnly = ((bool?)p["task_only"]).GetValueOrDefault();
                // The computed hours are saved before the task-only override, so the explanation
                // text still shows the task window.
                var taskStart = start; var taskEnd = departure;
                if (taskOnly)
                {
                    // The search covers attendance rows from every loaded calendar. A missing row
                    // aborts the whole refresh, not only this plan.
                    var clock = allClocks.FirstOrDefault(c => c.TeacherId == _user.Id.ToString() && c.Date == next.Value) ?? throw new InvalidOperationException("Batas absensi piket belum tersedia. Muat ulang jadwal.");
                    start = clock.Arrival; departure = clock.Departure;
                }
                var session = (string?)p["session"] switch { "pagi" => "Pagi", "siang_bawah" => "Siang kelas bawah", "siang_atas" => "Siang kelas atas", _ => "" };
                result.Add(new MyDutyRow(DutyWeekday.All.First(d => d.Code == weekday).Label, next.Value.ToString("yyyy-MM-dd"), start, departure,
                taskOnly ? $"Kelompok {(string)p["group_key"]!} · {session}. Jam tugas {taskStart}–{taskEnd}. Masuk lewat batas dihitung terlambat; pulang sebelum batas dihitung pulang cepat." :
                "Jam datang dan pulang mengikuti pengaturan TU. Menit batas kedatangan tetap dihitung tepat waktu.", $"Berlaku {from:yyyy-MM-dd} sampai {until?.ToString("yyyy-MM-dd") ?? "setiap minggu tanpa tanggal akhir"}", weekday == 7 ? "Hari Minggu libur dan tidak dihitung dalam absensi." : "") { TaskOnly = taskOnly });
            }
            if (result.Count > 0)
            {
                // Distinct ISO dates feed PostgREST's in.(...) filter, so all holidays come back
                // in one query.
                var dates = string.Join(',', result.Select(r => r.NextDate).Distinct());
                var holidays = await _service.NativeReadAsync($"teacher_attendance_holidays?select=date,name&date=in.({dates})");
                // A holiday note replaces any Sunday note on a row.
                result = result.Select(r => holidays.FirstOrDefault(h => (string)h["date"]! == r.NextDate) is { } h ? r with { HolidayNote = $"{r.NextDate} libur: {(string?)h["name"]}. Tanggal ini tidak dihitung; jadwal mingguan tetap berlaku pada pekan berikutnya selama masa berlakunya." } : r).ToList();
            }
            // The yyyy-MM-dd strings sort in date order.
            Rows.Clear(); foreach (var r in result.OrderBy(r => r.NextDate)) Rows.Add(r);
            Message = Rows.Count == 0 ? "Belum ada jadwal piket aktif atau mendatang untuk akun Anda. Hubungi TU jika jadwal belum sesuai." : "Jadwal pribadi dari TU. Semua jam menggunakan WITA. Perubahan dimuat otomatis.";
        }
        catch (Exception ex) { Message = "Gagal memuat jadwal: " + ex.Message; }
        finally { IsBusy = false; }
    }
}
