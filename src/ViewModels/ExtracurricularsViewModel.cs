/*
 * Manages a school's list of extracurricular choices. ReloadAsync looks up the user's school once,
 * then LoadRowsAsync refills Rows. Edit, SaveAsync, CancelEdit and DeleteAsync share Name and
 * _editingId: a null id makes the save add a new entry, otherwise it updates that one. IsBusy
 * gates every command, and its change handler re-checks each command so they disable during
 * service calls.
 */
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;

namespace SolleDex.ViewModels;

public partial class ExtracurricularsViewModel(SupabaseService service) : ObservableObject
{
    private readonly SupabaseService _service = service;
    private Guid? _schoolId;
    /// <summary>
    /// Null while adding; Edit sets it to the chosen row's Id, which switches SaveLabel and is
    /// passed to the save call.
    /// </summary>
    private Guid? _editingId;

    public ObservableCollection<ExtracurricularChoice> Rows { get; } = [];
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _statusMessage = "Belum ada ekskul. Tambahkan nama ekskul untuk pilihan guru pada rapor.";
    [ObservableProperty] private bool _isBusy;
    public string SaveLabel => _editingId is null ? "Tambah ekskul" : "Simpan perubahan";
    public bool CanEdit => !IsBusy;
    public bool IsEmpty => Rows.Count == 0;

    private bool CanOperate() => !IsBusy;
    /// <summary>
    /// SaveCommand depends on Name and IsBusy, so both change handlers below notify it.
    /// </summary>
    private bool CanSave() => !IsBusy && _schoolId is not null && !string.IsNullOrWhiteSpace(Name);

    public Task InitializeAsync() => ReloadAsync();

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task ReloadAsync()
    {
        IsBusy = true;
        try
        {
            // The service is asked only until a school id is found; after that, reloads reuse the
            // cached id.
            _schoolId ??= await _service.GetCurrentUserSchoolIdAsync();
            if (_schoolId is null) throw new InvalidOperationException("Sekolah tidak ditemukan. Muat ulang setelah terhubung ke server.");
            await LoadRowsAsync();
            StatusMessage = Rows.Count == 0 ? "Belum ada ekskul. Tambahkan nama ekskul untuk pilihan guru pada rapor." : $"{Rows.Count} ekskul tersedia untuk dipilih guru pada rapor.";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task LoadRowsAsync()
    {
        // The null-forgiving access relies on callers: ReloadAsync throws before this point when
        // no school is found, and CanSave requires a school id.
        var items = await _service.GetManagedExtracurricularsAsync(_schoolId!.Value);
        Rows.Clear();
        foreach (var item in items) Rows.Add(item);
        // Rows is never replaced, only cleared and refilled, so IsEmpty is raised by hand after
        // each refill.
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        IsBusy = true;
        try
        {
            await _service.SaveManagedExtracurricularAsync(_schoolId!.Value, _editingId, Name);
            // The editor is cleared before the reload, so if the reload fails the form is still in
            // add mode and the error message replaces the success message.
            ResetEditor();
            StatusMessage = "Ekskul tersimpan. Guru dapat memilihnya saat memuat ulang formulir rapor.";
            await LoadRowsAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private void Edit(ExtracurricularChoice row)
    {
        if (row is null) return;
        _editingId = row.Id;
        Name = row.Name;
        // SaveLabel is computed from the plain field _editingId, so it must be raised by hand
        // whenever that field changes.
        OnPropertyChanged(nameof(SaveLabel));
        StatusMessage = "Ubah nama ekskul, lalu simpan perubahan.";
    }

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private void CancelEdit() => ResetEditor();

    private void ResetEditor()
    {
        _editingId = null;
        Name = "";
        OnPropertyChanged(nameof(SaveLabel));
    }

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task DeleteAsync(ExtracurricularChoice row)
    {
        if (row is null || _schoolId is null) return;
        var result = MessageBox.Show($"Hapus ekskul {row.Name}? Keikutsertaan siswa pada ekskul ini juga akan dihapus.", "Hapus ekskul", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;
        IsBusy = true;
        try
        {
            await _service.DeleteManagedExtracurricularAsync(_schoolId.Value, row.Id);
            // The form is cleared only when the deleted row is the one being edited, so a later
            // save cannot target a removed id.
            if (_editingId == row.Id) ResetEditor();
            await LoadRowsAsync();
            StatusMessage = "Ekskul berhasil dihapus.";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    partial void OnNameChanged(string value) => SaveCommand.NotifyCanExecuteChanged();
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEdit));
        SaveCommand.NotifyCanExecuteChanged();
        ReloadCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        CancelEditCommand.NotifyCanExecuteChanged();
    }
}
