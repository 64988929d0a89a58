/*
 * View model for a dialog that creates, edits or only shows one academic year record. Cancel
 * raises RequestClose at once. SaveAsync runs in this order: validate the name and dates, fill a
 * missing school id from the current user, then send the record to SaveAcademicYearAsync. A
 * non-null result raises RequestClose. A failure leaves the dialog open and puts the reason in
 * StatusMessage.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;

namespace SolleDex.ViewModels;

public partial class AcademicYearDialogViewModel : ObservableObject
{
    private readonly SupabaseService    _supabaseService;

    [ObservableProperty] private AcademicYear _academicYear = new();
    [ObservableProperty] private string       _title        = "Tahun Ajaran";
    [ObservableProperty] private bool         _isReadOnly;
    [ObservableProperty] private string       _statusMessage = string.Empty;
    [ObservableProperty] private bool         _isSaving;

    /// <summary>
    /// True while the record has no id yet, as with a null record passed to the constructor; this
    /// picks the "create" wording instead of the "save changes" wording.
    /// </summary>
    public bool IsNew => AcademicYear.Id == Guid.Empty;

    /// <summary>
    /// Raised by Cancel and after a successful save; whoever shows the dialog subscribes and closes
    /// it.
    /// </summary>
    public event Action? RequestClose;

    public AcademicYearDialogViewModel(
        SupabaseService supabaseService,
        AcademicYear    existing,
        string          title,
        bool            readOnly = false)
    {
        _supabaseService    = supabaseService;
        Title               = title;
        IsReadOnly          = readOnly;

        // A null record falls back to an empty one, so the dialog opens as a new entry.
        AcademicYear = existing ?? new AcademicYear();
    }

    // ------------------------------------------------------------------ //
    // Commands
    // ------------------------------------------------------------------ //

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Stops a second save while one is running, and any save in read-only mode.
        if (IsSaving || IsReadOnly) return;

        // Validate
        if (!Validate(out var validationError))
        {
            StatusMessage = validationError;
            return;
        }

        // Attach school id when it is missing
        if (AcademicYear.SchoolId == Guid.Empty)
        {
            var schoolId = await _supabaseService.GetCurrentUserSchoolIdAsync();
            if (schoolId.HasValue)
                AcademicYear.SchoolId = schoolId.Value;
            else
            {
                StatusMessage = "Sekolah tidak ditemukan. Tidak dapat membuat tahun ajaran.";
                return;
            }
        }

        IsSaving      = true;
        StatusMessage = IsNew ? "Membuat tahun ajaran..." : "Menyimpan perubahan...";

        try
        {
            var result = await _supabaseService.SaveAcademicYearAsync(AcademicYear);

            // A null result counts as failure; the service's LastError is shown, or a generic
            // message if there is none.
            if (result != null)
            {
                StatusMessage = IsNew ? "Tahun ajaran berhasil dibuat." : "Perubahan berhasil disimpan.";
                RequestClose?.Invoke();
            }
            else
            {
                StatusMessage = _supabaseService.LastError ?? "Gagal menyimpan tahun ajaran.";
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error saving academic year from dialog");
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs on success, failure and exception alike, so the save can be tried again.
            IsSaving = false;
        }
    }

    // ------------------------------------------------------------------ //
    // Helpers
    // ------------------------------------------------------------------ //

    private bool Validate(out string errorMessage)
    {
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(AcademicYear.Name))
        {
            errorMessage = "Nama tahun ajaran wajib diisi.";
            return false;
        }

        // Checked only when both dates are set; equal dates pass.
        if (AcademicYear.StartDate.HasValue && AcademicYear.EndDate.HasValue &&
            AcademicYear.EndDate.Value < AcademicYear.StartDate.Value)
        {
            errorMessage = "Tanggal selesai tidak boleh lebih awal dari tanggal mulai.";
            return false;
        }

        return true;
    }
}
