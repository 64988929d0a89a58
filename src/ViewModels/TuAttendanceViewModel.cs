/*
 * Runs one attendance screen in two modes chosen by Kind: a student class roll, or a
 * teacher-and-staff day sheet with monthly discipline and salary recaps. It fetches rows through
 * the shared service and lets the user edit statuses, machine PINs, manual clock times, device
 * placement, holidays and leave decisions. Setting SelectedDate, SelectedClass or
 * SelectedStudentDevice starts a reload through the generated change hooks; `_suspendReload`
 * silences those hooks while the code sets them itself. Each async loader takes an incremented
 * request counter and discards its result if a newer request has started. Commands require
 * CanEdit, hold IsSaving around server calls, then reload.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;

namespace SolleDex.ViewModels;

public partial class TuAttendanceViewModel : ObservableObject
{
    /// <summary>
    /// Picks the teacher tab: 0 is the daily sheet, 1 the recap, 3 holidays, and
    /// AbsensiWorkspace.Perizinan the leave list. OnTeacherWorkspaceChanged re-raises every Show*
    /// flag and Subtitle, because none of them are generated properties.
    /// </summary>
    [ObservableProperty]
    private int _teacherWorkspace;
    /// <summary>
    /// Student mode always shows the daily grid, whatever workspace value is set.
    /// </summary>
    public bool ShowAttendanceDaily => IsSiswa || TeacherWorkspace == 0;
    public bool ShowTeacherDaily => IsGuru && TeacherWorkspace == 0;
    public bool ShowTeacherRecap => IsGuru && TeacherWorkspace == 1;
    public bool ShowTeacherLeaves => IsGuru && TeacherWorkspace == AbsensiWorkspace.Perizinan;
    public bool ShowTeacherHolidays => IsGuru && TeacherWorkspace == 3;
    private readonly SupabaseService _service;
    /// <summary>
    /// Set while this class assigns SelectedDate, SelectedClass or SelectedStudentDevice itself, so
    /// their change hooks skip the reload they would otherwise start.
    /// </summary>
    private bool _suspendReload;
    /// <summary>
    /// Incremented by every LoadRowsAsync call. A load applies its rows, messages and IsLoading
    /// reset only while its captured value still equals this field.
    /// </summary>
    private int _loadRequest;
    /// <summary>
    /// Date and class that Lines currently belong to. Lines is cleared at once only when this key
    /// changes, so a same-day reload such as a poll keeps the old rows visible until new ones
    /// arrive.
    /// </summary>
    private DateOnly? _rowsDate;
    private Guid? _rowsClassId;

    [ObservableProperty]
    private DateTime? _selectedDate = DateTime.UtcNow.AddHours(8).Date;

    [ObservableProperty]
    private ClassRoom? _selectedClass;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private DateTime? _recapFrom = new(DateTime.UtcNow.AddHours(8).Year, DateTime.UtcNow.AddHours(8).Month, 1);

    [ObservableProperty]
    private DateTime? _recapTo = DateTime.UtcNow.AddHours(8).Date;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string _dailySummary = "";

    /// <summary>
    /// Only the year and month are read. The change hook clears all monthly data and reloads the
    /// teacher recap.
    /// </summary>
    [ObservableProperty]
    private DateTime? _exportMonth = DateTime.UtcNow.AddHours(8).Date;

    /// <summary>
    /// These four counts are filled only by LoadEmployeeRowsAsync and are zeroed on holidays.
    /// </summary>
    [ObservableProperty]
    private int _tappedCount;

    [ObservableProperty]
    private int _lateCount;

    [ObservableProperty]
    private int _leaveCount;

    [ObservableProperty]
    private int _absentCount;

    [ObservableProperty]
    private string _loadedAt = "Belum memuat data server.";

    /// <summary>
    /// Holds the typed clock time for both arrival and departure mode; switching mode clears it.
    /// </summary>
    [ObservableProperty]
    private string _manualArrivalTime = "";

    [ObservableProperty]
    private string _manualArrivalReason = "";

    [ObservableProperty]
    private bool _manualArrivalOverwrite;

    /// <summary>
    /// Switches the manual section between recording arrivals and departures. The three label
    /// properties are notified because they are computed from this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ManualClockLabel))]
    [NotifyPropertyChangedFor(nameof(ManualActionLabel))]
    [NotifyPropertyChangedFor(nameof(ManualOverwriteLabel))]
    private bool _manualDeparture;

    [ObservableProperty]
    private TuStudentDevice? _selectedStudentDevice;

    [ObservableProperty]
    private string _deviceAudience = "siswa";

    [ObservableProperty]
    private string _devicePlace = "Gedung";

    [ObservableProperty]
    private string _devicePlaceName = "";

    [ObservableProperty]
    private ClassRoom? _deviceClass;

    /// <summary>
    /// The student and the unmatched punch chosen here are joined by LinkStudentPunchAsync.
    /// </summary>
    [ObservableProperty]
    private Profile? _selectedPinStudent;

    [ObservableProperty]
    private TuStudentPunch? _selectedStudentPunch;

    [ObservableProperty]
    private string _machineMessage = "Pilih mesin siswa untuk mengisi nomor pengguna.";

    /// <summary>
    /// Request counter for LoadStudentMachinesAsync, so an older device or punch fetch cannot
    /// overwrite a newer one.
    /// </summary>
    private int _machineRequest;

    [ObservableProperty]
    private DateTime? _holidayDate = DateTime.UtcNow.AddHours(8).Date;

    [ObservableProperty]
    private string _holidayName = "";

    /// <summary>
    /// Set by LoadEmployeeRowsAsync for Sundays and listed holidays; SaveAsync refuses teacher
    /// saves while it is true.
    /// </summary>
    [ObservableProperty]
    private bool _isTeacherHoliday;

    [ObservableProperty]
    private TeacherDisciplineRecap? _selectedDiscipline;
    /// <summary>
    /// Request counter for daily score details; OnSelectedDisciplineChanged also bumps it to cancel
    /// an in-flight load.
    /// </summary>
    private int _scoreDetailsRequest;
    /// <summary>
    /// Teacher and month currently being fetched, used to skip a duplicate request for the same
    /// pair.
    /// </summary>
    private (Guid Teacher, DateOnly Month)? _loadingScore;

    [ObservableProperty]
    private string _scoreDetailsMessage = "Pilih Lihat rincian pada nama guru untuk membuka catatan harian.";

    [ObservableProperty]
    private bool _isScoreDetailsLoading;
    /// <summary>
    /// Prevents a timer-driven recap poll from starting while the previous one is still awaiting.
    /// </summary>
    private bool _recapPolling;
    /// <summary>
    /// Incremented by LoadTeacherRecapAsync and OnExportMonthChanged; a recap response is applied
    /// only if the value is unchanged.
    /// </summary>
    private int _monthlyRequest;
    [ObservableProperty]
    private TeacherSalaryRecap? _selectedSalary;
    [ObservableProperty]
    private string _salaryMessage = "Pilih baris guru untuk melihat rincian menit per tanggal.";
    /// <summary>
    /// 0 shows the discipline details panel through ShowDisciplineRecapDetails.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDisciplineRecapDetails))]
    private int _teacherRecapMode;
    public bool ShowDisciplineRecapDetails => TeacherRecapMode == 0;
    /// <summary>
    /// Request counter for salary day details, bumped on every salary selection change including a
    /// change to null.
    /// </summary>
    private int _salaryDetailsRequest;

    public SupabaseService CutiService => _service;
    public TuAttendanceKind Kind { get; }
    public bool IsSiswa => Kind == TuAttendanceKind.Siswa;
    public bool IsGuru => !IsSiswa;
    /// <summary>
    /// True only when the signed-in user's role is Tu; it gates the student machine tools.
    /// </summary>
    public bool IsTuPortal => _service.CurrentUser?.Role == UserRole.Tu;
    public bool ShowStudentMachines => IsTuPortal && IsSiswa;
    /// <summary>
    /// Both inputs raise a change for CanEdit in their hooks, so bound buttons re-evaluate whenever
    /// a load or save starts or ends.
    /// </summary>
    public bool CanEdit => !IsSaving && !IsLoading;
    public string Title => IsSiswa ? "Absensi Siswa" : "Absensi Guru & Staf";
    /// <summary>
    /// Student text depends on the portal role. Teacher text follows the workspace, with every
    /// value other than 1, Perizinan and 3 falling back to the daily text.
    /// </summary>
    public string Subtitle => IsSiswa
        ? IsTuPortal
            ? "Pilih kelas. Nama siswa, jam tap dan keterangan absensi hari itu muncul pada daftar."
            : "Absen guru kelas dan guru pendamping. Rekap semester otomatis mengisi kehadiran pada raport draf."
        : TeacherWorkspace switch
        {
            1 => "Pilih bulan, lalu buka rincian guru untuk melihat poin, jam masuk dan pulang, serta catatan per tanggal.",
            AbsensiWorkspace.Perizinan => "Tinjau dan putuskan pengajuan izin guru dan staf.",
            3 => "Atur hari libur yang dikecualikan dari perhitungan kehadiran.",
            _ => "Pilih tanggal dan catat Hadir, Izin, Sakit, atau Alpha secara manual saat listrik padam atau mesin bermasalah. Penyimpanan membutuhkan internet."
        };

    public ObservableCollection<ClassRoom> Classes { get; } = new();
    public ObservableCollection<TuAttendanceLine> Lines { get; } = new();
    public ObservableCollection<StudentAttendanceRecap> Recap { get; } = new();

    [RelayCommand]
    private void MarkAllPresent()
    {
        if (!IsSiswa || !CanEdit)
        {
            return;
        }

        foreach (TuAttendanceLine line in Lines)
        {
            line.Status = "hadir";
        }

        StatusMessage = "Semua siswa dipilih hadir. Pilih Simpan untuk mencatat kehadiran.";
    }

    [RelayCommand]
    private async Task LoadRecapAsync()
    {
        if (SelectedClass is null || RecapFrom is null || RecapTo is null || IsSaving || IsLoading)
        {
            return;
        }

        // Compares dates only. From 10 and To 5 of the same month gives the message and no server
        // call; equal dates are allowed.
        if (RecapFrom.Value.Date > RecapTo.Value.Date)
        {
            StatusMessage = "Tanggal akhir harus sama atau setelah tanggal awal.";
            return;
        }

        IsLoading = true;
        Recap.Clear();
        try
        {
            foreach (StudentAttendanceRecap row in await _service.GetStudentAttendanceRecapAsync(
                         SelectedClass.Id,
                         DateOnly.FromDateTime(RecapFrom.Value),
                         DateOnly.FromDateTime(RecapTo.Value)))
            {
                Recap.Add(row);
            }

            StatusMessage = "Rekap menghitung hari yang sudah dicatat. Raport mengikuti periode semester sekolah.";
        }
        catch (Exception exc)
        {
            StatusMessage = exc.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// FilteredLines is the default collection view over Lines. Its filter joins name, detail and
    /// PIN with spaces and looks for the trimmed search text, ignoring case. For example, a search
    /// of " 12 " matches a line whose PIN is 123.
    /// </summary>
    public TuAttendanceViewModel(SupabaseService service, TuAttendanceKind kind)
    {
        _service = service;
        Kind = kind;
        FilteredLines = CollectionViewSource.GetDefaultView(Lines);
        FilteredLines.Filter = row => row is TuAttendanceLine line
            && (string.IsNullOrWhiteSpace(SearchText)
                || (line.Name + " " + line.Detail + " " + line.Pin).Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    partial void OnTeacherWorkspaceChanged(int value)
    {
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(ShowAttendanceDaily));
        OnPropertyChanged(nameof(ShowTeacherDaily));
        OnPropertyChanged(nameof(ShowTeacherRecap));
        OnPropertyChanged(nameof(ShowTeacherLeaves));
        OnPropertyChanged(nameof(ShowTeacherHolidays));
    }

    /// <summary>
    /// User date changes reload rows; assignments made under `_suspendReload` do not.
    /// </summary>
    partial void OnSelectedDateChanged(DateTime? value)
    {
        if (_suspendReload)
        {
            return;
        }

        _ = LoadSelectedDateAsync();
    }

    /// <summary>
    /// Remembers the date before loading rows, so machine data is fetched only if the user has not
    /// picked yet another date meanwhile.
    /// </summary>
    private async Task LoadSelectedDateAsync()
    {
        DateTime? selected = SelectedDate;
        await LoadRowsAsync();
        if (ShowStudentMachines && selected == SelectedDate)
        {
            await LoadStudentMachinesAsync();
        }
    }

    /// <summary>
    /// Only the student roll depends on the class; teacher rows are loaded by date alone.
    /// </summary>
    partial void OnSelectedClassChanged(ClassRoom? value)
    {
        if (!_suspendReload && IsSiswa)
        {
            _ = LoadRowsAsync();
        }
    }

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(CanEdit));
    partial void OnIsSavingChanged(bool value) => OnPropertyChanged(nameof(CanEdit));

    /// <summary>
    /// Any change to the recap range drops the old recap rather than showing counts for a different
    /// period.
    /// </summary>
    partial void OnRecapFromChanged(DateTime? value) => Recap.Clear();
    partial void OnRecapToChanged(DateTime? value) => Recap.Clear();

    /// <summary>
    /// Re-evaluates the filter from the constructor against the new text.
    /// </summary>
    partial void OnSearchTextChanged(string value) => FilteredLines.Refresh();

    partial void OnExportMonthChanged(DateTime? value)
    {
        // Bumping the counter makes any recap response still in flight for the previous month
        // discard itself.
        _monthlyRequest++;
        // Clearing both selections runs their change hooks, which reset details messages and
        // cancel their own pending loads.
        SelectedDiscipline = null;
        SelectedSalary = null;
        SalaryMonthlyRecap.Clear();
        TeacherScoreDays.Clear();
        TeacherMonthlyRecap.Clear();
        if (IsGuru && value is not null)
        {
            _ = LoadTeacherRecapAsync();
        }
    }

    partial void OnManualDepartureChanged(bool value)
    {
        // A time typed for arrivals should not carry over into departure mode, and the reverse.
        ManualArrivalTime = "";
        ManualArrivalOverwrite = false;
    }

    partial void OnSelectedStudentDeviceChanged(TuStudentDevice? value)
    {
        // Copies the device into the editor fields. A device with a RoomId is shown as placed in a
        // class, one without as placed in a building. With a null device, the fields fall back to
        // "siswa" and a building with an empty name.
        DeviceAudience = value?.Audience ?? "siswa";
        DevicePlaceName = value?.PlaceName ?? "";
        DeviceClass = Classes.FirstOrDefault(c => c.Id == value?.RoomId);
        DevicePlace = value?.RoomId is not null ? "Kelas" : "Gedung";
        // CanSaveStudentPin depends on the selected device's audience, so its bindings must be
        // told.
        OnPropertyChanged(nameof(CanSaveStudentPin));
        // The PIN column of the student roll comes from the selected device, so the roll is
        // reloaded for it.
        if (!_suspendReload && IsSiswa && SelectedClass is not null)
        {
            _ = LoadRowsAsync();
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Asks for confirmation only when a line has an unsaved status or an edited PIN; declining
        // keeps the edits.
        if (Lines.Any(l => l.IsChanged || l.Pin != l.SavedPin) && MessageBox.Show(
            Application.Current.MainWindow,
            "Muat ulang dan abaikan perubahan yang belum disimpan?",
            "Muat ulang absensi",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        await LoadRowsAsync();
    }

    public Task PollRefreshAsync()
    {
        // Returns without loading for student mode, during a load or save, when offline, or while
        // any line has unsaved edits, so a poll never discards user input.
        if (!IsGuru || !CanEdit || !_service.IsOnline || Lines.Any(l => l.IsChanged || l.Pin != l.SavedPin))
        {
            return Task.CompletedTask;
        }

        return LoadRowsAsync();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsSaving || IsLoading || Lines.Count == 0 || SelectedDate is null)
        {
            return;
        }

        if (IsGuru && IsTeacherHoliday)
        {
            StatusMessage = "Tanggal ini libur dan tidak termasuk perhitungan absensi guru.";
            return;
        }

        // Picks lines marked changed that are not leave rows. In student mode a line must also
        // differ from its saved status, so changing hadir to sakit and back to hadir saves
        // nothing.
        List<TuAttendanceLine> changes = Lines
            .Where(line => line.IsChanged && !line.IsCuti && (!IsSiswa || line.Status != line.SavedStatus))
            .ToList();
        if (changes.Count == 0)
        {
            StatusMessage = IsSiswa
                ? "Tidak ada perubahan absen siswa untuk disimpan."
                : "Pilih status guru yang ingin dicatat secara manual.";
            return;
        }

        IsSaving = true;
        StatusMessage = "Menyimpan…";
        try
        {
            DateOnly date = DateOnly.FromDateTime(SelectedDate.Value);
            if (IsSiswa)
            {
                // Lines whose status is empty are left out of the payload, yet the loop below
                // still marks every changed line as saved.
                var markedRows = changes
                    .Where(l => !string.IsNullOrEmpty(l.Status))
                    .Select(l => new StudentAttendanceRow { MemberId = l.TargetId, Status = l.Status })
                    .ToList();
                await _service.SaveStudentRollAsync(SelectedClass!.Id, date, markedRows);
                foreach (TuAttendanceLine row in changes)
                {
                    row.SavedStatus = row.Status;
                    row.IsChanged = false;
                }
                // Saved statuses change the counts, so the old recap is dropped.
                Recap.Clear();
                StatusMessage = "Absen tersimpan. Rekap otomatis digunakan pada raport draf.";
                return;
            }

            // Teacher lines are saved one request at a time. A null result throws with the
            // service's LastError, leaving lines saved earlier updated and the rest still marked
            // changed.
            foreach (TuAttendanceLine line in changes)
            {
                Guid? saved = IsSiswa
                    ? await _service.SaveStudentAttendanceAsync(line.TargetId, line.RecordId, date, line.Status)
                    : await _service.SaveTeacherAttendanceAsync(line.TargetId, line.RecordId, date, line.Status);
                if (saved is null)
                {
                    throw new InvalidOperationException(_service.LastError ?? "Gagal menyimpan absensi.");
                }
                line.RecordId = saved;
                line.IsChanged = false;
            }

            // The reload sets its own status text, so the success message is written after it to
            // stay visible.
            await LoadRowsAsync();
            StatusMessage = $"Absensi {date:dd MMM yyyy} tersimpan untuk {changes.Count} orang.";
        }
        catch (Exception exc)
        {
            StatusMessage = exc.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Silences change hooks while the date and first class are set, so startup performs exactly
    /// one row load below instead of several racing ones.
    /// </summary>
    public async Task InitializeAsync()
    {
        _suspendReload = true;
        try
        {
            // Only fills a missing date, using the machine's local date rather than the UTC+8
            // default used by the field initializer.
            SelectedDate ??= DateTime.Today;
            // Classes are fetched once and sorted by name; later calls reuse the list.
            if (IsSiswa && Classes.Count == 0)
            {
                var classes = await _service.GetStudentAttendanceClassesAsync();
                Classes.Clear();
                foreach (ClassRoom room in classes.OrderBy(room => room.Name))
                {
                    Classes.Add(room);
                }
                SelectedClass = Classes.FirstOrDefault();
            }
        }
        catch (Exception exc)
        {
            // On failure, no rows or recap are loaded and the error is left as the status.
            StatusMessage = exc.Message;
            return;
        }
        finally
        {
            _suspendReload = false;
        }

        await LoadRowsAsync();
        if (IsGuru)
        {
            await LoadTeacherRecapAsync();
        }
        if (ShowStudentMachines)
        {
            await LoadStudentMachinesAsync();
        }
    }

    /// <summary>
    /// Loads either the class roll or the teacher day sheet for SelectedDate. Without a date it
    /// does nothing; in student mode without a class it empties the list.
    /// </summary>
    private async Task LoadRowsAsync()
    {
        if (SelectedDate is null)
        {
            return;
        }
        if (IsSiswa && SelectedClass is null)
        {
            Lines.Clear();
            StatusMessage = "Belum ada kelas.";
            return;
        }

        // Captures the request number and the date/class key before any await; both decide later
        // whether this result may still be applied.
        int request = ++_loadRequest;
        DateOnly date = DateOnly.FromDateTime(SelectedDate.Value);
        var roomId = SelectedClass?.Id;
        if (_rowsDate != date || _rowsClassId != roomId)
        {
            Lines.Clear();
        }
        _rowsDate = date;
        _rowsClassId = roomId;
        IsLoading = true;
        StatusMessage = "Memuat absensi…";
        try
        {
            if (IsSiswa)
            {
                // Reads the roll and this day's marks. The marks query is skipped when the class
                // is empty, and it is limited to whole-day entries whose class_subject_id is null.
                var members = await _service.GetStudentRollAsync(SelectedClass!.Id, date);
                var marks = members.Count == 0
                    ? new JArray()
                    : await _service.NativeReadAllAsync(
                        $"attendance?select=id,class_member_id,status,check_in,source&date=eq.{date:yyyy-MM-dd}"
                        + $"&class_subject_id=is.null&class_member_id=in.({string.Join(",", members.Select(m => m.MemberId))})"
                        + "&order=id");
                // PINs are read only for a device whose audience is students; otherwise every line
                // gets an empty PIN.
                var device = SelectedStudentDevice;
                var pins = device is not null && device.Audience == "siswa"
                    ? await _service.NativeReadAllAsync($"student_device_pins?select=student_id,pin&device_id=eq.{device.Id}&order=student_id")
                    : new JArray();
                // A newer load started while this one awaited, so its rows are dropped.
                if (request != _loadRequest)
                {
                    return;
                }
                Lines.Clear();
                Recap.Clear();
                foreach (var member in members)
                {
                    // Each member is matched to its mark by class member id. Status and
                    // SavedStatus come from the mark, then from the roll's own status, then empty;
                    // because both are identical, new lines start unchanged. RecordId stays null
                    // when no mark exists.
                    Lines.Add(new TuAttendanceLine
                    {
                        TargetId = member.MemberId,
                        StudentId = member.StudentId,
                        RecordId = (Guid?)marks.FirstOrDefault(m => (string?)m["class_member_id"] == member.MemberId.ToString())?["id"],
                        Pin = (string?)pins.FirstOrDefault(p => (string?)p["student_id"] == member.StudentId.ToString())?["pin"] ?? "",
                        SavedPin = (string?)pins.FirstOrDefault(p => (string?)p["student_id"] == member.StudentId.ToString())?["pin"] ?? "",
                        CheckInText = TuAttendanceTools.Stamp(marks.FirstOrDefault(m => (string?)m["class_member_id"] == member.MemberId.ToString())?["check_in"]),
                        Name = member.FullName,
                        Detail = member.Nisn ?? string.Empty,
                        Status = (string?)marks.FirstOrDefault(m => (string?)m["class_member_id"] == member.MemberId.ToString())?["status"] ?? member.Status ?? "",
                        IsChanged = false,
                        SavedStatus = (string?)marks.FirstOrDefault(m => (string?)m["class_member_id"] == member.MemberId.ToString())?["status"] ?? member.Status ?? ""
                    });
                }
            }
            else
            {
                // The teacher path sets its own rows and messages and returns. The finally block
                // still resets IsLoading if this request is current.
                await LoadEmployeeRowsAsync(date, request);
                return;
            }

            if (Lines.Count == 0)
            {
                StatusMessage = IsSiswa ? "Kelas ini belum memiliki siswa." : "Belum ada akun guru.";
            }
            else
            {
                StatusMessage = IsSiswa
                    ? "Pilih Hadir, Sakit, Izin, atau Tanpa Keterangan, lalu simpan. Status kosong belum dihitung."
                    : "Pilih status pada guru yang ingin dicatat atau dikoreksi, lalu Simpan. Hanya perubahan pilihan yang disimpan.";
            }
        }
        catch (Exception exc)
        {
            // Errors from superseded requests are ignored, so they cannot overwrite the message of
            // the current load.
            if (request == _loadRequest)
            {
                StatusMessage = exc.Message;
            }
        }
        finally
        {
            if (request == _loadRequest)
            {
                IsLoading = false;
            }
        }
    }

    public ICollectionView FilteredLines { get; }
    public ObservableCollection<TeacherLeaveRequest> PendingLeaves { get; } = new();

    /// <summary>
    /// Builds the teacher day sheet. The close_teacher_attendance_window RPC is awaited first, so
    /// the reads that follow see its result; the remaining reads then run in parallel. Any failure
    /// propagates to LoadRowsAsync's catch.
    /// </summary>
    private async Task LoadEmployeeRowsAsync(DateOnly date, int request)
    {
        await _service.NativeRpcAsync("close_teacher_attendance_window", new { });
        var peopleTask = _service.GetActiveAttendanceParticipantsAsync();
        var marksTask = _service.NativeReadAsync($"teacher_attendance_detail?select=*&date=eq.{date:yyyy-MM-dd}");
        var pinsTask = _service.NativeReadAsync("teacher_device_pins?select=teacher_id,pin");
        // The global rule is the single row with id 1; a missing row leaves the fallbacks of 07:00
        // and 14:00.
        var rulesTask = _service.NativeReadAsync("teacher_attendance_rules?select=*&id=eq.1");
        var leavesTask = _service.GetTeacherLeavesAsync();
        var dutyTask = _service.GetDutyRangeAsync(date, date, null);
        // Holidays for the whole calendar year are fetched. They both decide whether this date is
        // a holiday and fill the TeacherHolidays list.
        var holidaysTask = _service.NativeReadAsync(
            $"teacher_attendance_holidays?select=date,name&date=gte.{date.Year:0000}-01-01&date=lt.{date.Year + 1:0000}-01-01&order=date");
        var weekdayTask = _service.NativeReadAsync("teacher_weekday_schedules?select=weekday,effective_from,check_in_time,check_out_time");
        var departureTask = _service.NativeReadAsync("teacher_duty_departure_rules?select=weekday,check_out_time");
        await Task.WhenAll(peopleTask, marksTask, pinsTask, rulesTask, leavesTask, dutyTask, departureTask, holidaysTask, weekdayTask);
        var rule = rulesTask.Result.FirstOrDefault();
        string defaultArrival = TuAttendanceTools.Clock((string?)rule?["check_in_time"], "07:00");
        string defaultDeparture = TuAttendanceTools.Clock((string?)rule?["check_out_time"], "14:00");
        // ISO weekday: Monday=1 ... Sunday=7.
        int weekday = date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek;
        // A weekday schedule valid for this date overrides the global rule, which itself overrides
        // the hard-coded fallbacks.
        JToken? weekSchedule = TeacherWeekdaySchedule.ForDate(weekdayTask.Result, date);
        defaultArrival = TuAttendanceTools.Clock((string?)weekSchedule?["check_in_time"], defaultArrival);
        defaultDeparture = TuAttendanceTools.Clock((string?)weekSchedule?["check_out_time"], defaultDeparture);
        string day = date.ToString("yyyy-MM-dd");
        // Sundays are always holidays; other dates are holidays only if listed.
        bool teacherHoliday = date.DayOfWeek == DayOfWeek.Sunday
            || holidaysTask.Result.Any(holiday => (string?)holiday["date"] == day);
        var lines = new List<TuAttendanceLine>();
        int tapped = 0;
        int late = 0;
        int leave = 0;
        int absent = 0;
        foreach (var person in peopleTask.Result)
        {
            var mark = marksTask.Result.FirstOrDefault(m => (string?)m["teacher_id"] == person.Id.ToString());
            // A duty row counts only when it belongs to this person and to this ISO weekday.
            var duty = dutyTask.Result.FirstOrDefault(d => (string?)d["teacher_id"] == person.Id.ToString()
                && (int?)d["weekday"] == weekday);
            string? calendarLimit = (string?)mark?["arrival_limit"];
            // Without duty, arrival is the default. With duty, the mark's arrival_limit wins.
            // Without such a limit, a duty row moves the default earlier by early_minutes: 07:00
            // with 15 gives 06:45, and a missing value gives no shift. An on_duty flag with
            // neither falls back to the default.
            string arrival = mark?["on_duty"]?.Value<bool?>() == true || duty is not null
                ? calendarLimit is null
                    ? (duty is null ? defaultArrival : TimeOnly.Parse(defaultArrival).AddMinutes(-(int?)duty["early_minutes"] ?? 0).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture))
                    : TuAttendanceTools.Clock(calendarLimit, defaultArrival)
                : defaultArrival;
            // The mark's scheduled_departure wins. Otherwise a duty row uses the duty departure
            // rule for this weekday, and everyone else uses the default departure.
            string departure = TuAttendanceTools.Clock((string?)mark?["scheduled_departure"],
                duty is null ? defaultDeparture : TuAttendanceTools.Clock((string?)departureTask.Result
                    .FirstOrDefault(d => (int?)d["weekday"] == weekday)?["check_out_time"], defaultDeparture));
            string status = (string?)mark?["status"] ?? "";
            // Any parseable check_in counts as a tap, whatever the status is.
            if (DateTimeOffset.TryParse((string?)mark?["check_in"], out _))
            {
                tapped++;
            }
            // Late is counted only when the status is hadir as well.
            if (mark?["late_arrival"]?.Value<bool?>() == true && status == "hadir")
            {
                late++;
            }
            if (status is "izin" or "sakit")
            {
                leave++;
            }
            if (status == "alpha")
            {
                absent++;
            }
            string pin = (string?)pinsTask.Result.FirstOrDefault(p => (string?)p["teacher_id"] == person.Id.ToString())?["pin"] ?? "";
            // Leave-sourced rows are flagged IsCuti so SaveAsync skips them. Delay is shown only
            // for hadir. On a holiday the status is blanked, so the sheet shows no status even
            // when the server holds one.
            lines.Add(new TuAttendanceLine
            {
                IsCuti = (string?)mark?["source"] == "cuti",
                TargetId = person.Id,
                RecordId = (Guid?)mark?["id"],
                Name = person.FullName,
                Detail = person.RoleDisplayName
                    + ((string?)mark?["source"] == "cuti" ? " · Cuti" : "")
                    + (duty is not null || mark?["on_duty"]?.Value<bool?>() == true ? " · Piket" : ""),
                Pin = pin,
                SavedPin = pin,
                CheckInText = TuAttendanceTools.Stamp(mark?["check_in"]),
                CheckOutText = TuAttendanceTools.Stamp(mark?["check_out"]),
                ArrivalText = arrival + " WITA",
                DepartureText = departure + " WITA",
                DelayText = status == "hadir"
                    ? TuAttendanceTools.Delay((string?)mark?["check_in"], date, arrival, mark?["late_arrival"]?.Value<bool?>())
                    : "—",
                Status = teacherHoliday ? "" : status,
                IsChanged = false
            });
        }
        // The holiday list, counts, lines and leave requests are published only if no newer load
        // has started.
        if (request != _loadRequest)
        {
            return;
        }
        IsTeacherHoliday = teacherHoliday;
        TeacherHolidays.Clear();
        foreach (TeacherAttendanceHoliday holiday in holidaysTask.Result.ToObject<List<TeacherAttendanceHoliday>>() ?? [])
        {
            TeacherHolidays.Add(holiday);
        }
        if (teacherHoliday)
        {
            // On holidays every counter is reported as zero, although taps are still shown on the
            // lines.
            tapped = late = leave = absent = 0;
        }
        Lines.Clear();
        // Lines are sorted by the machine order of the PIN, then by name.
        foreach (TuAttendanceLine line in lines.OrderBy(l => TeacherWeekdaySchedule.MachineOrder(l.Pin)).ThenBy(l => l.Name))
        {
            Lines.Add(line);
        }
        // Pending leave requests are refreshed with every teacher row load, so reviewing a leave
        // and reloading rows updates this list.
        PendingLeaves.Clear();
        foreach (TeacherLeaveRequest leaveRequest in leavesTask.Result)
        {
            PendingLeaves.Add(leaveRequest);
        }
        TappedCount = tapped;
        LateCount = late;
        LeaveCount = leave;
        AbsentCount = absent;
        // The refresh time uses the UTC+8 clock.
        LoadedAt = $"Data server tanggal {date:dd MMM yyyy} · diperbarui {DateTime.UtcNow.AddHours(8):HH:mm} WITA";
        DailySummary = $"Sudah tap: {tapped}     Terlambat: {late}     Izin / sakit: {leave}     Alpha: {absent}";
        StatusMessage = teacherHoliday
            ? "Libur: tanggal ini tidak dihitung dalam absensi dan poin kedisiplinan. Jam tap tetap tersimpan."
            : $"{Lines.Count} peserta aktif. Hanya perubahan status yang disimpan; jam tap mesin tetap dipertahankan.";
    }

    [RelayCommand]
    private async Task SavePinAsync(TuAttendanceLine line)
    {
        if (!CanEdit || line is null)
        {
            return;
        }

        if (IsSiswa)
        {
            await SaveStudentPinAsync(line);
            return;
        }

        if (line.Pin.Trim().Length > 0 && !Regex.IsMatch(line.Pin.Trim(), @"^\d{1,14}$"))
        {
            StatusMessage = "Nomor mesin harus berisi 1–14 angka.";
            return;
        }
        IsSaving = true;
        try
        {
            await _service.NativeRpcAsync("save_teacher_fingerprint_pin", new { p_teacher_id = line.TargetId, p_pin = line.Pin.Trim() });
            // The trimmed value is written back and copied to SavedPin, so Pin != SavedPin no
            // longer flags this line as unsaved.
            line.Pin = line.Pin.Trim();
            line.SavedPin = line.Pin;
            StatusMessage = "Nomor mesin " + line.Name + " tersimpan.";
        }
        catch (Exception exc)
        {
            StatusMessage = exc.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task ResetDayAsync()
    {
        if (!IsGuru || !CanEdit || SelectedDate is null)
        {
            return;
        }
        DateOnly date = DateOnly.FromDateTime(SelectedDate.Value);
        if (MessageBox.Show(Application.Current.MainWindow, $"Reset seluruh catatan absensi tanggal {date:dd MMM yyyy}? Status manual dan catatan tap hari ini akan dihapus sesuai aturan server.", "Reset absensi", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        IsSaving = true;
        try
        {
            await _service.NativeRpcAsync("reset_teacher_attendance_day", new { p_day = date.ToString("yyyy-MM-dd") });
        }
        catch (Exception exc)
        {
            StatusMessage = exc.Message;
            return;
        }
        finally
        {
            IsSaving = false;
        }
        await LoadRowsAsync();
    }

    [RelayCommand]
    private Task ApproveLeaveAsync(TeacherLeaveRequest? request) => ReviewLeaveAsync(request, true);

    [RelayCommand]
    private Task RejectLeaveAsync(TeacherLeaveRequest? request) => ReviewLeaveAsync(request, false);

    /// <summary>
    /// Shared by approve and reject. After the RPC, both rows and recap are reloaded so the pending
    /// list and monthly figures follow the server; an RPC error stops before either reload.
    /// </summary>
    private async Task ReviewLeaveAsync(TeacherLeaveRequest? request, bool approve)
    {
        if (!IsGuru || !CanEdit || request is null)
        {
            return;
        }
        var owner = Application.Current.MainWindow;
        if (MessageBox.Show(owner, $"{(approve ? "Setujui" : "Tolak")} pengajuan {request.TeacherName} tanggal {request.Date}?", "Pengajuan izin", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        IsSaving = true;
        try
        {
            await _service.NativeRpcAsync("review_teacher_leave_request", new { p_id = request.Id, p_approve = approve });
        }
        catch (Exception exc)
        {
            StatusMessage = exc.Message;
            return;
        }
        finally
        {
            IsSaving = false;
        }
        await LoadRowsAsync();
        await LoadTeacherRecapAsync();
    }

    [RelayCommand]
    private async Task ExportMonthAsync()
    {
        if (!IsGuru || !CanEdit || ExportMonth is null)
        {
            return;
        }
        DateOnly month = new(ExportMonth.Value.Year, ExportMonth.Value.Month, 1);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = $"rekap-absensi-guru-{month:yyyy-MM}.xlsx"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        IsSaving = true;
        StatusMessage = "Menyiapkan rekap bulanan…";
        try
        {
            await TuAttendanceExport.SaveAsync(_service, month, dialog.FileName);
            StatusMessage = "Rekap dan rincian harian tersimpan: " + dialog.FileName;
        }
        catch (Exception exc)
        {
            StatusMessage = "Ekspor gagal: " + exc.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }
    // ── Manual attendance when fingerprint/power outage prevents taps ──
    public string ManualClockLabel => ManualDeparture ? "Jam pulang (JJ:MM)" : "Jam masuk (JJ:MM)";
    public string ManualActionLabel => ManualDeparture ? "Catat jam pulang terpilih" : "Catat hadir terpilih";
    public string ManualOverwriteLabel => ManualDeparture
        ? "Perbarui jam pulang yang sudah tercatat"
        : "Perbarui jam/status yang sudah tercatat untuk guru terpilih";
    public bool ShowManualArrival => IsGuru;

    [RelayCommand]
    private void SelectAllManual()
    {
        if (!IsGuru || !CanEdit)
        {
            return;
        }
        bool allSelected = Lines.Count > 0 && Lines.All(line => line.IsSelectedForManual);
        foreach (TuAttendanceLine line in Lines)
        {
            line.IsSelectedForManual = !allSelected;
        }
    }

    [RelayCommand]
    private async Task SaveManualArrivalAsync()
    {
        if (!IsGuru || !CanEdit || SelectedDate is null)
        {
            return;
        }
        Guid[] selected = Lines.Where(line => line.IsSelectedForManual)
            .Select(line => line.TargetId).Distinct().ToArray();
        if (selected.Length == 0)
        {
            StatusMessage = "Pilih guru/staf pada kolom Catat manual.";
            return;
        }
        string label = ManualDeparture ? "pulang" : "masuk";
        if (!TimeOnly.TryParseExact(ManualArrivalTime, "HH:mm", out TimeOnly clock))
        {
            StatusMessage = $"Isi jam {label} WITA dengan format JJ:MM.";
            return;
        }
        if (ManualArrivalReason.Trim().Length < 3 || ManualArrivalReason.Length > 500)
        {
            StatusMessage = "Isi alasan pencatatan manual, 3 sampai 500 karakter.";
            return;
        }
        // The reload after the RPC rebuilds Lines, which would drop those unsaved status choices.
        if (Lines.Any(line => line.IsChanged))
        {
            StatusMessage = $"Simpan pilihan status yang belum tersimpan sebelum mencatat jam {label}.";
            return;
        }
        // Confirmation is asked only when existing times are to be overwritten.
        if (ManualArrivalOverwrite && MessageBox.Show(
                $"Perbarui jam {label} {selected.Length} guru/staf terpilih? Jam lama disimpan dalam riwayat koreksi.",
                $"Konfirmasi koreksi jam {label}", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        IsSaving = true;
        try
        {
            // One RPC handles the whole selection; ManualDeparture picks the arrival or departure
            // function, and the time is formatted with the invariant culture.
            var result = await _service.NativeRpcAsync(ManualDeparture
                ? "record_teacher_manual_departures"
                : "record_teacher_manual_arrivals", new
            {
                p_date = SelectedDate.Value.ToString("yyyy-MM-dd"),
                p_clock = clock.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                p_people = selected,
                p_reason = ManualArrivalReason.Trim(),
                p_overwrite = ManualArrivalOverwrite
            });
            // A null reply is treated as a failure rather than a silent success.
            if (result is null)
            {
                throw new InvalidOperationException("Server belum mengonfirmasi penyimpanan absensi.");
            }
            await LoadRowsAsync();
            // Missing counters in the reply read as 0; the missing-arrival count is reported only
            // in departure mode.
            StatusMessage = $"{(int?)result["saved"] ?? 0} kehadiran dicatat, "
                + $"{(int?)result["skipped"] ?? 0} dilewati. "
                + $"Jam {label} {clock:HH:mm} WITA. "
                + (ManualDeparture ? $"{(int?)result["missing_arrival"] ?? 0} guru belum memiliki jam masuk/status hadir." : "");
        }
        catch (Exception exc)
        {
            StatusMessage = exc.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    public ObservableCollection<TuStudentDevice> StudentDevices { get; } = new();
    public ObservableCollection<Profile> PinStudents { get; } = new();
    public ObservableCollection<TuStudentPunch> UnknownStudentPunches { get; } = new();
    public string[] DeviceAudiences { get; } = { "siswa", "guru" };
    public string[] DevicePlaces { get; } = { "Gedung", "Kelas" };
    /// <summary>
    /// Notified from OnSelectedStudentDeviceChanged, since it depends on the selected device.
    /// </summary>
    public bool CanSaveStudentPin => IsSiswa && SelectedStudentDevice?.Audience == "siswa";

    [RelayCommand]
    private async Task LoadStudentMachinesAsync()
    {
        if (!ShowStudentMachines)
        {
            return;
        }
        int request = ++_machineRequest;
        try
        {
            var deviceTask = _service.NativeReadAllAsync(
                "fingerprint_devices?select=id,serial_number,audience,place_name,class_room_id,last_seen_at&order=id");
            var studentsTask = _service.NativeReadAllAsync("profiles?select=id,full_name,nisn&role=eq.siswa&order=full_name,id");
            DateTime selectedTime = SelectedDate ?? DateTime.UtcNow.AddHours(8);
            string day = selectedTime.ToString("yyyy-MM-dd");
            string nextDay = (SelectedDate ?? DateTime.UtcNow.AddHours(8)).AddDays(1).ToString("yyyy-MM-dd");
            var punchesTask = _service.NativeReadAllAsync(
                $"student_fingerprint_punches?select=id,device_id,pin,punched_at&student_id=is.null&punched_at=gte.{day}T00:00:00%2B08:00&punched_at=lt.{nextDay}T00:00:00%2B08:00&order=punched_at.desc,id");
            await Task.WhenAll(deviceTask, studentsTask, punchesTask);
            // A newer machine load started meanwhile, so these results are dropped.
            if (request != _machineRequest)
            {
                return;
            }
            // Reselects the previous device by id after the list is rebuilt. `_suspendReload`
            // stops the change hook from reloading rows, though it still refreshes the editor
            // fields and CanSaveStudentPin.
            var selected = SelectedStudentDevice?.Id;
            _suspendReload = true;
            try
            {
                StudentDevices.Clear();
                foreach (TuStudentDevice device in deviceTask.Result.ToObject<List<TuStudentDevice>>() ?? [])
                {
                    StudentDevices.Add(device);
                }
                SelectedStudentDevice = StudentDevices.FirstOrDefault(d => d.Id == selected);
            }
            finally { _suspendReload = false; }
            PinStudents.Clear();
            foreach (Profile student in studentsTask.Result.ToObject<List<Profile>>() ?? [])
            {
                PinStudents.Add(student);
            }
            UnknownStudentPunches.Clear();
            foreach (TuStudentPunch punch in punchesTask.Result.ToObject<List<TuStudentPunch>>() ?? [])
            {
                UnknownStudentPunches.Add(punch);
            }
            MachineMessage = StudentDevices.Count == 0
                ? "Belum ada mesin yang menghubungi server."
                : "Penempatan mesin dan nomor siswa mengikuti data web. Pilih mesin siswa untuk mengisi nomor.";
        }
        catch (Exception exc)
        {
            if (request == _machineRequest)
            {
                MachineMessage = "Mesin siswa belum dapat dimuat: " + exc.Message;
            }
        }
    }

    private async Task SaveStudentPinAsync(TuAttendanceLine line)
    {
        if (!CanSaveStudentPin || line.StudentId is null)
        {
            StatusMessage = "Pilih mesin siswa terlebih dahulu.";
            return;
        }
        if (line.Pin.Trim().Length > 0 && !Regex.IsMatch(line.Pin.Trim(), @"^\d{1,14}$"))
        {
            StatusMessage = "Nomor mesin harus berisi 1–14 angka.";
            return;
        }
        IsSaving = true;
        try
        {
            await _service.NativeRpcAsync("save_student_fingerprint_pin", new
            {
                p_student_id = line.StudentId,
                p_device_id = SelectedStudentDevice!.Id,
                p_pin = line.Pin.Trim()
            });
            line.Pin = line.Pin.Trim();
            line.SavedPin = line.Pin;
            StatusMessage = "Nomor mesin siswa tersimpan.";
        }
        catch (Exception exc)
        {
            StatusMessage = exc.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task SaveStudentDeviceAsync()
    {
        if (!CanEdit || SelectedStudentDevice is null)
        {
            return;
        }
        Guid deviceId = SelectedStudentDevice.Id;
        if (DeviceAudience == "siswa" && DevicePlace == "Kelas" && DeviceClass is null)
        {
            MachineMessage = "Pilih kelas untuk penempatan mesin.";
            return;
        }
        if (DeviceAudience == "siswa" && DevicePlace == "Gedung" && string.IsNullOrWhiteSpace(DevicePlaceName))
        {
            MachineMessage = "Isi nama gedung.";
            return;
        }
        IsSaving = true;
        try
        {
            await _service.NativeRpcAsync("save_fingerprint_device_place", new
            {
                p_device_id = deviceId,
                p_audience = DeviceAudience,
                p_place_name = DeviceAudience == "siswa" && DevicePlace == "Gedung" ? DevicePlaceName.Trim() : "",
                p_class_room_id = DeviceAudience == "siswa" && DevicePlace == "Kelas" ? DeviceClass?.Id : null
            });
            await LoadStudentMachinesAsync();
            MachineMessage = "Penempatan mesin tersimpan.";
        }
        catch (Exception exc)
        {
            MachineMessage = exc.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task LinkStudentPunchAsync()
    {
        if (!CanEdit || SelectedStudentPunch is null || SelectedPinStudent is null)
        {
            MachineMessage = "Pilih tap mesin dan siswa yang akan dihubungkan.";
            return;
        }
        IsSaving = true;
        try
        {
            await _service.NativeRpcAsync("save_student_fingerprint_pin", new
            {
                p_student_id = SelectedPinStudent.Id,
                p_device_id = SelectedStudentPunch.DeviceId,
                p_pin = SelectedStudentPunch.Pin
            });
            await LoadStudentMachinesAsync();
            MachineMessage = "Nomor terhubung ke siswa. Tap berikutnya masuk ke absensi.";
        }
        catch (Exception exc)
        {
            MachineMessage = exc.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }
    public ObservableCollection<TeacherAttendanceHoliday> TeacherHolidays { get; } = new();

    [RelayCommand]
    private void EditTeacherHoliday(TeacherAttendanceHoliday? holiday)
    {
        if (holiday is null)
        {
            return;
        }
        HolidayDate = DateTime.ParseExact(holiday.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        HolidayName = holiday.Name;
    }

    [RelayCommand]
    private Task SaveTeacherHolidayAsync() => ChangeTeacherHolidayAsync(null);

    [RelayCommand]
    private Task DeleteTeacherHolidayAsync(TeacherAttendanceHoliday? holiday) =>
        holiday is null ? Task.CompletedTask : ChangeTeacherHolidayAsync(holiday);

    private async Task ChangeTeacherHolidayAsync(TeacherAttendanceHoliday? remove)
    {
        if (!IsGuru || !CanEdit)
        {
            return;
        }
        // Only saving needs input: a date and a trimmed name of 1 to 120 characters. Deleting
        // sends the listed date as stored.
        if (remove is null && (HolidayDate is null || HolidayName.Trim().Length is < 1 or > 120))
        {
            StatusMessage = "Isi tanggal dan keterangan libur (1–120 karakter).";
            return;
        }
        IsSaving = true;
        try
        {
            if (remove is null)
            {
                await _service.NativeRpcAsync("save_teacher_attendance_holiday", new
                {
                    p_date = HolidayDate!.Value.ToString("yyyy-MM-dd"),
                    p_name = HolidayName.Trim()
                });
            }
            else
            {
                await _service.NativeRpcAsync("delete_teacher_attendance_holiday", new
                {
                    p_date = remove.Date
                });
            }
        }
        catch (Exception exc)
        {
            StatusMessage = "Gagal menyimpan hari libur: " + exc.Message;
            return;
        }
        finally
        {
            IsSaving = false;
        }
        // Moves the day sheet to the affected date without triggering the hook, then reloads
        // explicitly so IsTeacherHoliday and the holiday list are current before the recap reload.
        DateTime selected = remove is null
            ? HolidayDate!.Value
            : DateTime.ParseExact(remove.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        _suspendReload = true;
        try
        {
            SelectedDate = selected;
        }
        finally
        {
            _suspendReload = false;
        }
        await LoadRowsAsync();
        HolidayName = "";
        await LoadTeacherRecapAsync();
        StatusMessage = remove is null
            ? "Hari libur tersimpan. Tanggal ini dikecualikan dari absensi dan poin kedisiplinan."
            : "Libur dihapus. Rekap kembali mengikuti aturan absensi; hari Minggu tetap libur.";
    }


    public ObservableCollection<TeacherDisciplineRecap> TeacherMonthlyRecap { get; } = new();

    public ObservableCollection<TeacherAttendanceDay> TeacherScoreDays { get; } = new();

    [RelayCommand]
    private void ShowDisciplineDetails(TeacherDisciplineRecap? row)
    {
        if (row is null)
        {
            return;
        }

        if (SelectedDiscipline == row)
        {
            _ = LoadSelectedScoreDaysAsync(row);
        }
        else
        {
            SelectedDiscipline = row;
        }
    }

    partial void OnSelectedDisciplineChanged(TeacherDisciplineRecap? oldValue, TeacherDisciplineRecap? newValue)
    {
        if (oldValue?.TeacherId != newValue?.TeacherId)
        {
            TeacherScoreDays.Clear();
        }
        if (newValue is not null && newValue.TeacherId != Guid.Empty)
        {
            _ = LoadSelectedScoreDaysAsync(newValue);
            return;
        }
        _scoreDetailsRequest++;
        _loadingScore = null;
        IsScoreDetailsLoading = false;
        ScoreDetailsMessage = "Pilih Lihat rincian pada nama guru untuk membuka catatan harian.";
    }

    private async Task LoadSelectedScoreDaysAsync(TeacherDisciplineRecap value)
    {
        if (ExportMonth is null)
        {
            return;
        }
        DateOnly month = new(ExportMonth.Value.Year, ExportMonth.Value.Month, 1);
        if (_loadingScore == (value.TeacherId, month))
        {
            return;
        }
        int request = ++_scoreDetailsRequest;
        _loadingScore = (value.TeacherId, month);
        IsScoreDetailsLoading = true;
        ScoreDetailsMessage = "Memuat rincian " + value.Name + "…";
        try
        {
            var days = await _service.GetTeacherDaysAsync(month, value.TeacherId);
            if (request != _scoreDetailsRequest || SelectedDiscipline?.TeacherId != value.TeacherId)
            {
                return;
            }
            TeacherScoreDays.Clear();
            foreach (TeacherAttendanceDay day in days)
            {
                TeacherScoreDays.Add(day);
            }
            ScoreDetailsMessage = days.Count == 0
                ? "Belum ada catatan pada bulan ini."
                : $"{days.Count} catatan harian · waktu WITA.";
        }
        catch (Exception exc)
        {
            if (request == _scoreDetailsRequest)
            {
                ScoreDetailsMessage = "Gagal memuat rincian poin: " + exc.Message + " Pilih Lihat rincian untuk mencoba lagi.";
            }
        }
        finally
        {
            // Only the current request may clear the loading key and flag; otherwise an old
            // request finishing late could unmark a newer load.
            if (request == _scoreDetailsRequest)
            {
                _loadingScore = null;
                IsScoreDetailsLoading = false;
            }
        }
    }


    public async Task PollTeacherRecapAsync()
    {
        if (!IsGuru || _recapPolling || IsSaving || IsLoading || !_service.IsOnline)
        {
            return;
        }
        _recapPolling = true;
        try
        {
            await LoadTeacherRecapAsync();
        }
        finally
        {
            _recapPolling = false;
        }
    }

    [RelayCommand]
    private async Task LoadTeacherRecapAsync()
    {
        if (!IsGuru || ExportMonth is null)
        {
            return;
        }
        int request = ++_monthlyRequest;
        DateTime selectedMonth = ExportMonth.Value;
        try
        {
            DateOnly month = new(selectedMonth.Year, selectedMonth.Month, 1);
            JToken? rows = await _service.NativeRpcAsync("teacher_discipline_month", new { p_month = month.ToString("yyyy-MM-dd") });
            if (request != _monthlyRequest)
            {
                return;
            }
            Guid? selectedId = SelectedDiscipline?.TeacherId;
            TeacherMonthlyRecap.Clear();
            foreach (TeacherDisciplineRecap row in (rows?.ToObject<List<TeacherDisciplineRecap>>() ?? [])
                     .OrderBy(r => TeacherWeekdaySchedule.MachineOrder(r.Pin)).ThenBy(r => r.Name))
            {
                TeacherMonthlyRecap.Add(row);
            }
            // Restores the selection by teacher id. No match gives null, which resets the details
            // panel; a match triggers the details load unless the same pair is already loading.
            SelectedDiscipline = TeacherMonthlyRecap.FirstOrDefault(r => r.TeacherId == selectedId);
            StatusMessage = TeacherMonthlyRecap.Count == 0
                ? "Belum ada rekap untuk bulan ini."
                : $"Rekap {month:yyyy-MM}: {TeacherMonthlyRecap.Count} guru dan staf.";

            try
            {
                Guid? selectedSalaryId = SelectedSalary?.TeacherId;
                JToken? salaryRows = await _service.NativeRpcAsync("teacher_salary_month", new { p_month = month.ToString("yyyy-MM-dd") });
                if (request != _monthlyRequest)
                {
                    return;
                }
                SalaryMonthlyRecap.Clear();
                foreach (TeacherSalaryRecap row in (salaryRows?.ToObject<List<TeacherSalaryRecap>>() ?? [])
                         .OrderBy(r => TeacherWeekdaySchedule.MachineOrder(r.Pin)).ThenBy(r => r.Name))
                {
                    SalaryMonthlyRecap.Add(row);
                }
                SalaryMessage = "Pilih baris guru untuk melihat rincian menit per tanggal.";
                // The message is set before restoring the selection, because the selection hook
                // starts the salary details load, which replaces the message.
                SelectedSalary = SalaryMonthlyRecap.FirstOrDefault(r => r.TeacherId == selectedSalaryId);
            }
            catch (Exception salaryExc)
            {
                if (request == _monthlyRequest)
                {
                    SalaryMonthlyRecap.Clear();
                    SelectedSalary = null;
                    SalaryDays.Clear();
                    SalaryMessage = "Gagal memuat rekap gaji: " + salaryExc.Message;
                }
            }
        }
        catch (Exception exc)
        {
            if (request == _monthlyRequest)
            {
                StatusMessage = "Gagal memuat rekap: " + exc.Message;
            }
        }
    }

    [RelayCommand]
    private async Task ExportDisciplineAsync()
    {
        if (!IsGuru || !CanEdit || ExportMonth is null)
        {
            return;
        }
        await LoadTeacherRecapAsync();
        if (TeacherMonthlyRecap.Count == 0)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = $"evaluasi-kedisiplinan-{ExportMonth:yyyy-MM}.xlsx"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Rows are a title with the month, two explanatory notes, a header, then one row per
            // teacher in the recap's current order.
            var rows = new List<string[]>
            {
                new[] { "Evaluasi kedisiplinan guru", ExportMonth.Value.ToString("yyyy-MM") },
                new[] { "Tidak hadir = alpha + izin + sakit; masing-masing mengurangi 10 poin/hari. Keterangan tetap terpisah pada rekap absensi." },
                new[] { "Poin awal 100 per bulan; dapat menjadi nilai minus. Semua keterlambatan dihitung." },
                new[] { "Nomor mesin", "Nama", "Tidak hadir (-10)", "Terlambat (-5)", "Tidak piket (-5)", "Tidak absen pulang (-5)", "Pulang cepat (-5)", "Pengurangan", "Poin", "Grade" }
            };
            rows.AddRange(TeacherMonthlyRecap.Select(r => new[]
            {
                r.Pin ?? "", r.Name, r.TotalAbsent.ToString(), r.Late.ToString(), r.MissedDuty.ToString(),
                r.MissingCheckout.ToString(), r.EarlyDeparture.ToString(), r.Deduction.ToString(), r.Points.ToString(), r.Grade
            }));
            // The second table is a fixed legend from grade to point range, written alongside the
            // data rows.
            TuAttendanceExport.WriteWorkbook(dialog.FileName, rows, new[]
            {
                new[] { "Grade", "Poin" }, new[] { "A+", "100" }, new[] { "A", "95–99" }, new[] { "B+", "90–94" },
                new[] { "B", "80–89" }, new[] { "B-", "70–79" }, new[] { "C", "51–69" }, new[] { "D", "50 ke bawah (0 dan nilai minus)" }
            });
            StatusMessage = "Evaluasi tersimpan: " + dialog.FileName;
        }
        catch (Exception exc)
        {
            StatusMessage = "Ekspor gagal: " + exc.Message;
        }
    }

    public ObservableCollection<TeacherSalaryRecap> SalaryMonthlyRecap { get; } = new();
    public ObservableCollection<TeacherSalaryDay> SalaryDays { get; } = new();



    private async Task LoadSalaryDaysAsync(TeacherSalaryRecap row, DateTime month, int request)
    {
        SalaryMessage = "Memuat rincian menit…";
        try
        {
            var rows = await _service.NativeRpcAsync("teacher_salary_days", new { p_month = new DateOnly(month.Year, month.Month, 1).ToString("yyyy-MM-dd"), p_teacher = row.TeacherId });
            if (request != _salaryDetailsRequest || SelectedSalary?.TeacherId != row.TeacherId || ExportMonth != month)
            {
                return;
            }
            SalaryDays.Clear();
            foreach (TeacherSalaryDay day in (rows?.ToObject<List<TeacherSalaryDay>>() ?? []).Where(day => day.Present > 0 || day.Absent > 0))
            {
                SalaryDays.Add(day);
            }
            SalaryMessage = row.TotalText;
        }
        catch (Exception exc)
        {
            if (request == _salaryDetailsRequest)
            {
                SalaryMessage = exc.Message;
            }
        }
    }

    partial void OnSelectedSalaryChanged(TeacherSalaryRecap? value)
    {
        int request = ++_salaryDetailsRequest;
        SalaryDays.Clear();
        if (value is not null && ExportMonth is DateTime month)
        {
            _ = LoadSalaryDaysAsync(value, month, request);
        }
    }
}
