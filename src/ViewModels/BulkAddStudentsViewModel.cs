/*
 * Turns pasted or loaded student lists into validated drafts, then creates an account for each
 * ready row, optionally adding it to a target class. RawText is parsed by ParseRows into Rows, and
 * _parsedSource records which text produced them, so saving is allowed only while they match.
 * SaveAsync checks each NISN against the registered students and creates the missing accounts. It
 * stores CreatedUserId on each row so that a retry skips account creation and repeats only a
 * failed class step. IsSaving disables every command during a save, and ReadyCount drives both
 * CanSave and SaveLabel.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.VisualBasic.FileIO;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Win32;
using SolleDex.Models;
using SolleDex.Services;
using Serilog;

namespace SolleDex.ViewModels;

public partial class BulkAddStudentsViewModel(IBulkStudentStore supabaseService, Guid? targetClassRoomId = null) : ObservableObject
{
    /// <summary>
    /// The header names match the ones ParseRows looks up, and the second sample row leaves the
    /// phone empty.
    /// </summary>
    private const string TemplateCsv = "nisn,nama_lengkap,phone\n0012345678,Ahmad Santoso,081234567890\n0012345679,Budi Setiawan,\n";
    private readonly IBulkStudentStore _supabaseService = supabaseService;
    private readonly Guid? _targetClassRoomId = targetClassRoomId;
    [ObservableProperty] private string _rawText = string.Empty;
    [ObservableProperty] private ObservableCollection<BulkStudentDraft> _rows = [];
    [ObservableProperty] private string _statusMessage = targetClassRoomId is null
        ? "Tempel daftar, atau muat file CSV. Satu baris untuk satu siswa."
        : "Tempel daftar, atau muat file CSV. Siswa otomatis masuk ke kelas ini.";
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private int _readyCount;

    /// <summary>
    /// Set once any row receives an account and never reset; it switches SaveLabel to the retry
    /// wording.
    /// </summary>
    public bool HasCreatedStudents { get; private set; }
    /// <summary>
    /// ReadyCount 3 before any creation gives "Simpan (3)"; two rows left after a partial save give
    /// "Coba lagi (2)". HasCreatedStudents raises no change event itself, so SaveAsync notifies
    /// SaveLabel explicitly.
    /// </summary>
    public string SaveLabel => ReadyCount == 0 ? "Simpan" : HasCreatedStudents ? $"Coba lagi ({ReadyCount})" : $"Simpan ({ReadyCount})";
    public bool CanEditInput => !IsSaving;
    public string Summary { get; private set; } = string.Empty;

    public event Action? RequestClose;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void DownloadTemplate()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Simpan template siswa",
            Filter = "CSV (*.csv)|*.csv",
            FileName = "template_siswa.csv",
        };
        // A cancelled dialog returns false or null and leaves the status unchanged.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Written as UTF-8 with a BOM; ParseRows strips a leading BOM when the file is read
            // back.
            File.WriteAllText(dialog.FileName, TemplateCsv, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            StatusMessage = "Template CSV tersimpan.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "Template gagal disimpan. Pilih folder yang dapat ditulis.";
        }
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void LoadFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Pilih file CSV siswa",
            Filter = "CSV (*.csv)|*.csv|Semua file|*.*",
            Multiselect = false,
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The file size is checked before reading so that an oversized file is never loaded;
            // ParseRows applies a similar 200,000-character limit to pasted text.
            if (new FileInfo(dialog.FileName).Length > 200_000)
            {
                StatusMessage = "Ukuran CSV maksimal 200 KB.";
                return;
            }
            // Setting RawText runs OnRawTextChanged before Parse replaces Rows.
            RawText = File.ReadAllText(dialog.FileName);
            Parse();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "File tidak dapat dibaca. Tutup file jika sedang digunakan, lalu coba lagi.";
        }
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Parse()
    {
        // Once a row has an account, re-parsing the same text would discard the CreatedUserId that
        // lets a retry skip account creation, so the current rows are kept and only the summary is
        // repeated.
        if (_parsedSource == RawText && Rows.Any(row => row.CreatedUserId.HasValue))
        {
            StatusMessage = $"{Summary} Gunakan Coba lagi untuk melanjutkan baris yang gagal.";
            return;
        }
        var parsed = ParseRows(RawText);
        Rows.Clear();
        foreach (var row in parsed) Rows.Add(row);
        // CanSave and OnRawTextChanged compare against this value to tell whether Rows are stale.
        _parsedSource = RawText;
        ReadyCount = Rows.Count(row => row.CanCreate);
        var failed = Rows.Count - ReadyCount;
        StatusMessage = Rows.Count == 0
            ? "Tidak ada baris siswa yang bisa dibaca."
            : failed == 0
                ? $"{ReadyCount} siswa siap disimpan. Mereka masuk hanya dengan NISN."
                : $"{ReadyCount} siswa siap disimpan, {failed} baris perlu diperbaiki.";
        // ReadyCount and _parsedSource have both changed, and both feed CanSave.
        SaveCommand.NotifyCanExecuteChanged();
    }

    private bool CanEdit() => !IsSaving;
    private bool CanSave() => !IsSaving && ReadyCount > 0 && _parsedSource == RawText;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Re-parses if the rows are stale or empty; Parse may still keep the existing rows under
        // its early-return rule.
        if (!string.Equals(_parsedSource, RawText, StringComparison.Ordinal) || Rows.Count == 0) Parse();
        if (ReadyCount == 0) return;
        // This check runs before IsSaving is set, so going offline changes no row.
        if (!_supabaseService.IsOnline)
        {
            StatusMessage = "Tambah siswa sekaligus membutuhkan koneksi ke server.";
            return;
        }

        IsSaving = true;
        // Rows with an account whose class step failed keep CanCreate true, so they are included
        // again here.
        var ready = Rows.Where(row => row.CanCreate).ToList();
        int created = 0;
        int failed = 0;
        try
        {
            var registered = await _supabaseService.GetRegisteredStudentsAsync();
            // Maps each trimmed NISN to the name of its first registered owner; later duplicates
            // from the server collapse into that entry.
            var owners = registered.Where(student => !string.IsNullOrWhiteSpace(student.Nisn))
                .GroupBy(student => student.Nisn.Trim())
                .ToDictionary(group => group.Key, group => group.First().FullName);
            for (int index = 0; index < ready.Count; index++)
            {
                var row = ready[index];
                StatusMessage = $"Menyimpan {index + 1} dari {ready.Count}: {row.FullName}";
                // Only rows without an account are checked, because a row created earlier would
                // otherwise find its own NISN in owners and be rejected.
                if (!row.CreatedUserId.HasValue && owners.TryGetValue(row.Nisn, out var existingOwner))
                {
                    row.CanCreate = false;
                    row.Status = $"NISN sudah dipakai oleh {existingOwner}.";
                    failed++;
                    continue;
                }
                // A row that already has an account gets a Profile holding only its Id, so only
                // the class step is repeated.
                var student = row.CreatedUserId.HasValue
                    ? new Profile { Id = row.CreatedUserId.Value }
                    : await _supabaseService.SaveUserAsync(new UserFormModel
                    {
                        FullName = row.FullName,
                        Email = $"{row.Nisn}@siswa.solvovel.sch.id",
                        Password = SupabaseService.NewInternalStudentPassword(),
                        Phone = string.IsNullOrWhiteSpace(row.Phone) ? null : row.Phone,
                        Nisn = row.Nisn,
                        Role = UserRole.Siswa,
                    });
                if (student is null)
                {
                    row.Status = _supabaseService.LastError ?? "Gagal menyimpan.";
                    failed++;
                    continue;
                }
                // Recorded before the class step, so the account is still known on a retry even if
                // that step fails.
                row.CreatedUserId = student.Id;
                HasCreatedStudents = true;
                owners[row.Nisn] = row.FullName;
                // The class step is skipped when there is no target class or the Id is Guid.Empty;
                // such rows count as successes.
                if (_targetClassRoomId is Guid classRoomId && student.Id != Guid.Empty
                    && !await _supabaseService.AddStudentsToClassAsync(classRoomId, [student.Id]))
                {
                    // CanCreate stays true, so the next Save retries only the class step, using
                    // the stored id.
                    row.Status = "Akun tersimpan; coba lagi untuk memasukkan ke kelas: " + _supabaseService.LastError;
                    failed++;
                    continue;
                }
                row.CanCreate = false;
                row.Status = "Berhasil";
                created++;
            }

            // Recounted over all Rows, so earlier successes and rows rejected by ParseRows both
            // count. For example, 10 rows with 7 marked "Berhasil" give "7 siswa berhasil
            // ditambahkan, 3 gagal."
            created = Rows.Count(row => row.Status == "Berhasil");
            failed = Rows.Count - created;
            Summary = failed == 0
                ? _targetClassRoomId is null
                    ? $"{created} siswa berhasil ditambahkan. Masuk hanya dengan NISN."
                    : $"{created} siswa berhasil ditambahkan ke kelas ini."
                : $"{created} siswa berhasil ditambahkan, {failed} gagal.";
            StatusMessage = Summary;
            ReadyCount = Rows.Count(row => row.CanCreate);
            OnPropertyChanged(nameof(SaveLabel));
        }
        catch (Exception exception)
        {
            // Rows processed before the exception keep their status and ids, and the finally block
            // recounts them.
            Log.Error(exception, "Bulk student import failed");
            StatusMessage = "Gagal menyimpan daftar siswa.";
        }
        finally
        {
            ReadyCount = Rows.Count(row => row.CanCreate);
            OnPropertyChanged(nameof(SaveLabel));
            // Cleared last, so OnIsSavingChanged re-enables the commands only after the counts are
            // final.
            IsSaving = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Close() => RequestClose?.Invoke();

    /// <summary>
    /// Exactly ten ASCII digits, with no spaces or signs.
    /// </summary>
    private static readonly Regex NisnPattern = new("^[0-9]{10}$", RegexOptions.Compiled);
    /// <summary>
    /// Returns one draft per non-blank data row. If the input is too large, has malformed quoting,
    /// has too many rows, or has a header without a name column, it returns a single draft with
    /// CanCreate false that carries only a status message.
    /// </summary>
    internal static List<BulkStudentDraft> ParseRows(string raw)
    {
        if (raw.Length > 200_000) return [new() { Status = "Daftar maksimal 200 KB." }];
        var rows = new List<string[]>();
        var unbom = raw.TrimStart('\uFEFF');
        // The separator is chosen from the first non-blank line only.
        var firstLine = unbom.Split('\n', '\r').FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? "";
        // Counts separators outside double quotes; for example, "Santoso, A";0012345678 has zero
        // commas and one semicolon.
        int Delimiters(char separator)
        {
            bool quoted = false;
            int count = 0;
            foreach (var character in firstLine)
            {
                if (character == '"') quoted = !quoted;
                else if (!quoted && character == separator) count++;
            }
            return count;
        }
        // A tab wins if one is present; otherwise a semicolon is used only when it strictly
        // outnumbers commas, so a tie goes to the comma.
        var separator = Delimiters('\t') > 0 ? "\t" : Delimiters(';') > Delimiters(',') ? ";" : ",";
        try
        {
            // VB parser handles quoted separators/newlines and normalizes CRLF.
            using var parser = new TextFieldParser(new StringReader(unbom));
            parser.TextFieldType = FieldType.Delimited;
            parser.SetDelimiters(separator);
            parser.HasFieldsEnclosedInQuotes = true;
            parser.TrimWhiteSpace = true;
            while (!parser.EndOfData)
            {
                var cells = parser.ReadFields() ?? [];
                if (cells.All(string.IsNullOrWhiteSpace)) continue;
                // Space-separated only makes sense without a comma/tab/semicolon.
                if (cells.Length == 1 && !firstLine.Contains(',') && !firstLine.Contains(';') && !firstLine.Contains('\t'))
                    cells = cells[0].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                rows.Add(cells);
                // Stops reading early: 101 rows allow a header plus 100 students, so a 102nd row
                // always exceeds the limit.
                if (rows.Count > 101)
                    return [new() { Status = "Maksimal 100 siswa dalam satu daftar." }];
            }
        }
        catch (MalformedLineException)
        {
            return [new() { Status = "Format CSV tidak valid. Periksa pasangan tanda kutip." }];
        }
        var result = new List<BulkStudentDraft>();
        if (rows.Count == 0) return result;
        var first = rows[0];
        var header = false;
        int nisnIndex = 0, nameIndex = 1, phoneIndex = 2;
        // A header is recognized only when some cell equals "nisn" ignoring case; otherwise the
        // fixed positions nisn, name, phone apply.
        if (first.Any(cell => cell.Equals("nisn", StringComparison.OrdinalIgnoreCase)))
        {
            header = true;
            nisnIndex = IndexOf(first, "nisn");
            nameIndex = IndexOf(first, "nama_lengkap", "nama lengkap", "full_name", "nama");
            phoneIndex = IndexOf(first, "phone", "telepon", "no_hp", "hp");
            // A missing nisn column yields -1, and every row then fails the NISN check; a missing
            // phone column just leaves phones empty.
            if (nameIndex < 0) return [new() { Status = "Kolom nama_lengkap tidak ditemukan pada CSV." }];
        }
        // The exact limit can be applied only once the header is known.
        if (rows.Count - (header ? 1 : 0) > 100)
            return [new() { Status = "Maksimal 100 siswa dalam satu daftar." }];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int offset = header ? 1 : 0; offset < rows.Count; offset++)
        {
            var cells = rows[offset];
            var nisn = Cell(cells, nisnIndex);
            var name = Cell(cells, nameIndex);
            var phone = phoneIndex >= 0 ? Cell(cells, phoneIndex) : string.Empty;
            var row = new BulkStudentDraft { Nisn = nisn, FullName = name, Phone = phone };
            // The first failing rule sets the status. Duplicates are checked last, so an invalid
            // row never reserves its NISN.
            if (!NisnPattern.IsMatch(nisn)) row.Status = "NISN harus 10 digit angka.";
            else if (string.IsNullOrWhiteSpace(name)) row.Status = "Nama lengkap wajib diisi.";
            else if (name.Length > 200 || phone.Length > 50)
                row.Status = "Nama maksimal 200 karakter; telepon maksimal 50 karakter.";
            else if (!seen.Add(nisn)) row.Status = "NISN dobel di daftar ini.";
            else { row.CanCreate = true; row.Status = "Siap"; }
            result.Add(row);
        }
        return result;
    }
    /// <summary>
    /// Returns the first column matching any of the names, ignoring case, or -1 if none matches.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> header, params string[] names)
    {
        for (int index = 0; index < header.Count; index++)
            if (names.Any(name => header[index].Equals(name, StringComparison.OrdinalIgnoreCase))) return index;
        return -1;
    }
    /// <summary>
    /// A negative or out-of-range index yields an empty string, so short rows produce blank cells
    /// instead of throwing.
    /// </summary>
    private static string Cell(IReadOnlyList<string> cells, int index) =>
        index < 0 || index >= cells.Count ? string.Empty : cells[index].Trim();

    private string _parsedSource = string.Empty;

    partial void OnRawTextChanged(string value)
    {
        // The prompt appears only when there are parsed rows that the edit has made stale.
        if (Rows.Count > 0 && value != _parsedSource)
            StatusMessage = "Daftar berubah. Klik Periksa daftar kembali.";
        SaveCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Re-evaluates all five commands and CanEditInput, so every button follows the saving state.
    /// </summary>
    partial void OnIsSavingChanged(bool value)
    {
        SaveCommand.NotifyCanExecuteChanged();
        ParseCommand.NotifyCanExecuteChanged();
        LoadFileCommand.NotifyCanExecuteChanged();
        DownloadTemplateCommand.NotifyCanExecuteChanged();
        CloseCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanEditInput));
    }
    partial void OnReadyCountChanged(int value) => OnPropertyChanged(nameof(SaveLabel));
}
