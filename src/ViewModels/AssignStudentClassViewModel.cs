/*
 * Loads a student's current classes and every class, then offers only the classes the student is
 * not yet in for selection. InitializeAsync must run first: it fills the current-class set, the
 * label and the selectable list, and it clears IsLoading. SaveAsync adds the student to the chosen
 * class through the service. On success it sets Saved and raises RequestClose, and Cancel raises
 * RequestClose without saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

public partial class AssignStudentClassViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    private readonly Profile _student;
    /// <summary>
    /// Holds the ids of the classes the student already belongs to. InitializeAsync fills it, and
    /// it is used both to filter the list and to guard SaveAsync.
    /// </summary>
    private readonly HashSet<Guid> _currentClassIds = new();

    [ObservableProperty]
    private ObservableCollection<ClassRoom> _classes = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private ClassRoom? _selectedClass;

    [ObservableProperty]
    private string _currentClassLabel = "Belum masuk kelas.";

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isSaving;

    public bool Saved { get; private set; }

    public string StudentName => _student.FullName;

    public event Action? RequestClose;

    public AssignStudentClassViewModel(SupabaseService supabaseService, Profile student)
    {
        _supabaseService = supabaseService;
        _student = student;
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat kelas...";

        try
        {
            var currentClasses = await _supabaseService.GetClassRoomsByStudentIdAsync(_student.Id);
            foreach (var classroom in currentClasses)
            {
                _currentClassIds.Add(classroom.Id);
            }

            // With current classes named A and B, the label becomes the prefix followed by "A, B".
            CurrentClassLabel = currentClasses.Count == 0
                ? "Belum masuk kelas."
                : "Saat ini: " + string.Join(", ", currentClasses.Select(room => room.Name));

            var allClasses = await _supabaseService.GetClassRoomsAsync();
            Classes.Clear();
            // Drops classes the student already attends and sorts the rest by name. This is why
            // the list normally holds no duplicate of a current class.
            foreach (var classroom in allClasses
                .Where(room => !_currentClassIds.Contains(room.Id))
                .OrderBy(room => room.Name))
            {
                Classes.Add(classroom);
            }

            // Falls back to null when nothing remains, which keeps Save disabled.
            SelectedClass = Classes.FirstOrDefault();
            StatusMessage = Classes.Count == 0 ? "Tidak ada kelas lain yang bisa dipilih." : string.Empty;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load classes for student {StudentId}", _student.Id);
            StatusMessage = "Gagal memuat daftar kelas.";
        }
        finally
        {
            IsLoading = false;
            // IsLoading has no NotifyCanExecuteChangedFor attribute, so the command's enabled
            // state is refreshed here by hand once loading ends.
            SaveCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanSave()
    {
        return !IsSaving && !IsLoading && SelectedClass != null;
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Re-checks the precondition, since the command can be invoked directly regardless of its
        // enabled state.
        if (SelectedClass == null || !CanSave())
        {
            return;
        }

        if (_currentClassIds.Contains(SelectedClass.Id))
        {
            StatusMessage = "Siswa sudah berada di kelas ini.";
            return;
        }

        IsSaving = true;
        StatusMessage = "Memasukkan siswa...";

        try
        {
            var success = await _supabaseService.AddStudentsToClassAsync(SelectedClass.Id, new[] { _student.Id });
            if (!success)
            {
                // Prefers the service's own error text and uses a generic message only when it
                // reports none.
                StatusMessage = _supabaseService.LastError ?? "Gagal memasukkan siswa ke kelas.";
                return;
            }

            // Set before RequestClose so that close handlers already see the successful result.
            Saved = true;
            StatusMessage = $"{_student.FullName} dimasukkan ke {SelectedClass.Name}.";
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to assign student {StudentId} to a class", _student.Id);
            StatusMessage = "Gagal memasukkan siswa ke kelas.";
        }
        finally
        {
            // Runs on every path, including the early return after a failed add, so Save becomes
            // available again.
            IsSaving = false;
        }
    }
}
