/*
 * Shows a month calendar. Each load fetches the events for the month that holds SelectedDate,
 * keeps them sorted in Events, and filters SelectedDateEvents down to the events that cover the
 * selected day. Any change to SelectedDate, whether set directly or through the month and today
 * commands, reloads only when the month differs from the last loaded one; otherwise it just
 * filters again. A version counter ensures that only the newest load applies its results. Add and
 * edit open a modal dialog, delete asks for confirmation first, and each successful change
 * triggers a reload.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SolleDex.ViewModels;

public partial class KalenderViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    /// <summary>
    /// Incremented at the start of every load; a load whose captured number no longer matches has
    /// been superseded.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// First day of the month currently held in Events; it stays at its default until a load
    /// succeeds, so the first date change always loads.
    /// </summary>
    private DateTime _loadedMonth;

    [ObservableProperty] private DateTime _selectedDate = DateTime.Today;
    [ObservableProperty] private string _currentMonthYear = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private CalendarEvent? _selectedEvent;
    [ObservableProperty] private bool _hasEvents;
    [ObservableProperty] private int _eventCount;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public ObservableCollection<CalendarEvent> Events { get; } = [];
    public ObservableCollection<CalendarEvent> SelectedDateEvents { get; } = [];

    public KalenderViewModel(SupabaseService service)
    {
        _service = service;
        UpdateCurrentMonthYear();
        _ = InitializeAsync();
    }

    public async Task InitializeAsync()
    {
        await LoadEventsAsync();
    }

    private void UpdateCurrentMonthYear()
    {
        CurrentMonthYear = SelectedDate.ToString("MMMM yyyy", new CultureInfo("id-ID"));
    }

    private void UpdateSelectedDateEvents()
    {
        SelectedDateEvents.Clear();
        // Inclusive range check: an event from the 3rd to the 5th appears on the 3rd, 4th and 5th;
        // a null EndDate makes it a single-day event.
        foreach (var item in Events
                     .Where(x => x.EventDate.Date <= SelectedDate.Date
                                 && (x.EndDate ?? x.EventDate).Date >= SelectedDate.Date)
                     .OrderBy(x => x.EventDate))
        {
            SelectedDateEvents.Add(item);
        }
    }

    [RelayCommand]
    private async Task LoadEventsAsync()
    {
        var version = ++_loadVersion;
        IsLoading = true;
        StatusMessage = string.Empty;
        try
        {
            var start = new DateTime(SelectedDate.Year, SelectedDate.Month, 1);
            // For a selected day in a 30-day month, this gives the 1st through the 30th.
            var end = start.AddMonths(1).AddDays(-1);
            var data = await _service.GetCalendarEventsAsync(start, end);
            // A newer load started while this one awaited, so its results are dropped.
            if (version != _loadVersion) return;

            _loadedMonth = start;
            Events.Clear();
            foreach (var item in data.OrderBy(x => x.EventDate))
                Events.Add(item);
            EventCount = Events.Count;
            HasEvents = EventCount > 0;
            UpdateSelectedDateEvents();
            if (!HasEvents)
            {
                StatusMessage = "Belum ada event bulan ini.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Gagal memuat kalender: " + ex.Message;
        }
        finally
        {
            // Only the newest load clears the flag, so an older load finishing early cannot hide
            // the indicator while a newer one is pending.
            if (version == _loadVersion) IsLoading = false;
        }
    }

    partial void OnSelectedDateChanged(DateTime value)
    {
        UpdateCurrentMonthYear();
        // Compares only year and month, so moving within the loaded month needs no service call.
        if (value.Year != _loadedMonth.Year || value.Month != _loadedMonth.Month)
            _ = LoadEventsAsync();
        else
            UpdateSelectedDateEvents();
    }

    [RelayCommand]
    private void PreviousMonth() => SelectedDate = SelectedDate.AddMonths(-1);

    [RelayCommand]
    private void NextMonth() => SelectedDate = SelectedDate.AddMonths(1);

    [RelayCommand]
    private void Today() => SelectedDate = DateTime.Today;

    [RelayCommand]
    private void AddEvent()
    {
        OpenDialog(null, "Tambah Event");
    }

    [RelayCommand]
    private void EditEvent(CalendarEvent? item)
    {
        if (item != null) OpenDialog(item, "Edit Event");
    }

    [RelayCommand]
    private async Task DeleteEventAsync(CalendarEvent? item)
    {
        if (item == null) return;
        if (MessageBox.Show($"Hapus event {item.Title}?", "Konfirmasi Hapus", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // On failure the service's LastError is shown when it has one.
        if (await _service.DeleteCalendarEventAsync(item.Id))
            await LoadEventsAsync();
        else
            StatusMessage = _service.LastError ?? "Gagal menghapus event.";
    }

    private void OpenDialog(CalendarEvent? item, string title)
    {
        var vm = new CalendarEventDialogViewModel(_service, item, SelectedDate, title);
        // Reloads only when the dialog reports true.
        if (new CalendarEventDialog(vm) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog() == true)
            _ = LoadEventsAsync();
    }
}
