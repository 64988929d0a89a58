/*
 * Lists the operator-made assessments shown to a teacher for training and opens one in a detail
 * dialog. InitializeAsync wraps each fetched Assessment in a GuruPelatihanItem that holds
 * OpenDetail as its callback, so the item's StartCommand routes back into this view model.
 * OpenDetailAsync builds and loads an AssessmentDetailViewModel and shows it modally over the main
 * window. It raises NavigateToAssessment with the assessment id only when the dialog returns true.
 * Items compute their meta line, availability and label from the wrapped Assessment each time they
 * are read.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class GuruPelatihanViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    /// <summary>
    /// Only forwarded to AssessmentDetailViewModel; the list query itself takes no id.
    /// </summary>
    private readonly Guid _studentId;

    public event EventHandler<Guid>? NavigateToAssessment;

    [ObservableProperty]
    private ObservableCollection<GuruPelatihanItem> _items = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public GuruPelatihanViewModel(SupabaseService supabaseService, Guid studentId)
    {
        _supabaseService = supabaseService;
        _studentId = studentId;
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        // Cleared first so a previous error or empty-list message does not outlive a new load.
        StatusMessage = string.Empty;
        try
        {
            var assessments = await _supabaseService.GetOperatorAssessmentsForGuruAsync();
            // Cleared only after the fetch returns, so a failed load keeps the old items alongside
            // the error message.
            Items.Clear();
            foreach (var a in assessments)
            {
                Items.Add(new GuruPelatihanItem(a, OpenDetail));
            }

            if (Items.Count == 0)
            {
                StatusMessage = "Belum ada asesmen pelatihan dari operator.";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load guru pelatihan assessments");
            StatusMessage = "Gagal memuat asesmen pelatihan.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await InitializeAsync();
    }

    private void OpenDetail(Assessment assessment)
    {
        // Adapts the async method to the Action<Assessment> the items expect; the task is
        // discarded, so the command returns without waiting for the dialog.
        _ = OpenDetailAsync(assessment);
    }

    private async Task OpenDetailAsync(Assessment assessment)
    {
        if (assessment == null)
        {
            return;
        }

        var vm = new AssessmentDetailViewModel(_supabaseService, assessment, _studentId);
        // Awaited before the dialog is built, so the dialog opens with the detail already loaded.
        await vm.InitializeAsync();

        var dialog = new AssessmentDetailDialog(vm)
        {
            Owner = Application.Current.MainWindow
        };

        // ShowDialog returns bool?; false and null both mean no navigation.
        if (dialog.ShowDialog() == true)
        {
            NavigateToAssessment?.Invoke(this, assessment.Id);
        }
    }
}

/// <summary>
/// Wrapper untuk asesmen dari operator dengan label status dan aksi buka.
/// </summary>
public partial class GuruPelatihanItem : ObservableObject
{
    private readonly Action<Assessment> _onOpen;

    public Assessment Assessment { get; }

    public GuruPelatihanItem(Assessment assessment, Action<Assessment> onOpen)
    {
        Assessment = assessment;
        _onOpen = onOpen;
        StartCommand = new RelayCommand(() => _onOpen(Assessment));
    }

    public string Title => Assessment.Title;

    public string Meta
    {
        get
        {
            // Example: subject "Biologi", 20 questions and 30 minutes give "Biologi · 20 soal · 30
            // menit"; a blank subject and no duration give just "20 soal".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Assessment.Subject))
            {
                parts.Add(Assessment.Subject);
            }

            parts.Add($"{Assessment.QuestionCount} soal");
            if (Assessment.DurationMinutes.HasValue)
            {
                parts.Add($"{Assessment.DurationMinutes.Value} menit");
            }

            return string.Join(" · ", parts);
        }
    }

    public bool IsAvailable
    {
        get
        {
            // StartsAt and EndsAt are converted to UTC before they are compared. Both
            // bounds are inclusive: the assessment is open at exactly StartsAt and at exactly
            // EndsAt.
            var now = DateTime.UtcNow;
            if (!Assessment.IsActive)
            {
                return false;
            }

            if (Assessment.StartsAt.HasValue && Assessment.StartsAt.Value.ToUniversalTime() > now)
            {
                return false;
            }

            if (Assessment.EndsAt.HasValue && Assessment.EndsAt.Value.ToUniversalTime() < now)
            {
                return false;
            }

            return true;
        }
    }

    public string AvailabilityLabel
    {
        get
        {
            var now = DateTime.UtcNow;
            // Same checks in the same order as IsAvailable, so "Terbuka" is returned exactly when
            // IsAvailable is true for the same instant; each property reads the clock separately.
            if (!Assessment.IsActive)
            {
                return "Nonaktif";
            }

            if (Assessment.StartsAt.HasValue && Assessment.StartsAt.Value.ToUniversalTime() > now)
            {
                return "Belum dibuka";
            }

            if (Assessment.EndsAt.HasValue && Assessment.EndsAt.Value.ToUniversalTime() < now)
            {
                return "Ditutup";
            }

            return "Terbuka";
        }
    }

    public ICommand StartCommand { get; }
}
