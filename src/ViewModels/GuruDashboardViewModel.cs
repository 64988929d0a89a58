/*
 * Feeds a teacher dashboard. The constructor fixes the greeting and the menu groups.
 * InitializeAsync runs either directly or through the generated RefreshCommand: it fetches the
 * teacher's classes and assessments together, derives three counters from them and refills the two
 * bound collections. Failures are only logged, and IsLoading is set for the length of each load.
 */
using System.Collections.ObjectModel;
using SolleDex.Constants;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class GuruDashboardViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    /// <summary>
    /// Teacher id passed to both service queries on every load.
    /// </summary>
    private readonly Guid _userId;

    [ObservableProperty]
    private string _greeting = string.Empty;

    [ObservableProperty]
    private int _totalClasses;

    [ObservableProperty]
    private int _activeAssessments;

    [ObservableProperty]
    private int _pendingReview;

    [ObservableProperty]
    private ObservableCollection<ClassRoom> _myClasses = new();

    [ObservableProperty]
    private ObservableCollection<Assessment> _myAssessments = new();

    [ObservableProperty]
    private ObservableCollection<MenuGroup> _menuItems = new();

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Greeting is computed once here from the local clock and is not recomputed on refresh.
    /// </summary>
    public GuruDashboardViewModel(SupabaseService supabaseService, Guid userId)
    {
        _supabaseService = supabaseService;
        _userId = userId;
        Greeting = GetGreeting();
        InitializeMenuItems();
    }

    private void InitializeMenuItems()
    {
        MenuItems.Clear();
        foreach (var group in MenuConstants.GuruMenu)
            MenuItems.Add(group);
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            // Both queries are started before either is awaited, so they run concurrently; WhenAll
            // then waits for both, and reading Result afterwards does not block.
            var classesTask = _supabaseService.GetClassRoomsForTeacherAsync(_userId);
            var assessmentsTask = _supabaseService.GetAssessmentsByTeacherAsync(_userId);

            await Task.WhenAll(classesTask, assessmentsTask);

            var classes = classesTask.Result;
            var assessments = assessmentsTask.Result;

            // ActiveAssessments relies on the model's own IsAvailable, while PendingReview below
            // applies a separate date window.
            TotalClasses = classes.Count;
            ActiveAssessments = assessments.FindAll(a => a.IsAvailable).Count;
            // StartsAt and EndsAt are nullable, and a lifted comparison with null is false, so an
            // assessment missing either bound is never counted here. GuruPelatihanItem.IsAvailable
            // treats a missing bound as open instead. Both are converted to UTC before the comparison.
            PendingReview = assessments.FindAll(a => a.StartsAt?.ToUniversalTime() <= DateTime.UtcNow && a.EndsAt?.ToUniversalTime() >= DateTime.UtcNow).Count;

            // The collections are cleared only after both queries succeed, so a failed load keeps
            // the previous lists while the counters assigned above may already have changed.
            MyClasses.Clear();
            foreach (var c in classes)
                MyClasses.Add(c);

            MyAssessments.Clear();
            foreach (var a in assessments)
                MyAssessments.Add(a);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load Guru Dashboard data");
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
    /// Buckets the local hour into 5–11, 12–14 and 15–18, and every other hour (19–4) falls to the
    /// last greeting; for example hour 14 gives "Selamat siang" and hour 3 gives "Selamat malam".
    /// </summary>
    private string GetGreeting()
    {
        var hour = DateTime.Now.Hour;
        return hour switch
        {
            >= 5 and < 12 => "Selamat pagi",
            >= 12 and < 15 => "Selamat siang",
            >= 15 and < 19 => "Selamat sore",
            _ => "Selamat malam"
        };
    }
}
