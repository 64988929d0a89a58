using System.Collections.ObjectModel;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

/// <summary>
/// One page model serves two teacher routes: "Kelas Saya" lists every class the teacher teaches as
/// homeroom or assistant teacher, and "Data Siswa Kelas" lets the homeroom teacher edit the
/// students' guardian names (and name, NISN, NIS) of a homeroom class.
/// </summary>
public partial class TeacherClassesViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    private readonly Guid _teacherId;
    private readonly List<ClassStudentRow> _rows = new();

    // The running student load is kept so InitializeAsync can wait for the load that its own
    // class selection started.
    private Task _studentsLoad = Task.CompletedTask;

    [ObservableProperty]
    private ObservableCollection<ClassRoom> _classes = new();

    [ObservableProperty]
    private ClassRoom? _selectedClass;

    [ObservableProperty]
    private ObservableCollection<ClassStudentRow> _students = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _guardianMessage = string.Empty;

    [ObservableProperty]
    private bool _savingGuardianNames;

    public TeacherClassesViewModel(SupabaseService service, Guid teacherId, bool studentData = false)
    {
        _service = service;
        _teacherId = teacherId;
        IsStudentData = studentData;
    }

    /// <summary>True on the student-data page, where the guardian grid is shown and saved.</summary>
    public bool IsStudentData { get; }

    /// <summary>True on the class-list page; the view shows the class table only then.</summary>
    public bool IsClassList => !IsStudentData;

    public string Title => IsStudentData ? "Data Siswa Kelas" : "Kelas Saya";

    public string Subtitle => IsStudentData
        ? "Edit nama wali murid siswa di kelas perwalian Anda, lalu klik Simpan."
        : "Daftar kelas yang Anda ampu sebagai wali kelas atau guru pendamping.";

    /// <summary>Jumlah siswa dengan perubahan yang belum disimpan.</summary>
    public int DirtyGuardianCount => _rows.Count(row => row.RowChanged);
    public bool HasDirtyGuardianNames => DirtyGuardianCount > 0;
    public string GuardianSaveButtonText
        => SavingGuardianNames ? "Menyimpan…" : $"Simpan Perubahan ({DirtyGuardianCount})";

    public async Task InitializeAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat kelas...";
        try
        {
            var classes = await _service.GetClassRoomsForTeacherAsync(_teacherId);
            // The service answers with an empty list on failure and leaves the reason in
            // LastError, so a failure must be told apart from a teacher with no classes.
            var loadError = _service.LastError;

            // Guardian names are edited by the homeroom teacher only, so the student-data page
            // offers just the classes where this teacher is the homeroom teacher.
            var visible = IsStudentData
                ? classes.Where(c => c.HomeroomTeacherId == _teacherId)
                : classes;

            Classes.Clear();
            foreach (var classRoom in visible.OrderBy(c => c.Name))
            {
                Classes.Add(classRoom);
            }

            if (loadError is not null)
            {
                StatusMessage = loadError;
            }
            else if (Classes.Count == 0)
            {
                StatusMessage = IsStudentData
                    ? "Anda belum ditetapkan sebagai wali kelas, jadi belum ada data siswa untuk diedit."
                    : "Belum ada kelas yang Anda ampu.";
            }
            else
            {
                StatusMessage = IsStudentData ? string.Empty : $"{Classes.Count} kelas";
            }

            // Setting the selection starts the student load on the student-data page; the same
            // class is kept after a refresh when it is still in the list.
            var previous = SelectedClass;
            SelectedClass = Classes.FirstOrDefault(c => c.Id == previous?.Id) ?? Classes.FirstOrDefault();
            // Assigning the very same instance raises no change, so in that case the students are
            // reloaded here instead.
            if (IsStudentData && SelectedClass is not null && ReferenceEquals(previous, SelectedClass))
            {
                _studentsLoad = LoadStudentsAsync(SelectedClass);
            }
            await _studentsLoad;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Failed to load classes for teacher {TeacherId}", _teacherId);
            StatusMessage = "Gagal memuat kelas. Periksa koneksi Anda.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => InitializeAsync();

    partial void OnSelectedClassChanged(ClassRoom? value)
    {
        if (!IsStudentData)
        {
            return;
        }

        // The current rows are replaced by the new load, so edits that were not saved are lost;
        // the message says so instead of dropping them silently.
        GuardianMessage = HasDirtyGuardianNames
            ? "Perubahan yang belum disimpan dibatalkan karena data siswa dimuat ulang."
            : string.Empty;
        _studentsLoad = LoadStudentsAsync(value);
    }

    /// <summary>
    /// Builds the rows with the class detail page's own code, so the grid and its change flags
    /// behave the same on both pages. Errors are handled here because the load is also started
    /// from a property change, where nobody awaits it.
    /// </summary>
    private async Task LoadStudentsAsync(ClassRoom? classRoom)
    {
        if (classRoom is null)
        {
            ReplaceRows([]);
            return;
        }

        try
        {
            var members = await _service.GetClassMembersAsync(classRoom.Id);
            // A slower load of a class the user already left must not overwrite the rows of the
            // class now selected.
            if (SelectedClass?.Id != classRoom.Id)
            {
                return;
            }

            // The student-data page does not load extracurriculars, so every row gets the "—" that
            // marks none.
            var rows = ClassDetailViewModel.BuildStudentRows(members, _ => "—");

            ReplaceRows(rows);
            StatusMessage = rows.Count == 0
                ? $"Belum ada siswa di kelas {classRoom.Name}."
                : $"{rows.Count} siswa di kelas {classRoom.Name}";
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Failed to load students of class {ClassId}", classRoom.Id);
            StatusMessage = "Gagal memuat siswa kelas.";
        }
    }

    private void ReplaceRows(List<ClassStudentRow> rows)
    {
        _rows.Clear();
        _rows.AddRange(rows);
        ClassDetailViewModel.ForwardRowChanged(rows, RaiseDirtyChanged);

        // The same collection instance is refilled so the grid keeps its binding.
        Students.Clear();
        foreach (var row in rows)
        {
            Students.Add(row);
        }

        RaiseDirtyChanged();
    }

    private void RaiseDirtyChanged()
    {
        OnPropertyChanged(nameof(DirtyGuardianCount));
        OnPropertyChanged(nameof(HasDirtyGuardianNames));
        OnPropertyChanged(nameof(GuardianSaveButtonText));
        SaveGuardianNamesCommand.NotifyCanExecuteChanged();
    }

    partial void OnSavingGuardianNamesChanged(bool value)
    {
        OnPropertyChanged(nameof(GuardianSaveButtonText));
    }

    /// <summary>
    /// Saves only the changed rows in one call, through the class detail page's own checks and RPC,
    /// so both pages store guardian data alike.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasDirtyGuardianNames))]
    private async Task SaveGuardianNamesAsync()
    {
        var dirty = _rows.Where(row => row.RowChanged).ToList();
        if (dirty.Count == 0 || SavingGuardianNames || SelectedClass is not { } classRoom)
        {
            return;
        }

        var validationMessage = ClassDetailViewModel.ValidateGuardianRows(dirty);
        if (validationMessage is not null)
        {
            GuardianMessage = validationMessage;
            return;
        }

        SavingGuardianNames = true;
        GuardianMessage = string.Empty;
        try
        {
            // On failure the edits stay in the rows and remain marked as changed, so the user can
            // try again without retyping.
            GuardianMessage = await ClassDetailViewModel.SendGuardianRowsAsync(_service, dirty);
            // The reload shows what the server now holds and resets every change flag.
            await LoadStudentsAsync(classRoom);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Failed to save guardian names of class {ClassId}", classRoom.Id);
            GuardianMessage = "Gagal: " + exception.Message;
        }
        finally
        {
            SavingGuardianNames = false;
        }
    }
}
