using SolleDex.Services;
using SolleDex.ViewModels;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SolleDex.Views;

/// <summary>
/// Preview of the A/B duty calendar for the period after the selected one. Every group keeps its
/// members and sessions and continues its own turn pattern into the new period; staff may move a
/// group's first date, and nothing is stored until Save succeeds.
/// </summary>
public sealed class DutyRollDialog : Window
{
    private static readonly CultureInfo Indonesian = CultureInfo.GetCultureInfo("id-ID");
    private readonly SupabaseService _service;
    private readonly string _periodId;
    private readonly IReadOnlyList<DutyTaskMember> _members;
    private readonly StackPanel _rows = new();
    private readonly TextBlock _period = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    private readonly TextBox _label = new() { MinHeight = 36, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 8), MaxLength = 120 };
    private readonly Button _save = new() { Content = "Simpan jadwal rolling", IsEnabled = false };
    /// <summary>
    /// One picker per group_key; every member of the group is saved with the group's dates.
    /// </summary>
    private readonly Dictionary<string, DatePicker> _firstDates = new();
    private DateOnly _start;
    private DateOnly _end;
    /// <summary>
    /// True while the save is in flight. It blocks a second save, Cancel and window closing.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// The id of the calendar that Save created, so the caller can select it; null until a save
    /// succeeds.
    /// </summary>
    public string? SavedCalendarId { get; private set; }

    public DutyRollDialog(SupabaseService service, string periodId, IReadOnlyList<DutyTaskMember> members)
    {
        _service = service; _periodId = periodId; _members = members; Title = "Rolling jadwal piket"; Width = 860; Height = 680; MinWidth = 600; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(20) }; Content = root;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        _save.Style = TryFindResource("ButtonPrimary") as Style; _save.Click += async (_, _) => await SaveAsync(); buttons.Children.Add(_save);
        var cancel = new Button { Content = "Batalkan", Margin = new Thickness(8, 0, 0, 0), Style = TryFindResource("ButtonOutline") as Style };
        cancel.Click += (_, _) => { if (!_saving) Close(); }; buttons.Children.Add(cancel); DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "Rolling jadwal piket", FontSize = 20, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "Kelompok dan sesi tetap. Tanggal pertama setiap kelompok melanjutkan giliran sebelumnya: dua pekan berikutnya dengan hari maju satu langkah, Jumat kembali Senin. Tanggal kedua mengikuti pola yang sama. Periksa lalu simpan.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        header.Children.Add(_period);
        header.Children.Add(new TextBlock { Text = "Nama periode", Margin = new Thickness(0, 8, 0, 0) });
        header.Children.Add(_label);
        header.Children.Add(_message); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        // Data is loaded only after the window is shown, so failures can be written into _message.
        root.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); Loaded += async (_, _) => await LoadAsync();
        Closing += (_, e) => { if (_saving) e.Cancel = true; };
    }

    private static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private async Task LoadAsync()
    {
        try
        {
            // Single() throws unless exactly one calendar matches the id; the catch then shows the
            // error and leaves Save disabled.
            var current = (await _service.NativeReadAsync($"teacher_duty_task_calendars?select=id,ends_on&id=eq.{Uri.EscapeDataString(_periodId)}")).OfType<JObject>().Single();
            // The new period starts the day after the selected one ends and runs to the end of
            // that month.
            _start = DateOnly.Parse((string)current["ends_on"]!).AddDays(1);
            _end = new DateOnly(_start.Year, _start.Month, DateTime.DaysInMonth(_start.Year, _start.Month));
            _period.Text = $"Periode baru: {_start.ToString("dd MMMM yyyy", Indonesian)} sampai {_end.ToString("dd MMMM yyyy", Indonesian)}";
            _label.Text = _start.ToString("MMMM yyyy", Indonesian);
            // A calendar that already covers any day of the new period would be doubled, so the
            // roll stops and points to editing that calendar instead.
            var overlapping = await _service.NativeReadAsync($"teacher_duty_task_calendars?select=id&starts_on=lte.{Iso(_end)}&ends_on=gte.{Iso(_start)}");
            if (overlapping.Count > 0)
            {
                _message.Text = "Periode ini sudah memiliki kalender piket. Pilih periode tersebut lalu ubah tanggalnya melalui Atur tanggal piket.";
                return;
            }
            var heading = Line();
            foreach (var (text, column) in new[] { ("Kelompok", 0), ("Anggota", 1), ("Tanggal pertama", 2), ("Tanggal kedua", 3) })
                Put(heading, column, new TextBlock { Text = text, FontWeight = FontWeights.SemiBold });
            _rows.Children.Add(heading);
            foreach (var group in _members.GroupBy(m => m.Group).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var firstDate = NextTurn(group.Select(m => m.Repeat ?? m.First).Max());
                var line = Line();
                Put(line, 0, new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
                Put(line, 1, new TextBlock { Text = string.Join(", ", group.Select(m => m.Name)), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                var secondText = new TextBlock { Text = Iso(DutySecondDateDialog.Second(firstDate)), VerticalAlignment = VerticalAlignment.Center };
                var picker = new DatePicker { SelectedDate = firstDate.ToDateTime(TimeOnly.MinValue), DisplayDateStart = _start.ToDateTime(TimeOnly.MinValue), DisplayDateEnd = _end.ToDateTime(TimeOnly.MinValue), Margin = new Thickness(0, 0, 8, 0) };
                System.Windows.Automation.AutomationProperties.SetName(picker, "Tanggal piket pertama " + group.Key);
                picker.SelectedDateChanged += (_, _) => secondText.Text = picker.SelectedDate is { } d ? Iso(DutySecondDateDialog.Second(DateOnly.FromDateTime(d))) : "Pilih tanggal pertama";
                _firstDates[group.Key] = picker; Put(line, 2, picker); Put(line, 3, secondText); _rows.Children.Add(line);
            }
            _save.IsEnabled = _firstDates.Count > 0;
        }
        catch (Exception ex) { _message.Text = ex.Message; _save.IsEnabled = false; }
    }

    private static Grid Line()
    {
        var line = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        foreach (var width in new[] { .6, 2, 1.4, 1 }) line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        return line;
    }

    private static void Put(Grid line, int column, UIElement child) { Grid.SetColumn(child, column); line.Children.Add(child); }

    /// <summary>
    /// Steps turn by turn from the group's last date until one falls inside the new period. For
    /// example, a last turn on Thursday 20 March 2025 gives Friday 4 April, then Monday 14 April
    /// when the period starts in mid-April. A group without any date starts on the period's first
    /// weekday.
    /// </summary>
    private DateOnly NextTurn(DateOnly? last)
    {
        if (last is not { } turn)
        {
            var day = _start;
            while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) day = day.AddDays(1);
            return day;
        }
        do turn = DutySecondDateDialog.Second(turn); while (turn < _start);
        return turn;
    }

    /// <summary>
    /// Validates every group before any network call; the first invalid group stops the save and
    /// nothing is sent.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_saving || _firstDates.Count == 0) return;
        try
        {
            if (string.IsNullOrWhiteSpace(_label.Text)) throw new InvalidOperationException("Isi nama periode.");
            var entries = new JArray();
            foreach (var member in _members)
            {
                if (_firstDates[member.Group].SelectedDate is not { } selected) throw new InvalidOperationException("Pilih tanggal pertama setiap kelompok.");
                var first = DateOnly.FromDateTime(selected); var second = DutySecondDateDialog.Second(first);
                // Both turns must be weekdays inside the new period, the same rule as Atur tanggal
                // piket.
                if (first.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday || first < _start || second > _end)
                    throw new InvalidOperationException($"Kelompok {member.Group}: tanggal kedua harus mengikuti pola dua pekan berikutnya dengan hari maju satu langkah, dalam periode baru.");
                entries.Add(new JObject { ["teacher_id"] = member.Id, ["group_key"] = member.Group, ["session"] = member.Session, ["first_date"] = Iso(first), ["repeat_date"] = Iso(second) });
            }
            // Set only after validation, so a validation error never leaves the dialog locked.
            _saving = true; _save.IsEnabled = false;
            // No id and no expected timestamp: the server creates a new calendar instead of
            // updating one.
            await _service.NativeRpcAsync("save_teacher_duty_task_calendar", new
            {
                p_id = (string?)null, p_label = _label.Text.Trim(), p_start = Iso(_start), p_end = Iso(_end), p_expected = (string?)null, p_entries = entries
            });
            // The new id is read back by the period's dates, the same table the caller lists
            // periods from, so the caller can select it.
            var saved = await _service.NativeReadAsync($"teacher_duty_task_calendars?select=id&starts_on=eq.{Iso(_start)}&ends_on=eq.{Iso(_end)}");
            SavedCalendarId = (string?)saved.FirstOrDefault()?["id"];
            // DialogResult can only be set while the window is shown.
            _saving = false; if (IsVisible) DialogResult = true;
        }
        catch (Exception ex) { _message.Text = ex.Message; _saving = false; _save.IsEnabled = true; }
    }
}
