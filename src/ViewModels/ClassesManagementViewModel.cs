/*
 * Loads class rooms from the Supabase service into Classes and rebuilds FilteredClasses from it,
 * filtered by grade level and search text, sorted by level then name, and grouped by level label
 * in the view. It also keeps summary statistics, which combine the loaded classes with a separate
 * fetch of class members. Commands open modal dialogs for adding, editing and assigning students,
 * an inline detail view, and a bulk subjects panel. Add, edit and detail changes reload the list,
 * while a delete updates it locally. Classes is the single source list, and the bulk panel is
 * given this same instance.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.ViewModels.Collections;
using SolleDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class ClassesManagementViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;

    [ObservableProperty]
    private ObservableCollection<ClassRoom> _classes = new();

    /// <summary>
    /// Only ever cleared and refilled, never reassigned, because the constructor attached the
    /// grouping to this instance's default view; a new collection would appear ungrouped.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ClassRoom> _filteredClasses = new();

    [ObservableProperty]
    private BulkClassSubjectsViewModel? _bulkSubjects;

    [ObservableProperty]
    private bool _isBulkSubjectsOpen;

    [ObservableProperty]
    private ClassRoom? _selectedClass;

    [ObservableProperty]
    private bool _isShowingDetail;

    [ObservableProperty]
    private ClassDetailViewModel? _detail;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// "Semua" turns the grade filter off; it must stay equal to the first entry of
    /// GradeLevelFilters and to the check in ApplyFilters.
    /// </summary>
    [ObservableProperty]
    private string _selectedGradeLevelFilter = "Semua";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private int _totalClasses;

    [ObservableProperty]
    private int _totalStudents;

    [ObservableProperty]
    private int _classesWithTeacher;

    [ObservableProperty]
    private int _classesWithoutTeacher;

    /// <summary>
    /// Apart from "Semua", these values are compared with the output of
    /// BulkClassSubjectsViewModel.NormalizeLevel, not with the raw GradeLevel.
    /// </summary>
    public ObservableCollection<string> GradeLevelFilters { get; } =
        new(["Semua", "1", "2", "3", "4", "5", "6"]);

    [RelayCommand]
    private void ToggleBulkSubjects()
    {
        // Only Admin, Operator and Guru users may open or close the bulk subjects panel; anyone
        // else, or no signed-in user, gets no response.
        if (_supabaseService.CurrentUser?.Role is not (UserRole.Admin or UserRole.Operator or UserRole.Guru))
        {
            return;
        }

        // A busy panel cannot be closed, but opening is never blocked here.
        if (IsBulkSubjectsOpen && BulkSubjects?.IsBusy == true)
        {
            return;
        }

        IsBulkSubjectsOpen = !IsBulkSubjectsOpen;

        if (IsBulkSubjectsOpen)
        {
            // Each open builds a fresh panel over the live Classes collection; closing leaves the
            // old instance in BulkSubjects until the next open replaces it.
            BulkSubjects = new BulkClassSubjectsViewModel(_supabaseService, Classes);
        }
    }

    public ClassesManagementViewModel(SupabaseService supabaseService)
    {
        _supabaseService = supabaseService;

        // Group by educational-level label; the group order follows the
        // level sort applied in ApplyFilters().
        var view = CollectionViewSource.GetDefaultView(FilteredClasses);
        view.GroupDescriptions.Add(new PropertyGroupDescription(
            nameof(ClassRoom.GradeLevel), new ClassLevelLabelConverter()));
    }

    public async Task InitializeAsync()
    {
        await LoadClassesAsync();
    }

    [RelayCommand]
    private async Task LoadClassesAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat data kelas...";

        try
        {
            // If this throws, Classes keeps its previous contents and only the status text
            // changes.
            var classes = await _supabaseService.GetClassRoomsAsync();

            // Refilled in place so the bulk panel, which holds this same collection, sees the new
            // rows.
            Classes.Clear();
            foreach (var c in classes)
            {
                Classes.Add(c);
            }

            // Statistics come first, so if the member fetch fails TotalStudents becomes 0 while
            // the filtered list is still rebuilt.
            await UpdateStatisticsAsync();
            ApplyFilters();

            StatusMessage = $"Berhasil memuat {Classes.Count} kelas";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load classes");
            StatusMessage = "Gagal memuat data kelas. Periksa koneksi Anda.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Both handlers rebuild the whole filtered list on every change, such as each keystroke in the
    /// search box.
    /// </summary>
    partial void OnSearchQueryChanged(string value) => ApplyFilters();

    partial void OnSelectedGradeLevelFilterChanged(string value) => ApplyFilters();

    private void ApplyFilters()
    {
        var filtered = Classes.AsEnumerable();

        if (SelectedGradeLevelFilter != "Semua")
        {
            // A class whose level normalizes to null never matches a specific grade.
            filtered = filtered.Where(c =>
                BulkClassSubjectsViewModel.NormalizeLevel(c.GradeLevel) == SelectedGradeLevelFilter);
        }

        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            // The name match ignores case because both sides are lowercased, but GradeLevel is
            // matched as stored against the lowercased query.
            var query = SearchQuery.ToLower();
            filtered = filtered.Where(c =>
                c.Name.ToLower().Contains(query) ||
                (c.GradeLevel != null && c.GradeLevel.Contains(query)));
        }

        FilteredClasses.Clear();
        // Classes without a normalized level get the sort key "9", so they come after levels "1"
        // to "6"; ties are ordered by name.
        foreach (var c in filtered
            .OrderBy(c => BulkClassSubjectsViewModel.NormalizeLevel(c.GradeLevel) ?? "9")
            .ThenBy(c => c.Name))
        {
            FilteredClasses.Add(c);
        }
    }

    private async Task UpdateStatisticsAsync()
    {
        TotalClasses = Classes.Count;
        // These two counts always add up to TotalClasses.
        ClassesWithTeacher = Classes.Count(c => c.HomeroomTeacherId != null);
        ClassesWithoutTeacher = Classes.Count(c => c.HomeroomTeacherId == null);

        try
        {
            var members = await _supabaseService.GetClassMembersAsync();
            var counts = members.GroupBy(m => m.ClassRoomId)
                .ToDictionary(g => g.Key, g => g.Count());
            // Members of classes not in Classes are ignored; for example, members counted as A:3,
            // B:2 and an unknown id:1 give a total of 5.
            TotalStudents = Classes.Sum(c => counts.GetValueOrDefault(c.Id));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to update class statistics");
            TotalStudents = 0;
        }
    }

    [RelayCommand]
    private async Task DeleteClassAsync(ClassRoom classRoom)
    {
        // Command parameters can arrive as null from bindings, so they are ignored here.
        if (classRoom == null) return;

        var result = MessageBox.Show(
            $"Apakah Anda yakin ingin menghapus kelas {classRoom.Name}?",
            "Konfirmasi Hapus",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        StatusMessage = $"Menghapus kelas {classRoom.Name}...";

        try
        {
            var success = await _supabaseService.DeleteClassRoomAsync(classRoom.Id);
            if (success)
            {
                // Removed locally instead of reloading, so the current filter, order and grouping
                // stay as they are; only the statistics are recomputed.
                Classes.Remove(classRoom);
                FilteredClasses.Remove(classRoom);
                await UpdateStatisticsAsync();
                StatusMessage = $"Berhasil menghapus kelas {classRoom.Name}";
            }
            else
            {
                StatusMessage = "Gagal menghapus kelas.";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete class {ClassId}", classRoom.Id);
            // Unlike a false result, an exception shows its own message to the user.
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadClassesAsync();
    }

    [RelayCommand]
    private void AddClass()
    {
        OpenClassDialog(null, "Tambah Kelas");
    }

    [RelayCommand]
    private void EditClass(ClassRoom classRoom)
    {
        if (classRoom == null) return;

        // SelectedClass is set before the dialog opens, so the selection shows the class being
        // edited.
        SelectedClass = classRoom;
        OpenClassDialog(classRoom, $"Edit {classRoom.Name}");
    }

    [RelayCommand]
    private Task ViewClass(ClassRoom classRoom)
    {
        return OpenClassDetail(classRoom);
    }

    [RelayCommand]
    private async Task OpenClassDetail(ClassRoom classRoom)
    {
        if (classRoom == null) return;

        SelectedClass = classRoom;
        var detail = new ClassDetailViewModel(_supabaseService, classRoom);
        // HasChanges is read before Detail is cleared, and the reload is started without being
        // awaited; LoadClassesAsync handles its own errors.
        detail.BackRequested += (_, _) =>
        {
            var changed = detail.HasChanges;
            IsShowingDetail = false;
            Detail = null;
            if (changed)
            {
                LoadClassesAsync();
            }
        };

        // The detail view is shown before LoadAsync finishes, so it is visible while its data
        // loads.
        Detail = detail;
        IsShowingDetail = true;
        await detail.LoadAsync();
    }

    [RelayCommand]
    private async Task ManageStudents(ClassRoom classRoom)
    {
        if (classRoom == null) return;

        SelectedClass = classRoom;

        try
        {
            var viewModel = new AssignStudentsViewModel(_supabaseService, classRoom);
            await viewModel.InitializeAsync();

            var dialog = new AssignStudentsDialog(viewModel)
            {
                Owner = Application.Current.MainWindow
            };

            // Only a confirmed dialog refreshes the statistics, and the class list itself is not
            // reloaded; the status text shown is the dialog's own message.
            if (dialog.ShowDialog() == true)
            {
                await UpdateStatisticsAsync();
                StatusMessage = viewModel.StatusMessage;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error loading students for class {ClassId}", classRoom.Id);
            StatusMessage = $"Gagal memuat siswa kelas: {ex.Message}";
        }
    }

    private async void OpenClassDialog(ClassRoom? classRoom, string title, bool readOnly = false)
    {
        // The dialog opens only after its view model has finished initializing, and it is modal to
        // the main window.
        var viewModel = new ClassDialogViewModel(_supabaseService, classRoom, title, readOnly);
        await viewModel.InitializeAsync();

        var dialog = new ClassDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
        {
            // A confirmed dialog triggers a full reload, started without awaiting.
            LoadClassesAsync();
        }
    }
}
