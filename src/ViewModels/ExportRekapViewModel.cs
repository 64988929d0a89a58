/*
 * Builds a monthly monitoring recap for one student and exports it. It loads the class choices,
 * then the chosen class's students, then the month's report rows from the service. The selected
 * student's rows are grouped into one score sheet per week, with weekday and overall totals.
 * Selection changes trigger reloads through the generated property-change hooks. The `_suspend`
 * counter silences those hooks during bulk assignments, and `_previewVersion` discards results
 * from loads that a newer request has replaced. InitializeAsync must be awaited after
 * construction. ExportAsync then writes the built WeekSheets as a PDF or as SpreadsheetML text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class ExportRekapViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    private readonly Guid _userId;
    private readonly bool _schoolWide;
    /// <summary>
    /// While this is above zero the selection-change hooks return early. Programmatic assignments
    /// in InitializeAsync, ResetAsync and LoadStudentsAsync therefore do not start their own
    /// reloads.
    /// </summary>
    private int _suspend;
    /// <summary>
    /// Generation number for preview loads. LoadPreviewAsync captures an incremented value and
    /// InvalidateRows bumps it, so a response that arrives after a newer request or an invalidation
    /// is dropped instead of overwriting current state.
    /// </summary>
    private int _previewVersion;
    /// <summary>
    /// True once _loadedRows holds the report for the current class, month and year.
    /// EnsureRowsThenShowAsync checks it so that changing only the student needs no new service
    /// call.
    /// </summary>
    private bool _rowsReady;
    /// <summary>
    /// Holds the rows for every student returned for the class and period. ShowPointsForStudent
    /// filters them per student, so they stay cached across student switches.
    /// </summary>
    private List<ExportRow> _loadedRows = new();

    public string Title { get; } = "Export Rekap Monitoring";

    /// <summary>
    /// Depends only on the readonly _schoolWide, so it cannot change after construction and raises
    /// no change notification.
    /// </summary>
    public string Subtitle => _schoolWide
        ? "Unduh rekap monitoring satu kelas atau seluruh kelas di sekolah."
        : "Unduh rekap monitoring untuk kelas yang Anda ampu.";

    public string ClassHint => _schoolWide
        ? "Semua kelas mengunduh rekap seluruh kelas di sekolah."
        : "Hanya kelas yang Anda ampu.";

    public string StudentHint => "Pilih siswa. Preview menampilkan seluruh pekan yang sudah dimonitor pada bulan dan tahun ini.";

    /// <summary>
    /// Computed from SelectedStudent. ShowPointsForStudent raises its notification explicitly
    /// because the generator does not.
    /// </summary>
    public string EmptyPreviewText => SelectedStudent is null
        ? "Pilih siswa untuk menampilkan rekapan monitoring."
        : "Belum ada rekapan monitoring untuk siswa ini pada bulan dan tahun ini.";

    /// <summary>
    /// HasPreview and ShowEmptyPreview are computed. NotifyPreviewState refreshes them wherever
    /// PreviewRowCount or IsLoading may have changed.
    /// </summary>
    public bool HasPreview => PreviewRowCount > 0;

    public bool ShowEmptyPreview => !IsLoading && PreviewRowCount == 0;

    public ObservableCollection<PeriodOption> Months { get; } = new();
    public ObservableCollection<PeriodOption> Years { get; } = new();
    public ObservableCollection<ClassChoice> AvailableClasses { get; } = new();
    public ObservableCollection<StudentChoice> AvailableStudents { get; } = new();
    public ObservableCollection<ExportRow> PreviewData { get; } = new();
    public ObservableCollection<WeekSheet> WeekSheets { get; } = new();

    /// <summary>
    /// Each [ObservableProperty] field generates a public property and a partial On...Changed hook,
    /// implemented further down. Only assigning the property, not the field, raises notifications
    /// and runs the hook.
    /// </summary>
    [ObservableProperty]
    private PeriodOption? selectedMonthOption;

    [ObservableProperty]
    private PeriodOption? selectedYearOption;

    [ObservableProperty]
    private ClassChoice? selectedClassOption;

    [ObservableProperty]
    private StudentChoice? selectedStudent;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool exportAsPdf = true;

    [ObservableProperty]
    private bool exportAsExcel;

    [ObservableProperty]
    private int previewRowCount;

    /// <summary>
    /// These Total* properties accumulate over all week sheets of the month. Each WeekSheet keeps
    /// its own per-week totals separately.
    /// </summary>
    [ObservableProperty]
    private int totalSenin;

    [ObservableProperty]
    private int totalSelasa;

    [ObservableProperty]
    private int totalRabu;

    [ObservableProperty]
    private int totalKamis;

    [ObservableProperty]
    private int totalJumat;

    [ObservableProperty]
    private int grandTotal;

    [ObservableProperty]
    private int weekCount;

    /// <summary>
    /// Holds "month year" for the selected student. It is the PDF title and the fallback preface.
    /// </summary>
    [ObservableProperty]
    private string weekCaption = string.Empty;

    [ObservableProperty]
    private string scoreCaption = string.Empty;

    [ObservableProperty]
    private string notesText = string.Empty;

    public bool HasNotes => !string.IsNullOrWhiteSpace(NotesText);

    /// <summary>
    /// Fills Months with id-ID month names and Years from 2024 through next year, then selects the
    /// current month and year. For a current year of 2026, Years holds 2024 to 2027 and 2026 is
    /// selected.
    /// </summary>
    public ExportRekapViewModel(SupabaseService service, Guid userId, bool schoolWide = false)
    {
        _service = service;
        _userId = userId;
        _schoolWide = schoolWide;

        var culture = CultureInfo.GetCultureInfo("id-ID");
        for (int i = 1; i <= 12; i++)
        {
            string monthName = culture.DateTimeFormat.GetMonthName(i);
            if (monthName.Length > 0)
            {
                // Uppercases the first character with the same culture, so labels start with a
                // capital whatever casing the culture returns. The Length check keeps the slice
                // from running on an empty name.
                monthName = char.ToUpper(monthName[0], culture) + monthName[1..];
            }
            Months.Add(new PeriodOption(i, monthName));
        }

        int thisYear = DateTime.Now.Year;
        for (int year = 2024; year <= thisYear + 1; year++)
        {
            Years.Add(new PeriodOption(year, year.ToString(CultureInfo.InvariantCulture)));
        }

        // Months index 0 is January, hence the minus one. This assignment runs
        // OnSelectedMonthOptionChanged, but with no student selected it only rebuilds an empty
        // preview and starts no load.
        SelectedMonthOption = Months[DateTime.Now.Month - 1];
        SelectedYearOption = Years.FirstOrDefault(year => year.Value == thisYear) ?? Years[^1];
    }

    /// <summary>
    /// Rooms load while hooks are suspended, so selecting the default class does not start
    /// LoadStudentsAsync in the middle of the update. Students are then loaded explicitly after the
    /// counter is restored.
    /// </summary>
    public async Task InitializeAsync()
    {
        _suspend++;
        IsLoading = true;
        NotifyPreviewState();
        try
        {
            var rooms = _schoolWide
                ? await _service.GetClassRoomsAsync()
                : await _service.GetClassRoomsForTeacherAsync(_userId);

            AvailableClasses.Clear();
            // A class choice with a null Id means the whole school everywhere in this class. In
            // school-wide mode that entry comes first, so it becomes the default.
            if (_schoolWide) AvailableClasses.Add(new ClassChoice(null, "Semua kelas", null));
            // Rooms are sorted by name, and a blank name gets a generic label so the list never
            // shows an empty entry.
            foreach (var room in rooms.OrderBy(room => room.Name))
            {
                AvailableClasses.Add(new ClassChoice(room.Id,
                    string.IsNullOrWhiteSpace(room.Name) ? "Kelas" : room.Name, room));
            }

            SelectedClassOption = AvailableClasses.FirstOrDefault();
            // Checks rooms.Count rather than AvailableClasses, because the all-classes entry would
            // otherwise hide a school with no rooms.
            StatusMessage = rooms.Count == 0
                ? (_schoolWide ? "Belum ada kelas di sekolah ini." : "Tidak ada kelas yang ditugaskan untuk Anda.")
                : string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = "Gagal memuat kelas: " + ex.Message;
            Log.Error(ex, "Failed to initialize export rekap");
        }
        finally
        {
            _suspend--;
            IsLoading = false;
            NotifyPreviewState();
        }

        // If loading rooms threw before any class was selected, this is skipped and no student
        // request is made.
        if (SelectedClassOption != null)
            await LoadStudentsAsync();
    }

    /// <summary>
    /// A new month drops the cached rows, and the version bump makes any in-flight load irrelevant.
    /// The sheets are cleared, and the report is fetched again only when a student is selected.
    /// </summary>
    partial void OnSelectedMonthOptionChanged(PeriodOption? value)
    {
        if (_suspend > 0 || value == null) return;
        InvalidateRows();
        ShowPointsForStudent();
        if (SelectedStudent != null)
            _ = LoadPreviewAsync();
        else
            ShowPointsForStudent();
    }

    /// <summary>
    /// Same flow as a month change: invalidate, clear, and refetch only if a student is selected.
    /// </summary>
    partial void OnSelectedYearOptionChanged(PeriodOption? value)
    {
        if (_suspend > 0 || value == null) return;
        InvalidateRows();
        ShowPointsForStudent();
        if (SelectedStudent != null)
            _ = LoadPreviewAsync();
        else
            ShowPointsForStudent();
    }

    /// <summary>
    /// Reloading the student list also clears the selected student and the cached rows.
    /// </summary>
    partial void OnSelectedClassOptionChanged(ClassChoice? value)
    {
        if (_suspend > 0 || value == null) return;
        _ = LoadStudentsAsync();
    }

    /// <summary>
    /// A null student just clears the sheets. Otherwise cached rows are reused when ready, so
    /// picking another student in the same class and month makes no service call.
    /// </summary>
    partial void OnSelectedStudentChanged(StudentChoice? value)
    {
        if (_suspend > 0) return;
        if (value == null)
        {
            ShowPointsForStudent();
            return;
        }
        _ = EnsureRowsThenShowAsync();
    }

    /// <summary>
    /// Hooks are suspended so the month, year and class assignments do not each launch a reload.
    /// The single LoadStudentsAsync afterwards also invalidates the rows cached for the old period.
    /// The format flags are not covered by _suspend, and their hooks keep them exclusive.
    /// </summary>
    [RelayCommand]
    private async Task ResetAsync()
    {
        _suspend++;
        SelectedMonthOption = Months.FirstOrDefault(month => month.Value == DateTime.Now.Month)
                             ?? Months.FirstOrDefault();
        SelectedYearOption = Years.FirstOrDefault(year => year.Value == DateTime.Now.Year)
                            ?? Years.LastOrDefault();
        SelectedClassOption = AvailableClasses.FirstOrDefault();
        ExportAsPdf = true;
        ExportAsExcel = false;
        _suspend--;

        await LoadStudentsAsync();
    }

    /// <summary>
    /// Export requires built sheets and a selected month, year and student. In teacher mode it also
    /// requires a concrete class. The file name combines student, class, month label and year.
    /// </summary>
    [RelayCommand]
    private async Task ExportAsync()
    {
        if (WeekSheets.Count == 0 || SelectedMonthOption == null || SelectedYearOption == null || SelectedStudent == null)
        {
            StatusMessage = SelectedStudent == null ? "Pilih siswa terlebih dahulu." : "Tidak ada rekapan untuk diekspor pada bulan dan tahun ini.";
            return;
        }

        if (!_schoolWide && (SelectedClassOption?.Id == null))
        {
            StatusMessage = "Pilih kelas yang Anda ampu sebelum mengunduh.";
            return;
        }

        // A null Id is the all-classes choice, so the file name uses a fixed label instead of a
        // class name.
        var className = SelectedClassOption?.Id == null
            ? "Semua_Kelas"
            : (SelectedClassOption?.Name ?? "Kelas");

        var config = new ExportConfig
        {
            FileName = $"Detail_Monitoring_{SelectedStudent.Name}_{className}_{SelectedMonthOption.Label}_{SelectedYearOption.Value}",
            IncludeHeader = true,
            IncludeDateTime = true,
            DateFormat = "dd/MM/yyyy HH:mm",
            Preface = $"{WeekCaption} | Siswa: {SelectedStudent.Name} | Kelas: {SelectedClassOption?.Name ?? className} | {WeekSheets.Count} pekan | Total seluruh pekan: {GrandTotal}"
        };

        // One local value decides the dialog's file name, filter, default extension and the writer
        // used afterwards.
        var exportAsExcel = ExportAsExcel;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = exportAsExcel ? config.SafeFileName + ".xls" : config.SafeFileName + ".pdf",
            Filter = exportAsExcel ? "Excel (*.xls)|*.xls" : "PDF (*.pdf)|*.pdf",
            DefaultExt = exportAsExcel ? ".xls" : ".pdf"
        };

        // ShowDialog returns a nullable bool, so anything other than true, including a closed
        // dialog, counts as cancelled.
        if (dialog.ShowDialog() != true)
        {
            StatusMessage = "Ekspor dibatalkan.";
            return;
        }

        try
        {
            if (exportAsExcel)
            {
                // The XML is written as UTF-8 with a byte order mark, because UTF8Encoding(true)
                // emits one.
                var xml = BuildExcelXml(config.Preface ?? WeekCaption);
                await File.WriteAllTextAsync(dialog.FileName, xml, new System.Text.UTF8Encoding(true));
            }
            else
            {
                // The PDF is drawn and saved synchronously on the calling thread.
                WriteMonitoringPdf(dialog.FileName, config.Preface ?? WeekCaption);
            }
            StatusMessage = "File berhasil disimpan: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            StatusMessage = "Gagal menyimpan file: " + ex.Message;
            Log.Error(ex, "Failed to export monitoring rekap");
        }
    }

    /// <summary>
    /// Fetches the month's report for the selected class, or for the whole school when the
    /// all-classes entry is chosen in school-wide mode. It caches the rows and rebuilds the sheets
    /// for the selected student.
    /// </summary>
    private async Task LoadPreviewAsync()
    {
        if (SelectedMonthOption == null || SelectedYearOption == null)
        {
            return;
        }

        // In teacher mode without a concrete class, the preview is cleared and the service is
        // never called.
        if (!_schoolWide && SelectedClassOption?.Id == null)
        {
            PreviewData.Clear();
            PreviewRowCount = 0;
            StatusMessage = "Pilih kelas yang Anda ampu.";
            NotifyPreviewState();
            return;
        }

        // Any later call or InvalidateRows changes _previewVersion. Example: choosing March and
        // then April quickly moves the counter 3→4→5 and 6→7, so the March response, tagged 5,
        // returns without touching _loadedRows.
        var version = ++_previewVersion;
        IsLoading = true;
        StatusMessage = string.Empty;

        try
        {
            // The flag is true only for the all-classes entry in school-wide mode, where the class
            // Id is null.
            var rows = await _service.GetMonitoringReportAsync(
                SelectedClassOption?.Id,
                _schoolWide && SelectedClassOption?.Id == null,
                SelectedMonthOption.Value,
                SelectedYearOption.Value);

            if (version != _previewVersion) return;
            _loadedRows = rows;
            _rowsReady = true;
            ShowPointsForStudent();

            // The service's LastError is shown only when a selected student has nothing to
            // display. Otherwise the status becomes the empty-state text or is cleared.
            if (!string.IsNullOrWhiteSpace(_service.LastError) && SelectedStudent != null && PreviewRowCount == 0)
                StatusMessage = _service.LastError;
            else if (SelectedStudent != null && PreviewRowCount == 0)
                StatusMessage = EmptyPreviewText;
            else
                StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            if (version != _previewVersion) return;
            PreviewData.Clear();
            PreviewRowCount = 0;
            StatusMessage = "Gagal memuat pratinjau: " + ex.Message;
            Log.Error(ex, "Failed to preview monitoring rekap");
        }
        finally
        {
            // Only the latest load clears IsLoading, so an older call that finishes late cannot
            // hide the indicator of a newer one.
            if (version == _previewVersion)
            {
                IsLoading = false;
                NotifyPreviewState();
            }
        }
    }

    /// <summary>
    /// Fetches rows only when the cache is not ready. Otherwise it rebuilds the sheets from the
    /// cached rows.
    /// </summary>
    private async Task EnsureRowsThenShowAsync()
    {
        if (!_rowsReady)
            await LoadPreviewAsync();
        else
            ShowPointsForStudent();
    }

    /// <summary>
    /// Captures the requested class so a change during the await can be detected. Clearing runs
    /// under suspension, so setting SelectedStudent to null does not run its hook. The cached rows
    /// are invalidated because they belong to the previous class.
    /// </summary>
    private async Task LoadStudentsAsync()
    {
        var requestedClass = SelectedClassOption;
        _suspend++;
        try
        {
            AvailableStudents.Clear();
            SelectedStudent = null;
            InvalidateRows();
            ShowPointsForStudent();

            if (SelectedClassOption == null)
            {
                return;
            }

            if (!_schoolWide && SelectedClassOption.Id == null)
            {
                StatusMessage = "Pilih kelas yang Anda ampu.";
                return;
            }

            var members = await _service.GetClassMembersAsync(SelectedClassOption.Id);
            // If the class changed while members were loading, this result is discarded. The
            // re-run at the end loads the newer class.
            if (!ReferenceEquals(requestedClass, SelectedClassOption)) return;
            // Members without a student are dropped. Missing roll numbers sort last via
            // int.MaxValue, and creation time then Id break ties, giving a repeatable order.
            var students = members
                .Where(member => member.Student != null)
                .OrderBy(member => member.RollNumber ?? int.MaxValue)
                .ThenBy(member => member.CreatedAt)
                .ThenBy(member => member.Id)
                .ToList();

            // In teacher mode, when the room has an assistant teacher, the sorted list is split by
            // position. The homeroom teacher gets even indices and any other teacher odd ones.
            // With students A–E, the homeroom teacher sees A, C, E and the other teacher B, D.
            if (!_schoolWide && SelectedClassOption.Room?.AssistantTeacherId is not null)
            {
                var room = SelectedClassOption.Room;
                var isHomeroom = room.HomeroomTeacherId == _userId;
                students = students.Where((_, index) => isHomeroom ? index % 2 == 0 : index % 2 == 1).ToList();
            }

            // In all-classes mode the display label appends each student's class name when one is
            // present.
            var includeClassName = _schoolWide && SelectedClassOption.Id == null;
            foreach (var member in students)
            {
                var name = string.IsNullOrWhiteSpace(member.Student!.FullName) ? "Siswa" : member.Student!.FullName;
                var display = includeClassName && !string.IsNullOrWhiteSpace(member.ClassRoom?.Name)
                    ? $"{name} — {member.ClassRoom!.Name}"
                    : name;
                // The bare name is kept apart from the display label. BelongsToSelectedStudent's
                // name fallback and the export file name use the bare name.
                AvailableStudents.Add(new StudentChoice(member.StudentId, name, display));
            }
            StatusMessage = AvailableStudents.Count == 0 ? "Tidak ada siswa pada kelas ini." : string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = "Gagal memuat siswa: " + ex.Message;
            Log.Error(ex, "Failed to load students for export rekap");
        }
        finally
        {
            _suspend--;
            NotifyPreviewState();
        }

        // The class hook returned early while _suspend was raised. So if the selection moved
        // during the load, this re-run is the only thing that loads the latest class.
        if (!ReferenceEquals(requestedClass, SelectedClassOption) && SelectedClassOption != null)
            await LoadStudentsAsync();
    }

    private bool BelongsToSelectedStudent(ExportRow row)
    {
        if (SelectedStudent == null) return false;
        // Matches by Id when the row has one; otherwise falls back to a case-insensitive name
        // comparison.
        if (row.StudentId != Guid.Empty) return row.StudentId == SelectedStudent.Id;
        return string.Equals(row.StudentName, SelectedStudent.Name, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Rebuilds all sheets and totals from the cached rows without calling the service. Everything
    /// is reset first, so repeated calls give the same result.
    /// </summary>
    private void ShowPointsForStudent()
    {
        WeekSheets.Clear();
        WeekCount = 0;
        TotalSenin = TotalSelasa = TotalRabu = TotalKamis = TotalJumat = GrandTotal = 0;
        NotesText = string.Empty;

        if (SelectedStudent != null)
        {
            var studentRows = _loadedRows.Where(BelongsToSelectedStudent).ToList();
            var monthName = SelectedMonthOption?.Label ?? "";
            var year = SelectedYearOption?.Value.ToString(CultureInfo.InvariantCulture) ?? "";

            // One sheet per pekan (week) found this month.
            foreach (var week in studentRows.Select(row => row.WeekNumber).Where(week => week > 0).Distinct().OrderBy(week => week))
            {
                var weekRows = studentRows.Where(row => row.WeekNumber == week).ToList();
                // If a week has any rows typed "Sekolah", only those are used. Otherwise only rows
                // of the first row's type are used, and rows whose indicator is "—" are excluded.
                var type = weekRows.Any(row => row.TypeLabel == "Sekolah") ? "Sekolah" : weekRows.FirstOrDefault()?.TypeLabel;
                var lines = weekRows
                    .Where(row => row.TypeLabel == type && row.Indicator != "—")
                    .OrderBy(row => row.SortOrder)
                    .ThenBy(row => row.Indicator, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                // A week whose filtered rows are empty produces no sheet, so WeekCount can be
                // lower than the number of distinct weeks.
                if (lines.Count == 0) continue;

                var sheet = new List<ScoreSheetLine>();
                int sn = 0, sl = 0, rb = 0, km = 0, jm = 0;
                int num = 1;
                foreach (var row in lines)
                {
                    // Each day is normalized to "0", "1" or "-", and Day turns the mark back into
                    // a number. Example: inputs "1","0","","1","2" become 1,0,-,1,- with a row
                    // total of 2.
                    var vsn = Mark(row.Senin);
                    var vsl = Mark(row.Selasa);
                    var vrb = Mark(row.Rabu);
                    var vkm = Mark(row.Kamis);
                    var vjm = Mark(row.Jumat);
                    int rowTotal = Day(vsn) + Day(vsl) + Day(vrb) + Day(vkm) + Day(vjm);
                    sheet.Add(new ScoreSheetLine
                    {
                        Number = num,
                        Kegiatan = row.Indicator,
                        Senin = vsn,
                        Selasa = vsl,
                        Rabu = vrb,
                        Kamis = vkm,
                        Jumat = vjm,
                        Total = rowTotal,
                        IsAlt = (num % 2) == 0
                    });
                    num++;
                    sn += Day(vsn);
                    sl += Day(vsl);
                    rb += Day(vrb);
                    km += Day(vkm);
                    jm += Day(vjm);
                }

                // Per-week totals go into the sheet and are also added to the month totals below.
                var weekGrand = sn + sl + rb + km + jm;
                WeekSheets.Add(new WeekSheet
                {
                    Caption = $"Pekan {week} · {monthName} {year}".Trim(),
                    Notes = lines.Select(row => row.Notes).FirstOrDefault(note => !string.IsNullOrWhiteSpace(note)) ?? string.Empty,
                    TotalSenin = sn, TotalSelasa = sl, TotalRabu = rb, TotalKamis = km, TotalJumat = jm,
                    GrandTotal = weekGrand,
                    Lines = sheet
                });
                TotalSenin += sn; TotalSelasa += sl; TotalRabu += rb; TotalKamis += km; TotalJumat += jm;
            }

            GrandTotal = TotalSenin + TotalSelasa + TotalRabu + TotalKamis + TotalJumat;
            WeekCount = WeekSheets.Count;
            WeekCaption = $"{monthName} {year}".Trim();
        }
        else
        {
            WeekCaption = string.Empty;
        }

        // Counts displayed lines across all sheets. This count drives HasPreview and the
        // empty-state messages.
        PreviewRowCount = WeekSheets.Sum(sheet => sheet.Lines.Count);
        OnPropertyChanged(nameof(EmptyPreviewText));
        NotifyPreviewState();
    }

    /// <summary>
    /// Anything other than exactly "0" or "1", including null, empty and other digits, becomes "-".
    /// </summary>
    private static string Mark(string value)
    {
        return value is "0" or "1" ? value : "-";
    }

    private static int Day(string value)
    {
        // "-" and any unparsable text count as zero.
        return int.TryParse(value, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Draws the sheets top to bottom on A4 pages with a y cursor. Before drawing, it starts a new
    /// page if too little room is left: 120 points for a sheet heading, 70 for a row or total row,
    /// 50 for the footer.
    /// </summary>
    private void WriteMonitoringPdf(string path, string preface)
    {
        var doc = new PdfSharpCore.Pdf.PdfDocument();
        doc.Info.Title = WeekCaption;
        doc.Info.Author = "Sekolah Contoh";
        doc.Info.Creator = "Contoh LMS";

        var page = doc.AddPage();
        page.Size = PdfSharpCore.PageSize.A4;
        var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(page);

        var accent = PdfSharpCore.Drawing.XColor.FromArgb(255, 15, 93, 58);
        var ink = PdfSharpCore.Drawing.XColor.FromArgb(255, 26, 22, 18);
        var muted = PdfSharpCore.Drawing.XColor.FromArgb(255, 107, 100, 92);
        var border = PdfSharpCore.Drawing.XColor.FromArgb(255, 224, 223, 217);
        var stripe = PdfSharpCore.Drawing.XColor.FromArgb(255, 237, 242, 239);
        var titleFont = new PdfSharpCore.Drawing.XFont("Helvetica", 16, PdfSharpCore.Drawing.XFontStyle.Bold);
        var secTitle = new PdfSharpCore.Drawing.XFont("Helvetica", 11, PdfSharpCore.Drawing.XFontStyle.Bold);
        var cellFont = new PdfSharpCore.Drawing.XFont("Helvetica", 10);
        var metaFont = new PdfSharpCore.Drawing.XFont("Helvetica", 9);

        double margin = 40;
        double y = margin;

        // A local function, so reassigning page, gfx and y is visible to the drawing code below.
        // The old graphics object is disposed before the next page is opened.
        void NewPage()
        {
            gfx.Dispose();
            page = doc.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(page);
            y = margin;
        }

        // Measured on the first page, and every page is A4, so the value holds throughout. With an
        // A4 width of about 595 points and margins of 40, this is about 515 points, leaving about
        // 175 for the Kegiatan column.
        var contentWidth = page.Width.Point - margin * 2;
        gfx.DrawString("Detail Monitoring", titleFont, new PdfSharpCore.Drawing.XSolidBrush(accent),
            new PdfSharpCore.Drawing.XRect(margin, y, contentWidth, 22), PdfSharpCore.Drawing.XStringFormats.TopLeft);
        y += 26;
        gfx.DrawString(preface, metaFont, new PdfSharpCore.Drawing.XSolidBrush(muted),
            new PdfSharpCore.Drawing.XRect(margin, y, contentWidth, 32), PdfSharpCore.Drawing.XStringFormats.TopLeft);
        y += 40;

        // Sheet per pekan — kolom nilai sudah tanpa pewarnaan.
        double[] cols = { 28, contentWidth - 28 - 6 * 52, 52, 52, 52, 52, 52, 52 };
        string[] hdr = { "No", "Kegiatan", "Sn", "Sl", "Rb", "Km", "Jm", "Total" };
        double rowH = 22;

        foreach (var sheet in WeekSheets)
        {
            if (y > page.Height.Point - 120)
                NewPage();

            gfx.DrawString(sheet.Caption, secTitle, new PdfSharpCore.Drawing.XSolidBrush(ink),
                new PdfSharpCore.Drawing.XRect(margin, y, contentWidth, 16), PdfSharpCore.Drawing.XStringFormats.TopLeft);
            y += 18;
            gfx.DrawString($"Total Skor: {sheet.GrandTotal}", cellFont, new PdfSharpCore.Drawing.XSolidBrush(ink),
                new PdfSharpCore.Drawing.XRect(margin, y, contentWidth, 14), PdfSharpCore.Drawing.XStringFormats.TopLeft);
            y += 16;

            if (sheet.HasNotes)
            {
                gfx.DrawString("Catatan: " + sheet.Notes, metaFont, new PdfSharpCore.Drawing.XSolidBrush(muted),
                    new PdfSharpCore.Drawing.XRect(margin, y, contentWidth, 28), PdfSharpCore.Drawing.XStringFormats.TopLeft);
                y += 30;
            }

            // Header row, drawn with the section font on a filled background.
            DrawPdfRow(gfx, margin, y, cols, hdr, secTitle, ink,
                PdfSharpCore.Drawing.XColor.FromArgb(255, 243, 238, 230), bold: true);
            y += rowH;

            foreach (var row in sheet.Lines)
            {
                if (y > page.Height.Point - 70)
                    NewPage();
                string[] cells =
                {
                    row.Number.ToString(),
                    row.Kegiatan,
                    row.Senin, row.Selasa, row.Rabu, row.Kamis, row.Jumat,
                    row.Total.ToString()
                };
                DrawPdfRow(gfx, margin, y, cols, cells, cellFont, ink, row.IsAlt ? stripe : PdfSharpCore.Drawing.XColors.White, bold: false);
                y += rowH;
            }

            if (y > page.Height.Point - 70)
                NewPage();
            string[] total = { "", "Total Nilai",
                sheet.TotalSenin.ToString(CultureInfo.InvariantCulture),
                sheet.TotalSelasa.ToString(CultureInfo.InvariantCulture),
                sheet.TotalRabu.ToString(CultureInfo.InvariantCulture),
                sheet.TotalKamis.ToString(CultureInfo.InvariantCulture),
                sheet.TotalJumat.ToString(CultureInfo.InvariantCulture),
                sheet.GrandTotal.ToString(CultureInfo.InvariantCulture)
            };
            DrawPdfRow(gfx, margin, y, cols, total, secTitle, ink, PdfSharpCore.Drawing.XColor.FromArgb(255, 243, 238, 230), bold: true);
            // The extra 22 points separate this sheet's table from the next sheet's heading.
            y += rowH + 22;
        }

        if (y > page.Height.Point - 50)
            NewPage();
        gfx.DrawLine(new PdfSharpCore.Drawing.XPen(border, 1), margin, y, margin + contentWidth, y);
        y += 8;
        gfx.DrawString($"Diekspor pada: {DateTime.Now:dd/MM/yyyy HH:mm} · Contoh LMS",
            metaFont, new PdfSharpCore.Drawing.XSolidBrush(muted), new PdfSharpCore.Drawing.XRect(margin, y, contentWidth, 14), PdfSharpCore.Drawing.XStringFormats.TopLeft);

        // Graphics are disposed before Save so the last page's drawing is complete.
        gfx.Dispose();
        doc.Save(path);
    }

    /// <summary>
    /// Builds a single-worksheet SpreadsheetML document. Week sheets are stacked vertically, each
    /// followed by an empty row.
    /// </summary>
    private string BuildExcelXml(string preface)
    {
        var sb = new System.Text.StringBuilder();

        void Row(params string[] cells)
        {
            sb.Append("<Row>");
            foreach (var cell in cells)
            {
                // Every cell is typed String, numbers included. SecurityElement.Escape replaces
                // XML special characters, so names and notes cannot break the markup.
                sb.Append("<Cell><Data ss:Type=\"String\">")
                  .Append(System.Security.SecurityElement.Escape(cell) ?? string.Empty)
                  .Append("</Data></Cell>");
            }
            sb.Append("</Row>");
        }

        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.Append("<?mso-application progid=\"Excel.Sheet\"?>");
        sb.Append("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
        sb.Append("<Worksheet ss:Name=\"Rekap Monitoring\"><Table>");

        // The preface row is written only when it has visible text.
        if (!string.IsNullOrWhiteSpace(preface))
            Row(preface);

        foreach (var sheet in WeekSheets)
        {
            Row(sheet.Caption);
            Row($"Total Skor: {sheet.GrandTotal}");
            if (sheet.HasNotes)
                Row("Catatan: " + sheet.Notes);
            Row("No", "Kegiatan", "Sn", "Sl", "Rb", "Km", "Jm", "Total");
            foreach (var row in sheet.Lines)
            {
                Row(row.Number.ToString(CultureInfo.InvariantCulture),
                    row.Kegiatan,
                    row.Senin, row.Selasa, row.Rabu, row.Kamis, row.Jumat,
                    row.Total.ToString(CultureInfo.InvariantCulture));
            }
            Row("", "Total Nilai",
                sheet.TotalSenin.ToString(CultureInfo.InvariantCulture),
                sheet.TotalSelasa.ToString(CultureInfo.InvariantCulture),
                sheet.TotalRabu.ToString(CultureInfo.InvariantCulture),
                sheet.TotalKamis.ToString(CultureInfo.InvariantCulture),
                sheet.TotalJumat.ToString(CultureInfo.InvariantCulture),
                sheet.GrandTotal.ToString(CultureInfo.InvariantCulture));
            Row("");
        }

        Row($"Diekspor pada: {DateTime.Now:dd/MM/yyyy HH:mm}");
        sb.Append("</Table></Worksheet></Workbook>");
        return sb.ToString();
    }

    /// <summary>
    /// Lays the cells out left to right using the matching widths, so widths must have at least as
    /// many entries as cells. Column 1 is left-aligned with a 6-point inset and the others are
    /// centered. The fixed 22-point height matches rowH in the caller.
    /// </summary>
    private static void DrawPdfRow(PdfSharpCore.Drawing.XGraphics gfx, double x, double y, double[] widths, string[] cells,
        PdfSharpCore.Drawing.XFont font, PdfSharpCore.Drawing.XColor color, PdfSharpCore.Drawing.XColor background, bool bold)
    {
        double cx = x;
        var brush = new PdfSharpCore.Drawing.XSolidBrush(color);
        var fill = new PdfSharpCore.Drawing.XSolidBrush(background);
        for (int i = 0; i < cells.Length; i++)
        {
            gfx.DrawRectangle(fill, cx, y, widths[i], 22);
            var fmt = i == 1
                ? PdfSharpCore.Drawing.XStringFormats.CenterLeft
                : PdfSharpCore.Drawing.XStringFormats.Center;
            var rect = i == 1
                ? new PdfSharpCore.Drawing.XRect(cx + 6, y, widths[i] - 8, 22)
                : new PdfSharpCore.Drawing.XRect(cx, y, widths[i], 22);
            gfx.DrawString(cells[i] ?? "", font, brush, rect, fmt);
            cx += widths[i];
        }
    }

    /// <summary>
    /// Bumps the version so any in-flight load is ignored, and empties the cache. IsLoading is
    /// reset here because the abandoned load's finally will not clear it.
    /// </summary>
    private void InvalidateRows()
    {
        _previewVersion++;
        _loadedRows = new List<ExportRow>();
        _rowsReady = false;
        IsLoading = false;
    }

    private void NotifyPreviewState()
    {
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(ShowEmptyPreview));
    }

    partial void OnIsLoadingChanged(bool value)
    {
        NotifyPreviewState();
    }

    /// <summary>
    /// Together with OnExportAsExcelChanged this acts like a radio pair. Turning one format on
    /// turns the other off. Turning PDF off while Excel is already off sets PDF back on, so one
    /// format stays selected.
    /// </summary>
    partial void OnExportAsPdfChanged(bool value)
    {
        if (value && ExportAsExcel)
            ExportAsExcel = false;
        else if (!value && !ExportAsExcel)
            ExportAsPdf = true;
    }

    partial void OnExportAsExcelChanged(bool value)
    {
        if (value && ExportAsPdf)
            ExportAsPdf = false;
        else if (!value && !ExportAsPdf)
            ExportAsExcel = true;
    }

    /// <summary>
    /// HasNotes is computed from NotesText, so its notification is raised here.
    /// </summary>
    partial void OnNotesTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasNotes));
    }
}
