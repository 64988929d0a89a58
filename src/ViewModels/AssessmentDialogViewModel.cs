/*
 * Backs a dialog for creating or editing an assessment. The constructor copies any existing
 * assessment into an editable instance and starts loading class and teacher choices in the
 * background. The save command then validates the selections and fields, writes the chosen class
 * and teacher ids onto the copy, and passes it to the service. The view closes when RequestClose
 * fires, either after cancel or after a successful save. Which classes and teachers are offered
 * depends on the current user's role and on whether the assessment belongs to another teacher.
 */
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace SolleDex.ViewModels;

public partial class AssessmentDialogViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    /// <summary>
    /// True when a Guru or GuruPendamping opens an assessment whose TeacherId is not their own; the
    /// class and teacher lists then hold only placeholder entries built from the assessment's own
    /// ids.
    /// </summary>
    private readonly bool _isSharedAssessment;
    [ObservableProperty] private Assessment _assessment;
    [ObservableProperty] private ClassRoom? _selectedClass;
    [ObservableProperty] private Profile? _selectedTeacher;
    [ObservableProperty] private string _title;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public ObservableCollection<ClassRoom> Classes { get; } = new();
    public ObservableCollection<Profile> Teachers { get; } = new();
    /// <summary>
    /// Any role other than Guru and GuruPendamping may pick any teacher, and so may a null
    /// CurrentUser; those two roles are limited to themselves.
    /// </summary>
    public bool CanSelectTeacher => _service.CurrentUser?.Role
        is not UserRole.Guru and not UserRole.GuruPendamping;
    public event Action? RequestClose;

    public AssessmentDialogViewModel(SupabaseService service, Assessment? existing, string title)
    {
        _service = service;
        _isSharedAssessment = existing != null
            && existing.TeacherId != service.CurrentUser?.Id
            && service.CurrentUser?.Role
                is UserRole.Guru or UserRole.GuruPendamping;
        // Edits go to a copy, so the caller's instance stays unchanged if the dialog is cancelled
        // or saving fails. A new assessment runs from today to tomorrow, with 60 minutes and a
        // passing score of 75.
        Assessment = existing != null
            ? Clone(existing)
            : new Assessment
            {
                StartsAt = DateTime.Today,
                EndsAt = DateTime.Today.AddDays(1),
                DurationMinutes = 60,
                PassingScore = 75,
                CreatedAt = DateTime.UtcNow
            };
        Title = title;
        // The load is not awaited, so the lists fill after construction; its errors are caught
        // inside and shown through StatusMessage.
        _ = LoadOptionsAsync();
    }

    private async Task LoadOptionsAsync()
    {
        try
        {
            // A shared assessment gets one placeholder for its existing ClassRoomId, or none if
            // that id is null. Users who can select teachers get every class; teachers get only
            // the classes returned for them.
            var classes = _isSharedAssessment
                ? Assessment.ClassRoomId is { } classId
                    ? [new ClassRoom { Id = classId, Name = "Kelas asesmen dibagikan" }]
                    : new List<ClassRoom>()
                : CanSelectTeacher
                    ? await _service.GetClassRoomsAsync()
                    : await _service.GetTeacherAssessmentClassesAsync();
            foreach (var item in classes.OrderBy(x => x.Name))
                Classes.Add(item);
            if (_isSharedAssessment)
                Teachers.Add(new Profile
                {
                    Id = Assessment.TeacherId,
                    FullName = "Pembuat asesmen"
                });
            else if (!CanSelectTeacher && _service.CurrentUser != null)
                Teachers.Add(_service.CurrentUser);
            else
            {
                var guru = await _service.GetUsersByRoleAsync(UserRole.Guru);
                var pendamping = await _service.GetUsersByRoleAsync(
                    UserRole.GuruPendamping);
                foreach (var item in guru.Concat(pendamping).OrderBy(x => x.FullName))
                    Teachers.Add(item);
            }
            // Selections are restored only after both lists are filled, by matching the stored
            // ids; a null ClassRoomId leaves no class selected.
            SelectedClass = Classes.FirstOrDefault(
                x => Assessment.ClassRoomId is { } id && x.Id == id);
            // For teachers and shared assessments the first entry is taken, which is the current
            // user or the placeholder creator.
            SelectedTeacher = CanSelectTeacher
                ? Teachers.FirstOrDefault(x => x.Id == Assessment.TeacherId)
                : Teachers.FirstOrDefault();
            if (Classes.Count == 0 || Teachers.Count == 0)
                StatusMessage = "Belum ada kelas yang terhubung. Hubungi operator " +
                    "untuk penugasan wali kelas, guru pendamping, atau guru mapel.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Gagal memuat pilihan asesmen: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke();

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsSaving) return;
        // Rejects a selected class that is not in the loaded list.
        if (SelectedClass != null && Classes.All(c => c.Id != SelectedClass.Id))
        {
            StatusMessage = "Pilih kelas yang terhubung dengan akun Anda.";
            return;
        }
        // A teacher saving their own assessment must keep themselves as its teacher.
        if (!CanSelectTeacher
            && !_isSharedAssessment
            && SelectedTeacher?.Id != _service.CurrentUser?.Id)
        {
            StatusMessage = "Pembuat asesmen harus menggunakan akun sendiri.";
            return;
        }
        // Dates are compared directly, so an EndsAt equal to StartsAt passes and an earlier one
        // fails.
        if (string.IsNullOrWhiteSpace(Assessment.Title) || SelectedClass == null
            || SelectedTeacher == null || Assessment.DurationMinutes is null
            || Assessment.DurationMinutes <= 0 || Assessment.PassingScore is null
            || Assessment.PassingScore <= 0
            || Assessment.EndsAt < Assessment.StartsAt)
        {
            StatusMessage = "Judul, kelas, guru, durasi, dan KKM wajib diisi. Jika diisi, tanggal selesai harus setelah tanggal mulai.";
            return;
        }
        Assessment.ClassRoomId = SelectedClass.Id;
        Assessment.TeacherId = SelectedTeacher.Id;
        IsSaving = true;
        StatusMessage = "Menyimpan asesmen...";
        try
        {
            // A false result shows the service's LastError, or a generic message when that is
            // null; IsSaving blocks a second save until the finally block resets it.
            if (await _service.SaveAssessmentAsync(Assessment))
                RequestClose?.Invoke();
            else
                StatusMessage = _service.LastError ?? "Gagal menyimpan asesmen.";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsSaving = false; }
    }

    /// <summary>
    /// Copies the properties field by field; any property not listed here keeps its default on the
    /// copy and is saved that way.
    /// </summary>
    private static Assessment Clone(Assessment source) => new()
    {
        Id = source.Id, TeacherId = source.TeacherId,
        ClassRoomId = source.ClassRoomId, AcademicYearId = source.AcademicYearId,
        Title = source.Title, Description = source.Description,
        Subject = source.Subject, DurationMinutes = source.DurationMinutes,
        PassingScore = source.PassingScore, IsActive = source.IsActive,
        StartsAt = source.StartsAt, EndsAt = source.EndsAt,
        AssessmentType = source.AssessmentType, SemesterId = source.SemesterId,
        CreatedAt = source.CreatedAt, UpdatedAt = source.UpdatedAt
    };
}
