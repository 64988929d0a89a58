/*
 * Builds the WPF screens for an administration area, choosing one from the view model's Mode
 * string and rebuilding it from server data on every reload. The screens cover activity agendas
 * with their own attendance, school holidays, teacher enrollment review, teacher accounts, the
 * attendance on/off switch, fingerprint machine settings and the user's own profile. Each screen
 * reads tables and calls named procedures through the view model's service, or calls JSON
 * endpoints through the API service. The screen then lays out controls into one shared body panel.
 * Every button that changes data goes through Run, which blocks overlapping actions and reports
 * results or errors in one status line. Most saves end with a call to LoadAsync, which clears the
 * body and redraws the current screen.
 */
#pragma warning disable IDE0009
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.ViewModels;
using Newtonsoft.Json.Linq;

namespace SolleDex.Views;

public sealed class NativeAdminView : ContentControl
{
    public NativeAdminView()
    {
        // A new Workspace is created each time the DataContext becomes a NativeAdminViewModel, so
        // the remembered agenda and holiday year start over with every new view model.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is NativeAdminViewModel vm) Content = new Workspace(vm);
        };
    }

    private sealed class Workspace : UserControl
    {
        /// <summary>
        /// Id of the agenda last shown. It survives LoadAsync, so a reload or a newly created
        /// agenda stays selected.
        /// </summary>
        private string? _agendaId;
        /// <summary>
        /// Year in UTC+8, not local machine time. At 20:00 UTC on the last day of a year, this
        /// already holds the next year.
        /// </summary>
        private int _holidayYear = DateTime.UtcNow.AddHours(8).Year;
        private readonly NativeAdminViewModel _vm;
        private readonly StackPanel _root;
        private readonly StackPanel _body;
        private readonly TextBlock _status;
        /// <summary>
        /// Used for the HTTP JSON endpoints of the enrollment and teacher account screens. Table
        /// reads and procedure calls go through _vm.Service instead.
        /// </summary>
        private readonly NativeApiService _api;
        /// <summary>
        /// Set only by Run, while an action is in progress.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True only for the Admin and Tu roles. When no user is signed in, the pattern fails and
        /// the result is false.
        /// </summary>
        private bool AgendaManager => _vm.Service.CurrentUser?.Role is UserRole.Admin or UserRole.Tu;
        /// <summary>
        /// Turns a server timestamp into UTC+8 text in the id-ID culture, followed by " WITA". A
        /// value ending in "T00:30:00Z" shows as 08:30 on the same day. Null or unparseable input
        /// shows as "—".
        /// </summary>
        private static string ActivityDate(string? value)
        {
            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return "—";
            return date.ToOffset(TimeSpan.FromHours(8)).ToString("dd MMM yyyy HH:mm", new CultureInfo("id-ID")) + " WITA";
        }
        /// <summary>
        /// The attendance window counts as open only when the flag is true, both bounds parse, and
        /// the current time is at or after opens_at and before closes_at. A missing bound makes it
        /// closed.
        /// </summary>
        private static bool ActivityOpen(JObject agenda) =>
            (bool?)agenda["attendance_open"] == true
            && DateTimeOffset.TryParse((string?)agenda["opens_at"], out var opens)
            && DateTimeOffset.TryParse((string?)agenda["closes_at"], out var closes)
            && DateTimeOffset.UtcNow >= opens && DateTimeOffset.UtcNow < closes;
        /// <summary>
        /// Reads user input typed as UTC+8 wall-clock time. Input "… 08:00" becomes 08:00+08:00,
        /// which is 00:00 UTC.
        /// </summary>
        private static DateTimeOffset ActivityTime(string value)
        {
            if (!DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                throw new InvalidOperationException("Isi waktu dengan format yyyy-MM-dd HH:mm (WITA), contoh 2026-11-10 08:00.");
            // The kind is set to Unspecified so the DateTimeOffset constructor accepts the
            // explicit +8 offset with no local-time conversion.
            return new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified), TimeSpan.FromHours(8));
        }
        /// <summary>
        /// Draws the agenda list. Each agenda's detail is redrawn into its own panel, so changing
        /// the selection does not clear the picker.
        /// </summary>
        private async Task ActivityAsync()
        {
            // Admin, Tu, Teacher and Pendamping may open this screen. Any other role, or no user,
            // throws, and Run shows the message.
            if (_vm.Service.CurrentUser?.Role is not (UserRole.Admin or UserRole.Tu or UserRole.Teacher or UserRole.Pendamping)) throw new InvalidOperationException("Menu ini tersedia untuk TU dan guru.");
            _body.Children.Add(NativeUi.Text("Absensi kegiatan terpisah dari absensi harian. Semua waktu menggunakan WITA.", 14));
            _body.Children.Add(NativeUi.Button("Muat ulang agenda", () => Run(LoadAsync)));
            // The create button replaces the whole body with the form. It is not wrapped in Run
            // because it makes no server call.
            if (AgendaManager) _body.Children.Add(NativeUi.Button("Buat agenda", () => { ActivityCreateForm(); return Task.CompletedTask; }, true));
            // Newest start time first, with id breaking ties. The first choice is therefore the
            // most recent agenda.
            var agendas = await _vm.Service.NativeReadAllAsync("activity_agendas?select=*&order=starts_at.desc,id");
            if (agendas.Count == 0) { _body.Children.Add(NativeUi.Text("Belum ada agenda kegiatan.", 14)); return; }
            var choices = NativeChoice.From(agendas, r => $"{(string?)r["title"]} · {ActivityDate((string?)r["starts_at"])}");
            var picker = NativeUi.Combo(_body, "Pilih kegiatan", choices);
            // Restores the remembered agenda, or falls back to the first choice. This happens
            // before SelectionChanged is attached, so it does not start a second load. ShowAgenda
            // is then called directly at the end.
            picker.SelectedItem = choices.FirstOrDefault(c => c.Id == _agendaId) ?? choices[0];
            var detail = new StackPanel(); _body.Children.Add(detail);
            // Records the chosen id, so a later LoadAsync can select the same agenda again.
            async Task ShowAgenda()
            {
                if (picker.SelectedItem is NativeChoice choice) { _agendaId = choice.Id; await ActivityDetailAsync(detail, choice.Data); }
            }
            // User changes of selection run through Run, so they are ignored while another action
            // is busy.
            picker.SelectionChanged += async (_, _) => await Run(ShowAgenda);
            await ShowAgenda();
        }
        /// <summary>
        /// Clears the body and shows a form for a new agenda. Both the save and cancel buttons
        /// return to the list through LoadAsync.
        /// </summary>
        private void ActivityCreateForm()
        {
            _body.Children.Clear();
            _body.Children.Add(NativeUi.Text("Agenda baru", 22));
            _body.Children.Add(NativeUi.Text("Peserta adalah seluruh guru dan guru pendamping aktif saat agenda dibuat. Absensi awalnya tertutup.", 14));
            var title = NativeUi.Input(_body, "Nama kegiatan"); title.MaxLength = 160;
            var kind = NativeUi.Combo(_body, "Jenis kegiatan", ["Rapat", "Upacara", "Imtak", "Lainnya"]); kind.SelectedIndex = 0;
            var time = NativeUi.Input(_body, "Waktu kegiatan (yyyy-MM-dd HH:mm, WITA)", DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            var location = NativeUi.Input(_body, "Lokasi"); location.MaxLength = 240;
            var description = NativeUi.Input(_body, "Keterangan", multi: true); description.MaxLength = 2000;
            _body.Children.Add(NativeUi.Button("Simpan agenda", () => Run(async () =>
            {
                // Only the title is required. An empty time field makes ActivityTime throw its
                // format message instead.
                if (string.IsNullOrWhiteSpace(title.Text)) throw new InvalidOperationException("Nama kegiatan wajib diisi.");
                // The start time is sent in round-trip "O" format with its +08:00 offset. The kind
                // is the chosen combo string.
                var created = await _vm.Service.NativeRpcAsync("create_activity_agenda", new { p_title = title.Text.Trim(), p_kind = kind.SelectedItem?.ToString(), p_starts_at = ActivityTime(time.Text).ToString("O"), p_location = location.Text, p_description = description.Text });
                // The procedure's result is stored as the agenda id, so the reload opens the new
                // agenda. The status is set after LoadAsync, so this message replaces the
                // "Memproses…" marker that Run checks.
                _agendaId = (string?)created; await LoadAsync(); _status.Text = "Agenda berhasil dibuat.";
            }), true));
            _body.Children.Add(NativeUi.Button("Batal", () => Run(LoadAsync)));
        }
        /// <summary>
        /// Draws one agenda's detail into the given panel. Managers get window controls, a recap, a
        /// filterable table, CSV export and manual marking. Other users get their own status and a
        /// check-in button.
        /// </summary>
        private async Task ActivityDetailAsync(StackPanel body, JObject agenda)
        {
            body.Children.Clear();
            var id = (string?)agenda["id"];
            // Attendance rows for this agenda, sorted by teacher name and then id.
            var rows = (await _vm.Service.NativeReadAllAsync($"activity_attendance?select=*&agenda_id=eq.{id}&order=teacher_name,teacher_id")).OfType<JObject>().ToList();
            body.Children.Add(NativeUi.Text((string?)agenda["title"] ?? "Agenda", 22));
            body.Children.Add(NativeUi.Text($"{agenda["kind"]} · {ActivityDate((string?)agenda["starts_at"])} · {agenda["location"]}", 14));
            body.Children.Add(NativeUi.Text((string?)agenda["description"] ?? "", 14));
            var windowStatus = NativeUi.Text("", 14); body.Children.Add(windowStatus);
            // Also called every second by the attendee timer, so the text follows the window
            // opening and closing without a reload.
            void RenderWindow() => windowStatus.Text = ActivityOpen(agenda) ? "Absensi dibuka sampai " + ActivityDate((string?)agenda["closes_at"]) : "Absensi tertutup";
            RenderWindow();
            if (AgendaManager)
            {
                // Closing is immediate. Reopening needs a new deadline from the input below.
                if (ActivityOpen(agenda)) body.Children.Add(NativeUi.Button("Tutup absensi sekarang", () => Run(async () => { await _vm.Service.NativeRpcAsync("set_activity_window", new { p_agenda_id = id, p_open = false }); await LoadAsync(); _status.Text = "Absensi ditutup."; })));
                else
                {
                    // Defaults to 30 minutes from now in UTC+8. ActivityTime checks the format
                    // when the button is pressed.
                    var deadline = NativeUi.Input(body, "Batas akhir absensi (yyyy-MM-dd HH:mm, WITA)", DateTime.UtcNow.AddHours(8).AddMinutes(30).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                    body.Children.Add(NativeUi.Button("Buka absensi", () => Run(async () => { await _vm.Service.NativeRpcAsync("set_activity_window", new { p_agenda_id = id, p_open = true, p_closes_at = ActivityTime(deadline.Text).ToString("O") }); await LoadAsync(); _status.Text = "Absensi dibuka."; }), true));
                }
                body.Children.Add(NativeUi.Text("Rekap peserta", 20));
                // One count per entry in ActivityStatuses, in dictionary order, for example "Belum
                // absen: 3 · Hadir: 5 · Izin: 0 …". Rows whose status matches no key are not
                // counted.
                body.Children.Add(NativeUi.Text(string.Join(" · ", ActivityStatuses.Select(s => $"{s.Value}: {rows.Count(r => (string?)r["status"] == s.Key)}")), 14));
                body.Children.Add(NativeUi.Text("Belum absen tidak otomatis berarti tidak hadir. Tutup absensi sebelum mencatat izin, sakit, atau tidak hadir.", 14));
                var search = NativeUi.Input(body, "Cari nama guru");
                // Index 0 means every status. The other entries are the labels, so the filter
                // compares labels, not codes.
                var filter = NativeUi.Combo(body, "Filter status", ["Semua status", .. ActivityStatuses.Values]); filter.SelectedIndex = 0;
                // Adds label fields to each row object. The grid bindings, the filter and the CSV
                // export all read these same fields. A status code with no label gets an empty
                // label.
                foreach (var row in rows) { row["status_label"] = ActivityStatuses.GetValueOrDefault((string?)row["status"] ?? "", ""); row["time_label"] = ActivityDate((string?)row["checked_at"]); }
                // Single selection, so manual marking always targets exactly one participant.
                var grid = NativeUi.Grid([NativeUi.Column("Guru", "[teacher_name]", 240), NativeUi.Column("Status", "[status_label]", 160), NativeUi.Column("Waktu absen", "[time_label]", 220), NativeUi.Column("Keterangan", "[note]", 260)], 400); grid.SelectionMode = DataGridSelectionMode.Single; body.Children.Add(grid);
                // Rebuilds the grid source from the full row list on each change. A name match
                // ignores case, and a missing name counts as empty text.
                void Filter() => grid.ItemsSource = rows.Where(r => ((string?)r["teacher_name"] ?? "").Contains(search.Text, StringComparison.OrdinalIgnoreCase) && (filter.SelectedIndex == 0 || (string?)r["status_label"] == filter.SelectedItem?.ToString())).ToList();
                // The first direct call fills the grid before any event fires.
                search.TextChanged += (_, _) => Filter(); filter.SelectionChanged += (_, _) => Filter(); Filter();
                // This handler catches errors itself instead of using Run, so it ignores the busy
                // flag and does not disable the body. Q wraps each value in quotes and doubles
                // inner quotes, so a"b becomes "a""b". It adds a leading apostrophe when a value
                // starts with =, +, @, -, tab or CR, so spreadsheet programs do not read it as a
                // formula. The UTF8Encoding(true) argument writes a byte order mark.
                body.Children.Add(NativeUi.Button("Unduh rekap CSV", async () => { try { var d = new Microsoft.Win32.SaveFileDialog { FileName = "rekap-agenda.csv", Filter = "CSV (*.csv)|*.csv" }; if (!d.ShowDialog().GetValueOrDefault()) return; string Q(string v) => "\"" + (v.Length > 0 && "=+@-\t\r".Contains(v[0]) ? "'" : "") + v.Replace("\"", "\"\"") + "\""; await File.WriteAllLinesAsync(d.FileName, new[] { "Agenda,Nama guru,Status,Waktu absen (WITA),Keterangan" }.Concat(rows.Select(r => string.Join(",", new[] { (string?)agenda["title"] ?? "", (string?)r["teacher_name"] ?? "", (string?)r["status_label"] ?? "", (string?)r["time_label"] ?? "", (string?)r["note"] ?? "" }.Select(Q)))), new UTF8Encoding(true)); _status.Text = "Rekap disimpan."; } catch (Exception e) { _status.Text = e.Message; } }));
                // Manual marking is offered only while the window is closed, and its status list
                // leaves out "hadir". Selecting a grid row copies that row's status code and note
                // into the controls. Saving sends the status Key, not its label.
                if (!ActivityOpen(agenda)) { var status = NativeUi.Combo(body, "Status peserta yang dipilih", ActivityStatuses.Where(s => s.Key != "hadir").Cast<object>()); status.DisplayMemberPath = "Value"; status.SelectedValuePath = "Key"; status.SelectedIndex = 0; var note = NativeUi.Input(body, "Keterangan peserta"); note.MaxLength = 1000; grid.SelectionChanged += (_, _) => { if (grid.SelectedItem is JObject row) { status.SelectedValue = (string?)row["status"]; note.Text = (string?)row["note"] ?? ""; } }; body.Children.Add(NativeUi.Button("Simpan keterangan peserta", () => Run(async () => { if (grid.SelectedItem is not JObject row) throw new InvalidOperationException("Pilih peserta di tabel terlebih dahulu."); await _vm.Service.NativeRpcAsync("mark_activity_attendance", new { p_agenda_id = id, p_teacher_id = (string?)row["teacher_id"], p_status = status.SelectedValue?.ToString(), p_note = note.Text }); await LoadAsync(); _status.Text = "Keterangan peserta disimpan."; }))); }
            }
            else
            {
                // For non-managers, the first row read for the agenda is treated as the user's
                // record. With no rows, the status reads as not a participant and check-in stays
                // disabled.
                var mine = rows.FirstOrDefault();
                body.Children.Add(NativeUi.Text("Status Anda: " + ActivityStatuses.GetValueOrDefault((string?)mine?["status"] ?? "", "Tidak termasuk peserta"), 14));
                // The check-in time is shown only when checked_at exists and is not JSON null.
                if (mine?["checked_at"]?.Type is not (null or JTokenType.Null)) body.Children.Add(NativeUi.Text(ActivityDate((string?)mine["checked_at"]), 14));
                body.Children.Add(NativeUi.Text((string?)mine?["note"] ?? "", 14));
                var check = NativeUi.Button("Absen hadir sekarang", () => Run(async () => { await _vm.Service.NativeRpcAsync("check_in_activity", new { p_agenda_id = id }); await LoadAsync(); _status.Text = "Kehadiran Anda berhasil dicatat."; }), true);
                body.Children.Add(check);
                // The button is enabled only while the window is open and the record still has the
                // status "belum_absen".
                void CheckState() { RenderWindow(); check.IsEnabled = ActivityOpen(agenda) && (string?)mine?["status"] == "belum_absen"; }
                CheckState();
                // Ticks once a second so the button turns on or off as the window bounds pass.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                timer.Tick += (_, _) => CheckState();
                // The timer runs only while the button is in the visual tree. Once a reload
                // removes it, Unloaded stops the timer.
                check.Loaded += (_, _) => timer.Start(); check.Unloaded += (_, _) => timer.Stop();
            }
        }
        /// <summary>
        /// Holiday editor, restricted to Admin and Tu. It lists the holidays of _holidayYear and
        /// shares one form for adding and changing them.
        /// </summary>
        private async Task HolidaysAsync()
        {
            if (_vm.Service.CurrentUser?.Role is not (UserRole.Admin or UserRole.Tu)) throw new InvalidOperationException("Menu hari libur tersedia untuk TU.");
            _body.Children.Add(NativeUi.Text("Atur hari libur dan hari besar sekolah. Tanggal libur dikecualikan dari rekap absensi guru dan poin kedisiplinan; riwayat tap tetap tersimpan. Hari Minggu otomatis libur.", 14));
            var yearBar = new WrapPanel(); _body.Children.Add(yearBar);
            // The year buttons change the year and redraw through LoadAsync, inside Run.
            yearBar.Children.Add(NativeUi.Button("Tahun sebelumnya", () => Run(async () => { _holidayYear--; await LoadAsync(); }))); yearBar.Children.Add(NativeUi.Text(_holidayYear.ToString(), 20));
            yearBar.Children.Add(NativeUi.Button("Tahun berikutnya", () => Run(async () => { _holidayYear++; await LoadAsync(); })));
            yearBar.Children.Add(NativeUi.Button("Muat ulang", () => Run(LoadAsync)));
            // Half-open range from 1 January of the year up to 1 January of the next year, so
            // every date in the year is included exactly once.
            var holidays = (await _vm.Service.NativeReadAllAsync($"teacher_attendance_holidays?select=date,name&date=gte.{_holidayYear}-01-01&date=lt.{_holidayYear + 1}-01-01&order=date")).OfType<JObject>().ToList();
            _body.Children.Add(NativeUi.Text("Tambah atau ubah hari libur", 20));
            _body.Children.Add(NativeUi.Text("Pilih tanggal dan isi keterangan. Menyimpan tanggal yang sudah terdaftar akan memperbarui keterangannya.", 14));
            var form = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            _body.Children.Add(form);
            form.Children.Add(NativeUi.Text("Tanggal libur", 14));
            // The picker starts on today's date in UTC+8.
            var date = new DatePicker { SelectedDate = DateTime.UtcNow.AddHours(8).Date, MinHeight = 40, MinWidth = 220 };
            form.Children.Add(date);
            var name = NativeUi.Input(form, "Keterangan libur"); name.MaxLength = 120;
            form.Children.Add(NativeUi.Button("Simpan hari libur", () => Run(async () =>
            {
                if (!date.SelectedDate.HasValue || string.IsNullOrWhiteSpace(name.Text)) throw new InvalidOperationException("Isi tanggal dan keterangan libur.");
                // Per the on-screen hint, saving a date that is already listed replaces its name.
                await _vm.Service.NativeRpcAsync("save_teacher_attendance_holiday", new { p_date = date.SelectedDate.Value.ToString("yyyy-MM-dd"), p_name = name.Text.Trim() });
                // Jumps the list to the saved date's year, so a holiday saved for another year is
                // visible after the reload.
                _holidayYear = date.SelectedDate.Value.Year; await LoadAsync(); _status.Text = "Hari libur tersimpan. Rekap absensi mengikuti kalender terbaru.";
            }), true));
            _body.Children.Add(NativeUi.Text($"Daftar hari libur {_holidayYear} ({holidays.Count})", 20));
            if (holidays.Count == 0) _body.Children.Add(NativeUi.Text("Belum ada tanggal libur khusus pada tahun ini.", 14));
            foreach (var row in holidays)
            {
                var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 12) };
                // Stored dates must be in yyyy-MM-dd form. They are shown as a long id-ID date
                // with the weekday.
                panel.Children.Add(NativeUi.Text(DateTime.ParseExact((string)row["date"]!, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("dddd, dd MMMM yyyy", new CultureInfo("id-ID")), 16));
                panel.Children.Add(NativeUi.Text((string?)row["name"] ?? "", 14));
                var actions = new WrapPanel();
                // Only fills the form. Nothing is saved until "Simpan hari libur" is pressed.
                actions.Children.Add(NativeUi.Button("Ubah keterangan", () => { date.SelectedDate = DateTime.ParseExact((string)row["date"]!, "yyyy-MM-dd", CultureInfo.InvariantCulture); name.Text = (string?)row["name"] ?? ""; name.Focus(); return Task.CompletedTask; }));
                actions.Children.Add(NativeUi.Button("Hapus hari libur", () => Run(async () =>
                {
                    // Cancelling the confirmation returns with no change. Run then replaces its
                    // marker with the generic message.
                    if (!NativeUi.Confirm($"Hapus libur {row["date"]} · {row["name"]}? Perhitungan absensi tanggal ini akan berlaku kembali, kecuali hari Minggu.", "Konfirmasi")) return;
                    await _vm.Service.NativeRpcAsync("delete_teacher_attendance_holiday", new { p_date = (string)row["date"]! }); await LoadAsync(); _status.Text = "Hari libur dihapus.";
                })));
                panel.Children.Add(actions); _body.Children.Add(panel);
            }
        }
        /// <summary>
        /// Adds the attendance session fields to the machine screen. Each field starts from the
        /// settings row with id 1, or from a fixed default when that row or field is missing.
        /// </summary>
        private async Task MachineScheduleAsync()
        {
            _body.Children.Add(NativeUi.Text("Rentang sesi absensi", 20));
            var settings = (await _vm.Service.NativeReadAsync("teacher_attendance_rules?select=*&id=eq.1")).FirstOrDefault();
            var windowStart = NativeUi.Input(_body, "Mulai sesi datang (JJ:MM)", TuAttendanceTools.Clock((string?)settings?["check_in_window_start"], "00:00"));
            var start = NativeUi.Input(_body, "Jam masuk sekolah (JJ:MM)", TuAttendanceTools.Clock((string?)settings?["check_in_time"], "07:00"));
            var windowEnd = NativeUi.Input(_body, "Akhir sesi datang (JJ:MM)", TuAttendanceTools.Clock((string?)settings?["check_in_window_end"], "13:59"));
            var end = NativeUi.Input(_body, "Mulai sesi pulang / jam pulang umum (JJ:MM)", TuAttendanceTools.Clock((string?)settings?["check_out_time"], "14:00"));
            var departureEnd = NativeUi.Input(_body, "Akhir sesi pulang (JJ:MM)", TuAttendanceTools.Clock((string?)settings?["check_out_window_end"], "23:59"));
            // Grace minutes are passed as text. No number check happens here before the values go
            // to TuAttendanceTools.Schedule.
            var grace = NativeUi.Input(_body, "Terlambat setelah (menit)", (string?)settings?["late_grace_minutes"] ?? "15");
            _body.Children.Add(NativeUi.Text("Tap di luar rentang sesi tetap tercatat pada log mesin. Jadwal piket dapat memiliki batas kedatangan dan kepulangan tersendiri.", 14));
            _body.Children.Add(NativeUi.Button("Simpan aturan sesi", () => Run(async () =>
            {
                // All six text fields go to TuAttendanceTools.Schedule, and its result is the
                // procedure's argument.
                await _vm.Service.NativeRpcAsync("save_teacher_attendance_schedule_windows", TuAttendanceTools.Schedule(start.Text, end.Text, grace.Text, windowStart.Text, windowEnd.Text, departureEnd.Text));
                _status.Text = "Rentang datang, pulang, dan toleransi tersimpan.";
            }), true));
            var server = new TextBox { Text = "203.0.113.10", IsReadOnly = true };
            _body.Children.Add(NativeUi.Text("Alamat server ADMS", 14));
            _body.Children.Add(server);
            _body.Children.Add(NativeUi.Text("Port ADMS: 8080. Gunakan 203.0.113.10:8080 pada konfigurasi ADMS mesin.", 14));
        }
        /// <summary>
        /// Lists up to 100 recent taps whose teacher_id is null, newest first, so that an unmatched
        /// machine number can be linked to a participant.
        /// </summary>
        private async Task UnknownMachinePinsAsync(List<Profile> people)
        {
            var unknown = await _vm.Service.NativeReadAsync("teacher_fingerprint_punches?select=id,pin,punched_at&teacher_id=is.null&order=punched_at.desc&limit=100");
            _body.Children.Add(NativeUi.Text("Nomor mesin belum terhubung", 20));
            if (unknown.Count == 0) { _body.Children.Add(NativeUi.Text("Tidak ada tap tanpa pemetaan.", 14)); return; }
            // Adds a UTC+8 display field to each row before the grid binds to it.
            foreach (var row in unknown.OfType<JObject>()) row["wita_time"] = TuAttendanceTools.Timestamp(row["punched_at"]);
            var grid = NativeUi.Grid([NativeUi.Column("Nomor mesin", "[pin]", 160), NativeUi.Column("Waktu tap (WITA)", "[wita_time]", 220)], 300);
            grid.ItemsSource = unknown;
            _body.Children.Add(grid);
            var person = NativeUi.Combo(_body, "Hubungkan nomor terpilih ke peserta", people);
            person.DisplayMemberPath = nameof(Profile.FullName);
            _body.Children.Add(NativeUi.Button("Hubungkan nomor terpilih", () => Run(async () =>
            {
                // Both a tap row and a person must be selected. Otherwise Run shows the message.
                if (grid.SelectedItem is not JObject row || person.SelectedItem is not Profile selected) throw new InvalidOperationException("Pilih nomor mesin dan peserta.");
                if (!NativeUi.Confirm($"Hubungkan nomor {row["pin"]} ke {selected.FullName}?", "Konfirmasi")) return;
                // Uses the same procedure as the PIN field on the machine screen. The reload drops
                // the tap from this list if the server now matches it.
                await _vm.Service.NativeRpcAsync("save_teacher_fingerprint_pin", new { p_teacher_id = selected.Id, p_pin = (string?)row["pin"] }); await LoadAsync();
            })));
        }
        /// <summary>
        /// The title, status line and body stay in place for the control's lifetime. Screens
        /// replace only the body's children.
        /// </summary>
        public Workspace(NativeAdminViewModel vm)
        {
            _vm = vm; _api = vm.Api;
            _root = NativeUi.Panel(); _body = new StackPanel(); _status = NativeUi.Text("", 14);
            _root.Children.Add(NativeUi.Text(vm.Title, 28)); _root.Children.Add(_status); _root.Children.Add(_body);
            Content = NativeUi.Body(_root);
            // Loads only when the body is empty. Reloading the control after content exists keeps
            // that content.
            Loaded += async (_, _) => { if (_body.Children.Count == 0) await Run(LoadAsync); };
        }
        /// <summary>
        /// Single entry point for actions. A second call while one is running returns at once, and
        /// the body is disabled meanwhile. On an error the message goes to the status line. If the
        /// body is empty, for example because LoadAsync cleared it and then a role check threw, a
        /// retry button is added.
        /// </summary>
        private async Task Run(Func<Task> action)
        {
            if (_busy) return;
            // "Memproses…" doubles as a marker. If the action leaves it untouched, the check
            // below replaces it with a generic message. If the action wrote its own message, that
            // message stays.
            _busy = true; _body.IsEnabled = false; _status.Text = "Memproses…";
            try
            {
                // The action may call LoadAsync, which clears and refills the body, so the body
                // panel itself stays the same object.
                await action();
                if (_status.Text == "Memproses…") _status.Text = "Data diperbarui.";
            }
            catch (Exception e) { _status.Text = e.Message; if (_body.Children.Count == 0) _body.Children.Add(NativeUi.Button("Coba lagi", () => Run(LoadAsync))); }
            finally { _busy = false; _body.IsEnabled = true; }
        }
        private async Task LoadAsync()
        {
            // Clearing first means a screen that throws partway leaves only what it added before
            // the error.
            _body.Children.Clear();
            // An unknown mode matches no case and leaves the body empty.
            switch (_vm.Mode)
            {
                case "teacherHolidays": await HolidaysAsync(); break;
                case "activityAgenda": await ActivityAsync(); break;
                case "enrollment": await EnrollmentAsync(); break;
                case "teachers": await TeachersAsync(); break;
                case "attendanceStatus": await AttendanceStatusAsync(); break;
                case "attendanceAdmin": await MachineAsync(); break;
                case "teacherSettings": await ProfileAsync(); break;
            }
        }
        /// <summary>
        /// Enrollment review screen. It loads requests from the API and lets several be approved or
        /// rejected at once.
        /// </summary>
        private async Task EnrollmentAsync()
        {
            var response = await _api.JsonAsync("/api/teacher-enrollment/review");
            // Keeps only requests whose account is not marked deleted and whose status is pending,
            // failed or creating. A missing rows array gives an empty list.
            var rows = ((response["rows"] as JArray ?? [])).OfType<JObject>()
                .Where(row => row["account_deleted_at"]?.Type is null or JTokenType.Null)
                .Where(row => (string?)row["status"] is "pending" or "failed" or "creating").ToList();
            var filter = NativeUi.Input(_body, "Cari nama, email, atau status");
            var grid = NativeUi.Grid([NativeUi.Column("Nama", "[full_name]", 200), NativeUi.Column("Email", "[email]", 220), NativeUi.Column("Peran", "[requested_role]", 160), NativeUi.Column("Status", "[status]", 120), NativeUi.Column("NIY / NUPTK", "[staff_number]", 160), NativeUi.Column("Tugas mengajar", "[subjects]", 240), NativeUi.Column("Catatan", "[review_note]", 240)], 450);
            grid.ItemsSource = rows;
            _body.Children.Add(grid);
            // Searches the row's whole JSON text, so field names and columns that are not shown
            // can also match.
            filter.TextChanged += (_, _) => grid.ItemsSource = rows.Where(r => r.ToString().Contains(filter.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            var note = NativeUi.Input(_body, "Catatan pemeriksaan / alasan penolakan", multi: true);
            var actions = new WrapPanel(); _body.Children.Add(actions);
            // Sends one request per selected row. A failing row is recorded and the loop
            // continues, so one error does not stop the others.
            async Task ReviewSelected(string action)
            {
                var selected = grid.SelectedItems.OfType<JObject>().ToList();
                if (selected.Count == 0) throw new InvalidOperationException("Pilih pengajuan yang akan diperiksa.");
                if (!NativeUi.Confirm($"{(action == "approve" ? "Setujui dan buat akun" : "Tolak")} {selected.Count} pengajuan yang dipilih?", "Konfirmasi")) return;
                var errors = new List<string>(); var processed = 0;
                foreach (var row in selected) try { await _api.JsonAsync("/api/teacher-enrollment/review", new { id = (string?)row["id"], action, note = note.Text.Trim() }); processed++; } catch (Exception e) { errors.Add($"{row["full_name"]}: {e.Message}"); }
                // The status is set after LoadAsync, because that method writes its own status
                // line at the end and would otherwise overwrite the summary.
                await LoadAsync(); _status.Text = $"{processed} pengajuan diproses.{(errors.Count == 0 ? "" : "\n" + string.Join("\n", errors))}";
            }
            actions.Children.Add(NativeUi.Button("Setujui pilihan", () => Run(() => ReviewSelected("approve")), true));
            actions.Children.Add(NativeUi.Button("Tolak pilihan", () => Run(() => ReviewSelected("reject"))));
            actions.Children.Add(NativeUi.Button("Muat ulang", () => Run(LoadAsync)));
            // This status text also tells Run the action wrote its own message.
            _status.Text = rows.Count == 0 ? "Tidak ada pengajuan yang perlu diproses." : $"{rows.Count} pengajuan perlu diproses. Pilih beberapa baris dengan Ctrl/Shift. Akun dibuat hanya setelah persetujuan.";
        }
        /// <summary>
        /// Teacher account list with search and access removal in bulk.
        /// </summary>
        private async Task TeachersAsync()
        {
            var response = await _api.JsonAsync("/api/teacher-accounts");
            var rows = ((response["rows"] as JArray ?? [])).OfType<JObject>().ToList();
            var search = NativeUi.Input(_body, "Cari guru");
            var grid = NativeUi.Grid([NativeUi.Column("Nama", "[full_name]", 210), NativeUi.Column("Email", "[email]", 220), NativeUi.Column("Peran", "[role]", 160), NativeUi.Column("Telepon", "[phone]", 170), NativeUi.Column("Dibuat", "[created_at]", 220)], 480);
            grid.ItemsSource = rows;
            search.TextChanged += (_, _) => grid.ItemsSource = rows.Where(r => r.ToString().Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            _body.Children.Add(grid);
            _body.Children.Add(NativeUi.Text("Penghapusan menutup akses masuk. Riwayat yang dilindungi tetap dipertahankan oleh server.", 14));
            _body.Children.Add(NativeUi.Button("Hapus akses akun pilihan", () => Run(async () =>
            {
                // Rows that already carry account_deleted_at are dropped from the selection before
                // the 1–50 limit is checked.
                var selected = grid.SelectedItems.OfType<JObject>().Where(r => r["account_deleted_at"]?.Type is null or JTokenType.Null).ToList();
                if (selected.Count is < 1 or > 50) throw new InvalidOperationException("Pilih 1–50 akun aktif.");
                if (!NativeUi.Confirm("Hapus akses masuk akun berikut?\n\n" + string.Join("\n", selected.Select(r => (string?)r["full_name"])), "Konfirmasi"))
                    return;
                // A single request carries every id, with the confirmed flag set.
                var result = await _api.JsonAsync("/api/teacher-accounts", new { ids = selected.Select(r => (string?)r["id"]).ToArray(), confirmed = true });
                await LoadAsync();
                // One line per result. Deleted entries show the name, and failed ones show the id
                // and the error. This is written after LoadAsync so it replaces the count line.
                _status.Text = string.Join("\n", (result["results"] as JArray ?? []).Select(r => (bool?)r["deleted"] == true ? $"{r["name"]}: akses dihapus." : $"{r["id"]}: {r["error"]}"));
            })));
            _body.Children.Add(NativeUi.Button("Muat ulang", () => Run(LoadAsync)));
            _status.Text = $"{rows.Count} akun guru dan guru pendamping.";
        }
        /// <summary>
        /// Shows whether teacher attendance is in force and switches it.
        /// </summary>
        private async Task AttendanceStatusAsync()
        {
            var setting = (await _vm.Service.NativeReadAsync("teacher_attendance_rules?select=enabled,effective_from&id=eq.1")).FirstOrDefault();
            // Without the settings row there is nothing to switch, so the screen shows only the
            // error and the retry button.
            if (setting is null) throw new InvalidOperationException("Aturan absensi belum tersedia.");
            var enabled = (bool?)setting["enabled"] == true;
            _body.Children.Add(NativeUi.Text(enabled ? "Absensi guru berlaku" : "Absensi guru belum berlaku", 22));
            _body.Children.Add(NativeUi.Text("Mulai berlaku: " + ((string?)setting["effective_from"] ?? "Belum ditetapkan"), 14));
            _body.Children.Add(NativeUi.Text("Pengaturan ini mengendalikan tap mesin dan alfa otomatis. Catatan manual serta pengajuan izin tetap tersedia.", 14));
            _body.Children.Add(NativeUi.Button(enabled ? "Hentikan absensi" : "Berlakukan absensi", () => Run(async () =>
            {
                if (!NativeUi.Confirm(enabled ? "Hentikan tap mesin dan alfa otomatis?" : "Berlakukan absensi mulai hari ini? Hari sebelumnya tidak diberi alfa otomatis.", "Konfirmasi")) return;
                // Sends the opposite of the value read when the screen was drawn. The reload then
                // shows the server's new state.
                await _vm.Service.NativeRpcAsync("set_teacher_attendance_enabled", new { p_enabled = !enabled });
                await LoadAsync();
            }), true));
            _body.Children.Add(NativeUi.Button("Muat ulang", () => Run(LoadAsync)));
        }
        /// <summary>
        /// Fingerprint machine screen. It covers PIN mapping, user sync to devices, session rules,
        /// unmatched taps, the sync queue and recent taps, added to the body in that order.
        /// </summary>
        private async Task MachineAsync()
        {
            var teachers = await _vm.Service.GetActiveAttendanceParticipantsAsync();
            var pins = await _vm.Service.NativeReadAsync("teacher_device_pins?select=teacher_id,pin");
            var devices = await _vm.Service.NativeReadAsync("fingerprint_devices?select=*");
            var people = NativeUi.Combo(_body, "Peserta absensi", teachers);
            people.DisplayMemberPath = nameof(Profile.FullName);
            var search = NativeUi.Input(_body, "Cari nama peserta absensi");
            // Replacing ItemsSource clears the current choice, which clears the PIN field through
            // SelectionChanged.
            search.TextChanged += (_, _) => people.ItemsSource = teachers.Where(t => t.FullName.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            var pin = NativeUi.Input(_body, "Nomor pengguna pada mesin sidik jari");
            people.SelectionChanged += (_, _) =>
            {
                var person = people.SelectedItem as Profile;
                // Looks up the chosen person's PIN by comparing the text of the ids. No person or
                // no mapping leaves the field empty.
                pin.Text = (string?)pins.FirstOrDefault(r => (string?)r["teacher_id"] == person?.Id.ToString())?["pin"] ?? "";
            };
            _body.Children.Add(NativeUi.Button("Simpan nomor mesin", () => Run(async () =>
            {
                if (people.SelectedItem is not Profile teacher) throw new InvalidOperationException("Pilih peserta absensi.");
                await _vm.Service.NativeRpcAsync("save_teacher_fingerprint_pin", new { p_teacher_id = teacher.Id, p_pin = pin.Text.Trim() });
                await LoadAsync();
            }), true));
            // Each device shows its name, or its serial number when the name is missing, followed
            // by the last seen time.
            var device = NativeUi.Combo(_body, "Mesin", NativeChoice.From(devices, d => $"{d["name"] ?? d["serial_number"]} · {d["last_seen_at"]}"));
            _body.Children.Add(NativeUi.Text("Pilih peserta yang akan dikirim dengan Ctrl/Shift. Hanya peserta bernomor valid yang dapat dikirim.", 14));
            var syncPeople = NativeUi.Grid([NativeUi.Column("Nama", nameof(Profile.FullName), 300), NativeUi.Column("Peran", nameof(Profile.RoleDisplayName), 180)], 300);
            // Only participants with a mapped PIN of 1 to 14 digits are listed, so only those can
            // be selected for sync.
            syncPeople.ItemsSource = teachers.Where(t => pins.Any(p => (string?)p["teacher_id"] == t.Id.ToString() && System.Text.RegularExpressions.Regex.IsMatch((string?)p["pin"] ?? "", @"^\d{1,14}$"))).ToList();
            _body.Children.Add(syncPeople);
            _body.Children.Add(NativeUi.Button("Pilih semua peserta bernomor", () => { syncPeople.SelectAll(); return Task.CompletedTask; }));
            _body.Children.Add(NativeUi.Button("Sinkronkan peserta pilihan ke mesin", () => Run(async () =>
            {
                if (device.SelectedItem is not NativeChoice selectedDevice) throw new InvalidOperationException("Pilih mesin.");
                if (!NativeUi.Confirm("Kirim peserta pilihan ke perangkat terpilih? Perintah ini masuk antrean mesin.", "Konfirmasi")) return;
                // The ids come from the grid selection, not from the participant combo above.
                var ids = syncPeople.SelectedItems.OfType<Profile>().Select(t => t.Id).ToArray();
                if (ids.Length == 0) throw new InvalidOperationException("Pilih setidaknya satu peserta bernomor mesin yang valid.");
                // The procedure's result is shown as the number of queued users.
                var queued = await _vm.Service.NativeRpcAsync("queue_fingerprint_device_users", new { p_device_id = selectedDevice.Id, p_teacher_ids = ids });
                _status.Text = $"{queued} peserta masuk antrian sinkronisasi perangkat.";
            })));
            await MachineScheduleAsync();
            await UnknownMachinePinsAsync(teachers);
            var commands = NativeUi.Grid([NativeUi.Column("Nomor mesin", "[pin]", 160), NativeUi.Column("Status pengiriman", "[status]", 200), NativeUi.Column("Kode jawaban", "[return_code]", 160), NativeUi.Column("Dikirim", "[created_at]", 220)], 300);
            _body.Children.Add(NativeUi.Text("Antrian pengiriman peserta", 18));
            _body.Children.Add(commands);
            // Reads the 100 newest commands for the selected device. With no device it shows an
            // empty list.
            async Task LoadCommands()
            {
                commands.ItemsSource = device.SelectedItem is NativeChoice selectedDevice
                    ? await _vm.Service.NativeReadAsync($"fingerprint_device_user_commands?select=id,pin,status,return_code,created_at&device_id=eq.{selectedDevice.Id}&order=created_at.desc&limit=100")
                    : new JArray();
            }
            // The handler clears the grid before reloading. During the initial LoadAsync, Run is
            // already busy, so only the clearing takes effect here.
            device.SelectionChanged += async (_, _) => { commands.ItemsSource = null; await Run(LoadCommands); };
            _body.Children.Add(NativeUi.Button("Perbarui status pengiriman", () => Run(LoadCommands)));
            // Set after the handler is attached. The commands are then loaded by the direct call
            // below, which also covers the busy case.
            device.SelectedIndex = devices.Count > 0 ? 0 : -1;
            await LoadCommands();
            // The 100 newest taps of any kind, whether matched or not.
            var rows = await _vm.Service.NativeReadAsync("teacher_fingerprint_punches?select=id,pin,punched_at&order=punched_at.desc&limit=100");
            _body.Children.Add(NativeUi.Text("Log mesin terbaru", 18));
            _body.Children.Add(NativeUi.Text("100 tap terbaru, termasuk tap di luar rentang absensi. Waktu ditampilkan dalam WITA.", 14));
            foreach (var row in rows.OfType<JObject>()) row["wita_time"] = TuAttendanceTools.Timestamp(row["punched_at"]);
            var grid = NativeUi.Grid([NativeUi.Column("Nomor mesin", "[pin]", 160), NativeUi.Column("Waktu tap (WITA)", "[wita_time]", 220)], 300);
            grid.ItemsSource = rows;
            _body.Children.Add(grid);
            _body.Children.Add(NativeUi.Button("Muat ulang", () => Run(LoadAsync)));
        }
        /// <summary>
        /// Lets the signed-in user edit their own profile fields, then embeds the general settings
        /// view below them.
        /// </summary>
        private async Task ProfileAsync()
        {
            var user = _vm.Service.CurrentUser ?? throw new InvalidOperationException("Silakan masuk kembali.");
            // Reads the current user's own profile row. No session or no row throws a message for
            // Run to show.
            var profile = (await _vm.Service.NativeReadAsync($"profiles?select=full_name,gelar,phone,staff_number,teaching_subjects&id=eq.{user.Id}")).FirstOrDefault() ?? throw new InvalidOperationException("Profil tidak ditemukan.");
            var name = NativeUi.Input(_body, "Nama lengkap", (string?)profile["full_name"] ?? "");
            var title = NativeUi.Input(_body, "Gelar", (string?)profile["gelar"] ?? "");
            var phone = NativeUi.Input(_body, "Nomor telepon", (string?)profile["phone"] ?? "");
            var staff = NativeUi.Input(_body, "NIY / NUPTK", (string?)profile["staff_number"] ?? "");
            var subjects = NativeUi.Input(_body, "Tugas / mata pelajaran", (string?)profile["teaching_subjects"] ?? "", true);
            _body.Children.Add(NativeUi.Text("Email masuk dan peran dikelola operator. Data pribadi diselaraskan dengan pendataan yang disetujui.", 14));
            _body.Children.Add(NativeUi.Button("Simpan profil", () => Run(async () =>
            {
                // Every field is trimmed and sent, so an emptied field is sent as an empty string.
                await _vm.Service.NativeRpcAsync("update_own_teacher_profile", new { p_full_name = name.Text.Trim(), p_gelar = title.Text.Trim(), p_phone = phone.Text.Trim(), p_staff_number = staff.Text.Trim(), p_teaching_subjects = subjects.Text.Trim() });
                await LoadAsync(); _status.Text = "Profil dan pendataan berhasil diperbarui.";
            }), true));
            // A new settings view model is created and initialized on every load of this screen.
            var settings = new SettingsViewModel(_vm.Service); await settings.InitializeAsync();
            _body.Children.Add(new SettingsView { DataContext = settings });
        }
        /// <summary>
        /// Maps attendance status codes used by the server to display labels. The order sets the
        /// recap order and the filter choices, and all but "hadir" are offered for manual marking.
        /// </summary>
        private static readonly Dictionary<string, string> ActivityStatuses = new()
        { ["belum_absen"] = "Belum absen", ["hadir"] = "Hadir", ["izin"] = "Izin", ["sakit"] = "Sakit", ["tidak_hadir"] = "Tidak hadir" };
    }
}
