/*
 * Two dialog view models for picking teachers. ClassSubjectDialogViewModel must have
 * InitializeAsync run before saving: it loads the school's subject catalog and the users of two
 * roles at the same time, then fills the subject list with a leading new-subject entry and both
 * teacher lists with a leading unassigned entry. SaveAsync then either creates a subject and links
 * it to the class, or updates the teachers of an existing class subject. On success it sets
 * Confirmed and raises RequestClose. AssignClassTeacherViewModel is a plain picker that saves
 * nothing and only reports the choice back through Confirmed and SelectedTeacher.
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

public partial class ClassSubjectDialogViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    private readonly Guid _classRoomId;
    private readonly Guid _schoolId;
    /// <summary>
    /// A null value means add mode, and SaveAsync uses it to choose between the add path and the
    /// update path.
    /// </summary>
    private readonly Guid? _classSubjectId;
    private readonly Guid? _currentTeacherId;
    private readonly Guid? _currentAssistantId;

    public ClassSubjectDialogViewModel(SupabaseService service, Guid classRoomId, Guid schoolId, ClassSubjectAssignment? existing)
    {
        _service = service;
        _classRoomId = classRoomId;
        _schoolId = schoolId;
        _classSubjectId = existing?.Id;
        _currentTeacherId = existing?.TeacherId;
        _currentAssistantId = existing?.AssistantTeacherId;
        IsEdit = existing != null;
        Title = IsEdit ? "Tetapkan Guru Mapel" : "Tambah Mapel";
        LockedName = existing?.DisplayName ?? "";
        Subjects = new ObservableCollection<SubjectChoice>();
        Teachers = new ObservableCollection<TeacherChoice>();
        Assistants = new ObservableCollection<TeacherChoice>();
        // IsLoading starts true, so SaveAsync refuses to run until InitializeAsync has finished.
        IsLoading = true;
        IsNewSubject = !IsEdit;
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        ErrorMessage = "";
        try
        {
            // All three requests start before the await, so they run at the same time. If any of
            // them fails, WhenAll throws, the catch shows the error, and no list is rebuilt.
            var catalogTask = _service.GetSchoolSubjectsAsync(_schoolId);
            var guruTask = _service.GetUsersByRoleAsync(UserRole.Guru);
            var pendampingTask = _service.GetUsersByRoleAsync(UserRole.GuruPendamping);
            await Task.WhenAll(catalogTask, guruTask, pendampingTask);

            // Katalog mapel sekolah; "Mapel baru" ditambah di atas.
            var subjects = new List<SubjectChoice> { new() { Id = null, Label = "Mapel baru" } };
            subjects.AddRange(catalogTask.Result
                .OrderBy(item => item.Name)
                .Select(item => new SubjectChoice { Id = item.Id, Label = item.Label }));
            Subjects.Clear();
            foreach (var subject in subjects) Subjects.Add(subject);
            // This selects the "Mapel baru" entry, and through OnSelectedSubjectChanged that sets
            // IsNewSubject in add mode.
            SelectedSubject = Subjects.FirstOrDefault();

            var teacherList = new List<TeacherChoice> { new() { Id = null, Label = "Belum ditentukan" } };
            // A user who holds both roles comes back in both results. Grouping by Id keeps one
            // entry for that user, so they appear once and not twice.
            teacherList.AddRange(guruTask.Result.Concat(pendampingTask.Result)
                .GroupBy(user => user.Id)
                .Select(group => group.First())
                .OrderBy(user => user.FullName)
                .Select(user => new TeacherChoice { Id = user.Id, Label = user.FullName }));
            Teachers.Clear();
            Assistants.Clear();
            foreach (var teacher in teacherList)
            {
                Teachers.Add(teacher);
                // Assistants gets its own TeacherChoice objects with the same Id and Label, so the
                // two lists never share an instance.
                Assistants.Add(new TeacherChoice { Id = teacher.Id, Label = teacher.Label });
            }
            // If no entry matches the current id, the selection falls back to the first entry,
            // which is the placeholder. When the current id is null, the placeholder's null Id
            // matches directly.
            SelectedTeacher = Teachers.FirstOrDefault(item => item.Id == _currentTeacherId) ?? Teachers.FirstOrDefault();
            SelectedAssistant = Assistants.FirstOrDefault(item => item.Id == _currentAssistantId) ?? Assistants.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load subject dialog for class {ClassId}", _classRoomId);
            ErrorMessage = "Gagal memuat mapel dan guru.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    public string Title { get; }
    public bool IsEdit { get; }
    public string LockedName { get; }
    public ObservableCollection<SubjectChoice> Subjects { get; }
    public ObservableCollection<TeacherChoice> Teachers { get; }
    public ObservableCollection<TeacherChoice> Assistants { get; }
    public bool Confirmed { get; private set; }

    public event Action? RequestClose;

    [RelayCommand]
    private void Cancel()
    {
        Confirmed = false;
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // This stops a second save while one is still running, and stops a save before the lists
        // have loaded.
        if (IsSaving || IsLoading) return;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            if (_classSubjectId == null)
            {
                // Tambah mapel baru ke kelas.
                var subjectId = SelectedSubject?.Id;
                if (subjectId == null)
                {
                    // Buat mapel baru dulu, lalu tautkan ke kelas ini.
                    var name = NewName.Trim();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        ErrorMessage = "Nama mapel wajib diisi.";
                        return;
                    }
                    var created = await _service.CreateSubjectAsync(_schoolId, name,
                        string.IsNullOrWhiteSpace(NewCode) ? null : NewCode.Trim(), "wajib");
                    // Guid.Empty marks a failed create. Error carries the service's message, if it
                    // sent one.
                    if (created.SubjectId == Guid.Empty)
                    {
                        ErrorMessage = created.Error ?? "Gagal menambah mapel.";
                        return;
                    }
                    subjectId = created.SubjectId;
                }
                // Choosing the "Belum ditentukan" entry passes a null teacher or assistant id.
                var added = await _service.AddClassSubjectAsync(_classRoomId, subjectId.Value,
                    SelectedTeacher?.Id, SelectedAssistant?.Id);
                if (!added.Ok)
                {
                    ErrorMessage = added.Error ?? "Gagal menambah mapel ke kelas.";
                    return;
                }
            }
            else
            {
                // Edit mode only changes the teachers. The subject itself stays fixed and is shown
                // as LockedName.
                var updated = await _service.UpdateClassSubjectTeachersAsync(_classSubjectId.Value,
                    SelectedTeacher?.Id, SelectedAssistant?.Id);
                if (!updated.Ok)
                {
                    ErrorMessage = updated.Error ?? "Gagal menyimpan guru mapel.";
                    return;
                }
            }
            // Confirmed is set only here. Every failure path returns early, which leaves the
            // dialog open with ErrorMessage filled in.
            Confirmed = true;
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            // The exception's own message is shown to the user as it is.
            ErrorMessage = ex.Message;
        }
        finally { IsSaving = false; }
    }

    [ObservableProperty]
    private SubjectChoice? _selectedSubject;

    [ObservableProperty]
    private bool _isNewSubject;

    [ObservableProperty]
    private string _newName = "";

    [ObservableProperty]
    private string _newCode = "";

    [ObservableProperty]
    private TeacherChoice? _selectedTeacher;

    [ObservableProperty]
    private TeacherChoice? _selectedAssistant;

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSaving;

    partial void OnSelectedSubjectChanged(SubjectChoice? value)
    {
        // Pilihan "Mapel baru" (tanpa id) memunculkan input nama.
        IsNewSubject = !IsEdit && value is null or { Id: null };
    }
}

public partial class AssignClassTeacherViewModel : ObservableObject
{
    /// <summary>
    /// If no teacher matches currentId, the first entry is selected. If the list is empty,
    /// SelectedTeacher stays null.
    /// </summary>
    public AssignClassTeacherViewModel(string title, IEnumerable<TeacherChoice> teachers, Guid? currentId)
    {
        Title = title;
        Teachers = new ObservableCollection<TeacherChoice>(teachers);
        SelectedTeacher = Teachers.FirstOrDefault(teacher => teacher.Id == currentId) ?? Teachers.FirstOrDefault();
    }

    public string Title { get; }
    public ObservableCollection<TeacherChoice> Teachers { get; }
    public bool Confirmed { get; private set; }

    public event Action? RequestClose;

    [RelayCommand]
    private void Cancel()
    {
        Confirmed = false;
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private void Save()
    {
        // Nothing is persisted here. The caller reads Confirmed and SelectedTeacher after
        // RequestClose fires.
        Confirmed = true;
        RequestClose?.Invoke();
    }

    [ObservableProperty]
    private TeacherChoice? _selectedTeacher;
}
