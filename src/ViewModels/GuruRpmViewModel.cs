/*
 * Drives a teacher's RPM screen by loading open collection periods and the teacher's own
 * submissions, then stamping each period with a result label taken from its matching submission.
 * The upload dialog is a sequence: OpenUploadDialog fills SubmissionForm and UploadedFilePath,
 * BrowseFile may swap in a local file, and SubmitRpmAsync uploads that file, creates or updates
 * the submission, republishes labels and closes the dialog. Periods and submissions are matched
 * only by PeriodId, taking the first match. IsLoading is shared by every async command, so it
 * reflects whichever call set it last.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;

namespace SolleDex.ViewModels;

public partial class GuruRpmViewModel : ObservableObject
{
    /// <summary>
    /// Data access for periods, submissions and file storage; every server call goes through it.
    /// </summary>
    private readonly SupabaseService _supabaseService;
    /// <summary>
    /// Identifies whose submissions are loaded and whom uploads and new submissions are filed
    /// under.
    /// </summary>
    private readonly Guid _teacherId;

    // ── Properties ──────────────────────────────────────────────────────

    [ObservableProperty]
    private ObservableCollection<RpmCollectionPeriod> _activePeriods = new();

    /// <summary>
    /// Set when the dialog opens and cleared when it closes.
    /// </summary>
    [ObservableProperty]
    private RpmCollectionPeriod? _selectedPeriod;

    [ObservableProperty]
    private ObservableCollection<RpmSubmission> _mySubmissions = new();

    [ObservableProperty]
    private RpmSubmission? _selectedSubmission;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Bound to the dialog's visibility; only OpenUploadDialog and CloseUploadDialog change it.
    /// </summary>
    [ObservableProperty]
    private bool _isUploadDialogOpen;

    /// <summary>
    /// Replaced wholesale on open and close, but BrowseFile and SubmitRpmAsync change its FileName
    /// and FileUrl in place.
    /// </summary>
    [ObservableProperty]
    private RpmSubmissionFormModel _submissionForm = new();

    /// <summary>
    /// Holds either a local path chosen by BrowseFile or the stored FileUrl of an existing
    /// submission; SubmitRpmAsync uploads only in the first case.
    /// </summary>
    [ObservableProperty]
    private string _uploadedFilePath = string.Empty;

    // ── Constructor ─────────────────────────────────────────────────────

    public GuruRpmViewModel(SupabaseService supabaseService, Guid teacherId)
    {
        _supabaseService = supabaseService;
        _teacherId = teacherId;
    }

    // ── Initialization ──────────────────────────────────────────────────

    /// <summary>
    /// Initialize view by loading data.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Both loads run concurrently and each catches its own errors, so PublishResults still
        // runs with whatever either list holds after a failure.
        await Task.WhenAll(
            LoadActivePeriodsAsync()!,
            LoadMySubmissionsAsync()!);

        // Build period results after both loaded
        PublishResults();
    }

    private void PublishResults()
    {
        // Writes labels onto the period objects themselves, so the bound period list shows them
        // without being rebuilt.
        foreach (var period in ActivePeriods)
        {
            var submission = MySubmissions.FirstOrDefault(s => s.PeriodId == period.Id);
            if (submission == null)
            {
                period.ResultLabel = "Belum dikumpulkan";
                period.ResultDetail = string.Empty;
            }
            else
            {
                // With a grade the label reads status, a dot, then the grade, e.g. status
                // "Dinilai" and grade 85 give "Dinilai · Nilai 85"; without one it is the status
                // alone.
                period.ResultLabel = submission.Grade != null
                    ? $"{submission.StatusDisplay} · Nilai {submission.Grade.Grade}"
                    : submission.StatusDisplay;
                period.ResultDetail = submission.ResultDetail;
            }
        }
    }

    // ── Load Periods ────────────────────────────────────────────────────

    /// <summary>
    /// Load active RPM periods (non-expired only).
    /// </summary>
    [RelayCommand]
    private async Task LoadActivePeriodsAsync()
    {
        IsLoading = true;

        try
        {
            // The service is asked for active periods, and expired ones are then removed here as
            // well.
            var periods = await _supabaseService.GetRpmPeriodsAsync(activeOnly: true);

            // Clearing comes after the await, so a failed fetch leaves the previous periods on
            // screen.
            ActivePeriods.Clear();
            // Only show non-expired periods
            foreach (var period in periods.Where(p => !p.IsExpired))
            {
                ActivePeriods.Add(period);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load active RPM periods");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ── Load My Submissions ─────────────────────────────────────────────

    /// <summary>
    /// Load current teacher's RPM submissions.
    /// </summary>
    [RelayCommand]
    private async Task LoadMySubmissionsAsync()
    {
        IsLoading = true;

        try
        {
            var submissions = await _supabaseService.GetMyRpmSubmissionsAsync(_teacherId);

            // As with periods, a failed fetch throws before this point and keeps the old list.
            MySubmissions.Clear();
            foreach (var submission in submissions)
            {
                MySubmissions.Add(submission);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load my RPM submissions");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ── Upload Dialog ───────────────────────────────────────────────────

    /// <summary>
    /// Open upload dialog for a period.
    /// Pre-fills with existing submission if found.
    /// </summary>
    [RelayCommand]
    private void OpenUploadDialog(RpmCollectionPeriod period)
    {
        // Guards against a null command parameter from the view.
        if (period == null)
            return;

        // An existing submission for the period turns the dialog into an edit.
        var existingSubmission = MySubmissions
            .FirstOrDefault(s => s.PeriodId == period.Id);

        if (existingSubmission != null)
        {
            // Edit existing submission
            SubmissionForm = RpmSubmissionFormModel.FromSubmission(existingSubmission);
            // This is a stored URL, not a local path, so submitting without browsing again will
            // not re-upload.
            UploadedFilePath = existingSubmission.FileUrl ?? string.Empty;
        }
        else
        {
            // New submission
            SubmissionForm = new RpmSubmissionFormModel { PeriodId = period.Id };
            // Clears any path left from an earlier dialog.
            UploadedFilePath = string.Empty;
        }

        SelectedPeriod = period;
        IsUploadDialogOpen = true;
    }

    /// <summary>
    /// Close upload dialog and reset form.
    /// </summary>
    [RelayCommand]
    private void CloseUploadDialog()
    {
        IsUploadDialogOpen = false;
        // A fresh form keeps values from this session out of the next open.
        SubmissionForm = new RpmSubmissionFormModel();
        UploadedFilePath = string.Empty;
        SelectedPeriod = null;
    }

    // ── File Browsing ───────────────────────────────────────────────────

    /// <summary>
    /// Open file browser dialog to select document.
    /// </summary>
    [RelayCommand]
    private void BrowseFile()
    {
        // Single selection, defaulting to office and PDF documents with an all-files fallback.
        var openFileDialog = new OpenFileDialog
        {
            Title = "Pilih File RPM",
            Filter = "Document Files|*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx|All Files|*.*",
            Multiselect = false
        };

        if (openFileDialog.ShowDialog() == true)
        {
            UploadedFilePath = openFileDialog.FileName;
            // Only the name is stored on the form now; FileUrl is set after a successful upload in
            // SubmitRpmAsync.
            SubmissionForm.FileName = Path.GetFileName(openFileDialog.FileName);
        }
    }

    // ── Submit ──────────────────────────────────────────────────────────

    /// <summary>
    /// Submit RPM document (upload file + save submission).
    /// </summary>
    [RelayCommand]
    private async Task SubmitRpmAsync()
    {
        // Upload file if new file selected
        if (!string.IsNullOrWhiteSpace(UploadedFilePath) &&
            Path.IsPathRooted(UploadedFilePath) &&
            File.Exists(UploadedFilePath))
        {
            // Reached only for a rooted path to an existing file, which a stored URL from an edit
            // does not satisfy.
            IsLoading = true;

            var fileUrl = await _supabaseService.UploadRpmFileAsync(
                _teacherId,
                SubmissionForm.PeriodId,
                UploadedFilePath,
                SubmissionForm.FileName);

            IsLoading = false;

            // An empty URL means the upload failed; the method returns with the dialog still open.
            if (string.IsNullOrWhiteSpace(fileUrl))
            {
                Log.Warning("Failed to upload RPM file to storage");
                return;
            }

            SubmissionForm.FileUrl = fileUrl;
        }

        // Both new and edited submissions need a FileUrl, either just uploaded or already on the
        // form.
        if (string.IsNullOrWhiteSpace(SubmissionForm.FileUrl))
        {
            Log.Warning("File is required for RPM submission");
            return;
        }

        IsLoading = true;

        try
        {
            bool success;

            // IsNew picks between creating a record and updating the one named by
            // SubmissionForm.Id.
            if (SubmissionForm.IsNew)
            {
                // New submission
                var newSubmission = await _supabaseService.SubmitRpmAsync(SubmissionForm, _teacherId);
                success = newSubmission != null;
                if (success && newSubmission != null)
                {
                    // Inserted at the front so it is matched immediately by PublishResults without
                    // a reload.
                    MySubmissions.Insert(0, newSubmission);
                }
            }
            else
            {
                // Update existing submission
                success = await _supabaseService.UpdateRpmSubmissionAsync(
                    SubmissionForm.Id,
                    SubmissionForm);

                if (success)
                {
                    // Reload to get fresh data
                    await LoadMySubmissionsAsync();
                }
            }

            if (success)
            {
                // Labels are rebuilt before closing; on failure the dialog stays open with the
                // form intact.
                PublishResults();
                CloseUploadDialog();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to submit RPM");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ── View File ───────────────────────────────────────────────────────

    /// <summary>
    /// Open submitted file for preview.
    /// </summary>
    [RelayCommand]
    private async Task ViewFileAsync(string? fileUrl)
    {
        if (string.IsNullOrWhiteSpace(fileUrl))
            return;

        // Stored file references are turned into signed URLs before they can be previewed.
        var resolvedUrl = await _supabaseService.GetRpmFileSignedUrlAsync(fileUrl);

        if (string.IsNullOrWhiteSpace(resolvedUrl))
        {
            Log.Warning("Cannot resolve RPM file URL for {FileUrl}", fileUrl);
            return;
        }

        try
        {
            // Uses the submission's file name when one matches the URL, else the last segment of
            // the URL.
            var submission = MySubmissions.FirstOrDefault(s => s.FileUrl == fileUrl);
            Views.Dialogs.RpmFilePreviewWindow.ShowPreview(
                submission?.FileName ?? System.IO.Path.GetFileName(fileUrl),
                resolvedUrl,
                null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to open file");
        }
    }

    // ── Refresh ─────────────────────────────────────────────────────────

    /// <summary>
    /// Refresh data.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Re-runs both loads and republishes labels, the same as first load.
        await InitializeAsync();
    }

    // ── Helpers ─────────────────────────────────────────────────────────

    /// <summary>
    /// Check if can submit to this period.
    /// </summary>
    public bool CanSubmit(RpmCollectionPeriod period)
    {
        var submission = MySubmissions.FirstOrDefault(s => s.PeriodId == period.Id);
        // Submitting is allowed when nothing exists for the period yet or the existing submission
        // is still editable.
        return submission == null || submission.CanEdit;
    }

    /// <summary>
    /// Get submission status for display.
    /// </summary>
    public string GetSubmissionStatus(RpmCollectionPeriod period)
    {
        var submission = MySubmissions.FirstOrDefault(s => s.PeriodId == period.Id);
        // Falls back to a not-submitted text when no submission matches the period.
        return submission?.StatusDisplay ?? "Belum Dikumpulkan";
    }

    /// <summary>
    /// Get submission emoji for display.
    /// </summary>
    public string GetSubmissionEmoji(RpmCollectionPeriod period)
    {
        var submission = MySubmissions.FirstOrDefault(s => s.PeriodId == period.Id);
        // Falls back to a memo emoji when no submission matches the period.
        return submission?.StatusEmoji ?? "📝";
    }
}
