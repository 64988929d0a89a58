/*
 * Drives a teacher's score-entry screen for the STS matrix. InitializeAsync lists the teacher's
 * class subjects and fills in student counts and average scores. Opening a subject runs
 * LoadMatrixAsync, which fetches students, scores and learning objectives (TP) and builds a
 * string-typed DataTable whose DefaultView becomes Matrix. Assigning Matrix hooks change events,
 * so edits to formative cells recompute the Capaian rows (best and weakest TP per student) and
 * copy them into hidden columns. Generation counters drop stale async results, and SaveAsync sends
 * one payload entry per student in row order.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;


namespace SolleDex.ViewModels;

public partial class NilaiStsViewModel : ObservableObject
{

    /// <summary>
    /// Set while RefreshCapaian runs, because it writes into the matrix rows and those writes can
    /// raise the change events that call it again.
    /// </summary>
    private bool _refreshingCapaian;

    /// <summary>
    /// Score fields hold text such as "95\nTP 2"; when a student has no scores they hold "—".
    /// </summary>
    public record CapaianRow(string Nama, string MaxTpScore, string DescMax, string MinTpScore, string DescMin);

    /// <summary>
    /// Any row change in the view triggers a full recompute of every student's Capaian.
    /// </summary>
    void MatrixChanged(object? sender, ListChangedEventArgs e) => RefreshCapaian();
    void MatrixColumnChanged(object sender, DataColumnChangeEventArgs e)
    {
        // Only formative columns (F1, F2, …) affect Capaian, so edits to STS, SAS or S columns are
        // ignored here; a null column name becomes "" and never matches.
        if (Regex.IsMatch(e.Column?.ColumnName ?? "", @"^F\d+$")) RefreshCapaian();
    }

    /// <summary>
    /// A null selection does not clear the matrix; the previous table stays in place.
    /// </summary>
    partial void OnSelectedSubjectChanged(TeacherClassSubject? value)
    {
        if (value != null) _ = LoadMatrixAsync();
    }

    /// <summary>
    /// Unhooks the old table before hooking the new one, so a replaced table cannot keep refreshing
    /// Capaian. The hidden result columns are added when missing, so RefreshCapaian can write to
    /// them even on a table produced by Resize.
    /// </summary>
    partial void OnMatrixChanged(DataView? oldValue, DataView? newValue)
    {
        if (oldValue != null)
        {
            oldValue.ListChanged -= MatrixChanged;
            oldValue.Table.ColumnChanged -= MatrixColumnChanged;
        }
        if (newValue != null)
        {
            foreach (var c in new[] { "Nisn", "MaxTpScore", "DescMax", "MinTpScore", "DescMin" })
                if (!newValue.Table.Columns.Contains(c)) newValue.Table.Columns.Add(c);
            newValue.ListChanged += MatrixChanged;
            newValue.Table.ColumnChanged += MatrixColumnChanged;
        }
        RefreshCapaian();
    }

    /// <summary>
    /// Rebuilds Capaian from scratch in view order. For each row it takes the parsed
    /// F1..FormatifCount values, then the highest and lowest. Ties keep the lowest TP number,
    /// because the sort is stable. Example: F1=80, F2=95, F3=95, F4=60 gives max TP 2 (95) and min
    /// TP 4 (60). With a single score, both point to the same TP.
    /// </summary>
    void RefreshCapaian()
    {
        if (_refreshingCapaian) return;
        _refreshingCapaian = true;
        try
        {
            Capaian.Clear();
            // Returning here still resets the guard through finally.
            if (Matrix == null) return;
            foreach (DataRowView row in Matrix)
            {
        // Captures the current row, so each result goes both into Capaian and into that row's
        // hidden columns.
        void Add(CapaianRow result)
        {
            Capaian.Add(result);
            row["MaxTpScore"] = result.MaxTpScore;
            row["DescMax"] = result.DescMax;
            row["MinTpScore"] = result.MinTpScore;
            row["DescMin"] = result.DescMin;
        }
        // Columns beyond the table's F columns are skipped, and cells that ParseScore rejects or
        // leaves empty drop out instead of counting as zero.
        var values = Enumerable.Range(1, FormatifCount).Where(i => Matrix.Table.Columns.Contains($"F{i}")).Select(i => new { Index = i, Score = StsLogic.ParseScore(row[$"F{i}"]?.ToString()) }).Where(x => x.Score.HasValue).ToArray();
        var name = row["Nama"]?.ToString() ?? "";
        if (values.Length == 0) Add(new CapaianRow(name, "—", "Belum ada nilai formatif terisi", "—", "Belum ada nilai formatif terisi"));
        else
        {
        var max = values.OrderByDescending(x => x.Score).First(); var min=values.OrderBy(x=>x.Score).First();
        // Prefixes "Ananda" unless the trimmed name is already that word or starts with it
        // followed by a space, so the word is never doubled.
        string narrativeName = name.Trim().Equals("Ananda", StringComparison.OrdinalIgnoreCase) || name.Trim().StartsWith("Ananda ", StringComparison.OrdinalIgnoreCase) ? name.Trim() : "Ananda " + name.Trim();
        // Reads _savedObjectives, so the narrative uses the last saved TP text rather than unsaved
        // drafts. A TP number past the saved list, or blank text, gives a prompt to fill it in.
        // Otherwise a period is added unless the sentence already ends with . ! or ?.
        string Narrative(int i, string phrase) { var text=i<=_savedObjectives.Length ? _savedObjectives[i-1].Trim() : ""; if(string.IsNullOrWhiteSpace(text)) return $"Bunyi TP {i} belum diisi. Lengkapi Tujuan Pembelajaran."; var result=$"{narrativeName} {phrase} dalam {text}"; return result.EndsWith('.')||result.EndsWith('!')||result.EndsWith('?') ? result : result+"."; }
        Add(new(name,$"{max.Score:0.##}\nTP {max.Index}",Narrative(max.Index,"sangat menguasai"),$"{min.Score:0.##}\nTP {min.Index}",Narrative(min.Index,"perlu bimbingan")));
        }
            }
        }
        finally { _refreshingCapaian = false; }
    }
    /// <summary>
    /// Kept current by the CollectionChanged handler attached in the constructor.
    /// </summary>
    public int LearningObjectiveCount => LearningObjectives.Count;
    public ObservableCollection<CapaianRow> Capaian { get; } = new();
    /// <summary>
    /// TP texts as last loaded or saved on the server; these differ from the editable
    /// LearningObjectives drafts.
    /// </summary>
    string[] _savedObjectives = Array.Empty<string>();
    /// <summary>
    /// Same order as the matrix rows; SaveAsync pairs row r with _students[r].
    /// </summary>
    List<SheetStudent> _students = new();

    public ObservableCollection<LearningObjectiveInput> LearningObjectives { get; } = new();
    public ObservableCollection<TeacherClassSubject> Subjects { get; } = new();

    [ObservableProperty] TeacherClassSubject? _selectedSubject;
    [ObservableProperty] DataView? _matrix;
    /// <summary>
    /// Defaults that apply until a subject is loaded.
    /// </summary>
    [ObservableProperty] int _formatifCount = 6, _sumatifCount = 3;
    [ObservableProperty] bool _showDetail, _isBusy;
    [ObservableProperty]
    string _statusMessage = string.Empty;

    private readonly SupabaseService _service;
    private readonly Guid _teacherId;
    /// <summary>
    /// True while LoadMatrixAsync is building the table; Resize refuses to run then.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Each InitializeAsync call increments this; results from an older call are discarded after
    /// every await.
    /// </summary>
    private int _initGen;
    private int _matrixGen;
    /// <summary>
    /// The objectives' UpdatedAt in round-trip ("O") format; it is passed back when saving TP.
    /// </summary>
    private string? _tpVersion;

    public NilaiStsViewModel(SupabaseService service, Guid teacherId)
    {
        _service = service;
        _teacherId = teacherId;
        // Starts with one empty TP input so the list is never empty before a load.
        LearningObjectives.Add(new LearningObjectiveInput { Number = 1 });
        LearningObjectives.CollectionChanged += (_, _) => OnPropertyChanged(nameof(LearningObjectiveCount));
    }

    [RelayCommand]
    private void OpenSubject(TeacherClassSubject? subject)
    {
        if (subject == null) return;
        ShowDetail = true;
        // Re-selecting the same subject would not raise OnSelectedSubjectChanged, so the reload is
        // started directly.
        if (ReferenceEquals(SelectedSubject, subject))
        { _ = LoadMatrixAsync(); return; }
        SelectedSubject = subject;
    }

    [RelayCommand]
    private void Back() => ShowDetail = false;

    /// <summary>
    /// IsBusy is cleared as soon as the subject list arrives, so counts and averages fill in
    /// afterward. The average is rounded to a whole number with the default midpoint-to-even rule:
    /// scores 80 and 85 average 82.5 and show "82". Subjects without any scores show "-".
    /// </summary>
    public async Task InitializeAsync()
    {
        var gen = ++_initGen;
        IsBusy = true;

        var list = await _service.GetTeacherClassSubjectsAsync(_teacherId);
        if (gen != _initGen) return;

        Subjects.Clear();
        foreach (var s in list) Subjects.Add(s);

        StatusMessage = Subjects.Count == 0 ? "Anda belum mengampu mata pelajaran." : string.Empty;
        IsBusy = false;

        if (list.Count == 0) return;

        // Both requests start before either is awaited, so they run concurrently.
        var countsTask = _service.GetClassStudentCountsAsync(list.Select(x => x.ClassRoomId));
        var scoresTask = _service.GetStsScoresAsync(list.Select(x => x.Id));
        await Task.WhenAll(countsTask, scoresTask);
        if (gen != _initGen) return;

        var counts = countsTask.Result;

        var avgBySubject = scoresTask.Result
            .Where(x => x.Score.HasValue)
            .GroupBy(x => x.ClassSubjectId)
            .ToDictionary(g => g.Key, g => Math.Round(g.Average(x => x.Score!.Value)).ToString("0"));

        foreach (var item in list)
        {
            item.StudentCount = counts.TryGetValue(item.ClassRoomId, out var c) ? c : 0;
            item.AverageText = avgBySubject.TryGetValue(item.Id, out var a) ? a : "-";
        }
    }


    async Task LoadMatrixAsync()
    {
        if (SelectedSubject == null) return;
        // A newer load bumps the generation, which makes this one discard its results.
        var gen = ++_matrixGen;
        IsBusy = true;
        _loading = true;

        var subject = SelectedSubject;

        // Students and scores start loading before the TP await; the try below also observes their
        // failures through WhenAll.
        var studentsTask = _service.GetClassStudentsAsync(subject.ClassRoomId);
        var scoresTask = _service.GetStsScoresAsync(new[] { subject.Id });
        LearningObjectiveSet plan;
        try
        {
            plan = await _service.GetLearningObjectivesAsync(subject.Id);
            await Task.WhenAll(studentsTask, scoresTask);
        }
        catch (Exception ex)
        {
            // Only the latest load may clear the grid or report an error.
            if (gen == _matrixGen)
            {
                Matrix = null;
                _loading = false;
                IsBusy = false;
                StatusMessage = "Nilai atau TP tidak dapat dimuat: " + ex.Message;
            }
            return;
        }
        if (gen != _matrixGen) return;

        _students = studentsTask.Result;
        var rows = scoresTask.Result;

        var (f, s) = StsLogic.ComponentCounts(rows);
        // The saved TP count fixes the formative columns. With no saved TP, the highest "Formatif
        // N" title position is used instead; titles such as Formatif 1..Formatif 4 give f=4, and
        // no such titles give 0.
        f = plan.Objectives.Count > 0 ? plan.Objectives.Count
            : rows.Where(r => Regex.IsMatch(r.Title.Trim(), @"^Formatif\s*\d+$", RegexOptions.IgnoreCase)).Select(r => StsLogic.Classify(r.Category, r.Title).Position).DefaultIfEmpty(0).Max();
        // Math.Max keeps at least one TP input even when f is 0 and the table has no F columns.
        SetLearningObjectiveInputs(plan.Objectives, Math.Max(f, 1));
        _savedObjectives = plan.Objectives.ToArray();
        _tpVersion = plan.UpdatedAt?.ToString("O", CultureInfo.InvariantCulture);
        FormatifCount = f;
        SumatifCount = s;

        var table = BuildTable(f, s);
        // Index skor berdasarkan siswa sekali ambil.
        var byStudent = rows.Where(x => x.Score.HasValue).ToLookup(x => x.StudentId);
        int no = 1;
        foreach (var st in _students)
        {
            var dr = table.NewRow();
            dr["No"] = (no++).ToString();
            dr["Nama"] = st.FullName;
            dr["Nisn"] = st.Nisn ?? "";   // dibawa agar validasi baris identik dengan ekspor; tidak ditampilkan
            // Students without scores get an empty sequence from the lookup, so their cells stay
            // blank.
            foreach (var x in byStudent[st.Id])
            {
                var (cat, num) = StsLogic.Classify(x.Category, x.Title);
                // Uses invariant format so the stored text keeps '.' as the decimal separator.
                var val = x.Score!.Value.ToString("0.##", CultureInfo.InvariantCulture);
                if (cat == "sts") dr["STS"] = val;
                else if (cat == "sas") dr["SAS"] = val;
                else if (cat == "formatif" && num >= 1 && num <= f) dr[$"F{num}"] = val;
                else if (cat == "sumatif" && num >= 1 && num <= s) dr[$"S{num}"] = val;
            }
            table.Rows.Add(dr);
        }

        // Assigning Matrix runs OnMatrixChanged, which hooks the events and fills Capaian.
        Matrix = table.DefaultView;
        StatusMessage = _students.Count == 0 ? "Kelas ini belum memiliki siswa." : string.Empty;
        _loading = false;
        IsBusy = false;
    }

    /// <summary>
    /// Every column is a string, so an empty cell means "not graded" and raw input stays as typed
    /// until SaveAsync validates it.
    /// </summary>
    static DataTable BuildTable(int f, int s)
    {
        var tbl = new DataTable();
        tbl.Columns.Add("No", typeof(string));
        tbl.Columns.Add("Nama", typeof(string));
        tbl.Columns.Add("Nisn", typeof(string));
        for (int i = 1; i <= f; i++) tbl.Columns.Add($"F{i}", typeof(string));
        for (int i = 1; i <= s; i++) tbl.Columns.Add($"S{i}", typeof(string));
        tbl.Columns.Add("STS", typeof(string));
        tbl.Columns.Add("SAS", typeof(string));
        return tbl;
    }

    /// <summary>
    /// Accepts 0–30 formative and 1–30 sumatif columns. Rows are copied by column name, so cells of
    /// dropped columns are lost. Only the current last F and S columns are checked for values
    /// before shrinking. The counts are set before Matrix so that the refresh triggered by the
    /// assignment uses the new FormatifCount.
    /// </summary>
    void Resize(int f, int s)
    {
        if (Matrix == null || _loading) return;
        if (f < 0 || s < 1 || f > 30 || s > 30) return;
        var existing = Matrix.Table;
        // Konfigurasi harus predictable: kolom terakhir tidak boleh dipotong diam-diam.
        string? lastF = f < FormatifCount ? $"F{FormatifCount}" : null;
        string? lastS = s < SumatifCount ? $"S{SumatifCount}" : null;
        foreach (var col in new[] { lastF, lastS })
            if (col != null && existing.Rows.Cast<DataRow>().Any(r => !string.IsNullOrWhiteSpace(r[col]?.ToString())) && System.Windows.MessageBox.Show($"Kolom terakhir ({col}) berisi nilai. Nilai akan dihapus saat disimpan. Lanjutkan?", "Hapus kolom", System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes) return;
        var tbl = BuildTable(f, s);
        foreach (DataRow r in existing.Rows)
        {
            var dr = tbl.NewRow();
            foreach (DataColumn c in tbl.Columns)
                if (existing.Columns.Contains(c.ColumnName)) dr[c.ColumnName] = r[c.ColumnName];
            tbl.Rows.Add(dr);
        }
        FormatifCount = f;
        SumatifCount = s;
        Matrix = tbl.DefaultView;
    }

    /// <summary>
    /// Formative columns follow the TP list, so these commands only show guidance.
    /// </summary>
    [RelayCommand] void AddFormatif() => StatusMessage = "Tambahkan TP lalu simpan untuk menambah kolom formatif.";
    [RelayCommand] void RemoveFormatif() => StatusMessage = "Sesuaikan daftar TP untuk mengurangi kolom formatif.";
    [RelayCommand] void AddSumatif() => Resize(FormatifCount, SumatifCount + 1);
    [RelayCommand] void RemoveSumatif() => Resize(FormatifCount, SumatifCount - 1);

    /// <summary>
    /// Pads with blank inputs up to fallback; zero objectives with fallback 4 give four empty
    /// inputs numbered 1–4.
    /// </summary>
    void SetLearningObjectiveInputs(IReadOnlyList<string> objectives, int fallback = 1)
    {
        LearningObjectives.Clear();
        for (int i = 0; i < Math.Max(objectives.Count, fallback); i++)
            LearningObjectives.Add(new() { Number = i + 1, Description = i < objectives.Count ? objectives[i] : "" });
    }

    [RelayCommand]
    private void AddLearningObjective()
    {
        // The 30 limit matches the check in SaveLearningObjectivesAsync.
        if (!IsBusy && LearningObjectives.Count < 30)
            LearningObjectives.Add(new() { Number = LearningObjectives.Count + 1 });
    }

    public void PasteLearningObjectives(int start, string text)
    {
        if (IsBusy) return;
        try
        {
            // Existing entries are overwritten in place and extra values are appended; any
            // exception from parsing becomes the status message.
            var values = ObjectiveClipboard.Paste(LearningObjectives.Select(x => x.Description).ToArray(), start, text);
            for (int i = 0; i < values.Count; i++)
                if (i < LearningObjectives.Count) LearningObjectives[i].Description = values[i];
                else LearningObjectives.Add(new() { Number = i + 1, Description = values[i] });
            StatusMessage = "TP ditempel sebagai draf. Periksa lalu klik Simpan TP.";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private void RemoveLastLearningObjective()
    {
        // Refuses to go below one TP, or to remove a TP whose F column already holds a score.
        if (IsBusy || LearningObjectives.Count <= 1) return;
        var column = $"F{LearningObjectives.Count}";
        if (Matrix?.Table is { } table && table.Columns.Contains(column) && table.Rows.Cast<DataRow>().Any(r => !string.IsNullOrWhiteSpace(r[column]?.ToString())))
        { StatusMessage = "TP terakhir sudah berisi nilai sehingga tidak dapat dihapus."; return; }
        LearningObjectives.RemoveAt(LearningObjectives.Count - 1);
    }

    [RelayCommand]
    private async Task SaveLearningObjectivesAsync()
    {
        if (SelectedSubject == null || Matrix == null || IsBusy) return;
        var subjectId = SelectedSubject.Id;
        var objectives = LearningObjectives.Select(x => x.Description.Trim()).ToArray();
        // Checks run in order: count and length first, then blanks, then scores beyond the new
        // count. The first failure stops the save before any request is sent.
        if (objectives.Length is < 1 or > 30 || objectives.Any(s => s.Length > 2000))
        { StatusMessage = "Isi 1–30 TP, maksimal 2000 karakter per TP."; return; }
        int blank = Array.FindIndex(objectives, string.IsNullOrWhiteSpace);
        if (blank >= 0) { StatusMessage = $"TP {blank + 1} belum diisi."; return; }
        for (int f = objectives.Length + 1; f <= FormatifCount; f++)
            if (Matrix.Table.Rows.Cast<DataRow>().Any(r => !string.IsNullOrWhiteSpace(r[$"F{f}"]?.ToString())))
            { StatusMessage = "TP tidak dapat dikurangi karena kolom terkait sudah berisi nilai."; return; }
        IsBusy = true;
        try
        {
            var saved = await _service.SaveLearningObjectivesAsync(subjectId, objectives, _tpVersion);
            // Abaikan hasil jika pengguna sudah beralih ke kelas lain
            if (SelectedSubject?.Id != subjectId) return;
            _tpVersion = saved.UpdatedAt?.ToString("O", CultureInfo.InvariantCulture);
            SetLearningObjectiveInputs(saved.Objectives);
            // Resize trims or extends the F columns to the saved count; cells beyond it were
            // confirmed empty before saving.
            _savedObjectives = saved.Objectives.ToArray(); Resize(saved.Objectives.Count, SumatifCount); StatusMessage = $"{saved.Objectives.Count} TP tersimpan; kolom formatif disesuaikan.";
        }
        catch (Exception ex) { StatusMessage = $"Gagal menyimpan TP: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (SelectedSubject == null || Matrix == null || IsBusy) return;

        var table = Matrix.Table;

        // Keamanan cetak: jumlah & urutan baris harus identik saat dimuat & disimpan.
        // Kalau siswa diganti di tengah (aksi lain/realtime), JANGAN pernah simpan —
        // nanti cetakan, leger, & raport saling silang antar siswa.
        if (_students.Count == 0 || _students.Count != table.Rows.Count)
        {
            StatusMessage = "Gagal: daftar siswa belum lengkap. Muat ulang kelas sebelum menyimpan nilai.";
            return;
        }

        // Validasi SEMUA sel dulu. Hanya skor kosong ("belum dinilai") yang sah.
        foreach (DataRow row in table.Rows)
        {
            foreach (var col in Enumerable.Range(1, FormatifCount).Select(i => $"F{i}")
                                .Concat(Enumerable.Range(1, SumatifCount).Select(i => $"S{i}"))
                                .Concat(new[] { "STS", "SAS" }))
            {
                if (string.IsNullOrWhiteSpace(row[col]?.ToString()))
                    continue;
                if (StsLogic.ParseScore(row[col]?.ToString()) == null)
                {
                    StatusMessage = $"Gagal: nilai {col} untuk {row["Nama"]} harus angka 0 sampai 100. Isian belum dikirim.";
                    return;
                }
            }
        }

        var payload = new List<(Guid StudentId, decimal?[] Formatif, decimal?[] Sumatif, decimal? Sts, decimal? Sas)>();
        // Row r is sent under _students[r].Id; the count check above keeps the two lists the same
        // length.
        for (int r = 0; r < _students.Count && r < table.Rows.Count; r++)
        {
            var row = table.Rows[r];
            var f = Enumerable.Range(1, FormatifCount).Select(i => StsLogic.ParseScore(row[$"F{i}"]?.ToString())).ToArray();
            var s = Enumerable.Range(1, SumatifCount).Select(i => StsLogic.ParseScore(row[$"S{i}"]?.ToString())).ToArray();
            payload.Add((_students[r].Id, f, s, StsLogic.ParseScore(row["STS"]?.ToString()), StsLogic.ParseScore(row["SAS"]?.ToString())));
        }

        IsBusy = true;
        try
        {
            var (result, message) = await _service.SaveStsMatrixAsync(
                SelectedSubject.Id, _teacherId, FormatifCount, SumatifCount, payload);
            // A success without a server message falls back to the default text.
            StatusMessage = result ? (message ?? "Nilai berhasil disimpan ke server.") : "Gagal: " + message;
        }
        catch (Exception ex)
        {
            StatusMessage = "Gagal menyimpan nilai: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
