/*
 * Builds lists of display strings for role-specific screens from SupabaseService data. The
 * abstract base holds the title, subtitle, status text, loading flag and the shared Items
 * collection. Its generated Refresh command simply reruns InitializeAsync. Each subclass clears
 * Items, awaits its service calls one after another and adds display lines. It then sets
 * StatusMessage to an empty-data text or to the message of any exception, and resets IsLoading in
 * finally. The directory view model picks its data source from the page value given at
 * construction; the profile view model reads one student.
 */
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace SolleDex.ViewModels;

public record RoleDisplayItem(string Display);

public abstract partial class RoleCollectionViewModel : ObservableObject
{
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _subtitle = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isLoading;
    public ObservableCollection<RoleDisplayItem> Items { get; } = new();

    public abstract Task InitializeAsync();
    /// <summary>
    /// Because each InitializeAsync clears Items first, refreshing replaces the list rather than
    /// appending to it.
    /// </summary>
    [RelayCommand] private async Task RefreshAsync() => await InitializeAsync();
}

public sealed class KepalaDirectoryViewModel : RoleCollectionViewModel
{
    private readonly SupabaseService _service;
    private readonly KepalaDirectoryPage _page;

    public KepalaDirectoryViewModel(SupabaseService service, KepalaDirectoryPage page)
    {
        _service = service; _page = page;
        // Any page value not matched explicitly, including GuardianMonitoring, gets the guardian
        // title, while the subtitle switch instead defaults to the teacher-directory text.
        Title = page switch { KepalaDirectoryPage.Teachers => "Direktori Guru", KepalaDirectoryPage.Classes => "Direktori Kelas", KepalaDirectoryPage.TeacherMonitoring => "Aktivitas Guru", _ => "Aktivitas Wali" };
        Subtitle = page switch { KepalaDirectoryPage.Classes => "Daftar kelas yang terdaftar di sekolah", KepalaDirectoryPage.GuardianMonitoring => "Ringkasan monitoring wali murid pada setiap kelas", KepalaDirectoryPage.TeacherMonitoring => "Ringkasan monitoring guru pada setiap kelas", _ => "Daftar tenaga pengajar di sekolah" };
    }

    public override async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            Items.Clear();
            if (_page == KepalaDirectoryPage.Teachers)
            {
                var teachers = await _service.GetUsersByRoleAsync(UserRole.Guru);
                var monitors = await _service.GetUsersByRoleAsync(UserRole.GuruPendamping);
                // Guru users are listed before GuruPendamping users, and Concat keeps a person
                // returned by both calls twice.
                foreach (var person in teachers.Concat(monitors))
                    Items.Add(new RoleDisplayItem(person.FullName));
            }
            else if (_page == KepalaDirectoryPage.Classes)
            {
                foreach (var room in await _service.GetClassRoomsAsync()) Items.Add(new RoleDisplayItem(room.Name));
            }
            else
            {
                var type = _page == KepalaDirectoryPage.TeacherMonitoring ? MonitoringType.GuruMonitoring : MonitoringType.Wali;
                var rooms = await _service.GetClassRoomsAsync();
                // Only the current calendar year's summary is read, and it is then filtered to the
                // monitoring type that matches the page.
                var records = (await _service.GetMonitoringYearSummaryAsync(DateTime.Today.Year)).Where(x => x.Type == type);
                // Counts distinct students per class room: records for room A with students s1, s1
                // and s2 give A mapped to 2.
                var studentsByRoom = records.GroupBy(x => x.ClassRoomId).ToDictionary(g => g.Key, g => g.Select(x => x.StudentId).Distinct().Count());
                // Rooms without records still get a line, because TryGetValue leaves studentCount
                // at 0, giving for example "A — 0 siswa".
                foreach (var room in rooms) { studentsByRoom.TryGetValue(room.Id, out var studentCount); Items.Add(new RoleDisplayItem($"{room.Name} — {studentCount} siswa")); }
            }
            StatusMessage = Items.Count == 0 ? "Tidak ada data yang dapat ditampilkan." : string.Empty;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsLoading = false; }
    }
}

public sealed class StudentProfileViewModel : RoleCollectionViewModel
{
    private readonly SupabaseService _service;
    private readonly Guid _studentId;

    public StudentProfileViewModel(SupabaseService service, Guid studentId)
    {
        _service = service; _studentId = studentId; Title = "Data Pribadi";
    }

    public override async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            Items.Clear();
            var user = await _service.GetUserByIdAsync(_studentId);
            var room = await _service.GetClassRoomByStudentIdAsync(_studentId);
            var results = await _service.GetAssessmentResultsByStudentAsync(_studentId);
            // A missing user adds no name line, but the class line below is always added, so on
            // success Items is never empty here.
            if (user is not null) Items.Add(new RoleDisplayItem(user.FullName));
            Items.Add(new RoleDisplayItem(room is null ? "Belum terhubung ke kelas." : $"Kelas: {room.Name}"));
            // Only the first ten results are shown, in the order the service returns them, while
            // the status message below still checks the full count.
            foreach (var result in results.Take(10)) Items.Add(new RoleDisplayItem($"Hasil dikirim: {result.Score}/{result.TotalScore}"));
            StatusMessage = results.Count == 0 ? "Belum ada hasil asesmen yang dikirim." : string.Empty;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsLoading = false; }
    }
}
