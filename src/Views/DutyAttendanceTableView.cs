/*
 * Draws the duty schedule in code as one bordered card per weekday from Monday to Friday, and
 * redraws it when the control loads or when Members or Limits changes. Render groups members by
 * the weekday of their first duty date and then by group. It fills a three-column grid with each
 * teacher's arrival and departure limits, looked up in Limits. When CanEdit is set, current or
 * future limits get a button that opens EditAsync, a modal dialog that checks the times, sends
 * them through Service with CalendarId, and then awaits Refresh.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolleDex.Services;
using SolleDex.ViewModels;

namespace SolleDex.Views;

/// <summary>Jadwal sesi piket dalam format table.</summary>
public sealed class DutyAttendanceTableView : UserControl
{
    /// <summary>
    /// Both dependency properties use the Changed callback, so assigning a new list redraws the
    /// whole control at once.
    /// </summary>
    public static readonly DependencyProperty MembersProperty = DependencyProperty.Register(
        nameof(Members), typeof(IReadOnlyList<DutyTaskMember>), typeof(DutyAttendanceTableView), new PropertyMetadata(null, Changed));
    public IReadOnlyList<DutyTaskMember> Members { get => (IReadOnlyList<DutyTaskMember>)GetValue(MembersProperty); set => SetValue(MembersProperty, value); }
    public static readonly DependencyProperty LimitsProperty = DependencyProperty.Register(
        nameof(Limits), typeof(IReadOnlyList<DutyTaskAttendance>), typeof(DutyAttendanceTableView), new PropertyMetadata(null, Changed));
    public IReadOnlyList<DutyTaskAttendance> Limits { get => (IReadOnlyList<DutyTaskAttendance>)GetValue(LimitsProperty); set => SetValue(LimitsProperty, value); }
    /// <summary>
    /// These four are plain properties with no change callback, so setting one alone does not
    /// redraw. Each is read when Render runs or when a button is clicked.
    /// </summary>
    public SupabaseService? Service { get; set; }
    public string? CalendarId { get; set; }
    public bool CanEdit { get; set; }
    public Func<Task>? Refresh { get; set; }
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((DutyAttendanceTableView)d).Render();
    private readonly StackPanel _root = new();
    private static readonly CultureInfo Indonesian = CultureInfo.GetCultureInfo("id-ID");
    public DutyAttendanceTableView() { Content = _root; Loaded += (_, _) => Render(); }
    private static Brush Brush(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    private static TextBlock Text(string value, bool bold = false, int size = 13) => new()
    { Text = value, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#193C2E"), Margin = new Thickness(0, 0, 0, 3) };
    private static string Date(DateOnly? date) => date?.ToString("dddd, d MMM yyyy", Indonesian) ?? "Tanggal belum ditetapkan";
    public void Render()
    {
        // Clearing first lets Render run many times, on Loaded and on each property change,
        // without stacking duplicate cards.
        _root.Children.Clear();
        var members = Members ?? Array.Empty<DutyTaskMember>();
        var limits = Limits ?? Array.Empty<DutyTaskAttendance>();
        _root.Children.Add(Text("Jam datang – pulang · format 24 jam, WITA."));
        if (members.Count == 0) { _root.Children.Add(Text("Belum ada kelompok piket pada periode ini.")); return; }
        // Casting 1 to 5 to DayOfWeek gives Monday through Friday. A member whose first date is
        // null or falls on a weekend appears in no card.
        for (var day = 1; day <= 5; day++)
        {
            var dayMembers = members.Where(m => m.First?.DayOfWeek == (DayOfWeek)day).ToArray();
            if (dayMembers.Length is 0) continue;
            var panel = new StackPanel();
            panel.Children.Add(Text($"{new[] { "Senin", "Selasa", "Rabu", "Kamis", "Jumat" }[day - 1]} · {dayMembers.Length} guru", true, 16));
            var grid = new Grid();
            foreach (var width in new[] { .36, .32, .32 }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
            // Cell adds auto-height rows as needed, so Cell(3, ...) on a grid with two rows first
            // adds rows 2 and 3. Only rows below the header get a top divider line.
            void Cell(int row, int col, UIElement child, string background = "#FFFFFF")
            {
                while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var border = new Border { Padding = new Thickness(10), BorderBrush = Brush("#DFE7DF"), BorderThickness = new Thickness(0, row > 0 ? 1 : 0, 0, 0), Background = Brush(background), Child = child };
                Grid.SetRow(border, row); Grid.SetColumn(border, col); grid.Children.Add(border);
            }
            Cell(0, 0, Text("Guru / sesi", false, 13), "#F6F8F5"); Cell(0, 1, Text("Piket pertama", false, 13), "#F6F8F5"); Cell(0, 2, Text("Piket kedua", false, 13), "#F6F8F5");
            var row = 1;
            // Groups are sorted by key. Each group's heading row shows the dates of its first
            // member only.
            foreach (var group in dayMembers.GroupBy(m => m.Group).OrderBy(g => g.Key))
            {
                var first = group.First();
                // Groups whose key starts with 'A' get a green tint and all others a yellow one.
                var color = group.Key.StartsWith('A') ? "#EDF9F0" : "#FFFAEA";
                Cell(row, 0, Text("Kelompok " + group.Key, true), color); Cell(row, 1, Text(Date(first.First), false, 11), color); Cell(row, 2, Text(Date(first.Repeat), false, 11), color);
                row++;
                foreach (var person in group)
                {
                    // Any session value other than "pagi" or "siang_bawah", including null, is
                    // labelled as the upper-class afternoon session.
                    var nameCell = new StackPanel(); nameCell.Children.Add(Text(person.Name, true)); nameCell.Children.Add(Text(person.Session is "pagi" ? "Pagi" : person.Session is "siang_bawah" ? "Siang kelas bawah" : "Siang kelas atas", false, 11));
                    Cell(row, 0, nameCell);
                    foreach (var (date, col) in new[] { (person.First, 1), (person.Repeat, 2) })
                    {
                        var cell = new StackPanel();
                        // A limit matches on teacher id and exact date. A null date never matches,
                        // so that cell shows the not-available text and gets no edit button.
                        var limit = limits.FirstOrDefault(l => l.TeacherId == person.Id && date is { } d && l.Date == d);
                        cell.Children.Add(Text(limit is null ? "Batas belum tersedia" : $"{limit.Arrival} – {limit.Departure}", true));
                        if (limit?.IsManual == true) cell.Children.Add(Text("Jam khusus guru", false, 11));
                        // Today is taken at UTC+8, matching the WITA note in the header, so past
                        // dates stay read-only. A null date makes the lifted comparison false.
                        if (CanEdit && limit is not null && date >= DateOnly.FromDateTime(DateTime.UtcNow.AddHours(8)))
                        {
                            var edit = new Button { Content = "Atur jam", HorizontalAlignment = HorizontalAlignment.Left, Style = TryFindResource("ButtonOutline") as Style };
                            edit.Click += async (_, _) => await EditAsync(limit);
                            cell.Children.Add(edit);
                        }
                        Cell(row, col, cell);
                    }
                    row++;
                }
            }
            panel.Children.Add(grid);
            var details = new StackPanel();
            // Unlike the grid, this list is not sorted, so groups appear in the order their first
            // member occurs in dayMembers.
            foreach (var group in dayMembers.GroupBy(m => m.Group))
                foreach (var session in group.GroupBy(m => m.Session))
                {
                    var first = session.First();
                    // The duty hours come from each session's first member's two dates, and any
                    // missing date is skipped.
                    foreach (var date in new[] { first.First, first.Repeat }.Where(d => d.HasValue))
                        details.Children.Add(Text($"{group.Key} · {session.Key} · {Date(date)} · Jam tugas: {DutyTaskPresentation.Clock(date!.Value, session.Key)}", false, 11));
                }
            panel.Children.Add(new Expander { Header = "Lihat jam tugas piket", Content = details, Margin = new(10) });
            _root.Children.Add(new Border { BorderBrush = Brush("#D3DED6"), BorderThickness = new(1), CornerRadius = new(10), Padding = new(8), Margin = new(0, 10, 0, 4), Child = panel });
        }
    }
    private async Task EditAsync(DutyTaskAttendance row)
    {
        // The dialog only opens when both Service and CalendarId are set.
        if (Service is null || CalendarId is null) return;
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Text(row.Name, true, 18)); panel.Children.Add(Text(Date(row.Date), false, 13));
        panel.Children.Add(Text("Batas datang maksimal (JJ:MM)"));
        var arrival = new TextBox { Text = row.Arrival, MaxLength = 5, MinHeight = 36, Margin = new(0,4,0,10) }; panel.Children.Add(arrival);
        panel.Children.Add(Text("Batas pulang minimal (JJ:MM)"));
        var departure = new TextBox { Text = row.Departure, MaxLength = 5, MinHeight = 36, Margin = new(0,4,0,10) }; panel.Children.Add(departure);
        var message = Text(""); panel.Children.Add(message);
        var dialog = new Window { Title = "Atur batas absensi piket", Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), Content = panel };
        var busy = false;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal }; panel.Children.Add(buttons);
        // When reset is true, validation is skipped and empty strings are sent for both times
        // instead of the typed values.
        async Task SaveAsync(bool reset)
        {
            if (busy) return;
            // Both fields must be zero-padded 24-hour HH:MM, so ordinal string order matches time
            // order. For example, arrival 07:30 with departure 15:00 passes, while 15:00 with
            // 07:30, or two equal times, is rejected.
            if (!reset && (!Regex.IsMatch(arrival.Text, @"^([01]\d|2[0-3]):[0-5]\d$") || !Regex.IsMatch(departure.Text, @"^([01]\d|2[0-3]):[0-5]\d$") || string.CompareOrdinal(departure.Text, arrival.Text) <= 0)) { message.Text = "Isi jam 24 jam JJ:MM. Pulang harus setelah datang."; return; }
            // Setting busy and disabling the inputs stops a second click. Through the Closing
            // handler it also stops the window from being closed while the call runs.
            busy = true; buttons.IsEnabled = false; arrival.IsEnabled = false; departure.IsEnabled = false;
            try
            {
                await Service.NativeRpcAsync("save_teacher_duty_date_time", new { session_id = CalendarId, teacher_id = row.TeacherId, target_date = row.Date.ToString("yyyy-MM-dd"), arrival_time = reset ? "" : arrival.Text, departure_time = reset ? "" : departure.Text });
                // Refresh is awaited inside the try block, so if the refresh throws, the dialog
                // stays open and shows that error.
                if (Refresh is not null) await Refresh();
                // busy is cleared before DialogResult is set, because setting it closes the window
                // and the Closing handler would otherwise cancel that close.
                busy = false;
                dialog.DialogResult = true;
            }
            catch (Exception ex) { message.Text = ex.Message; busy = false; buttons.IsEnabled = true; arrival.IsEnabled = true; departure.IsEnabled = true; }
        }
        var save = new Button { Content = "Simpan", Style = TryFindResource("ButtonPrimary") as Style }; save.Click += async (_, _) => await SaveAsync(false); buttons.Children.Add(save);
        // This button is enabled only when the limit is marked as manual.
        var auto = new Button { Content = "Ikuti umum", IsEnabled = row.IsManual, Margin = new(8,0,0,0), Style = TryFindResource("ButtonOutline") as Style }; auto.Click += async (_, _) => await SaveAsync(true); buttons.Children.Add(auto);
        dialog.Closing += (_, e) => { if (busy) e.Cancel = true; };
        // ShowDialog blocks here until the window closes, while the button handlers run on the
        // dispatcher in the meantime.
        dialog.ShowDialog();
        await Task.CompletedTask;
    }
}
