/*
 * Hosts one WPF control that runs one of several report workspaces, chosen by a mode string: class
 * report editing for academic, mid-semester and star reports, plus a signing queue, a guardian
 * archive, class promotions, alumni, signing PINs and a class schedule. The first Loaded event
 * runs InitializeAsync through Run, which picks the workspace for the mode. Report editing follows
 * a fixed order. ReportSelectorAsync builds the pickers and actions, LoadReportsAsync fills
 * _documents and records _loadedKey, and ShowDocument renders the selected pupil. Later actions
 * call RequireSelection so they only touch data loaded for the current pickers. Edits set _dirty,
 * are mirrored to a per-user JSON draft file, and are written back through MutateAsync, which also
 * carries signing and approval actions after a PIN challenge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using SolleDex.Models;
using SolleDex.Services;
using SolleDex.ViewModels;
using SolleDex.Views.Dialogs;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SolleDex.Views;

internal sealed class NativeReportWorkspace : UserControl
{
    /// <summary>
    /// Keys whose values are shared by every star report of one class and period. Draft restore,
    /// InferStarClassRange, ApplyStarClassRange and UpdateStarClassRange only read or write these
    /// keys in _starClassRange.
    /// </summary>
    private static readonly string[] StarSharedKeys = ["highest", "lowest", "place", "date", "homeroom", "homeroomNiy", "headmaster", "headmasterNiy"];
    /// <summary>
    /// Visible labels for the shared star fields, keyed like StarSharedKeys. BuildStarClassRange
    /// indexes this with each key, so a key added there without a label here throws
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string> StarSharedLabels = new()
    {
        ["highest"] = "Bintang tertinggi", ["lowest"] = "Bintang terendah", ["place"] = "Tempat rapor", ["date"] = "Tanggal rapor",
        ["homeroom"] = "Wali kelas / penandatangan", ["homeroomNiy"] = "NIY wali kelas", ["headmaster"] = "Kepala sekolah", ["headmasterNiy"] = "NIY kepala sekolah"
    };
    private readonly SupabaseService _session;
    /// <summary>
    /// Wraps the JSON, PDF and upload calls made over the session. Every server read and write in
    /// this control goes through it.
    /// </summary>
    private readonly NativeApiService _api;
    /// <summary>
    /// Fixed at construction and used only to pick the workspace in InitializeAsync. Unlike _kind,
    /// it never changes.
    /// </summary>
    private readonly string _mode;
    private readonly StackPanel _root = NativeUi.Panel();
    /// <summary>
    /// _work holds the current workspace's controls and is disabled while Run is busy. _editor is
    /// placed inside it and holds only the selected pupil's form.
    /// </summary>
    private readonly StackPanel _work = new();
    private readonly StackPanel _editor = new();
    private readonly TextBlock _status = NativeUi.Text("");
    private readonly System.Windows.Controls.ProgressBar _spinner = NativeUi.Spinner();
    private ComboBox _classes = new();
    private ComboBox _students = new();
    private ComboBox _semesters = new();
    private TextBox _year = new();
    private TextBox _note = new();
    /// <summary>
    /// Extracurricular names from the last load, with blanks and duplicates removed, passed to the
    /// document form.
    /// </summary>
    private IReadOnlyList<string> _extracurricularNames = Array.Empty<string>();
    /// <summary>
    /// Report kind used for endpoints, SelectionKey and draft paths. It starts equal to _mode, but
    /// the queue workspace reassigns it to the kind of the row being reviewed.
    /// </summary>
    private string _kind;
    /// <summary>
    /// Editable documents of the loaded class and period, one per pupil. The NativeChoice items in
    /// _students hold references into this array, so form edits land here directly.
    /// </summary>
    private JArray _documents = [];
    /// <summary>
    /// Star report rows as returned by the server for the loaded class. They are used to find each
    /// pupil's stored record and signing state.
    /// </summary>
    private JArray _starRecords = [];
    /// <summary>
    /// Server record holding status, signing time, id and updated_at. For star reports ShowDocument
    /// replaces it with the selected pupil's own record, which is null when that pupil has none.
    /// </summary>
    private JObject _bundle;
    private bool _busy;
    private bool _started;
    private bool _dirty;
    /// <summary>
    /// SelectionKey captured at the last successful load. Comparing it with the current key tells
    /// whether the pickers still match the loaded data.
    /// </summary>
    private string _loadedKey = "";
    /// <summary>
    /// Draft path captured at load time. PersistDraft on unload writes to the file for the loaded
    /// data even if the pickers have changed since.
    /// </summary>
    private string _loadedDraftPath = "";
    /// <summary>
    /// Current class-wide values for StarSharedKeys. A key stays absent until it is inferred,
    /// restored from a draft or typed, and only present keys are copied onto documents.
    /// </summary>
    private JObject _starClassRange = new();

    /// <summary>
    /// Builds mid-semester documents from the live score sheet for the selected class and period.
    /// Text fields are kept from the previous bundle's documents wherever a pupil had one.
    /// </summary>
    private async Task<JArray> MidDocumentsAsync()
    {
        // Guid.Parse throws on a non-GUID id, but LoadReportsAsync checks the class id before this
        // runs.
        var sheet = await _session.GetRaporSheetAsync(Guid.Parse(ClassId), Year, Semester);
        var previous = _bundle?["documents"] as JArray ?? [];
        // Only the sumatif count from ComponentCounts is used; the formatif column count comes
        // from the sheet itself.
        var (_, sumatifCount) = StsLogic.ComponentCounts(sheet.Scores);
        return new JArray(sheet.Students.Select(student =>
        {
            // Matching by student id keeps values typed earlier for a pupil across a refresh.
            // Pupils new to the sheet start from the defaults.
            var old = previous.OfType<JObject>().FirstOrDefault(d => (string)d["studentId"] == student.Id.ToString());
            // A pupil without a record leaves record null, and the ?? chains below fall through to
            // their defaults.
            sheet.Records.TryGetValue(student.Id, out var record);
            return new JObject
            {
                ["studentId"] = student.Id.ToString(),
                ["classRoomId"] = ClassId,
                ["studentName"] = student.FullName,
                ["nisn"] = student.Nisn ?? "",
                ["className"] = (_classes.SelectedItem as NativeChoice)?.Label ?? "",
                ["academicYear"] = Year,
                ["semester"] = Semester,
                ["raporType"] = (string)old?["raporType"] ?? "sts",
                ["reportPlace"] = (string)old?["reportPlace"] ?? record?.Place ?? "Dompu",
                ["reportDate"] = (string)old?["reportDate"] ?? record?.Date ?? "",
                ["homeroomName"] = (string)old?["homeroomName"] ?? _session.CurrentUser?.FullName ?? "",
                ["homeroomNiy"] = (string)old?["homeroomNiy"] ?? "",
                ["headmasterName"] = (string)old?["headmasterName"] ?? "",
                ["headmasterNiy"] = (string)old?["headmasterNiy"] ?? "",
                ["homeroomNotes"] = (string)old?["homeroomNotes"] ?? record?.Notes ?? "",
                ["subjects"] = new JArray(sheet.Subjects.Select((subject, index) =>
                {
                    // All score rows for this pupil and subject. Find later picks among them by
                    // classified type and position.
                    var scores = sheet.Scores.Where(s => s.StudentId == student.Id && s.ClassSubjectId == subject.Id).ToList();
                    // Returns the last matching score, so when two rows classify to the same type
                    // and position the later one in sheet order wins. It returns null when none
                    // match, and that null becomes a JSON null in the arrays.
                    decimal? Find(string type, int position = 0) => scores.LastOrDefault(s =>
                    {
                        // Type and position come from the category and title via
                        // StsLogic.Classify. sts and sas are looked up at the default position 0.
                        var classified = StsLogic.Classify(s.Category, s.Title);
                        return classified.Type == type && classified.Position == position;
                    })?.Score;
                    // Formatif columns are clamped to 0..30 and sumatif to 1..30. For example, a
                    // sheet with 3 formatif columns and a sumatif count of 0 gives formatif
                    // positions 1-3 and a single sumatif slot at position 1.
                    return new JObject
                    {
                        ["no"] = index + 1,
                        ["name"] = subject.Name,
                        ["isLocalContent"] = subject.IsMulok,
                        ["formatif"] = new JArray(Enumerable.Range(1, Math.Clamp(sheet.FormatifColumnCount, 0, 30)).Select(i => Find("formatif", i))),
                        ["sumatif"] = new JArray(Enumerable.Range(1, Math.Clamp(sumatifCount, 1, 30)).Select(i => Find("sumatif", i))),
                        ["sts"] = Find("sts"),
                        ["sas"] = Find("sas")
                    };
                }))
            };
        }));
    }

    /// <summary>
    /// Creates a blank star report for a roster pupil with no stored record. It uses a fresh id,
    /// the current picker values, empty signer fields and the default activity rows with their
    /// point values.
    /// </summary>
    private JObject NewStar(JObject student) => new()
    {
        ["id"] = Guid.NewGuid().ToString(), ["classId"] = ClassId, ["studentId"] = (string)student["id"], ["student"] = (string)student["name"] ?? "",
        ["nisn"] = (string)student["nisn"] ?? "", ["className"] = (_classes.SelectedItem as NativeChoice)?.Label ?? "", ["semester"] = Semester,
        ["year"] = Year, ["school"] = "SDIT SolvoVel", ["place"] = "Dompu", ["date"] = "", ["teacher"] = "", ["teacherRole"] = "",
        ["homeroom"] = _session.CurrentUser?.FullName ?? "", ["homeroomNiy"] = "", ["headmaster"] = "", ["headmasterNiy"] = "",
        ["highest"] = "", ["lowest"] = "", ["total"] = "", ["note"] = "",
        ["rows"] = new JArray(new (string activity, string points)[] {
            ("1.   Shalat", ""), ("Khusus Ikhwan", ""), ("4 / 5 waktu di masjid", "100"), ("4/ 5 waktu di rumah", "50"), ("Khusus Akhwat", ""),
            ("Shalat tepat waktu 5 waktu", "100"), ("Shalat tepat waktu 4 waktu", "50"), ("2.   Tambah hafalan per baris", "100"), ("3.   kelas 1 tambah hafalan per ayat", "100"),
            ("4.   mengerjakan tugas / PR", "100"), ("5.   Datang sebelum 7.30", "100"), ("6.   Membaca Al ma’surat (kelas 4 5 dan 6)", "100"),
            ("7.   Melaksanakan piket", "100"), ("8.   Selesai jilid IWR/ wafa", "500"), ("9.   Lulus tasmi kelas", "2000"), ("10. Lulus tasmi sekolah", "3000"),
            ("11. Bantu teman piket", "100"), ("12. Adab makan dan minum", "100"), ("13. Tidak membawa\n      perlengkapan belajar", "-100"),
            ("14. Selalu hadir dalam satu bulan", "500"), ("15. membawa kotak bekal", "100")
        }.Select(r => new JObject { ["activity"] = r.activity, ["points"] = r.points, ["description"] = "" }))
    };

    /// <summary>
    /// Takes the service and mode from the view model. When no NativeApiService is passed, one is
    /// created over the same session.
    /// </summary>
    public NativeReportWorkspace(AcademicReportViewModel vm, NativeApiService? api = null)
    {
        _session = vm.Service;
        _api = api ?? new NativeApiService(_session);
        // _kind starts equal to the mode. Any mode not listed gets the academic heading, and
        // InitializeAsync still opens the report selector for it.
        _kind = _mode = vm.Mode;
        _root.Children.Add(NativeUi.Text(vm.Mode switch
        {
            "promotions" => "Persetujuan Kenaikan Kelas",
            "alumni" => "Daftar Alumni",
            "schedule" => "Jadwal Mata Pelajaran",
            "keys" => "PIN TTD",
            "queue" => "Antrian Tanda Tangan",
            "archive" => "Arsip Rapor Anak",
            "mid" => "Rapor Mid Semester",
            "star" => "Rapor Bintang Prestasi",
            _ => "Rapor Akademik"
        }, 28));
        _root.Children.Add(_status);
        _root.Children.Add(_spinner);
        _root.Children.Add(_work);
        Content = NativeUi.Body(_root);
        // The _started flag limits initialization to the first Loaded event, since WPF raises
        // Loaded again whenever the control is re-added to the visual tree.
        Loaded += async (_, _) => { if (!_started) { _started = true; await Run(InitializeAsync); } };
        // Unloading writes unsaved edits to the local draft file; PersistDraft returns early when
        // nothing is dirty.
        Unloaded += (_, _) => PersistDraft();
    }

    /// <summary>
    /// Runs one UI action at a time. While an action is in progress, further calls return at once
    /// without queuing, and the work area is disabled with the spinner shown.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        _work.IsEnabled = false;
        _status.Text = "Memproses…";
        _spinner.Visibility = Visibility.Visible;
        try
        {
            await action();
            // Only the placeholder status is replaced, so an action that set its own message keeps
            // it.
            if (_status.Text == "Memproses…")
            {
                _status.Text = "Data diperbarui.";
            }
        }
        catch (Exception ex)
        {
            // Any exception, including the validation InvalidOperationExceptions thrown throughout
            // this class, becomes the status text instead of propagating.
            _status.Text = ex.Message;
            // A retry button is added only when the workspace is still empty, which is the case
            // when initialization itself failed.
            if (_work.Children.Count == 0)
            {
                _work.Children.Add(NativeUi.Button("Coba lagi", () => Run(InitializeAsync)));
            }
        }
        finally
        {
            // Reset in finally so a failed action never leaves the control permanently busy.
            _busy = false;
            _work.IsEnabled = true;
            _spinner.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Picks the workspace for the fixed mode. academic, mid, star and any other value all share
    /// the report selector.
    /// </summary>
    private Task InitializeAsync() => _mode switch
    {
        "promotions" => PromotionsAsync(),
        "alumni" => AlumniAsync(),
        "keys" => KeysAsync(),
        "queue" => QueueAsync(),
        "archive" => ArchiveAsync(),
        "schedule" => ScheduleAsync(),
        _ => ReportSelectorAsync()
    };

    /// <summary>
    /// Guards every action that reads or writes loaded documents. The pickers must still produce
    /// the key captured by the last load, and a pupil must be selected.
    /// </summary>
    private void RequireSelection()
    {
        if (_loadedKey != SelectionKey || Document is null)
        {
            throw new InvalidOperationException("Muat kembali rapor untuk kelas dan periode yang dipilih.");
        }
    }

    /// <summary>
    /// Rebuilds the report editor UI from scratch and clears the loaded state, so there are no
    /// documents and no unsaved changes afterwards. LoadReportsAsync must run before any document
    /// action succeeds.
    /// </summary>
    private async Task ReportSelectorAsync()
    {
        _work.Children.Clear();
        _editor.Children.Clear();
        _loadedKey = "";
        _documents = [];
        _dirty = false;
        // When reached from the signing queue, a back button returns there after the same
        // unsaved-changes check as loading.
        if (_mode == "queue")
        {
            _work.Children.Add(NativeUi.Button("Kembali ke antrian", () => Run(async () => { if (Discard()) { await QueueAsync(); } })));
        }
        // Star reports take their class list from the roster endpoint and other kinds from the
        // academic report endpoint. The classes array of either response fills the class picker.
        var context = await _api.JsonAsync(_kind == "star" ? "/api/raport-bintang-prestasi/roster" : "/api/raport-akademik");
        // The current academic period prefills the year box and the semester picker.
        var academicPeriod = (await _api.JsonAsync("/api/academic-period"))["period"];
        var selector = new UniformGrid { Columns = 3 };
        var classPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        var yearPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        var semesterPanel = new StackPanel();
        selector.Children.Add(classPanel);
        selector.Children.Add(yearPanel);
        selector.Children.Add(semesterPanel);
        _work.Children.Add(selector);
        _classes = NativeUi.Combo(classPanel, "Kelas", NativeChoice.From(context["classes"], c => (string)c["name"] ?? ""));
        _year = NativeUi.Input(yearPanel, "Tahun ajaran", (string)academicPeriod?["year"] ?? "");
        _semesters = NativeUi.Combo(semesterPanel, "Semester", ["Ganjil", "Genap"]);
        _semesters.SelectedItem = (string)academicPeriod?["semester"] ?? "Ganjil";
        // Changing any picker after a load disables the editor and shows a warning, but keeps the
        // loaded documents in memory.
        _classes.SelectionChanged += (_, _) => OnSelectionChanged();
        _semesters.SelectionChanged += (_, _) => OnSelectionChanged();
        _year.TextChanged += (_, _) => OnSelectionChanged();
        // Loading asks for confirmation first when there are unsaved edits, and does nothing if
        // the user declines.
        _work.Children.Add(NativeUi.Button("Muat rapor kelas", () => Run(async () =>
        {
            if (!Discard()) return;
            await LoadReportsAsync();
        }), true));
        // Pupil picker. Switching pupils redraws the form only while the loaded data still matches
        // the pickers.
        _students = NativeUi.Combo(_work, "Siswa", null);
        _students.SelectionChanged += (_, _) => { if (_loadedKey == SelectionKey) { ShowDocument(); } };
        var actions = new WrapPanel();
        _work.Children.Add(actions);
        // Headmasters get no save or import buttons; the PDF, archive and export actions are added
        // for every role.
        if (!ReadOnlyHead)
        {
            actions.Children.Add(NativeUi.Button(_kind == "star" ? "Simpan draf (siswa ini)" : "Simpan draf", () => Run(SaveAsync), true));
        }
        if (!ReadOnlyHead && _kind == "star")
        {
            actions.Children.Add(NativeUi.Button("Simpan draf (semua siswa kelas ini)", () => Run(SaveAllStarAsync)));
        }
        actions.Children.Add(NativeUi.Button("Pratinjau / cetak PDF", () => Run(() => PdfAsync(false))));
        actions.Children.Add(NativeUi.Button("Simpan PDF", () => Run(() => PdfAsync(true))));
        actions.Children.Add(NativeUi.Button("PDF satu kelas", () => Run(ClassPdfsAsync)));
        actions.Children.Add(NativeUi.Button("Cetak massal (PDF gabungan)", () => Run(ClassMergedPdfAsync)));
        actions.Children.Add(NativeUi.Button("Arsip kelas", () => Run(ClassArchiveAsync)));
        actions.Children.Add(NativeUi.Button("Ekspor cadangan", () => Run(ExportAsync)));
        if (!ReadOnlyHead)
        {
            actions.Children.Add(NativeUi.Button("Impor cadangan / Excel", () => Run(ImportAsync)));
        }
        if (_kind == "academic" && !ReadOnlyHead)
        {
            // Refused while signed. After the pull_scores action the whole selection is reloaded
            // so the form shows the server's result.
            actions.Children.Add(NativeUi.Button("Tarik nilai terbaru", () => Run(async () =>
            {
                RequireSelection();
                if (Locked)
                {
                    throw new InvalidOperationException("Batalkan TTD sebelum menarik nilai baru.");
                }
                if (!Discard()) return;
                await MutateAsync("pull_scores");
                await LoadReportsAsync();
            })));
        }

        var extra = new StackPanel();
        _work.Children.Add(new Expander
        {
            Header = "Tanda tangan dan pengajuan rapor",
            Content = extra,
            Margin = new Thickness(0, 12, 0, 16),
            Padding = new Thickness(8)
        });
        // The note is sent with every mutation, and revision and reject require it to be filled.
        _note = NativeUi.Input(extra, "Catatan pengajuan / alasan revisi", "", true);
        _note.MaxLength = 5000;
        var sign = new WrapPanel();
        extra.Children.Add(sign);
        (string action, string label)[] signs = Head
            ? [("sign_kepsek", "Sahkan dengan TTD"), ("revision", "Minta revisi"), ("reject", "Tolak"), ("cancel_kepsek", "Batalkan TTD kepala sekolah")]
            : [("sign_wali", "TTD wali kelas"), ("submit", "Ajukan ke kepala sekolah"), ("cancel_wali", "Batalkan TTD wali kelas")];
        // Head is true for admins and headmasters, so both receive the headmaster action list;
        // every other role gets the homeroom list.
        foreach (var (action, label) in signs)
        {
            // Admins are not shown the sign_ button from the list they receive: an admin gets the
            // headmaster list without sign_kepsek. Non-sign actions are always shown.
            if (!(action.StartsWith("sign_") && _session.CurrentUser?.Role is UserRole.Admin))
            {
                sign.Children.Add(NativeUi.Button(label, () => Run(() => SignActionAsync(action))));
            }
        }

        // The editor is added last, so the pupil form appears below all the actions and the
        // signing panel.
        _work.Children.Add(_editor);
        if (_classes.Items.Count > 0)
        {
            // Selecting the first class raises SelectionChanged but does not load anything; the
            // load button must still be pressed.
            _classes.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Keeps the editor enabled only while the pickers match the loaded data.
    /// </summary>
    private void OnSelectionChanged()
    {
        _editor.IsEnabled = _loadedKey == SelectionKey;
        // The warning only appears after a first load, because _loadedKey is empty until then.
        if (_loadedKey.Length > 0 && _loadedKey != SelectionKey)
        {
            _status.Text = "Pilihan kelas atau periode berubah. Muat rapor kelas sebelum melanjutkan.";
        }
    }

    /// <summary>
    /// True when there is nothing to lose, or when the user agrees to drop the unsaved edits.
    /// </summary>
    private bool Discard() => !_dirty || NativeUi.Confirm("Ada perubahan yang belum disimpan. Muat data server dan abaikan perubahan ini?");

    private string ClassId => (_classes.SelectedItem as NativeChoice)?.Id ?? "";
    private string Year => _year.Text.Trim();
    private string Semester => _semesters.SelectedItem?.ToString() ?? "";
    /// <summary>
    /// Identity of one loaded data set. The kind is included, so a kind change from the queue also
    /// invalidates the loaded documents.
    /// </summary>
    private string SelectionKey => $"{_kind}|{ClassId}|{Year}|{Semester}";
    /// <summary>
    /// The selected pupil's document, which is the same JObject held in _documents, or null.
    /// </summary>
    private JObject Document => (_students.SelectedItem as NativeChoice)?.Data;
    /// <summary>
    /// Only headmasters are read-only; admins satisfy Head but can still edit.
    /// </summary>
    private bool ReadOnlyHead => _session.CurrentUser?.Role == UserRole.KepalaSekolah;
    private bool Head => _session.CurrentUser?.Role is UserRole.Admin or UserRole.KepalaSekolah;
    /// <summary>
    /// Locked when the bundle has a string wali_signed_at, or a status of signed, submitted or
    /// approved. revision, rejected and draft stay editable, and with no bundle this is false.
    /// </summary>
    private bool Locked => _bundle?["wali_signed_at"]?.Type == JTokenType.String ||
                           ((string)_bundle?["status"] is "signed" or "submitted" or "approved");
    private string Endpoint => _kind == "star" ? "/api/raport-bintang-prestasi"
        : _kind == "mid" ? "/api/raport-mid-semester" : "/api/raport-akademik";

    /// <summary>
    /// Fetches the documents for the current pickers, rebuilds _documents by kind, optionally
    /// merges a local draft, and refreshes the pupil list. When reloading the same selection, the
    /// previously selected pupil is kept.
    /// </summary>
    private async Task LoadReportsAsync()
    {
        if (!Guid.TryParse(ClassId, out _) || string.IsNullOrWhiteSpace(Year) || string.IsNullOrWhiteSpace(Semester))
        {
            throw new InvalidOperationException("Pilih kelas, tahun ajaran, dan semester.");
        }
        // Captured before any state changes, and only when reloading the same selection, so a
        // different class never tries to reselect a stale pupil id.
        var selectedStudent = _loadedKey == SelectionKey ? (string)Document?["studentId"] : null;
        var query = NativeApiService.Query(("classId", ClassId), ("year", Year), ("semester", Semester));
        var result = await _api.JsonAsync($"{Endpoint}?{query}");
        _bundle = result["bundle"] as JObject;
        _extracurricularNames = (result["extracurriculars"] as JArray ?? [])
            .Select(e => (string)e["name"] ?? "")
            .Where(n => n.Length > 0)
            .Distinct()
            .ToList();
        if (_kind == "star")
        {
            // Reset so that inference below starts from the freshly loaded documents instead of
            // the previous class's values.
            _starClassRange = new JObject();
            _starRecords = result["reports"] as JArray ?? [];
            var roster = await _api.JsonAsync($"/api/raport-bintang-prestasi/roster?{query}");
            // Builds one document per roster pupil. A pupil's stored record is cloned when class,
            // pupil, year and semester match; otherwise NewStar makes a blank one. Records for
            // pupils not on the roster produce no document.
            _documents = new JArray((roster["students"] as JArray ?? [])
                .OfType<JObject>()
                .Select(s => _starRecords.OfType<JObject>()
                    .FirstOrDefault(r => (string)r["class_room_id"] == ClassId && (string)r["student_id"] == (string)s["id"] && (string)r["academic_year"] == Year && (string)r["semester"] == Semester)?
                    ["document"]?.DeepClone() ?? NewStar(s)));
        }
        else if (_kind == "mid")
        {
            // A signed mid-semester report is the durable snapshot. Do not recalculate
            // it from changed scores; unsigned drafts intentionally refresh at open.
            var stored = _bundle?["documents"] as JArray;
            // Stored documents are used only when they exist and the bundle is locked. Otherwise
            // MidDocumentsAsync recomputes, reusing the stored documents only for text fields.
            _documents = stored is not null && Locked
                ? (JArray)stored.DeepClone()
                : await MidDocumentsAsync();
        }
        else
        {
            // Cloned so that later edits change the local copy and not the response object.
            _documents = (JArray)result["documents"]?.DeepClone() ?? [];
        }
        _loadedKey = SelectionKey;
        // The draft path is recorded for this load before any restore runs.
        _loadedDraftPath = DraftPath;
        _editor.IsEnabled = true;
        // A needsSave flag of true marks the documents dirty from the start, so they reach the
        // local draft on unload even without edits.
        _dirty = (bool?)result["needsSave"] == true;
        var restored = false;
        // Draft restore is offered only to editors, only when a draft file exists and the report
        // is unlocked, and only after the user confirms.
        if (!ReadOnlyHead && File.Exists(DraftPath) && !Locked && NativeUi.Confirm("Draf lokal tersedia untuk kelas dan periode ini. Pulihkan isian draf tanpa mengganti nilai sumber?"))
        {
            try
            {
                var local = NativeApiService.ParseJson(await File.ReadAllTextAsync(DraftPath));
                // MergeDrafts validates sizes and lengths before copying anything. If it throws,
                // the catch below keeps the server data unchanged.
                MergeDrafts(local["documents"] as JArray ?? []);
                if (_kind == "star" && local["starClassRange"] is JObject localRange)
                {
                    foreach (var key in StarSharedKeys)
                    {
                        // Only string values of at most 500 characters are accepted, the same
                        // limit as the MaxLength of the shared text boxes.
                        if (localRange[key]?.Type == JTokenType.String && localRange[key].ToString().Length <= 500)
                        {
                            _starClassRange[key] = localRange[key].DeepClone();
                        }
                    }
                }
                restored = true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to restore local report draft {Path}", DraftPath);
                _status.Text = "Draf lokal tidak dapat dipulihkan (" + ex.Message + "). Menampilkan data dari server.";
            }
        }
        // Inference fills the shared keys a draft did not restore; then the class values are
        // pushed onto every unlocked document.
        if (_kind == "star")
        {
            InferStarClassRange();
            ApplyStarClassRange();
        }
        // The display name falls back from studentName to student, the key star documents use, and
        // then to a generic label.
        _students.ItemsSource = _documents.OfType<JObject>().Select(d => new NativeChoice((string)d["studentId"] ?? "", (string)d["studentName"] ?? (string)d["student"] ?? "Siswa", d)).ToList();
        // Falls back to the first pupil when the previous one is absent or none was selected.
        _students.SelectedItem = _students.Items.OfType<NativeChoice>().FirstOrDefault(s => s.Id == selectedStudent) ?? _students.Items.OfType<NativeChoice>().FirstOrDefault();
        ShowDocument();
        if (restored)
        {
            // Appended here because ShowDocument has already written its own status.
            _status.Text += " · Draf lokal dipulihkan.";
        }
    }

    /// <summary>
    /// Rebuilds the editor for the selected pupil and writes the summary status. The form edits the
    /// live document, so changes land in _documents in place.
    /// </summary>
    private void ShowDocument()
    {
        _editor.Children.Clear();
        if (Document is null) { _status.Text = "Belum ada siswa untuk kelas ini."; return; }
        if (_kind == "star")
        {
            // For star reports _bundle becomes this pupil's own record. That record drives Locked,
            // the status text and MutateAsync's expectedUpdatedAt, and it is null if the pupil was
            // never saved.
            _bundle = _starRecords.OfType<JObject>().FirstOrDefault(r =>
                (string)r["student_id"] == (string)Document["studentId"] &&
                (string)r["class_room_id"] == ClassId && (string)r["academic_year"] == Year && (string)r["semester"] == Semester);
        }
        if (_kind == "star")
        {
            // The shared class panel is placed above the form and rebuilt on every pupil switch.
            BuildStarClassRange();
        }
        // The form is read-only for headmasters and for locked reports.
        var form = new NativeDocumentForm(Document, ReadOnlyHead || Locked, _kind == "star", _extracurricularNames);
        // Each edit marks the data dirty. For non-star kinds it also copies the place, date and
        // signer fields to every pupil.
        form.Edited += () => { _dirty = true; PropagateShared(Document); _status.Text = "Ada perubahan draf yang belum disimpan."; };
        _editor.Children.Add(form);
        if (_kind == "academic" && !ReadOnlyHead && !Locked)
        {
            // Writes the guardian name typed on the report straight to the pupil record,
            // separately from the draft save.
            _editor.Children.Add(NativeUi.Button("Simpan nama wali ke data siswa", () => Run(async () =>
            {
                RequireSelection();
                var guardian = ((string)Document?["parent"] ?? "").Trim();
                // Blank names and names over 200 characters are refused before any request is
                // made.
                if (guardian.Length == 0 || guardian.Length > 200)
                {
                    throw new InvalidOperationException("Isi nama wali murid, maksimal 200 karakter.");
                }
                await _api.JsonAsync("/api/student-guardian-name", new
                {
                    studentId = (string)Document?["studentId"],
                    parentName = guardian
                });
                _status.Text = "Nama wali tersimpan pada data siswa. Simpan draf untuk menyimpan perubahan rapor lainnya.";
            })));
        }
        // The status shows the pupil count, the status label and the lock note, followed by the
        // revision note on a new line when one exists.
        _status.Text = $"{_documents.Count} siswa · {StatusLabel((string)_bundle?["status"])}{(Locked ? " · Isian dikunci setelah TTD." : " · Draf dapat diperbarui.")}" +
                       (((string)_bundle?["revision_note"]) is { Length: > 0 } note ? "\nCatatan: " + note : "");
    }

    /// <summary>
    /// Unknown and null statuses are shown as a draft.
    /// </summary>
    private static string StatusLabel(string value) => value switch
    {
        "signed" => "Sudah TTD wali kelas",
        "submitted" => "Menunggu kepala sekolah",
        "approved" => "Disahkan kepala sekolah",
        "revision" => "Perlu revisi",
        "rejected" => "Ditolak",
        _ => "Draf"
    };

    /// <summary>
    /// Copies the shared place, date and signer fields from one document onto every document, the
    /// source included. Keys absent from the source are left as they are. Star reports use the
    /// class range instead.
    /// </summary>
    private void PropagateShared(JObject source)
    {
        if (source is null || _kind == "star")
        {
            return;
        }
        foreach (var doc in _documents.OfType<JObject>())
        {
            foreach (var key in new[] { "place", "date", "reportPlace", "reportDate", "homeroom", "homeroomName", "homeroomNiy", "headmaster", "headmasterName", "headmasterNiy" })
            {
                if (source[key] is not null)
                {
                    doc[key] = source[key].DeepClone();
                }
            }
        }
    }

    /// <summary>
    /// One draft file per user, kind, class, year and semester. Only the digits of the year are
    /// kept in the name, so separators such as a slash are dropped.
    /// </summary>
    private string DraftPath => Path.Combine(OfflineDatabaseService.DataRoot, "native-drafts", _session.CurrentUser!.Id.ToString(), $"{_kind}-{ClassId}-{new string(Year.Where(char.IsDigit).ToArray())}-{Semester}.json");

    /// <summary>
    /// Writes the loaded documents to the server, then mirrors them to the local draft file and
    /// clears the dirty flag. The local write only happens after the server call returns without
    /// throwing.
    /// </summary>
    private async Task SaveAsync()
    {
        RequireSelection();
        if (ReadOnlyHead || Locked)
        {
            throw new InvalidOperationException("Rapor terkunci. Batalkan TTD sebelum mengubah isian.");
        }
        if (_kind == "academic")
        {
            // Attendance validation throws before any request when the academic documents are not
            // valid.
            NativeDocumentForm.ValidateAcademicAttendance(_documents);
        }
        if (_kind == "star")
        {
            // Star save is scoped to the selected pupil. The sibling bulk action
            // performs the class-wide write.
            var result = await MutateAsync("save");
            if (result["report"] is JObject report)
            {
                // Replaces the stored record for this pupil; that also updates _bundle when it is
                // the selected pupil.
                StoreStarRecord(report);
            }
        }
        else
        {
            var result = await MutateAsync("save");
            // The previous bundle is kept when the response carries none.
            _bundle = result["bundle"] as JObject ?? _bundle;
            // Documents in the response are preferred, then those in the returned bundle. When
            // neither exists, the local documents stay as they are.
            if ((result["documents"] as JArray ?? _bundle?["documents"] as JArray) is { } saved)
            {
                var student = (string)Document?["studentId"];
                _documents = (JArray)saved.DeepClone();
                // The pupil list is rebound because the old NativeChoice items reference the
                // replaced documents; the previous pupil is then reselected by id.
                _students.ItemsSource = _documents.OfType<JObject>().Select(d => new NativeChoice((string)d["studentId"] ?? "", (string)d["studentName"] ?? "", d)).ToList();
                _students.SelectedItem = _students.Items.OfType<NativeChoice>().FirstOrDefault(s => s.Id == student);
            }
        }
        // Creates the draft directory on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(DraftPath)!);
        await File.WriteAllTextAsync(DraftPath, DraftContents().ToString());
        _dirty = false;
        _status.Text = _kind == "star" ? "Draf disimpan di server dan di komputer ini." : "Draf tersimpan dan diselaraskan dengan server.";
    }

    /// <summary>
    /// Compares a star document's own classId, year and semester with the current pickers.
    /// </summary>
    private bool StarRangeScope(JObject doc) =>
        (string)doc["classId"] == ClassId && (string)doc["year"] == Year && (string)doc["semester"] == Semester;

    /// <summary>
    /// A star document is locked when its stored record has a signing time or a signed, submitted
    /// or approved status. Pupils without a record are never locked.
    /// </summary>
    private bool StarDocumentLocked(JObject doc) =>
        _starRecords.OfType<JObject>().Any(r =>
            (string)r["student_id"] == (string)doc["studentId"] && (string)r["class_room_id"] == ClassId &&
            (string)r["academic_year"] == Year && (string)r["semester"] == Semester &&
            (r["wali_signed_at"]?.Type == JTokenType.String ||
             (string)r["status"] is "signed" or "submitted" or "approved"));

    /// <summary>
    /// Snapshot written to the local draft files. starClassRange is null for other kinds, and
    /// LoadReportsAsync only restores it for star.
    /// </summary>
    private JObject DraftContents() => new()
    {
        ["documents"] = _documents.DeepClone(),
        ["starClassRange"] = _kind == "star" ? _starClassRange.DeepClone() : null
    };

    /// <summary>Creates an initial class-wide value from older per-document values.</summary>
    private void InferStarClassRange()
    {
        // Keys already set, for example by a restored draft, are kept as they are.
        foreach (var key in StarSharedKeys)
        {
            if (_starClassRange[key] is not null)
            {
                continue;
            }
            // Take(2) stops after two distinct non-empty values, which is enough to tell a single
            // agreed value from several.
            var distinct = _documents.OfType<JObject>()
                .Where(StarRangeScope)
                .Select(d => (string)d[key] ?? "")
                .Where(v => v.Length > 0)
                .Distinct()
                .Take(2)
                .ToList();
            // A value becomes the class value only when every non-empty document agrees on it. For
            // example, places A, A and empty give A, while A and B leave the key unset.
            if (distinct.Count == 1)
            {
                _starClassRange[key] = distinct[0];
            }
        }
    }

    /// <summary>
    /// Overwrites the shared keys on every in-scope, unsigned star document; signed pupils keep
    /// their snapshot values.
    /// </summary>
    private void ApplyStarClassRange()
    {
        foreach (var doc in _documents.OfType<JObject>().Where(StarRangeScope).Where(d => !StarDocumentLocked(d)))
        {
            foreach (var key in StarSharedKeys)
            {
                if (_starClassRange[key] is not null)
                {
                    doc[key] = _starClassRange[key].DeepClone();
                }
            }
        }
    }

    /// <summary>
    /// Called on every keystroke in a shared field. It sets the class value and pushes it to all
    /// unlocked documents at once.
    /// </summary>
    private void UpdateStarClassRange(string key, string value)
    {
        RequireSelection();
        // Locked here reflects the selected pupil's record, so editing is refused while a signed
        // pupil is shown.
        if (_kind != "star" || ReadOnlyHead || Locked || !StarSharedKeys.Contains(key))
        {
            throw new InvalidOperationException("Isian ini hanya dapat diubah pada draf kelas ini.");
        }
        _starClassRange[key] = value;
        ApplyStarClassRange();
        _dirty = true;
        _status.Text = "Berlaku untuk seluruh draf siswa di kelas dan periode ini. Klik Simpan draf.";
    }

    /// <summary>
    /// Adds one text box per shared key, prefilled from the selected document. Typing in these
    /// boxes goes through UpdateStarClassRange, not through the document form.
    /// </summary>
    private void BuildStarClassRange()
    {
        var panel = new StackPanel();
        panel.Children.Add(NativeUi.Text("Isi sekali untuk seluruh siswa kelas ini pada tahun ajaran dan semester yang dipilih. Total bintang dan catatan tetap per siswa. Rapor yang sudah ditandatangani tetap terkunci.", 14));
        var fields = new List<(string label, FrameworkElement control)>();
        foreach (var key in StarSharedKeys)
        {
            var label = StarSharedLabels[key];
            var text = new TextBox
            {
                Text = (string)Document?[key] ?? "",
                MinHeight = 40,
                Margin = new Thickness(8),
                Padding = new Thickness(10, 8, 10, 8),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(text, label);
            // The 500-character limit is the same one applied when draft values are restored.
            text.MaxLength = 500;
            text.IsReadOnly = ReadOnlyHead || Locked;
            // Read-only boxes get no handler, so headmasters and signed reports can never trigger
            // class-wide writes.
            if (!text.IsReadOnly)
            {
                text.TextChanged += (_, _) => UpdateStarClassRange(key, text.Text);
            }
            fields.Add((label, text));
        }
        panel.Children.Add(NativeDocumentForm.ReportFieldTable(fields));
        _editor.Children.Add(NativeUi.Text("Isian sekali untuk seluruh kelas", 17));
        _editor.Children.Add(panel);
    }

    /// <summary>
    /// Saves every unlocked star document of the class, one request at a time, each with its own
    /// record's updated_at. If a request throws mid-way, the earlier saves remain and the draft
    /// file is not written.
    /// </summary>
    private async Task SaveAllStarAsync()
    {
        RequireSelection();
        // Unlike SaveAsync this ignores Locked, which only reflects the selected pupil; per-pupil
        // locks are filtered out below.
        if (ReadOnlyHead)
        {
            throw new InvalidOperationException("Rapor terkunci. Batalkan TTD sebelum mengubah isian.");
        }
        var docs = _documents.OfType<JObject>().Where(StarRangeScope).Where(d => !StarDocumentLocked(d)).ToList();
        if (docs.Count == 0)
        {
            _status.Text = "Tidak ada draf yang dapat disimpan untuk kelas ini (sudah ditandatangani semua atau belum ada siswa).";
            return;
        }
        var saved = 0;
        foreach (var document in docs)
        {
            var existing = ExistingStarRecord(document);
            // A pupil without a stored record sends a null expectedUpdatedAt.
            var result = await MutateAsync("save", document, (string)existing?["updated_at"]);
            if (result["report"] is JObject report)
            {
                StoreStarRecord(report);
                // Only responses that return a report are counted as saved.
                saved++;
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(DraftPath)!);
        await File.WriteAllTextAsync(DraftPath, DraftContents().ToString());
        _dirty = false;
        _status.Text = $"Draf {saved} siswa disimpan ke server dan di komputer ini.";
    }

    /// <summary>
    /// Sends one action to the kind's endpoint with the picker values, the trimmed note and an
    /// expectedUpdatedAt. Star actions target a single pupil.
    /// </summary>
    private Task<JObject> MutateAsync(string action, JObject starDocument = null, string expectedUpdatedAtOverride = null)
    {
        // When an explicit star document is given, only the override is used, so the selected
        // pupil's bundle time is never sent for another pupil.
        var payload = new JObject
        {
            ["action"] = action, ["classId"] = ClassId, ["year"] = Year, ["semester"] = Semester,
            ["note"] = _note.Text.Trim(), ["expectedUpdatedAt"] = starDocument is not null ? expectedUpdatedAtOverride : expectedUpdatedAtOverride ?? (string)_bundle?["updated_at"]
        };
        if (_kind == "star")
        {
            var document = starDocument ?? Document;
            payload["studentId"] = (string)document?["studentId"];
            // Only save and sign_wali carry the star document; other star actions send just the
            // pupil id.
            if (action is "sign_wali" or "save")
            {
                payload["document"] = document.DeepClone();
            }
        }
        else if (action == "save")
        {
            // Non-star saves send the whole class array in one request.
            payload["documents"] = _documents.DeepClone();
        }
        return _api.JsonAsync(Endpoint, payload);
    }

    /// <summary>
    /// Finds the stored record for the document's pupil under the current pickers, or null.
    /// </summary>
    private JObject ExistingStarRecord(JObject doc) => _starRecords.OfType<JObject>().FirstOrDefault(r =>
        (string)r["student_id"] == (string)doc["studentId"] && (string)r["class_room_id"] == ClassId &&
        (string)r["academic_year"] == Year && (string)r["semester"] == Semester);

    /// <summary>
    /// Drops any record with the same pupil, class, year and semester and appends the returned
    /// report, so the list keeps one entry for that combination.
    /// </summary>
    private void StoreStarRecord(JObject report)
    {
        var studentId = (string)report["student_id"];
        var classId = (string)report["class_room_id"];
        var year = (string)report["academic_year"];
        var semester = (string)report["semester"];
        _starRecords = new JArray(_starRecords.OfType<JObject>().Where(r =>
            !((string)r["student_id"] == studentId && (string)r["class_room_id"] == classId && (string)r["academic_year"] == year && (string)r["semester"] == semester)));
        _starRecords.Add(report);
        // The bundle follows the new report only when it belongs to the selected pupil.
        if (studentId == (string)Document?["studentId"])
        {
            _bundle = report;
        }
    }

    /// <summary>
    /// Writes the in-memory documents to the draft path captured at load. It is synchronous because
    /// it runs from the Unloaded handler.
    /// </summary>
    private void PersistDraft()
    {
        // Skips when nothing changed, for headmasters, before any load, and when there are no
        // documents.
        if (!_dirty || ReadOnlyHead || _loadedDraftPath.Length == 0 || _documents.Count == 0)
        {
            return;
        }
        // Only IO and permission errors are caught and reported in the status; any other exception
        // propagates.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_loadedDraftPath)!);
            File.WriteAllText(_loadedDraftPath, DraftContents().ToString());
        }
        catch (IOException)
        {
            _status.Text = "Draf lokal belum tersimpan. Periksa ruang penyimpanan komputer.";
        }
        catch (UnauthorizedAccessException)
        {
            _status.Text = "Draf lokal belum tersimpan. Periksa izin penyimpanan.";
        }
    }

    /// <summary>
    /// Performs a signing or review action. It checks the state, asks for confirmation, saves first
    /// where needed, gets PIN verification for signing actions, sends the action and then reloads.
    /// </summary>
    private async Task SignActionAsync(string action)
    {
        RequireSelection();
        if (action == "sign_wali" && Locked)
        {
            throw new InvalidOperationException("Rapor sudah ditandatangani. Batalkan TTD untuk memperbarui snapshot.");
        }
        // Submission needs a homeroom signature, shown either by the signed status or by a signing
        // timestamp.
        if (action == "submit" && ((string)_bundle?["status"] != "signed" && _bundle?["wali_signed_at"]?.Type != JTokenType.String))
        {
            throw new InvalidOperationException("TTD wali kelas diperlukan sebelum pengajuan.");
        }
        // Revision and rejection need a reason in the note box.
        if ((action is "revision" or "reject") && string.IsNullOrWhiteSpace(_note.Text)) { throw new InvalidOperationException("Isi alasan revisi atau penolakan."); }
        if (!NativeUi.Confirm(action.StartsWith("cancel") ? "Batalkan TTD ini? QR terkait tidak lagi berlaku setelah pembatalan berhasil." : "Lanjutkan tindakan pada rapor dan periode siswa yang dipilih?")) { return; }
        // Star reports skip this save, because MutateAsync sends the star document together with
        // the sign_wali request.
        if (action == "sign_wali" && _kind != "star")
        {
            // A signed snapshot must contain every score as its data was displayed.
            await SaveAsync();
        }
        // Star reports use the approve action where other kinds use sign_kepsek.
        var writeAction = _kind == "star" && action == "sign_kepsek" ? "approve" : action;
        // Only these three actions go through the PIN challenge; submit, revision, reject and the
        // cancel actions go straight to MutateAsync.
        if (writeAction is "sign_wali" or "sign_kepsek" or "approve")
        {
            // The options request sends the action context and returns a challenge id and the
            // consent text shown in the PIN dialog.
            var challenge = await _api.JsonAsync("/api/report-signature-authorization", new
            {
                mode = "options",
                pin = "pin",
                kind = _kind,
                action = writeAction,
                classId = ClassId,
                studentId = _kind == "star" ? (string)Document?["studentId"] : null,
                year = Year,
                semester = Semester,
                expectedUpdatedAt = (string)_bundle?["updated_at"],
                document = _kind == "star" && writeAction == "sign_wali" ? Document : null
            });
            // Cancelling the PIN dialog ends the action without sending anything further.
            var pin = AskSigningPin((string)challenge["consentText"] ?? "Setujui penandatanganan rapor ini?");
            if (pin is null)
            {
                return;
            }
            // The verify call runs before the write, so the action is only sent after it returns.
            await _api.JsonAsync("/api/report-signature-authorization", new
            {
                mode = "verify",
                challengeId = (string)challenge["challengeId"],
                consent = true,
                pin
            });
        }
        await MutateAsync(writeAction);
        // After the action, star drafts are written to disk rather than deleted; other kinds
        // delete their local draft file.
        if (_kind == "star")
        {
            _dirty = true;
            PersistDraft();
        }
        else if (File.Exists(DraftPath))
        {
            File.Delete(DraftPath);
        }
        // Cleared so that the reload does not start dirty because of this action.
        _dirty = false;
        await LoadReportsAsync();
    }

    /// <summary>
    /// Produces a PDF for the selected pupil, saving unsaved editable data first, then shows it in
    /// a viewer or saves it. The timings of the save and fetch steps are logged and shown.
    /// </summary>
    private async Task PdfAsync(bool save)
    {
        var total = System.Diagnostics.Stopwatch.StartNew();
        RequireSelection();
        // Saves first when dirty, or for non-star kinds with no bundle yet, but never for locked
        // or read-only reports. && binds tighter than ||, so the no-bundle test only applies to
        // non-star kinds.
        var savedFirst = (_dirty || _bundle is null && _kind != "star") && !Locked && !ReadOnlyHead;
        var saveElapsed = System.Diagnostics.Stopwatch.StartNew();
        if (savedFirst)
        {
            await SaveAsync();
        }
        saveElapsed.Stop();
        var fetchElapsed = System.Diagnostics.Stopwatch.StartNew();
        // Unsigned star reports are rendered locally from the document. Signed star reports and
        // all other kinds are fetched from the server by record id for star, or by bundle id
        // otherwise.
        var pdf = _kind == "star" && !Locked
            ? NativeReportPrint.StarDraft(Document)
            : await _api.PdfAsync($"{Endpoint}/pdf?{NativeApiService.Query((_kind == "star" ? "id" : "bundleId", (string)_bundle?["id"]), ("studentId", (string)Document?["studentId"]))}");
        fetchElapsed.Stop();
        total.Stop();
        var breakdown = savedFirst
            ? $"Waktu muat: simpan draf {saveElapsed.ElapsedMilliseconds}ms + unduh PDF {fetchElapsed.ElapsedMilliseconds}ms = {total.ElapsedMilliseconds}ms."
            : $"Waktu muat: unduh PDF {fetchElapsed.ElapsedMilliseconds}ms.";
        Log.Information("Pratinjau/cetak PDF {Kind}: simpan-dulu={SavedFirst} ({SaveMs}ms), unduh-PDF={FetchMs}ms, total-sampai-siap-ditampilkan={TotalMs}ms, ukuran={Bytes} bytes",
            _kind, savedFirst, saveElapsed.ElapsedMilliseconds, fetchElapsed.ElapsedMilliseconds, total.ElapsedMilliseconds, pdf.Length);
        // Star documents keep the pupil name under student rather than studentName.
        var name = $"Rapor-{_kind}-{Document?["studentName"] ?? Document?["student"]}";
        if (save)
            await SavePdfAsync(pdf, name);
        else
            new NativePdfWindow(pdf, name) { Owner = Window.GetWindow(this) }.ShowDialog();
        _status.Text = breakdown;
    }

    /// <summary>
    /// Writes one PDF per pupil into a ZIP file the user picks. The ZIP is built under a temporary
    /// name and moved into place only after every entry has been written.
    /// </summary>
    private async Task ClassPdfsAsync()
    {
        RequireSelection();
        // Non-star kinds save unsaved editable data first. Star documents are not saved here;
        // unsigned ones are rendered from their local state.
        if (_dirty || _bundle is null)
        {
            if (_kind != "star" && !Locked && !ReadOnlyHead)
            {
                await SaveAsync();
            }
        }
        var dialog = new SaveFileDialog { FileName = $"Rapor-{_kind}-satu-kelas.zip", Filter = "PDF satu kelas (ZIP)|*.zip" };
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }
        // The random suffix keeps the temporary name from colliding with an existing file, which
        // FileMode.CreateNew would refuse to overwrite.
        var temporary = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew))
            await using (var archive = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create))
            {
                var index = 0;
                foreach (var doc in _documents.OfType<JObject>())
                {
                    _status.Text = $"Menyiapkan PDF {++index} / {_documents.Count}…";
                    // Each star pupil uses its own stored record, while other kinds share the
                    // class bundle.
                    var record = _kind == "star"
                        ? _starRecords.OfType<JObject>().FirstOrDefault(r => (string)r["student_id"] == (string)doc["studentId"] && (string)r["class_room_id"] == ClassId && (string)r["academic_year"] == Year && (string)r["semester"] == Semester)
                        : _bundle;
                    // A star pupil with no record, or with an unsigned one, is treated as a draft.
                    var draft = _kind == "star" &&
                        record?["wali_signed_at"]?.Type != JTokenType.String &&
                        (string)record?["status"] is not ("signed" or "submitted" or "approved");
                    var pdf = _kind == "star" && draft
                        ? NativeReportPrint.StarDraft(doc)
                        : await _api.PdfAsync($"{Endpoint}/pdf?{NativeApiService.Query((_kind == "star" ? "id" : "bundleId", (string)record?["id"]), ("studentId", (string)doc["studentId"]))}");
                    // Invalid file-name characters are removed. The three-digit index prefix keeps
                    // entries unique and in list order, for example 001-Name.pdf.
                    var name = string.Concat((((string)doc["studentName"] ?? (string)doc["student"] ?? "Siswa").Where(c => !Path.GetInvalidFileNameChars().Contains(c))));
                    await using var stream = archive.CreateEntry($"{index:000}-{name}.pdf").Open();
                    await stream.WriteAsync(pdf);
                }
            }
            // Overwrites the chosen file only after the archive is complete and closed.
            File.Move(temporary, dialog.FileName, true);
            _status.Text = "PDF satu kelas tersimpan dalam berkas ZIP.";
        }
        finally
        {
            // Removes the partial file when anything failed or the move did not happen.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Asks the server for one merged PDF of the whole class for this kind and period, after the
    /// same conditional save as ClassPdfsAsync.
    /// </summary>
    private async Task ClassMergedPdfAsync()
    {
        RequireSelection();
        if (_dirty || _bundle is null)
        {
            if (_kind != "star" && !Locked && !ReadOnlyHead)
            {
                await SaveAsync();
            }
        }
        var query = NativeApiService.Query(("kind", _kind), ("classId", ClassId), ("year", Year), ("semester", Semester));
        var pdf = await _api.PdfAsync($"/api/rapor-cetak-massal?{query}");
        await SavePdfAsync(pdf, $"Rapor-{_kind}-satu-kelas-gabungan");
    }

    /// <summary>
    /// Opens a modal window listing the class's archived report files, with preview and refresh. It
    /// needs only a valid class id, not a loaded selection.
    /// </summary>
    private async Task ClassArchiveAsync()
    {
        if (!Guid.TryParse(ClassId, out _)) { throw new InvalidOperationException("Pilih kelas."); }
        // The class id is captured so the refresh button keeps listing the same class even if the
        // picker changes.
        var classId = ClassId;
        var result = await _api.JsonAsync($"/api/storage/raport?{NativeApiService.Query(("classId", classId))}");
        var panel = NativeUi.Panel();
        var notice = NativeUi.Text("PDF resmi mengikuti status TTD terbaru. Tautan unduhan berlaku sementara.");
        panel.Children.Add(notice);
        var grid = NativeUi.Grid(new[] { NativeUi.Column("Nama berkas", "[file_name]", 410), NativeUi.Column("Jenis", "[kind]", 170), NativeUi.Column("Tahun ajaran", "[academic_year]", 160), NativeUi.Column("Semester", "[semester]", 160) }, 420);
        grid.ItemsSource = result["files"] as JArray ?? [];
        panel.Children.Add(grid);
        var window = new Window { Title = "Arsip rapor kelas", Width = 1050, Height = 650, Owner = Window.GetWindow(this), Content = NativeUi.Body(panel), WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Errors here go to the notice text instead of through Run. Run's busy flag stays set
        // while this dialog is open, so a Run call would return without doing anything.
        panel.Children.Add(NativeUi.Button("Lihat / simpan berkas", () =>
        {
            if (grid.SelectedItem is not JObject row)
            {
                notice.Text = "Pilih berkas arsip."; return Task.CompletedTask;
            }
            try { RpmFilePreviewWindow.ShowPreview((string)row["file_name"], (string)row["url"] ?? "", window); }
            catch (Exception ex) { notice.Text = ex.Message; }
            return Task.CompletedTask;
        }, true));
        panel.Children.Add(NativeUi.Button("Perbarui daftar", async () =>
        {
            try
            {
                var refreshed = await _api.JsonAsync($"/api/storage/raport?{NativeApiService.Query(("classId", classId))}");
                grid.ItemsSource = refreshed["files"] as JArray ?? [];
                notice.Text = "Daftar arsip diperbarui.";
            }
            catch (Exception ex) { notice.Text = ex.Message; }
        }));
        window.ShowDialog();
    }

    /// <summary>
    /// Shows the signing queue filtered by status. Reviewing a row switches _kind to that row's
    /// kind, rebuilds the report selector, sets the pickers from the row and loads that class.
    /// </summary>
    private async Task QueueAsync()
    {
        _work.Children.Clear();
        var filter = NativeUi.Combo(_work, "Status pengajuan", ["submitted", "approved", "revision", "rejected"]); filter.SelectedIndex = 0; var grid = NativeUi.Grid(new[] { NativeUi.Column("Jenis", "[kind]", 160), NativeUi.Column("Kelas", "[class][name]", 180), NativeUi.Column("Siswa", "[student]", 210), NativeUi.Column("Tahun ajaran", "[academic_year]", 160), NativeUi.Column("Semester", "[semester]", 160), NativeUi.Column("Status", "[status]", 160), NativeUi.Column("Diperbarui", "[updated_at]", 220) }, 550);
        _work.Children.Add(grid);
        async Task load()
        {
            var result = await _api.JsonAsync($"/api/report-signature-queue?{NativeApiService.Query(("status", filter.SelectedItem?.ToString()))}");
            grid.ItemsSource = result["rows"] as JArray ?? [];
        }
        // async void is needed for the event handler signature; Run catches any error the load
        // throws.
        async void changed(object a, SelectionChangedEventArgs b) => await Run(load);
        filter.SelectionChanged += changed;
        _work.Children.Add(NativeUi.Button("Muat ulang", () => Run(load)));
        _work.Children.Add(NativeUi.Button("Periksa rapor terpilih", () => Run(async () =>
        {
            if (grid.SelectedItem is not JObject row)
            {
                throw new InvalidOperationException("Pilih pengajuan rapor.");
            }
            // Changing _kind changes SelectionKey, the endpoint and the draft path from here on.
            // Rows without a kind are treated as academic.
            _kind = (string)row["kind"] ?? "academic";
            // ReportSelectorAsync sees the queue mode and adds the back button.
            await ReportSelectorAsync();
            // The pickers are set before loading; their SelectionChanged handlers only toggle the
            // editor at this point.
            _classes.SelectedItem = _classes.Items.OfType<NativeChoice>().FirstOrDefault(c => c.Id == (string)row["class_room_id"]);
            _year.Text = (string)row["academic_year"] ?? "";
            _semesters.SelectedItem = (string)row["semester"];
            await LoadReportsAsync();
            // For star reports a queue row is one pupil's record, so that pupil is selected by
            // matching the record id to its student_id.
            if (_kind == "star")
            {
                var target = _starRecords.OfType<JObject>().FirstOrDefault(r => (string)r["id"] == (string)row["id"]);
                var selected = _students.Items.OfType<NativeChoice>().FirstOrDefault(s => s.Id == (string)target?["student_id"]);
                if (selected is null)
                {
                    _students.SelectedIndex = -1;
                    throw new InvalidOperationException("Siswa pada pengajuan ini tidak ditemukan. Muat ulang antrian.");
                }
                _students.SelectedItem = selected;
            }
        }), true));
        await load();
    }

    /// <summary>
    /// Lists a guardian's children's reports together with their education history. The search box
    /// filters the full list held in memory.
    /// </summary>
    private async Task ArchiveAsync()
    {
        _work.Children.Clear();
        var result = await _api.JsonAsync("/api/guardian-report-archive");
        AddEducationHistory(_work, result["history"] as JArray ?? []);
        var all = (result["reports"] as JArray ?? []).OfType<JObject>().ToList();
        var search = NativeUi.Input(_work, "Cari siswa, kelas, atau tahun ajaran");
        var grid = NativeUi.Grid(new[] { NativeUi.Column("Siswa", "[name]", 210), NativeUi.Column("Kelas", "[className]", 160), NativeUi.Column("Jenis", "[kind]", 160), NativeUi.Column("Tahun ajaran", "[year]", 160), NativeUi.Column("Semester", "[semester]", 160), NativeUi.Column("Disahkan", "[signedAt]", 230) }, 550);
        grid.ItemsSource = all;
        _work.Children.Add(grid);
        // Matching against each row's whole JSON text means any field, ids included, can match; an
        // empty search shows every row.
        search.TextChanged += (_, _) => grid.ItemsSource = all.Where(r => r.ToString().Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        async Task Save(bool save)
        {
            if (grid.SelectedItem is not JObject row)
            { throw new InvalidOperationException("Pilih rapor anak."); }
            // Each time a report is opened, its PDF is fetched by the row's id, kind and pupil.
            var pdf = await _api.PdfAsync($"/api/guardian-report-archive?{NativeApiService.Query(("id", (string)row["id"]), ("kind", (string)row["kind"]), ("studentId", (string)row["studentId"]), ("format", "pdf"))}");
            if (save)
                await SavePdfAsync(pdf, $"Rapor-{row["name"]}");
            else
                new NativePdfWindow(pdf, $"Rapor {row["name"]}") { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        _work.Children.Add(NativeUi.Button("Lihat / cetak rapor", () => Run(() => Save(false)), true));
        _work.Children.Add(NativeUi.Button("Simpan PDF", () => Run(() => Save(true))));
        _work.Children.Add(NativeUi.Button("Muat ulang", () => Run(ArchiveAsync)));
        _status.Text = $"{all.Count} rapor anak tersedia. Server memeriksa hubungan wali dan keabsahan TTD setiap kali rapor dibuka.";
    }

    /// <summary>
    /// Hosts the separate class schedule control inside the work area and initializes it.
    /// </summary>
    private async Task ScheduleAsync()
    {
        _work.Children.Clear();
        var schedule = new NativeClassScheduleWorkspace(_api);
        _work.Children.Add(schedule);
        await schedule.InitializeAsync();
        _status.Text = "";
    }

    /// <summary>
    /// Merges draft or imported documents into the loaded ones. The whole input is validated first
    /// and throws before anything changes; then only editable fields are copied into matching
    /// unsigned documents, and the data is marked dirty.
    /// </summary>
    private void MergeDrafts(JArray drafts)
    {
        // Limits: at most 100 star documents or 200 of other kinds, and every item must be an
        // object.
        if (drafts.Count > (_kind == "star" ? 100 : 200) || drafts.Any(d => d is not JObject)) { throw new InvalidOperationException("Isi cadangan tidak valid atau terlalu banyak."); }
        foreach (var draft in drafts.OfType<JObject>())
        {
            // Activity rows are capped at 60 and extracurricular entries at 10, and each entry
            // must be an object.
            if (draft["rows"] is JArray rows && (rows.Count > 60 || rows.Any(r => r is not JObject)))
                throw new InvalidOperationException("Maksimal 60 baris kegiatan per rapor.");
            if (draft["extras"] is JArray extras && (extras.Count > 10 || extras.Any(r => r is not JObject)))
                throw new InvalidOperationException("Maksimal 10 ekstrakurikuler per rapor.");
            // A raporType, when present, must be sts or sas.
            if (draft["raporType"] is not null && draft["raporType"].ToString() is not ("sts" or "sas"))
                throw new InvalidOperationException("Jenis rapor harus STS atau SAS.");
            foreach (var value in draft.Descendants().OfType<JValue>())
            {
                if (value.Type == JTokenType.String)
                {
                    var length = value.ToString().Length;
                    // String caps are 12000 characters for a star note, 1000 for other star
                    // strings and 5000 for any string in other kinds. Descendants makes the check
                    // cover nested strings too.
                    var max = _kind == "star" && value.Parent is JProperty property && property.Name == "note" ? 12000 : _kind == "star" ? 1000 : 5000;
                    if (length > max) { throw new InvalidOperationException("Isian cadangan terlalu panjang."); }
                }
            }
        }
        if (_kind == "academic")
        {
            // Attendance validation runs on the incoming drafts before anything is copied.
            NativeDocumentForm.ValidateAcademicAttendance(drafts);
        }
        foreach (var current in _documents.OfType<JObject>())
        {
            // Signed star pupils are skipped, so their stored snapshot is never overwritten.
            if (_kind == "star" && _starRecords.OfType<JObject>().Any(r =>
                (string)r["student_id"] == (string)current["studentId"] &&
                (string)r["class_room_id"] == ClassId && (string)r["academic_year"] == Year && (string)r["semester"] == Semester &&
                (r["wali_signed_at"]?.Type == JTokenType.String ||
                 (string)r["status"] is "signed" or "submitted" or "approved")))
            {
                continue;
            }
            // A draft matches on pupil id, on year (read from year or academicYear) and on
            // semester. A draft without a classId matches any class; otherwise its class must
            // match.
            var source = drafts.OfType<JObject>().FirstOrDefault(d => (string)d["studentId"] == (string)current["studentId"] &&
                ((string)d["year"] ?? (string)d["academicYear"]) == Year && (string)d["semester"] == Semester &&
                (string.IsNullOrEmpty((string)d["classId"]) || (string)d["classId"] == ClassId));
            if (source is null)
            {
                continue;
            }
            // Only these keys are copied; scores, names and ids stay as loaded from the server.
            foreach (var key in new[] { "place", "date", "reportPlace", "reportDate", "school", "homeroom", "homeroomName", "homeroomNiy", "headmaster", "headmasterName", "headmasterNiy", "note", "homeroomNotes", "highest", "lowest", "total", "extras", "rows", "raporType", "promotion" })
            {
                if (source[key] is not null)
                {
                    current[key] = source[key].DeepClone();
                }
            }
            if (_kind == "academic")
            {
                foreach (var key in new[] { "nisn", "phase", "address" })
                {
                    if (source[key] is not null) { current[key] = source[key].DeepClone(); }
                }
                // Manual attendance is copied only when it is a real boolean, and the absence
                // counts only when that flag is true.
                if (source["absentManual"]?.Type == JTokenType.Boolean)
                {
                    current["absentManual"] = source["absentManual"].DeepClone();
                    if ((bool)source["absentManual"] && source["absent"] is JObject absent)
                    {
                        current["absent"] = absent.DeepClone();
                    }
                }
            }
        }
        _dirty = true;
    }

    /// <summary>
    /// Parses a grade label into 1-6. It accepts digits or roman numerals after an optional kelas,
    /// level or tingkat prefix, and anything else gives 0. For example, Kelas IV becomes iv at
    /// index 3, so 4, while kelas 7 gives 0.
    /// </summary>
    private static int ClassLevel(string value)
    {
        var normalized = Regex.Replace((value ?? "").Trim().ToLowerInvariant(), @"^(kelas|level|tingkat)\s+", "");
        if (int.TryParse(normalized, out var level))
        {
            return level is >= 1 and <= 6 ? level : 0;
        }
        return Array.IndexOf(["i", "ii", "iii", "iv", "v", "vi"], normalized) + 1;
    }

    /// <summary>
    /// Takes the first four-digit number starting with 1 or 2 anywhere in the text, or 0 if there
    /// is none, so a two-year span yields its first year.
    /// </summary>
    private static int YearStart(string value) => int.TryParse(Regex.Match(value ?? "", @"[12]\d{3}").Value, out var year) ? year : 0;
    /// <summary>
    /// Today's date at a fixed UTC+8 offset in yyyy-MM-dd form. It is the default promotion date
    /// and also the latest date allowed.
    /// </summary>
    private static string SchoolToday => TimeProvider.System.GetUtcNow().ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Lists promotion requests by status and year, 50 per page. Selecting a request shows its
    /// roster; pending requests also get a target class picker and an approval button.
    /// </summary>
    private async Task PromotionsAsync()
    {
        _work.Children.Clear();
        _work.Children.Add(NativeUi.Text("Sistem membuat pengajuan berdasarkan akhir atau pergantian tahun ajaran. Guru tidak perlu mengajukan. Siswa berubah tingkat setelah operator menyetujui."));
        var status = NativeUi.Combo(_work, "Status", ["pending", "approved", "cancelled", "all"]); status.SelectedIndex = 0;
        var year = NativeUi.Input(_work, "Tahun ajaran (kosong untuk semua)");
        var body = new StackPanel();
        // The page number is shared by load and the paging buttons through the closure.
        var page = 1;
        async Task load()
        {
            var data = await _api.JsonAsync($"/api/class-promotions?{NativeApiService.Query(("status", status.SelectedItem?.ToString()), ("year", year.Text.Trim()), ("page", page.ToString()))}");
            body.Children.Clear();
            var requests = (data["requests"] as JArray ?? []).OfType<JObject>().ToList();
            body.Children.Add(NativeUi.Text($"{data["count"]} pengajuan · Halaman {page}"));
            var grid = NativeUi.Grid(new[] { NativeUi.Column("Kelas", "[source_class_name]", 180), NativeUi.Column("Tahun ajaran", "[academic_year]", 160), NativeUi.Column("Status", "[status]", 160), NativeUi.Column("Keterangan", "[blocked_reason]", 350) }, 300);
            grid.ItemsSource = requests;
            body.Children.Add(grid);
            var review = new StackPanel();
            body.Children.Add(review);
            // Each load creates a new grid with its own handler, so the review panel always
            // belongs to the current page.
            grid.SelectionChanged += (_, _) =>
            {
                review.Children.Clear();
                if (grid.SelectedItem is not JObject request) return;
                // Level 6 means graduation, which needs no target class.
                var graduation = (int?)request["source_level"] == 6;
                review.Children.Add(NativeUi.Text(graduation
                    ? "Akhir kelas VI: setelah disetujui menjadi alumni."
                    : "Naik satu tingkat ke kelas tahun ajaran berikutnya."));
                var roster = NativeUi.Grid(new[]
                {
                    NativeUi.Column("Absen", "[rollNumber]", 75),
                    NativeUi.Column("Siswa", "[name]", 260),
                    NativeUi.Column("NISN", "[nisn]", 160),
                    NativeUi.Column("Keputusan rapor", "[decisionLabel]", 210)
                }, 300);
                // Works on a clone so that the added decisionLabel does not alter the request
                // object.
                var source = (JArray)(request["roster"]?.DeepClone() ?? new JArray());
                foreach (var item in source.OfType<JObject>())
                {
                    item["decisionLabel"] = item["decision"]?.ToString() switch
                    {
                        "promote" => "Naik / lulus",
                        "held" => "Tidak naik",
                        _ => "Belum disahkan"
                    };
                }
                roster.ItemsSource = source;
                review.Children.Add(roster);
                // Non-pending requests only show how many pupils were processed and where they
                // went.
                if ((string)request["status"] != "pending")
                {
                    review.Children.Add(NativeUi.Text($"{request["result_count"]} siswa diproses ke {request["target_class_name"]}."));
                    return;
                }
                review.Children.Add(NativeUi.Text((string)request["blocked_reason"] ?? "Rapor siap. Siswa tidak naik tetap pada tingkatnya. Arsip tetap tersimpan."));
                ComboBox target = null;
                if (!graduation)
                {
                    // Targets must be in the same school, one level up, and in an academic year
                    // whose start year is exactly one more. For example, a level 3 request offers
                    // level 4 classes of the following year.
                    var nextLevel = (int?)request["source_level"] is { } sourceLevel ? sourceLevel + 1 : (int?)null;
                    var choices = (data["classes"] as JArray ?? []).OfType<JObject>()
                        .Where(c => (string)c["school_id"] == (string)request["school_id"] &&
                                    ClassLevel((string)c["grade_level"]) == nextLevel &&
                                    YearStart((string)c["academic_year"]) == YearStart((string)request["academic_year"]) + 1)
                        .Select(c => new NativeChoice((string)c["class_room_id"] ?? "", $"{c["class_name"]} · {c["academic_year"]}", c))
                        .ToList();
                    target = NativeUi.Combo(review, "Kelas tujuan tahun ajaran berikutnya", choices);
                    // A single candidate is preselected; with no candidates a hint is shown
                    // instead.
                    if (choices.Count == 1) target.SelectedIndex = 0; if (choices.Count == 0) review.Children.Add(NativeUi.Text("Siapkan kelas tujuan satu tingkat di atas pada Data Kelas."));
                }
                var date = NativeUi.Input(review, "Tanggal pelaksanaan (TTTT-BB-HH)", SchoolToday);
                var button = NativeUi.Button(graduation ? "Setujui kelulusan kelas VI" : "Setujui kenaikan kelas", () => Run(async () =>
                {
                    if ((bool?)request["ready"] != true) { throw new InvalidOperationException("Pengajuan belum siap disetujui."); }
                    var targetId = (target?.SelectedItem as NativeChoice)?.Id;
                    if (!graduation && string.IsNullOrEmpty(targetId)) { throw new InvalidOperationException("Pilih kelas tujuan tahun ajaran berikutnya."); }
                    // The date must be exactly yyyy-MM-dd and no later than today. Ordinal
                    // comparison works here because both values use the same fixed-width format.
                    if (!DateTime.TryParseExact(date.Text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _) || string.CompareOrdinal(date.Text, SchoolToday) > 0) { throw new InvalidOperationException("Tanggal pelaksanaan tidak valid."); }
                    if (!NativeUi.Confirm($"Setujui pengajuan {request["source_class_name"]}? Siswa diproses sesuai keputusan rapor yang disahkan.")) return;
                    // The request's revision is sent along with its id, the target class (null for
                    // graduation) and the date.
                    await _api.JsonAsync("/api/class-promotions", new { id = (string)request["id"], revision = (string)request["revision"], targetClassRoomId = graduation ? null : targetId, date = date.Text });
                    await load();
                    _status.Text = "Pengajuan disetujui. Riwayat kelas dan arsip rapor tetap tersimpan.";
                }), true);
                // Disabled when the request is not ready, and the click handler checks readiness
                // again.
                button.IsEnabled = (bool?)request["ready"] == true;
                review.Children.Add(button);
            };
            if (!requests.Any()) body.Children.Add(NativeUi.Text("Belum ada pengajuan pada filter ini."));
            if (page > 1) body.Children.Add(NativeUi.Button("Sebelumnya", () => Run(async () => { page--; await load(); })));
            // Next is shown while the pages up to this one cover fewer than count rows. For
            // example, page 2 with a count of 120 shows it because 100 < 120. An absent count
            // hides it.
            if (page * 50 < (int?)data["count"]) body.Children.Add(NativeUi.Button("Berikutnya", () => Run(async () => { page++; await load(); })));
        }
        _work.Children.Add(NativeUi.Button("Muat pengajuan otomatis", () => Run(async () => { page = 1; await load(); })));
        _work.Children.Add(body);
        await load();
    }

    /// <summary>
    /// Searches alumni by name and graduation year, 50 per page, and loads one alumnus's education
    /// history on demand.
    /// </summary>
    private async Task AlumniAsync()
    {
        _work.Children.Clear();
        _work.Children.Add(NativeUi.Text("Daftar umum siswa yang telah lulus kelas VI setelah persetujuan operator. Arsip rapor tetap terhubung ke akun wali."));
        var search = NativeUi.Input(_work, "Nama siswa"); var year = NativeUi.Input(_work, "Tahun kelulusan (kosong untuk semua)");
        var body = new StackPanel(); var page = 1;
        async Task load()
        {
            var data = await _api.JsonAsync($"/api/school-alumni?{NativeApiService.Query(("q", search.Text.Trim()), ("year", year.Text.Trim()), ("page", page.ToString()))}");
            body.Children.Clear(); body.Children.Add(NativeUi.Text($"{data["count"]} alumni · Halaman {page}"));
            var grid = NativeUi.Grid(new[] { NativeUi.Column("Nama", "[student][full_name]", 240), NativeUi.Column("NISN", "[student][nisn]", 160), NativeUi.Column("Nama wali", "[student][guardian_name]", 240), NativeUi.Column("Tahun", "[academic_year]", 160), NativeUi.Column("Lulus", "[graduated_on]", 160) }, 300);
            grid.ItemsSource = data["alumni"] as JArray ?? [];
            body.Children.Add(grid);
            var history = new StackPanel();
            body.Children.Add(NativeUi.Button("Lihat riwayat pendidikan", () => Run(async () =>
            {
                if (grid.SelectedItem is not JObject alumni)
                {
                    throw new InvalidOperationException("Pilih siswa alumni.");
                }
                var detail = await _api.JsonAsync($"/api/school-alumni?{NativeApiService.Query(("studentId", (string)alumni["student_id"]))}");
                history.Children.Clear();
                // The detail holds a single history object, so it is wrapped in an array for
                // AddEducationHistory.
                AddEducationHistory(history, detail["history"] is JObject h ? new JArray(h.DeepClone()) : []);
            })));
            body.Children.Add(history);
            if (page > 1) body.Children.Add(NativeUi.Button("Sebelumnya", () => Run(async () => { page--; await load(); })));
            if (page * 50 < (int?)data["count"]) body.Children.Add(NativeUi.Button("Berikutnya", () => Run(async () => { page++; await load(); })));
        }
        _work.Children.Add(NativeUi.Button("Cari / muat ulang", () => Run(async () => { page = 1; await load(); }))); _work.Children.Add(body); await load();
    }

    /// <summary>
    /// Adds one collapsible section per history, showing the guardian name, the status and the
    /// class memberships.
    /// </summary>
    private static void AddEducationHistory(StackPanel parent, JArray histories)
    {
        foreach (var history in histories.OfType<JObject>())
        {
            var panel = new StackPanel();
            panel.Children.Add(NativeUi.Text($"Nama wali: {history["guardianName"]} · {((string)history["status"] == "alumni" ? $"Alumni · Lulus {history["graduatedOn"]}" : "Siswa aktif")}"));
            var grid = NativeUi.Grid(new[] { NativeUi.Column("Kelas", "[className]", 220), NativeUi.Column("Tahun ajaran", "[year]", 160), NativeUi.Column("Absen", "[rollNumber]", 80), NativeUi.Column("Akhir keanggotaan", "[endedAt]", 220) }, 300);
            grid.ItemsSource = history["classes"] as JArray ?? [];
            panel.Children.Add(grid);
            parent.Children.Add(new Expander { Header = $"Riwayat pendidikan · {history["name"]}", Content = panel });
        }
    }

    /// <summary>Prompts for consent and the signing PIN.</summary>
    private string AskSigningPin(string consent)
    {
        // The modal dialog returns the PIN only when it validates as 6-12 digits on accept. Cancel
        // or closing the window returns null.
        var panel = NativeUi.Panel();
        panel.Children.Add(NativeUi.Text(consent));
        var pin = PinInput(panel, "PIN TTD (6-12 angka)");
        var dialog = new Window { Title = "Persetujuan dan PIN TTD", Owner = Window.GetWindow(this), Width = 560, SizeToContent = SizeToContent.Height, MaxHeight = 700, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = NativeUi.Body(panel) };
        panel.Children.Add(NativeUi.Button("Setujui dan tanda tangani", () =>
        {
            if (!Regex.IsMatch(pin.Password, "^[0-9]{6,12}$"))
            {
                MessageBox.Show(dialog, "PIN TTD harus terdiri dari 6-12 angka.");
                return Task.CompletedTask;
            }
            dialog.DialogResult = true;
            return Task.CompletedTask;
        }, true));
        panel.Children.Add(NativeUi.Button("Batal", () => { dialog.DialogResult = false; return Task.CompletedTask; }));
        var value = dialog.ShowDialog() == true ? pin.Password : null;
        // The box is cleared as soon as the value has been read.
        pin.Clear();
        return value;
    }

    /// <summary>
    /// Shows PIN registration for eligible accounts. After a reset request or a PIN change, the
    /// screen rebuilds itself by calling KeysAsync again.
    /// </summary>
    private async Task KeysAsync()
    {
        _work.Children.Clear();
        var summary = await _api.JsonAsync("/api/signing-pin");
        if ((bool?)summary["canRegister"] != true)
        {
            _status.Text = "PIN TTD tersedia pada akun guru dan kepala sekolah.";
            return;
        }
        var configured = (bool?)summary["configured"] == true;
        var pendingReset = (bool?)summary["pendingReset"] == true;
        _work.Children.Add(NativeUi.Text("Buat PIN konfirmasi TTD dari akun Anda. PIN yang sama digunakan di web, desktop, dan mobile, langsung aktif tanpa verifikasi operator."));
        _work.Children.Add(NativeUi.Text(configured ? "PIN TTD sudah dibuat." : "PIN TTD belum dibuat."));
        if (configured && pendingReset)
        {
            _work.Children.Add(NativeUi.Text("Pengajuan reset PIN TTD terkirim dan menunggu operator. Setelah operator mereset, Anda dapat langsung membuat PIN TTD baru tanpa PIN lama."));
        }
        else if (configured)
        {
            _work.Children.Add(NativeUi.Button("Lupa PIN TTD? Ajukan reset ke operator", () => Run(async () =>
            {
                await _api.JsonAsync("/api/signing-pin/request-reset", new { });
                await KeysAsync();
                _status.Text = "Pengajuan reset PIN TTD terkirim. Operator akan mereset PIN Anda.";
            })));
        }
        // The current PIN is asked for only when one exists and no reset is pending, so after an
        // operator reset a new PIN is set without it.
        var current = configured && !pendingReset ? PinInput(_work, "PIN TTD saat ini") : null;
        var pin = PinInput(_work, configured ? "PIN TTD baru (6-12 angka)" : "PIN TTD (6-12 angka)");
        var confirmation = PinInput(_work, "Konfirmasi PIN TTD");
        _work.Children.Add(NativeUi.Button(configured ? "Ganti PIN TTD" : "Buat PIN TTD", () => Run(async () =>
        {
            if (!Regex.IsMatch(pin.Password, "^[0-9]{6,12}$"))
            {
                throw new InvalidOperationException("PIN TTD harus terdiri dari 6-12 angka.");
            }
            if (pin.Password != confirmation.Password)
            {
                throw new InvalidOperationException("Konfirmasi PIN TTD tidak sama.");
            }
            // An empty current PIN is sent when none was asked for.
            await _api.JsonAsync("/api/signing-pin", new { pin = pin.Password, confirmation = confirmation.Password, currentPin = current?.Password ?? "" });
            pin.Clear();
            confirmation.Clear();
            current?.Clear();
            await KeysAsync();
            _status.Text = "PIN TTD tersimpan dan dapat langsung digunakan.";
        }), true));
        _status.Text = "Gunakan PIN TTD pribadi untuk menandatangani rapor.";
    }

    private static PasswordBox PinInput(Panel panel, string label)
    {
        panel.Children.Add(NativeUi.Text(label));
        var box = new PasswordBox { MaxLength = 12, MinHeight = 40, Padding = new Thickness(10), Margin = new Thickness(0, 4, 0, 12) };
        AutomationProperties.SetName(box, label);
        panel.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Strips invalid file-name characters from the suggested name; nothing is written when the
    /// dialog is cancelled.
    /// </summary>
    private static async Task SavePdfAsync(byte[] pdf, string name)
    {
        var dialog = new SaveFileDialog { FileName = $"{string.Concat(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)))}.pdf", Filter = "PDF|*.pdf" };
        if (dialog.ShowDialog() == true)
            await File.WriteAllBytesAsync(dialog.FileName, pdf);
    }

    /// <summary>
    /// The format marker, version and kind written here are what ImportAsync checks when the file
    /// comes back.
    /// </summary>
    private async Task ExportAsync()
    {
        RequireSelection();
        var dialog = new SaveFileDialog { FileName = $"rapor-{_kind}.json", Filter = "Cadangan rapor|*.json" };
        if (dialog.ShowDialog() == true)
            await File.WriteAllTextAsync(dialog.FileName, new JObject { ["format"] = _kind == "star" ? "solvovel-star-report" : "solvovel-native-report", ["version"] = 1, ["kind"] = _kind, ["reports"] = _documents.DeepClone() }.ToString());
    }

    /// <summary>
    /// Imports a JSON backup made by ExportAsync or, for academic reports, an Excel file parsed by
    /// the server. Either way the result is merged into the loaded documents without saving.
    /// </summary>
    private async Task ImportAsync()
    {
        RequireSelection();
        if (Locked || ReadOnlyHead)
        {
            throw new InvalidOperationException("Rapor terkunci.");
        }
        var dialog = new OpenFileDialog { Filter = _kind == "academic" ? "Cadangan / nilai Excel|*.json;*.xlsx;*.xlsm" : "Cadangan rapor|*.json" };
        if (!dialog.ShowDialog().GetValueOrDefault()) { return; }
        // Files over 5 MB are refused before they are read.
        if (new FileInfo(dialog.FileName).Length > 5 * 1024 * 1024) { throw new InvalidOperationException("Berkas maksimal 5 MB."); }
        if (Path.GetExtension(dialog.FileName).Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            var payload = NativeApiService.ParseJson(await File.ReadAllTextAsync(dialog.FileName));
            // Star backups are not checked for kind, because their format marker already differs
            // from the other kinds.
            if ((string)payload["format"] != (_kind == "star" ? "solvovel-star-report" : "solvovel-native-report") || (int?)payload["version"] != 1 || (_kind != "star" && (string)payload["kind"] != _kind))
            {
                throw new InvalidOperationException("Format cadangan tidak sesuai jenis rapor.");
            }
            MergeDrafts(payload["reports"] as JArray ?? throw new InvalidOperationException("Cadangan tidak berisi rapor."));
        }
        else
        {
            // Excel files are uploaded along with the class and period, and the server returns
            // documents to merge.
            using var content = new MultipartFormDataContent();
            content.Add(new ByteArrayContent(await File.ReadAllBytesAsync(dialog.FileName)), "file", Path.GetFileName(dialog.FileName));
            foreach (var pair in new[] { ("classId", ClassId), ("year", Year), ("semester", Semester) })
            {
                content.Add(new StringContent(pair.Item2), pair.Item1);
            }
            var payload = await _api.UploadAsync("/api/raport-akademik/import", content);
            MergeDrafts(payload["documents"] as JArray ?? []);
        }
        // Redraws the form so the merged values appear; the user must still save for them to reach
        // the server.
        ShowDocument();
        _status.Text = "Isian cadangan diimpor. Identitas siswa dan nilai sumber tetap berasal dari server. Simpan draf untuk menerapkan.";
    }
}
