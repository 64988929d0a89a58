/*
 * A modal WPF dialog that edits the dates of one duty calendar, one group at a time. LoadAsync
 * reads the calendar row and its assignments, then builds a row per group_key with a picker for
 * the first date and a live preview of the derived second date. SaveAsync works on a fresh copy of
 * the loaded assignments. It writes each entry's first and repeat dates from its group's picker,
 * checks them against the calendar period, and sends everything in one
 * save_teacher_duty_task_calendar RPC call. The _saving flag blocks a second save and stops the
 * window closing while the call is running.
 */
using SolleDex.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SolleDex.Views;

public sealed class DutySecondDateDialog : Window
{
    private readonly SupabaseService _service;
    private readonly string _id;
    private readonly StackPanel _rows = new();
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    private readonly Button _save = new() { Content = "Simpan tanggal kedua otomatis", IsEnabled = false };
    /// <summary>
    /// Keyed by group_key. LoadAsync fills it, and SaveAsync reads it to find the chosen first date
    /// for every entry in a group.
    /// </summary>
    private readonly Dictionary<string, DatePicker> _firstDates = new();
    private JObject? _calendar;
    /// <summary>
    /// A deep copy of the loaded assignment rows. SaveAsync clones it again, so a failed validation
    /// never changes it.
    /// </summary>
    private JArray? _entries;
    private bool _saving;
    /// <summary>
    /// True only after the RPC call succeeds, so the owner can tell a real save from a cancel.
    /// </summary>
    public bool Saved { get; private set; }
    public DutySecondDateDialog(SupabaseService service, string id)
    {
        _service = service; _id = id; Title = "Atur tanggal piket"; Width = 820; Height = 650; MinWidth = 580; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(20) }; Content = root;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        _save.Style = TryFindResource("ButtonPrimary") as Style; _save.Click += async (_, _) => await SaveAsync(); buttons.Children.Add(_save);
        var cancel = new Button { Content = "Batalkan", Margin = new Thickness(8, 0, 0, 0), Style = TryFindResource("ButtonOutline") as Style };
        cancel.Click += (_, _) => { if (!_saving) Close(); }; buttons.Children.Add(cancel); DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "Atur tanggal piket", FontSize = 20, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "Ubah tanggal pertama kelompok. Tanggal kedua otomatis mengikuti giliran dua pekan berikutnya dengan hari maju satu langkah. Berlaku setelah disimpan.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        header.Children.Add(_message); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        root.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); Loaded += async (_, _) => await LoadAsync();
        Closing += (_, e) => { if (_saving) e.Cancel = true; };
    }
    /// <summary>
    /// DayOfWeek counts Sunday as 0. Monday to Thursday add 14 - (day - 1) + day = 15 days, for
    /// example Monday 1 goes to the Tuesday two weeks later. Friday (5) adds 14 - 4 + 0 = 10 days,
    /// landing on the Monday ten days later. Saturday adds 10 and Sunday adds 15; SaveAsync rejects
    /// both as first dates.
    /// </summary>
    internal static DateOnly Second(DateOnly first) { int day = (int)first.DayOfWeek; return first.AddDays(14 - (day - 1) + day % 5); }
    private async Task LoadAsync()
    {
        try
        {
            var calendars = await _service.NativeReadAsync($"teacher_duty_task_calendars?select=id,label,starts_on,ends_on,updated_at&id=eq.{Uri.EscapeDataString(_id)}");
            // Single throws unless exactly one calendar matches the id. The catch below then shows
            // the error and leaves saving disabled.
            _calendar = calendars.OfType<JObject>().Single();
            var data = await _service.NativeReadAsync($"teacher_duty_task_assignments?select=teacher_id,group_key,session,first_date,repeat_date&calendar_id=eq.{Uri.EscapeDataString(_id)}");
            _entries = new JArray(data.Select(e => e.DeepClone())); var monthEnd = DateOnly.Parse((string)_calendar["ends_on"]!);
            // One row per group, ordered by key. The picker starts at the first_date of the
            // group's first entry.
            foreach (var group in _entries.OfType<JObject>().GroupBy(e => (string)e["group_key"]!).OrderBy(g => g.Key))
            {
                var firstDate = DateOnly.Parse((string)group.First()["first_date"]!); var secondDate = Second(firstDate);
                var line = new Grid { Margin = new Thickness(0, 0, 0, 10) }; foreach (var width in new[] { .8, 1.5, 2 }) line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
                void Cell(int column, UIElement child) { Grid.SetColumn(child, column); line.Children.Add(child); }
                Cell(0, new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
                var secondText = new TextBlock { Text = secondDate.ToString("yyyy-MM-dd"), VerticalAlignment = VerticalAlignment.Center };
                var picker = new DatePicker { SelectedDate = firstDate.ToDateTime(TimeOnly.MinValue), DisplayDateStart = DateOnly.Parse((string)_calendar["starts_on"]!).ToDateTime(TimeOnly.MinValue), DisplayDateEnd = monthEnd.ToDateTime(TimeOnly.MinValue), Margin = new Thickness(0, 0, 8, 0) };
                System.Windows.Automation.AutomationProperties.SetName(picker, "Tanggal piket pertama " + group.Key);
                // This only updates the preview text. Nothing is stored until SaveAsync reads the
                // picker again. A cleared picker shows a prompt instead of a date.
                picker.SelectedDateChanged += (_, _) => secondText.Text = picker.SelectedDate is { } d ? Second(DateOnly.FromDateTime(d)).ToString("yyyy-MM-dd") : "Pilih tanggal pertama";
                _firstDates[group.Key] = picker; Cell(1, picker); Cell(2, secondText); _rows.Children.Add(line);
            }
            _message.Text = "Kelompok       Tanggal pertama              Tanggal kedua";
            // A calendar with no assignments loads without error but cannot be saved.
            _save.IsEnabled = _entries.Count > 0;
        }
        catch (Exception ex) { _message.Text = ex.Message; _save.IsEnabled = false; }
    }
    private async Task SaveAsync()
    {
        // The guard drops clicks that arrive while a save is running or before loading has
        // finished.
        if (_saving || _calendar is null || _entries is null) return;
        try
        {
            var entries = new JArray(_entries.Select(e => e.DeepClone()));
            var monthEnd = DateOnly.Parse((string)_calendar["ends_on"]!);
            foreach (var entry in entries.OfType<JObject>())
            {
                // Every entry in a group gets the same dates from that group's picker. An empty
                // picker stops the whole save before anything is sent.
                if (_firstDates[(string)entry["group_key"]!].SelectedDate is not { } selected) throw new InvalidOperationException("Pilih tanggal pertama setiap kelompok.");
                var first = DateOnly.FromDateTime(selected); var second = Second(first);
                // The first date must be a weekday on or after starts_on, and the derived second
                // date must not pass ends_on. Because the second date always comes after the
                // first, this also keeps the first date inside the period.
                if (first.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday || first < DateOnly.Parse((string)_calendar["starts_on"]!) || second > monthEnd)
                    throw new InvalidOperationException("Tanggal kedua harus mengikuti pola dua pekan berikutnya dengan hari maju satu langkah, dalam periode jadwal.");
                entry["first_date"] = first.ToString("yyyy-MM-dd"); entry["repeat_date"] = second.ToString("yyyy-MM-dd");
            }
            // _saving is set only after validation passes, so a validation error leaves the dialog
            // free to close or retry.
            _saving = true; _save.IsEnabled = false;
            await _service.NativeRpcAsync("save_teacher_duty_task_calendar", new
            {
                p_id = _id, p_label = (string)_calendar["label"]!, p_start = (string)_calendar["starts_on"]!,
                p_end = (string)_calendar["ends_on"]!, p_expected = _calendar["updated_at"]!.Type == JTokenType.Date ? _calendar["updated_at"]!.ToObject<DateTimeOffset>().ToString("o") : (string)_calendar["updated_at"]!,
                p_entries = entries
            });
            // DialogResult is only set while the window is visible. Setting it closes a window
            // that was opened with ShowDialog.
            Saved = true; _saving = false; if (IsVisible) DialogResult = true;
        }
        catch (Exception ex) { _message.Text = ex.Message; _saving = false; _save.IsEnabled = true; }
    }
}
