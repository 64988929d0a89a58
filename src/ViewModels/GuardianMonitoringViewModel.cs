/*
 * Loads the monitoring notes for each child linked to a guardian from SupabaseService and turns
 * them into MonitoringItem rows that carry the child's name and class. It also keeps a filtered
 * copy of those rows, newest first, for display. InitializeAsync fills MonitoringRecords and the
 * per-type counters, then calls ApplyFilters. Changes to SearchQuery or SelectedTypeFilter rerun
 * ApplyFilters through the generated change hooks, so FilteredRecords is always derived from
 * MonitoringRecords. RefreshAsync repeats the whole load.
 */
using System.Collections.ObjectModel;
using System.Windows;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

/// <summary>
/// Guardian Monitoring Records ViewModel - Catatan Monitoring untuk Wali Murid
/// </summary>
public partial class GuardianMonitoringViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;
    /// <summary>
    /// Identifies the guardian whose linked children and monitoring records are queried, and stays
    /// fixed for the lifetime of the view model.
    /// </summary>
    private readonly Guid _guardianId;

    [ObservableProperty]
    private ObservableCollection<MonitoringItem> _monitoringRecords = new();

    [ObservableProperty]
    private ObservableCollection<MonitoringItem> _filteredRecords = new();

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// Should hold one of the TypeFilters strings: ApplyFilters treats "Semua" as no filter,
    /// "Sekolah" as school records and any other value as home records.
    /// </summary>
    [ObservableProperty]
    private string _selectedTypeFilter = "Semua";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private int _totalMonitoring;

    [ObservableProperty]
    private int _monitoringSekolah;

    [ObservableProperty]
    private int _monitoringRumah;

    [ObservableProperty]
    private int _childrenCount;

    public ObservableCollection<string> TypeFilters { get; } = new()
    {
        "Semua",
        "Sekolah",
        "Rumah"
    };

    public GuardianMonitoringViewModel(SupabaseService supabaseService, Guid guardianId)
    {
        _supabaseService = supabaseService;
        _guardianId = guardianId;
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat data monitoring...";

        try
        {
            // Get guardian's children
            var children = await _supabaseService.GetStudentGuardiansAsync(_guardianId);
            // Counts every link returned, including links whose Student is null and are skipped
            // below, so it can exceed the number of children that contribute records.
            ChildrenCount = children.Count;

            // Get monitoring records for all children
            MonitoringRecords.Clear();

            foreach (var child in children)
            {
                if (child.Student == null) continue;

                var studentId = child.StudentId;
                var studentName = child.Student.FullName ?? "Anak";
                var classRoom = await _supabaseService.GetClassRoomByStudentIdAsync(studentId);
                var className = classRoom?.Name ?? "-";

                // The query is keyed by the guardian rather than the child, so the Where below is
                // what keeps only the rows whose StudentId matches the current child.
                var records = await _supabaseService.GetMonitoringRecordsForGuardianAsync(_guardianId);
                foreach (var record in records.Where(r => r.StudentId == studentId))
                {
                    // TeacherName only reflects whether NotedBy is set: any value gives "Guru" and
                    // none gives "Sistem".
                    MonitoringRecords.Add(new MonitoringItem
                    {
                        Id = record.Id,
                        StudentName = studentName,
                        ClassName = className,
                        Type = record.Type,
                        Notes = record.Notes ?? "Tidak ada catatan",
                        Date = record.CreatedAt,
                        TeacherName = record.NotedBy.HasValue ? "Guru" : "Sistem"
                    });
                }
            }

            // The counters are taken from the unfiltered list, so they stay the same while the
            // search text or type filter changes.
            TotalMonitoring = MonitoringRecords.Count;
            MonitoringSekolah = MonitoringRecords.Count(m => m.Type == MonitoringType.Sekolah);
            MonitoringRumah = MonitoringRecords.Count(m => m.Type == MonitoringType.Rumah);

            ApplyFilters();
            StatusMessage = $"Memuat {TotalMonitoring} catatan monitoring untuk {ChildrenCount} anak";
        }
        catch (Exception ex)
        {
            // On failure the status line shows the exception message, and any rows added before
            // the error stay in MonitoringRecords. ApplyFilters is not reached, so FilteredRecords
            // keeps its previous contents.
            Log.Error(ex, "Failed to load guardian monitoring");
            StatusMessage = "Gagal memuat monitoring: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds FilteredRecords from MonitoringRecords in three steps: the type filter, then a
    /// case-insensitive substring search over student name and notes, then a sort with the newest
    /// Date first. Clearing and re-adding keeps the same bound collection instance. Example: with
    /// filter "Rumah" and query "ali", only home records whose name or notes contain "ali" in any
    /// casing remain.
    /// </summary>
    private void ApplyFilters()
    {
        var records = MonitoringRecords.AsEnumerable();

        // Filter by type
        if (SelectedTypeFilter != "Semua")
        {
            var type = SelectedTypeFilter == "Sekolah" ? MonitoringType.Sekolah : MonitoringType.Rumah;
            records = records.Where(m => m.Type == type);
        }

        // Filter by search
        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            var query = SearchQuery.ToLower();
            records = records.Where(m =>
                m.StudentName.ToLower().Contains(query) ||
                m.Notes.ToLower().Contains(query));
        }

        FilteredRecords.Clear();
        foreach (var record in records.OrderByDescending(m => m.Date))
        {
            FilteredRecords.Add(record);
        }
    }

    /// <summary>
    /// The toolkit calls these on every change of SearchQuery or SelectedTypeFilter, so the list is
    /// filtered live while typing or switching type.
    /// </summary>
    partial void OnSearchQueryChanged(string value) => ApplyFilters();
    partial void OnSelectedTypeFilterChanged(string value) => ApplyFilters();

    [RelayCommand]
    private void ViewDetail(MonitoringItem item)
    {
        // A null item, such as a command fired with no row bound, does nothing.
        if (item == null) return;

        var detail = $"Siswa: {item.StudentName}\n" +
                     $"Kelas: {item.ClassName}\n" +
                     $"Tipe: {item.TypeDisplay}\n" +
                     $"Tanggal: {item.Date:dd MMM yyyy}\n" +
                     $"Dicatat oleh: {item.TeacherName}\n\n" +
                     $"Catatan:\n{item.Notes}";

        MessageBox.Show(detail, "Detail Monitoring", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await InitializeAsync();
    }
}
