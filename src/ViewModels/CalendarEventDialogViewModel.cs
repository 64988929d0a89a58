/*
 * Backs the add/edit dialog for one calendar event. It edits either a fresh event or a copy of an
 * existing one, so the caller's original object is left unchanged. It checks the title and date
 * range, saves through SupabaseService, and raises RequestClose on cancel or after a successful
 * save.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;

namespace SolleDex.ViewModels;

public partial class CalendarEventDialogViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    [ObservableProperty]
    private CalendarEvent _calendarEvent;
    [ObservableProperty]
    private string _title;
    [ObservableProperty]
    private string _statusMessage = string.Empty;
    [ObservableProperty]
    private bool _isSaving;
    /// <summary>
    /// These are value/label pairs: the first string is the stored event type code and the second
    /// is the Indonesian text shown to the user.
    /// </summary>
    public IReadOnlyList<QuestionTypeChoice> EventTypes { get; } =
    [
        new("academic", "Akademik"),
        new("holiday", "Libur"),
        new("exam", "Ujian"),
        new("meeting", "Rapat")
    ];
    public IReadOnlyList<QuestionTypeChoice> Colors { get; }
    public event Action? RequestClose;
    public CalendarEventDialogViewModel(SupabaseService service, CalendarEvent? existing, DateTime date, string title)
    {
        _service = service;
        Title = title;
        // A new event starts and ends on the given date, is all-day, has type academic and uses
        // the first preset color. An existing event is cloned so that Cancel leaves it untouched.
        CalendarEvent = existing is null
            ? new() { EventDate = date, EndDate = date, EventType = "academic", IsAllDay = true, Color = "#0F5D3A", CreatedAt = DateTime.UtcNow }
            : Clone(existing);
        var colors = new List<QuestionTypeChoice>
        {
            new("#0F5D3A", "Hijau sekolah"),
            new("#C4A35A", "Emas"),
            new("#B91C1C", "Merah"),
            new("#1D4ED8", "Biru")
        };
        // If the event's color matches none of the presets (compared case-insensitively), it is
        // appended with its own code as label so the picker can still show the current value. For
        // example, "#123456" becomes a fifth choice, while "#0f5d3a" matches the first preset.
        if (colors.All(choice => !string.Equals(choice.Value, CalendarEvent.Color, StringComparison.OrdinalIgnoreCase)))
            colors.Add(new(CalendarEvent.Color, CalendarEvent.Color));
        Colors = colors;
    }
    [RelayCommand] private void Cancel() => RequestClose?.Invoke();
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Ignores a second save while one is still running.
        if (IsSaving) return;
        // Only the date parts are compared, so an end at 08:00 on the start day is accepted, and a
        // null EndDate always passes.
        if (string.IsNullOrWhiteSpace(CalendarEvent.Title) ||
            (CalendarEvent.EndDate.HasValue && CalendarEvent.EndDate.Value.Date < CalendarEvent.EventDate.Date))
        { StatusMessage = "Judul wajib diisi dan tanggal selesai tidak boleh sebelum tanggal mulai."; return; }
        IsSaving = true;
        try
        {
            // A false result keeps the dialog open and shows the service's LastError, or a generic
            // text if there is none. IsSaving is cleared in finally either way.
            if (await _service.SaveCalendarEventAsync(CalendarEvent)) RequestClose?.Invoke();
            else StatusMessage = _service.LastError ?? "Gagal menyimpan event.";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsSaving = false; }
    }
    private static CalendarEvent Clone(CalendarEvent s) => new()
    {
        Id = s.Id, Title = s.Title, Description = s.Description, EventDate = s.EventDate, EndDate = s.EndDate,
        EventType = s.EventType, Location = s.Location, IsAllDay = s.IsAllDay, Color = s.Color,
        CreatedBy = s.CreatedBy, CreatedAt = s.CreatedAt, UpdatedAt = s.UpdatedAt
    };
}
