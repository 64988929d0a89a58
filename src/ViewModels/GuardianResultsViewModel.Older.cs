/*
 * Loads one guardian's linked children, each child's class and exam results into two bindable
 * lists and summary counters for a read-only page. InitializeAsync does everything in one pass per
 * child: it reads the class and the results, then adds a summary row and a few result rows that
 * carry the assessment title, subject and point total. IsLoading and StatusMessage bracket each
 * run, and the refresh command simply runs it again.
 */
using System.Collections.ObjectModel;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

/// <summary>
/// Guardian Results ViewModel - Hasil Ujian untuk Wali Murid
/// Read-only access to children's exam results
/// </summary>
public partial class GuardianResultsViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    private readonly Guid _guardianId;

    [ObservableProperty]
    private ObservableCollection<ChildResultItem> _childrenResults = new();

    [ObservableProperty]
    private ObservableCollection<AssessmentResultItem> _recentResults = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private int _totalChildren;

    [ObservableProperty]
    private int _totalExams;

    [ObservableProperty]
    private double _averageScore;

    [ObservableProperty]
    private ChildResultItem? _selectedChild;

    public GuardianResultsViewModel(SupabaseService supabaseService, Guid guardianId)
    {
        _supabaseService = supabaseService;
        _guardianId = guardianId;
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat data hasil ujian anak...";

        try
        {
            // Get guardian's children
            var children = await _supabaseService.GetStudentGuardiansAsync(_guardianId);
            // This counts every link the service returns, including ones skipped below for having
            // no Student, so it can exceed ChildrenResults.Count.
            TotalChildren = children.Count;

            // The lists are cleared only after the children are fetched, so if that first call
            // throws the previous rows stay on screen, while a later failure leaves them partly
            // refilled.
            ChildrenResults.Clear();
            RecentResults.Clear();

            foreach (var child in children)
            {
                if (child.Student == null) continue;

                var studentId = child.StudentId;
                var studentClass = await _supabaseService.GetClassRoomByStudentIdAsync(studentId);
                var results = await _supabaseService.GetStudentAssessmentResultsAsync(studentId);

                // A null Percentage counts as 0 in the child's average, so results of 80, null and
                // 70 average 50; LatestResult takes the status of the newest SubmittedAt, or
                // "Belum ada" when there are none.
                var childResult = new ChildResultItem
                {
                    StudentId = studentId,
                    StudentName = child.Student.FullName ?? "Anak",
                    ClassName = studentClass?.Name ?? "-",
                    TotalAssessments = results.Count,
                    AverageScore = results.Any() ? results.Average(r => r.Percentage ?? 0) : 0,
                    LatestResult = results.OrderByDescending(r => r.SubmittedAt).FirstOrDefault()?.Status ?? "Belum ada"
                };

                ChildrenResults.Add(childResult);

                // Add to recent results
                var allStudents = await _supabaseService.GetUsersAsync();
                var studentUser = allStudents.FirstOrDefault(u => u.Id == studentId);

                // Up to five results per child are taken in the order the service returns them,
                // then shown newest first.
                foreach (var result in results.Take(5).OrderByDescending(r => r.SubmittedAt))
                {
                    var assessments = await _supabaseService.GetAssessmentsAsync();
                    var assessment = assessments.FirstOrDefault(a => a.Id == result.AssessmentId);

                    // TotalScore sums the question points and falls back to 100 only when the
                    // assessment or its question list is missing; an empty list gives 0.
                    RecentResults.Add(new AssessmentResultItem
                    {
                        ResultId = result.Id,
                        AssessmentTitle = assessment?.Title ?? "Unknown",
                        Subject = assessment?.Subject?.Name ?? "Unknown",
                        StudentName = studentUser?.FullName ?? "Anak",
                        Score = result.Score ?? 0,
                        TotalScore = assessment?.Questions?.Sum(q => q.Points) ?? 100,
                        Percentage = result.Percentage ?? 0,
                        SubmittedAt = result.SubmittedAt,
                        Status = result.Status
                    });
                }
            }

            // This counts the rows above, capped at five per child, so children with 7 and 3
            // results give 8, not 10.
            TotalExams = RecentResults.Count;
            // Each child weighs the same whatever its result count, and a child without results
            // adds 0: averages of 90 and 60 plus an empty child give 50.
            AverageScore = ChildrenResults.Any()
                ? ChildrenResults.Average(c => c.AverageScore)
                : 0;

            StatusMessage = $"Memuat hasil untuk {TotalChildren} anak";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load guardian results");
            StatusMessage = "Gagal memuat hasil: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so a failed load does not leave the page stuck in its loading
            // state.
            IsLoading = false;
        }
    }

    /// <summary>
    /// The generated RefreshCommand reloads everything; the clears at the start of the load keep
    /// rows from doubling.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await InitializeAsync();
    }
}
