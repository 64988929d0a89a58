/*
 * Holds the add/edit form for a school subject and writes it through SupabaseService only when a
 * save runs. The constructor fills the fields from an optional existing SchoolSubject, whose Id
 * decides between create and update. SaveAsync checks the trimmed name, calls the service, and on
 * success sets Saved and raises RequestClose, while failures stay in StatusMessage. Cancel also
 * raises RequestClose but leaves Saved false, so Saved tells a close after a save apart from a
 * cancel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels
{
    // Opsi kategori yang ditampilkan di dropdown. "wajib" = Mapel Wajib,
    // "mulok" = Muatan Lokal.
    public record SubjectCategoryOption(string Value, string Label)
    {
        /// <summary>
        /// Returning Label lets a dropdown that shows items through ToString display readable text
        /// instead of the record's default formatting.
        /// </summary>
        public override string ToString() => Label;
    }

    // ViewModel dialog tambah/ubah mata pelajaran: field disimpan lokal
    // sampai Simpan ditekan (popup tidak langsung menulis ke database).
    public partial class SubjectDialogViewModel : ObservableObject
    {
        /// <summary>
        /// Shared by every dialog instance, and the first entry, wajib, is both the default and the
        /// fallback for unmatched categories.
        /// </summary>
        private static readonly SubjectCategoryOption[] Categories =
        {
            new SubjectCategoryOption("wajib", "Mapel Wajib"),
            new SubjectCategoryOption("mulok", "Muatan Lokal"),
        };

        // Opsi kategori yang ditampilkan di dropdown.
        public IReadOnlyList<SubjectCategoryOption> CategoryOptions { get; } = Categories;

        private readonly SupabaseService _supabaseService;
        private readonly Guid _schoolId;
        private readonly Guid _subjectId;

        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _code = string.Empty;

        [ObservableProperty]
        private SubjectCategoryOption _selectedCategory = Categories[0];

        [ObservableProperty]
        private string _title = "Mapel";

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private bool _isSaving;

        /// <summary>
        /// An empty id marks a new subject, because the constructor stores Guid.Empty when no
        /// existing subject is given.
        /// </summary>
        public bool IsNew => _subjectId == Guid.Empty;
        public bool Saved { get; private set; }
        public event Action? RequestClose;

        public SubjectDialogViewModel(SupabaseService supabaseService, Guid schoolId, SchoolSubject? existing)
        {
            _supabaseService = supabaseService;
            _schoolId = schoolId;
            _subjectId = existing?.Id ?? Guid.Empty;

            Name = existing?.Name ?? string.Empty;
            Code = existing?.Code ?? string.Empty;
            // A null or unmatched category maps to the first option, so the dropdown always starts
            // with a selection.
            SelectedCategory = FindOption(existing?.Category);
            Title = existing == null ? "Tambah Mata Pelajaran" : $"Ubah {existing.Name}";
        }

        private static SubjectCategoryOption FindOption(string? category)
        {
            var value = SubjectCategories.Normalize(category);
            foreach (var option in Categories)
            {
                if (option.Value == value) return option;
            }
            return Categories[0];
        }

        [RelayCommand]
        private void Cancel() => RequestClose?.Invoke();

        [RelayCommand]
        private async Task SaveAsync()
        {
            // Ignores a second save while the first is still awaiting the service, for example
            // after a double click.
            if (IsSaving) return;

            var name = Name.Trim();
            if (name.Length == 0)
            {
                StatusMessage = "Nama mapel wajib diisi.";
                return;
            }

            var code = Code.Trim();
            // Falls back to wajib if the selection was cleared to null.
            var category = SelectedCategory?.Value ?? "wajib";

            IsSaving = true;
            StatusMessage = IsNew ? "Menambah mapel..." : "Menyimpan perubahan...";

            try
            {
                bool ok;
                string? msg;
                if (IsNew)
                {
                    var (createdId, message) = await _supabaseService.CreateSubjectAsync(
                        _schoolId, name, NullIfEmpty(code), category);
                    // Create reports success through a non-empty id instead of a flag, so
                    // Guid.Empty counts as a failure and message carries the reason.
                    ok = createdId != Guid.Empty;
                    msg = message;
                }
                else
                {
                    (ok, msg) = await _supabaseService.UpdateSubjectAsync(
                        _subjectId, name, NullIfEmpty(code), category);
                }

                if (ok)
                {
                    Saved = true;
                    // Saved is set before RequestClose, so a handler that reacts to the close
                    // already sees the result.
                    RequestClose?.Invoke();
                }
                else
                {
                    StatusMessage = msg ?? "Gagal menyimpan mapel.";
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and shown in the dialog, which stays open so the user
                // can retry.
                Log.Error(ex, "Error saving subject from dialog");
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                // Runs after success, failure and exception alike, so saving is enabled again.
                IsSaving = false;
            }
        }

        /// <summary>
        /// An empty code is sent as null; for example, a code of only spaces trims to empty and is
        /// stored as null.
        /// </summary>
        private static string? NullIfEmpty(string value) =>
            value.Length == 0 ? null : value;
    }
}
