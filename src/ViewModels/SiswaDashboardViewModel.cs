/*
 * Builds a student's dashboard from the signed-in profile and three service queries that run
 * concurrently: the student's class, the active assessments and the student's submitted results.
 * InitializeAsync fills the bound properties and collections. It derives pending work by removing
 * assessments whose id appears among the results, and it averages percentage scores. The commands
 * open a detail dialog for one assessment, show a score summary for one result, or rerun the whole
 * load. Listeners of NavigateToAssessment move on once the student confirms the dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.Views.Dialogs;
using Serilog;

namespace SolleDex.ViewModels
{
    /// <summary>
    /// ViewModel for Siswa Dashboard
    /// </summary>
    public partial class SiswaDashboardViewModel : ObservableObject
    {
        private readonly SupabaseService _supabaseService;
        /// <summary>
        /// Student id passed to every query and to each detail view model created here.
        /// </summary>
        private readonly Guid _userId;
        
        [ObservableProperty]
        private string _greeting = string.Empty;
        
        [ObservableProperty]
        private string _studentName = string.Empty;
        
        [ObservableProperty]
        private string _nisn = string.Empty;
        
        [ObservableProperty]
        private string _className = string.Empty;
        
        [ObservableProperty]
        private int _totalAssessments;
        
        [ObservableProperty]
        private int _completedAssessments;
        
        [ObservableProperty]
        private int _pendingAssessments;
        
        [ObservableProperty]
        private double _averageScore;
        
        [ObservableProperty]
        private ObservableCollection<Assessment> _recentAssessments = new();
        
        [ObservableProperty]
        private ObservableCollection<AssessmentResult> _recentResults = new();
        
        [ObservableProperty]
        private ObservableCollection<Assessment> _availableAssessments = new();
        
        [ObservableProperty]
        private int _classRank;
        
        [ObservableProperty]
        private bool _isLoading;
        
        /// <summary>
        /// Raised with the assessment's id only when the detail dialog closes with a true result.
        /// </summary>
        public event EventHandler<Guid>? NavigateToAssessment;
        
        public SiswaDashboardViewModel(SupabaseService supabaseService, Guid userId)
        {
            _supabaseService = supabaseService;
            _userId = userId;
            // Greeting is fixed at construction from the local clock and is not recomputed on
            // refresh.
            Greeting = GetGreeting();
        }
        
        public async Task InitializeAsync()
        {
            // IsLoading brackets the whole load and is reset in finally even when a query throws.
            IsLoading = true;
            
            try
            {
                // Load profile info
                var profile = _supabaseService.CurrentUser;
                // With no signed-in profile, the name and NISN keep whatever values they already
                // had.
                if (profile != null)
                {
                    StudentName = profile.FullName ?? "Siswa";
                    Nisn = profile.Nisn ?? "-";
                }
                
                // Load class info
                var classTask = _supabaseService.GetClassRoomByStudentIdAsync(_userId);
                var activeTask = _supabaseService.GetActiveAssessmentsForStudentAsync(_userId);
                var resultsTask = _supabaseService.GetAssessmentResultsByStudentAsync(_userId);
                
                // The three queries run concurrently, so after WhenAll each Result is already
                // complete and reading it does not block.
                await Task.WhenAll(classTask, activeTask, resultsTask);
                
                var classRoom = classTask.Result;
                ClassName = classRoom?.Name ?? "-";
                
                var activeAssessments = activeTask.Result;
                var results = resultsTask.Result;
                
                // Filter out completed assessments
                var completedIds = results.Select(r => r.AssessmentId).ToHashSet();
                // Example: active ids {A,B,C} and results for A and X give available {B,C}; the
                // result for X, which is not active, still counts toward CompletedAssessments.
                var availableAssessments = activeAssessments.Where(a => !completedIds.Contains(a.Id)).ToList();
                
                AvailableAssessments.Clear();
                foreach (var a in availableAssessments)
                {
                    AvailableAssessments.Add(a);
                }
                
                TotalAssessments = activeAssessments.Count;
                CompletedAssessments = results.Count;
                // Pending counts the filtered list, so Total need not equal Completed plus Pending
                // when results exist for assessments that are no longer active.
                PendingAssessments = AvailableAssessments.Count;
                
                // Results with a zero total are dropped so the percentage never divides by zero;
                // each remaining result contributes Score over TotalScore times 100, and the mean
                // is rounded to one decimal.
                var scoredResults = results.Where(r => r.TotalScore > 0).ToList();
                if (scoredResults.Count > 0)
                {
                    var avgScore = scoredResults.Average(r => (r.Score / r.TotalScore) * 100);
                    AverageScore = Math.Round(avgScore, 1);
                }
                
                if (classRoom != null)
                {
                    ClassRank = 0;
                }
                
                // Recent assessments
                RecentAssessments.Clear();
                // The first five assessments are taken in the order the service returned them,
                // without sorting.
                foreach (var a in activeAssessments.Take(5))
                {
                    RecentAssessments.Add(a);
                }
                
                // Recent results
                RecentResults.Clear();
                // Newest five results by submission time.
                foreach (var r in results.OrderByDescending(r => r.SubmittedAt).Take(5))
                {
                    RecentResults.Add(r);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the dashboard keeps whatever values were
                // set before the exception.
                Log.Error(ex, "Failed to load Siswa Dashboard data");
            }
            finally
            {
                IsLoading = false;
            }
        }
        
        [RelayCommand]
        private async Task StartAssessmentAsync(Assessment? assessment)
        {
            if (assessment == null)
            {
                return;
            }
            
            // Create and initialize detail view model
            var vm = new AssessmentDetailViewModel(_supabaseService, assessment, _userId);
            // The detail view model is loaded before the dialog is built, so the dialog opens with
            // its data ready.
            await vm.InitializeAsync();
            
            // Show dialog
            var dialog = new AssessmentDetailDialog(vm)
            {
                Owner = Application.Current.MainWindow
            };
            
            // ShowDialog blocks until the dialog closes; closing it without a true result raises
            // no navigation.
            if (dialog.ShowDialog() == true)
            {
                // Trigger navigation
                NavigateToAssessment?.Invoke(this, assessment.Id);
            }
        }
        
        [RelayCommand]
        private void ViewResult(AssessmentResult? result)
        {
            if (result == null) return;
            
            // A zero total shows "0" instead of dividing; otherwise the percentage is formatted
            // with one decimal place.
            var scorePercent = result.TotalScore > 0 ? ((result.Score / result.TotalScore) * 100.0).ToString("F1") : "0";
            
            MessageBox.Show(
                $"Nilai: {result.Score}/{result.TotalScore}\n" +
                $"Persentase: {scorePercent}%",
                "Detail Hasil",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        
        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Refresh reuses the full load, which clears and refills every collection.
            await InitializeAsync();
        }
        
        private string GetGreeting()
        {
            var hour = DateTime.Now.Hour;
            // Hours 0–4 and 19–23 share the night greeting, 5–11 get morning, 12–14 midday and
            // 15–18 afternoon; for example, hour 13 fails the first two arms and matches the
            // third.
            return hour switch
            {
                < 5 => "Selamat malam",
                < 12 => "Selamat pagi",
                < 15 => "Selamat siang",
                < 19 => "Selamat sore",
                _ => "Selamat malam"
            };
        }
    }
}
