/*
 * Loads teachers, assistant teachers and per-subject score progress, sums the progress per
 * teacher, and then drives a three-level drill-down: the teacher list, one teacher's subjects, and
 * the score matrix of one subject's class. The ShowTeachers, ShowSubjects and ShowScores flags
 * choose the visible level, and the load, open and Back methods switch them between levels.
 * LoadTeachersAsync has to run first, because it fills _progressBySubject for OpenTeacherAsync and
 * _allTeachers for the search filter. IsLoading starts true, so both open commands do nothing
 * until that first load ends.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

/// <summary>
/// Operator monitoring view of the submitted scores: overall and per-teacher progress,
/// the subjects a teacher holds, and the score matrix of a subject's class.
/// </summary>
public partial class OperatorNilaiLiveViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;

    [ObservableProperty] private int _totalFilled;
    [ObservableProperty] private int _totalExpected;
    [ObservableProperty] private string _throughLabel;
    /// <summary>
    /// Builds a new array on every read and ignores the search filter, so it always holds the full
    /// teacher list from the last load.
    /// </summary>
    public IReadOnlyList<OperatorTeacherPick> OverviewTeachers => _allTeachers.ToArray();
    private readonly List<OperatorTeacherPick> _allTeachers = new();
    /// <summary>
    /// Keyed by class-subject id and replaced on every load; OpenTeacherAsync reads it to copy
    /// percentages onto a teacher's subjects.
    /// </summary>
    private Dictionary<Guid, ScoreProgressEntry> _progressBySubject = new();
    /// <summary>
    /// Summed filled and expected slots plus the number of progress entries for each teacher or
    /// assistant id.
    /// </summary>
    private Dictionary<Guid, (int Filled, int Expected, int SubjectCount)> _progressByTeacher = new();

    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _searchQuery = "";
    [ObservableProperty] private string _teacherName = "";
    [ObservableProperty] private string _subjectHeading = "";
    [ObservableProperty] private bool _showTeachers = true;
    [ObservableProperty] private bool _showSubjects;
    [ObservableProperty] private bool _showScores;
    [ObservableProperty] private ObservableCollection<OperatorTeacherPick> _teachers = new();
    [ObservableProperty] private bool _hasTeachers;
    [ObservableProperty] private ObservableCollection<TeacherSubjectDuty> _subjects = new();
    [ObservableProperty] private bool _hasSubjects;
    [ObservableProperty] private bool _hasScores;
    [ObservableProperty] private DataView _scoreTable;
    /// <summary>
    /// These defaults of 6 and 3 are replaced by StsLogic.ComponentCounts each time a subject
    /// opens.
    /// </summary>
    [ObservableProperty] private int _formatifCount = 6;
    [ObservableProperty] private int _sumatifCount = 3;
    [ObservableProperty] private int _overallPercent;
    [ObservableProperty] private string _overallLabel = "";

    public OperatorNilaiLiveViewModel(SupabaseService supabaseService)
    {
        _supabaseService = supabaseService;
        // Formats today's date with Indonesian month names.
        ThroughLabel = DateTime.Today.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("id-ID"));
    }

    public async Task LoadTeachersAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat daftar guru...";
        ShowTeachers = true;
        ShowSubjects = false;
        ShowScores = false;
        try
        {
            // All three requests start before any await so they run at the same time; reading
            // Result after WhenAll does not block. If any request fails, WhenAll throws and the
            // earlier dictionaries and lists stay as they were.
            var guruTask = _supabaseService.GetUsersByRoleAsync(UserRole.Guru);
            var pendampingTask = _supabaseService.GetUsersByRoleAsync(UserRole.GuruPendamping);
            var progressTask = _supabaseService.GetScoreProgressForSubjectsAsync();
            await Task.WhenAll(guruTask, pendampingTask, progressTask);

            // ToDictionary throws on a duplicate ClassSubjectId, and the catch below reports that
            // as a failed load.
            _progressBySubject = progressTask.Result.ToDictionary(entry => entry.ClassSubjectId);
            _progressByTeacher = new Dictionary<Guid, (int, int, int)>();
            var filledTotal = 0;
            var expectedTotal = 0;
            foreach (var entry in progressTask.Result)
            {
                filledTotal += entry.Filled;
                expectedTotal += entry.Expected;
                // Both the teacher and the assistant teacher count toward progress
                foreach (var personId in new[] { entry.TeacherId, entry.AssistantTeacherId })
                    if (personId is { } id)
                    {
                        // A new id gets (0, 0, 0). For example, an entry of 10 of 30 with teacher
                        // A and assistant B gives both (10, 30, 1); a second entry of 5 of 20 for
                        // A makes A (15, 50, 2).
                        var acc = _progressByTeacher.GetValueOrDefault(id);
                        _progressByTeacher[id] = (acc.Filled + entry.Filled, acc.Expected + entry.Expected, acc.SubjectCount + 1);
                    }
            }
            TotalFilled = filledTotal;
            TotalExpected = expectedTotal;
            // 15 of 50 gives 30; zero expected gives 0 rather than a division by zero. The cap
            // holds it at 100 if filled exceeds expected, and Math.Round sends a tie to the even
            // number, so 12.5 becomes 12.
            OverallPercent = expectedTotal <= 0 ? 0 : Math.Min(100, (int)Math.Round(filledTotal * 100.0 / expectedTotal));
            OverallLabel = $"{filledTotal} dari {expectedTotal} slot nilai terisi";

            _allTeachers.Clear();
            // A user in both role lists keeps the Guru record because that list is concatenated
            // first. Teachers without progress entries are dropped, and the final stable sort puts
            // the lowest percentage first while keeping name order on ties.
            _allTeachers.AddRange(guruTask.Result
                .Concat(pendampingTask.Result)
                .GroupBy(user => user.Id)
                .Select(group => group.First())
                .OrderBy(user => user.FullName)
                .Select(user =>
                {
                    var (filled, expected, subjects) = _progressByTeacher.GetValueOrDefault(user.Id);
                    return new OperatorTeacherPick
                    {
                        Id = user.Id,
                        FullName = string.IsNullOrWhiteSpace(user.FullName) ? "Guru" : user.FullName,
                        RoleLabel = user.Role == UserRole.GuruPendamping ? "Guru pendamping" : "Guru",
                        Percent = expected <= 0 ? 0 : Math.Min(100, (int)Math.Round(filled * 100.0 / expected)),
                        Filled = filled,
                        Expected = expected,
                        SubjectCount = subjects
                    };
                })
                .Where(teacher => teacher.SubjectCount > 0)
                .OrderBy(teacher => teacher.Percent));
            // OverviewTeachers is computed, so its change notice has to be raised by hand.
            OnPropertyChanged(nameof(OverviewTeachers));
            ApplyTeacherFilter();
            StatusMessage = HasTeachers
                ? "Pilih nama guru untuk melihat mapel yang diampu."
                : "Belum ada guru.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load teachers for score review");
            StatusMessage = "Gagal memuat daftar guru.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The query only refilters while the teacher list is shown; Back reapplies it on return.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        if (ShowTeachers)
            ApplyTeacherFilter();
    }

    private void ApplyTeacherFilter()
    {
        // A blank or whitespace query shows every teacher; otherwise it is a case-insensitive
        // substring match on the name.
        var query = SearchQuery.Trim();
        IEnumerable<OperatorTeacherPick> results = _allTeachers;
        if (!string.IsNullOrEmpty(query))
            results = results.Where(teacher => teacher.FullName.Contains(query, StringComparison.OrdinalIgnoreCase));

        // The bound collection is refilled in place rather than replaced, so views keep the same
        // instance.
        Teachers.Clear();
        foreach (var teacher in results)
            Teachers.Add(teacher);
        HasTeachers = Teachers.Count > 0;
    }

    [RelayCommand]
    private async Task OpenTeacherAsync(OperatorTeacherPick teacher)
    {
        // A null pick, or one made while another load is running, is ignored.
        if (teacher == null || IsLoading) return;
        TeacherName = teacher.FullName;
        IsLoading = true;
        StatusMessage = "Memuat mapel...";
        try
        {
            var subjects = await _supabaseService.GetTeacherSubjectDutiesAsync(teacher.Id);
            // Subjects without a progress entry keep the Percent the service returned.
            foreach (var subject in subjects)
                if (_progressBySubject.TryGetValue(subject.Id, out var progress))
                    subject.Percent = progress.Percent;

            Subjects.Clear();
            foreach (var subject in subjects)
                Subjects.Add(subject);
            HasSubjects = Subjects.Count > 0;

            // The level changes only after the load succeeds, so a failure leaves the teacher list
            // on screen.
            ShowTeachers = false;
            ShowSubjects = true;
            ShowScores = false;
            StatusMessage = HasSubjects
                ? "Pilih mapel untuk melihat nilai yang sudah diisi."
                : "Guru ini belum mengampu mapel.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load subjects for teacher {TeacherId}", teacher.Id);
            StatusMessage = "Gagal memuat mapel.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task OpenSubjectAsync(TeacherSubjectDuty duty)
    {
        if (duty == null || IsLoading) return;
        IsLoading = true;
        SubjectHeading = $"{duty.SubjectName} · {duty.ClassName}";
        StatusMessage = "Memuat nilai...";
        try
        {
            // The scores of this single class subject and the students of its class are fetched at
            // the same time.
            var scoresTask = _supabaseService.GetStsScoresAsync(new[] { duty.Id });
            var studentsTask = _supabaseService.GetClassStudentsAsync(duty.ClassRoomId);
            await Task.WhenAll(scoresTask, studentsTask);

            var students = studentsTask.Result;
            var scores = scoresTask.Result;
            // The counts taken from the scores decide how many F and S columns the matrix gets.
            var (formatif, sumatif) = StsLogic.ComponentCounts(scores);
            FormatifCount = formatif;
            SumatifCount = sumatif;
            ScoreTable = BuildMatrix(students, scores, formatif, sumatif);
            // This depends on students, not scores, so a class with students but no scores still
            // shows a matrix of blank cells.
            HasScores = students.Count > 0;

            ShowTeachers = false;
            ShowSubjects = false;
            ShowScores = true;
            StatusMessage = students.Count == 0 ? "Kelas ini belum memiliki siswa." : "";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load scores for subject {SubjectId}", duty.Id);
            StatusMessage = "Gagal memuat nilai.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Back()
    {
        StatusMessage = "";
        // From the score matrix this goes back to the subject list; from any other level it
        // returns to the teacher list. Subjects is not cleared.
        if (ShowScores)
        {
            ShowScores = false;
            ShowSubjects = true;
            ScoreTable = null;
            HasScores = false;
            StatusMessage = "Pilih mapel untuk melihat nilai yang sudah diisi.";
        }
        else
        {
            ShowSubjects = false;
            ShowTeachers = true;
            ApplyTeacherFilter();
            StatusMessage = "Pilih nama guru untuk melihat mapel yang diampu.";
        }
    }

    private static DataView BuildMatrix(
        IReadOnlyList<SheetStudent> students,
        IReadOnlyList<StsScoreRow> scores,
        int formatif,
        int sumatif)
    {
        // All columns are strings. For example, formatif 2 and sumatif 1 give Nama, F1, F2, S1,
        // STS, SAS.
        var table = new DataTable();
        table.Columns.Add("Nama", typeof(string));
        for (var i = 1; i <= formatif; i++) table.Columns.Add($"F{i}", typeof(string));
        for (var i = 1; i <= sumatif; i++) table.Columns.Add($"S{i}", typeof(string));
        table.Columns.Add("STS", typeof(string));
        table.Columns.Add("SAS", typeof(string));

        // A student with no scores gets an empty group, so that row holds only the name.
        var byStudent = scores.ToLookup(score => score.StudentId);
        foreach (var student in students)
        {
            var row = table.NewRow();
            row["Nama"] = student.FullName;
            foreach (var score in byStudent[student.Id])
            {
                // A null score leaves its cell empty.
                if (score.Score == null) continue;
                var (bucket, index) = StsLogic.Classify(score.Category, score.Title);
                // With "0.##" in invariant culture, 90 becomes "90", 85.5 stays "85.5" and 78.333
                // becomes "78.33".
                var text = score.Score.Value.ToString("0.##", CultureInfo.InvariantCulture);
                // Scores whose bucket is something else, or whose index falls outside the column
                // range, are dropped; a later score for the same cell overwrites an earlier one.
                if (bucket == "sts") row["STS"] = text;
                else if (bucket == "sas") row["SAS"] = text;
                else if (bucket == "formatif" && index >= 1 && index <= formatif) row[$"F{index}"] = text;
                else if (bucket == "sumatif" && index >= 1 && index <= sumatif) row[$"S{index}"] = text;
            }
            table.Rows.Add(row);
        }
        return table.DefaultView;
    }
}
