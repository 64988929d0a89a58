/*
 * Builds a teacher directory for a WPF view. InitializeAsync loads users in two roles, class
 * rooms, all assessments and this year's monitoring summary from SupabaseService. It merges them
 * into TeacherDetailItem rows that carry class counts, assessment counts and a last-activity date,
 * and it sets the summary totals. Teachers holds the full sorted list, and ApplyFilters rebuilds
 * FilteredTeachers from it whenever the search text or role filter changes or Search runs. The
 * rooms loaded here are cached in _rooms for the class-list command. The detail commands show
 * their results in message boxes, and IsLoading and StatusMessage report progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Services;
using SolleDex.Models;
using Serilog;

namespace SolleDex.ViewModels
{
    public partial class KepalaGuruDirectoryViewModel : ObservableObject
    {
        /// <summary>
        /// Data source for every load in this class; it is set once in the constructor.
        /// </summary>
        private readonly SupabaseService _supabaseService;

        /// <summary>
        /// Full, name-sorted directory that InitializeAsync replaces as a whole. ApplyFilters only
        /// reads it and never changes it.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<TeacherDetailItem> _teachers = new();

        /// <summary>
        /// The list the view shows. It is replaced by a new collection on each filter pass rather
        /// than edited in place.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<TeacherDetailItem> _filteredTeachers = new();

        [ObservableProperty]
        private string _searchQuery = string.Empty;

        /// <summary>
        /// ApplyFilters compares this against exact label text. Any value other than "Semua" that
        /// is not one of the known labels applies no role filter.
        /// </summary>
        [ObservableProperty]
        private string _selectedRoleFilter = "Semua";

        /// <summary>
        /// These labels are matched literally by the switch in ApplyFilters, so renaming one here
        /// needs the same change there.
        /// </summary>
        public ObservableCollection<string> RoleFilters { get; } = new()
        {
            "Semua",
            "Guru",
            "Guru Pendamping"
        };

        /// <summary>
        /// Set by InitializeAsync and the two list commands, each of which clears it in its finally
        /// block so an error cannot leave it stuck.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading = false;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        // Statistics
        [ObservableProperty]
        private int _totalGuru;

        /// <summary>
        /// InitializeAsync sets this to the same count as TotalGuru; no activity check narrows it.
        /// </summary>
        [ObservableProperty]
        private int _totalGuruAktif;

        [ObservableProperty]
        private int _totalKelas;

        /// <summary>
        /// Counts every assessment returned, including those whose teacher is not in this
        /// directory.
        /// </summary>
        [ObservableProperty]
        private int _totalAsesmen;

        // Cached rooms used for fast teacher→class lookups without hitting the network each click.
        private List<ClassRoom> _rooms = new();

        public KepalaGuruDirectoryViewModel(SupabaseService supabaseService)
        {
            _supabaseService = supabaseService;
        }

        /// <summary>
        /// Loads run one after another. Teachers and the totals are assigned only after all of them
        /// succeed, so a failing fetch leaves the previous directory on screen and shows the error
        /// in StatusMessage.
        /// </summary>
        public async Task InitializeAsync()
        {
            IsLoading = true;
            StatusMessage = "Memuat data guru...";

            try
            {
                // Load all teachers (Guru and Guru Pendamping)
                var guruList = await _supabaseService.GetUsersByRoleAsync(UserRole.Guru);
                // A user returned by both role queries is collapsed into one entry further down.
                var pendampingList = await _supabaseService.GetUsersByRoleAsync(UserRole.GuruPendamping);

                // The cache is assigned before the remaining fetches, so it holds fresh rooms even
                // if a later fetch throws.
                _rooms = await _supabaseService.GetClassRoomsAsync();
                var allAssessments = await _supabaseService.GetAllAssessmentsAsync();
                // Only the current calendar year counts, so a teacher whose latest record falls in
                // an earlier year shows no activity.
                var monitoringRecords = await _supabaseService.GetMonitoringYearSummaryAsync(DateTime.Now.Year);

                // Deduplicates by Id and keeps the first occurrence. Because Guru users come
                // first, a user in both lists keeps the Guru entry's Role.
                var allTeachers = guruList.Concat(pendampingList)
                    .GroupBy(t => t.Id)
                    .Select(g => g.First())
                    .ToList();

                // Maps teacher id to a set of room ids. A teacher who is both homeroom and
                // assistant teacher of one room counts it once.
                var roomIdsByTeacher = new Dictionary<Guid, HashSet<Guid>>();
                foreach (var room in _rooms)
                {
                    TrackRoom(roomIdsByTeacher, room.HomeroomTeacherId, room.Id);
                    TrackRoom(roomIdsByTeacher, room.AssistantTeacherId, room.Id);
                }

                // Teachers with no assessments are absent from this map and get the default count
                // of 0 below.
                var assessmentCountsByTeacher = allAssessments
                    .GroupBy(a => a.TeacherId)
                    .ToDictionary(g => g.Key, g => g.Count());

                // Fall back to the room's homeroom teacher when a school monitoring record
                // was created without an explicit NotedBy.
                var roomHomeroomLookup = _rooms.ToDictionary(room => room.Id, room => room.HomeroomTeacherId);

                // Calculate last activity from latest monitoring record noted by each teacher
                var lastActivityByTeacher = new Dictionary<Guid, DateTime>();
                // Only records of type Sekolah count toward last activity; other monitoring types
                // are ignored.
                foreach (var record in monitoringRecords.Where(r => r.Type == MonitoringType.Sekolah))
                {
                    var notedBy = record.NotedBy;
                    // The fallback applies only when NotedBy is null and the record's room is in
                    // the cache.
                    if (!notedBy.HasValue && roomHomeroomLookup.TryGetValue(record.ClassRoomId, out var homeroomId))
                    {
                        notedBy = homeroomId;
                    }

                    // Records with an empty teacher id or an unset CreatedAt are skipped, so they
                    // never appear as activity.
                    if (notedBy.HasValue && notedBy.Value != Guid.Empty && record.CreatedAt != default)
                    {
                        // Keeps the latest CreatedAt per teacher. For example, records from
                        // January and March for the same teacher leave March.
                        if (!lastActivityByTeacher.TryGetValue(notedBy.Value, out var existing) ||
                            record.CreatedAt > existing)
                        {
                            lastActivityByTeacher[notedBy.Value] = record.CreatedAt;
                        }
                    }
                }

                var teacherItems = new List<TeacherDetailItem>(allTeachers.Count);
                foreach (var t in allTeachers)
                {
                    // classIds stays null for a teacher with no rooms, which is why ClassCount
                    // falls back to 0.
                    roomIdsByTeacher.TryGetValue(t.Id, out var classIds);
                    assessmentCountsByTeacher.TryGetValue(t.Id, out var assessmentCount);
                    // The placeholder texts keep FullName, Email and Phone non-null, which
                    // ApplyFilters relies on when it calls ToLower and Contains. The month
                    // abbreviation in LastActivity follows the current culture.
                    teacherItems.Add(new TeacherDetailItem
                    {
                        Id = t.Id,
                        FullName = string.IsNullOrWhiteSpace(t.FullName) ? "Tidak ada nama" : t.FullName,
                        Email = t.Email ?? "-",
                        Phone = t.Phone ?? "-",
                        ClassCount = classIds?.Count ?? 0,
                        AssessmentCount = assessmentCount,
                        LastActivity = lastActivityByTeacher.TryGetValue(t.Id, out var lastActivity)
                            ? lastActivity.ToString("dd MMM yyyy")
                            : "Belum ada aktivitas",
                        Role = t.Role
                    });
                }

                Teachers = new ObservableCollection<TeacherDetailItem>(teacherItems.OrderBy(t => t.FullName));
                TotalGuru = Teachers.Count;
                TotalGuruAktif = Teachers.Count;
                // Counts distinct room ids across the per-teacher sets, so a room with both a
                // homeroom and an assistant teacher counts once.
                TotalKelas = roomIdsByTeacher.Values.SelectMany(ids => ids).Distinct().Count();
                TotalAsesmen = allAssessments.Count;

                // Runs after Teachers is replaced, so the current search text and role filter
                // still apply after a refresh.
                ApplyFilters();
                StatusMessage = $"Berhasil memuat {Teachers.Count} guru";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load teacher directory");
                StatusMessage = $"Gagal memuat data guru: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Skips null and Guid.Empty ids so unassigned rooms create no entry. The set is created on
        /// first use for each teacher.
        /// </summary>
        private static void TrackRoom(Dictionary<Guid, HashSet<Guid>> map, Guid? teacherId, Guid roomId)
        {
            if (teacherId is not { } id || id == Guid.Empty) return;
            if (!map.TryGetValue(id, out var set))
            {
                set = new HashSet<Guid>();
                map[id] = set;
            }
            set.Add(roomId);
        }

        /// <summary>
        /// Returns the classes a teacher is homeroom or assistant teacher of, using the
        /// rooms cached in InitializeAsync instead of hitting the network on every click.
        /// </summary>
        private async Task<List<ClassRoom>> GetClassesByTeacherAsync(Guid teacherId)
        {
            try
            {
                // An empty cache also occurs when the load really returned no rooms; in that case
                // this refetches on every click.
                if (_rooms.Count == 0)
                {
                    // Defensive: if directory hasn't finished loading yet, fetch once.
                    _rooms = await _supabaseService.GetClassRoomsAsync();
                }

                // Compares the nullable teacher ids directly, so rooms with no homeroom or
                // assistant teacher never match.
                return _rooms
                    .Where(room => room.HomeroomTeacherId == teacherId || room.AssistantTeacherId == teacherId)
                    .OrderBy(room => room.Name)
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get classes for teacher {TeacherId}", teacherId);
                // On failure the caller receives an empty list and shows the "no classes" message
                // instead of an error.
                return new List<ClassRoom>();
            }
        }

        [RelayCommand]
        private void Search()
        {
            ApplyFilters();
        }

        private void ApplyFilters()
        {
            // Starts from the full list on every pass, so the role and text filters combine
            // instead of narrowing earlier results further.
            var filtered = Teachers.AsEnumerable();

            // Filter by role
            if (SelectedRoleFilter != "Semua")
            {
                // A label the switch does not know yields null, and the role filter is skipped.
                var targetRole = SelectedRoleFilter switch
                {
                    "Guru" => UserRole.Guru,
                    "Guru Pendamping" => UserRole.GuruPendamping,
                    _ => (UserRole?)null
                };
                
                if (targetRole.HasValue)
                {
                    filtered = filtered.Where(t => t.Role == targetRole.Value);
                }
            }

            // Filter by search query
            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                // Name and email are matched case-insensitively by lowercasing both sides. Phone
                // is matched against the lowered query as stored.
                var query = SearchQuery.ToLower();
                filtered = filtered.Where(t =>
                    t.FullName.ToLower().Contains(query) ||
                    t.Email.ToLower().Contains(query) ||
                    t.Phone.Contains(query));
            }

            // The result is re-sorted by name and published as a new collection.
            FilteredTeachers = new ObservableCollection<TeacherDetailItem>(filtered.OrderBy(t => t.FullName));
        }

        [RelayCommand]
        private void ViewTeacherDetail(TeacherDetailItem teacher)
        {
            // The command may be invoked with no item; nothing is shown in that case.
            if (teacher == null) return;

            var detail = $"Nama: {teacher.FullName}\n" +
                         $"Email: {teacher.Email}\n" +
                         $"Telepon: {teacher.Phone}\n" +
                         $"Jumlah Kelas: {teacher.ClassCount}\n" +
                         $"Jumlah Asesmen: {teacher.AssessmentCount}\n" +
                         $"Aktivitas Terakhir: {teacher.LastActivity}";

            // The message box is modal and blocks until the user closes it.
            System.Windows.MessageBox.Show(detail, "Detail Guru",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        [RelayCommand]
        private async Task ViewTeacherClassesAsync(TeacherDetailItem teacher)
        {
            if (teacher == null) return;

            try
            {
                IsLoading = true;
                // Uses the cached rooms from InitializeAsync rather than the already computed
                // ClassCount, so the list reflects whatever the cache holds.
                var classes = await GetClassesByTeacherAsync(teacher.Id);
                
                if (classes.Count == 0)
                {
                    System.Windows.MessageBox.Show($"{teacher.FullName} belum mengajar kelas apapun.",
                        "Kelas Guru",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return;
                }

                // Builds one bullet line per class name, already sorted by
                // GetClassesByTeacherAsync.
                var classList = string.Join("\n", classes.Select(c => $"• {c.Name}"));
                System.Windows.MessageBox.Show($"Kelas yang diajar oleh {teacher.FullName}:\n\n{classList}",
                    "Kelas Guru",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to view teacher classes");
                System.Windows.MessageBox.Show($"Gagal memuat kelas: {ex.Message}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task ViewTeacherAssessmentsAsync(TeacherDetailItem teacher)
        {
            if (teacher == null) return;

            try
            {
                IsLoading = true;
                // Fetched from the service on every click; unlike rooms, assessments are not
                // cached.
                var assessments = await _supabaseService.GetAssessmentsByTeacherAsync(teacher.Id);
                
                if (assessments.Count == 0)
                {
                    System.Windows.MessageBox.Show($"{teacher.FullName} belum membuat asesmen apapun.",
                        "Asesmen Guru",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return;
                }

                // Shows at most the first 10 assessments in the order returned, and the message
                // does not say how many are hidden.
                var assessmentList = string.Join("\n", assessments.Take(10).Select(a => $"• {a.Title} ({a.Subject})"));
                System.Windows.MessageBox.Show($"Asesmen yang dibuat oleh {teacher.FullName}:\n\n{assessmentList}",
                    "Asesmen Guru",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to view teacher assessments");
                System.Windows.MessageBox.Show($"Gagal memuat asesmen: {ex.Message}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Reruns the whole load, which also refreshes the rooms cache and all totals.
            await InitializeAsync();
        }

        /// <summary>
        /// The toolkit calls this when SearchQuery changes, so filtering follows each edit without
        /// the Search command.
        /// </summary>
        partial void OnSearchQueryChanged(string value)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Changing the role filter re-runs ApplyFilters immediately, with the current search text
        /// still applied.
        /// </summary>
        partial void OnSelectedRoleFilterChanged(string value)
        {
            ApplyFilters();
        }
    }
}
