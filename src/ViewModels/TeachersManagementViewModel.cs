/*
 * Runs a teacher management screen by loading every user from SupabaseService and keeping only
 * Guru and GuruPendamping profiles in Teachers. FilteredTeachers is the list shown, rebuilt from
 * Teachers by ApplyFilters after each load and whenever the search text or role filter changes.
 * The four count properties are recomputed from Teachers and from the class list after each load
 * or delete. Add, edit and view go through a modal UserDialog, and an accepted dialog triggers a
 * full reload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.ViewModels;
using SolleDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class TeachersManagementViewModel : ObservableObject
{
    /// <summary>
    /// Shared with every UserDialogViewModel created here, so the dialogs use the same service
    /// instance.
    /// </summary>
    private readonly SupabaseService _supabaseService;

    [ObservableProperty]
    private ObservableCollection<Profile> _teachers = new();

    [ObservableProperty]
    private ObservableCollection<Profile> _filteredTeachers = new();

    [ObservableProperty]
    private Profile? _selectedTeacher;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// ApplyFilters compares these strings literally, so "Semua" or any unmatched value applies no
    /// role filter.
    /// </summary>
    public ObservableCollection<string> RoleFilters { get; } = new() 
    { 
        "Semua", "Guru", "Guru Pendamping" 
    };

    [ObservableProperty]
    private string _selectedRoleFilter = "Semua";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private int _totalTeachers;

    [ObservableProperty]
    private int _regularTeachers;

    [ObservableProperty]
    private int _assistantTeachers;

    /// <summary>
    /// Derived from the classes' homeroom ids, not from Teachers, so it can count ids that are not
    /// in the loaded list.
    /// </summary>
    [ObservableProperty]
    private int _homeroomTeachers;

    public TeachersManagementViewModel(SupabaseService supabaseService)
    {
        _supabaseService = supabaseService;
    }

    public async Task InitializeAsync()
    {
        await LoadTeachersAsync();
    }

    [RelayCommand]
    private async Task LoadTeachersAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat data guru...";

        try {
            var users = await _supabaseService.GetAllUsersAsync();
            var teachersList = users.Where(u => u.Role == UserRole.Guru || u.Role == UserRole.GuruPendamping).ToList();
            
            // The bound collection is cleared and refilled rather than replaced, so existing
            // bindings keep pointing at the same instance.
            Teachers.Clear();
            foreach (var t in teachersList) Teachers.Add(t);

            // Both the statistics and the filters read Teachers, so they must run after the
            // refill.
            await UpdateStatisticsAsync();
            ApplyFilters();
            StatusMessage = $"Berhasil memuat {Teachers.Count} guru";
        }
        catch (Exception ex) {
            Log.Error(ex, "Failed to load teachers");
            // If fetching fails, Teachers, FilteredTeachers and the counts keep their earlier
            // contents.
            StatusMessage = "Gagal memuat data guru. Periksa koneksi Anda.";
        }
        finally {
            IsLoading = false;
        }
    }
    
    private void ApplyFilters()
    {
        var filtered = Teachers.AsEnumerable();

        if (SelectedRoleFilter == "Guru")
        {
            filtered = filtered.Where(t => t.Role == UserRole.Guru);
        }
        else if (SelectedRoleFilter == "Guru Pendamping")
        {
            filtered = filtered.Where(t => t.Role == UserRole.GuruPendamping);
        }

        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            // Only FullName is lowercased before matching; Nisn is searched with the lowercased
            // query as stored, so "AB" becomes "ab" and matches only lowercase characters inside
            // an Nisn.
            var query = SearchQuery.ToLower();
            filtered = filtered.Where(t => 
                (t.FullName != null && t.FullName.ToLower().Contains(query)) ||
                (t.Nisn != null && t.Nisn.Contains(query)));
        }

        // Without a role or search filter, the result is a full copy of Teachers in the same
        // order.
        FilteredTeachers.Clear();
        foreach (var t in filtered) FilteredTeachers.Add(t);
    }

    private async Task UpdateStatisticsAsync()
    {
        // For example, 3 Guru and 2 GuruPendamping profiles give counts of 5, 3 and 2.
        TotalTeachers = Teachers.Count;
        RegularTeachers = Teachers.Count(t => t.Role == UserRole.Guru);
        AssistantTeachers = Teachers.Count(t => t.Role == UserRole.GuruPendamping);

        try {
            var classes = await _supabaseService.GetClassRoomsAsync();
            // Classes with homeroom ids A, A, B and none give 2, because duplicates and missing
            // ids are dropped.
            HomeroomTeachers = classes.Where(c => c.HomeroomTeacherId.HasValue).Select(c => c.HomeroomTeacherId!.Value).Distinct().Count();
        }
        catch (Exception ex) {
            Log.Error(ex, "Failed to update teacher statistics");
            // Only this count is reset on failure; the three role counts above keep their new
            // values.
            HomeroomTeachers = 0;
        }
    }

    [RelayCommand]
    private async Task DeleteTeacherAsync(Profile teacher)
    {
        if (teacher == null) return;
        
        var result = MessageBox.Show($"Apakah Anda yakin ingin menghapus data guru {teacher.FullName}?", 
            "Konfirmasi Hapus", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            
        // Any answer other than Yes, including closing the box, cancels the delete.
        if (result != MessageBoxResult.Yes) return;
        IsLoading = true;
        StatusMessage = $"Menghapus data guru {teacher.FullName}...";
        try {
            // On success the profile is removed locally from both lists instead of reloading. A
            // false result leaves both lists unchanged.
            if (await _supabaseService.DeleteUserAsync(teacher.Id)) {
                Teachers.Remove(teacher);
                FilteredTeachers.Remove(teacher);
                await UpdateStatisticsAsync();
                StatusMessage = $"Berhasil menghapus guru {teacher.FullName}";
            }
            else {
                StatusMessage = "Gagal menghapus data guru.";
            }
        }
        catch (Exception ex) {
            Log.Error(ex, "Failed to delete teacher {UserId}", teacher.Id);
            StatusMessage = $"Error: {ex.Message}";
        }
        finally {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadTeachersAsync();
    }

    [RelayCommand]
    private void AddTeacher()
    {
        // A new teacher starts with the Guru role and no existing profile.
        OpenTeacherDialog(null, UserRole.Guru, "Tambah Guru");
    }

    [RelayCommand]
    private void EditTeacher(Profile teacher)
    {
        if (teacher == null) return;
        SelectedTeacher = teacher;
        OpenTeacherDialog(teacher, teacher.Role, $"Edit {teacher.FullName}");
    }

    [RelayCommand]
    private void ViewTeacher(Profile teacher)
    {
        if (teacher == null) return;
        SelectedTeacher = teacher;
        // Uses the same dialog as editing, opened read-only.
        OpenTeacherDialog(teacher, teacher.Role, $"Detail {teacher.FullName}", readOnly: true);
    }

    [RelayCommand]
    private async Task ViewClasses(Profile teacher)
    {
        if (teacher == null) return;

        SelectedTeacher = teacher;

        try
        {
            var classes = await _supabaseService.GetClassRoomsForTeacherAsync(teacher.Id);
            // With no classes, an information box is shown and nothing is listed.
            if (!classes.Any())
            {
                System.Windows.MessageBox.Show(
                    $"{teacher.FullName} belum ditugaskan ke kelas mana pun.",
                    "Kelas yang Diajar", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            var classList = string.Join("\n", classes.Select(c =>
                $"• {c.Name} (Tingkat {c.GradeLevel ?? "-"})"));

            System.Windows.MessageBox.Show(
                $"Kelas yang diajar oleh {teacher.FullName}:\n\n{classList}",
                "Kelas yang Diajar", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error viewing classes for teacher {TeacherId}", teacher.Id);
            // Errors only set StatusMessage; this command never touches IsLoading.
            StatusMessage = $"Gagal memuat kelas: {ex.Message}";
        }
    }

    private void OpenTeacherDialog(Profile? teacher, UserRole defaultRole, string title, bool readOnly = false)
    {
        var vm = new UserDialogViewModel(_supabaseService, teacher, defaultRole, title, readOnly);
        // Setting the main window as owner keeps the dialog modal over it.
        var dialog = new UserDialog(vm) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() == true) {
            // The reload is not awaited, so this method returns while loading continues.
            // LoadTeachersAsync handles its own errors.
            _ = LoadTeachersAsync();
        }
    }

    /// <summary>
    /// Every change of the search text or selected role rebuilds FilteredTeachers at once.
    /// </summary>
    partial void OnSearchQueryChanged(string value) => ApplyFilters();
    partial void OnSelectedRoleFilterChanged(string value) => ApplyFilters();
}
