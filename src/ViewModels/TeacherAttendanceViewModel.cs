/*
 * Backs a WPF teacher attendance screen that runs in one of two modes: a monthly recap with leave
 * requests, or, when dutyOnly is set, the duty scheduling tools for the TU role. RefreshAsync is
 * the central loader. It pulls the month recap, leave requests and the user's own days from
 * SupabaseService. In duty mode it also loads teachers, device pins, the week's duty plans,
 * rotation state, the A/B task calendar, the school clock rules and weekday schedules. Most write
 * commands check the role flag and IsBusy, write through a service call or RPC, clear IsBusy and
 * then call RefreshAsync, because RefreshAsync does nothing while IsBusy is true. "Today" is
 * always taken as UTC plus eight hours, the WITA clock named in the texts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace SolleDex.ViewModels;

public partial class TeacherAttendanceViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    /// <summary>
    /// Identity of the signed-in user, used to load their own leave requests and daily rows when
    /// IsOwn is true.
    /// </summary>
    private readonly Guid _userId;
    /// <summary>
    /// True for KepalaSekolah, Guru, GuruPendamping and StafSekolah; these users see their own days
    /// and leaves and are the only ones SubmitAsync accepts.
    /// </summary>
    public bool IsOwn { get; }
    public bool IsTu { get; }
    public bool DutyOnly { get; }
    public bool ShowAttendance => !DutyOnly;
    /// <summary>
    /// The duty tools need both the TU role and duty mode; a TU user in recap mode gets approvals
    /// and export instead.
    /// </summary>
    public bool ShowDuty => IsTu && DutyOnly;
    /// <summary>
    /// Leaves appear only in recap mode, and only to users who either own requests or review them
    /// as TU.
    /// </summary>
    public bool ShowLeaves => !DutyOnly && (IsOwn || IsTu);
    public string Title => DutyOnly ? "Jadwal Guru" : IsOwn ? "Kehadiran dan pengajuan izin" : "Kehadiran guru";
    public string Subtitle => DutyOnly
        ? "Kelola jam harian dan piket guru. Pilih tab sesuai pekerjaan; seluruh waktu menggunakan WITA."
        : "Rekap bulanan dan pengajuan izin, terhubung ke Tata Usaha. Pencatatan manual tersedia di Absensi Guru.";
    public string LeavesTitle => IsTu ? "Pengajuan menunggu TU" : "Pengajuan saya";
    public ObservableCollection<TeacherAttendanceMonth> Rows { get; } = new();
    public ObservableCollection<TeacherLeaveRequest> Leaves { get; } = new();
    /// <summary>
    /// Filled by RefreshAsync with the user's own days, then replaced by LoadEmployeeDaysAsync
    /// whenever a recap row is selected.
    /// </summary>
    public ObservableCollection<TeacherAttendanceDay> Days { get; } = new();
    public ObservableCollection<Profile> DutyTeachers { get; } = new();
    public ObservableCollection<TeacherDutySchedule> DutyPlans { get; } = new();
    public DutyWeekday[] Weekdays => DutyWeekday.All;
    [ObservableProperty] private Profile? selectedDutyTeacher;
    /// <summary>
    /// Weekday code shared by the duty save, departure and preview logic; changing it reloads
    /// DutyDeparture from the cache and refreshes DutyPreview.
    /// </summary>
    [ObservableProperty] private int selectedDutyDay = 1;
    /// <summary>
    /// Minutes before the school start time by which a duty teacher must arrive; SaveDutyAsync
    /// accepts only 1 to 180.
    /// </summary>
    [ObservableProperty] private int earlyMinutes = 15;
    /// <summary>
    /// Held as HH:mm text, or empty when the selected teacher has no personal time on a regular
    /// plan.
    /// </summary>
    [ObservableProperty] private string personalDutyArrival = "";
    [ObservableProperty] private string personalDutyDeparture = "";
    [ObservableProperty] private TeacherDutySchedule? selectedDutyPlan;
    [ObservableProperty] private string schoolStartTime = "07:30";
    [ObservableProperty] private int regularGraceMinutes = 15;
    [ObservableProperty] private string schoolDeparture = "14:00";
    [ObservableProperty] private string dutyDeparture = "";
    /// <summary>
    /// Per-weekday duty departure times keyed by weekday code, loaded in RefreshAsync. An empty
    /// string means the group follows the general departure time.
    /// </summary>
    private readonly Dictionary<int, string> _departures = new();
    [ObservableProperty] private TeacherAttendanceMonth? selectedEmployee;
    /// <summary>
    /// Token for employee detail loads. Each load and each refresh increments it, so only the
    /// newest request may write into Days.
    /// </summary>
    private int _detailRequest;
    /// <summary>
    /// Date from which duty changes apply. It also picks which weekday schedule feeds DutyPreview.
    /// </summary>
    [ObservableProperty] private DateTime? dutyFrom = DateTime.UtcNow.AddHours(8).Date;

    [RelayCommand]
    private async Task SavePersonalDutyTimeAsync()
    {
        if (!IsTu || IsBusy) return;
        if (SelectedDutyTeacher is null || !DutyFrom.HasValue) { Message = "Pilih guru piket dan tanggal mulai berlaku."; return; }
        IsBusy = true;
        try
        {
            await _service.NativeRpcAsync("save_teacher_duty_time", new { teacher = SelectedDutyTeacher.Id, from = DutyFrom.Value.ToString("yyyy-MM-dd"), arrival = PersonalDutyArrival, departure = PersonalDutyDeparture });
            // IsBusy must be cleared before RefreshAsync, which returns at once while busy; the
            // finally block clears it again on failure.
            IsBusy = false;
            await RefreshAsync();
            Message = "Jam guru tersimpan. Kelompok dan rotasi tetap sama.";
        }
        catch (Exception error) { Message = error.Message; }
        finally { IsBusy = false; }
    }

    private async Task LoadEmployeeDaysAsync(TeacherAttendanceMonth value)
    {
        // Capture a token so this result can be dropped if a newer selection or a refresh starts
        // before the call returns.
        int request = ++_detailRequest;
        try
        {
            var loaded = await _service.GetTeacherDaysAsync(new(SelectedMonth.Year, SelectedMonth.Month, 1), value.TeacherId);
            // A newer request has started, so this result belongs to an earlier selection and is
            // discarded.
            if (request != _detailRequest) return;
            Days.Clear(); foreach (var day in loaded) Days.Add(day);
        }
        catch (Exception error)
        {
            // Errors from stale requests are ignored so they cannot clear days that a newer
            // request loaded.
            if (request == _detailRequest) { Days.Clear(); Message = error.Message; }
        }
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (!IsTu || IsBusy) return;
        // Only the year and month of SelectedMonth matter; the export always uses the first day of
        // that month.
        var month = new DateOnly(SelectedMonth.Year, SelectedMonth.Month, 1);
        var dialog = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", DefaultExt = ".xlsx", FileName = $"rekap-absensi-guru-{month:yyyy-MM}.xlsx" };
        // Cancelling the dialog returns before IsBusy is set, so nothing needs undoing.
        if (dialog.ShowDialog() != true) return;
        IsBusy = true;
        try
        {
            await TuAttendanceExport.SaveAsync(_service, month, dialog.FileName);
            Message = "Rekap dan rincian tersimpan: " + dialog.FileName;
        }
        catch (Exception error) { Message = error.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveDepartureAsync()
    {
        if (!IsTu || IsBusy) return;
        // An empty value is allowed and clears the special time; anything else must parse as
        // exactly HH:mm, such as "15:30".
        if (DutyDeparture.Length > 0 && !TimeOnly.TryParseExact(DutyDeparture, "HH:mm", out _))
        { Message = "Isi jam pulang khusus dengan format JJ:MM, atau kosongkan untuk mengikuti jam umum."; return; }
        IsBusy = true;
        try
        {
            await _service.NativeRpcAsync("save_teacher_duty_departure", new { weekday = SelectedDutyDay, departure = DutyDeparture });
            // Update the cache so switching to another day and back shows the saved value without
            // a reload.
            _departures[SelectedDutyDay] = DutyDeparture;
            Message = "Jam pulang kelompok piket tersimpan.";
        }
        catch (Exception error) { Message = error.Message; }
        finally { IsBusy = false; }
    }

    partial void OnSelectedDutyTeacherChanged(Profile? value)
    {
        // Takes the first regular plan of the chosen teacher; task-only calendar plans carry no
        // clock times and are skipped.
        var selected = DutyPlans.FirstOrDefault(p => !p.TaskOnly && (p.TeacherId == value?.Id));
        // Stored times are cut to their first five characters, so "07:15:00" becomes "07:15"; a
        // null or shorter value gives an empty box.
        var time = selected?.CheckInTime; PersonalDutyArrival = time is { Length: >= 5 } ? time[..5] : "";
        time = selected?.CheckOutTime; PersonalDutyDeparture = time is { Length: >= 5 } ? time[..5] : "";
    }
    /// <summary>
    /// Restore the cached special departure for the newly chosen day, or empty when none is stored,
    /// and recompute the preview.
    /// </summary>
    partial void OnSelectedDutyDayChanged(int value) { DutyDeparture = _departures.GetValueOrDefault(value, ""); OnPropertyChanged(nameof(DutyPreview)); }
    partial void OnEarlyMinutesChanged(int value) => OnPropertyChanged(nameof(DutyPreview));
    /// <summary>
    /// Selecting a plan row loads it into the editor; only regular plans can be edited here.
    /// </summary>
    partial void OnSelectedDutyPlanChanged(TeacherDutySchedule? value)
    {
        if (value is null) return;
        if (value.TaskOnly) { Message = "Tugas kalender A/B terpisah dari jam absensi. Ubah kelompok dan tanggal melalui pengaturan rolling di web TU."; return; }
        // Setting the teacher runs OnSelectedDutyTeacherChanged first; the next two lines then
        // overwrite its times with this plan's own times, which matters when a teacher has several
        // plans.
        SelectedDutyTeacher = DutyTeachers.FirstOrDefault(t => t.Id == value.TeacherId);
        PersonalDutyArrival = value.CheckInTime is { Length: >= 5 } ? value.CheckInTime[..5] : "";
        PersonalDutyDeparture = value.CheckOutTime is { Length: >= 5 } ? value.CheckOutTime[..5] : "";
    }
    partial void OnSchoolStartTimeChanged(string value) => OnPropertyChanged(nameof(DutyPreview));
    partial void OnSelectedEmployeeChanged(TeacherAttendanceMonth? value)
    {
        // Details load only in recap mode and never for a row with an empty teacher id. The task
        // is not awaited; LoadEmployeeDaysAsync handles its own errors.
        if (!DutyOnly && value is not null && value.TeacherId != Guid.Empty)
            _ = LoadEmployeeDaysAsync(value);
    }
    partial void OnDutyFromChanged(DateTime? value) => OnPropertyChanged(nameof(DutyPreview));
    /// <summary>
    /// MonthLabel is computed from SelectedMonth, so bindings must be told when the month changes;
    /// the month commands reload the data themselves.
    /// </summary>
    partial void OnSelectedMonthChanged(DateTime value) => OnPropertyChanged(nameof(MonthLabel));

    /// <summary>
    /// Shows the latest arrival time for duty teachers on the selected day. For example, with a
    /// school start of 07:30 and EarlyMinutes 15, the limit reads 07:15.
    /// </summary>
    public string DutyPreview
    {
        get
        {
            // DutySchoolStart prefers the weekday schedule in force on DutyFrom and otherwise uses
            // SchoolStartTime; unparsable text yields the format hint instead.
            if (!TimeOnly.TryParse(DutySchoolStart(), out var school)) return "Isi jam masuk dengan format JJ:MM.";
            return $"Batas piket: {school.AddMinutes(-EarlyMinutes):HH:mm} WITA, tanpa tambahan toleransi reguler.";
        }
    }
    public string[] Kinds { get; } = { "Izin", "Sakit", "Tugas dinas", "Lainnya" };
    /// <summary>
    /// Month names use the Indonesian culture to match the rest of the interface.
    /// </summary>
    public string MonthLabel => SelectedMonth.ToString("MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("id-ID"));
    [ObservableProperty] private DateTime selectedMonth = DateTime.UtcNow.AddHours(8).Date;
    [ObservableProperty] private DateTime leaveDate = DateTime.UtcNow.AddHours(8).Date;
    [ObservableProperty] private string selectedKind = "Izin";
    [ObservableProperty] private string note = "";
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// Rotation start and stop default to the next Monday strictly after today, as
    /// StartRotationAsync requires.
    /// </summary>
    [ObservableProperty] private DateTime? rotationStart = NextMonday();
    [ObservableProperty] private bool hasDutyRotation;
    [ObservableProperty] private bool canCancelRotation;
    [ObservableProperty] private DateTime? rotationStop = NextMonday();
    [ObservableProperty] private string rotationSummary = "Rotasi belum diaktifkan. Kelompok pekan ini menjadi dasar; setiap pekan maju satu hari, Jumat kembali Senin.";
    [ObservableProperty] private DateTime? dutyPreviewDate = DateTime.UtcNow.AddHours(8).Date;
    /// <summary>
    /// Per-teacher attendance limits for the selected A/B task period, parsed from the calendar
    /// attendance RPC.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<DutyTaskAttendance> taskCalendarLimits = Array.Empty<DutyTaskAttendance>();
    [ObservableProperty] private IReadOnlyList<DutyTaskMember> taskCalendarMembers = Array.Empty<DutyTaskMember>();
    [ObservableProperty] private string taskCalendarMessage = "Memuat kalender piket…";
    [ObservableProperty] private IReadOnlyList<DutyTaskPeriod> taskCalendarPeriods = Array.Empty<DutyTaskPeriod>();
    /// <summary>
    /// Id of the A/B period being shown; null when no period exists. The dialogs need it before
    /// they can open.
    /// </summary>
    [ObservableProperty] private string? taskCalendarPeriodId;
    /// <summary>
    /// Token for period loads, so that a slow load cannot overwrite a period selected later.
    /// </summary>
    private int _taskPeriodRequest;

    public TeacherAttendanceViewModel(SupabaseService service, Profile user, bool dutyOnly = false)
    {
        DutyOnly = dutyOnly;
        _service = service; _userId = user.Id;
        // A role outside both lists gets neither flag and sees only the recap rows.
        IsOwn = user.Role is UserRole.KepalaSekolah or UserRole.Guru or UserRole.GuruPendamping or UserRole.StafSekolah;
        IsTu = user.Role == UserRole.Tu;
    }

    public Task InitializeAsync() => RefreshAsync();
    /// <summary>
    /// Timer-driven refresh; it skips duty mode, busy states and offline service so polling never
    /// interrupts editing or an ongoing call.
    /// </summary>
    public Task PollRefreshAsync() => DutyOnly || IsBusy || !_service.IsOnline ? Task.CompletedTask : RefreshAsync();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Reentry guard: a refresh requested during any busy operation is dropped, which is why
        // callers clear IsBusy first.
        if (IsBusy) return;
        IsBusy = true; Message = "Memuat kehadiran…";
        try
        {
            var month = new DateOnly(SelectedMonth.Year, SelectedMonth.Month, 1);
            var rows = DutyOnly ? new List<TeacherAttendanceMonth>() : await _service.GetTeacherMonthAsync(month);
            var leaves = ShowLeaves ? await _service.GetTeacherLeavesAsync(IsOwn ? _userId : null) : new List<TeacherLeaveRequest>();
            var days = IsOwn ? await _service.GetTeacherDaysAsync(month, _userId) : new List<TeacherAttendanceDay>();
            // If SelectedMonth changed while the calls were running, these results belong to
            // another month and are dropped.
            if (month != new DateOnly(SelectedMonth.Year, SelectedMonth.Month, 1)) return;
            // Keep the previously selected employee; if none was selected, own-role users fall
            // back to their own row.
            Guid? selectedId = SelectedEmployee?.TeacherId ?? (IsOwn ? _userId : (Guid?)null);
            // Invalidate any detail load still running so it cannot overwrite Days after the lists
            // are rebuilt.
            _detailRequest++;
            // Clearing the selection first makes the reassignment below raise the change hook
            // again, which reloads that employee's days.
            SelectedEmployee = null;
            Rows.Clear();
            // Rows are ordered by the rank MachineOrder gives each machine number, then by name.
            foreach (var row in rows.OrderBy(r => TeacherWeekdaySchedule.MachineOrder(r.MachineNumber)).ThenBy(r => r.FullName)) Rows.Add(row);
            Leaves.Clear(); foreach (var leave in leaves) Leaves.Add(leave);
            Days.Clear(); foreach (var day in days) Days.Add(day);
            SelectedEmployee = Rows.FirstOrDefault(r => r.TeacherId == selectedId);
            if (IsTu && DutyOnly)
            {
                var teachers = await _service.GetActiveAttendanceParticipantsAsync();
                var pins = await _service.NativeReadAsync("teacher_device_pins?select=teacher_id,pin");
                // Ranks a teacher id through its device pin, matched as text against the pins
                // rows; a teacher with no pin is ranked with a null pin.
                decimal Order(string? id) => TeacherWeekdaySchedule.MachineOrder((string?)pins.FirstOrDefault(p => (string?)p["teacher_id"] == id)?["pin"]);
                Rows.Clear();
                foreach (var row in rows.OrderBy(r => Order(r.TeacherId.ToString())).ThenBy(r => r.FullName)) Rows.Add(row);
                DutyTeachers.Clear();
                foreach (var teacher in teachers.OrderBy(t => Order(t.Id.ToString())).ThenBy(t => t.FullName)) DutyTeachers.Add(teacher);
                var previewDay = DateOnly.FromDateTime(DutyPreviewDate ?? DateTime.UtcNow.AddHours(8));
                // Moves back to the Monday of the preview week: for a Wednesday, (3 + 6) % 7 = 2
                // days back; for a Sunday, (0 + 6) % 7 = 6.
                var weekStart = previewDay.AddDays(-(((int)previewDay.DayOfWeek + 6) % 7));
                // Loads plans for the whole Monday-to-Sunday week. A null deserialization result
                // becomes an empty list.
                var plans = (await _service.GetDutyTaskRangeAsync(weekStart, weekStart.AddDays(6), null)).ToObject<List<TeacherDutySchedule>>() ?? new List<TeacherDutySchedule>();
                DutyPlans.Clear();
                foreach (var plan in plans.OrderBy(p => p.Weekday).ThenBy(p => Order(p.Teacher?.Id.ToString()))) DutyPlans.Add(plan);
                await LoadDutyRotationAsync();
                await LoadDutyTaskCalendarAsync();
                var rules = await _service.GetTeacherDutyRulesAsync();
                // Rule times come with seconds, so the first five characters keep HH:mm.
                SchoolStartTime = rules.CheckInTime[..5];
                RegularGraceMinutes = rules.GraceMinutes;
                // The general departure time is stored on the single rules row with id 1. Clock
                // falls back to the text "14:00" given in this call.
                var clock = (await _service.NativeReadAsync("teacher_attendance_rules?select=check_out_time&id=eq.1")).FirstOrDefault();
                SchoolDeparture = TuAttendanceTools.Clock((string?)clock?["check_out_time"], "14:00");
                _departures.Clear();
                // Rebuild the departure cache from the server; rows with no time are stored as
                // empty strings.
                foreach (var item in await _service.NativeReadAsync("teacher_duty_departure_rules?select=weekday,check_out_time"))
                    _departures[(int)item["weekday"]!] = TuAttendanceTools.Clock((string?)item["check_out_time"], "");
                DutyDeparture = _departures.GetValueOrDefault(SelectedDutyDay, "");
                // Weekday schedules are kept as raw rows so the preview and schedule table can
                // resolve any date locally without another call.
                _weekdaySchedules = await _service.NativeReadAsync("teacher_weekday_schedules?select=weekday,effective_from,check_in_time,check_out_time");
                SelectWeekdaySchedule();
            }
            // The duty message counts plans, which includes task-only calendar rows.
            Message = DutyOnly ? $"{DutyPlans.Count} jadwal piket tersimpan." : rows.Count == 0 ? "Belum ada guru dalam rekap." : "Rekap " + MonthLabel + ". Skor dimulai dari 100 poin. Data diperbarui otomatis setiap 5 detik.";
        }
        catch (Exception error) { Message = error.Message; Rows.Clear(); Days.Clear(); Leaves.Clear(); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveDutyAsync()
    {
        if (!IsTu || IsBusy) return;
        // Rejects a missing teacher or start date and any early-arrival value outside 1–180
        // minutes.
        if (SelectedDutyTeacher is null || !DutyFrom.HasValue || EarlyMinutes is < 1 or > 180)
        { Message = "Pilih guru, tanggal berlaku, dan menit piket 1–180."; return; }
        IsBusy = true;
        // This call reports failure through its return value and LastError rather than by
        // throwing.
        bool ok = await _service.SaveTeacherDutyAsync(SelectedDutyTeacher.Id, SelectedDutyDay, EarlyMinutes, DateOnly.FromDateTime(DutyFrom.Value));
        IsBusy = false;
        if (ok) { await RefreshAsync(); Message = "Jadwal piket tersimpan."; }
        else Message = _service.LastError ?? "Gagal menyimpan jadwal piket.";
    }

    [RelayCommand]
    private async Task SaveSchoolClockAsync()
    {
        if (!IsTu || IsBusy) return;
        IsBusy = true;
        bool ok = false;
        try
        {
            // Both times must be HH:mm, departure must be strictly after start, and grace must be
            // 0–180. For example, a start of 07:30 with a departure of 07:00 is rejected.
            if (!TimeOnly.TryParseExact(SchoolStartTime, "HH:mm", out _) || !TimeOnly.TryParseExact(SchoolDeparture, "HH:mm", out var end) || end <= TimeOnly.ParseExact(SchoolStartTime, "HH:mm") || RegularGraceMinutes is < 0 or > 180)
                throw new InvalidOperationException("Periksa jam masuk, jam pulang, dan toleransi 0–180 menit.");
            await _service.NativeRpcAsync("save_teacher_attendance_schedule", new { check_in = SchoolStartTime, check_out = SchoolDeparture, grace = RegularGraceMinutes });
            ok = true;
        }
        catch (Exception error) { Message = error.Message; IsBusy = false; return; }
        IsBusy = false;
        if (ok) { await RefreshAsync(); Message = "Jam masuk sekolah tersimpan."; }
        else Message = _service.LastError ?? "Gagal menyimpan jam masuk.";
    }

    [RelayCommand]
    private async Task EndDutyAsync(TeacherDutySchedule? plan)
    {
        if (!IsTu || IsBusy || plan is null) return;
        if (plan.TaskOnly) { Message = "Ubah tanggal tugas kalender A/B melalui pengaturan rolling di web TU."; return; }
        // The end needs confirmation; the dialog is owned by the main window.
        if (MessageBox.Show(Application.Current.MainWindow, $"Hentikan piket {plan.TeacherName} hari {plan.DayLabel} mulai hari ini?", "Jadwal piket", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        IsBusy = true;
        // A plan derived from another record is ended through its source id; otherwise its own id
        // is used.
        bool ok = await _service.EndTeacherDutyAsync(plan.SourceId ?? plan.Id);
        IsBusy = false;
        if (ok) { await RefreshAsync(); Message = "Jadwal piket dihentikan mulai hari ini."; }
        else Message = _service.LastError ?? "Gagal menghentikan jadwal.";
    }

    /// <summary>
    /// The month is changed first, then RefreshAsync reloads for it; both commands do nothing while
    /// busy.
    /// </summary>
    [RelayCommand] private async Task PreviousMonthAsync() { if (IsBusy) return; SelectedMonth = SelectedMonth.AddMonths(-1); await RefreshAsync(); }
    [RelayCommand] private async Task NextMonthAsync() { if (IsBusy) return; SelectedMonth = SelectedMonth.AddMonths(1); await RefreshAsync(); }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        if (IsBusy || !IsOwn) return;
        // The note is trimmed before counting, so whitespace alone does not reach the
        // three-character minimum.
        if (Note.Trim().Length < 3) { Message = "Tuliskan alasan minimal 3 karakter."; return; }
        IsBusy = true;
        // Maps the display labels in Kinds to stored codes; any unmatched label is sent as izin.
        string kind = SelectedKind switch { "Sakit" => "sakit", "Tugas dinas" => "tugas_dinas", "Lainnya" => "lainnya", _ => "izin" };
        bool ok = await _service.SubmitTeacherLeaveAsync(DateOnly.FromDateTime(LeaveDate), kind, Note.Trim());
        IsBusy = false;
        // The note is cleared only after a successful send, so a failed request keeps the typed
        // text.
        if (ok) { Note = ""; await RefreshAsync(); Message = "Pengajuan terkirim ke TU. Kehadiran berubah setelah disetujui."; }
        else Message = _service.LastError ?? "Pengajuan gagal. Coba lagi.";
    }

    [RelayCommand] private Task ApproveAsync(TeacherLeaveRequest? request) => ReviewAsync(request, true);
    [RelayCommand] private Task RejectAsync(TeacherLeaveRequest? request) => ReviewAsync(request, false);
    /// <summary>
    /// Shared approve/reject path: it confirms with the user, sends the decision, then reloads so
    /// the recap reflects the approved leave.
    /// </summary>
    private async Task ReviewAsync(TeacherLeaveRequest? request, bool approve)
    {
        if (!IsTu || IsBusy || request is null) return;
        var owner = Application.Current.MainWindow;
        var choice = MessageBox.Show(owner, $"{(approve ? "Setujui" : "Tolak")} pengajuan {request.TeacherName} tanggal {request.Date}?", "Konfirmasi pengajuan", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (choice != MessageBoxResult.Yes) return;
        IsBusy = true;
        bool ok = await _service.ReviewTeacherLeaveAsync(request.Id, approve);
        IsBusy = false;
        if (ok) { await RefreshAsync(); Message = "Keputusan tersimpan dan rekap diperbarui."; }
        else Message = _service.LastError ?? "Keputusan gagal disimpan.";
    }

    public SupabaseService CutiService => _service;

    /// <summary>
    /// Returns the Monday strictly after today, so today is never chosen even when today is a
    /// Monday.
    /// </summary>
    private static DateTime NextMonday()
    {
        var date = DateTime.UtcNow.AddHours(8).Date;
        // (8 − weekday) % 7 gives the days to Monday: Sunday 0 gives 1 and Friday 5 gives 3.
        // Monday gives 0, which is replaced by 7.
        int add = (8 - (int)date.DayOfWeek) % 7; return date.AddDays(add > 0 ? add : 7);
    }

    /// <summary>
    /// Previewing needs a full refresh because the plans week is derived from DutyPreviewDate
    /// inside RefreshAsync.
    /// </summary>
    [RelayCommand] private Task PreviewDutyAsync() => RefreshAsync();

    private async Task LoadDutyRotationAsync()
    {
        // Only the rotation with the latest first_rotation is considered.
        var response = await _service.NativeReadAsync("teacher_duty_rotation?select=first_rotation,stopped_from&order=first_rotation.desc&limit=1");
        var item = response.FirstOrDefault();
        var today = DateTime.UtcNow.AddHours(8).Date;
        var stopped = DateTime.TryParse((string?)item?["stopped_from"], out var value) ? value.Date : (DateTime?)null;
        // A rotation counts as active while it has no stop date or its stop date is still after
        // today; stopping today makes it inactive at once.
        HasDutyRotation = item is not null && (stopped is null || stopped > today);
        // Cancelling is offered only before the first rotation date; a rotation that has started
        // can only be stopped.
        CanCancelRotation = HasDutyRotation && DateTime.TryParse((string?)item?["first_rotation"], out var firstRotation) && firstRotation.Date > today;
        RotationSummary = item is null
            ? "Rotasi belum diaktifkan. Kelompok pekan ini menjadi dasar; setiap pekan maju satu hari, Jumat kembali Senin."
            : HasDutyRotation
                ? $"Rotasi otomatis mulai {item["first_rotation"]}, terus berjalan tanpa batas waktu sampai TU menghentikan. Siklus Senin–Jumat; anggota kelompok tetap. Jam khusus per guru tetap mengikuti guru; tanpa jam khusus mengikuti hari tujuan." + (stopped is not null ? $" Berhenti mulai {stopped:dd MMMM yyyy}." : "")
                : $"Rotasi dihentikan mulai {stopped:dd MMMM yyyy}. Hari piket terakhir tetap sebagai jadwal mingguan; TU dapat memulai rotasi lagi.";
    }

    [RelayCommand]
    private async Task StartRotationAsync()
    {
        if (!IsTu || IsBusy || HasDutyRotation) return;
        // The first rotation must be a Monday strictly after today.
        if (RotationStart is not { } value || value.DayOfWeek != DayOfWeek.Monday || value.Date <= DateTime.UtcNow.AddHours(8).Date)
        { Message = "Pilih Senin setelah hari ini."; return; }
        if (MessageBox.Show(Application.Current.MainWindow, $"Mulai rotasi pertama {value:dd MMMM yyyy}? Kelompok Senin pindah Selasa, dan kelompok Jumat pindah Senin. Anggota kelompok tetap. Jadwal sebelumnya dipertahankan.", "Rotasi piket otomatis", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        IsBusy = true;
        // The finally block clears IsBusy before the refresh below; on error the catch returns, so
        // no refresh runs.
        try { await _service.NativeRpcAsync("start_teacher_duty_rotation", new { start = value.ToString("yyyy-MM-dd") }); }
        catch (Exception error) { Message = error.Message; return; }
        finally { IsBusy = false; }
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task CancelRotationAsync()
    {
        // Cancel applies only to an active rotation.
        if (!IsTu || IsBusy || !HasDutyRotation) return;
        if (MessageBox.Show(Application.Current.MainWindow, "Batalkan rotasi yang belum mulai? Jadwal dasar tidak berubah. Rotasi yang sudah berjalan tidak dapat dibatalkan dari sini.", "Batalkan rotasi", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        IsBusy = true;
        try { await _service.NativeRpcAsync("cancel_teacher_duty_rotation", new { }); }
        catch (Exception error) { Message = error.Message; return; }
        finally { IsBusy = false; }
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task StopRotationAsync()
    {
        if (!IsTu || IsBusy || !HasDutyRotation) return;
        // The stop date may be today or later, but not earlier.
        if (RotationStop is not { } value || value.Date < DateTime.UtcNow.AddHours(8).Date)
        { Message = "Pilih tanggal berhenti hari ini atau setelahnya."; return; }
        if (MessageBox.Show(Application.Current.MainWindow, $"Hentikan rotasi mulai {value:dd MMMM yyyy}? Kelompok tetap bersama dan hari piket pada pekan terakhir menjadi jadwal mingguan biasa. Riwayat sebelum tanggal berhenti tetap tersimpan.", "Hentikan rotasi piket", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        IsBusy = true;
        try { await _service.NativeRpcAsync("stop_teacher_duty_rotation", new { from = value.ToString("yyyy-MM-dd") }); }
        catch (Exception error) { Message = error.Message; return; }
        finally { IsBusy = false; }
        await RefreshAsync();
    }

    public SupabaseService DutyService => _service;

    public async Task OpenDutySecondDatesAsync()
    {
        // Needs TU and a selected A/B period; without a period the dialog has nothing to edit.
        if (!IsTu || TaskCalendarPeriodId is not { } id) return;
        var dialog = new Views.DutySecondDateDialog(_service, id);
        // The dialog is owned by the main window only when that window is visible.
        if (Application.Current?.MainWindow is { IsVisible: true } owner) dialog.Owner = owner;
        // Only a confirmed dialog triggers a reload, after which the same period is selected
        // again.
        if (dialog.ShowDialog() != true) return;
        await LoadDutyTaskCalendarAsync();
        await SelectDutyTaskPeriodAsync(id);
    }

    public async Task OpenManualDutyRollAsync()
    {
        // Manual rolling also needs members loaded for the period, since the dialog works on that
        // member list.
        if (!IsTu || TaskCalendarPeriodId is not { } id || TaskCalendarMembers.Count == 0) return;
        var dialog = new Views.DutyRollDialog(_service, id, TaskCalendarMembers);
        if (Application.Current?.MainWindow is { IsVisible: true } owner) dialog.Owner = owner;
        // The dialog can save into another calendar, so the returned SavedCalendarId is selected
        // instead of the old id.
        if (dialog.ShowDialog() is true && dialog.SavedCalendarId is { } saved)
        {
            await LoadDutyTaskCalendarAsync();
            await SelectDutyTaskPeriodAsync(saved);
        }
    }

    private async Task LoadDutyTaskCalendarAsync()
    {
        try
        {
            // Periods are read newest start first; this order matters for the last fallback below.
            var periods = (await _service.NativeReadAsync("teacher_duty_task_calendars?select=id,starts_on,ends_on&order=starts_on.desc"))
                .Select(item => new DutyTaskPeriod((string)item["id"]!, DateOnly.Parse((string)item["starts_on"]!), DateOnly.Parse((string)item["ends_on"]!))).ToArray();
            TaskCalendarPeriods = periods;
            var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(8));
            // Selection order: keep the current period if it still exists, else the one covering
            // today, else the earliest future one, else the newest.
            var chosen = periods.FirstOrDefault(p => p.Id == TaskCalendarPeriodId)
                ?? periods.FirstOrDefault(p => p.Starts <= today && p.Ends >= today)
                ?? periods.OrderBy(p => p.Starts).FirstOrDefault(p => p.Starts > today)
                ?? periods.FirstOrDefault();
            // With no periods, the member list is cleared and a hint replaces it.
            if (chosen is null) { TaskCalendarPeriodId = null; TaskCalendarMembers = Array.Empty<DutyTaskMember>(); TaskCalendarMessage = "Kalender A/B belum aktif. Atur kelompok melalui web TU."; return; }
            await SelectDutyTaskPeriodAsync(chosen.Id);
        }
        catch (Exception error) { TaskCalendarMembers = Array.Empty<DutyTaskMember>(); TaskCalendarMessage = "Gagal memuat kalender piket: " + error.Message; }
    }

    public async Task SelectDutyTaskPeriodAsync(string id)
    {
        // Ids that are not among the loaded periods are ignored, so the previous selection stays.
        if (!TaskCalendarPeriods.Any(p => p.Id == id)) return;
        // Each period load takes a new token; older loads that finish later are discarded below.
        int request = ++_taskPeriodRequest;
        TaskCalendarPeriodId = id;
        // Old members and limits are cleared at once so another period's data is never shown under
        // the new id.
        TaskCalendarMembers = Array.Empty<DutyTaskMember>();
        TaskCalendarLimits = Array.Empty<DutyTaskAttendance>();
        TaskCalendarMessage = "Memuat periode piket…";
        try
        {
            // The attendance RPC is started before the assignment read and awaited after it, so
            // the two calls run concurrently.
            var clocksTask = _service.NativeRpcAsync("teacher_duty_calendar_attendance", new { calendar = id });
            var rows = await _service.NativeReadAsync("teacher_duty_task_assignments?select=teacher_id,group_key,session,first_date,repeat_date,teacher:profiles!teacher_id(full_name)&calendar_id=eq." + id);
            var clocks = await clocksTask;
            if (request != _taskPeriodRequest) return;
            // A response that is not a JSON array gives no limits instead of failing.
            TaskCalendarLimits = ((clocks as JArray) ?? new JArray()).Select(DutyTaskAttendance.Parse).ToArray();
            // A missing teacher name shows as "Guru", and an unparsable repeat date becomes null,
            // meaning the member has only one turn.
            TaskCalendarMembers = rows.Select(r => new DutyTaskMember((string)r["teacher_id"]!, (string?)r["teacher"]?["full_name"] ?? "Guru", (string)r["group_key"]!, (string)r["session"]!, DateOnly.Parse((string)r["first_date"]!), DateOnly.TryParse((string?)r["repeat_date"], out var d) ? d : null)).ToArray();
            TaskCalendarMessage = "Setiap guru mengikuti tanggal kelompoknya. Periode rolling baru berisi dua giliran pada hari berbeda. Jam datang dan pulang mengikuti aturan TU, terpisah dari jam tugas. Format 24 jam, WITA.";
        }
        catch (Exception error)
        {
            // Only the current request may report an error, so a stale failure cannot wipe a newer
            // period.
            if (request == _taskPeriodRequest) { TaskCalendarMembers = Array.Empty<DutyTaskMember>(); TaskCalendarMessage = "Gagal memuat kalender piket: " + error.Message; }
        }
    }

    /// <summary>
    /// Editor state for per-weekday school hours; changing the day or the date reselects the
    /// schedule in force.
    /// </summary>
    [ObservableProperty] private int scheduleDay = 1;
    [ObservableProperty] private DateTime? scheduleFrom = DateTime.UtcNow.AddHours(8).Date;
    [ObservableProperty] private string scheduleStart = "07:00";
    [ObservableProperty] private string scheduleEnd = "14:00";
    [ObservableProperty] private string scheduleSummary = "";
    public ObservableCollection<ScheduleDisplayRow> ScheduleRows { get; } = new();
    /// <summary>
    /// Raw weekday schedule rows, replaced whole on refresh and after each save.
    /// </summary>
    private JArray _weekdaySchedules = new();

    partial void OnScheduleDayChanged(int value) => SelectWeekdaySchedule();
    partial void OnScheduleFromChanged(DateTime? value) => SelectWeekdaySchedule();

    /// <summary>
    /// Latest schedule for SelectedDutyDay whose effective_from is on or before DutyFrom; ISO dates
    /// compare correctly as ordinal strings. A null DutyFrom sorts below every date, so no row
    /// matches and SchoolStartTime is used.
    /// </summary>
    private string DutySchoolStart() => TuAttendanceTools.Clock((string?)_weekdaySchedules.Where(r => (int?)r["weekday"] == SelectedDutyDay && string.CompareOrdinal((string)r["effective_from"]!, DutyFrom?.ToString("yyyy-MM-dd")) <= 0)
        .OrderByDescending(r => (string)r["effective_from"]!).FirstOrDefault()?["check_in_time"], SchoolStartTime);

    /// <summary>
    /// Refreshes the preview, loads the schedule in force for ScheduleDay into the editor, and
    /// rebuilds the table for every weekday as of ScheduleFrom.
    /// </summary>
    private void SelectWeekdaySchedule()
    {
        OnPropertyChanged(nameof(DutyPreview));
        // With no date, the empty string sorts below every stored date, so no schedule matches and
        // the school hours are used.
        var from = ScheduleFrom?.ToString("yyyy-MM-dd") ?? "";
        var config = _weekdaySchedules.Where(r => (int?)r["weekday"] == ScheduleDay && string.CompareOrdinal((string)r["effective_from"]!, from) <= 0)
            .OrderByDescending(r => (string)r["effective_from"]!, StringComparer.Ordinal).FirstOrDefault();
        ScheduleStart = TuAttendanceTools.Clock((string?)config?["check_in_time"], SchoolStartTime); ScheduleEnd = TuAttendanceTools.Clock((string?)config?["check_out_time"], SchoolDeparture);
        ScheduleRows.Clear();
        ScheduleSummary = "Jadwal yang berlaku pada " + (ScheduleFrom?.ToString("dd MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("id-ID")) ?? "tanggal terpilih") + ". Semua jam WITA.";
        foreach (var day in Weekdays)
        {
            var row = _weekdaySchedules.Where(s => (int?)s["weekday"] == day.Code && string.CompareOrdinal((string)s["effective_from"]!, from) <= 0)
                .OrderByDescending(s => (string)s["effective_from"]!).FirstOrDefault();
            // Weekday code 7 is always shown as a weekly holiday. Other days show their latest
            // applicable schedule, or the school hours with a note when none exists.
            ScheduleRows.Add(new(day.Label, day.Code == 7 ? "Libur" : TuAttendanceTools.Clock((string?)row?["check_in_time"], SchoolStartTime), day.Code == 7 ? "—" : TuAttendanceTools.Clock((string?)row?["check_out_time"], SchoolDeparture), day.Code == 7 ? "Libur mingguan" : row is null ? "Mengikuti jam sekolah" : "Berlaku mulai " + (string)row["effective_from"]!));
        }
    }

    [RelayCommand]
    private async Task SaveWeekdayScheduleAsync()
    {
        if (!IsTu || IsBusy) return;
        // Both times must be exact HH:mm and a start date is required; unlike the school clock,
        // departure is not checked against arrival here.
        if (ScheduleFrom is null || !TimeOnly.TryParseExact(ScheduleStart, "HH:mm", out _) || !TimeOnly.TryParseExact(ScheduleEnd, "HH:mm", out _))
        { Message = "Isi tanggal berlaku dan jam datang/pulang (JJ:MM)."; return; }
        IsBusy = true;
        try
        {
            await _service.NativeRpcAsync("save_teacher_weekday_schedule", new { weekday = ScheduleDay, from = ScheduleFrom.Value.ToString("yyyy-MM-dd"), arrival = ScheduleStart, departure = ScheduleEnd });
            // Reloads the schedules rather than patching the array, so the table shows exactly
            // what the server stored.
            _weekdaySchedules = await _service.NativeReadAsync("teacher_weekday_schedules?select=weekday,effective_from,check_in_time,check_out_time");
            SelectWeekdaySchedule();
            Message = "Jadwal harian tersimpan. Batas datang pada catatan yang sudah tersimpan tetap dipertahankan.";
        }
        catch (Exception error) { Message = error.Message; }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// One display line of the weekday schedule table.
    /// </summary>
    public sealed record ScheduleDisplayRow(string Day, string Arrival, string Departure, string Source);
}
