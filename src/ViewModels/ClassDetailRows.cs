/*
 * Holds the row and option models for the class page. ClassStudentRow pairs each editable student
 * field with the value loaded from the server and reports which fields differ. A row re-raises
 * RowChanged whenever any field's flag may have moved, and the page listens for that to count
 * unsaved rows. EkskulPickerViewModel edits one student's ekskul set: it compares each option's
 * IsSelected with the ids it was opened with, calls assign or remove for each changed option, and
 * raises RequestClose only once all of them succeed.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SolleDex.ViewModels;

public partial class ClassStudentRow : ObservableObject
{
    public int Number { get; init; }
    public Guid StudentId { get; init; }
    /// <summary>
    /// The Original* values are the baseline for the *Changed flags. They are set when the row is
    /// built and moved to the current values by AcceptChanges.
    /// </summary>
    public string OriginalFullName { get; set; } = string.Empty;
    public string OriginalNisn { get; set; } = string.Empty;
    public string OriginalNis { get; set; } = string.Empty;
    public string OriginalGuardianName { get; set; } = string.Empty;
    [ObservableProperty] private string _fullName = string.Empty;
    [ObservableProperty] private string _nisn = string.Empty;
    [ObservableProperty] private string _nis = string.Empty;
    [ObservableProperty] private string _guardianName = string.Empty;
    public string EkskulSummary { get; init; } = "—";

    /// <summary>
    /// Values are compared after trimming, so " Budi " against "Budi" is not a change, while "Budi"
    /// against "Budi S" is.
    /// </summary>
    public bool FullNameChanged => FullName.Trim() != OriginalFullName.Trim();
    public bool NisnChanged => Nisn.Trim() != OriginalNisn.Trim();
    public bool NisChanged => Nis.Trim() != OriginalNis.Trim();
    public bool GuardianNameChanged => GuardianName.Trim() != OriginalGuardianName.Trim();
    public bool RowChanged => FullNameChanged || NisnChanged || NisChanged || GuardianNameChanged;

    /// <summary>
    /// Each generated change hook re-raises the field's flag and RowChanged, because those computed
    /// properties have no setters that could raise the notifications themselves.
    /// </summary>
    partial void OnFullNameChanged(string value)
    {
        OnPropertyChanged(nameof(FullNameChanged));
        OnPropertyChanged(nameof(RowChanged));
    }
    partial void OnNisnChanged(string value)
    {
        OnPropertyChanged(nameof(NisnChanged));
        OnPropertyChanged(nameof(RowChanged));
    }
    partial void OnNisChanged(string value)
    {
        OnPropertyChanged(nameof(NisChanged));
        OnPropertyChanged(nameof(RowChanged));
    }
    partial void OnGuardianNameChanged(string value)
    {
        OnPropertyChanged(nameof(GuardianNameChanged));
        OnPropertyChanged(nameof(RowChanged));
    }

    /// <summary>
    /// Makes the current values the new baseline, so every flag turns false, and notifies all five
    /// flags. The values are stored untrimmed.
    /// </summary>
    public void AcceptChanges()
    {
        OriginalFullName = FullName;
        OriginalNisn = Nisn;
        OriginalNis = Nis;
        OriginalGuardianName = GuardianName;
        OnPropertyChanged(nameof(FullNameChanged));
        OnPropertyChanged(nameof(NisnChanged));
        OnPropertyChanged(nameof(NisChanged));
        OnPropertyChanged(nameof(GuardianNameChanged));
        OnPropertyChanged(nameof(RowChanged));
    }
}

/// <summary>Daftar ekskul dengan status "dipilih/belum" untuk satu siswa.</summary>
public partial class EkskulOption : ObservableObject
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    [ObservableProperty] private bool _isSelected;
}

public partial class EkskulPickerViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    private readonly Guid _studentId;
    private readonly Guid _classRoomId;
    private readonly HashSet<Guid> _initiallySelected;

    public string StudentName { get; }
    public ObservableCollection<EkskulOption> Options { get; }
    public bool HasOptions { get; }
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>True hanya setelah Simpan berhasil (dibaca window untuk menutup sekali).</summary>
    public bool Confirmed { get; private set; }

    public event Action? RequestClose;

    public EkskulPickerViewModel(
        SupabaseService service,
        Guid studentId,
        string studentName,
        Guid classRoomId,
        IEnumerable<ExtracurricularChoice> allEkskul,
        IEnumerable<Guid> selectedIds)
    {
        _service = service;
        _studentId = studentId;
        _classRoomId = classRoomId;
        StudentName = studentName;
        // Holds the ids that were selected when the dialog opened; SaveAsync compares against this
        // set.
        _initiallySelected = selectedIds.ToHashSet();
        Options = new ObservableCollection<EkskulOption>(allEkskul.Select(e => new EkskulOption
        {
            Id = e.Id,
            Name = e.Name,
            IsSelected = _initiallySelected.Contains(e.Id)
        }));
        // Computed once, because Options is filled only in this constructor.
        HasOptions = Options.Count > 0;
    }

    [RelayCommand]
    private void Cancel()
    {
        Confirmed = false;
        RequestClose?.Invoke();
    }

    /// <summary>
    /// Simpan = diff per-ekskul (sesuai desain): yang berubah (ditambah/diceklis
    /// ATAU dihapus/dicabut) langsung dipanggil ke DB; yang tidak berubah tidak
    /// disentuh sama sekali. Berhenti pada error pertama dan tampilkan pesan.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsSaving) return;
        IsSaving = true;
        ErrorMessage = string.Empty;
        try
        {
            foreach (var option in Options)
            {
                // Example: the dialog opened with {A}, and now A is unticked and B is ticked. A is
                // removed, B is assigned, and an untouched C makes no call.
                bool wasInitiallySelected = _initiallySelected.Contains(option.Id);
                if (option.IsSelected == wasInitiallySelected)
                    continue; // tidak berubah -> tidak panggil DB sama sekali

                bool success;
                string? error;
                if (option.IsSelected)
                    (success, error) = await _service.AssignStudentExtracurricularAsync(_studentId, option.Id, _classRoomId);
                else
                    (success, error) = await _service.RemoveStudentExtracurricularAsync(_studentId, option.Id);

                // Stops at the first failure. Calls already made for earlier options are not
                // undone, and the dialog stays open showing the message.
                if (!success)
                {
                    ErrorMessage = error ?? "Gagal menyimpan ekskul.";
                    return;
                }
            }
            // Reached only when every changed option succeeded.
            Confirmed = true;
            RequestClose?.Invoke();
        }
        finally { IsSaving = false; }
    }
}
