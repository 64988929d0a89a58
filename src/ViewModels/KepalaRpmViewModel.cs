/*
 * Builds a review page for one RPM collection period. It loads every period and picks one, then
 * merges that period's submissions with the users in the Guru and GuruPendamping roles into review
 * rows. The rows feed the summary counts and proportional chart segments. A filtered, name-sorted
 * copy of the rows is narrowed by status and search text. A grading dialog creates or updates a
 * submission's grade through the service and reloads the rows on success. A version counter lets
 * only the newest load publish rows, and a suppression flag stops ReloadAsync's own period
 * selection from starting a second load.
 */
using System.Collections.ObjectModel;
using System.IO;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class KepalaRpmViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    private readonly Guid _kepalaId;
    /// <summary>
    /// Set only while ReloadAsync assigns SelectedPeriod, so OnSelectedPeriodChanged skips its load
    /// and ReloadAsync runs the single load itself.
    /// </summary>
    private bool _suppressPeriodLoad;
    /// <summary>
    /// Incremented at the start of each LoadReviewCoreAsync; a load whose number is no longer
    /// current after its service calls returns without building rows, so an earlier, slower load
    /// cannot overwrite a later one.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty] private ObservableCollection<RpmCollectionPeriod> _periods = [];
    [ObservableProperty] private RpmCollectionPeriod? _selectedPeriod;
    [ObservableProperty] private ObservableCollection<RpmTeacherReview> _teacherReviews = [];
    /// <summary>
    /// Replaced with a new collection by ApplyFilter each time, never edited in place.
    /// </summary>
    [ObservableProperty] private ObservableCollection<RpmTeacherReview> _filteredReviews = [];
    [ObservableProperty] private RpmTeacherReview? _selectedReview;
    [ObservableProperty] private RpmSubmission? _selectedSubmission;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// "all" shows every row, "graded" keeps rows that have a grade, and any other value is
    /// compared with StatusKey.
    /// </summary>
    [ObservableProperty] private string _filterStatus = "all";
    [ObservableProperty] private bool _isGradeDialogOpen;
    /// <summary>
    /// Used when the dialog opens for an ungraded submission and restored when it closes.
    /// </summary>
    [ObservableProperty] private string _selectedGrade = "A";
    [ObservableProperty] private string _gradeFeedback = string.Empty;

    // Ringkasan (diminati kepala sekolah)
    [ObservableProperty] private int _totalAssigned;
    [ObservableProperty] private int _submittedCount;
    [ObservableProperty] private int _approvedCount;
    [ObservableProperty] private int _pendingCount;
    [ObservableProperty] private int _rejectedCount;
    [ObservableProperty] private int _missingCount;
    [ObservableProperty] private int _gradedCount;

    public bool HasSelectedPeriod => SelectedPeriod != null;

    public string ProgressLabel =>
        TotalAssigned == 0
            ? "Belum ada guru yang ditugaskan pada periode ini"
            : $"{SubmittedCount} dari {TotalAssigned} guru mengumpulkan";

    // Segmen grafik proporsional terhadap TotalAssigned
    public System.Windows.GridLength SegApproved => Star(ApprovedCount);
    public System.Windows.GridLength SegPending => Star(PendingCount);
    public System.Windows.GridLength SegRejected => Star(RejectedCount);
    public System.Windows.GridLength SegMissing => Star(MissingCount);

    public bool HasChartData => TotalAssigned > 0;

    /// <summary>
    /// Non-positive counts get an absolute zero width instead of a star weight, so empty segments
    /// take no space.
    /// </summary>
    private static System.Windows.GridLength Star(double value) =>
        value <= 0 ? new System.Windows.GridLength(0) : new System.Windows.GridLength(value, System.Windows.GridUnitType.Star);

    public KepalaRpmViewModel(SupabaseService supabaseService, Guid kepalaId)
    {
        _supabaseService = supabaseService;
        _kepalaId = kepalaId;
    }

    public async Task InitializeAsync() => await ReloadAsync();

    [RelayCommand]
    private async Task RefreshAsync() => await ReloadAsync(SelectedPeriod?.Id);

    private async Task ReloadAsync(Guid? keepPeriodId = null)
    {
        IsLoading = true;
        try
        {
            // Inactive periods are loaded too; ordering by descending deadline makes the first
            // entry the latest deadline.
            var periods = await _supabaseService.GetRpmPeriodsAsync(activeOnly: false);
            Periods.Clear();
            foreach (var p in periods.OrderByDescending(p => p.Deadline)) Periods.Add(p);

            // Keeps the requested period if it is still listed, else falls back to the first
            // (latest deadline), or null when there are no periods.
            var target = keepPeriodId.HasValue ? Periods.FirstOrDefault(p => p.Id == keepPeriodId.Value) : null;
            if (target == null) target = Periods.FirstOrDefault();

            _suppressPeriodLoad = true;
            SelectedPeriod = target;
            _suppressPeriodLoad = false;

            // Called directly rather than through LoadReviewAsync, so IsLoading stays under this
            // method's try/finally.
            await LoadReviewCoreAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load RPM review for kepala sekolah");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// HasSelectedPeriod is computed, so it is raised here by hand; the load is not awaited, and
    /// its errors are caught and logged inside LoadReviewAsync.
    /// </summary>
    partial void OnSelectedPeriodChanged(RpmCollectionPeriod? value)
    {
        OnPropertyChanged(nameof(HasSelectedPeriod));
        if (_suppressPeriodLoad) return;
        _ = LoadReviewAsync();
    }

    [RelayCommand]
    private async Task LoadReviewAsync()
    {
        IsLoading = true;
        try
        {
            await LoadReviewCoreAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load RPM teacher review");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadReviewCoreAsync()
    {
        var version = ++_loadVersion;
        // Rows are cleared before any await, so with no period the counts and the filtered list
        // publish as empty.
        TeacherReviews.Clear();
        if (SelectedPeriod == null)
        {
            PublishCounts();
            ApplyFilter();
            return;
        }

        var submissions = await _supabaseService.GetRpmSubmissionsAsync(SelectedPeriod.Id);
        var guru = await _supabaseService.GetUsersByRoleAsync(UserRole.Guru);
        var pendamping = await _supabaseService.GetUsersByRoleAsync(UserRole.GuruPendamping);
        // Drops this result if another load started during the three service calls.
        if (version != _loadVersion) return;

        // A user holding both roles appears once; GroupBy keeps the first occurrence, which comes
        // from the Guru list.
        var teachers = guru.Concat(pendamping)
            .GroupBy(t => t.Id)
            .Select(g => g.First())
            .OrderBy(t => t.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Jika guru punya >1 pengumpulan, ambil yang terbaru
        var subByTeacher = submissions
            .GroupBy(s => s.TeacherId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(s => s.SubmittedAt).First());

        // Records teachers already given a row, so the second loop only adds submissions whose
        // teacher is in neither role list.
        var seen = new HashSet<Guid>();
        foreach (var teacher in teachers)
        {
            seen.Add(teacher.Id);
            subByTeacher.TryGetValue(teacher.Id, out var sub);
            // Attaches the profile only when the submission has none, leaving an existing Teacher
            // untouched.
            if (sub != null && sub.Teacher == null)
                sub.Teacher = teacher;
            TeacherReviews.Add(BuildReview(teacher, sub));
        }

        // Each submission whose teacher is in neither role list becomes its own row, with a
        // placeholder profile named Guru when none is attached.
        foreach (var sub in submissions.Where(s => !seen.Contains(s.TeacherId)))
        {
            var teacher = sub.Teacher ?? new Profile { Id = sub.TeacherId, FullName = "Guru", Role = UserRole.Guru };
            TeacherReviews.Add(BuildReview(teacher, sub));
        }

        PublishCounts();
        ApplyFilter();
    }

    private static RpmTeacherReview BuildReview(Profile teacher, RpmSubmission? submission)
    {
        // A missing submission maps to "not_submitted"; any status other than pending, approved or
        // rejected displays as not submitted but keeps its raw key.
        var statusKey = submission?.Status ?? "not_submitted";
        // Details are joined with " · " in the order teacher, operator, kepala feedback; with
        // none, the row shows "—".
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(submission?.Notes))
            details.Add("Guru: " + submission!.Notes);
        if (!string.IsNullOrWhiteSpace(submission?.OperatorNotes))
            details.Add("Operator: " + submission!.OperatorNotes);
        if (!string.IsNullOrWhiteSpace(submission?.Grade?.Feedback))
            details.Add("Kepala sekolah: " + submission!.Grade!.Feedback);

        return new RpmTeacherReview
        {
            TeacherId = teacher.Id,
            TeacherName = string.IsNullOrWhiteSpace(teacher.FullName) ? "Guru" : teacher.FullName,
            RoleLabel = teacher.RoleDisplayName,
            StatusKey = statusKey,
            StatusDisplay = statusKey switch
            {
                "pending" => "Menunggu persetujuan",
                "approved" => "Disetujui operator",
                "rejected" => "Ditolak operator",
                _ => "Belum mengumpulkan"
            },
            GradeText = string.IsNullOrWhiteSpace(submission?.Grade?.Grade) ? "—" : submission!.Grade!.Grade!,
            ResultDetail = details.Count == 0 ? "—" : string.Join(" · ", details),
            FileLabel = submission?.FileLabel ?? "—",
            FileUrl = submission?.FileUrl,
            HasFile = submission?.HasFile ?? false,
            CanGrade = submission?.CanGrade ?? false,
            Submission = submission
        };
    }

    private void PublishCounts()
    {
        // Counts rows, so submissions from teachers outside the role lists add to the total.
        // GradedCount depends on "—" being the text BuildReview writes when there is no grade.
        TotalAssigned = TeacherReviews.Count;
        SubmittedCount = TeacherReviews.Count(r => r.StatusKey != "not_submitted");
        ApprovedCount = TeacherReviews.Count(r => r.StatusKey == "approved");
        PendingCount = TeacherReviews.Count(r => r.StatusKey == "pending");
        RejectedCount = TeacherReviews.Count(r => r.StatusKey == "rejected");
        MissingCount = TeacherReviews.Count(r => r.StatusKey == "not_submitted");
        GradedCount = TeacherReviews.Count(r => r.GradeText != "—");

        // These computed properties read the counts, so they are raised after all counts are set.
        OnPropertyChanged(nameof(ProgressLabel));
        OnPropertyChanged(nameof(SegApproved));
        OnPropertyChanged(nameof(SegPending));
        OnPropertyChanged(nameof(SegRejected));
        OnPropertyChanged(nameof(SegMissing));
        OnPropertyChanged(nameof(HasChartData));
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnFilterStatusChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        IEnumerable<RpmTeacherReview> filtered = TeacherReviews;

        // A blank status is treated the same as "all".
        if (!string.IsNullOrWhiteSpace(FilterStatus) && FilterStatus != "all")
        {
            filtered = FilterStatus == "graded"
                ? filtered.Where(r => r.GradeText != "—")
                : filtered.Where(r => r.StatusKey == FilterStatus);
        }

        // Matches substrings of name, role label or file label, ignoring case.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            filtered = filtered.Where(r =>
                r.TeacherName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                r.RoleLabel.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                r.FileLabel.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        // Sorted by name ignoring case, so filtered order matches the load order of teachers.
        FilteredReviews = new ObservableCollection<RpmTeacherReview>(
            filtered.OrderBy(r => r.TeacherName, StringComparer.OrdinalIgnoreCase));
    }

    [RelayCommand]
    private void OpenGradeDialog(RpmTeacherReview? review)
    {
        // Only rows with a submission marked CanGrade open the dialog; any other row does nothing.
        if (review?.Submission == null || !review.CanGrade) return;
        SelectedReview = review;
        SelectedSubmission = review.Submission;

        // Prefills the dialog with the saved grade and feedback so that saving edits them.
        if (review.Submission.Grade != null)
        {
            SelectedGrade = review.Submission.Grade.Grade;
            GradeFeedback = review.Submission.Grade.Feedback ?? string.Empty;
        }
        else
        {
            SelectedGrade = "A";
            GradeFeedback = string.Empty;
        }

        IsGradeDialogOpen = true;
    }

    [RelayCommand]
    private void CloseGradeDialog()
    {
        IsGradeDialogOpen = false;
        SelectedGrade = "A";
        GradeFeedback = string.Empty;
    }

    [RelayCommand]
    private async Task SaveGradeAsync()
    {
        // Nothing happens unless the dialog was opened for a submission.
        if (SelectedSubmission == null) return;

        IsLoading = true;
        try
        {
            bool success;
            // Creates a grade when the submission has none, passing teacher, period and _kepalaId;
            // otherwise it updates the existing grade by its id. A create counts as successful
            // when it returns a grade.
            if (SelectedSubmission.Grade == null)
            {
                var grade = await _supabaseService.GradeRpmAsync(
                    SelectedSubmission.Id,
                    SelectedSubmission.TeacherId,
                    SelectedSubmission.PeriodId,
                    SelectedGrade,
                    GradeFeedback,
                    _kepalaId);
                success = grade != null;
            }
            else
            {
                success = await _supabaseService.UpdateRpmGradeAsync(
                    SelectedSubmission.Grade.Id,
                    SelectedGrade,
                    GradeFeedback);
            }

            if (success)
            {
                // On failure the dialog stays open with the entered values.
                CloseGradeDialog();
                // Rebuilds rows so the new grade shows; called directly so IsLoading stays under
                // this method.
                await LoadReviewCoreAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save grade");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ViewFile(RpmTeacherReview? review)
    {
        try
        {
            var fileUrl = review?.FileUrl;
            if (review == null || string.IsNullOrWhiteSpace(fileUrl)) return;

            // Exchanges the stored path for a signed URL; an empty result ends the command without
            // opening anything.
            var url = await _supabaseService.GetRpmFileSignedUrlAsync(fileUrl);
            if (string.IsNullOrWhiteSpace(url)) return;

            // Uses the row's label unless it is blank or the "—" placeholder, in which case the
            // name is taken from the stored path.
            var fileName = string.IsNullOrWhiteSpace(review.FileLabel) || review.FileLabel == "—"
                ? Path.GetFileName(fileUrl)
                : review.FileLabel;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            var openPreview = () => Views.Dialogs.RpmFilePreviewWindow.ShowPreview(fileName, url);

            // Opens the preview directly when already on the UI thread or when there is no
            // application dispatcher; otherwise it marshals the call through a blocking Invoke.
            if (dispatcher == null || dispatcher.CheckAccess())
                openPreview();
            else
                dispatcher.Invoke(openPreview);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to open RPM file");
        }
    }
}

/// <summary>
/// One teacher's row on the head's RPM review page: the latest submission, if any, with the
/// labels the row shows.
/// </summary>
public sealed class RpmTeacherReview
{
    public Guid TeacherId { get; init; }
    public string TeacherName { get; init; } = string.Empty;
    public string RoleLabel { get; init; } = string.Empty;
    /// <summary>
    /// Raw status string; PublishCounts and the status filter compare against it, not against
    /// StatusDisplay.
    /// </summary>
    public string StatusKey { get; init; } = "not_submitted";
    public string StatusDisplay { get; init; } = string.Empty;
    /// <summary>
    /// "—" marks no grade; GradedCount and the "graded" filter test for this exact text.
    /// </summary>
    public string GradeText { get; init; } = "—";
    public string ResultDetail { get; init; } = "—";
    public string FileLabel { get; init; } = "—";
    public string? FileUrl { get; init; }
    public bool HasFile { get; init; }
    public bool CanGrade { get; init; }
    /// <summary>
    /// The underlying submission, used by the grading dialog to choose between create and update.
    /// </summary>
    public RpmSubmission? Submission { get; init; }
}
