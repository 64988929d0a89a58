/*
 * Loads the dashboard totals. It starts four service queries at once (users with two roles,
 * classrooms, all assessments), waits for all of them, then sets the counts and refills the Guru
 * and Kelas collections. Values are assigned only after every query has finished, so any failure
 * is logged and leaves the earlier values in place. IsLoading is reset in every case, and
 * RefreshAsync simply runs the same load again.
 */
using System.Collections.ObjectModel;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels
{
    public partial class KepalaDashboardViewModel : ObservableObject
    {
        private readonly SupabaseService _supabaseService;

        [ObservableProperty]
        private int _totalGuru;

        [ObservableProperty]
        private int _totalSiswa;

        [ObservableProperty]
        private int _totalKelas;

        [ObservableProperty]
        private int _asesmenAktif;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private ObservableCollection<Profile> _guru = new();

        [ObservableProperty]
        private ObservableCollection<ClassRoom> _kelas = new();

        public KepalaDashboardViewModel(SupabaseService supabaseService)
        {
            _supabaseService = supabaseService;
        }

        public async Task InitializeAsync()
        {
            IsLoading = true;
            try
            {
                var guruTask = _supabaseService.GetUsersByRoleAsync(UserRole.Guru);
                var siswaTask = _supabaseService.GetUsersByRoleAsync(UserRole.Siswa);
                var kelasTask = _supabaseService.GetClassRoomsAsync();
                var assessmentsTask = _supabaseService.GetAllAssessmentsAsync();

                // WhenAll throws if any query fails, so the Result reads below run only after all
                // four have completed and do not block.
                await Task.WhenAll(guruTask, siswaTask, kelasTask, assessmentsTask);

                var guruList = guruTask.Result;
                var siswaList = siswaTask.Result;
                var kelasList = kelasTask.Result;
                var assessments = assessmentsTask.Result;

                TotalGuru = guruList.Count;
                TotalSiswa = siswaList.Count;
                TotalKelas = kelasList.Count;
                // An assessment counts as open when flagged active and it has no end time or its
                // end time, converted to UTC, is not before the current UTC time.
                AsesmenAktif = assessments.Count(a => a.IsActive && (!a.EndsAt.HasValue || a.EndsAt.Value.ToUniversalTime() >= DateTime.UtcNow));

                // Clearing and refilling keeps the same collection instance, so existing view
                // bindings see the changes.
                Guru.Clear();
                foreach (var g in guruList) Guru.Add(g);

                Kelas.Clear();
                foreach (var k in kelasList) Kelas.Add(k);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load Kepala Dashboard data");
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
    }
}
