/*
 * Drives a class's detail page: the header facts, a searchable student grid with editable identity
 * and guardian fields, each student's ekskul, the subject assignments and the two teacher slots.
 * LoadAsync fills everything once. After that, each command opens a modal dialog or calls
 * SupabaseService and then reloads only the part it touched, so LoadStudentsAsync and
 * LoadSubjectsAsync are the shared refresh points. _allStudents holds every row and Students only
 * the rows matching SearchQuery, so edits survive filtering. IsSaving and IsLoading keep most
 * commands from overlapping, and HasChanges records that something was stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.Views.Dialogs;
using Serilog;

namespace SolleDex.ViewModels;

public partial class ClassDetailViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;

    [ObservableProperty]
    private string _className;

    [ObservableProperty]
    private string _gradeLevel;

    [ObservableProperty]
    private string _homeroomTeacherName;

    [ObservableProperty]
    private string _assistantTeacherName;

    [ObservableProperty]
    private int _studentCount;

    [ObservableProperty]
    private bool _hasStudents;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string _subtitle = string.Empty;

    [ObservableProperty]
    private string _studentHeading = "Siswa dalam Kelas (0)";

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private bool _hasVisibleStudents;

    [ObservableProperty]
    private string _guardianMessage = string.Empty;

    [ObservableProperty]
    private bool _savingGuardianNames;

    [ObservableProperty]
    private bool _hasSubjects;

    /// <summary>
    /// Every loaded row, unfiltered. ApplyStudentFilter rebuilds Students from it, so a row hidden
    /// by the search keeps its unsaved edits and still counts as dirty.
    /// </summary>
    private readonly List<ClassStudentRow> _allStudents = new();

    [ObservableProperty]
    private ObservableCollection<ClassStudentRow> _students = new();

    [ObservableProperty]
    private ObservableCollection<ClassSubjectAssignment> _subjects = new();

    [ObservableProperty]
    private string _subjectHeading = "Mata Pelajaran (0)";

    /// <summary>
    /// The ekskul of the class's school. LoadStudentsAsync reads it to get names, so it must be
    /// loaded first.
    /// </summary>
    private List<ExtracurricularChoice> _allEkskul = new();

    /// <summary>
    /// Maps each student id to the ids of that student's ekskul. It is refreshed with every student
    /// load and used to preselect the picker.
    /// </summary>
    private Dictionary<Guid, List<Guid>> _ekskulByStudent = new();

    public event EventHandler? BackRequested;

    public ClassDetailViewModel(SupabaseService supabaseService, ClassRoom classRoom)
    {
        _supabaseService = supabaseService;
        ClassRoom = classRoom;
        ClassName = classRoom.Name;
        GradeLevel = classRoom.GradeLevel ?? string.Empty;
        // When no teacher is set, placeholders are shown: "—" for homeroom and "Belum ditentukan"
        // for the assistant. ChangeTeacherAsync uses the same placeholders.
        HomeroomTeacherName = string.IsNullOrWhiteSpace(classRoom.HomeroomTeacher?.FullName)
            ? "—" : classRoom.HomeroomTeacher!.FullName;
        AssistantTeacherName = string.IsNullOrWhiteSpace(classRoom.AssistantTeacher?.FullName)
            ? "Belum ditentukan" : classRoom.AssistantTeacher!.FullName;
    }

    public ClassRoom ClassRoom { get; }

    /// <summary>
    /// Set to true after any successful change on this page and never reset here.
    /// </summary>
    public bool HasChanges { get; private set; }

    /// <summary>Jumlah siswa dengan perubahan wali belum disimpan.</summary>
    public int DirtyGuardianCount => _allStudents.Count(s => s.RowChanged);
    public bool HasDirtyGuardianNames => DirtyGuardianCount > 0;
    public string GuardianSaveButtonText
        => SavingGuardianNames ? "Menyimpan…" : $"Simpan Perubahan ({DirtyGuardianCount})";

    public async Task LoadAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat detail kelas...";
        try
        {
            // The loads run at the same time, except that the students' rows name their ekskul, so
            // that list loads first. A failure in any of them lands in the catch below, so one
            // status message covers them all, and IsLoading is cleared either way.
            async Task LoadEkskulThenStudentsAsync() { await LoadEkskulAsync(); await LoadStudentsAsync(); }
            await Task.WhenAll(LoadContextAsync(), LoadEkskulThenStudentsAsync(), LoadSubjectsAsync());
            StatusMessage = string.Empty;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Failed to load class detail {ClassId}", ClassRoom.Id);
            StatusMessage = "Gagal memuat detail kelas.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Back()
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task AddStudentsAsync()
    {
        // Only IsSaving blocks this command. The method sends nothing itself: after a true dialog
        // result it reloads the rows and shows the dialog's own status text if there is one.
        if (IsSaving)
        {
            return;
        }

        try
        {
            var viewModel = new AssignStudentsViewModel(_supabaseService, ClassRoom)
            {
                IsLoading = true
            };
            var dialog = new AssignStudentsDialog(viewModel)
            {
                Owner = Application.Current.MainWindow
            };

            if (dialog.ShowDialog() == true)
            {
                HasChanges = true;
                await LoadStudentsAsync();
                StatusMessage = string.IsNullOrWhiteSpace(viewModel.StatusMessage)
                    ? "Siswa berhasil dimasukkan."
                    : viewModel.StatusMessage;
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Failed to add students to class {ClassId}", ClassRoom.Id);
            StatusMessage = "Gagal memuat siswa: " + exception.Message;
        }
    }

    [RelayCommand]
    private async Task AddBulkStudentsAsync()
    {
        if (IsSaving)
        {
            return;
        }

        try
        {
            var viewModel = new BulkAddStudentsViewModel(_supabaseService, ClassRoom.Id);
            var dialog = new BulkAddStudentsDialog(viewModel)
            {
                Owner = Application.Current.MainWindow
            };

            // Also reloads when the dialog was not confirmed but reports that students were
            // created, so rows made before it closed still appear.
            if (dialog.ShowDialog() == true || viewModel.HasCreatedStudents)
            {
                HasChanges = true;
                await LoadStudentsAsync();
                StatusMessage = string.IsNullOrWhiteSpace(viewModel.Summary)
                    ? "Siswa baru berhasil ditambahkan."
                    : viewModel.Summary;
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Failed to bulk add students to class {ClassId}", ClassRoom.Id);
            StatusMessage = "Gagal menambah siswa: " + exception.Message;
        }
    }

    /// <summary>
    /// Both teacher commands share ChangeTeacherAsync; the flag picks the field, the dialog title
    /// and the placeholder.
    /// </summary>
    [RelayCommand]
    private Task EditHomeroomAsync() => ChangeTeacherAsync(isHomeroom: true);

    [RelayCommand]
    private Task EditAssistantAsync() => ChangeTeacherAsync(isHomeroom: false);

    private async Task LoadContextAsync()
    {
        var yearsTask = _supabaseService.GetAcademicYearsAsync();
        var schoolTask = _supabaseService.GetSchoolNameAsync(ClassRoom.SchoolId);
        // Both requests run at the same time. The subtitle keeps only the non-blank parts: school
        // "A" with no matching year gives "A", and both found give "A · year".
        await Task.WhenAll(yearsTask, schoolTask);

        var years = await yearsTask;
        var yearName = years.FirstOrDefault(year => year.Id == ClassRoom.AcademicYearId)?.Name;
        var schoolName = await schoolTask;

        Subtitle = string.Join(" · ", new[] { schoolName, yearName }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private async Task LoadEkskulAsync()
    {
        _allEkskul = await _supabaseService.GetExtracurricularsAsync(ClassRoom.SchoolId);
    }

    private async Task LoadStudentsAsync()
    {
        // Loads the membership first, then the ekskul ids for exactly those students.
        var members = await _supabaseService.GetClassMembersAsync(ClassRoom.Id);
        _ekskulByStudent = await _supabaseService.GetStudentExtracurricularIdsAsync(
            members.Select(m => m.StudentId));

        // An id-to-name map for the summaries. It needs _allEkskul to be loaded already, which
        // LoadAsync's ordering ensures.
        var ekskulNameById = _allEkskul.ToDictionary(e => e.Id, e => e.Name);

        var ordered = BuildStudentRows(members, studentId => BuildEkskulSummary(studentId, ekskulNameById));

        // Every reload builds new row objects with the server values as their baseline, so edits
        // that were just saved no longer count as changes.
        _allStudents.Clear();
        _allStudents.AddRange(ordered);
        // Only the new rows are subscribed. On each RowChanged, the count, the flag and the button
        // text are re-raised, and the save command re-checks CanExecute.
        ForwardRowChanged(ordered, () =>
        {
            OnPropertyChanged(nameof(DirtyGuardianCount));
            OnPropertyChanged(nameof(HasDirtyGuardianNames));
            OnPropertyChanged(nameof(GuardianSaveButtonText));
            SaveGuardianNamesCommand.NotifyCanExecuteChanged();
        });
        StudentCount = ordered.Count;
        StudentHeading = $"Siswa dalam Kelas ({ordered.Count})";
        HasStudents = ordered.Count > 0;

        // Refills the visible list from the new rows using the current search.
        ApplyStudentFilter();
    }

    /// <summary>
    /// The teacher's student-data page builds its guardian grid here too, so the rows and their
    /// change flags behave the same on both pages.
    /// </summary>
    internal static List<ClassStudentRow> BuildStudentRows(
        IEnumerable<ClassMember> members, Func<Guid, string> ekskulSummary)
    {
        // Rows sort by roll number ascending with missing numbers last (treated as int.MaxValue),
        // then by creation time, then by Id. Number is the roll number, or else the 1-based
        // position: roll numbers 1, 2 and one missing give 1, 2, 3.
        return members
            .OrderBy(member => member.RollNumber ?? int.MaxValue)
            .ThenBy(member => member.CreatedAt)
            .ThenBy(member => member.Id)
            .Select((member, index) =>
            {
                return new ClassStudentRow
                {
                    Number = member.RollNumber ?? index + 1,
                    StudentId = member.StudentId,
                    FullName = string.IsNullOrWhiteSpace(member.Student?.FullName)
                        ? "Tidak diketahui" : member.Student.FullName,
                    OriginalFullName = string.IsNullOrWhiteSpace(member.Student?.FullName)
                        ? "Tidak diketahui" : member.Student.FullName,
                    Nisn = member.Student?.Nisn ?? string.Empty,
                    OriginalNisn = member.Student?.Nisn ?? string.Empty,
                    Nis = member.Student?.Nis ?? string.Empty,
                    OriginalNis = member.Student?.Nis ?? string.Empty,
                    GuardianName = member.Student?.GuardianName ?? string.Empty,
                    OriginalGuardianName = member.Student?.GuardianName ?? string.Empty,
                    EkskulSummary = ekskulSummary(member.StudentId)
                };
            })
            .ToList();
    }

    /// <summary>The teacher's student-data page watches its rows through here too.</summary>
    internal static void ForwardRowChanged(IEnumerable<ClassStudentRow> rows, Action rowChanged)
    {
        // Adds one handler per row that calls rowChanged only for RowChanged notifications.
        // Handlers are never removed here.
        foreach (var s in rows)
        {
            s.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ClassStudentRow.RowChanged))
                {
                    rowChanged();
                }
            };
        }
    }

    private string BuildEkskulSummary(Guid studentId, Dictionary<Guid, string> ekskulNameById)
    {
        // A student with no entry, or an empty list, gets "—".
        if (!_ekskulByStudent.TryGetValue(studentId, out var ids) || ids.Count == 0)
        {
            return "—";
        }

        // Ids with no known name are dropped. For example, ids A and B with only A named "Pramuka"
        // give "Pramuka"; if no id resolves to a name, the result is "—".
        var names = ids
            .Select(id => ekskulNameById.TryGetValue(id, out var name) ? name : null)
            .Where(name => !string.IsNullOrWhiteSpace(name));
        var joined = string.Join(", ", names);
        return string.IsNullOrWhiteSpace(joined) ? "—" : joined;
    }

    [RelayCommand]
    private async Task ManageEkskulAsync(ClassStudentRow? row)
    {
        // A row without a student id is ignored.
        if (row == null || row.StudentId == Guid.Empty)
        {
            return;
        }

        // A student with no entry opens the picker with nothing selected.
        var selected = _ekskulByStudent.TryGetValue(row.StudentId, out var ids) ? ids : new List<Guid>();
        var viewModel = new EkskulPickerViewModel(
            _supabaseService, row.StudentId, row.FullName, ClassRoom.Id, _allEkskul, selected);

        var dialog = new EkskulPickerDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };
        // The picker stores its own changes. After a true result the rows are reloaded so the
        // summaries show the new ekskul.
        if (dialog.ShowDialog() == true)
        {
            HasChanges = true;
            await LoadStudentsAsync();
            StatusMessage = "Ekskul siswa diperbarui.";
        }
    }

    /// <summary>Simpan sekaligus perubahan wali untuk siswa yang diubah saja.</summary>
    [RelayCommand(CanExecute = nameof(HasDirtyGuardianNames))]
    private async Task SaveGuardianNamesAsync()
    {
        // Dirty rows come from all rows, including those hidden by the search.
        var dirty = _allStudents.Where(s => s.RowChanged).ToList();
        // CanExecute checks only HasDirtyGuardianNames, so the running-save state is checked here
        // instead.
        if (dirty.Count == 0 || SavingGuardianNames)
        {
            return;
        }

        // Validasi field yang diubah ... sebelum kirim
        var validationMessage = ValidateGuardianRows(dirty);
        if (validationMessage is not null)
        {
            GuardianMessage = validationMessage;
            return;
        }

        SavingGuardianNames = true;
        GuardianMessage = string.Empty;
        try
        {
            // On success the message reports the number of rows saved, and the reload then clears
            // every flag. If the send or the reload throws, the message becomes "Gagal: " plus the
            // exception text, and the edited rows stay as they are.
            GuardianMessage = await SendGuardianRowsAsync(_supabaseService, dirty);
            await LoadStudentsAsync();
        }
        catch (Exception exception)
        {
            GuardianMessage = "Gagal: " + exception.Message;
        }
        finally
        {
            SavingGuardianNames = false;
        }
    }

    /// <summary>
    /// Returns the message that stops the save, or null when every changed row may be sent. The
    /// teacher's student-data page checks its rows here too, so both pages refuse the same input.
    /// </summary>
    internal static string? ValidateGuardianRows(IReadOnlyCollection<ClassStudentRow> dirty)
    {
        // Only changed fields are checked, so an unchanged blank value never blocks a save. A
        // changed full name must not be blank.
        if (dirty.Any(s => s.FullNameChanged && string.IsNullOrWhiteSpace(s.FullName)))
        {
            return "Gagal: Nama lengkap siswa tidak boleh kosong.";
        }
        // A changed NISN may be cleared entirely; otherwise, after trimming, it must be exactly 10
        // digits 0-9. " 0012345678 " passes, while "12345" and "12345678AB" fail. The name rule is
        // checked first, so its message wins when both fail.
        if (dirty.Any(s => s.NisnChanged && !string.IsNullOrWhiteSpace(s.Nisn)
                           && !Regex.IsMatch(s.Nisn.Trim(), @"^[0-9]{10}$")))
        {
            return "Gagal: NISN harus 10 digit angka, atau dikosongkan.";
        }
        return null;
    }

    /// <summary>
    /// Sends the changed rows and returns the message shown after a successful save. Both guardian
    /// pages save through here, so they store guardian data through the same RPC.
    /// </summary>
    internal static async Task<string> SendGuardianRowsAsync(
        SupabaseService service, IReadOnlyCollection<ClassStudentRow> dirty)
    {
        // Builds one dictionary per row and sends them in a single RPC whose argument is an object
        // with one property, payload.
        var payload = dirty.Select(BuildGuardianPayloadItem).ToArray();
        await service.NativeRpcAsync("bulk_update_guardian_names", new { payload });
        return $"{dirty.Count} data siswa tersimpan.";
    }

    internal static Dictionary<string, object?> BuildGuardianPayloadItem(ClassStudentRow row)
    {
        // student_id and the trimmed guardian_name are always included, even when the guardian
        // name did not change; the other fields are added only when they changed.
        var dict = new Dictionary<string, object?>
        {
            ["student_id"] = row.StudentId,
            ["guardian_name"] = row.GuardianName.Trim()
        };
        if (row.FullNameChanged) dict["full_name"] = row.FullName.Trim();
        // A blank NISN or NIS is sent as null rather than as empty text. Example: a row where only
        // NIS was cleared sends student_id, guardian_name and nis = null, with no full_name or
        // nisn key.
        if (row.NisnChanged) dict["nisn"] = string.IsNullOrWhiteSpace(row.Nisn) ? null : row.Nisn.Trim();
        if (row.NisChanged) dict["nis"] = string.IsNullOrWhiteSpace(row.Nis) ? null : row.Nis.Trim();
        return dict;
    }

    partial void OnSearchQueryChanged(string value)
    {
        ApplyStudentFilter();
    }

    /// <summary>
    /// The button text depends on SavingGuardianNames, so it is re-raised here.
    /// </summary>
    partial void OnSavingGuardianNamesChanged(bool value)
    {
        OnPropertyChanged(nameof(GuardianSaveButtonText));
    }

    private void ApplyStudentFilter()
    {
        // The query is trimmed, and an empty query shows every row. A row matches when the query
        // is a case-insensitive substring of its full name or NISN, so "12" finds any NISN
        // containing 12. Rows keep the order of _allStudents.
        var query = SearchQuery.Trim();
        IEnumerable<ClassStudentRow> source = _allStudents;

        if (!string.IsNullOrEmpty(query))
        {
            source = _allStudents.Where(student =>
                student.FullName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                student.Nisn.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        Students.Clear();
        foreach (var student in source)
        {
            Students.Add(student);
        }

        HasVisibleStudents = Students.Count > 0;
    }

    // ---------- Mata pelajaran ----------

    private async Task LoadSubjectsAsync()
    {
        // Subjects is cleared and refilled rather than replaced, so the bound collection instance
        // stays the same.
        var list = await _supabaseService.GetClassSubjectAssignmentsAsync(ClassRoom.Id);
        Subjects.Clear();
        foreach (var item in list)
        {
            Subjects.Add(item);
        }

        HasSubjects = Subjects.Count > 0;
        SubjectHeading = $"Mata Pelajaran ({Subjects.Count})";
    }

    [RelayCommand]
    private async Task AddSubjectAsync()
    {
        // Subject commands are ignored while a save or load is running.
        if (IsSaving || IsLoading)
        {
            return;
        }
        await OpenSubjectDialogAsync(null);
    }

    [RelayCommand]
    private async Task EditSubjectAsync(ClassSubjectAssignment? row)
    {
        if (row == null || IsSaving || IsLoading)
        {
            return;
        }
        await OpenSubjectDialogAsync(row);
    }

    [RelayCommand]
    private async Task RemoveSubjectAsync(ClassSubjectAssignment? row)
    {
        if (row == null || IsSaving || IsLoading)
        {
            return;
        }

        // Asks for confirmation first, and the prompt warns that the subject's grades are deleted
        // with it. Any answer other than Yes cancels.
        var confirm = MessageBox.Show(
            $"Hapus {row.DisplayName} dari kelas ini? Nilai mapel ini ikut terhapus.",
            "Hapus Mapel",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        IsSaving = true;
        StatusMessage = "Menghapus mapel...";
        try
        {
            var (ok, error) = await _supabaseService.DeleteClassSubjectAsync(row.Id);
            // On failure the list is left as it was, and the service's error or a generic text is
            // shown.
            if (!ok)
            {
                StatusMessage = error ?? "Gagal menghapus mapel.";
                return;
            }

            await LoadSubjectsAsync();
            HasChanges = true;
            StatusMessage = "Mapel dihapus dari kelas.";
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Failed to delete class subject {Id}", row.Id);
            StatusMessage = "Gagal menghapus mapel.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// This method sends nothing itself. Only a true dialog result leads to a subject reload, and
    /// IsSaving is held while that reload runs.
    /// </summary>
    private async Task OpenSubjectDialogAsync(ClassSubjectAssignment? existing)
    {
        try
        {
            var viewModel = new ClassSubjectDialogViewModel(
                _supabaseService, ClassRoom.Id, ClassRoom.SchoolId, existing);
            var dialog = new ClassSubjectDialog(viewModel)
            {
                Owner = Application.Current.MainWindow
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            IsSaving = true;
            StatusMessage = "Memuat mapel...";
            await LoadSubjectsAsync();
            HasChanges = true;
            StatusMessage = existing == null ? "Mapel ditambahkan." : "Guru mapel disimpan.";
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Failed to save class subject for {ClassId}", ClassRoom.Id);
            StatusMessage = "Gagal menyimpan mapel.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task ChangeTeacherAsync(bool isHomeroom)
    {
        if (IsSaving || IsLoading)
        {
            return;
        }

        try
        {
            // Teachers are loaded before the dialog opens, and the current id is passed in so the
            // dialog can start from it.
            var teachers = await LoadTeachersAsync();
            var currentId = isHomeroom
                ? ClassRoom.HomeroomTeacherId
                : ClassRoom.AssistantTeacherId;
            var viewModel = new AssignClassTeacherViewModel(
                isHomeroom ? "Ubah Wali Kelas" : "Ubah Guru Pendamping",
                teachers,
                currentId);
            var dialog = new AssignClassTeacherDialog(viewModel)
            {
                Owner = Application.Current.MainWindow
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // A null id, from the "Belum ditentukan" entry or from no selection, clears the slot.
            // The id is written to ClassRoom before the save call.
            var selectedId = viewModel.SelectedTeacher?.Id;
            if (isHomeroom)
            {
                ClassRoom.HomeroomTeacherId = selectedId;
            }
            else
            {
                ClassRoom.AssistantTeacherId = selectedId;
            }

            IsSaving = true;
            StatusMessage = "Menyimpan perubahan...";
            var savedClass = await _supabaseService.SaveClassRoomAsync(ClassRoom);
            // A null result means the save failed, and the message is taken from LastError.
            if (savedClass == null)
            {
                StatusMessage = _supabaseService.LastError ?? "Gagal menyimpan guru.";
                return;
            }

            // The displayed name comes from the loaded list. A null id falls back to the slot's
            // placeholder, even though the first list entry also has a null Id.
            var selectedName = teachers
                .FirstOrDefault(teacher => teacher.Id == selectedId)?.Label;
            if (isHomeroom)
            {
                HomeroomTeacherName = string.IsNullOrWhiteSpace(selectedName) || !selectedId.HasValue
                    ? "—" : selectedName;
            }
            else
            {
                AssistantTeacherName = string.IsNullOrWhiteSpace(selectedName) || !selectedId.HasValue
                    ? "Belum ditentukan" : selectedName;
            }

            HasChanges = true;
            StatusMessage = "Perubahan guru berhasil disimpan.";
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Failed to update teacher for class {ClassId}", ClassRoom.Id);
            StatusMessage = "Gagal menyimpan guru: " + exception.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task<List<TeacherChoice>> LoadTeachersAsync()
    {
        var users = await _supabaseService.GetAllUsersAsync();
        // The first entry has a null Id so the dialog can clear a teacher slot. It is followed by
        // users with role Guru or GuruPendamping, sorted by full name. Both slots use this same
        // list.
        var teachers = new List<TeacherChoice> { new() { Id = null, Label = "Belum ditentukan" } };
        teachers.AddRange(users
            .Where(user => user.Role is UserRole.Guru or UserRole.GuruPendamping)
            .OrderBy(user => user.FullName)
            .Select(user => new TeacherChoice { Id = user.Id, Label = user.FullName }));
        return teachers;
    }
}
