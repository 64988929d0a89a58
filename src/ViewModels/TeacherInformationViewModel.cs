/*
 * Drives the teacher's information page. It loads the teacher's classes, then the teacher's
 * information records from SupabaseService, and turns them into display items with pinned records
 * first, then newest. Create and edit use an EditorDialog built in code, and delete asks for
 * confirmation first. Classes must load before information because audience labels are resolved
 * from the cached class list. Every change to loading or status goes through UpdateVisibility,
 * which keeps the list and empty-state flags consistent.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SolleDex.ViewModels;

/// <summary>Beranda guru — pengumuman/informasi untuk siswa yang dibuat oleh guru login.</summary>
public partial class TeacherInformationViewModel : ObservableObject
{
    private static readonly CultureInfo Indonesian = new("id-ID");

    private readonly SupabaseService _service;
    private readonly Guid _teacherId;
    /// <summary>
    /// Class cache sorted by name. It feeds the audience labels and the dialog's class dropdown,
    /// and InitializeAsync refills it each time.
    /// </summary>
    private readonly List<ClassRoom> _classes = new();

    public string Title { get; } = "Informasi";
    public string Subtitle { get; }

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _showList;
    [ObservableProperty] private bool _showEmpty;
    [ObservableProperty] private bool _isStatusError;
    [ObservableProperty] private ObservableCollection<TeacherInformationItem> _informationItems = new();

    public TeacherInformationViewModel(SupabaseService service, Guid teacherId)
    {
        _service = service;
        _teacherId = teacherId;
        // Falls back to "Guru" when there is no current user or the name is blank.
        string teacherName = string.IsNullOrWhiteSpace(service.CurrentUser?.FullName) ? "Guru" : service.CurrentUser!.FullName;
        Subtitle = $"Buat informasi atau pengumuman untuk siswa, {teacherName}.";
    }

    /// <summary>
    /// Hides both the list and the empty placeholder while a load is in progress.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => UpdateVisibility();

    public async Task InitializeAsync()
    {
        IsLoading = true;
        // Clears any earlier message and error flag, so a previous error no longer suppresses the
        // empty placeholder.
        SetStatus(string.Empty, false);
        try
        {
            // Must run before LoadInformationAsync, since AudienceOf looks up class names in
            // _classes.
            await LoadClassesAsync();
            await LoadInformationAsync();
        }
        catch (Exception ex)
        {
            SetStatus($"Gagal memuat informasi: {ex.Message}", true);
        }
        finally
        {
            IsLoading = false;
            UpdateVisibility();
        }
    }

    private void UpdateVisibility()
    {
        ShowList = !IsLoading && InformationItems.Count > 0;
        // The empty placeholder is suppressed while an error status is shown, so an empty list
        // caused by a failure is not presented as "no data".
        ShowEmpty = !IsLoading && InformationItems.Count == 0 && !IsStatusError;
    }

    private async Task LoadClassesAsync()
    {
        var classes = await _service.GetClassRoomsForTeacherAsync(_teacherId);
        _classes.Clear();
        _classes.AddRange(classes.OrderBy(c => c.Name));
    }

    private async Task LoadInformationAsync()
    {
        var information = await _service.GetInformationByTeacherAsync(_teacherId);
        // A load counts as failed only when LastError is set and no rows came back. In that case
        // the method returns without building items, and any rows returned alongside an error are
        // still displayed.
        if (!string.IsNullOrEmpty(_service.LastError) && information.Count == 0)
        {
            InformationItems.Clear();
            SetStatus(_service.LastError!, true);
            return;
        }

        // OrderByDescending on a bool puts pinned records first; within each group the newest
        // CreatedAt comes first. A default CreatedAt shows "-". Any other value is converted to
        // local time and formatted as the day, the full Indonesian month name and the year.
        var items = information
            .OrderByDescending(i => i.IsPinned)
            .ThenByDescending(i => i.CreatedAt)
            .Select(info => new TeacherInformationItem
            {
                Source = info,
                Title = info.Title,
                Content = info.Content,
                DateText = info.CreatedAt == default ? "-" : info.CreatedAt.ToLocalTime().ToString("d MMMM yyyy", Indonesian),
                AudienceText = AudienceOf(info),
                IsPinned = info.IsPinned
            });
        // Replaces the collection instance instead of mutating it, so the generated setter raises
        // a change notification for the bound list.
        InformationItems = new ObservableCollection<TeacherInformationItem>(items);
    }

    private string AudienceOf(Information info)
    {
        // A null or empty ClassRoomId means the record targets every class.
        if (info.ClassRoomId == null || info.ClassRoomId == Guid.Empty)
        {
            return "Semua kelas";
        }
        // A class id missing from the cache shows the generic "Kelas tertentu" label.
        return _classes.FirstOrDefault(c => c.Id == info.ClassRoomId)?.Name ?? "Kelas tertentu";
    }

    private void SetStatus(string message, bool error)
    {
        IsStatusError = error;
        StatusMessage = message;
        UpdateVisibility();
    }

    [RelayCommand]
    private async Task RefreshDataAsync()
    {
        await InitializeAsync();
    }

    [RelayCommand]
    private async Task CreateInformationAsync()
    {
        await EditInformationFormAsync(null);
    }

    [RelayCommand]
    private async Task EditInformationAsync(TeacherInformationItem? item)
    {
        if (item != null) await EditInformationFormAsync(item.Source);
    }

    /// <summary>
    /// A null information creates a new record; a non-null one edits that record.
    /// </summary>
    private async Task EditInformationFormAsync(Information? information)
    {
        var title = new TextBox { Text = information?.Title ?? "" };
        var content = new TextBox { Text = information?.Content ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160 };
        // The sentinel entry with Guid.Empty stands for all classes and is stored back as a null
        // ClassRoomId.
        var rooms = new[] { new ClassRoom { Id = Guid.Empty, Name = "Semua kelas" } }.Concat(_classes).ToList();
        // Preselects the record's class, or the all-classes sentinel when the id is absent or not
        // in the cache.
        var room = new ComboBox { ItemsSource = rooms, DisplayMemberPath = "Name", SelectedItem = rooms.FirstOrDefault(x => x.Id == (information?.ClassRoomId ?? Guid.Empty)) ?? rooms[0] };
        var pinned = new CheckBox { Content = "Sematkan di atas", IsChecked = information?.IsPinned ?? false };

        // The save callback returns a message on validation or save failure and null on success.
        var dialog = new EditorDialog(information == null ? "Buat Informasi" : "Ubah Informasi", async () =>
        {
            if (string.IsNullOrWhiteSpace(title.Text) || string.IsNullOrWhiteSpace(content.Text)) return "Judul dan isi wajib diisi.";
            if (room.SelectedItem is not ClassRoom target) return "Pilih kelas tujuan.";

            var record = new Information
            {
                Id = information?.Id ?? Guid.Empty,
                TeacherId = _teacherId,
                ClassRoomId = target.Id == Guid.Empty ? null : target.Id,
                Title = title.Text.Trim(),
                Content = content.Text.Trim(),
                IsPinned = pinned.IsChecked == true,
                CreatedAt = information?.CreatedAt ?? DateTime.UtcNow
            };
            // A null result from SaveInformationAsync is treated as failure, reported with
            // LastError or a fallback text.
            return await _service.SaveInformationAsync(record) == null ? _service.LastError ?? "Gagal menyimpan informasi." : null;
        });
        dialog.Add("Judul", title);
        dialog.Add("Isi Informasi", content);
        dialog.Add("Ditujukan ke", room);
        dialog.Add("", pinned);

        // The list reloads only when the dialog returns true.
        if (dialog.ShowDialog() == true)
        {
            await InitializeAsync();
            // Set after InitializeAsync because that call clears the status at its start.
            SetStatus(information == null ? "Informasi berhasil disimpan." : "Perubahan informasi disimpan.", false);
        }
    }

    [RelayCommand]
    private async Task DeleteInformationAsync(TeacherInformationItem? item)
    {
        if (item == null) return;
        if (MessageBox.Show($"Hapus informasi \"{item.Title}\"?", "Hapus Informasi",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            IsLoading = true;
            // Sends the teacher id along with the record id.
            var success = await _service.DeleteInformationAsync(item.Source.Id, _teacherId);
            if (!success)
            {
                SetStatus(_service.LastError ?? "Gagal menghapus informasi.", true);
                return;
            }
            // Drops the item from the list locally rather than reloading from the service.
            InformationItems.Remove(item);
            SetStatus("Informasi berhasil dihapus.", false);
        }
        catch (Exception ex)
        {
            SetStatus($"Gagal menghapus informasi: {ex.Message}", true);
        }
        finally
        {
            IsLoading = false;
            UpdateVisibility();
        }
    }
}
