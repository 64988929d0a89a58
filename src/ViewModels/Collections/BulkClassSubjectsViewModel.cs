using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels.Collections;

/// <summary>
/// Panel of the classes page that adds several subjects to several classes in one step. The
/// server skips pairs that already exist, so the result is reported as added and skipped counts.
/// </summary>
public partial class BulkClassSubjectsViewModel : ObservableObject
{
    private readonly SupabaseService _supabaseService;

    /// <summary>
    /// The classes of the page when the panel opened, ordered like the page: by level, then by
    /// name, with classes of unknown level last.
    /// </summary>
    public ObservableCollection<BulkChoice> ClassChoices { get; } = new();

    public ObservableCollection<BulkChoice> SubjectChoices { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddSubjectsCommand))]
    private int _selectedClassCount;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddSubjectsCommand))]
    private int _selectedSubjectCount;

    /// <summary>
    /// True while subjects load or the addition runs; the page refuses to close the panel then.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddSubjectsCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public BulkClassSubjectsViewModel(SupabaseService supabaseService, ObservableCollection<ClassRoom> classes)
    {
        _supabaseService = supabaseService;

        foreach (var classRoom in classes
            .OrderBy(c => NormalizeLevel(c.GradeLevel) ?? "9")
            .ThenBy(c => c.Name))
        {
            ClassChoices.Add(new BulkChoice
            {
                Id = classRoom.Id,
                Label = classRoom.Name,
                Level = NormalizeLevel(classRoom.GradeLevel) ?? string.Empty,
                Changed = UpdateCounts
            });
        }

        // The page only constructs this model when the panel opens and calls nothing else, so
        // the subject list starts loading here.
        LoadSubjectsCommand.Execute(null);
    }

    /// <summary>
    /// Maps a stored grade level to "1".."6", or null when no level 1–6 can be read from it.
    /// Levels are typed by hand in the class dialog, so "1", "Kelas 1", "kelas1", "Tingkat 1",
    /// "1A", "I", "IV B" and "Kelas VI" are all accepted; "7", "12", "VII" or "Vokasi" give null.
    /// </summary>
    public static string? NormalizeLevel(string? gradeLevel)
    {
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return null;
        }

        var text = Regex.Replace(gradeLevel.Trim().ToLowerInvariant(), @"^(kelas|level|tingkat)\s*", "");

        // A leading number must stand alone, so "1A" and "1-B" read as 1 while "12" does not.
        var digits = Regex.Match(text, @"^0*([1-6])(?![0-9])");
        if (digits.Success)
        {
            return digits.Groups[1].Value;
        }

        // A Roman numeral may carry one class letter ("IVA", "VI B"), but a longer word such as
        // "Vokasi" is not a level. The longer numerals are tried first so "VI" is not read as "V",
        // and the class letter cannot be i, v or x, so "VII" and "IX" are not read as 6 and 1.
        var roman = Regex.Match(text, @"^(vi|iv|v|iii|ii|i)[a-hj-uwyz]?(?![a-z])");
        if (roman.Success)
        {
            var index = Array.IndexOf(["i", "ii", "iii", "iv", "v", "vi"], roman.Groups[1].Value);
            return (index + 1).ToString();
        }

        return null;
    }

    /// <summary>
    /// Loads the subjects of the current user's school. The service throws with a readable message
    /// when offline or on a server error, and that message is shown as it is.
    /// </summary>
    [RelayCommand]
    private async Task LoadSubjectsAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Memuat mata pelajaran...";
        try
        {
            var schoolId = await _supabaseService.GetCurrentUserSchoolIdAsync();
            if (schoolId is not { } id)
            {
                StatusMessage = "Sekolah akun ini tidak ditemukan, jadi mapel tidak dapat dimuat.";
                return;
            }

            var subjects = await _supabaseService.GetSubjectsForBulkAsync(id);
            SubjectChoices.Clear();
            foreach (var subject in subjects)
            {
                SubjectChoices.Add(new BulkChoice
                {
                    Id = subject.Id,
                    Label = subject.Label,
                    Changed = UpdateCounts
                });
            }

            UpdateCounts();
            StatusMessage = SubjectChoices.Count == 0
                ? "Belum ada mata pelajaran di sekolah ini."
                : "Pilih kelas dan mata pelajaran, lalu klik Tambahkan.";
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Failed to load subjects for the bulk class panel");
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Selects every class of one level ("1".."6"); when all of them are already selected, the
    /// same click clears them again, so one button per level works as a toggle.
    /// </summary>
    [RelayCommand]
    private void SelectLevel(string? level)
    {
        var matching = ClassChoices.Where(choice => choice.Level == level).ToList();
        var select = matching.Any(choice => !choice.IsSelected);
        foreach (var choice in matching)
        {
            choice.IsSelected = select;
        }
    }

    private bool CanAddSubjects() => !IsBusy && SelectedClassCount > 0 && SelectedSubjectCount > 0;

    [RelayCommand(CanExecute = nameof(CanAddSubjects))]
    private async Task AddSubjectsAsync()
    {
        var classIds = ClassChoices.Where(choice => choice.IsSelected).Select(choice => choice.Id).ToArray();
        var subjectIds = SubjectChoices.Where(choice => choice.IsSelected).Select(choice => choice.Id).ToArray();
        if (IsBusy || classIds.Length == 0 || subjectIds.Length == 0)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Menambahkan mata pelajaran...";
        try
        {
            // The service checks the role and the connection itself and reports either as an
            // error message rather than throwing.
            var (ok, added, skipped, error) = await _supabaseService.AddSubjectsToClassesAsync(classIds, subjectIds);
            StatusMessage = ok
                ? $"{added} mapel ditambahkan ke {classIds.Length} kelas, {skipped} dilewati karena sudah ada."
                : error ?? "Gagal menambahkan mapel massal.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void UpdateCounts()
    {
        SelectedClassCount = ClassChoices.Count(choice => choice.IsSelected);
        SelectedSubjectCount = SubjectChoices.Count(choice => choice.IsSelected);
    }
}
