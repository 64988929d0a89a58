/*
 * Backs the operator screen for RPM collection periods. It loads periods from SupabaseService,
 * opens one period's submissions with its stats and lists of who has and has not submitted, and
 * lets the operator approve, reject or delete submissions and preview or download their files. It
 * also creates, edits and deletes periods through dialogs driven by the Is*Open flags. After each
 * change to a submission it reloads the period from the service, and ApplySubmissionFilter
 * rebuilds FilteredSubmissions whenever the source data, search text or status filter changes.
 * IsLoading is a single busy flag shared by every call that goes to the service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SolleDex.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class OperatorRpmViewModel : ObservableObject
{
    private readonly Services.SupabaseService _supabaseService;

    [ObservableProperty]
    private ObservableCollection<RpmCollectionPeriod> _periods = new();

    [ObservableProperty]
    private RpmCollectionPeriod? _selectedPeriod;

    [ObservableProperty]
    private ObservableCollection<RpmSubmission> _submissions = new();

    /// <summary>
    /// This is not a generated observable property: the instance never changes, and
    /// ApplySubmissionFilter clears and refills it in place so bindings keep the same collection.
    /// </summary>
    public ObservableCollection<RpmSubmission> FilteredSubmissions { get; } = new();

    [ObservableProperty]
    private RpmSubmission? _selectedSubmission;

    [ObservableProperty]
    private RpmPeriodStats? _stats;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private int _downloadProgress;

    [ObservableProperty]
    private string _downloadFileName = string.Empty;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _filterStatus = "all";

    [ObservableProperty]
    private bool _isFormOpen;

    [ObservableProperty]
    private RpmPeriodFormModel _periodForm = new();

    [ObservableProperty]
    private bool _isApprovalDialogOpen;

    [ObservableProperty]
    private string _operatorNotes = string.Empty;

    [ObservableProperty]
    private bool _isDetailOpen;

    [ObservableProperty]
    private bool _isDeleteDialogOpen;

    [ObservableProperty]
    private RpmCollectionPeriod? _periodToDelete;

    [ObservableProperty]
    private string _deleteError = string.Empty;

    /// <summary>
    /// Raised by hand from OnDeleteErrorChanged, because a computed property gets no change
    /// notification of its own.
    /// </summary>
    public bool HasDeleteError => !string.IsNullOrWhiteSpace(DeleteError);

    [ObservableProperty]
    private ObservableCollection<string> _submittedTeachers = new();

    [ObservableProperty]
    private ObservableCollection<string> _missingTeachers = new();

    /// <summary>
    /// The four Seg* values are proportional column widths for the status bar. For example, with
    /// Approved 3, Pending 1, Rejected 0 and NotSubmitted 4, the columns take 3/8, 1/8, 0 and 4/8
    /// of the row.
    /// </summary>
    public GridLength SegApproved => Star(Stats?.Approved ?? 0);

    public GridLength SegPending => Star(Stats?.Pending ?? 0);

    public GridLength SegRejected => Star(Stats?.Rejected ?? 0);

    public GridLength SegMissing => Star(Stats?.NotSubmitted ?? 0);

    /// <summary>
    /// False when Stats is null or all four counts are zero, so the view can hide an empty bar.
    /// </summary>
    public bool HasChartData => (Stats?.Approved ?? 0) + (Stats?.Pending ?? 0) + (Stats?.Rejected ?? 0) + (Stats?.NotSubmitted ?? 0) > 0;

    private static GridLength Star(double value)
    {
        // Clamping zero or negative counts to 0 keeps the GridLength argument non-negative and
        // collapses that segment to no width.
        return new GridLength(value <= 0 ? 0 : value, GridUnitType.Star);
    }

    /// <summary>
    /// The Seg* and HasChartData properties are computed from Stats, so each new Stats object has
    /// to announce all five of them.
    /// </summary>
    partial void OnStatsChanged(RpmPeriodStats? value)
    {
        OnPropertyChanged(nameof(SegApproved));
        OnPropertyChanged(nameof(SegPending));
        OnPropertyChanged(nameof(SegRejected));
        OnPropertyChanged(nameof(SegMissing));
        OnPropertyChanged(nameof(HasChartData));
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplySubmissionFilter();
    }

    partial void OnFilterStatusChanged(string value)
    {
        // A blank filter is replaced with "all". That assignment runs this hook again with "all",
        // which applies the filter, so returning here keeps the filter from running twice.
        if (string.IsNullOrWhiteSpace(value))
        {
            FilterStatus = "all";
            return;
        }

        ApplySubmissionFilter();
    }

    partial void OnDeleteErrorChanged(string value)
    {
        OnPropertyChanged(nameof(HasDeleteError));
    }

    public OperatorRpmViewModel(Services.SupabaseService supabaseService)
    {
        _supabaseService = supabaseService;
    }

    public async Task InitializeAsync()
    {
        await LoadPeriodsAsync();
    }

    [RelayCommand]
    private async Task LoadPeriodsAsync()
    {
        IsLoading = true;
        try
        {
            // The fetch finishes before the clear, so a failed load leaves the previous list on
            // screen.
            var periods = await _supabaseService.GetRpmPeriodsAsync(activeOnly: false);
            Periods.Clear();
            foreach (var period in periods) Periods.Add(period);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load RPM periods");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoadSubmissionsForPeriodAsync()
    {
        // The period is read from SelectedPeriod, so callers must set it before calling this
        // method.
        if (SelectedPeriod == null) return;
        IsLoading = true;
        try
        {
            var submissions = await _supabaseService.GetRpmSubmissionsAsync(SelectedPeriod.Id);
            Submissions.Clear();
            foreach (var sub in submissions) Submissions.Add(sub);

            // Order matters: submissions come first, then stats, then the teacher lists built from
            // those same submissions. The filter runs last because FilteredSubmissions is derived
            // from Submissions.
            Stats = await _supabaseService.GetRpmPeriodStatsAsync(SelectedPeriod.Id);
            await LoadTeacherListsAsync(submissions);
            ApplySubmissionFilter();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load submissions for period");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadTeacherListsAsync(List<RpmSubmission> submissions)
    {
        // The operator sees who has submitted and who has not, not just a count.
        var teachers = await _supabaseService.GetUsersByRoleAsync(UserRole.Guru);
        // Users from both roles are merged and deduplicated by Id, keeping the first copy, then
        // sorted by name without regard to case.
        var mentors = await _supabaseService.GetUsersByRoleAsync(UserRole.GuruPendamping);
        var all = teachers.Concat(mentors)
            .GroupBy(t => t.Id).Select(g => g.First())
            .OrderBy(t => t.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Example: with users A, B and C and submissions from B only, SubmittedTeachers becomes
        // [B] and MissingTeachers becomes [A, C].
        var submittedIds = submissions.Select(s => s.TeacherId).ToHashSet();

        SubmittedTeachers.Clear();
        // Each submission adds one entry, so a teacher with two submissions is listed twice. The
        // name comes from the submission's Teacher, then from the merged user list, then the
        // literal "Guru".
        foreach (var s in submissions.OrderBy(x => x.Teacher?.FullName, StringComparer.OrdinalIgnoreCase))
            SubmittedTeachers.Add(s.Teacher?.FullName ?? all.FirstOrDefault(t => t.Id == s.TeacherId)?.FullName ?? "Guru");

        MissingTeachers.Clear();
        // A submitter who holds neither role never appears here, because this list is built only
        // from the merged role users.
        foreach (var t in all.Where(t => !submittedIds.Contains(t.Id)))
            MissingTeachers.Add(t.FullName);
    }

    [RelayCommand]
    private async Task OpenPeriodDetailAsync(RpmCollectionPeriod? period)
    {
        if (period == null) return;
        // SelectedPeriod is set before loading because LoadSubmissionsForPeriodAsync reads it.
        SelectedPeriod = period;
        IsDetailOpen = true;
        await LoadSubmissionsForPeriodAsync();
    }

    [RelayCommand]
    private void BackToPeriods()
    {
        IsDetailOpen = false;
    }

    [RelayCommand]
    private void OpenCreatePeriodDialog()
    {
        // A new form is prefilled with a deadline 14 days from now.
        PeriodForm = new RpmPeriodFormModel { Deadline = DateTime.Now.AddDays(14) };
        IsFormOpen = true;
    }

    [RelayCommand]
    private void OpenEditPeriodDialog()
    {
        if (SelectedPeriod == null) return;
        PeriodForm = RpmPeriodFormModel.FromPeriod(SelectedPeriod);
        IsFormOpen = true;
    }

    [RelayCommand]
    private void CloseFormDialog()
    {
        IsFormOpen = false;
        // The form is reset so the next open does not show values left over from the last edit.
        PeriodForm = new RpmPeriodFormModel();
    }

    [RelayCommand]
    private async Task SavePeriodAsync()
    {
        // A blank title only logs a warning. The dialog stays open with its input unchanged.
        if (string.IsNullOrWhiteSpace(PeriodForm.Title))
        {
            Log.Warning("Period title is required");
            return;
        }

        IsLoading = true;
        try
        {
            if (PeriodForm.IsNew)
            {
                // A created period is inserted at the top of the list without a reload, while an
                // update reloads the whole list.
                var created = await _supabaseService.CreateRpmPeriodAsync(PeriodForm);
                if (created != null)
                {
                    Periods.Insert(0, created);
                    CloseFormDialog();
                    // Returning only on success means a null result or a failed update leaves the
                    // form open so the input is not lost.
                    return;
                }
            }
            else
            {
                var ok = await _supabaseService.UpdateRpmPeriodAsync(PeriodForm.Id, PeriodForm);
                if (ok)
                {
                    await LoadPeriodsAsync();
                    CloseFormDialog();
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save RPM period");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OpenDeleteDialog(RpmCollectionPeriod? period)
    {
        if (period == null) return;
        DeleteError = string.Empty;
        PeriodToDelete = period;
        IsDeleteDialogOpen = true;
    }

    [RelayCommand]
    private void CancelDelete()
    {
        IsDeleteDialogOpen = false;
        PeriodToDelete = null;
    }

    [RelayCommand]
    private async Task ConfirmDeletePeriodAsync()
    {
        if (PeriodToDelete == null) return;
        // The period is held in a local because CancelDelete clears PeriodToDelete after a
        // successful delete.
        var target = PeriodToDelete;

        IsLoading = true;
        DeleteError = string.Empty;
        try
        {
            var ok = await _supabaseService.DeleteRpmPeriodAsync(target.Id);
            if (ok)
            {
                Periods.Remove(target);
                // If the deleted period is the one open in detail, the detail view closes and its
                // submissions are cleared.
                if (SelectedPeriod?.Id == target.Id)
                {
                    SelectedPeriod = null;
                    IsDetailOpen = false;
                    Submissions.Clear();
                }
                CancelDelete();
            }
            else
            {
                // On failure the dialog stays open and shows the service's LastError, or a fixed
                // message when LastError is blank.
                DeleteError = string.IsNullOrWhiteSpace(_supabaseService.LastError)
                    ? "Gagal menghapus periode pengumpulan."
                    : _supabaseService.LastError;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete RPM period");
            DeleteError = "Gagal menghapus periode pengumpulan.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OpenApprovalDialog(RpmSubmission? submission)
    {
        if (submission == null) return;
        SelectedSubmission = submission;
        // Notes are cleared so text typed for an earlier submission is not sent with this
        // decision.
        OperatorNotes = string.Empty;
        IsApprovalDialogOpen = true;
    }

    [RelayCommand]
    private void CloseApprovalDialog()
    {
        IsApprovalDialogOpen = false;
        SelectedSubmission = null;
        OperatorNotes = string.Empty;
    }

    [RelayCommand]
    private Task ApproveSubmissionAsync() => DecideAsync(SelectedSubmission, true, OperatorNotes);

    [RelayCommand]
    private Task RejectSubmissionAsync() => DecideAsync(SelectedSubmission, false, OperatorNotes);

    /// <summary>
    /// Row buttons decide without opening the dialog and always send empty notes.
    /// </summary>
    [RelayCommand]
    private Task ApproveRowAsync(RpmSubmission? submission) => DecideAsync(submission, true, string.Empty);

    [RelayCommand]
    private Task RejectRowAsync(RpmSubmission? submission) => DecideAsync(submission, false, string.Empty);

    [RelayCommand]
    private async Task DeleteSubmissionAsync(RpmSubmission? submission)
    {
        if (submission == null) return;

        var teacher = string.IsNullOrWhiteSpace(submission.Teacher?.FullName)
            ? "guru ini"
            : submission.Teacher!.FullName;

        // The operator must confirm, because the message states that the file and its grade are
        // deleted as well.
        var choice = MessageBox.Show(
            $"Hapus RPM yang dikumpulkan oleh {teacher}? Berkas dan nilainya ikut terhapus.",
            "Hapus pengumpulan RPM",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (choice != MessageBoxResult.Yes) return;

        IsLoading = true;
        try
        {
            // FileUrl is passed along with the Id so the service receives the stored file
            // reference.
            var ok = await _supabaseService.DeleteRpmSubmissionAsync(submission.Id, submission.FileUrl);
            if (!ok)
            {
                MessageBox.Show(_supabaseService.LastError ?? "Gagal menghapus pengumpulan RPM.",
                    "Hapus pengumpulan RPM", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A row re-opened in the dialog would otherwise keep its decision
            // buttons over a record that no longer exists.
            if (SelectedSubmission?.Id == submission.Id) CloseApprovalDialog();

            // Reloading the period also refreshes the stats and both teacher lists, not only the
            // rows.
            await LoadSubmissionsForPeriodAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete RPM submission {SubmissionId}", submission.Id);
            MessageBox.Show("Gagal menghapus pengumpulan RPM.", "Hapus pengumpulan RPM",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task DecideAsync(RpmSubmission? submission, bool approve, string notes)
    {
        if (submission == null) return;
        IsLoading = true;
        try
        {
            // When the service returns false nothing is shown, and the dialog stays open so the
            // operator can try again.
            var ok = await _supabaseService.ApproveRejectRpmAsync(submission.Id, approve, notes);
            if (ok)
            {
                if (IsApprovalDialogOpen) CloseApprovalDialog();
                await LoadSubmissionsForPeriodAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, approve ? "Failed to approve RPM submission" : "Failed to reject RPM submission");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ViewFileAsync(string? fileUrl)
    {
        if (string.IsNullOrWhiteSpace(fileUrl)) return;
        // The stored path is turned into a viewable URL by the service. A blank result stops the
        // preview after logging.
        var url = await _supabaseService.GetRpmFileSignedUrlAsync(fileUrl);
        if (string.IsNullOrWhiteSpace(url))
        {
            Log.Warning("Cannot resolve RPM file URL for {FileUrl}", fileUrl);
            return;
        }

        // The display name comes from the matching submission's FileName, then the selected
        // submission's FileName, then the last path segment. For example, "a/b/rpm.pdf" gives
        // "rpm.pdf".
        var fileName = Submissions.FirstOrDefault(item => item.FileUrl == fileUrl)?.FileName
            ?? SelectedSubmission?.FileName
            ?? System.IO.Path.GetFileName(fileUrl);

        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // The preview window must be created on the UI thread. It is shown directly when there
            // is no Application or when the code is already on that thread, and otherwise Invoke
            // runs it there synchronously.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                Views.Dialogs.RpmFilePreviewWindow.ShowPreview(fileName, url);
                return;
            }

            dispatcher.Invoke(() => Views.Dialogs.RpmFilePreviewWindow.ShowPreview(fileName, url));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to open RPM file");
        }
    }

    [RelayCommand]
    private async Task DownloadFileAsync(RpmSubmission? submission)
    {
        // With no parameter, as from the approval dialog, the selected submission is used.
        submission ??= SelectedSubmission;
        var fileUrl = submission?.FileUrl;
        if (string.IsNullOrWhiteSpace(fileUrl)) return;

        var suggestedName = submission?.FileName;
        // The suggested name falls back to the last path segment, then to "arsip-rpm".
        if (string.IsNullOrWhiteSpace(suggestedName))
            suggestedName = System.IO.Path.GetFileName(fileUrl);
        if (string.IsNullOrWhiteSpace(suggestedName))
            suggestedName = "arsip-rpm";

        // The standard Windows save dialog picks the location and warns before overwriting.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Simpan arsip RPM",
            FileName = suggestedName,
            Filter = "Semua berkas|*.*",
            AddExtension = true,
            OverwritePrompt = true
        };

        // Cancelling the save dialog ends the method before any download state is set.
        if (dialog.ShowDialog() != true) return;

        IsDownloading = true;
        DownloadProgress = 0;
        DownloadFileName = suggestedName;

        // Progress<int> captures the UI synchronization context when it is created here, so the
        // service's progress reports update DownloadProgress on the UI thread.
        var progress = new Progress<int>(value => DownloadProgress = value);

        try
        {
            var ok = await _supabaseService.DownloadRpmFileAsync(fileUrl, dialog.FileName, progress);
            if (ok)
            {
                // The bar is held at 100 for 450 ms so the finished state is visible before the
                // finally block resets it.
                DownloadProgress = 100;
                await Task.Delay(450);
            }
            else
            {
                MessageBox.Show("Berkas tidak dapat diunduh. Periksa koneksi, lalu coba lagi.",
                    "Unduh arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to download RPM archive");
            MessageBox.Show("Berkas tidak dapat diunduh. Periksa koneksi, lalu coba lagi.",
                "Unduh arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Every path resets the download state, including the error paths, so the progress
            // overlay never stays up.
            IsDownloading = false;
            DownloadProgress = 0;
            DownloadFileName = string.Empty;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadPeriodsAsync();
        // Submissions are reloaded only while a period's detail view is open. Otherwise only the
        // period list is refreshed.
        if (IsDetailOpen && SelectedPeriod != null)
            await LoadSubmissionsForPeriodAsync();
    }

    private void ApplySubmissionFilter()
    {
        var query = Submissions.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Search matches the teacher name or the file label as a substring, ignoring case.
            query = query.Where(s =>
                (s.Teacher?.FullName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (s.FileLabel?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        var status = string.IsNullOrWhiteSpace(FilterStatus) ? "all" : FilterStatus;
        if (status != "all")
        {
            // The status comparison uses ==, so it is exact and case-sensitive, unlike the search.
            query = query.Where(s => s.Status == status);
        }

        // The collection is cleared and refilled in place rather than replaced, because
        // FilteredSubmissions has no setter.
        FilteredSubmissions.Clear();
        foreach (var s in query) FilteredSubmissions.Add(s);
    }
}
