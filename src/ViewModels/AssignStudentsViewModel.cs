/*
 * Backs a dialog for adding students to one class from those not yet in it. InitializeAsync must
 * run first: it loads all class memberships and all users of role Siswa together, lists the names
 * already in this class, and builds one StudentPickRow per unenrolled student, noting another
 * class that student belongs to. The search query narrows those rows into FilteredStudents, and
 * each row reports selection changes through OnPickChanged, which keeps the count, save label and
 * select-all state current. SaveAsync sends the selected ids to the service, sets Saved and raises
 * RequestClose on success.
 */
using System.Collections.ObjectModel;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class AssignStudentsViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    /// <summary>
    /// Every pickable row, whether or not it matches the search. ApplyFilter rebuilds
    /// FilteredStudents from it, and SaveAsync reads selections from it, so rows hidden by the
    /// search are still saved.
    /// </summary>
    private readonly List<StudentPickRow> _available = new();
    /// <summary>
    /// Set while SelectAll changes many rows, so each row's callback skips the recount; SelectAll
    /// recounts once at the end.
    /// </summary>
    private bool _bulkSelecting;

    [ObservableProperty] private ObservableCollection<string> _currentStudents = new();
    [ObservableProperty] private bool _hasCurrentStudents;
    [ObservableProperty] private ObservableCollection<StudentPickRow> _filteredStudents = new();
    [ObservableProperty] private string _searchQuery = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _emptyMessage = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private string _selectAllLabel = "Pilih semua";

    public ClassRoom ClassRoom { get; }
    public bool Saved { get; private set; }
    public string Title => $"Masukkan siswa ke {ClassRoom.Name}";
    public string SaveLabel => SelectedCount > 0 ? $"Masukkan ({SelectedCount})" : "Masukkan";

    public event Action? RequestClose;

    public AssignStudentsViewModel(SupabaseService supabaseService, ClassRoom classRoom)
    {
        _supabaseService = supabaseService;
        ClassRoom = classRoom;
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat daftar siswa...";

        try
        {
            var membersTask = _supabaseService.GetClassMembersAsync();
            var studentsTask = _supabaseService.GetUsersByRoleAsync(UserRole.Siswa);
            // Both requests are started before either is awaited, so they run concurrently; the
            // later awaits only read the finished results.
            await Task.WhenAll(membersTask, studentsTask);

            var allMembers = await membersTask;
            var thisClassMembers = allMembers
                .Where(member => member.ClassRoomId == ClassRoom.Id)
                .ToList();
            var enrolledIds = thisClassMembers
                .Select(member => member.StudentId)
                .ToHashSet();

            CurrentStudents.Clear();
            // A null roll number becomes int.MaxValue, so unnumbered members sort after numbered
            // ones; ties fall back to creation time, then id. Members without a usable name are
            // left out.
            foreach (var name in thisClassMembers
                .OrderBy(member => member.RollNumber ?? int.MaxValue)
                .ThenBy(member => member.CreatedAt)
                .ThenBy(member => member.Id)
                .Select(member => member.Student?.FullName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name!))
            {
                CurrentStudents.Add(name);
            }

            HasCurrentStudents = CurrentStudents.Count > 0;

            // For a student in several other classes, only the first membership's class name is
            // kept; memberships with a null ClassRoom are ignored.
            var otherClassByStudent = allMembers
                .Where(member => member.ClassRoomId != ClassRoom.Id && member.ClassRoom != null)
                .GroupBy(member => member.StudentId)
                .ToDictionary(
                    group => group.Key,
                    group => group.First().ClassRoom!.Name);

            var students = await studentsTask;
            _available.Clear();

            foreach (var student in students
                .Where(student => !enrolledIds.Contains(student.Id))
                .OrderBy(student => student.CreatedAt)
                .ThenBy(student => student.Id))
            {
                // Leaves otherClassName null when the student has no other class.
                otherClassByStudent.TryGetValue(student.Id, out var otherClassName);
                _available.Add(new StudentPickRow(student, otherClassName, OnPickChanged));
            }

            ApplyFilter();
            StatusMessage = CurrentStudents.Count == 0
                ? "Belum ada siswa di kelas ini."
                : $"{CurrentStudents.Count} siswa sudah berada di kelas ini.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load students for class {ClassId}", ClassRoom.Id);
            StatusMessage = "Gagal memuat daftar siswa.";
            EmptyMessage = "Daftar siswa tidak dapat dimuat.";
        }
        finally
        {
            IsLoading = false;
            // Both commands depend on IsLoading, so they re-check once loading ends, whether it
            // succeeded or failed.
            SaveCommand.NotifyCanExecuteChanged();
            SelectAllCommand.NotifyCanExecuteChanged();
        }
    }

    partial void OnSearchQueryChanged(string value)
    {
        ApplyFilter();
    }

    private void OnPickChanged()
    {
        if (_bulkSelecting)
        {
            return;
        }

        // Counts over _available, not FilteredStudents. For example, with 3 rows selected and a
        // search that hides 2 of them, SelectedCount stays 3.
        SelectedCount = _available.Count(row => row.IsSelected);
        SaveCommand.NotifyCanExecuteChanged();
        RefreshSelectAll();
    }

    private bool CanSelectAll()
    {
        return !IsLoading && !IsSaving && FilteredStudents.Count > 0;
    }

    [RelayCommand(CanExecute = nameof(CanSelectAll))]
    private void SelectAll()
    {
        // If any visible row is unselected, every visible row becomes selected; only when all are
        // already selected are they cleared. Rows hidden by the search keep their state.
        var selectTarget = FilteredStudents.Any(row => !row.IsSelected);

        _bulkSelecting = true;
        foreach (var row in FilteredStudents)
        {
            row.IsSelected = selectTarget;
        }

        _bulkSelecting = false;
        // Runs after the flag is cleared, so the count, the save command and the label update
        // once.
        OnPickChanged();
    }

    private void RefreshSelectAll()
    {
        // An empty list counts as not all selected, so the select label is shown rather than the
        // clear one.
        var allSelected = FilteredStudents.Count > 0 && FilteredStudents.All(row => row.IsSelected);
        SelectAllLabel = allSelected ? "Batalkan pilihan" : "Pilih semua";
        SelectAllCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// CanSave and CanSelectAll both read IsSaving.
    /// </summary>
    partial void OnIsSavingChanged(bool value)
    {
        SaveCommand.NotifyCanExecuteChanged();
        SelectAllCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedCountChanged(int value)
    {
        OnPropertyChanged(nameof(SaveLabel));
    }

    private void ApplyFilter()
    {
        IEnumerable<StudentPickRow> filtered = _available;

        // Matches the trimmed query case-insensitively against the full name or Nisn; a row with a
        // null Nisn can match by name only.
        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            var query = SearchQuery.Trim();
            filtered = filtered.Where(row =>
                row.FullName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                (row.Student.Nisn?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // Refills the same collection; selection lives on the rows, so it survives any change of
        // filter.
        FilteredStudents.Clear();
        foreach (var row in filtered)
        {
            FilteredStudents.Add(row);
        }

        // With no candidates at all, the all-enrolled message wins; otherwise the not-found
        // message shows only when the search matches nothing.
        EmptyMessage = _available.Count == 0
            ? "Semua siswa sudah masuk kelas ini."
            : FilteredStudents.Count == 0
                ? "Siswa tidak ditemukan."
                : string.Empty;

        RefreshSelectAll();
    }

    private bool CanSave() => !IsSaving && !IsLoading && SelectedCount > 0;

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Repeats the CanExecute test, so a call that bypasses the command check does nothing.
        if (!CanSave())
        {
            return;
        }

        IsSaving = true;
        StatusMessage = "Memasukkan siswa...";

        try
        {
            // Takes ids from all rows, including those hidden by the current search.
            var ids = _available
                .Where(row => row.IsSelected)
                .Select(row => row.Student.Id)
                .ToList();

            var success = await _supabaseService.AddStudentsToClassAsync(ClassRoom.Id, ids);
            if (!success)
            {
                // The service's LastError is shown when it has one; the dialog stays open and
                // Saved stays false.
                StatusMessage = _supabaseService.LastError ?? "Gagal memasukkan siswa ke kelas.";
                return;
            }

            // Set before RequestClose, so whoever handles the close can read it.
            Saved = true;
            StatusMessage = ids.Count == 1
                ? "1 siswa berhasil dimasukkan."
                : $"{ids.Count} siswa berhasil dimasukkan.";

            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to add students to class {ClassId}", ClassRoom.Id);
            StatusMessage = "Gagal memasukkan siswa ke kelas.";
        }
        finally
        {
            // Also runs after the early return on failure; the change handler re-enables both
            // commands.
            IsSaving = false;
        }
    }
}
