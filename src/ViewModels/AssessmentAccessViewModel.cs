/*
 * Lets the owning teacher open or close student access to the selected assessment through
 * SupabaseService. Changing the selection or the busy flag re-announces the computed flags and
 * makes both commands re-check whether they can run. Both commands share one save routine, which
 * sets the busy flag, calls the service, reports the outcome and raises AccessChanged.
 */
using System;
using System.Threading.Tasks;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SolleDex.ViewModels;

public partial class AssessmentAccessViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    private readonly bool _canManage;

    [ObservableProperty]
    private Assessment? _assessment;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _message = "";

    public event Action? AccessChanged;

    public AssessmentAccessViewModel(SupabaseService service, bool canManage = true)
    {
        _service = service;
        _canManage = canManage;
    }

    /// <summary>
    /// Requires both ownership of the assessment and one of the roles that
    /// SupabaseService.SetAssessmentActiveAsync accepts.
    /// </summary>
    public bool CanControl => _canManage
        && Assessment != null
        && Assessment.TeacherId == _service.CurrentUser?.Id
        && (_service.CurrentUser?.Role is UserRole.Tu or UserRole.Admin or UserRole.Teacher or UserRole.Principal);

    /// <summary>
    /// Activation depends on the displayed label, not on IsActive, so it stays available whenever
    /// the label differs from "Terbuka".
    /// </summary>
    public bool CanActivate => CanControl && !IsBusy && StatusLabel != "Terbuka";
    public bool CanDeactivate => CanControl && !IsBusy && (Assessment?.IsActive ?? false);
    public string StatusLabel => Assessment?.AvailabilityLabel ?? "Pilih asesmen";

    /// <summary>
    /// The computed properties have no backing fields, so each must be announced by name, and both
    /// commands re-query their CanExecute.
    /// </summary>
    public void RefreshState()
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(CanControl));
        OnPropertyChanged(nameof(CanActivate));
        OnPropertyChanged(nameof(CanDeactivate));
        ActivateCommand.NotifyCanExecuteChanged();
        DeactivateCommand.NotifyCanExecuteChanged();
    }

    partial void OnAssessmentChanged(Assessment? value)
    {
        Message = "";
        RefreshState();
    }

    partial void OnIsBusyChanged(bool value) => RefreshState();

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private Task ActivateAsync() => SetAccessAsync(true);

    [RelayCommand(CanExecute = nameof(CanDeactivate))]
    private Task DeactivateAsync() => SetAccessAsync(false);

    private async Task SetAccessAsync(bool active)
    {
        // CanExecute only disables the commands, so the guards are repeated here, and IsBusy
        // blocks a second save during the await.
        if (!CanControl || IsBusy || Assessment == null) return;
        var target = Assessment;

        IsBusy = true;
        Message = "Menyimpan akses asesmen…";
        try
        {
            var changed = await _service.SetAssessmentActiveAsync(target, active);
            // The selection may change during the await, and OnAssessmentChanged has already
            // cleared the message for the new assessment, so the old result is not shown.
            if (Assessment == target)
            {
                Message = changed
                    ? (active ? "Asesmen dibuka. Siswa dapat mulai mengerjakan." : "Asesmen dinonaktifkan. Akses siswa ditutup.")
                    : (_service.LastError ?? "Gagal mengubah akses asesmen.");
            }
            // AccessChanged is still raised after a selection change, as long as the service
            // reported a change.
            if (changed) AccessChanged?.Invoke();
        }
        finally
        {
            // Runs even when the service throws, and through OnIsBusyChanged the commands are
            // re-enabled.
            IsBusy = false;
        }
    }
}
