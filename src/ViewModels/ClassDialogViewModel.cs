/*
 * Backs a dialog for creating, viewing or editing a class record. The constructor binds the given
 * record, or a new one if none is given. InitializeAsync loads academic years and teacher users
 * into bindable lists and preselects the entries that match the record's stored ids. SaveAsync
 * validates the input, copies the selections back onto the record, fills in a missing school id
 * and saves the record through the service. It raises RequestClose on success, and Cancel raises
 * it directly. InitializeAsync must finish before saving, because the selections stay null until
 * then and Validate rejects a null academic year.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;

namespace SolleDex.ViewModels
{
    /// <summary>
    /// ViewModel for the Tambah/Edit Kelas dialog.
    /// </summary>
    public partial class ClassDialogViewModel : ObservableObject
    {
        private readonly SupabaseService _supabaseService;

        [ObservableProperty]
        private ClassRoom _classRoom = new();

        [ObservableProperty]
        private string _title = "Kelas";

        [ObservableProperty]
        private bool _isReadOnly;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private bool _isSaving;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private ObservableCollection<AcademicYear> _academicYears = new();

        [ObservableProperty]
        private ObservableCollection<Profile> _teachers = new();

        [ObservableProperty]
        private AcademicYear? _selectedAcademicYear;

        [ObservableProperty]
        private Profile? _selectedHomeroomTeacher;

        [ObservableProperty]
        private Profile? _selectedAssistantTeacher;

        /// <summary>
        /// Reads the Id at each call, so an empty Guid marks a record treated as not yet stored.
        /// </summary>
        public bool IsNew => ClassRoom.Id == Guid.Empty;

        /// <summary>
        /// Raised by Cancel and after a successful save, so the view knows when to close the
        /// dialog.
        /// </summary>
        public event Action? RequestClose;

        public ClassDialogViewModel(SupabaseService supabaseService, ClassRoom? existing, string title, bool readOnly = false)
        {
            _supabaseService = supabaseService;
            Title = title;
            IsReadOnly = readOnly;
            ClassRoom = existing ?? new ClassRoom();
        }

        public async Task InitializeAsync()
        {
            IsLoading = true;
            StatusMessage = "Memuat data...";
            try
            {
                var years = await _supabaseService.GetAcademicYearsAsync();
                AcademicYears.Clear();
                // Lists the newest years first, ordered by StartDate.
                foreach (var y in years.OrderByDescending(y => y.StartDate))
                {
                    AcademicYears.Add(y);
                }

                var users = await _supabaseService.GetAllUsersAsync();
                // Keeps only users with the Guru or GuruPendamping role, and both teacher pickers
                // share this list.
                var teachers = users.Where(u => u.Role == UserRole.Guru || u.Role == UserRole.GuruPendamping).ToList();
                Teachers.Clear();
                foreach (var t in teachers.OrderBy(t => t.FullName))
                {
                    Teachers.Add(t);
                }

                // Runs only after both lists are filled, so the lookups can find the record's
                // stored ids. If an id is absent from the loaded data, as for a new record, the
                // selection stays null.
                SelectedAcademicYear = AcademicYears.FirstOrDefault(y => y.Id == ClassRoom.AcademicYearId);
                SelectedHomeroomTeacher = Teachers.FirstOrDefault(t => t.Id == ClassRoom.HomeroomTeacherId);
                SelectedAssistantTeacher = Teachers.FirstOrDefault(t => t.Id == ClassRoom.AssistantTeacherId);

                // A missing academic year is reported ahead of a missing teacher, because only the
                // year is required to save.
                if (AcademicYears.Count == 0)
                {
                    StatusMessage = "Belum ada tahun ajaran. Buat tahun ajaran terlebih dahulu.";
                }
                else if (Teachers.Count == 0)
                {
                    StatusMessage = "Belum ada guru. Wali kelas bisa dikosongkan, atau tambahkan guru lebih dulu.";
                }
                else
                {
                    StatusMessage = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // The lists may be partly filled here if the second request failed.
                Serilog.Log.Error(ex, "Error initializing class dialog");
                StatusMessage = "Gagal memuat data referensi.";
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            RequestClose?.Invoke();
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            // Blocks a second save while one is running, and blocks any save in read-only mode.
            if (IsSaving || IsReadOnly) return;

            if (!Validate(out var error))
            {
                StatusMessage = error;
                return;
            }

            // Validate has already ensured a year is selected. A cleared teacher picker stores
            // null, which removes that teacher.
            ClassRoom.AcademicYearId = SelectedAcademicYear?.Id ?? Guid.Empty;
            ClassRoom.HomeroomTeacherId = SelectedHomeroomTeacher?.Id;
            ClassRoom.AssistantTeacherId = SelectedAssistantTeacher?.Id;

            // Looks up the school id only when the record has none. If no school is found, the
            // method returns before IsSaving is set.
            if (ClassRoom.SchoolId == Guid.Empty)
            {
                var schoolId = await _supabaseService.GetCurrentUserSchoolIdAsync();
                if (schoolId.HasValue)
                {
                    ClassRoom.SchoolId = schoolId.Value;
                }
                else
                {
                    StatusMessage = "Sekolah tidak ditemukan. Tidak dapat membuat kelas.";
                    return;
                }
            }

            IsSaving = true;
            StatusMessage = IsNew ? "Membuat kelas..." : "Menyimpan perubahan...";
            try
            {
                var saved = await _supabaseService.SaveClassRoomAsync(ClassRoom);
                if (saved != null)
                {
                    StatusMessage = IsNew ? "Kelas berhasil dibuat." : "Perubahan berhasil disimpan.";
                    RequestClose?.Invoke();
                }
                else
                {
                    // A null result means the save failed, so the service's LastError is shown
                    // when it has one.
                    StatusMessage = _supabaseService.LastError ?? "Gagal menyimpan kelas.";
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error saving class from dialog");
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                // Resets in every case, so the user can retry after a failure.
                IsSaving = false;
            }
        }

        /// <summary>
        /// Checks the name first and then the academic year, and reports only the first failure.
        /// </summary>
        private bool Validate(out string errorMessage)
        {
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(ClassRoom.Name))
            {
                errorMessage = "Nama kelas wajib diisi.";
                return false;
            }

            if (SelectedAcademicYear == null)
            {
                errorMessage = "Tahun ajaran wajib dipilih.";
                return false;
            }

            return true;
        }
    }
}
