/*
 * Loads one school's subjects through the service into a master collection, and derives a filtered
 * collection and category totals from it for display. The school id is looked up on the first load
 * and then cached, and later commands rely on that cached value. After each successful change,
 * UpdateStatistics runs before ApplyFilters, so the counts and the visible list follow the master
 * list. Changes to the search text or the category filter rebuild the visible list through the
 * generated change hooks. Saving a subject dialog triggers a full reload instead of a local
 * update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels
{
    public partial class SubjectsManagementViewModel : ObservableObject
    {
        private readonly SupabaseService _supabaseService;
        /// <summary>
        /// Stays empty until a load resolves it. OrderReportsAsync refuses to run while it is
        /// empty, and OpenDialog passes on whatever value it holds.
        /// </summary>
        private Guid _schoolId;

        [ObservableProperty]
        private ObservableCollection<SchoolSubject> _subjects = new();

        /// <summary>
        /// ApplyFilters replaces this with a new collection instead of mutating it, so bound views
        /// see a property change rather than item add or remove events.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SchoolSubject> _filteredSubjects = new();

        [ObservableProperty]
        private SchoolSubject? _selectedSubject;

        [ObservableProperty]
        private string _searchQuery = string.Empty;

        [ObservableProperty]
        private string _selectedCategoryFilter = "Semua";

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private int _totalSubjects;

        [ObservableProperty]
        private int _totalWajib;

        [ObservableProperty]
        private int _totalMulok;

        // Jumlah kelas pengampu per mata pelajaran id,
        // diambil sekali di LoadSubjectsAsync — dipakai untuk peringatan dampak
        // sebelum menghapus mapel.
        private Dictionary<Guid, int> _usage = new();

        /// <summary>
        /// ApplyFilters only recognises the other two strings; any other value, including the first
        /// entry, leaves the list unfiltered by category.
        /// </summary>
        public ObservableCollection<string> CategoryFilters { get; } = new()
        {
            "Semua", "Mapel Wajib", "Muatan Lokal"
        };

        public SubjectsManagementViewModel(SupabaseService supabaseService)
        {
            _supabaseService = supabaseService;
        }

        public async Task InitializeAsync()
        {
            await LoadSubjectsAsync();
        }

        [RelayCommand]
        private async Task LoadSubjectsAsync()
        {
            IsLoading = true;
            StatusMessage = "Memuat data mata pelajaran...";
            try
            {
                // The school lookup happens only while the id is unset, so reloads reuse the
                // cached id. The early return below still passes through finally, which clears
                // IsLoading.
                if (_schoolId == Guid.Empty)
                {
                    var id = await _supabaseService.GetCurrentUserSchoolIdAsync();
                    if (!id.HasValue)
                    {
                        StatusMessage = "Sekolah tidak ditemukan. Tidak dapat memuat mapel.";
                        return;
                    }
                    _schoolId = id.Value;
                }

                var subjects = await _supabaseService.GetSchoolSubjectsAsync(_schoolId);
                // The usage counts are fetched without a school id and replace the previous
                // dictionary wholesale, so deleted subjects drop out of it on each reload.
                _usage = await _supabaseService.GetSubjectUsageAsync();
                // Subjects must be replaced first, because both UpdateStatistics and ApplyFilters
                // read it.
                Subjects = new ObservableCollection<SchoolSubject>(subjects);
                UpdateStatistics();
                ApplyFilters();
                StatusMessage = $"Berhasil memuat {Subjects.Count} mata pelajaran";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load subjects");
                StatusMessage = "Gagal memuat data mapel. Periksa koneksi Anda.";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// The generated SearchQuery setter calls this only when the value actually changes, so
        /// every keystroke rebuilds the filtered list.
        /// </summary>
        partial void OnSearchQueryChanged(string value)
        {
            ApplyFilters();
        }

        partial void OnSelectedCategoryFilterChanged(string value)
        {
            ApplyFilters();
        }

        private void ApplyFilters()
        {
            var list = Subjects.AsEnumerable();

            // The comparison is exact and case-sensitive against the CategoryFilters strings.
            if (SelectedCategoryFilter == "Mapel Wajib")
            {
                list = list.Where(s => !s.IsMulok);
            }
            else if (SelectedCategoryFilter == "Muatan Lokal")
            {
                list = list.Where(s => s.IsMulok);
            }

            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                // For example, "  MaT " becomes "mat", which matches the name "Matematika" or the
                // code "MAT-1". A null code is treated as empty, so only the name can match.
                // Whitespace-only queries are skipped entirely.
                var query = SearchQuery.Trim().ToLowerInvariant();
                list = list.Where(s =>
                    s.Name.ToLowerInvariant().Contains(query) ||
                    (s.Code ?? string.Empty).ToLowerInvariant().Contains(query));
            }

            FilteredSubjects = new ObservableCollection<SchoolSubject>(list);
        }

        private void UpdateStatistics()
        {
            TotalSubjects = Subjects.Count;
            TotalMulok = Subjects.Count(s => s.IsMulok);
            // The wajib count is derived as the remainder. For example, 12 subjects with 3 mulok
            // gives 9.
            TotalWajib = TotalSubjects - TotalMulok;
        }

        [RelayCommand]
        private void AddSubject()
        {
            OpenDialog(null);
        }

        // Membuka editor urutan mapel untuk rapor — dipanggil dari toolbar
        // manajemen mapel.
        [RelayCommand]
        private async Task OrderReportsAsync()
        {
            // The editor needs a resolved school id, and this check avoids opening it while a load
            // or delete is in progress.
            if (IsLoading || _schoolId == Guid.Empty) return;
            try
            {
                await Views.Dialogs.SubjectReportOrderEditor.ShowAsync(
                    _supabaseService, _schoolId, Subjects.ToList());
            }
            catch (Exception ex)
            {
                StatusMessage = "Urutan mapel belum dapat diatur: " + ex.Message;
            }
        }

        [RelayCommand]
        private void EditSubject(SchoolSubject? subject)
        {
            if (subject == null) return;
            SelectedSubject = subject;
            OpenDialog(subject);
        }

        // Ubah kategori langsung dari baris: Mapel Wajib <-> Muatan Lokal tanpa
        // membuka dialog.
        [RelayCommand]
        private async Task ToggleCategoryAsync(SchoolSubject? subject)
        {
            if (subject == null || IsLoading) return;
            string previous = subject.Category;
            // IsMulok true switches the category to "wajib", and false switches it to "mulok". The
            // new value is assigned before the save and restored from previous if the save fails
            // or throws. IsLoading is not set here, so other commands stay usable while the save
            // runs.
            string next = subject.IsMulok ? "wajib" : "mulok";
            subject.Category = next;                      // optimistik: tampilan langsung berubah
            StatusMessage = $"Menyimpan kategori {subject.Name}...";
            try
            {
                var (success, error) = await _supabaseService.UpdateSubjectAsync(
                    subject.Id, subject.Name, subject.Code, next);
                if (success)
                {
                    // Statistics and filters are refreshed only on success. A rolled-back subject
                    // keeps its old category, so it needs no re-filter.
                    UpdateStatistics();
                    ApplyFilters();                       // mapel bisa pindah tab filter
                    StatusMessage = $"{subject.Name} ditandai sebagai {SubjectCategories.Label(next)}.";
                }
                else
                {
                    subject.Category = previous;          // rollback
                    StatusMessage = error ?? "Gagal mengubah kategori mapel.";
                }
            }
            catch (Exception ex)
            {
                subject.Category = previous;
                Log.Error(ex, "Failed to toggle subject category {Id}", subject.Id);
                StatusMessage = $"Error: {ex.Message}";
            }
        }

        [RelayCommand]
        private async Task DeleteSubjectAsync(SchoolSubject? subject)
        {
            if (subject == null) return;

            // A subject missing from the usage map counts as zero classes, so no impact warning is
            // added to the prompt.
            int classCount = _usage.TryGetValue(subject.Id, out var n) ? n : 0;
            string warning = classCount > 0
                ? $"\n\nMapel ini dipakai di {classCount} kelas — pengampuan beserta semua nilai siswanya ikut terhapus permanen."
                : string.Empty;

            var confirm = MessageBox.Show(
                $"Hapus mapel \"{subject.Name}\"?{warning}",
                "Konfirmasi Hapus",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes cancels before any state changes.
            if (confirm != MessageBoxResult.Yes) return;

            IsLoading = true;
            StatusMessage = $"Menghapus mapel {subject.Name}...";
            try
            {
                var (success, error) = await _supabaseService.DeleteSubjectAsync(subject.Id);
                if (success)
                {
                    // The subject is removed locally instead of reloading. Its usage entry is
                    // dropped as well, and then the totals and the filtered list are recomputed
                    // from the reduced master list.
                    Subjects.Remove(subject);
                    _usage.Remove(subject.Id);
                    UpdateStatistics();
                    ApplyFilters();
                    StatusMessage = $"Berhasil menghapus mapel {subject.Name}";
                }
                else
                {
                    // When the service reports failure without a message, a generic text is shown.
                    // The subject stays in the list either way.
                    StatusMessage = error ?? "Gagal menghapus mapel.";
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to delete subject {Id}", subject.Id);
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// AddSubject passes null here, and EditSubject passes the chosen subject. ShowDialog
        /// blocks until the window closes.
        /// </summary>
        private void OpenDialog(SchoolSubject? subject)
        {
            var dialog = new SolleDex.Views.Dialogs.SubjectDialog(
                new SubjectDialogViewModel(_supabaseService, _schoolId, subject))
            {
                Owner = Application.Current.MainWindow
            };
            // Only a true dialog result reloads. The reload task is discarded, which is tolerable
            // because LoadSubjectsAsync catches its own exceptions and reports them through
            // StatusMessage.
            if (dialog.ShowDialog() == true)
            {
                // Fire-and-forget: muat ulang daftar mapel setelah dialog disimpan.
                _ = LoadSubjectsAsync();
            }
        }
    }
}
