/*
 * Keeps a newest-first list of academic years loaded from the Supabase service, and a filtered
 * copy of it for display, narrowed by a status choice and a name search. Each command that changes
 * data (load, delete, toggle active) reports its progress through IsLoading and StatusMessage.
 * When the master list changes, the command recomputes the summary counts and then rebuilds the
 * filtered copy. Add, edit and view open a modal dialog and reload everything if it returns true.
 * The semester editor and the class list are built in code from WPF controls and message boxes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using System.Threading.Tasks;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SerilogLog = Serilog.Log;

namespace SolleDex.ViewModels;

public partial class AcademicYearsViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;

    [ObservableProperty]
    private ObservableCollection<AcademicYear> _academicYears = new();

    [ObservableProperty]
    private ObservableCollection<AcademicYear> _filteredAcademicYears = new();

    [ObservableProperty]
    private AcademicYear? _selectedAcademicYear;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private string _selectedStatusFilter = "Semua";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private int _totalYears;

    [ObservableProperty]
    private int _activeYears;

    [ObservableProperty]
    private int _pastYears;

    [ObservableProperty]
    private int _futureYears;

    public ObservableCollection<string> StatusFilters { get; } = new()
    {
        "Semua", "Aktif", "Tidak Aktif"
    };

    public AcademicYearsViewModel(SupabaseService supabaseService)
    {
        _supabaseService = supabaseService;
    }

    public async Task InitializeAsync()
    {
        await LoadAcademicYearsAsync();
    }

    [RelayCommand]
    private async Task LoadAcademicYearsAsync()
    {
        IsLoading = true;
        StatusMessage = "Memuat data tahun ajaran...";

        // If the service call throws, Clear is never reached, so the previously loaded years and
        // counts stay on screen alongside the error message.
        try
        {
            var yearsFromService = await _supabaseService.GetAcademicYearsAsync();
            AcademicYears.Clear();
            foreach (var y in yearsFromService.OrderByDescending(y => y.StartDate))
            {
                AcademicYears.Add(y);
            }
            // Statistics come from the full list and must be refreshed before filtering, which
            // only touches the display copy.
            UpdateStatistics();
            ApplyFilters();
            StatusMessage = $"Berhasil memuat {AcademicYears.Count} tahun ajaran";
        }
        catch (Exception ex)
        {
            SerilogLog.Error(ex, "Failed to load academic years");
            StatusMessage = "Gagal memuat data tahun ajaran. Periksa koneksi Anda.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyFilters()
    {
        // Filters compose lazily; nothing is evaluated until the foreach below enumerates them.
        var filtered = AcademicYears.AsEnumerable();

        if (SelectedStatusFilter == "Aktif")
        {
            filtered = filtered.Where(y => y.IsActive);
        }
        else if (SelectedStatusFilter == "Tidak Aktif")
        {
            filtered = filtered.Where(y => !y.IsActive);
        }

        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            // Both sides are lowercased so the match ignores case, e.g. query "2024" or "tahun
            // 2024" matches a year named "Tahun 2024/2025".
            var query = SearchQuery.ToLower();
            filtered = filtered.Where(y =>
                y.Name.ToLower().Contains(query));
        }

        FilteredAcademicYears.Clear();
        foreach (var y in filtered)
        {
            FilteredAcademicYears.Add(y);
        }
    }

    private void UpdateStatistics()
    {
        // Counts can overlap: an active year may also be past or future, so the four numbers need
        // not add up to TotalYears.
        TotalYears = AcademicYears.Count;
        ActiveYears = AcademicYears.Count(y => y.IsActive);

        var now = DateTime.Now;
        // A year with no EndDate is never counted as past, however old its StartDate is.
        PastYears = AcademicYears.Count(y => y.EndDate.HasValue && y.EndDate.Value < now);
        FutureYears = AcademicYears.Count(y => y.StartDate > now);
    }

    [RelayCommand]
    private async Task DeleteAcademicYearAsync(AcademicYear? year)
    {
        if (year == null) return;

        var result = System.Windows.MessageBox.Show(
            $"Apakah Anda yakin ingin menghapus tahun ajaran {year.Name}?",
            "Konfirmasi Hapus",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Anything but an explicit Yes, including closing the box, cancels without calling the
        // service.
        if (result != System.Windows.MessageBoxResult.Yes) return;

        IsLoading = true;
        StatusMessage = $"Menghapus tahun ajaran {year.Name}...";

        try
        {
            var success = await _supabaseService.DeleteAcademicYearAsync(year.Id);
            if (success)
            {
                // A false result from the service leaves both lists untouched, so the row stays
                // visible.
                AcademicYears.Remove(year);
                FilteredAcademicYears.Remove(year);
                UpdateStatistics();
                StatusMessage = $"Berhasil menghapus tahun ajaran {year.Name}";
            }
            else
            {
                StatusMessage = $"Gagal menghapus tahun ajaran.";
            }
        }
        catch (Exception ex)
        {
            SerilogLog.Error(ex, "Failed to delete academic year {Id}", year.Id);
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(AcademicYear? year)
    {
        if (year == null) return;

        IsLoading = true;
        var newStatus = !year.IsActive;
        StatusMessage = $"Mengubah status tahun ajaran {year.Name}...";

        try
        {
            // Only when turning a year on are the other active years switched off, each saved one
            // at a time before the target year is saved.
            if (newStatus)
            {
                // Deactivate others first
                var activeYears = AcademicYears.Where(y => y.Id != year.Id && y.IsActive).ToList();
                foreach (var ay in activeYears)
                {
                    ay.IsActive = false;
                    // A null save result counts as failure; this year's flag is restored and the
                    // method returns before the target year is changed.
                    if (await _supabaseService.SaveAcademicYearAsync(ay) is null)
                    {
                        ay.IsActive = true;
                        UpdateStatistics();
                        ApplyFilters();
                        StatusMessage = _supabaseService.LastError ?? "Gagal mengubah status tahun ajaran.";
                        return;
                    }
                }
            }

            year.IsActive = newStatus;
            var saved = await _supabaseService.SaveAcademicYearAsync(year);
            if (saved is not null)
            {
                UpdateStatistics();
                ApplyFilters();
                StatusMessage = $"Status tahun ajaran {year.Name} berhasil diubah";
            }
            else
            {
                // On failure the in-memory flag is flipped back so the row matches what the server
                // still holds.
                year.IsActive = !newStatus;
                StatusMessage = _supabaseService.LastError ?? "Gagal mengubah status tahun ajaran.";
            }
        }
        catch (Exception ex)
        {
            SerilogLog.Error(ex, "Failed to toggle academic year status");
            year.IsActive = !newStatus;
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAcademicYearsAsync();
    }

    [RelayCommand]
    private void AddAcademicYear()
    {
        OpenAcademicYearDialog(null, "Tambah Tahun Ajaran");
    }

    [RelayCommand]
    private void EditAcademicYear(AcademicYear? year)
    {
        if (year == null) return;
        SelectedAcademicYear = year;
        OpenAcademicYearDialog(year, $"Edit {year.Name}");
    }

    [RelayCommand]
    private void ViewAcademicYear(AcademicYear? year)
    {
        if (year == null) return;
        SelectedAcademicYear = year;
        OpenAcademicYearDialog(year, $"Detail {year.Name}", readOnly: true);
    }

    [RelayCommand]
    private async Task ViewSemesters(AcademicYear? year)
    {
        if (year == null) return;

        try
        {
            // The existing semesters are fetched once; both the field preloading and the save
            // callback look up entries by name in this snapshot.
            var semesters = await _supabaseService.GetSemestersAsync(year.Id);
            var nameBox = new System.Windows.Controls.ComboBox
            {
                ItemsSource = System.Enum.GetValues<SemesterName>(),
                SelectedIndex = 0
            };
            var startBox = new System.Windows.Controls.DatePicker();
            var endBox = new System.Windows.Controls.DatePicker();
            var activeBox = new System.Windows.Controls.CheckBox { Content = "Aktif" };

            // Fills the controls from the saved semester with the chosen name, or clears them when
            // none exists, so switching the combo box shows that semester's stored values.
            void Apply()
            {
                var selected = (SemesterName)nameBox.SelectedItem;
                var existing = semesters.FirstOrDefault(x => x.Name == selected);
                startBox.SelectedDate = existing?.StartDate;
                endBox.SelectedDate = existing?.EndDate;
                activeBox.IsChecked = existing?.IsActive ?? false;
            }

            nameBox.SelectionChanged += (_, _) => Apply();
            Apply();

            var dialog = new Views.Dialogs.EditorDialog($"Semester ? {year.Name}", async () =>
            {
                // Dates are checked only when both are set, so either may be left empty; the
                // dialog shows a returned string as the error, and null means success.
                if (startBox.SelectedDate.HasValue && endBox.SelectedDate.HasValue &&
                    startBox.SelectedDate.Value > endBox.SelectedDate.Value)
                    return "Tanggal selesai harus setelah tanggal mulai.";
                var selected = (SemesterName)nameBox.SelectedItem;
                var sem = new Models.Semester
                {
                    Id = semesters.FirstOrDefault(x => x.Name == selected)?.Id ?? Guid.Empty,
                    AcademicYearId = year.Id,
                    Name = selected,
                    StartDate = startBox.SelectedDate,
                    EndDate = endBox.SelectedDate,
                    IsActive = activeBox.IsChecked == true
                };
                return await _supabaseService.SaveSemesterAsync(sem) ? null : (_supabaseService.LastError ?? "Gagal menyimpan semester.");
            });
            dialog.Add("Semester", nameBox);
            dialog.Add("Mulai", startBox);
            dialog.Add("Selesai", endBox);
            dialog.Add("Status", activeBox);
            // The status message is set only when the dialog returns true; a cancelled dialog
            // leaves it unchanged.
            if (dialog.ShowDialog() == true)
                StatusMessage = "Semester berhasil disimpan.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Gagal memuat semester: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ViewClasses(AcademicYear? year)
    {
        if (year == null) return;
        SelectedAcademicYear = year;

        try
        {
            // All classrooms are fetched, then filtered here by AcademicYearId, so the cost grows
            // with the total class count.
            var classes = (await _supabaseService.GetClassRoomsAsync()).Where(c => c.AcademicYearId == year.Id).ToList();

            if (!classes.Any())
            {
                System.Windows.MessageBox.Show($"Belum ada kelas untuk tahun ajaran {year.Name}.", "Kelas", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Classes are sorted by name and shown one per line with a bullet, e.g. "• X-A\n•
            // X-B".
            var list = string.Join("\n", classes.OrderBy(c => c.Name).Select(c => $"• {c.Name}"));
            System.Windows.MessageBox.Show($"Kelas untuk {year.Name}:\n\n{list}", "Kelas", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SerilogLog.Error(ex, "Error loading classes for academic year {YearId}", year.Id);
            StatusMessage = $"Gagal memuat kelas: {ex.Message}";
        }
    }

    private void OpenAcademicYearDialog(AcademicYear? year, string title, bool readOnly = false)
    {
        // A null year means a new entry; readOnly turns the same dialog into a detail view.
        var vm = new AcademicYearDialogViewModel(_supabaseService, year, title, readOnly);
        var dialog = new Views.Dialogs.AcademicYearDialog(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
        {
            // The reload is not awaited so the dialog can return at once; LoadAcademicYearsAsync
            // catches its own exceptions and reports them through StatusMessage.
            _ = LoadAcademicYearsAsync();
        }
    }

    /// <summary>
    /// Toolkit hook that runs after SearchQuery changes, so the list re-filters on every edit of
    /// the search text.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        ApplyFilters();
    }

    /// <summary>
    /// Runs after the status choice changes; statistics stay as they are because they describe the
    /// unfiltered list.
    /// </summary>
    partial void OnSelectedStatusFilterChanged(string value)
    {
        ApplyFilters();
    }
}
