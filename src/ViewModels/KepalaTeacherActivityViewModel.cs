/*
 * Builds a per-teacher summary of school monitoring for the current week and month, and exposes it
 * to a view filtered by teacher name. InitializeAsync fetches teachers of two roles, classrooms,
 * class members and the year's monitoring records. It credits each school-type record to one
 * teacher, counts distinct students per teacher, fills Activities and the summary counters, then
 * calls ApplyFilters to rebuild FilteredActivities. A search change or the Search command only
 * refilters the loaded list, while Refresh and a saved monitoring edit reload everything.
 * OpenMonitoringAsync uses the rooms and members cached by the last load, so before any load it
 * finds no class for the teacher.
 */
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System.Collections.ObjectModel;

namespace SolleDex.ViewModels
{
    /// <summary>
    /// One row of the activity table. LastMonitoringDate holds display text, "Belum ada" when there
    /// is no record. CompletionRate is a percentage of monthly records per student and is not
    /// capped at 100.
    /// </summary>
    public class TeacherActivityItem
    {
        public Guid TeacherId { get; set; }
        public string TeacherName { get; set; } = string.Empty;
        public int MonitoringThisWeek { get; set; }
        public int MonitoringThisMonth { get; set; }
        public int TotalStudents { get; set; }
        public string LastMonitoringDate { get; set; } = "Belum ada";
        public double CompletionRate { get; set; }
    }

    public partial class KepalaTeacherActivityViewModel : ObservableObject
    {
        private readonly SupabaseService _supabaseService;

        /// <summary>
        /// The full loaded list, sorted by name, is replaced as a whole on each load rather than
        /// edited in place.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<TeacherActivityItem> _activities = new ObservableCollection<TeacherActivityItem>();

        /// <summary>
        /// What the view shows: Activities narrowed by SearchQuery and ordered by this week's
        /// count, highest first.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<TeacherActivityItem> _filteredActivities = new ObservableCollection<TeacherActivityItem>();

        [ObservableProperty]
        private string _searchQuery = string.Empty;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private int _totalTeachers;

        [ObservableProperty]
        private int _teachersActiveThisWeek;

        [ObservableProperty]
        private int _totalMonitoringThisWeek;

        [ObservableProperty]
        private int _totalMonitoringThisMonth;

        [ObservableProperty]
        private double _averageCompletionRate;

        // Kept from the last load so the monitoring dialog opens on a teacher's class without
        // another fetch.
        private List<ClassRoom> _rooms = new();
        private List<ClassMember> _members = new();

        public KepalaTeacherActivityViewModel(SupabaseService supabaseService)
        {
            _supabaseService = supabaseService;
        }

        /// <summary>
        /// Exceptions are logged and turned into StatusMessage, so callers never receive them.
        /// IsLoading is cleared in the finally block whatever happens.
        /// </summary>
        public async Task InitializeAsync()
        {
            IsLoading = true;
            StatusMessage = "Memuat aktivitas monitoring guru...";

            try
            {
                var now = DateTime.Now;
                // The week number comes from the service's current monitoring period, while the
                // month and year come from the local clock.
                var currentWeek = _supabaseService.GetCurrentMonitoringPeriod().Week;
                var currentMonth = now.Month;
                var currentYear = now.Year;

                var guruList = await _supabaseService.GetUsersByRoleAsync(UserRole.Guru);
                var guruPendampingList = await _supabaseService.GetUsersByRoleAsync(UserRole.GuruPendamping);
                // A user holding both roles appears once. Grouping by Id keeps the first entry,
                // and because Guru users are concatenated first, their record wins.
                var allTeachers = guruList.Concat(guruPendampingList)
                    .GroupBy(t => t.Id)
                    .Select(g => g.First())
                    .ToList();

                // Assigning the cache fields here keeps them for OpenMonitoringAsync. They are
                // updated even if a later step in this load fails.
                var rooms = _rooms = await _supabaseService.GetClassRoomsAsync();
                var members = _members = await _supabaseService.GetClassMembersAsync();
                // Only this year's records are fetched, so the month filters below count records
                // of the current month in the current year.
                var monitoringRows = await _supabaseService.GetMonitoringYearSummaryAsync(currentYear);

                // ToDictionary throws on a duplicate room Id, which ends the load in the catch
                // block.
                var homeroomByRoom = rooms.ToDictionary(room => room.Id, room => room.HomeroomTeacherId);
                var schoolMonitoringByTeacher = new Dictionary<Guid, List<MonitoringRecord>>();
                // Only school-type monitoring is counted.
                foreach (var record in monitoringRows.Where(r => r.Type == MonitoringType.Sekolah))
                {
                    // NotedBy wins. Without it, the record goes to its class's homeroom teacher.
                    // For example, an unsigned record in a room whose homeroom teacher is T counts
                    // for T. Records that resolve to no teacher or to an empty Guid are dropped.
                    Guid? teacherId = record.NotedBy;
                    if (!teacherId.HasValue && homeroomByRoom.TryGetValue(record.ClassRoomId, out var homeroomTeacherId))
                        teacherId = homeroomTeacherId;

                    if (!teacherId.HasValue || teacherId.Value == Guid.Empty) continue;
                    if (!schoolMonitoringByTeacher.TryGetValue(teacherId.Value, out var list))
                        schoolMonitoringByTeacher[teacherId.Value] = list = new List<MonitoringRecord>();
                    list.Add(record);
                }

                // Students are kept in a set per teacher. A student in two rooms led by the same
                // teacher counts once, and a teacher who is homeroom in one room and assistant in
                // another gets the union.
                var studentsByTeacher = new Dictionary<Guid, HashSet<Guid>>();
                var studentsByRoom = members
                    .GroupBy(m => m.ClassRoomId)
                    .ToDictionary(g => g.Key, g => g.Select(m => m.StudentId).ToList());
                foreach (var room in rooms)
                {
                    // Rooms without members add no students to anyone.
                    if (!studentsByRoom.TryGetValue(room.Id, out var studentIds)) continue;
                    AddStudents(studentsByTeacher, room.HomeroomTeacherId, studentIds);
                    AddStudents(studentsByTeacher, room.AssistantTeacherId, studentIds);
                }

                var activityList = new List<TeacherActivityItem>(allTeachers.Count);

                foreach (var teacher in allTeachers)
                {
                    // A teacher with no records gets an empty list, so both counts are zero and
                    // lastRecord stays null.
                    schoolMonitoringByTeacher.TryGetValue(teacher.Id, out var rows);
                    rows ??= new List<MonitoringRecord>();
                    // Stored records number their weeks within the month (1 to 5), so this week
                    // is that week number in the current month.
                    var activityThisWeek = rows.Count(r => r.Month == currentMonth && r.WeekNumber == currentWeek);
                    var activityThisMonth = rows.Count(r => r.Month == currentMonth);
                    var totalStudents = studentsByTeacher.TryGetValue(teacher.Id, out var students) ? students.Count : 0;
                    // The latest record of the whole year, not just this month.
                    var lastRecord = rows.Count > 0 ? rows.Max(r => r.CreatedAt) : (DateTime?)null;
                    // For example, 6 records this month for 24 students gives 6 / 24 * 100 = 25.0.
                    // A teacher with no students gets 0, which avoids dividing by zero.
                    var completionRate = totalStudents > 0
                        ? Math.Round((double)activityThisMonth / totalStudents * 100, 1)
                        : 0;

                    activityList.Add(new TeacherActivityItem
                    {
                        TeacherId = teacher.Id,
                        TeacherName = string.IsNullOrWhiteSpace(teacher.FullName) ? "Tidak ada nama" : teacher.FullName,
                        MonitoringThisWeek = activityThisWeek,
                        MonitoringThisMonth = activityThisMonth,
                        TotalStudents = totalStudents,
                        LastMonitoringDate = lastRecord?.ToString("dd MMM yyyy") ?? "Belum ada",
                        CompletionRate = completionRate
                    });
                }

                Activities = new ObservableCollection<TeacherActivityItem>(activityList.OrderBy(r => r.TeacherName));

                TotalTeachers = Activities.Count;
                // A teacher counts as active with at least one record this week.
                TeachersActiveThisWeek = Activities.Count(a => a.MonitoringThisWeek > 0);
                TotalMonitoringThisWeek = Activities.Sum(a => a.MonitoringThisWeek);
                TotalMonitoringThisMonth = Activities.Sum(a => a.MonitoringThisMonth);
                // This is an unweighted mean over teachers, so teachers without students pull it
                // down with their 0. The guard is needed because Average throws on an empty
                // sequence.
                AverageCompletionRate = Activities.Count > 0
                    ? Math.Round(Activities.Average(a => a.CompletionRate), 1)
                    : 0;

                // Refiltering after the reload keeps the current search applied to the new data.
                ApplyFilters();
                
                StatusMessage = $"Berhasil memuat aktivitas {Activities.Count} guru";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load teacher activity");
                StatusMessage = $"Gagal memuat aktivitas: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Adds a room's students to one teacher's set. A missing or empty teacher Id is skipped,
        /// and the HashSet drops repeated students.
        /// </summary>
        private static void AddStudents(Dictionary<Guid, HashSet<Guid>> map, Guid? teacherId, List<Guid> studentIds)
        {
            if (!teacherId.HasValue || teacherId.Value == Guid.Empty) return;
            if (!map.TryGetValue(teacherId.Value, out var set))
                map[teacherId.Value] = set = new HashSet<Guid>();
            foreach (var studentId in studentIds)
                set.Add(studentId);
        }

        [RelayCommand]
        private void Search()
        {
            ApplyFilters();
        }

        /// <summary>
        /// The generated property setter calls this hook on every change, so the list filters as
        /// the user types.
        /// </summary>
        partial void OnSearchQueryChanged(string value)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Matching is a case-insensitive substring test with both sides lowercased; for example,
        /// "ANI" matches any name containing "ani". A blank or whitespace-only query shows every
        /// teacher.
        /// </summary>
        private void ApplyFilters()
        {
            var filtered = Activities.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                var query = SearchQuery.ToLower();
                filtered = filtered.Where(a => a.TeacherName.ToLower().Contains(query));
            }

            // OrderByDescending is stable, so teachers with equal weekly counts keep the name
            // order from Activities.
            FilteredActivities = new ObservableCollection<TeacherActivityItem>(filtered.OrderByDescending(a => a.MonitoringThisWeek));
        }

        [RelayCommand]
        private void ViewDetails(TeacherActivityItem activity)
        {
            // A null command parameter does nothing.
            if (activity == null) return;

            System.Windows.MessageBox.Show($"Guru: {activity.TeacherName}\n\n" +
                $"Monitoring Minggu Ini: {activity.MonitoringThisWeek}\n" +
                $"Monitoring Bulan Ini: {activity.MonitoringThisMonth}\n" +
                $"Total Siswa: {activity.TotalStudents}\n" +
                $"Completion Rate: {activity.CompletionRate}%\n" +
                $"Terakhir Monitoring: {activity.LastMonitoringDate}",
                "Detail Aktivitas Guru",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Opens this month's weekly school monitoring of the teacher's class (the homeroom class
        /// first), where the head reads and fills in the weeks; a saved week reloads the activity.
        /// </summary>
        [RelayCommand]
        private async Task OpenMonitoringAsync(TeacherActivityItem activity)
        {
            if (activity == null) return;
            // Candidate rooms are those where the teacher is homeroom or assistant. Ordering by
            // the boolean puts false, meaning the teacher is homeroom, before true, so an
            // assistant room is chosen only when no homeroom room exists.
            var room = _rooms.Where(r => r.HomeroomTeacherId == activity.TeacherId || r.AssistantTeacherId == activity.TeacherId)
                .OrderBy(r => r.HomeroomTeacherId != activity.TeacherId).FirstOrDefault();
            if (room == null)
            {
                StatusMessage = $"{activity.TeacherName} belum memegang kelas.";
                return;
            }

            // Students come from the cached members, and members whose Student object is not
            // loaded are left out.
            var students = _members.Where(m => m.ClassRoomId == room.Id && m.Student != null).Select(m => m.Student!).ToList();
            try
            {
                // A true result from the dialog triggers a full reload so the counts reflect the
                // edit. Month and year are read from the clock when the dialog opens.
                if (await Views.Dialogs.MonitoringEditor.ShowAsync(_supabaseService, room, students, MonitoringType.Sekolah, DateTime.Now.Month, DateTime.Now.Year))
                    await InitializeAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to open monitoring for teacher {TeacherId}", activity.TeacherId);
                StatusMessage = $"Gagal membuka monitoring: {ex.Message}";
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Refresh repeats the whole load, including the cached rooms and members.
            await InitializeAsync();
        }
    }
}
