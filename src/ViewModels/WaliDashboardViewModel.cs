/*
 * Loads a guardian's dashboard: the linked students with their classes, and monitoring records
 * split into Sekolah and Rumah lists. InitializeAsync clears the three collections and then runs
 * two requests in parallel. It then fetches one class per guardian link, also in parallel, and
 * refreshes the Has* flags that the view uses for empty states. RefreshCommand simply reruns
 * InitializeAsync. Failures are logged instead of shown, and IsLoading is always reset.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SolleDex.Models;
using SolleDex.Services;

namespace SolleDex.ViewModels;

/// <summary>Dashboard for a Wali Murid (guardian). Shows the children linked via
/// StudentGuardians, plus two monitoring-record lists (Sekolah / Rumah) split
/// by MonitoringType.</summary>
public partial class WaliDashboardViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    private readonly Guid _userId;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasAnakBinaan;
    [ObservableProperty] private bool _hasMonitoringSekolah;
    [ObservableProperty] private bool _hasMonitoringRumah;
    [ObservableProperty] private ObservableCollection<WaliChildInfo> _anakBinaan = new();
    [ObservableProperty] private ObservableCollection<MonitoringRecord> _monitoringSekolah = new();
    [ObservableProperty] private ObservableCollection<MonitoringRecord> _monitoringRumah = new();

    public WaliDashboardViewModel(SupabaseService supabaseService, Guid userId)
    {
        _supabaseService = supabaseService;
        _userId = userId;
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            // Clearing first keeps a refresh from duplicating entries.
            AnakBinaan.Clear();
            MonitoringSekolah.Clear();
            MonitoringRumah.Clear();

            // Guardian links and monitoring records do not depend on each other, so both requests
            // run at once.
            var guardiansTask = _supabaseService.GetStudentGuardiansAsync(_userId);
            var recordsTask = _supabaseService.GetMonitoringRecordsForGuardianAsync(_userId);
            await Task.WhenAll(guardiansTask, recordsTask);

            var guardians = guardiansTask.Result;
            // One class lookup per guardian link, kept in the same order, so classes[i] belongs to
            // guardians[i].
            var classTasks = guardians
                .Select(g => _supabaseService.GetClassRoomByStudentIdAsync(g.StudentId))
                .ToArray();
            var classes = await Task.WhenAll(classTasks);

            for (var i = 0; i < guardians.Count; i++)
            {
                var student = guardians[i].Student;
                // Links without a loaded Student are skipped. Their class lookup has still been
                // made.
                if (student is null) continue;
                AnakBinaan.Add(new WaliChildInfo
                {
                    Student = student,
                    ClassRoom = classes[i],
                });
            }

            foreach (var record in recordsTask.Result)
            {
                // Every type other than Sekolah goes to the Rumah list.
                if (record.Type == MonitoringType.Sekolah)
                    MonitoringSekolah.Add(record);
                else
                    MonitoringRumah.Add(record);
            }

            // If an exception is thrown earlier, these lines are skipped and the flags keep their
            // previous values.
            HasAnakBinaan = AnakBinaan.Count > 0;
            HasMonitoringSekolah = MonitoringSekolah.Count > 0;
            HasMonitoringRumah = MonitoringRumah.Count > 0;
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the view just stops loading.
            Log.Error(ex, "Failed to load Wali Dashboard data");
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

    /// <summary>
    /// Pairs a student's profile with that student's class, which may be null.
    /// </summary>
    public class WaliChildInfo
    {
        public Profile Student { get; set; } = new();
        public ClassRoom? ClassRoom { get; set; }
    }
}
