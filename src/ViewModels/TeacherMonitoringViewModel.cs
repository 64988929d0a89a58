/*
 * A teacher screen loads its classes, students and weekly monitoring records through
 * SupabaseService, then shows one of three views: a school score grid for one student and week, a
 * class summary for school or home monitoring, or one student's history cards. The load path runs
 * from InitializeAsync to ReloadForClassAsync to LoadContentAsync, which picks the view from
 * SelectedTab and SelectedHistory. Selection change hooks start reloads unless the _suspend
 * counter is above zero, so code can set several selections and load once. Each load takes a
 * number from _loadVersion, so an older load never clears IsLoading or reports errors over a newer
 * one.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SolleDex.ViewModels;

public partial class TeacherMonitoringViewModel : ObservableObject
{
	/// <summary>
	/// Index 0 is blank so month numbers 1 to 12 index directly; month 3 gives "Maret".
	/// </summary>
	private static readonly string[] MonthLong =
	["", "Januari", "Februari", "Maret", "April", "Mei", "Juni", "Juli",
	 "Agustus", "September", "Oktober", "November", "Desember"];
	private static readonly string[] MonthShort =
	["", "Jan", "Feb", "Mar", "Apr", "Mei", "Jun", "Jul", "Ags", "Sep", "Okt", "Nov", "Des"];
	/// <summary>
	/// Column headers for history cards: five school days and seven home days, matching the cell
	/// counts built in BuildHistoryCard.
	/// </summary>
	private static readonly string[] SchoolDays = ["Sn", "Sl", "Rb", "Km", "Jm"];
	private static readonly string[] HomeDays = ["Sn", "Sl", "Rb", "Km", "Jm", "Sa", "Ah"];

	private readonly SupabaseService _service;
	private readonly Guid _teacherId;
	/// <summary>
	/// Indicator caches are filled on first need and reused after that; nothing in this class
	/// clears them.
	/// </summary>
	private readonly List<MonitoringIndicator> _schoolIndicators = [];
	private readonly List<MonitoringIndicator> _homeIndicators = [];

	/// <summary>
	/// Raised by each LoadContentAsync; a load whose captured number no longer matches has been
	/// replaced by a newer one.
	/// </summary>
	private int _loadVersion;
	/// <summary>
	/// Starts at 1 so the selections made in the constructor start no loads; the constructor sets
	/// it to 0 when done. While positive, the selection hooks return without loading.
	/// </summary>
	private int _suspend = 1;

	[ObservableProperty] private bool _isLoading;
	[ObservableProperty] private bool _isSaving;
	[ObservableProperty] private bool _isStatusError;
	[ObservableProperty] private string _statusMessage = string.Empty;
	[ObservableProperty] private string _saveButtonText = "Simpan";

	[ObservableProperty] private GuruMonitoringTab _selectedTab = GuruMonitoringTab.Input;
	[ObservableProperty] private bool _isInputTab = true;
	[ObservableProperty] private bool _isRiwayatTab;
	[ObservableProperty] private bool _isRumahTab;

	[ObservableProperty] private bool _hasClasses;
	[ObservableProperty] private bool _showRoleBadge;
	[ObservableProperty] private bool _isHomeroomRole;
	[ObservableProperty] private string _roleLabel = "";
	[ObservableProperty] private string _emptyHint = "Pilih siswa di atas untuk mulai mengisi monitoring pekan ini.";

	[ObservableProperty] private bool _showInputForm;
	[ObservableProperty] private bool _showInputPlaceholder;
	[ObservableProperty] private bool _showRekap;
	[ObservableProperty] private bool _showHistory;

	[ObservableProperty] private string _formHeadline = "Monitoring di Sekolah";
	[ObservableProperty] private string _formSubline = "";
	[ObservableProperty] private int _grandTotal;
	[ObservableProperty] private string _scoreCaption = "dari 0 (0%)";

	[ObservableProperty] private int _totalSenin;
	[ObservableProperty] private int _totalSelasa;
	[ObservableProperty] private int _totalRabu;
	[ObservableProperty] private int _totalKamis;
	[ObservableProperty] private int _totalJumat;
	[ObservableProperty] private string _notes = "";

	[ObservableProperty] private string _rekapTitle = "Rekap Monitoring Sekolah";
	[ObservableProperty] private string _periodCaption = "";
	[ObservableProperty] private int _rekapTotal;
	[ObservableProperty] private int _rekapFilled;
	[ObservableProperty] private int _rekapAverage;
	[ObservableProperty] private int _rekapParaf;

	[ObservableProperty] private string _historyTitle = "";
	[ObservableProperty] private string _historySubtitle = "";

	[ObservableProperty] private ObservableCollection<ClassRoom> _classes = [];
	[ObservableProperty] private ObservableCollection<Profile> _students = [];
	[ObservableProperty] private string _studentSearch = "";
	[ObservableProperty] private ObservableCollection<MonitoringScoreRow> _scoreRows = [];
	[ObservableProperty] private ObservableCollection<RekapRow> _rekapRows = [];
	[ObservableProperty] private ObservableCollection<HistoryCard> _historyCards = [];

	[ObservableProperty] private ClassRoom? _selectedClass;
	[ObservableProperty] private Profile? _selectedStudent;
	[ObservableProperty] private PeriodOption? _selectedWeek;
	[ObservableProperty] private PeriodOption? _selectedMonthOption;
	[ObservableProperty] private PeriodOption? _selectedYearOption;
	[ObservableProperty] private RekapRow? _selectedHistory;

	public ObservableCollection<PeriodOption> Weeks { get; } = [];
	public ObservableCollection<PeriodOption> Months { get; } = [];
	public ObservableCollection<PeriodOption> Years { get; } = [];

	/// <summary>
	/// An empty or blank search matches every name; otherwise matching is a case-insensitive
	/// substring test on the trimmed search text.
	/// </summary>
	private bool MatchesStudent(string? name)
	{
		return string.IsNullOrWhiteSpace(StudentSearch)
		    || name!.Contains(StudentSearch.Trim(), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The selected student is always kept in the list, even when the search would hide it, so the
	/// current pick stays visible.
	/// </summary>
	public IEnumerable<Profile> VisibleStudents => Students
		.Where(s => ReferenceEquals(s, SelectedStudent) || MatchesStudent(s.FullName));

	public IEnumerable<RekapRow> VisibleRekapRows => RekapRows.Where(r => MatchesStudent(r.Name));

	/// <summary>
	/// The count covers only students whose names match, so a kept selection that does not match is
	/// not counted.
	/// </summary>
	public string StudentSearchHint
	{
		get
		{
			if (string.IsNullOrWhiteSpace(StudentSearch))
			{
				return "";
			}

			int match = Students.Count(s => MatchesStudent(s.FullName));
			return $"{match} siswa cocok. Siswa yang sedang dibuka tetap dipilih.";
		}
	}

	/// <summary>
	/// These computed properties have no backing field, so their change must be raised by hand
	/// whenever Students, StudentSearch or SelectedStudent change.
	/// </summary>
	private void RefreshStudentSearch()
	{
		OnPropertyChanged(nameof(VisibleStudents));
		OnPropertyChanged(nameof(VisibleRekapRows));
		OnPropertyChanged(nameof(StudentSearchHint));
	}

	public string Title { get; } = "Monitoring Sekolah";
	public string Subtitle { get; } = "Catat aktivitas harian siswa di sekolah — pekan demi pekan.";

	/// <summary>
	/// A snapshot of the grid's record as it was loaded, passed to SaveMonitoringWeekAsync with the
	/// edited entries. Guid.Empty as the id means no record existed for that student and week.
	/// </summary>
	private List<MonitoringEntry> _baselineEntries = [];
	private string _baselineNotes = "";
	private Guid _inputRecordId = Guid.Empty;

	/// <summary>
	/// Builds weeks 1 to 5, the twelve months, and years from 2024 to next year; in 2025 that gives
	/// 2024, 2025 and 2026.
	/// </summary>
	public TeacherMonitoringViewModel(SupabaseService service, Guid teacherId)
	{
		_service = service;
		_teacherId = teacherId;

		for (int w = 1; w <= 5; w++)
		{
			Weeks.Add(new PeriodOption(w, $"Pekan {w}"));
		}

		for (int m = 1; m <= 12; m++)
		{
			Months.Add(new PeriodOption(m, MonthShort[m]));
		}

		int thisYear = DateTime.Now.Year;
		for (int y = 2024; y <= thisYear + 1; y++)
		{
			Years.Add(new PeriodOption(y, y.ToString(CultureInfo.InvariantCulture)));
		}

		SelectedWeek = Weeks[0];
		SelectedMonthOption = Months[DateTime.Now.Month - 1];
		// Falls back to the last year only when the current year is not in the list.
		SelectedYearOption = Years.FirstOrDefault(y => y.Value == thisYear) ?? Years[^1];
		_suspend = 0;
	}

	/// <summary>
	/// Classes are loaded while suspended, so setting SelectedClass starts no reload of its own and
	/// the explicit reload below runs once. LastError is shown only when no classes came back.
	/// IsLoading stays true into ReloadForClassAsync, whose LoadContentAsync clears it.
	/// </summary>
	public async Task InitializeAsync()
	{
		IsLoading = true;
		SetStatus(string.Empty, false);
		_suspend++;
		try
		{
			var result = await _service.GetClassRoomsForTeacherAsync(_teacherId);
			string? error = _service.LastError;
			Classes = new ObservableCollection<ClassRoom>(result.OrderBy(r => r.Name));
			HasClasses = Classes.Count > 0;
			if (!string.IsNullOrEmpty(error) && !HasClasses)
			{
				SetStatus(error, true);
			}

			SelectedClass = Classes.FirstOrDefault();
		}
		catch (Exception ex)
		{
			HasClasses = false;
			SetStatus("Gagal memuat kelas: " + ex.Message, true);
		}
		finally
		{
			_suspend--;
		}

		if (HasClasses)
		{
			await ReloadForClassAsync();
		}
		else
		{
			IsLoading = false;
			ApplyChrome();
		}
	}

	/// <summary>
	/// The Rumah tab reads home data; the Input and Riwayat tabs both read school data.
	/// </summary>
	private MonitoringType CurrentType =>
		SelectedTab == GuruMonitoringTab.Rumah ? MonitoringType.Rumah : MonitoringType.Sekolah;

	/// <summary>
	/// Sets the role from whether this teacher is the homeroom teacher. It then loads members while
	/// suspended and ends with a single content load.
	/// </summary>
	private async Task ReloadForClassAsync()
	{
		ClassRoom? room = SelectedClass;
		if (room is null)
		{
			HasClasses = false;
			ApplyChrome();
			return;
		}

		_suspend++;
		try
		{
			IsHomeroomRole = room.HomeroomTeacherId == _teacherId;
			RoleLabel = IsHomeroomRole ? "Guru Kelas" : "Guru Pendamping";
			ShowRoleBadge = true;

			var members = await _service.GetClassMembersAsync(room.Id);
			// Members without a Student are dropped. Ordering is by roll number with missing
			// numbers last, then by creation time, then by id, so ties still come out in a fixed
			// order.
			var students = members.Where(m => m.Student is not null)
			    .OrderBy(m => m.RollNumber ?? int.MaxValue)
			    .ThenBy(m => m.CreatedAt).ThenBy(m => m.Id)
			    .Select(m => m.Student!).ToList();
			Students = new ObservableCollection<Profile>(students);
			SelectedStudent = Students.FirstOrDefault();
			SelectedHistory = null;
		}
		finally
		{
			_suspend--;
		}

		await LoadContentAsync();
	}

	private async Task LoadContentAsync()
	{
		if (SelectedClass is null)
		{
			ApplyChrome();
			return;
		}

		// Takes a new version before awaiting; the catch and finally only touch status and
		// IsLoading if no newer load started meanwhile.
		int version = ++_loadVersion;
		IsLoading = true;
		ApplyChrome();
		try
		{
			// The Input tab shows the grid. Other tabs show a student's history when one is picked
			// from the summary, and the summary otherwise.
			if (SelectedTab == GuruMonitoringTab.Input)
			{
				await LoadInputAsync();
			}
			else if (SelectedHistory is not null)
			{
				await LoadHistoryAsync();
			}
			else
			{
				await LoadRekapAsync();
			}
		}
		catch (Exception ex)
		{
			if (version == _loadVersion)
			{
				SetStatus("Gagal memuat monitoring: " + ex.Message, true);
			}
		}
		finally
		{
			if (version == _loadVersion)
			{
				IsLoading = false;
				ApplyChrome();
			}
		}
	}

	/// <summary>
	/// Reads the version that LoadContentAsync just assigned. The cache count is checked again
	/// after the await because another load may have filled it in the meantime, which would add the
	/// indicators twice.
	/// </summary>
	private async Task LoadInputAsync()
	{
		int version = _loadVersion;
		if (_schoolIndicators.Count == 0)
		{
			var fetched = await _service.GetMonitoringIndicatorsAsync(MonitoringType.Sekolah);
			if (_schoolIndicators.Count == 0)
			{
				_schoolIndicators.AddRange(fetched);
			}
		}

		var student = SelectedStudent;
		var room = SelectedClass;
		// With nothing to show, the grid is cleared. The hint is picked in priority order: no
		// classes, no students, no indicators, then no student picked.
		if (student is null || room is null || _schoolIndicators.Count == 0)
		{
			ScoreRows = [];
			Notes = "";
			RefreshTotals();
			EmptyHint = !HasClasses
			    ? "Anda belum ditempatkan di kelas mana pun. Penempatan diatur oleh operator."
			    : Students.Count == 0
			        ? "Belum ada siswa binaan di kelas ini."
			        : _schoolIndicators.Count == 0
			            ? "Indikator monitoring sekolah belum tersedia."
			            : "Pilih siswa di atas untuk mulai mengisi monitoring pekan ini.";
			return;
		}

		// Missing selections default to week 1 and the current month and year.
		int week = SelectedWeek?.Value ?? 1;
		int month = SelectedMonthOption?.Value ?? DateTime.Now.Month;
		int year = SelectedYearOption?.Value ?? DateTime.Now.Year;
		var records = await _service.GetMonitoringRecordsAsync(room.Id, week, month, year);
		// Drops the result if a newer load began during the fetch, so a slow answer cannot
		// overwrite the grid of a later student or week.
		if (version != _loadVersion)
		{
			return;
		}

		// Only this student's school record is used; home records for the same week are ignored
		// here.
		MonitoringRecord? record = records.FirstOrDefault(r => r.StudentId == student.Id
		    && r.Type == MonitoringType.Sekolah);

		var rows = new List<MonitoringScoreRow>();
		// Number uses SortOrder unless it is 0; the third indicator with SortOrder 0 gets 3. Odd
		// rows are striped, and each row's ScoreChanged recomputes the totals.
		for (int i = 0; i < _schoolIndicators.Count; i++)
		{
			var indicator = _schoolIndicators[i];
			MonitoringEntry? entry = record?.Entries.FirstOrDefault(e => e.IndicatorId == indicator.Id);
			var row = new MonitoringScoreRow
			{
				IndicatorId = indicator.Id,
				Number = indicator.SortOrder == 0 ? i + 1 : indicator.SortOrder,
				Name = indicator.Name,
				IsAlt = i % 2 == 1,
				Senin = MonitoringScoreRow.From(entry?.Senin),
				Selasa = MonitoringScoreRow.From(entry?.Selasa),
				Rabu = MonitoringScoreRow.From(entry?.Rabu),
				Kamis = MonitoringScoreRow.From(entry?.Kamis),
				Jumat = MonitoringScoreRow.From(entry?.Jumat)
			};
			row.ScoreChanged += RefreshTotals;
			rows.Add(row);
		}

		ScoreRows = new ObservableCollection<MonitoringScoreRow>(rows);
		Notes = record?.Notes ?? "";
		// The baseline is taken from the values just loaded, before any edit.
		_baselineNotes = Notes;
		_inputRecordId = record?.Id ?? Guid.Empty;
		_baselineEntries = record is null ? [] : record.Entries.ToList();
		FormHeadline = "Monitoring di Sekolah";
		FormSubline = $"{student.FullName} · Pekan {week} · {MonthLong[month]} {year}";
		RefreshTotals();
	}

	/// <summary>
	/// Sums each day column and the grand total. The maximum is rows times 5, so 10 rows with a
	/// total of 23 give "dari 50 (46%)". Any score change while not saving puts the button text
	/// back to "Simpan".
	/// </summary>
	private void RefreshTotals()
	{
		TotalSenin = ScoreRows.Sum(r => MonitoringScoreRow.Day(r.Senin));
		TotalSelasa = ScoreRows.Sum(r => MonitoringScoreRow.Day(r.Selasa));
		TotalRabu = ScoreRows.Sum(r => MonitoringScoreRow.Day(r.Rabu));
		TotalKamis = ScoreRows.Sum(r => MonitoringScoreRow.Day(r.Kamis));
		TotalJumat = ScoreRows.Sum(r => MonitoringScoreRow.Day(r.Jumat));
		GrandTotal = ScoreRows.Sum(r => r.Total);
		int max = ScoreRows.Count * 5;
		int pct = max == 0 ? 0 : (int)Math.Round(GrandTotal * 100.0 / max);
		ScoreCaption = $"dari {max} ({pct}%)";
		if (!IsSaving)
		{
			SaveButtonText = "Simpan";
		}
	}

	/// <summary>
	/// Builds one summary row per student in Students order, whether or not a record exists for the
	/// chosen type and week.
	/// </summary>
	private async Task LoadRekapAsync()
	{
		var room = SelectedClass;
		if (room is null)
		{
			return;
		}

		MonitoringType type = CurrentType;
		int week = SelectedWeek?.Value ?? 1;
		int month = SelectedMonthOption?.Value ?? DateTime.Now.Month;
		int year = SelectedYearOption?.Value ?? DateTime.Now.Year;
		var records = await _service.GetMonitoringRecordsAsync(room.Id, week, month, year);

		var rows = new List<RekapRow>();
		int no = 0;
		foreach (var student in Students)
		{
			MonitoringRecord? record = records.FirstOrDefault(r => r.StudentId == student.Id
			    && r.Type == type);
			// The summary total uses each entry's TotalScore; a student without a record shows "—"
			// and counts as unfilled.
			int total = record?.Entries.Sum(e => e.TotalScore) ?? 0;
			rows.Add(new RekapRow
			{
				Number = ++no,
				StudentId = student.Id,
				Name = student.FullName,
				HasData = record is not null,
				ScoreText = record is null ? "—" : total.ToString(CultureInfo.InvariantCulture),
				ParafTeacher = record?.ParafTeacher ?? false,
				IsAlt = no % 2 == 0
			});
		}

		RekapRows = new ObservableCollection<RekapRow>(rows);
		RekapTotal = rows.Count;
		RekapFilled = rows.Count(r => r.HasData);
		RekapParaf = rows.Count(r => r.ParafTeacher);
		// Averages only filled rows by parsing their score text. Math.Round rounds halves to even
		// by default, so scores of 10 and 15 average 12.5 and show as 12.
		RekapAverage = RekapFilled == 0
		    ? 0
		    : (int)Math.Round(rows.Where(r => r.HasData)
		        .Average(r => int.TryParse(r.ScoreText, out int n) ? n : 0));
		RekapTitle = type == MonitoringType.Rumah ? "Rekap Monitoring Rumah" : "Rekap Monitoring Sekolah";
		PeriodCaption = $"{MonthLong[month]} {year} · Pekan {week}";
		EmptyHint = rows.Count == 0 ? "Belum ada siswa binaan di kelas ini." : "Belum ada data monitoring untuk periode ini.";
	}

	/// <summary>
	/// Fills the indicator cache of the tab's type on first use. It then fetches the student's
	/// records in the class's academic year and builds one card per record.
	/// </summary>
	private async Task LoadHistoryAsync()
	{
		var room = SelectedClass;
		var student = SelectedHistory;
		if (room is null || student is null)
		{
			return;
		}

		MonitoringType type = CurrentType;
		if (type == MonitoringType.Rumah && _homeIndicators.Count == 0)
		{
			var fetched = await _service.GetMonitoringIndicatorsAsync(MonitoringType.Rumah);
			if (_homeIndicators.Count == 0)
			{
				_homeIndicators.AddRange(fetched);
			}
		}
		if (type == MonitoringType.Sekolah && _schoolIndicators.Count == 0)
		{
			var fetched = await _service.GetMonitoringIndicatorsAsync(MonitoringType.Sekolah);
			if (_schoolIndicators.Count == 0)
			{
				_schoolIndicators.AddRange(fetched);
			}
		}

		var records = await _service.GetStudentMonitoringHistoryAsync(room.Id, student.StudentId,
		    room.AcademicYearId, type);
		string[] headers = type == MonitoringType.Rumah ? HomeDays : SchoolDays;
		var cards = records.Select(r => BuildHistoryCard(r, type, headers)).ToList();
		HistoryCards = new ObservableCollection<HistoryCard>(cards);
		HistoryTitle = "Riwayat Monitoring — " + student.Name;
		// The first record returned is used for the "latest score".
		MonitoringRecord? latest = records.FirstOrDefault();
		int latestScore = latest is null ? 0 : ScoreOf(latest, type);
		HistorySubtitle = $"Total periode terisi: {cards.Count} · Skor terakhir: {latestScore}";
	}

	/// <summary>
	/// Orders entries by the joined indicator's SortOrder. Without a joined indicator it uses the
	/// entry's position in the cache, where an unknown indicator gives -1 and sorts first.
	/// </summary>
	private HistoryCard BuildHistoryCard(MonitoringRecord record, MonitoringType type, IReadOnlyList<string> headers)
	{
		List<MonitoringIndicator> indicators = type == MonitoringType.Rumah ? _homeIndicators : _schoolIndicators;
		var entries = record.Entries.OrderBy(e => e.Indicator?.SortOrder
		    ?? indicators.FindIndex(i => i.Id == e.IndicatorId)).ToList();
		// A record with no entries still shows every indicator as an empty line, with "—" cells
		// and a total of 0.
		if (entries.Count == 0 && indicators.Count > 0)
		{
			entries = indicators.Select(i => new MonitoringEntry { IndicatorId = i.Id, Indicator = i }).ToList();
		}

		var lines = new List<HistoryLine>();
		for (int i = 0; i < entries.Count; i++)
		{
			var entry = entries[i];
			// The name comes from the joined indicator, then from the cache, then from the generic
			// "Kegiatan".
			string name = entry.Indicator?.Name
			    ?? indicators.FirstOrDefault(x => x.Id == entry.IndicatorId)?.Name
			    ?? "Kegiatan";
			IReadOnlyList<string> cells = type == MonitoringType.Rumah
			    ? Cells(entry.Senin, entry.Selasa, entry.Rabu, entry.Kamis, entry.Jumat, entry.Sabtu, entry.Ahad)
			    : Cells(entry.Senin, entry.Selasa, entry.Rabu, entry.Kamis, entry.Jumat);
			lines.Add(new HistoryLine
			{
				Name = name,
				Cells = cells,
				Total = cells.Sum(c => int.TryParse(c, out int n) ? n : 0),
				IsAlt = i % 2 == 1
			});
		}

		// A month outside 1 to 12 is shown as its plain number instead of a name.
		string monthName = record.Month is >= 1 and <= 12 ? MonthLong[record.Month] : record.Month.ToString(CultureInfo.InvariantCulture);
		return new HistoryCard
		{
			RecordId = record.Id,
			Title = $"Pekan {record.WeekNumber} · {monthName} {record.Year}",
			ScoreText = ScoreOf(record, type).ToString(CultureInfo.InvariantCulture),
			Notes = record.Notes ?? "",
			CanParaf = type == MonitoringType.Rumah && record.Id != Guid.Empty,
			ParafTeacher = record.ParafTeacher,
			DayHeaders = headers,
			Lines = lines
		};
	}

	/// <summary>
	/// Null day values become "—".
	/// </summary>
	private static IReadOnlyList<string> Cells(params int?[] values)
	{
		return values.Select(v => v?.ToString(CultureInfo.InvariantCulture) ?? "—").ToArray();
	}

	/// <summary>
	/// Sums the day values directly instead of TotalScore. Home records add Sabtu and Ahad; school
	/// records use five days.
	/// </summary>
	private static int ScoreOf(MonitoringRecord record, MonitoringType type)
	{
		return record.Entries.Sum(e =>
		    type == MonitoringType.Rumah
		        ? (e.Senin ?? 0) + (e.Selasa ?? 0) + (e.Rabu ?? 0) + (e.Kamis ?? 0) + (e.Jumat ?? 0)
		          + (e.Sabtu ?? 0) + (e.Ahad ?? 0)
		        : (e.Senin ?? 0) + (e.Selasa ?? 0) + (e.Rabu ?? 0) + (e.Kamis ?? 0) + (e.Jumat ?? 0));
	}

	/// <summary>
	/// Recomputes every visibility flag from tab, loading state, grid and selection. At most one of
	/// form, placeholder, history and summary is visible, and none is while loading.
	/// </summary>
	private void ApplyChrome()
	{
		IsInputTab = SelectedTab == GuruMonitoringTab.Input;
		IsRiwayatTab = SelectedTab == GuruMonitoringTab.Riwayat;
		IsRumahTab = SelectedTab == GuruMonitoringTab.Rumah;
		ShowInputForm = IsInputTab && !IsLoading && ScoreRows.Count > 0 && SelectedStudent is not null;
		ShowInputPlaceholder = IsInputTab && !IsLoading && !ShowInputForm;
		ShowHistory = !IsInputTab && SelectedHistory is not null && !IsLoading;
		ShowRekap = !IsInputTab && SelectedHistory is null && HasClasses && !IsLoading;
		// With no classes, the hint depends on whether the last status was an error.
		if (!HasClasses)
		{
			EmptyHint = IsStatusError
			    ? "Kelas belum bisa dimuat. Periksa koneksi, lalu muat ulang."
			    : "Anda belum ditempatkan di kelas mana pun. Penempatan diatur oleh operator.";
		}
	}

	private void SetStatus(string message, bool error)
	{
		IsStatusError = error;
		StatusMessage = message;
	}

	/// <summary>
	/// A new Students list or search text changes the filtered views.
	/// </summary>
	partial void OnStudentsChanged(ObservableCollection<Profile> value) => RefreshStudentSearch();

	partial void OnStudentSearchChanged(string value) => RefreshStudentSearch();

	partial void OnRekapRowsChanged(ObservableCollection<RekapRow> value)
	{
		OnPropertyChanged(nameof(VisibleRekapRows));
	}

	/// <summary>
	/// Ignored while suspended; otherwise starts a class reload without awaiting it.
	/// </summary>
	partial void OnSelectedClassChanged(ClassRoom? value)
	{
		if (_suspend > 0)
		{
			return;
		}

		_ = ReloadForClassAsync();
	}

	/// <summary>
	/// The search views are refreshed even while suspended, so the newly selected student stays in
	/// the visible list.
	/// </summary>
	partial void OnSelectedStudentChanged(Profile? value)
	{
		RefreshStudentSearch();
		if (_suspend > 0)
		{
			return;
		}

		_ = LoadContentAsync();
	}

	partial void OnSelectedWeekChanged(PeriodOption? value)
	{
		if (_suspend > 0)
		{
			return;
		}

		_ = LoadContentAsync();
	}

	partial void OnSelectedMonthOptionChanged(PeriodOption? value)
	{
		if (_suspend > 0)
		{
			return;
		}

		_ = LoadContentAsync();
	}

	partial void OnSelectedYearOptionChanged(PeriodOption? value)
	{
		if (_suspend > 0)
		{
			return;
		}

		_ = LoadContentAsync();
	}

	[RelayCommand]
	private async Task RefreshDataAsync()
	{
		if (!HasClasses)
		{
			await InitializeAsync();
		}
		else
		{
			await LoadContentAsync();
		}
	}

	[RelayCommand]
	private async Task SelectTabAsync(string? tab)
	{
		GuruMonitoringTab selected = tab switch
		{
			"riwayat" => GuruMonitoringTab.Riwayat,
			"rumah" => GuruMonitoringTab.Rumah,
			_ => GuruMonitoringTab.Input
		};
		if (selected == SelectedTab && SelectedHistory is null)
		{
			return;
		}

		SelectedHistory = null;
		SelectedTab = selected;
		await LoadContentAsync();
	}

	[RelayCommand]
	private async Task PreviousWeekAsync()
	{
		await ShiftWeekAsync(-1);
	}

	[RelayCommand]
	private async Task NextWeekAsync()
	{
		await ShiftWeekAsync(1);
	}

	private async Task ShiftWeekAsync(int direction)
	{
		int week = (SelectedWeek?.Value ?? 1) + direction;
		int month = SelectedMonthOption?.Value ?? DateTime.Now.Month;
		int year = SelectedYearOption?.Value ?? DateTime.Now.Year;
		if (week > 5)
		{
			week = 1;
			month++;
			if (month > 12)
			{
				month = 1;
				year++;
			}
		}
		else if (week < 1)
		{
			week = 5;
			month--;
			if (month < 1)
			{
				month = 12;
				year--;
			}
		}

		// The three assignments are suspended so they start no loads; the single load follows.
		_suspend++;
		SelectedWeek = Weeks.First(w => w.Value == week);
		SelectedMonthOption = Months.First(m => m.Value == month);
		// Stepping outside the year list appends the new year at the end, so Years is not kept
		// sorted.
		SelectedYearOption = Years.FirstOrDefault(y => y.Value == year) ?? EnsureYear(year);
		_suspend--;
		await LoadContentAsync();
	}

	private PeriodOption EnsureYear(int year)
	{
		var existing = Years.FirstOrDefault(y => y.Value == year);
		if (existing is not null)
		{
			return existing;
		}

		var created = new PeriodOption(year, year.ToString(CultureInfo.InvariantCulture));
		Years.Add(created);
		return created;
	}

	[RelayCommand]
	private async Task OpenHistoryAsync(RekapRow? row)
	{
		if (row is null)
		{
			return;
		}

		SelectedHistory = row;
		await LoadContentAsync();
	}

	[RelayCommand]
	private async Task BackToRekapAsync()
	{
		SelectedHistory = null;
		await LoadContentAsync();
	}

	[RelayCommand]
	private async Task ToggleParafAsync(HistoryCard? card)
	{
		if (card is null || card.RecordId == Guid.Empty)
		{
			return;
		}

		bool next = !card.ParafTeacher;
		bool ok = await _service.SetMonitoringParafAsync(card.RecordId, next);
		if (!ok)
		{
			SetStatus(_service.LastError ?? "Gagal memperbarui paraf.", true);
			return;
		}

		card.ParafTeacher = next;
		SetStatus(next ? "Paraf guru disimpan." : "Paraf guru dibatalkan.", false);
	}

	[RelayCommand]
	private async Task SaveScoresAsync()
	{
		var room = SelectedClass;
		var student = SelectedStudent;
		if (room is null || student is null || ScoreRows.Count == 0)
		{
			return;
		}

		if (room.AcademicYearId == Guid.Empty)
		{
			SetStatus("Tahun ajaran kelas belum diatur.", true);
			return;
		}

		IsSaving = true;
		SaveButtonText = "Menyimpan...";
		SetStatus(string.Empty, false);
		try
		{
			int week = SelectedWeek?.Value ?? 1;
			int month = SelectedMonthOption?.Value ?? DateTime.Now.Month;
			int year = SelectedYearOption?.Value ?? DateTime.Now.Year;
			// Keeps the grid collection as it was when the save began, so the check after the
			// await can tell whether a reload replaced it.
			var scoreRows = ScoreRows;
			string notes = Notes.Trim();

			// Every save marks the teacher paraf as true. The id is Guid.Empty when no record
			// existed at load time.
			var record = new MonitoringRecord
			{
				Id = _inputRecordId,
				StudentId = student.Id,
				ClassRoomId = room.Id,
				AcademicYearId = room.AcademicYearId,
				Type = MonitoringType.Sekolah,
				WeekNumber = week,
				Month = month,
				Year = year,
				Notes = Notes.Trim(),
				NotedBy = _teacherId,
				ParafTeacher = true
			};

			// Entries carry only the five school days from each row.
			var current = ScoreRows.Select(row => new MonitoringEntry
			{
				IndicatorId = row.IndicatorId,
				Senin = row.Senin.Value,
				Selasa = row.Selasa.Value,
				Rabu = row.Rabu.Value,
				Kamis = row.Kamis.Value,
				Jumat = row.Jumat.Value
			}).ToList();

			bool ok = await _service.SaveMonitoringWeekAsync(record, current, _baselineEntries, _baselineNotes);
			if (!ok)
			{
				SetStatus(_service.LastError ?? "Gagal menyimpan monitoring.", true);
				SaveButtonText = "Simpan";
				return;
			}

			// The baseline moves to the saved values only if the grid was not replaced during the
			// save, so a newer student or week keeps its own baseline. The id is read back from
			// the record after the call.
			if (ReferenceEquals(scoreRows, ScoreRows))
			{
				_baselineEntries = current;
				_baselineNotes = notes;
				_inputRecordId = record.Id;
			}

			SaveButtonText = "Tersimpan";
			SetStatus("Monitoring pekan ini tersimpan.", false);
		}
		catch (Exception ex)
		{
			SaveButtonText = "Simpan";
			SetStatus("Gagal menyimpan monitoring: " + ex.Message, true);
		}
		finally
		{
			IsSaving = false;
		}
	}
}
