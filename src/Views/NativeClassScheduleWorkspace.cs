/*
 * A WPF control for managing one class's weekly lesson schedule: it lists the saved lessons in a
 * grid, edits or adds one through a form, deletes one, and opens a print preview. InitializeAsync
 * fetches the class list, fills in any missing grade levels with a second read, sorts the classes
 * and then loads the first one; LoadSelectedAsync fetches that class's subject choices and lessons
 * and resets the form. Each network action runs through RunAsync, which drops calls made while one
 * is running, disables the whole view and shows any exception text in the status line. Two flags
 * coordinate the event handlers: `_updatingControls` silences them during programmatic changes,
 * and `_dirty` marks user edits so ConfirmDiscard can ask before anything throws them away.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using SolleDex.Services;

namespace SolleDex.Views;

internal sealed class NativeClassScheduleWorkspace : UserControl
{
    /// <summary>
    /// Supplies both the JSON schedule endpoint and the session's direct table reads used in
    /// InitializeAsync.
    /// </summary>
    private readonly NativeApiService _api;
    private readonly StackPanel _root = new();
    private readonly ComboBox _classes = new() { MinHeight = 42, MinWidth = 260, MaxWidth = 440, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _subject = new() { MinHeight = 42 };
    /// <summary>
    /// Holds plain strings: SaveAsync sends the selected string as the day, and Edit selects by
    /// matching lesson.Day against these values.
    /// </summary>
    private readonly ComboBox _day = new() { MinHeight = 42, ItemsSource = new[] { "senin", "selasa", "rabu", "kamis", "jumat", "sabtu", "minggu" } };
    /// <summary>
    /// ResetForm restores these same defaults for the start and end times.
    /// </summary>
    private readonly TextBox _start = new() { Text = "07:30", MinHeight = 42, Padding = new Thickness(10) };
    private readonly TextBox _end = new() { Text = "08:10", MinHeight = 42, Padding = new Thickness(10) };
    private readonly TextBlock _status = NativeUi.Text("");
    private readonly TextBlock _count = NativeUi.Text("");
    private readonly TextBlock _formTitle = NativeUi.Text("Tambah jadwal", 18);
    private readonly TextBlock _empty = NativeUi.Text("Belum ada jadwal di kelas ini. Tambahkan mapel melalui form jadwal.");
    private readonly DataGrid _grid;
    private readonly Grid _layout = new();
    private readonly Border _tableCard;
    private readonly Border _formCard;
    private readonly Button _save;
    private readonly Button _delete;
    private readonly Button _preview;
    /// <summary>
    /// Subject and teacher choices for the loaded class; while it is empty, Save stays disabled.
    /// </summary>
    private IReadOnlyList<NativeChoice> _subjects = Array.Empty<NativeChoice>();
    /// <summary>
    /// Replaced on each load and bound to the grid; the preview receives a copy of it.
    /// </summary>
    private List<ClassScheduleLesson> _lessons = new();
    /// <summary>
    /// The class whose data is on screen. It is null during a load and after a failed one, and the
    /// class combo is reset to it when the user declines to discard edits.
    /// </summary>
    private NativeChoice? _loadedRoom;
    /// <summary>
    /// The lesson shown in the form, or null when the form adds a new lesson; its Id and Version go
    /// into save and delete payloads.
    /// </summary>
    private ClassScheduleLesson? _editing;
    private bool _busy;
    private bool _updatingControls;
    private bool _dirty;
    /// <summary>
    /// The last applied layout mode, so LayoutCards runs only when the width crosses the threshold.
    /// </summary>
    private bool _wide;

    public NativeClassScheduleWorkspace(NativeApiService api)
    {
        _api = api;
        Content = _root;
        _root.Children.Add(NativeUi.Text("Atur jadwal mingguan, lalu buka pratinjau per kelas untuk menyimpan gambar atau mencetaknya."));

        var toolbar = new WrapPanel { Margin = new Thickness(0, 10, 0, 18) };
        var classHost = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        classHost.Children.Add(NativeUi.Text("Kelas"));
        classHost.Children.Add(_classes);
        toolbar.Children.Add(classHost);
        _preview = NativeUi.Button("Pratinjau & cetak", () =>
        {
            // SetButtons already disables the button in this case; this guard also covers a click
            // that arrives anyway.
            if (_loadedRoom is null || _lessons.Count == 0) return Task.CompletedTask;
            // The preview reads `_lessons` from the last load, so values still sitting in the form
            // are not part of it.
            if (_dirty) _status.Text = "Pratinjau memakai jadwal yang sudah tersimpan. Simpan isian yang sedang diedit untuk menyertakannya.";
            // The school-year name comes from the class's "year" object and is empty when that
            // object is absent; ToArray gives the window its own array.
            var preview = new ClassSchedulePreviewWindow(
                _loadedRoom.Label,
                (string?)(_loadedRoom.Data["year"] as JObject)?["name"] ?? "",
                _lessons.ToArray());
            var owner = Application.Current.MainWindow;
            // WPF throws when Owner is set to a window that has not been shown, hence the
            // visibility check.
            if (owner != null && owner.IsVisible) preview.Owner = owner;
            preview.ShowDialog();
            return Task.CompletedTask;
        }, true);
        _preview.VerticalAlignment = VerticalAlignment.Bottom;
        toolbar.Children.Add(_preview);
        var reload = NativeUi.Button("Muat ulang", async () =>
        {
            if (ConfirmDiscard()) await RunAsync(LoadSelectedAsync);
        });
        reload.VerticalAlignment = VerticalAlignment.Bottom;
        toolbar.Children.Add(reload);
        _root.Children.Add(toolbar);
        _root.Children.Add(_count);

        _grid = NativeUi.Grid(new[] { NativeUi.Column("Hari", nameof(ClassScheduleLesson.DayLabel), 78),
            NativeUi.Column("Mata pelajaran", nameof(ClassScheduleLesson.Subject), 210), NativeUi.Column("Guru", nameof(ClassScheduleLesson.Teacher), 190),
            NativeUi.Column("Mulai", nameof(ClassScheduleLesson.Start), 80), NativeUi.Column("Selesai", nameof(ClassScheduleLesson.End), 80) }, 440);
        var wrap = new Style(typeof(TextBlock));
        wrap.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        wrap.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
        foreach (var column in _grid.Columns.OfType<DataGridTextColumn>())
        {
            column.ElementStyle = wrap;
        }
        // NaN lets rows grow to fit wrapped text, while MinRowHeight keeps each row at least 48
        // high.
        _grid.RowHeight = double.NaN;
        _grid.MinRowHeight = 48;
        // Derives from the DashGridCell resource and only widens the cell padding; FindResource
        // throws if that key cannot be found.
        var dashboardCell = new Style(typeof(DataGridCell), (Style)FindResource("DashGridCell"));
        dashboardCell.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 10, 12, 10)));
        _grid.CellStyle = dashboardCell;
        AutomationProperties.SetName(_classes, "Kelas jadwal");
        _grid.MinHeight = 160;
        _grid.EnableRowVirtualization = true;
        _grid.SelectionMode = DataGridSelectionMode.Single;
        _grid.SetValue(AutomationProperties.NameProperty, "Jadwal mapel tersimpan");
        var tablePanel = new StackPanel();
        tablePanel.Children.Add(NativeUi.Text("Jadwal tersimpan", 18));
        tablePanel.Children.Add(NativeUi.Text("Pilih baris untuk mengubah jadwal. Semua jam memakai format 24 jam (WITA).", 12));
        tablePanel.Children.Add(_grid);
        tablePanel.Children.Add(_empty);
        _tableCard = Card(tablePanel);

        var form = new StackPanel();
        _formTitle.FontWeight = FontWeights.SemiBold;
        form.Children.Add(_formTitle);
        Field(form, "Mata pelajaran dan guru", _subject);
        Field(form, "Hari", _day);
        var times = new UniformGrid { Columns = 2 };
        var start = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        var end = new StackPanel();
        Field(start, "Jam mulai (24 jam)", _start);
        Field(end, "Jam selesai (24 jam)", _end);
        times.Children.Add(start);
        times.Children.Add(end);
        form.Children.Add(times);
        form.Children.Add(NativeUi.Text("Contoh: 07:30 sampai 08:10. Guru mengikuti penugasan mapel pada kelas ini.", 12));
        var actions = new WrapPanel();
        _save = NativeUi.Button("Simpan jadwal", () => RunAsync(SaveAsync), true);
        actions.Children.Add(_save);
        actions.Children.Add(NativeUi.Button("Jadwal baru", () => { if (ConfirmDiscard()) ResetForm(); return Task.CompletedTask; }));
        form.Children.Add(actions);
        _delete = NativeUi.Button("Hapus jadwal", () => RunAsync(DeleteAsync));
        _delete.Foreground = Paint("#9D342E");
        form.Children.Add(_delete);
        _formCard = Card(form);

        _layout.Children.Add(_tableCard);
        _layout.Children.Add(_formCard);
        _root.Children.Add(_layout);
        _root.Children.Add(_status);

        _classes.SelectionChanged += async (_, _) =>
        {
            if (_updatingControls || _busy) return;
            if (!ConfirmDiscard())
            {
                // Putting the old class back in the list fires SelectionChanged again. `_updatingControls`
                // makes that second call return at once, so it neither prompts nor reloads.
                _updatingControls = true; _classes.SelectedItem = _loadedRoom; _updatingControls = false; return;
            }
            await RunAsync(LoadSelectedAsync);
        };
        // Selecting a row loads it into the form. If the user keeps their edits, the selection
        // returns to `_editing`, and a null `_editing` clears it.
        _grid.SelectionChanged += (_, _) =>
        {
            // ResetForm's UnselectAll also raises this event with no selected item, and the
            // pattern check ignores it.
            if (_updatingControls || _busy || _grid.SelectedItem is not ClassScheduleLesson lesson) return;
            if (!ConfirmDiscard()) { _updatingControls = true; _grid.SelectedItem = _editing; _updatingControls = false; return; }
            Edit(lesson);
        };
        // Only changes made by the user mark the form dirty. ResetForm and Edit fill these
        // controls while `_updatingControls` is true.
        _subject.SelectionChanged += (_, _) => { if (!_updatingControls) _dirty = true; };
        _day.SelectionChanged += (_, _) => { if (!_updatingControls) _dirty = true; };
        _start.TextChanged += (_, _) => { if (!_updatingControls) _dirty = true; };
        _end.TextChanged += (_, _) => { if (!_updatingControls) _dirty = true; };
        // At 1080 or more the cards sit side by side; below that they stack.
        SizeChanged += (_, _) => { var wide = ActualWidth >= 1080; if (wide != _wide) { _wide = wide; LayoutCards(); } };
        LayoutCards();
        SetButtons();
    }

    public Task InitializeAsync() => RunAsync(async () =>
    {
        var payload = await _api.JsonAsync("/api/class-schedules");
        // Each class object is deep-cloned so grade_level can be added without changing the
        // fetched payload.
        var rooms = ((payload["classes"] as JArray ?? new JArray()).OfType<JObject>()
            .Select(c => (JObject)c.DeepClone()).ToList());
        // The second read happens only when some class lacks a grade_level property. A class whose
        // id has no matching row stays without one and later sorts last.
        if (rooms.Any(c => c.Property("grade_level") is null))
        {
            var roomLevels = (await _api.Session.NativeReadAllAsync("class_rooms?select=id,grade_level&order=id"))
                .OfType<JObject>().ToDictionary(c => (string?)c["id"] ?? "");
            foreach (var room in rooms.Where(c => c.Property("grade_level") is null))
            {
                if (roomLevels.TryGetValue((string?)room["id"] ?? "", out var source))
                    room["grade_level"] = source["grade_level"]?.DeepClone();
            }
        }
        // Classes sort by level first, then by name using the id-ID culture with case ignored.
        var rows = rooms.OrderBy(ClassLevel)
            .ThenBy(c => (string?)c["name"], StringComparer.Create(CultureInfo.GetCultureInfo("id-ID"), true))
            .Select(c => new NativeChoice((string?)c["id"] ?? "", ClassLabel(c), c)).ToList();
        // The first class is selected while `_updatingControls` is on, so the SelectionChanged handler does
        // not start a second load. The load is triggered explicitly on the next line.
        _updatingControls = true; _classes.ItemsSource = rows;
        if (rows.Count > 0) _classes.SelectedIndex = 0;
        _updatingControls = false;
        await LoadSelectedAsync();
    });

    /// <summary>
    /// Strips a leading "level", "kelas" or "tingkat" word, in any case, and parses the rest:
    /// "Kelas 3" gives 3, while "7", "A" or an empty value gives int.MaxValue, which sorts after
    /// every real level.
    /// </summary>
    private static int ClassLevel(JObject room) =>
        int.TryParse(Regex.Replace(((string?)room["grade_level"] ?? "").Trim(), "^(level|kelas|tingkat)\\s+", "", RegexOptions.IgnoreCase), out var level) && level is >= 1 and <= 6
            ? level : int.MaxValue;

    private static string ClassLabel(JObject room)
    {
        var level = ClassLevel(room);
        // For example, grade "tingkat 2" and name "2B" give "Level 2 — 2B"; an unparsed grade
        // gives "Level belum ditetapkan — 2B".
        return (level <= 6 ? $"Level {level}" : "Level belum ditetapkan") + " — " + ((string?)room["name"] ?? "Kelas");
    }

    /// <summary>
    /// State is cleared and the buttons disabled before the fetch, so a failed request leaves an
    /// empty view with `_loadedRoom` null instead of the previous class's data.
    /// </summary>
    private async Task LoadSelectedAsync()
    {
        _loadedRoom = null;
        _lessons.Clear();
        _grid.ItemsSource = null;
        _subjects = Array.Empty<NativeChoice>();
        _subject.ItemsSource = null;
        SetButtons();
        var room = _classes.SelectedItem as NativeChoice;
        if (room is null) { _status.Text = "Belum ada kelas yang dapat dikelola."; return; }
        var payload = await _api.JsonAsync("/api/class-schedules?" + NativeApiService.Query(("classId", room.Id)));
        // Set only after the fetch returns, so Save and Preview never target a class whose data
        // did not arrive.
        _loadedRoom = room;
        // Each label reads "subject name · teacher full name", with a fallback text when there is
        // no teacher object.
        _subjects = NativeChoice.From(payload["subjects"], s => $"{(s["subject"] as JObject)?["name"]} · {(s["teacher"] as JObject)?["full_name"] ?? "Belum ada guru"}");
        _lessons = ((payload["schedules"] as JArray ?? new JArray()).OfType<JObject>()
            .Select(ClassScheduleLesson.From).ToList());
        // The guard keeps the new subject items from marking the form dirty.
        _updatingControls = true;
        _subject.ItemsSource = _subjects;
        _grid.ItemsSource = _lessons;
        _updatingControls = false;
        _count.Text = $"{room.Label} · {_lessons.Count} jadwal · {(string?)(room.Data["year"] as JObject)?["name"] ?? "Tahun ajaran belum tersedia"}";
        _empty.Visibility = _lessons.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Clears `_editing` and selects the first subject, so the form starts in add mode after
        // every load.
        ResetForm();
        _status.Text = _subjects.Count == 0 ? "Mapel belum ditugaskan pada kelas ini. Atur mapel kelas terlebih dahulu." : "Jadwal siap dikelola.";
    }

    private void ResetForm()
    {
        // Every control is filled while `_updatingControls` is on, so the form ends up clean with
        // `_dirty` false.
        _updatingControls = true; _editing = null; _grid.UnselectAll();
        _subject.SelectedIndex = _subjects.Count > 0 ? 0 : -1;
        _day.SelectedIndex = 0; _start.Text = "07:30"; _end.Text = "08:10";
        _formTitle.Text = "Tambah jadwal"; _save.Content = "Simpan jadwal"; _dirty = false; _updatingControls = false;
        SetButtons();
    }

    private void Edit(ClassScheduleLesson lesson)
    {
        _updatingControls = true; _editing = lesson;
        // A choice matches only when both subject_id and teacher_id agree with the lesson. If no
        // choice matches, the subject is left empty and SaveAsync rejects the form until one is
        // chosen.
        _subject.SelectedItem = _subjects.FirstOrDefault(s => (string?)s.Data["subject_id"] == lesson.SubjectId && (string?)s.Data["teacher_id"] == lesson.TeacherId);
        _day.SelectedItem = lesson.Day; _start.Text = lesson.Start; _end.Text = lesson.End;
        _formTitle.Text = "Ubah jadwal"; _save.Content = "Simpan perubahan"; _dirty = false; _updatingControls = false;
        SetButtons();
    }

    private async Task SaveAsync()
    {
        // These exceptions reach RunAsync, which shows their message in the status line.
        if (_loadedRoom is null || _subject.SelectedItem is not NativeChoice subject || _day.SelectedItem is not string day)
            throw new InvalidOperationException("Pilih kelas, mata pelajaran, dan hari.");
        // Both times must parse as HH:mm, and the end must come after the start: 07:30 to 08:10
        // passes, while 08:10 to 08:10, or a range crossing midnight, is rejected.
        if (!TimeOnly.TryParseExact(_start.Text.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
            || !TimeOnly.TryParseExact(_end.Text.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end) || end <= start)
            throw new InvalidOperationException("Gunakan jam 24 jam (contoh 07:30). Jam selesai harus setelah jam mulai.");
        // The times are re-serialized as HH:mm, so surrounding spaces typed by the user never
        // reach the request.
        var payload = new JObject { ["operation"] = "save", ["classId"] = _loadedRoom.Id, ["classSubjectId"] = subject.Id, ["day"] = day,
            ["start"] = start.ToString("HH:mm", CultureInfo.InvariantCulture), ["end"] = end.ToString("HH:mm", CultureInfo.InvariantCulture) };
        // In edit mode the request names the existing row and carries the version the form was
        // loaded with.
        if (_editing is not null)
        {
            payload["id"] = _editing.Id;
            payload["expectedUpdatedAt"] = _editing.Version;
        }
        await _api.JsonAsync("/api/class-schedules", payload);
        // The status is set after the reload because LoadSelectedAsync writes its own message.
        _dirty = false; await LoadSelectedAsync(); _status.Text = "Jadwal tersimpan. Pratinjau dan cetak sudah menggunakan data terbaru.";
    }

    private async Task DeleteAsync()
    {
        // Only an existing lesson, loaded into the form through the grid, can be deleted.
        if (_loadedRoom is null || _editing is null) return;
        if (!NativeUi.Confirm("Hapus jadwal mapel yang dipilih?", "Konfirmasi")) return;
        await _api.JsonAsync("/api/class-schedules", new { operation = "delete", id = _editing.Id, classId = _loadedRoom.Id, expectedUpdatedAt = _editing.Version });
        _dirty = false; await LoadSelectedAsync(); _status.Text = "Jadwal dihapus.";
    }

    /// <summary>
    /// True when there are no unsaved edits or the user agrees to drop them.
    /// </summary>
    private bool ConfirmDiscard() => !_dirty || NativeUi.Confirm("Ada isian jadwal yang belum disimpan. Abaikan perubahan dan lanjutkan?", "Konfirmasi");

    /// <summary>
    /// A call made while another action runs is ignored, not queued. On success only the status
    /// colour is set and the action's own text stays; on failure the exception message replaces it.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (_busy) return;
        // Disabling `_root` blocks every input in the view until the action ends.
        _busy = true; _root.IsEnabled = false;
        try { await action(); _status.Foreground = Paint("#365C46"); }
        catch (Exception ex) { _status.Text = ex.Message; _status.Foreground = Paint("#A1342E"); }
        finally { _busy = false; _root.IsEnabled = true; SetButtons(); }
    }

    private void SetButtons()
    {
        // Preview needs loaded lessons, Save needs subject choices, and Delete needs a lesson in
        // edit mode; all three stay off while busy.
        _preview.IsEnabled = !_busy && _loadedRoom is not null && _lessons.Count > 0;
        _save.IsEnabled = !_busy && _loadedRoom is not null && _subjects.Count > 0;
        _delete.IsEnabled = !_busy && _editing is not null;
    }

    /// <summary>
    /// In wide mode the form takes a fixed 340-wide second column; otherwise it moves to a second
    /// auto-height row below the table, which stays in row 0 and column 0.
    /// </summary>
    private void LayoutCards()
    {
        _layout.ColumnDefinitions.Clear(); _layout.RowDefinitions.Clear();
        _layout.ColumnDefinitions.Add(new ColumnDefinition());
        if (_wide) _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        else { _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
        Grid.SetRow(_formCard, _wide ? 0 : 1); Grid.SetColumn(_formCard, _wide ? 1 : 0);
        // The gap sits on the form's left side when the cards are side by side and on its top when
        // they are stacked.
        _formCard.Margin = new Thickness(_wide ? 18 : 0, _wide ? 0 : 16, 0, 0);
    }

    /// <summary>
    /// The visible label also becomes the input's automation name.
    /// </summary>
    private static void Field(Panel panel, string label, Control input)
    {
        panel.Children.Add(NativeUi.Text(label, 13));
        input.Margin = new Thickness(0, 0, 0, 12);
        AutomationProperties.SetName(input, label);
        panel.Children.Add(input);
    }

    private static Border Card(UIElement content) => new() { Child = content, Background = Brushes.White, BorderBrush = Paint("#DCE3D8"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(20) };
    /// <summary>
    /// Parses a colour string into a new brush; ColorConverter throws on text it cannot read.
    /// </summary>
    private static Brush Paint(string value) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
}
