/*
 * Manages the student list screen by loading registered student profiles and class memberships
 * from SupabaseService, keeping the full list in Students and the visible subset in
 * FilteredStudents, and counting students per grade. A student's grade comes only from
 * _studentGradeLookup, which is built from class memberships. Both the grade filter and the grade
 * counts read that lookup, so ApplyStatistics must run before ApplyFilters. Search and
 * grade-filter changes re-run ApplyFilters through the generated change hooks. Commands open modal
 * dialogs and reload after saved changes, delete and PIN reset first ask for confirmation, and
 * IsLoading stops loads from overlapping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.Views.Dialogs;
using Serilog;
using System.Collections.ObjectModel;
using System.Windows;

namespace SolleDex.ViewModels;

public partial class StudentsManagementViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    /// <summary>
    /// Holds the first load started by InitializeAsync, so repeated initialization calls share one
    /// load instead of starting new ones.
    /// </summary>
    private Task? _initializationTask;

    [ObservableProperty]
    private ObservableCollection<Profile> _students = new();

    [ObservableProperty]
    private ObservableCollection<Profile> _filteredStudents = new();

    [ObservableProperty]
    private Profile? _selectedStudent;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private string _selectedGradeLevelFilter = "Semua";

    /// <summary>
    /// "Semua" is matched literally in ApplyFilters and turns the grade filter off. The other
    /// entries must equal a class's GradeLevel text exactly to match.
    /// </summary>
    public ObservableCollection<string> GradeLevelFilters { get; } = new(["Semua", "1", "2", "3", "4", "5", "6"]);

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private int _totalStudents;

    [ObservableProperty]
    private int _grade1Students;

    [ObservableProperty]
    private int _grade2Students;

    [ObservableProperty]
    private int _grade3Students;

    [ObservableProperty]
    private int _grade4Students;

    [ObservableProperty]
    private int _grade5Students;

    [ObservableProperty]
    private int _grade6Students;

    /// <summary>
    /// Maps a student Id to a grade-level string and is replaced as a whole on each
    /// ApplyStatistics. Students with no usable membership are absent, so every grade filter hides
    /// them and no grade count includes them.
    /// </summary>
    private Dictionary<Guid, string> _studentGradeLookup = new();

    public StudentsManagementViewModel(SupabaseService supabaseService)
    {
        _supabaseService = supabaseService;
    }

    public Task InitializeAsync()
    {
        // Because of ??=, only the first call starts a load. Later calls return that same task
        // even after it has finished, so re-fetching goes through RefreshAsync instead.
        return _initializationTask ??= LoadStudentsAsync();
    }

    [RelayCommand]
    private async Task LoadStudentsAsync()
    {
        // Delete and PIN reset also set IsLoading, so a load requested while either is running is
        // skipped rather than queued.
        if (IsLoading) return;
        IsLoading = true;
        StatusMessage = "Memuat data siswa...";
        
        try
        {

            // Both requests start before the await, so they run at the same time. After WhenAll,
            // reading Result does not block. If either request throws, control jumps to the catch
            // before Students.Clear, and the old list stays.
            var studentsTask = _supabaseService.GetRegisteredStudentsAsync();
            var membersTask = _supabaseService.GetClassMembersAsync();
            await Task.WhenAll(studentsTask, membersTask);
            var students = studentsTask.Result;
            Students.Clear();
            foreach (var student in students)
            {
                Students.Add(student);
            }

            // ── Update Statistics ──
            ApplyStatistics(membersTask.Result);
            // Runs after ApplyStatistics so the grade filter sees the freshly built lookup.
            ApplyFilters();
            
            StatusMessage = $"Berhasil memuat {Students.Count} siswa";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load students");
            StatusMessage = "Gagal memuat data siswa. Periksa koneksi Anda.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSearchQueryChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSelectedGradeLevelFilterChanged(string value)
    {
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        // The Where clauses below are lazy and are only evaluated over Students in the foreach
        // that refills FilteredStudents.
        IEnumerable<Profile> filtered = Students;

        if (SelectedGradeLevelFilter != "Semua")
        {
            // Filter based on resolved grade level from class enrollment
            filtered = filtered.Where(s => 
                _studentGradeLookup.TryGetValue(s.Id, out var grade) && 
                grade == SelectedGradeLevelFilter);
        }

        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            // Lowering both the query and FullName makes name search case-insensitive. Nisn is not
            // lowered, so it is compared as stored against the lowered query.
            var query = SearchQuery.ToLower();
            filtered = filtered.Where(s => 
                (s.FullName != null && s.FullName.ToLower().Contains(query)) ||
                (s.Nisn != null && s.Nisn.Contains(query)));
        }

        // Clears and refills the same collection instance rather than assigning a new one, so
        // existing bindings stay attached and receive one notification per change.
        FilteredStudents.Clear();
        foreach (var student in filtered)
            FilteredStudents.Add(student);
    }

    /// <summary>
    /// On failure only the six grade counts drop to zero. TotalStudents and the lookup keep their
    /// previous values.
    /// </summary>
    private async Task UpdateStatisticsAsync()
    {
        try
        {
            var members = await _supabaseService.GetClassMembersAsync();
            ApplyStatistics(members);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to update student statistics");
            Grade1Students = Grade2Students = Grade3Students = Grade4Students = Grade5Students = Grade6Students = 0;
        }
    }

    private void ApplyStatistics(List<ClassMember> members)
    {
        // Counts every loaded profile, including students with no grade, so the six grade counts
        // can add up to less than this.
        TotalStudents = Students.Count;

        // Skips memberships with an empty StudentId or a blank grade. A student in several classes
        // gets the grade of the first listed membership. For example, memberships (A, "2") then
        // (A, "3") map A to "2".
        _studentGradeLookup = members
            .Where(m => m.StudentId != Guid.Empty && !string.IsNullOrWhiteSpace(m.ClassRoom?.GradeLevel))
            .GroupBy(m => m.StudentId)
            .ToDictionary(g => g.Key, g => g.First().ClassRoom!.GradeLevel!);

        // Each count scans Students against the lookup. Grades outside "1" to "6" are not counted
        // anywhere.
        Grade1Students = Students.Count(s => _studentGradeLookup.TryGetValue(s.Id, out var g) && g == "1");
        Grade2Students = Students.Count(s => _studentGradeLookup.TryGetValue(s.Id, out var g) && g == "2");
        Grade3Students = Students.Count(s => _studentGradeLookup.TryGetValue(s.Id, out var g) && g == "3");
        Grade4Students = Students.Count(s => _studentGradeLookup.TryGetValue(s.Id, out var g) && g == "4");
        Grade5Students = Students.Count(s => _studentGradeLookup.TryGetValue(s.Id, out var g) && g == "5");
        Grade6Students = Students.Count(s => _studentGradeLookup.TryGetValue(s.Id, out var g) && g == "6");
    }

    [RelayCommand]
    private async Task DeleteStudentAsync(Profile? student)
    {
        if (student == null) return;

        var result = MessageBox.Show(
            $"Apakah Anda yakin ingin menghapus data siswa {student.FullName}?", 
            "Konfirmasi Hapus", 
            MessageBoxButton.YesNo, 
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the box, cancels without a server call.
        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        StatusMessage = $"Menghapus data siswa {student.FullName}...";
        
        try
        {
            var success = await _supabaseService.DeleteUserAsync(student.Id);
            if (success)
            {
                // The student is removed from both lists locally instead of reloading everything.
                // Memberships are then re-fetched only to recompute the grade counts.
                Students.Remove(student);
                FilteredStudents.Remove(student);
                await UpdateStatisticsAsync();
                StatusMessage = $"Berhasil menghapus siswa {student.FullName}";
            }
            else
            {
                // Shows the service's LastError when the call returns false, and generic text when
                // LastError is null.
                StatusMessage = _supabaseService.LastError ?? "Gagal menghapus data siswa.";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete student {UserId}", student.Id);
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ResetStudentPinAsync(Profile? student)
    {
        // Only Siswa profiles can be reset. The IsLoading check makes a second click during a
        // running operation do nothing.
        if (student == null || student.Role != UserRole.Siswa || IsLoading)
            return;

        var result = MessageBox.Show(
            $"Reset PIN akun {student.FullName}? PIN lama tidak dapat dipakai lagi. Siswa akan membuat PIN baru saat masuk berikutnya.",
            "Reset PIN Siswa",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        IsLoading = true;
        StatusMessage = $"Mereset PIN {student.FullName}...";
        try
        {
            var success = await _supabaseService.ResetStudentPinAsync(student.Id);
            // The same text goes to the status bar and to the message box, whose icon depends on
            // success.
            StatusMessage = success
                ? $"PIN {student.FullName} berhasil direset. Minta siswa membuat PIN baru saat masuk."
                : _supabaseService.LastError ?? "Reset PIN gagal. Coba lagi.";
            MessageBox.Show(StatusMessage, "Reset PIN Siswa", MessageBoxButton.OK,
                success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadStudentsAsync();
    }

    [RelayCommand]
    private void AddStudent()
    {
        OpenStudentDialog(null, UserRole.Siswa, "Tambah Siswa");
    }

    [RelayCommand]
    private async Task BulkAddStudentsAsync()
    {
        var viewModel = new BulkAddStudentsViewModel(_supabaseService);
        var dialog = new BulkAddStudentsDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };

        var result = dialog.ShowDialog();
        // Reloads even when the dialog was cancelled if some students were already created, so
        // partially completed bulk additions still show up.
        if (result == true || viewModel.HasCreatedStudents)
        {
            StatusMessage = viewModel.Summary;
            await LoadStudentsAsync();
        }
    }

    [RelayCommand]
    private void EditStudent(Profile? student)
    {
        if (student == null) return;
        SelectedStudent = student;
        OpenStudentDialog(student, UserRole.Siswa, $"Edit {student.FullName}");
    }

    [RelayCommand]
    private void ViewStudent(Profile? student)
    {
        if (student == null) return;
        SelectedStudent = student;
        OpenStudentDialog(student, UserRole.Siswa, $"Detail {student.FullName}", readOnly: true);
    }

    [RelayCommand]
    private async Task ViewClass(Profile? student)
    {
        if (student == null) return;
        SelectedStudent = student;
        
        try
        {
            var viewModel = new AssignStudentClassViewModel(_supabaseService, student);
            // The dialog's data is loaded before the window is shown. An exception here is caught
            // below, and no dialog appears.
            await viewModel.InitializeAsync();
            var dialog = new AssignStudentClassDialog(viewModel)
            {
                Owner = Application.Current.MainWindow
            };

            // Only a true result copies the dialog's status. The student list is not reloaded
            // after class changes.
            if (dialog.ShowDialog() == true)
            {
                StatusMessage = viewModel.StatusMessage;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error viewing class for student {StudentId}", student.Id);
            StatusMessage = $"Gagal memuat kelas: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ManageGuardians(Profile? student)
    {
        if (student == null) return;
        SelectedStudent = student;
        
        try
        {
            var guardians = await _supabaseService.GetGuardiansForStudentAsync(student.Id);
            if (!guardians.Any())
            {
                MessageBox.Show($"Belum ada wali murid terdaftar untuk {student.FullName}.", "Wali Murid", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Builds one bullet per guardian, using the name or else the GuardianId, with "-" when
            // no relationship is recorded.
            var details = string.Join("\n", guardians.Select(g => $"• {g.Guardian?.FullName ?? g.GuardianId.ToString()} ({g.Relationship ?? "-"})"));
            MessageBox.Show($"Wali murid untuk {student.FullName}:\n\n{details}", "Wali Murid", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error loading guardians for student {StudentId}", student.Id);
            StatusMessage = $"Gagal memuat wali murid: {ex.Message}";
        }
    }

    private void OpenStudentDialog(Profile? student, UserRole defaultRole, string title, bool readOnly = false)
    {
        var viewModel = new UserDialogViewModel(_supabaseService, student, defaultRole, title, readOnly);
        var dialog = new UserDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
        {
            // The reload is started and discarded, so this method returns before loading ends.
            // LoadStudentsAsync catches its own exceptions, so a failure shows in StatusMessage
            // instead of being lost.
            _ = LoadStudentsAsync();
        }
    }
}
