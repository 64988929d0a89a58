/*
 * Builds a code-only window that sends copies of one assessment to other teachers. On load it asks
 * the service for sharing data, lists the teachers who already hold a copy, and makes one checkbox
 * for each remaining teacher, filtered live by the search box. Every async action runs through
 * Run, which sets the shared _busy flag, disables the controls and shows any exception in the
 * status text. _ready and _checks then decide what is enabled again. Saving sends the checked
 * teacher ids and then reloads, so the recipients move into the already-shared list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolleDex.Services;
using Newtonsoft.Json.Linq;

namespace SolleDex.Views.Dialogs;

public sealed class AssessmentShareDialog : Window
{
    private readonly SupabaseService _service;
    private readonly Guid _id;
    private readonly StackPanel _list = new();
    private readonly StackPanel _existing = new();
    private readonly TextBox _search = new();
    private readonly TextBlock _message = NativeUi.Text(string.Empty, 14);
    /// <summary>
    /// Maps each offered teacher id to its checkbox. It is rebuilt on every load, and its checked
    /// keys are what save sends.
    /// </summary>
    private readonly Dictionary<Guid, CheckBox> _checks = [];
    private readonly Button _save;
    private readonly Button _reload;
    /// <summary>
    /// True while Run is executing an action. It blocks a second action and cancels closing.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only at the end of a successful LoadAsync, so a failed load leaves the list and the save
    /// button disabled.
    /// </summary>
    private bool _ready;

    public AssessmentShareDialog(SupabaseService service, Guid id, string title)
    {
        _service = service; _id = id; Title = "Bagikan Asesmen"; Width = 680; Height = 740; MinWidth = 480; MinHeight = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = NativeUi.Panel(); root.Margin = new Thickness(24);
        root.Children.Add(NativeUi.Text("Bagikan asesmen", 24)); root.Children.Add(NativeUi.Text(title, 16));
        root.Children.Add(NativeUi.Text("Setiap guru mendapat salinan nonaktif miliknya sendiri beserta soal dan bacaan. Penerima memilih kelas lalu mengaktifkannya. Perubahan salinan tidak mengubah asesmen asli. Jawaban dan nilai siswa tidak disalin.", 14)); root.Children.Add(_message);
        _reload = NativeUi.Button("Muat ulang daftar guru", () => Run(LoadAsync)); root.Children.Add(_reload);
        root.Children.Add(NativeUi.Text("Sudah dibagikan", 16)); root.Children.Add(_existing);
        root.Children.Add(NativeUi.Text("Cari guru", 14)); _search.MinHeight = 40; root.Children.Add(_search); _search.TextChanged += (_, _) => Filter();
        root.Children.Add(new ScrollViewer { Content = _list, MinHeight = 120, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _save = NativeUi.Button("Kirim salinan ke guru terpilih", () => Run(async () =>
        {
            var teachers = _checks.Where(c => c.Value.IsChecked == true).Select(c => c.Key).ToArray();
            // Throwing here lets Run show this text in _message without calling the service.
            if (teachers.Length == 0) throw new InvalidOperationException("Pilih minimal satu guru.");
            // The success text is set after the reload so that Run's default hint does not replace
            // it.
            await _service.ShareAssessmentAsync(_id, teachers, "edit"); await LoadAsync(); _message.Text = "Salinan berhasil dibuat dan menjadi milik guru penerima.";
        }), true);
        // Starts disabled; only Run's finally block turns it on, once a load has succeeded and
        // offered at least one teacher.
        _save.IsEnabled = false;
        root.Children.Add(_save); root.Children.Add(NativeUi.Button("Tutup", () => { Close(); return Task.CompletedTask; }));
        Content = NativeUi.Body(root);
        Loaded += async (_, _) => await Run(LoadAsync);
        // Keeps the window open while a request is in flight.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
    }

    private async Task Run(Func<Task> action)
    {
        // A second click during a running action is ignored rather than queued.
        if (_busy) return;
        _busy = true; _reload.IsEnabled = false; _save.IsEnabled = false; _list.IsEnabled = _existing.IsEnabled = false; _message.Text = "Memproses…";
        // The default hint replaces only the placeholder, so a message set by the action is kept.
        // In finally, reload always comes back, but save needs _ready and at least one checkbox.
        try { await action(); if (_message.Text == "Memproses…") _message.Text = "Pilih guru yang akan menerima salinan."; }
        catch (Exception ex) { _message.Text = ex.Message; }
        finally { _busy = false; _reload.IsEnabled = true; _save.IsEnabled = _ready && _checks.Count > 0; _list.IsEnabled = _ready; _existing.IsEnabled = _ready; }
    }

    private async Task LoadAsync()
    {
        // Cleared before the service call, so if the call throws, Run leaves the lists disabled.
        _ready = false;
        var sharing = await _service.GetAssessmentSharingAsync(_id);
        _checks.Clear(); _list.Children.Clear(); _existing.Children.Clear();
        // A missing or non-array field is treated as empty, and non-object items are skipped.
        var collaborators = (sharing["collaborators"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        foreach (var row in collaborators)
            _existing.Children.Add(NativeUi.Text($"{row["full_name"]} · Salinan milik penerima", 14));
        if (collaborators.Count == 0) _existing.Children.Add(NativeUi.Text("Belum dibagikan ke guru lain.", 14));
        foreach (var teacher in (sharing["teachers"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // A missing or malformed id makes Guid.Parse throw, which aborts the load and shows
            // the error through Run.
            var id = Guid.Parse((string)teacher["id"]);
            // Teachers who already have a copy are skipped by comparing the teacher_id string with
            // the Guid's default string form.
            if (collaborators.Any(r => (string)r["teacher_id"] == id.ToString())) continue;
            var check = new CheckBox { Content = (string)teacher["full_name"] ?? "Guru", MinHeight = 44, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };
            _checks[id] = check; _list.Children.Add(check);
        }
        _ready = true;
        if (_checks.Count == 0) _list.Children.Add(NativeUi.Text("Tidak ada guru aktif lain yang belum menerima salinan.", 14));
        // Applies the current search text to the freshly built checkboxes.
        Filter();
    }

    private void Filter()
    {
        // Case-insensitive substring match on the label. A blank search matches every teacher, and
        // " ani " is trimmed to "ani", which matches both "Ani" and "Daniel".
        foreach (var check in _checks.Values)
            check.Visibility = (check.Content?.ToString() ?? string.Empty).Contains(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;
    }
}
