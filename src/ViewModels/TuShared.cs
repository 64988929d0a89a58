/*
 * Defines JSON-mapped records for teacher salary lateness, discipline points, holidays, attendance
 * devices and punches. Each record adds read-only display text computed from its deserialized
 * fields, with times shown at a fixed +8 hour offset. TuDashboardViewModel fills its dashboard by
 * running six count queries in parallel. Each query publishes either a number or "—" into its own
 * observable property, and one rule row then picks the status message. TuAttendanceLine holds one
 * editable attendance row whose Status string drives four option flags and a changed flag measured
 * against SavedStatus.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using SolleDex.Constants;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;

namespace SolleDex.ViewModels;

public sealed class TeacherSalaryRecap
{
    [JsonProperty("teacher_id")] public Guid TeacherId { get; set; }
    [JsonProperty("machine_number")] public string? Pin { get; set; }
    [JsonProperty("full_name")] public string Name { get; set; } = "";
    [JsonProperty("hadir")] public int Present { get; set; }
    [JsonProperty("tidak_hadir")] public int Absent { get; set; }
    [JsonProperty("terlambat_hari")] public int LateDays { get; set; }
    [JsonProperty("menit_terlambat")] public int SalaryMinutes { get; set; }
    public string LateText => $"{LateDays} hari · {SalaryMinutes} menit";
    public string TotalText => $"Total keterlambatan untuk gaji: {SalaryMinutes} menit (setelah 07.30 WITA, maksimal 6 menit per tanggal; terlambat piket tidak dihitung).";
}

public sealed class TeacherSalaryDay
{
    [JsonProperty("date")] public string Date { get; set; } = "";
    [JsonProperty("check_in")] public DateTimeOffset? CheckIn { get; set; }
    [JsonProperty("arrival_limit")] public string? Arrival { get; set; }
    [JsonProperty("hadir")] public int Present { get; set; }
    [JsonProperty("tidak_hadir")] public int Absent { get; set; }
    [JsonProperty("menit_asli")] public int ActualMinutes { get; set; }
    [JsonProperty("menit_gaji")] public int SalaryMinutes { get; set; }
    [JsonProperty("status")] public string AttendanceStatus { get; set; } = "";
    /// <summary>
    /// The "cuti" and "tugas_dinas" statuses override the counts. Otherwise Present is checked
    /// before Absent, so a day with both above zero shows "Hadir", and a day with both at zero
    /// shows "Belum tercatat".
    /// </summary>
    public string Status => AttendanceStatus switch
    {
        "cuti" => "Cuti (hadir)",
        "tugas_dinas" => "Tugas dinas (hadir)",
        _ => Present > 0 ? "Hadir" : Absent > 0 ? "Tidak hadir" : "Belum tercatat"
    };
    /// <summary>
    /// Keeps the first five characters of the arrival limit, so "07:30:00" becomes "07:30". A null
    /// value or one shorter than five characters shows "—".
    /// </summary>
    public string ArrivalText => Arrival is { Length: >= 5 } time ? time[..5] : "—";
    /// <summary>
    /// Shifts the stored instant to +8 hours before formatting, so 23:15 UTC on one day shows as
    /// 07:15.
    /// </summary>
    public string CheckInText => CheckIn?.ToOffset(TimeSpan.FromHours(8)).ToString("HH:mm") ?? "—";
}
public sealed class TeacherDisciplineRecap
{
    [JsonProperty("teacher_id")] public Guid TeacherId { get; set; }
    [JsonProperty("machine_number")] public string? Pin { get; set; }
    [JsonProperty("full_name")] public string Name { get; set; } = "";
    [JsonProperty("grade")] public string Grade { get; set; } = "";
    [JsonProperty("hadir")] public int Present { get; set; }
    [JsonProperty("izin")] public int Leave { get; set; }
    [JsonProperty("sakit")] public int Sick { get; set; }
    [JsonProperty("alpha")] public int Absent { get; set; }
    [JsonProperty("terlambat")] public int Late { get; set; }
    [JsonProperty("terlambat_gaji")] public int SalaryLate { get; set; }
    [JsonProperty("tidak_piket")] public int MissedDuty { get; set; }
    [JsonProperty("tidak_absen_pulang")] public int MissingCheckout { get; set; }
    [JsonProperty("pulang_cepat")] public int EarlyDeparture { get; set; }
    [JsonProperty("pengurangan")] public int Deduction { get; set; }
    [JsonProperty("poin")] public int Points { get; set; }
    public string ScoreFormula => $"100 poin − {Deduction} poin = {Points} poin";
    /// <summary>
    /// Alpha, izin and sakit are merged into one count, and PointBreakdown charges 10 points for
    /// each of those days.
    /// </summary>
    public int TotalAbsent => Absent + Leave + Sick;
    /// <summary>
    /// Penalties here are recomputed from the individual counts, while Deduction and Points are
    /// taken as deserialized. For example, 2 absent days and 1 late day show −20 and −5.
    /// </summary>
    public string PointBreakdown => $"Tidak hadir (alpha, izin, sakit): {TotalAbsent} hari × 10 = −{TotalAbsent * 10} poin\nKeterlambatan: {Late} hari × 5 = −{Late * 5} poin\nTidak piket: {MissedDuty} hari × 5 = −{MissedDuty * 5} poin\nPulang cepat: {EarlyDeparture} hari × 5 = −{EarlyDeparture * 5} poin\nLupa absen pulang: {MissingCheckout} hari × 5 = −{MissingCheckout * 5} poin";
}
public sealed class TeacherAttendanceHoliday
{
    [JsonProperty("date")] public string Date { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
}
public sealed class TuStudentDevice
{
    [JsonProperty("id")] public Guid Id { get; set; }
    [JsonProperty("serial_number")] public string Serial { get; set; } = "";
    [JsonProperty("class_room_id")] public Guid? RoomId { get; set; }
    /// <summary>
    /// Label shows "Siswa" only when Audience is exactly "siswa". Any other value, including the
    /// default, shows "Guru".
    /// </summary>
    [JsonProperty("audience")] public string Audience { get; set; } = "guru";
    [JsonProperty("place_name")] public string PlaceName { get; set; } = "";
    [JsonProperty("last_seen_at")] public DateTimeOffset? LastSeen { get; set; }
    public string Label => $"{Serial} · {(Audience == "siswa" ? "Siswa" : "Guru")} · {PlaceName}";
    /// <summary>
    /// A device with no LastSeen value shows "Belum terhubung" instead of a time.
    /// </summary>
    public string LastSeenText => LastSeen?.ToOffset(TimeSpan.FromHours(8)).ToString("dd MMM yyyy HH:mm") ?? "Belum terhubung";
}

public sealed class TuStudentPunch
{
    [JsonProperty("id")] public Guid Id { get; set; }
    [JsonProperty("device_id")] public Guid DeviceId { get; set; }
    [JsonProperty("pin")] public string Pin { get; set; } = "";
    [JsonProperty("punched_at")] public DateTimeOffset Time { get; set; }
    public string TimeText => Time.ToOffset(TimeSpan.FromHours(8)).ToString("dd MMM yyyy HH:mm");
}

public partial class TuDashboardViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    /// <summary>
    /// Re-entry guard for InitializeAsync. It is cleared in the finally block so that a failed load
    /// does not block later refreshes.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private string _totalGuru = "—";
    [ObservableProperty] private string _totalSiswa = "—";
    [ObservableProperty] private string _totalKelas = "—";
    [ObservableProperty] private string _statusMessage = "Memuat ringkasan…";
    [ObservableProperty] private string _studentToday = "—";
    [ObservableProperty] private string _employeeToday = "—";
    [ObservableProperty] private string _tappedToday = "—";

    /// <summary>
    /// Flattens every TuMenu group into one sequence and drops items routed to "/tu".
    /// </summary>
    public IEnumerable<MenuItem> WorkMenus => MenuConstants.TuMenu.SelectMany(group => group.Items).Where(item => item.Route != "/tu");
    public string Greeting => "Assalamu’alaikum, Tata Usaha";
    /// <summary>
    /// Computed on each read from UTC plus 8 hours using the id-ID culture, so day and month names
    /// come out in Indonesian. InitializeAsync raises a change for it so a refresh picks up a new
    /// day.
    /// </summary>
    public string DateLabel => DateTime.UtcNow.AddHours(8).ToString("dddd, dd MMMM yyyy", CultureInfo.GetCultureInfo("id-ID"));
    /// <summary>
    /// Groups whose only items route to "/tu" are omitted. The remaining groups are rebuilt with
    /// just their non-"/tu" items.
    /// </summary>
    public IEnumerable<MenuGroup> WorkGroups => MenuConstants.TuMenu
        .Where(group => group.Items.Any(item => item.Route != "/tu"))
        .Select(group => new MenuGroup(group.Label, [.. group.Items.Where(item => item.Route != "/tu")]));

    public TuDashboardViewModel(SupabaseService supabaseService)
    {
        _supabaseService = supabaseService;
    }

    [RelayCommand]
    private Task RefreshAsync() => InitializeAsync();

    public async Task InitializeAsync()
    {
        // A second call made while a load is running returns at once and does not wait for the
        // first load to finish.
        if (_loading) return;
        _loading = true;
        StatusMessage = "Memuat ringkasan…";
        // A concurrent queue is used because the parallel Count tasks can record failures at the
        // same time.
        var errors = new ConcurrentQueue<string>();
        try
        {
            // The date filter uses the +8 hour calendar day, so before 16:00 UTC it matches the
            // same UTC date.
            var today = DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd");
            // Each query contains its own failure by publishing "—" and queuing the message. A
            // single failing count therefore never faults WhenAll or blanks the other counts.
            async Task Count(string resource, Action<string> publish)
            {
                try { publish((await _supabaseService.NativeCountAsync(resource)).ToString()); }
                catch (Exception exception) { publish("—"); errors.Enqueue(exception.Message); }
            }
            await Task.WhenAll(
                Count("profiles?role=in.(guru,guru_pendamping,kepala_sekolah,staf_sekolah)&account_deleted_at=is.null&select=id", s => TotalGuru = s),
                Count("profiles?role=eq.siswa&select=id", s => TotalSiswa = s),
                Count("class_rooms?select=id", s => TotalKelas = s),
                Count($"attendance?select=id&date=eq.{today}&class_subject_id=is.null", s => StudentToday = s),
                Count($"teacher_attendance?select=id&date=eq.{today}", s => EmployeeToday = s),
                Count($"teacher_attendance?select=id&date=eq.{today}&check_in=not.is.null", s => TappedToday = s));
            // The rule row is read after all counts. If this read throws, the outer catch replaces
            // the message with the exception text, and the counts already published stay as they
            // are.
            var rule = (await _supabaseService.NativeReadAsync("teacher_attendance_rules?select=enabled&id=eq.1")).FirstOrDefault();
            // Count errors take priority, and only the first queued message is shown. Otherwise
            // only an "enabled" value of true selects the active text. False, null or a missing
            // row all select the not-yet-active text.
            StatusMessage = errors.Count > 0 ? "Sebagian ringkasan belum dimuat. " + errors.First() : (bool?)rule?["enabled"] == true ? "Kehadiran guru dari mesin sidik jari masuk ke sini. Izin, sakit, dan alpha dicatat di Absensi Guru." : "Absensi guru belum berlaku. Nyalakan lewat menu Status Absensi Guru saat fitur siap dipakai.";
            // DateLabel has no backing field, so it must be raised by hand here for bindings to
            // re-read it.
            OnPropertyChanged(nameof(DateLabel));
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            _loading = false;
        }
    }
}

public partial class TuAttendanceLine : ObservableObject
{
    [ObservableProperty] private bool _isSelectedForManual;
    public Guid? RecordId { get; set; }
    public bool IsCuti { get; set; }
    /// <summary>
    /// Rows marked as cuti expose CanChangeStatus as false so their status cannot be edited.
    /// </summary>
    public bool CanChangeStatus => !IsCuti;
    public Guid TargetId { get; set; }
    public Guid? StudentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string Pin { get; set; } = "";
    public string SavedPin { get; set; } = "";
    public string CheckInText { get; set; } = "—";
    public string CheckOutText { get; set; } = "—";
    public string ArrivalText { get; set; } = "—";
    public string DepartureText { get; set; } = "—";
    public string DelayText { get; set; } = "—";
    [ObservableProperty] private string _status = "hadir";
    public string? SavedStatus { get; set; }
    public bool IsChanged { get; set; }
    /// <summary>
    /// Assigning false to any of these four flags is ignored. Unchecking one option leaves Status
    /// as it is until another option is set to true.
    /// </summary>
    public bool IsHadir { get => Status == "hadir"; set { if (value) Status = "hadir"; } }
    public bool IsSakit { get => Status == "sakit"; set { if (value) Status = "sakit"; } }
    public bool IsIzin { get => Status == "izin"; set { if (value) Status = "izin"; } }
    public bool IsAlpha { get => Status == "alpha"; set { if (value) Status = "alpha"; } }
    public IReadOnlyList<AttendanceStatusOption> StatusOptions => AttendanceStatusOption.All;

    partial void OnStatusChanged(string value)
    {
        // A row that has never been saved (SavedStatus null) counts as changed on any edit.
        // Setting the status back to the saved value clears the flag. This runs only when Status
        // actually changes, so the initial "hadir" default does not mark the row.
        IsChanged = SavedStatus == null || value != SavedStatus;
        // All four flags are raised because one Status change can flip two of them at once: the
        // old option turns off and the new one turns on.
        OnPropertyChanged(nameof(IsHadir));
        OnPropertyChanged(nameof(IsSakit));
        OnPropertyChanged(nameof(IsIzin));
        OnPropertyChanged(nameof(IsAlpha));
    }
}
