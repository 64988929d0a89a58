/*
 * Drives a homeroom report-card screen for one class. It lists the teacher's classes and loads the
 * class's report sheet, signature state and parent-visibility flag from the service. It then
 * renders the selected student's scores into DataView tables, along with signature QR images.
 * Changing class, year or semester reloads through LoadClassAsync, which ends by selecting a
 * student or calling Render directly; changing the rapor type only re-renders. Loads share _sheet,
 * _sig and the score lookup, and a generation counter drops results from superseded loads. Sign,
 * submit, sync and save-note commands call the service and then reload, so the rendered fields
 * follow server state.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using Serilog;

namespace SolleDex.ViewModels;

public partial class RaporKelasViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    private readonly Guid _teacherId;
    /// <summary>
    /// Incremented at the start of every LoadClassAsync. A load whose captured value no longer
    /// matches has been overtaken by a newer load and must not write its results.
    /// </summary>
    private int _loadGen;
    /// <summary>
    /// Rendered QR images keyed by their full URL, so switching between students reuses the frozen
    /// bitmap instead of encoding again. Entries are not removed anywhere in this class.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _qrCache = new();

    /// <summary>
    /// Rebuilt from _sheet.Scores on each load. It is keyed by class subject id and student id, so
    /// BuildSubjectTable gets one student's scores for one subject without scanning, and a missing
    /// key yields an empty sequence.
    /// </summary>
    private ILookup<(Guid subjectId, Guid studentId), StsScoreRow>? _scoresBySubjectAndStudent;
    private RaporSheetData? _sheet;
    private RaporSignatures? _sig;
    public ObservableCollection<ClassRoom> Classes { get; } = new();
    public ObservableCollection<SheetStudent> Students { get; } = new();
    public string[] SemesterOptions { get; } = ["Ganjil", "Genap"];

    public string[] RaporTypeOptions { get; } = ["STS", "SAS"];

    [ObservableProperty] private ClassRoom? _selectedClass;
    [ObservableProperty] private SheetStudent? _selectedStudent;

    [ObservableProperty] private string _academicYear = "2026-2027";
    [ObservableProperty] private string _semester = "Ganjil";
    [ObservableProperty] private string _raporType = "STS";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isSyncing;
    [ObservableProperty] private string _statusMessage = string.Empty;

    // Hasil render
    [ObservableProperty] private DataView? _umumTable;
    [ObservableProperty] private DataView? _mulokTable;
    [ObservableProperty] private bool _hasMulok;
    [ObservableProperty] private string _studentName = "-";
    [ObservableProperty] private string _studentNisn = "-";
    [ObservableProperty] private string _className = "-";
    [ObservableProperty] private string _yearSemester = "-";
    [ObservableProperty] private string _studentLine = string.Empty;
    [ObservableProperty] private string _periodLine = string.Empty;
    [ObservableProperty] private string _homeroomNote = "-";
    [ObservableProperty] private string _placeDate = string.Empty;
    [ObservableProperty] private ImageSource? _waliQr;
    [ObservableProperty] private ImageSource? _kepsekQr;
    [ObservableProperty] private string _waliName = "-";
    [ObservableProperty] private string _kepsekName = "-";
    [ObservableProperty] private string _signatureStatus = string.Empty;
    [ObservableProperty] private string _reportPlace = "Dompu";
    [ObservableProperty] private string _reportDate = "3 Oktober 2026";
    [ObservableProperty] private string _notesInput = string.Empty;
    [ObservableProperty] private bool _scoresVisible = true;
    [ObservableProperty] private bool _canSign = true;
    [ObservableProperty] private bool _canSubmit;
    [ObservableProperty] private string _signatureBadge = string.Empty;

    /// <summary>
    /// For users who are not admins, teacherId decides which classes InitializeAsync keeps.
    /// </summary>
    public RaporKelasViewModel(SupabaseService service, Guid teacherId)
    {
        _service = service;
        _teacherId = teacherId;
        Verifikasi = new VerifikasiRaporViewModel(service);
    }

    public VerifikasiRaporViewModel Verifikasi { get; }

    /// <summary>Simpan satu/semua rapor siswa kelas ini ke arsip.</summary>
    public async Task ArchiveFileAsync(string path, bool all)
    {
        if (SelectedClass is null)
            throw new InvalidOperationException("Pilih kelas terlebih dahulu.");
        // When all is true the student id sent is null; otherwise it is the current student's id,
        // which is also null when no student is selected.
        await _service.ArchiveMidReportAsync(
            path, SelectedClass.Id, all ? null : SelectedStudent?.Id,
            AcademicYear, Semester);
    }

    /// <summary>Rapor SAS menampilkan kolom SAS tambahan.</summary>
    public bool WithSas => string.Equals(RaporType, "SAS", StringComparison.OrdinalIgnoreCase);
    public string RaporTitle => $"(RAPOR {(WithSas ? "SAS" : "STS")})";

    /// <summary>
    /// CanSync is not auto-tracked, so OnSelectedClassChanged and OnIsSyncingChanged raise its
    /// change notification explicitly.
    /// </summary>
    public bool CanSync => !IsSyncing && SelectedClass is not null;
    public string SyncButtonLabel => IsSyncing ? "Menyinkronkan…" : "Sinkronkan Nilai Guru Mapel";
    public string NotesTitle => $"Saran-saran Wali Kelas untuk {StudentName}:";

    // === Pemilihan kelas: guru wali punya banyak kelas ===
    public bool HasClasses => Classes.Count > 0;
    /// <summary>ComboBox hanya tampil bila wali pada lebih dari satu kelas.</summary>
    public bool HasMultipleClasses => Classes.Count > 1;
    public string ClassLabel => SelectedClass?.Name ?? string.Empty;

    public async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            // Admin and Developer roles get every class; other users get the teacher's classes,
            // which the filter below narrows further.
            var admin = _service.CurrentUser?.Role is Models.UserRole.Admin or Models.UserRole.Developer;
            var classes = admin
                ? await _service.GetClassRoomsAsync()
                : await _service.GetClassRoomsForTeacherAsync(_teacherId);
            Classes.Clear();
            // Non-admins keep only classes where they are homeroom teacher, so a teacher who
            // teaches three classes but is homeroom in one ends up with a single entry.
            foreach (var c in classes.Where(r => admin || r.HomeroomTeacherId == _teacherId).OrderBy(r => r.Name))
                Classes.Add(c);
            // These Count-based properties do not follow the collection by themselves, so they are
            // raised after refilling.
            OnPropertyChanged(nameof(HasClasses));
            OnPropertyChanged(nameof(HasMultipleClasses));

            // Setting SelectedClass fires OnSelectedClassChanged, which starts the first load. A
            // selection already made is kept when this runs again.
            if (Classes.Count > 0 && SelectedClass is null)
                SelectedClass = Classes[0];
            else if (Classes.Count == 0)
                StatusMessage = "Menu ini hanya untuk guru kelas.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Gagal memuat kelas.";
            Log.Error(ex, "Gagal memuat kelas rapor");
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedClassChanged(ClassRoom? value)
    {
        OnPropertyChanged(nameof(CanSync));
        // Fire-and-forget: LoadClassAsync catches and logs its own exceptions and reports through
        // StatusMessage.
        _ = LoadClassAsync();
    }

    partial void OnSelectedStudentChanged(SheetStudent? value) => Render();

    partial void OnAcademicYearChanged(string value) => _ = LoadClassAsync();
    partial void OnSemesterChanged(string value) => _ = LoadClassAsync();
    /// <summary>
    /// The type only changes which columns are built, so a re-render is enough and no reload
    /// happens.
    /// </summary>
    partial void OnRaporTypeChanged(string value)
    {
        OnPropertyChanged(nameof(WithSas));
        OnPropertyChanged(nameof(RaporTitle));
        Render();
    }
    partial void OnIsSyncingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSync));
        OnPropertyChanged(nameof(SyncButtonLabel));
    }
    partial void OnStudentNameChanged(string value) => OnPropertyChanged(nameof(NotesTitle));

    // ================================================================
    // Muat data kelas (rapor + nilai + tanda tangan)
    // ================================================================
    [RelayCommand]
    private Task RefreshAsync() => LoadClassAsync();

    /// <summary>
    /// Tampilkan/sembunyikan nilai seluruh kelas di portal wali murid.
    /// </summary>
    [RelayCommand]
    private async Task ToggleVisibilityAsync()
    {
        if (SelectedClass is null) return;
        var next = !ScoresVisible;
        var confirmed = MessageBox.Show(
            next
                ? "Tampilkan nilai kepada wali murid?"
                : "Sembunyikan nilai dari wali murid sampai hari pembagian rapor?",
            "Visibilitas Nilai", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        if (!confirmed) return;
        // The server is only called after confirmation. ScoresVisible flips only on success, so
        // the toggle keeps matching the stored value.
        var (success, error) = await _service.SetClassScoresVisibilityAsync(
            SelectedClass.Id, next);
        if (success) ScoresVisible = next;
        StatusMessage = success ? string.Empty : "Gagal mengubah visibilitas: " + error;
    }

    private async Task LoadClassAsync()
    {
        if (SelectedClass is null || string.IsNullOrWhiteSpace(AcademicYear)) return;
        // The generation is taken before any await, so the check after the awaits can tell whether
        // another load started meanwhile.
        var gen = ++_loadGen;

        // Inputs are captured up front so all three requests use the same class, year and semester
        // even if the user changes them mid-load.
        var classId = SelectedClass.Id;
        var year = AcademicYear.Trim();
        var sem = Semester;

        IsBusy = true;
        try
        {
            var sheetTask = _service.GetRaporSheetAsync(classId, year, sem);
            var sigTask = _service.GetRaporSignaturesAsync(classId, year, sem);
            var visTask = _service.GetClassScoresVisibleAsync(classId);
            // The three requests run concurrently; if any one throws, the catch below handles it.
            await Task.WhenAll(sheetTask, sigTask, visTask);
            // A stale load returns without touching state. The finally block also leaves IsBusy
            // alone, because the newer load owns it.
            if (gen != _loadGen) return;

            _sheet = sheetTask.Result;
            _sig = sigTask.Result;
            ScoresVisible = visTask.Result;
            // A null score list becomes an empty lookup, so every student renders with dashes
            // instead of failing.
            _scoresBySubjectAndStudent = (_sheet.Scores ?? new()).ToLookup(x => (x.ClassSubjectId, x.StudentId));

            // The previous student's id is remembered so the same student can be reselected after
            // the list is rebuilt.
            var keep = SelectedStudent?.Id;
            Students.Clear();
            var n = 1;
            foreach (var s in _sheet.Students ?? new())
            {
                // Display numbers are written onto the student objects in sheet order, starting at
                // 1.
                s.No = n++;
                Students.Add(s);
            }
            ClassName = SelectedClass.Name;

            StatusMessage = Students.Count == 0
                ? $"Belum ada siswa di kelas {SelectedClass.Name}."
                : string.Empty;

            // Falls back to the first student, or to null when the class is empty.
            var next = Students.FirstOrDefault(s => s.Id == keep) ?? Students.FirstOrDefault();
            // If the property already holds this value, assigning it would raise no change
            // callback, so Render is called explicitly.
            if (SelectedStudent == next)
                Render();
            else
                SelectedStudent = next;
        }
        catch (Exception ex)
        {
            // Errors are logged for every load, but only the current load may set the message.
            if (gen == _loadGen) StatusMessage = "Gagal memuat daftar siswa.";
            Log.Error(ex, "Gagal memuat siswa rapor");
        }
        finally
        {
            if (gen == _loadGen) IsBusy = false;
        }
    }

    // ================================================================
    // Bangun tabel rapor berformat template
    // ================================================================
    private static string Fmt(decimal? v) => v?.ToString("0.##", CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// Columns are No, subject, F1..Ffc, S1..Ssc, STS, and SAS only for SAS reports; with fc=2 and
    /// sc=1 that is No, Mata Pelajaran, F1, F2, S1, STS. Every cell starts as a dash and is
    /// overwritten by the student's classified scores for that subject.
    /// </summary>
    private DataTable BuildSubjectTable(IEnumerable<SheetSubject> subjects, int fc, int sc, Guid studentId)
    {
        var t = new DataTable();
        t.Columns.Add("No");
        t.Columns.Add("Mata Pelajaran");
        for (var i = 1; i <= fc; i++) t.Columns.Add($"F{i}");
        for (var i = 1; i <= sc; i++) t.Columns.Add($"S{i}");
        t.Columns.Add("STS");
        if (WithSas) t.Columns.Add("SAS");

        var no = 1;
        foreach (var subj in subjects)
        {
            var row = t.NewRow();
            row["No"] = no++.ToString();
            row["Mata Pelajaran"] = subj.Name;
            for (var i = 1; i <= fc; i++) row[$"F{i}"] = "—";
            for (var i = 1; i <= sc; i++) row[$"S{i}"] = "—";
            row["STS"] = "—";
            if (WithSas) row["SAS"] = "—";

            // When several scores land in the same slot, the later one overwrites the earlier.
            foreach (var s in _scoresBySubjectAndStudent?[(subj.Id, studentId)] ?? Enumerable.Empty<StsScoreRow>())
            {
                var (kind, number) = StsLogic.Classify(s.Category, s.Title);
                switch (kind)
                {
                    case "sts":
                        row["STS"] = Fmt(s.Score);
                        break;
                    case "sas":
                        // SAS scores are dropped in an STS report because the column does not
                        // exist.
                        if (WithSas) row["SAS"] = Fmt(s.Score);
                        break;
                    // Numbers outside the column range are ignored, so formatif 4 with fc=3 is not
                    // shown. Kinds other than the four handled are skipped too.
                    case "formatif" when number >= 1 && number <= fc:
                        row[$"F{number}"] = Fmt(s.Score);
                        break;
                    case "sumatif" when number >= 1 && number <= sc:
                        row[$"S{number}"] = Fmt(s.Score);
                        break;
                }
            }
            t.Rows.Add(row);
        }
        return t;
    }

    // ================================================================
    // QR verifikasi per siswa
    // ================================================================
    private ImageSource? MakeQr(string? url)
    {
        // A missing token makes Url return an empty string, so an unsigned role gets no image.
        if (string.IsNullOrEmpty(url)) return null;
        if (_qrCache.TryGetValue(url, out var cached)) return cached;

        using var gen = new QRCodeGenerator();
        // Error-correction level M; GetGraphic(8) draws each module 8 pixels wide.
        using var data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        var bytes = new PngByteQRCode(data).GetGraphic(8);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the bitmap does not depend on the
        // stream afterwards. Freeze then makes it immutable and usable from any thread.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(bytes);
        bmp.EndInit();
        bmp.Freeze();
        _qrCache[url] = bmp;
        return bmp;
    }

    /// <summary>
    /// The base URL's trailing slash is trimmed so exactly one slash precedes the path. The student
    /// id in the query string makes each student's QR distinct.
    /// </summary>
    private string Url(string? token, Guid studentId)
        => string.IsNullOrEmpty(token)
            ? string.Empty
            : $"{_service.WebBaseUrl.TrimEnd('/')}/verifikasi-rapor/{token}?s={studentId}";

    private void Render()
    {
        // With nothing to show, the tables are cleared; the other text fields keep their last
        // values.
        if (_sheet is null || SelectedStudent is null || SelectedClass is null)
        {
            UmumTable = null;
            MulokTable = null;
            HasMulok = false;
            return;
        }

        var student = SelectedStudent;
        // The sumatif column count comes from ComponentCounts over the scores. The formatif count
        // is then taken from the sheet's FormatifColumnCount instead.
        var (fc, sc) = StsLogic.ComponentCounts(_sheet.Scores);
        fc = _sheet.FormatifColumnCount;

        // Subjects not flagged IsMulok go to the main table; the mulok table is built only when at
        // least one flagged subject exists.
        UmumTable = BuildSubjectTable(_sheet.Subjects.Where(x => !x.IsMulok), fc, sc, student.Id).DefaultView;
        var mulok = _sheet.Subjects.Where(x => x.IsMulok).ToList();
        HasMulok = mulok.Count > 0;
        MulokTable = HasMulok ? BuildSubjectTable(mulok, fc, sc, student.Id).DefaultView : null;

        StudentLine = $"{student.FullName} · NISN {student.Nisn ?? "-"}";
        PeriodLine = $"{SelectedClass.Name} · Semester {Semester} · {AcademicYear}";
        StudentName = student.FullName;
        StudentNisn = student.Nisn ?? "-";
        ClassName = SelectedClass.Name;
        YearSemester = $"{AcademicYear} / {Semester}";
        // rec stays null when the student has no saved record, and each field below then falls
        // back to its default.
        _sheet.Records.TryGetValue(student.Id, out var rec);
        HomeroomNote = string.IsNullOrWhiteSpace(rec?.Notes) ? "-" : rec!.Notes!;
        PlaceDate = $"{(string.IsNullOrWhiteSpace(rec?.Place) ? "Dompu" : rec!.Place)}, " +
                    $"{(string.IsNullOrWhiteSpace(rec?.Date) ? "3 Oktober 2026" : rec!.Date)}";

        WaliQr = MakeQr(Url(_sig?.WaliToken, student.Id));
        KepsekQr = MakeQr(Url(_sig?.KepsekToken, student.Id));
        // The signer's own name is preferred, falling back to the class homeroom teacher or
        // headmaster name.
        WaliName = _sig?.WaliName ?? _sig?.HomeroomName ?? "-";
        KepsekName = _sig?.KepsekName ?? _sig?.HeadmasterName ?? "-";

        ReportPlace = string.IsNullOrWhiteSpace(rec?.Place) ? "Dompu" : rec!.Place;
        ReportDate = string.IsNullOrWhiteSpace(rec?.Date) ? "3 Oktober 2026" : rec!.Date;
        NotesInput = rec?.Notes ?? string.Empty;

        // Missing signature data is treated as "none".
        var status = _sig?.Status ?? "none";
        // Signing is allowed before submission or after a revision request. Submitting is allowed
        // only once the homeroom teacher has signed, that is, in draft.
        CanSign = status is "none" or "draft" or "revision";
        CanSubmit = status == "draft";
        SignatureBadge = StatusText(status);
        // The badge maps missing data to the unsigned text, while this line tells the user that
        // signature data itself is unavailable.
        SignatureStatus = _sig is null ? "Status tanda tangan belum tersedia." : $"Status: {StatusText(_sig.Status)}";
    }

    /// <summary>
    /// Any unrecognised value, including "none", maps to the unsigned text.
    /// </summary>
    private static string StatusText(string s) => s switch
    {
        "draft" => "Sudah TTD wali kelas",
        "submitted" => "Menunggu kepala sekolah",
        "approved" => "Disetujui kepala sekolah",
        "revision" => "Perlu revisi",
        _ => "Belum ditandatangani",
    };

    // ================================================================
    // Tanda tangan digital & pengajuan
    // ================================================================
    private async Task RunRpcAsync(string fn, string question)
    {
        if (SelectedClass is null) return;
        if (MessageBox.Show(question, "Pengesahan Rapor", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

        // fn names the server-side procedure to call for this class and period; no note is sent.
        var (success, error) = await _service.CallRaporRpcAsync(fn, SelectedClass.Id, AcademicYear.Trim(), Semester,
            note: null);
        StatusMessage = success ? string.Empty : "Gagal: " + error;
        // The reload refreshes signature status and buttons, but it can overwrite StatusMessage
        // (it clears it when students exist). The next line restores the failure text.
        await LoadClassAsync();
        if (!success && !StatusMessage.StartsWith("Gagal", StringComparison.Ordinal))
            StatusMessage = "Gagal: " + error;
    }

    [RelayCommand]
    private Task SignAsync()
        => RunRpcAsync("rapor_sign_wali", "Tanda tangani rapor seluruh siswa kelas ini secara digital?");

    [RelayCommand]
    private Task SubmitAsync()
        => RunRpcAsync("rapor_submit", "Ajukan rapor ke kepala sekolah? Setelah diajukan tidak dapat diubah.");

    [RelayCommand]
    private async Task SyncScoresAsync()
    {
        // The guard stops overlapping syncs from repeated clicks while one is running.
        if (IsSyncing || SelectedClass is null) return;
        IsSyncing = true;
        StatusMessage = "Menyinkronkan nilai guru mapel…";
        try
        {
            // Beri kesempatan UI merender indikator sebelum kerja dimulai.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            await LoadClassAsync();
            // A failed load leaves its own message in place instead of a count.
            if (StatusMessage.StartsWith("Gagal", StringComparison.Ordinal)) return;
            // Only rows that have a score value are counted; 40 rows with 35 values give 35.
            var synced = _sheet?.Scores?.Count(x => x.Score.HasValue) ?? 0;
            StatusMessage = synced > 0
                ? $"Tersinkronisasi {synced} data nilai dari guru mapel ke lembar rapor."
                : "Belum ada nilai dari guru mapel untuk kelas ini.";
        }
        finally { IsSyncing = false; }
    }

    [RelayCommand]
    private async Task SaveNoteAsync()
    {
        if (SelectedClass is null || SelectedStudent is null) return;
        // Blank place or date falls back to the same defaults Render shows, so what is saved
        // matches what was displayed.
        var (success, error) = await _service.UpsertRaporRecordAsync(
            SelectedClass.Id,
            SelectedStudent.Id,
            AcademicYear.Trim(),
            Semester,
            new(),
            string.IsNullOrWhiteSpace(ReportPlace) ? "Dompu" : ReportPlace.Trim(),
            string.IsNullOrWhiteSpace(ReportDate) ? "3 Oktober 2026" : ReportDate.Trim(),
            NotesInput);
        StatusMessage = success ? "Saran wali kelas tersimpan." : "Gagal menyimpan: " + error;

        if (success)
        {
            var keep = SelectedStudent.Id;
            await LoadClassAsync();
            // After reloading, the student is found again by id; if no longer present, the old
            // object stays selected.
            SelectedStudent = Students.FirstOrDefault(s => s.Id == keep) ?? SelectedStudent;
        }
    }

    /// <summary>
    /// Exposes the same live collection, read-only, to callers producing output.
    /// </summary>
    public IReadOnlyList<SheetStudent> AllStudents => Students;

    public void SelectStudent(SheetStudent s) => SelectedStudent = s;

    /// <summary>Muat ulang rapor lengkap+nilai untuk cetak/PDF. false bila gagal.</summary>
    public async Task<bool> RefreshForOutputAsync()
    {
        // Refuses while a load is already running, rather than starting a competing one.
        if (IsBusy || SelectedClass is null) return false;
        await LoadClassAsync();
        // Success means the reload left no "Gagal" message and a sheet is present to print from.
        return !StatusMessage.StartsWith("Gagal", StringComparison.Ordinal) && _sheet is not null;
    }
}
