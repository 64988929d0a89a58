/*
 * Loads the school's monitoring targets that are still pending for the current period, keeps role
 * counts, and sends reminders to whichever targets the user marks as selected. The period is fixed
 * once in the constructor. InitializeAsync, or the Refresh command that calls it, must run before
 * sending, because it stores the school id that SendRemindersAsync reuses. Selection lives in each
 * target's IsSelected flag, and the send command reads it directly from the list. IsLoading and
 * StatusMessage report progress and results for both the load and the send.
 */
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace SolleDex.ViewModels
{
    public partial class PengingatMonitoringViewModel : ObservableObject
    {
        private readonly SupabaseService _service;
        /// <summary>
        /// Set by LoadPendingTargetsAsync. Until that has run it holds Guid.Empty, and
        /// SendRemindersAsync passes whatever value is stored here.
        /// </summary>
        private Guid _schoolId;

        public string Title { get; } = "Pengingat Monitoring";

        [ObservableProperty]
        private MonitoringPeriod currentPeriod = new();

        [ObservableProperty]
        private ObservableCollection<PendingMonitoringTarget> pendingTargets = new();

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        [ObservableProperty]
        private int totalTargets;

        [ObservableProperty]
        private int pendingTeachers;

        [ObservableProperty]
        private int pendingGuardians;

        [ObservableProperty]
        private bool hasTargets;

        [ObservableProperty]
        private bool remindersSent;

        public PengingatMonitoringViewModel(SupabaseService service)
        {
            _service = service;
            // Read once here, so the period only changes when a new view model is created. Both
            // loading and sending use this same value.
            CurrentPeriod = _service.GetCurrentMonitoringPeriod();
        }

        public async Task InitializeAsync()
        {
            IsLoading = true;
            // Cleared on every load or refresh, so a success flag from an earlier send does not
            // carry over to the new list.
            RemindersSent = false;

            try
            {
                await LoadPendingTargetsAsync();
                UpdateStats();
                HasTargets = PendingTargets.Count > 0;
                // The message is set only when the list is empty. Otherwise it is cleared, which
                // also wipes any earlier error text.
                StatusMessage = PendingTargets.Count == 0 ? "Tidak ada guru/wali yang masih perlu mengisi monitoring." : string.Empty;
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
                Log.Error(ex, "Failed to initialize pengingat monitoring");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task LoadPendingTargetsAsync()
        {
            // A null school id from the service becomes Guid.Empty, so the query still runs
            // instead of failing on null.
            _schoolId = await _service.GetCurrentUserSchoolIdAsync() ?? Guid.Empty;
            var targets = await _service.GetPendingMonitoringTargetsAsync(_schoolId, CurrentPeriod);
            // The list is cleared and refilled in place, so bindings to PendingTargets keep the
            // same collection instance.
            PendingTargets.Clear();
            foreach (var target in targets)
            {
                PendingTargets.Add(target);
            }
        }

        /// <summary>
        /// The counts cover every target in the list. Teachers count both Guru and GuruPendamping.
        /// For example, 3 Guru, 1 GuruPendamping and 2 WaliMurid give a total of 6, 4 teachers and
        /// 2 guardians. Any other role appears only in the total.
        /// </summary>
        private void UpdateStats()
        {
            TotalTargets = PendingTargets.Count;
            PendingTeachers = PendingTargets.Count(t => t.Role == UserRole.Guru || t.Role == UserRole.GuruPendamping);
            PendingGuardians = PendingTargets.Count(t => t.Role == UserRole.WaliMurid);
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            await InitializeAsync();
        }

        [RelayCommand]
        private void ToggleSelect(PendingMonitoringTarget target)
        {
            // A null parameter from the binding is ignored.
            if (target == null) return;
            target.IsSelected = !target.IsSelected;
            UpdateStats();
        }

        [RelayCommand]
        private void SelectAll()
        {
            foreach (var target in PendingTargets)
            {
                target.IsSelected = true;
            }
            UpdateStats();
        }

        [RelayCommand]
        private void ClearSelection()
        {
            foreach (var target in PendingTargets)
            {
                target.IsSelected = false;
            }
            UpdateStats();
        }

        [RelayCommand]
        private async Task SendRemindersAsync()
        {
            var selectedIds = PendingTargets.Where(t => t.IsSelected).Select(t => t.Id).ToList();
            // An empty selection sets a message and returns before IsLoading is touched, so no
            // service call is made.
            if (selectedIds.Count == 0)
            {
                StatusMessage = "Silakan pilih setidaknya satu target terlebih dahulu.";
                return;
            }

            try
            {
                IsLoading = true;
                var result = await _service.SendMonitoringRemindersAsync(_schoolId, CurrentPeriod, selectedIds);
                
                // If any error comes back, RemindersSent stays false and every error text is
                // joined into a single message.
                if (result.Errors.Count > 0)
                {
                    StatusMessage = $"Gagal mengirim {result.Errors.Count} pengingat: {string.Join(", ", result.Errors)}";
                }
                else
                {
                    RemindersSent = true;
                    // For example, Sent=5 and Skipped=2 produce "5 pengingat, 2 sudah pernah
                    // dikirim". When Skipped is 0 the suffix is left out. The list is not reloaded
                    // after sending.
                    StatusMessage = $"✅ Berhasil mengirim {result.Sent} pengingat" + 
                                   (result.Skipped > 0 ? $", {result.Skipped} sudah pernah dikirim" : "");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
                Log.Error(ex, "Failed to send monitoring reminders");
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
