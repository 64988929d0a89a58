/*
 * Builds, in code only, a form and list for leave (cuti) periods that cover a date range. In
 * Manual mode a staff member picks a teacher or staff member and marks leave directly, and can
 * approve, reject or cancel listed periods. Otherwise the signed-in user submits a request and
 * sees only their own periods. The service comes from whichever attendance view model is the
 * DataContext, and Bind builds the controls once. LoadAsync reads the periods and RenderRows
 * redraws them, and a 5-second timer re-polls while the view is visible. After a submit or review,
 * both this list and the parent view model are refreshed.
 */
namespace SolleDex.Views;

using SolleDex.ViewModels;
using SolleDex.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

public sealed class TeacherCutiView : UserControl
{
    /// <summary>
    /// Null until Bind finds a supported view model, and every load, submit and review returns
    /// early while it is null.
    /// </summary>
    private SupabaseService? _service;
    private readonly StackPanel _root, _list;
    private readonly DatePicker _from, _until;
    private readonly TextBox _note;
    private readonly ComboBox _teacher;
    private readonly TextBlock _message;
    /// <summary>
    /// _busy covers a running RPC and blocks both loads and clicks; _loading stops loads from
    /// overlapping between the timer and the events; _built makes the form get built only once.
    /// </summary>
    private bool _busy, _loading, _built;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Bind reads this only once, when it builds the form, so it must be set before loading;
    /// RenderRows, LoadAsync and SubmitAsync read it on every call.
    /// </summary>
    public bool Manual { get; set; }

    public TeacherCutiView()
    {
        _root = new() { Margin = new(0, 8, 0, 20) };
        _list = new();
        // Both pickers default to today's date at UTC+8, so 23:30 UTC already counts as the next
        // day.
        _from = new() { SelectedDate = DateTime.UtcNow.AddHours(8).Date };
        _until = new() { SelectedDate = DateTime.UtcNow.AddHours(8).Date };
        _note = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 65, MaxLength = 2000 };
        // SelectedValue yields the participant's Id, and SubmitAsync needs it to be a Guid.
        _teacher = new() { DisplayMemberPath = "FullName", SelectedValuePath = "Id", IsEditable = true, IsTextSearchEnabled = true };
        _message = Text("");
        Content = _root;
        // The first load also fetches the roster, and polling starts only after that load
        // finishes.
        Loaded += async (_, _) => { Bind(); await LoadAsync(true); _timer.Start(); };
        DataContextChanged += async (_, _) => { Bind(); if (IsVisible) await LoadAsync(true); };
        Unloaded += (_, _) => _timer.Stop();
        // Ticks pass false, so they reload only the list and not the roster.
        _timer.Tick += async (_, _) => { if (IsVisible) await LoadAsync(false); };
    }

    private static TextBlock Text(string value, bool bold = false) =>
        new() { Text = value, TextWrapping = TextWrapping.Wrap, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new(0, 4, 0, 7) };
    private void Bind()
    {
        // Any other DataContext leaves _service null, which turns off loading and submitting.
        _service = DataContext switch
        {
            TeacherAttendanceViewModel t => t.CutiService,
            TuAttendanceViewModel tu => tu.CutiService,
            _ => null
        };
        // Bind runs on Loaded and on every DataContext change, so this guard stops duplicate
        // controls from being added.
        if (_built) return;
        _built = true;
        _root.Children.Add(Text(Manual ? "Tandai cuti guru/staf" : "Ajukan cuti", true));
        _root.Children.Add(Text("Cukup satu pengajuan untuk seluruh rentang. Setelah disetujui TU, hari kerja yang sudah berlangsung dihitung hadir dengan keterangan Cuti, tanpa tap finger. Hari libur tidak menambah kehadiran.", false));
        if (Manual) { _root.Children.Add(Text("Guru atau staf", false)); _root.Children.Add(_teacher); }
        _root.Children.Add(Text("Mulai cuti", false)); _root.Children.Add(_from);
        _root.Children.Add(Text("Sampai tanggal (termasuk)", false)); _root.Children.Add(_until);
        _root.Children.Add(Text("Alasan cuti", false)); _root.Children.Add(_note);
        _root.Children.Add(Button(Manual ? "Tandai cuti langsung" : "Ajukan cuti ke TU", async () => await SubmitAsync()));
        _root.Children.Add(_message); _root.Children.Add(_list);
    }

    private Button Button(string label, Func<Task> action)
    {
        var b = new Button { Content = label, Style = TryFindResource("ButtonOutline") as Style, Margin = new(0, 6, 8, 6), HorizontalAlignment = HorizontalAlignment.Left };
        // Clicks made while _busy is set are ignored, and an exception from the action is shown in
        // the message line instead of being thrown.
        b.Click += async (_, _) => { if (!_busy) try { await action(); } catch (Exception ex) { _message.Text = ex.Message; } };
        return b;
    }

    private async Task LoadAsync(bool roster)
    {
        // A skipped poll just waits for the next tick.
        if (_service is null || _busy || _loading) return;
        _loading = true;
        try
        {
            // Replacing ItemsSource clears the selection, so the earlier value is saved and then
            // restored by Id.
            if (Manual && roster) { var selected = _teacher.SelectedValue; _teacher.ItemsSource = await _service.GetActiveAttendanceParticipantsAsync(); _teacher.SelectedValue = selected; }
            var filter = Manual ? "" : "&teacher_id=eq." + _service.CurrentUser?.Id;
            // The query embeds the teacher's full_name from profiles through teacher_id, sorts by
            // newest start date and caps the result at 100 rows.
            var rows = await _service.NativeReadAsync("teacher_cuti_periods?select=id,teacher_id,starts_on,ends_on,note,status,teacher:profiles!teacher_id(full_name)&order=starts_on.desc&limit=100" + filter);
            RenderRows(rows);
        }
        catch (Exception ex) { _message.Text = ex.Message; }
        finally { _loading = false; }
    }

    private void RenderRows(JArray rows)
    {
        // The whole list is rebuilt on each load.
        _list.Children.Clear();
        if (rows.Count == 0) _list.Children.Add(Text("Belum ada periode cuti.", false));
        foreach (JToken row in rows)
        {
            var id = (string?)row["id"] ?? ""; var status = (string?)row["status"] ?? "";
            var panel = new StackPanel { Margin = new(0, 10, 0, 10) };
            panel.Children.Add(Text((Manual ? (string?)row["teacher"]?["full_name"] + " · " : "") + (string?)row["starts_on"] + " – " + (string?)row["ends_on"], true));
            panel.Children.Add(Text("Cuti · " + (string?)row["note"], false));
            // Known status codes get labels, and any other value is shown as it is.
            panel.Children.Add(Text(status switch { "menunggu" => "Menunggu TU", "disetujui" => "Disetujui · dihitung hadir (Cuti)", "ditolak" => "Ditolak", "dibatalkan" => "Dibatalkan", _ => status }, false));
            if (Manual)
            {
                var actions = new WrapPanel();
                // "menunggu" rows get approve, reject and cancel, "disetujui" rows get only
                // cancel, and other statuses get no actions.
                if (status == "menunggu") { actions.Children.Add(Button("Setujui rentang", () => ReviewAsync(id, "approve"))); actions.Children.Add(Button("Tolak", () => ReviewAsync(id, "reject"))); }
                if (status is "menunggu" or "disetujui") actions.Children.Add(Button("Batalkan cuti", () => ReviewAsync(id, "cancel")));
                panel.Children.Add(actions);
            }
            _list.Children.Add(new Border { Child = panel, BorderBrush = Brushes.LightGray, BorderThickness = new(0, 0, 0, 1) });
        }
    }
    private async Task SubmitAsync()
    {
        if (_service is null) return;
        // The end date may equal the start date, which makes a one-day period, and the note needs
        // at least 3 characters after trimming.
        if (_from.SelectedDate is not DateTime from || _until.SelectedDate is not DateTime until || until < from || _note.Text.Trim().Length < 3) { _message.Text = "Isi rentang tanggal dan alasan cuti yang valid."; return; }
        // If the picker's value is not a Guid, target is null and the user is asked to choose
        // someone.
        var target = Manual ? _teacher.SelectedValue as Guid? : _service.CurrentUser?.Id;
        if (target is null) { _message.Text = "Pilih guru/staf."; return; }
        if (Manual && MessageBox.Show("Tandai seluruh rentang cuti? Hari kerja dihitung hadir dengan keterangan Cuti.", "Konfirmasi cuti", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // _busy is set only after validation and confirmation, and it is cleared before the
        // reload, because LoadAsync returns while _busy is set.
        _busy = true;
        // The note is cleared only when the RPC succeeds. The dates are sent as yyyy-MM-dd, and
        // the Manual flag is sent as manualBypass.
        try { await _service.NativeRpcAsync("request_teacher_cuti", new { target, start = from.ToString("yyyy-MM-dd"), end = until.ToString("yyyy-MM-dd"), note = _note.Text.Trim(), manualBypass = Manual }); _note.Clear(); _message.Text = Manual ? "Rentang cuti ditandai; dihitung hadir pada hari kerja." : "Pengajuan cuti terkirim sekali untuk seluruh rentang. Menunggu TU."; }
        finally { _busy = false; }
        // If the RPC throws, the exception reaches the Button handler and these refreshes are
        // skipped.
        await LoadAsync(false); await RefreshParentAsync();
    }
    private async Task ReviewAsync(string id, string action)
    {
        if (_service is null) return;
        // Only cancelling asks for confirmation, and approve and reject go straight through.
        if (action == "cancel" && MessageBox.Show("Batalkan seluruh periode cuti? Rekap kembali mengikuti catatan absensi asli dan dapat berubah.", "Batalkan cuti", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _busy = true;
        try { await _service.NativeRpcAsync("review_teacher_cuti", new { id, action }); _message.Text = "Status cuti tersimpan."; }
        finally { _busy = false; }
        await LoadAsync(false); await RefreshParentAsync();
    }
    private async Task RefreshParentAsync()
    {
        // For TU, both the attendance data and the teacher recap are polled, so the approved leave
        // shows in both.
        if (DataContext is TeacherAttendanceViewModel vm) await vm.RefreshCommand.ExecuteAsync(null);
        else if (DataContext is TuAttendanceViewModel tu) { await tu.PollRefreshAsync(); await tu.PollTeacherRecapAsync(); }
    }
}
