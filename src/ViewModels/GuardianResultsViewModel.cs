/*
 * Loads the assessment results of every child linked to a guardian and builds one summary row per
 * child and one row per result. The results are shown filtered by the selected child and a search
 * text. InitializeAsync queries SupabaseService per child for class and results, computes
 * per-child averages and overall pass statistics, selects the first child and then calls
 * ApplyFilters. Changing the child, changing the search text and the SelectChild and Search
 * commands all lead to ApplyFilters, which rebuilds FilteredResults from Results. RefreshAsync
 * repeats the whole load.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;

namespace SolleDex.ViewModels;

public partial class GuardianResultsViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    private readonly Guid _guardianId;
    
    [ObservableProperty]
    private ObservableCollection<ChildResultItem> _children = new();
    
    [ObservableProperty]
    private ObservableCollection<AssessmentResultItem> _results = new();
    
    [ObservableProperty]
    private ObservableCollection<AssessmentResultItem> _filteredResults = new();
    
    /// <summary>
    /// Null means no child filter; InitializeAsync sets it to the first child after loading.
    /// </summary>
    [ObservableProperty]
    private ChildResultItem? _selectedChild;
    
    [ObservableProperty]
    private string _searchQuery = string.Empty;
    
    [ObservableProperty]
    private bool _isLoading;
    
    [ObservableProperty]
    private string _statusMessage = string.Empty;
    
    [ObservableProperty]
    private int _totalResults;
    
    /// <summary>
    /// Mean of the already rounded per-result percentages across all children, rounded again to one
    /// decimal.
    /// </summary>
    [ObservableProperty]
    private double _overallAverage;
    
    [ObservableProperty]
    private int _passedCount;
    
    [ObservableProperty]
    private int _failedCount;

    public GuardianResultsViewModel(SupabaseService supabaseService, Guid guardianId)
    {
        _supabaseService = supabaseService;
        _guardianId = guardianId;
    }
    
    public async Task InitializeAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat hasil asesmen anak...";
        
        try
        {
            // Get guardian's children
            var guardians = await _supabaseService.GetStudentGuardiansAsync(_guardianId);
            
            Children.Clear();
            Results.Clear();
            
            foreach (var sg in guardians.Where(sg => sg.Student != null))
            {
                var student = sg.Student!;
                // The child's average below uses only results with TotalScore above zero. It
                // averages Score / TotalScore * 100 and rounds to one decimal, giving 0 when no
                // such result exists. Results with TotalScore 0 are still added to Results at 0
                // percent, so they lower OverallAverage and count as failed.
                var studentId = sg.StudentId;
                
                // Get class info
                var classRoom = await _supabaseService.GetClassRoomByStudentIdAsync(studentId);
                
                // Get assessment results for this child
                var childResults = await _supabaseService.GetAssessmentResultsByStudentAsync(studentId);
                
                // Calculate stats
                var avgScore = childResults.Count > 0 && childResults.Any(r => r.TotalScore > 0)
                    ? Math.Round(childResults.Where(r => r.TotalScore > 0).Average(r => (r.Score / r.TotalScore) * 100), 1)
                    : 0;
                
                // Null SubmittedAt values sort after dated ones in descending order, so a dated
                // result is picked whenever one exists. The text shows Score/TotalScore followed
                // by the percentage with one decimal, or "0" when TotalScore is 0.
                var latestResult = childResults.OrderByDescending(r => r.SubmittedAt).FirstOrDefault();
                var latestInfo = latestResult != null 
                    ? $"{latestResult.Score}/{latestResult.TotalScore} ({(latestResult.TotalScore > 0 ? (latestResult.Score / latestResult.TotalScore * 100).ToString("F1") : "0")}%)"
                    : "Belum ada";
                
                // Add to children list
                Children.Add(new ChildResultItem
                {
                    StudentId = studentId,
                    StudentName = student.FullName ?? "Anak",
                    ClassName = classRoom?.Name ?? "-",
                    TotalAssessments = childResults.Count,
                    AverageScore = avgScore,
                    LatestResult = latestInfo
                });
                
                // Add results
                foreach (var result in childResults)
                {
                    // A result passes at 75 percent or more, checked before rounding, so 75 passes
                    // and anything lower fails. The "Lulus" and "Tidak Lulus" strings are compared
                    // again in the statistics and in ViewResultDetail, so the text must match in
                    // every place.
                    var percentage = result.TotalScore > 0 ? (result.Score / result.TotalScore) * 100 : 0;
                    var isPassed = percentage >= 75;
                    // A missing submission time is replaced by the load time, so such results sort
                    // as newest in FilteredResults and show that time in the detail box.
                    Results.Add(new AssessmentResultItem
                    {
                        ResultId = result.Id,
                        AssessmentTitle = result.Assessment?.Title ?? "Unknown",
                        Subject = result.Assessment?.Subject ?? "-",
                        StudentName = student.FullName ?? "Anak",
                        Score = result.Score,
                        TotalScore = result.TotalScore,
                        Percentage = Math.Round(percentage, 1),
                        Status = isPassed ? "Lulus" : "Tidak Lulus",
                        SubmittedAt = result.SubmittedAt ?? DateTime.Now
                    });
                }
            }
            
            // Calculate stats
            TotalResults = Results.Count;
            // These three are assigned only when at least one result exists; with none, they keep
            // the values from any earlier load.
            if (TotalResults > 0)
            {
                OverallAverage = Math.Round(Results.Average(r => r.Percentage), 1);
                PassedCount = Results.Count(r => r.Status == "Lulus");
                FailedCount = Results.Count(r => r.Status == "Tidak Lulus");
            }
            
            // Select first child
            if (Children.Count > 0)
                SelectedChild = Children[0];
            
            // Setting SelectedChild triggers ApplyFilters through OnSelectedChildChanged only when
            // the value changes. This explicit call also covers the case with no children and
            // brings in the freshly built Results.
            ApplyFilters();
            StatusMessage = Children.Count > 0 
                ? $"Memantau {Children.Count} anak dengan {TotalResults} hasil asesmen"
                : "Belum ada anak yang terhubung. Silakan hubungkan NISN anak Anda.";
        }
        catch (Exception ex)
        {
            // Errors are logged and shown in the status line, and rows added before the failure
            // stay in Children and Results.
            Serilog.Log.Error(ex, "Failed to load guardian results");
            StatusMessage = $"Gagal memuat hasil: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    partial void OnSelectedChildChanged(ChildResultItem? value)
    {
        ApplyFilters();
    }
    
    partial void OnSearchQueryChanged(string value)
    {
        ApplyFilters();
    }
    
    [RelayCommand]
    private void SelectChild(ChildResultItem? child)
    {
        // The change hook runs only when a different child is assigned, so the explicit
        // ApplyFilters also refreshes when the same child is chosen again. Passing null removes
        // the child filter.
        SelectedChild = child;
        ApplyFilters();
    }
    
    [RelayCommand]
    private void Search()
    {
        ApplyFilters();
    }
    
    /// <summary>
    /// Narrows Results to the selected child, then to titles or subjects containing the search text
    /// in any casing, and rebuilds FilteredResults in the same instance, newest SubmittedAt first.
    /// </summary>
    private void ApplyFilters()
    {
        var filtered = Results.AsEnumerable();
        
        // Filter by selected child
        if (SelectedChild != null)
        {
            // Matching uses StudentName because AssessmentResultItem carries no student id, so
            // children with identical names end up in one filtered list.
            filtered = filtered.Where(r => r.StudentName == SelectedChild.StudentName);
        }
        
        // Search filter
        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            var query = SearchQuery.ToLower();
            filtered = filtered.Where(r => 
                r.AssessmentTitle.ToLower().Contains(query) || 
                r.Subject.ToLower().Contains(query));
        }
        
        FilteredResults.Clear();
        foreach (var result in filtered.OrderByDescending(r => r.SubmittedAt))
            FilteredResults.Add(result);
    }
    
    [RelayCommand]
    private void ViewResultDetail(AssessmentResultItem? result)
    {
        if (result == null) return;
        
        var statusText = result.Status == "Lulus" ? "✓ LULUS" : "✗ TIDAK LULUS";
        
        // The icon follows the status: information for a pass, warning otherwise.
        MessageBox.Show(
            $"Asesmen: {result.AssessmentTitle}\n" +
            $"Mata Pelajaran: {result.Subject}\n" +
            $"Siswa: {result.StudentName}\n\n" +
            $"Nilai: {result.Score}/{result.TotalScore}\n" +
            $"Persentase: {result.Percentage}%\n" +
            $"Status: {statusText}\n\n" +
            $"Dikerjakan: {result.SubmittedAt:dd MMM yyyy HH:mm}",
            "Detail Hasil Asesmen",
            MessageBoxButton.OK,
            result.Status == "Lulus" ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
    
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await InitializeAsync();
    }
}

/// <summary>
/// One summary row per linked child, filled by InitializeAsync; LatestResult holds preformatted
/// text rather than numbers.
/// </summary>
public class ChildResultItem
{
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public int TotalAssessments { get; set; }
    public double AverageScore { get; set; }
    public string LatestResult { get; set; } = "Belum ada";
}

/// <summary>
/// One assessment result prepared for display, where Percentage is rounded to one decimal and
/// Status holds "Lulus" or "Tidak Lulus".
/// </summary>
public class AssessmentResultItem
{
    public Guid ResultId { get; set; }
    public string AssessmentTitle { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string StudentName { get; set; } = string.Empty;
    public double Score { get; set; }
    public double TotalScore { get; set; }
    public double Percentage { get; set; }
    public DateTime SubmittedAt { get; set; }
    public string Status { get; set; } = string.Empty;
}
