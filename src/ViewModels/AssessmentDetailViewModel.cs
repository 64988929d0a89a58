/*
 * Drives an assessment's detail screen. InitializeAsync fetches the student's latest attempt and
 * the question list in parallel, then chooses a screen state from the schedule and the attempt's
 * status. Computed visibility flags and labels follow that state. The primary action checks the
 * exam token when one is required, starts an attempt through the service with the summed question
 * score, and raises RequestClose(true) so the host can open the work screen. Requesting a reset
 * moves the screen to Paused until a refresh sees the approval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

/// <summary>Detail asesmen + layar kerjakan, dipakai di jendela guru maupun siswa.</summary>
public partial class AssessmentDetailViewModel : ObservableObject
{
    private readonly SupabaseService _service;
    private readonly Assessment _assessment;
    private readonly Guid _studentId;
    /// <summary>
    /// Set by InitializeAsync and sent to StartAssessmentAttemptAsync; it stays 0 if the primary
    /// action runs before initialization finishes.
    /// </summary>
    private double _totalScore;

    /// <summary>
    /// Only PrimaryActionAsync (after a session starts) and Close raise this.
    /// </summary>
    public event Action<bool>? RequestClose;   // true = mulai kerjakan, false = tutup

    /// <summary>
    /// Defaults to New, so the token field and primary action are visible until InitializeAsync
    /// decides otherwise.
    /// </summary>
    [ObservableProperty]
    private AssessmentDetailState _state = AssessmentDetailState.New;

    [ObservableProperty]
    private int _questionCount;

    [ObservableProperty]
    private string _noteText = string.Empty;

    // Hasil asesmen
    [ObservableProperty]
    private bool _resultReleased;

    [ObservableProperty]
    private string _resultPercentText = string.Empty;

    [ObservableProperty]
    private string _resultScoreText = string.Empty;

    [ObservableProperty]
    private string _resultStatusText = string.Empty;

    [ObservableProperty]
    private string _resultRankText = string.Empty;

    // Token Ujian 6 Karakter — guru untuk asesmen harian, operator untuk saringan.
    [ObservableProperty]
    private string _tokenInput = string.Empty;

    /// <summary>
    /// Also carries failures from starting an attempt or requesting a reset, not just token
    /// problems.
    /// </summary>
    [ObservableProperty]
    private string? _tokenError;

    [ObservableProperty]
    private bool _isBusy;

    public AssessmentDetailViewModel(SupabaseService service, Assessment assessment, Guid studentId)
    {
        _service = service;
        _assessment = assessment;
        _studentId = studentId;
    }

    // MARK: - Header / info

    public string Title => _assessment.Title;

    /// <summary>Operator untuk saringan, guru untuk asesmen harian.</summary>
    public string TokenIssuer => _assessment.TargetRole == "guru" ? "Operator" : "Guru";

    public string TokenInstruction => $"Masukkan Token Ujian dari {TokenIssuer}:";
    public string TokenHint => $"Token berlaku selama 5 menit. Minta token terbaru kepada {TokenIssuer.ToLowerInvariant()}.";

    /// <summary>
    /// Any other value, including null, falls back to the daily-test label.
    /// </summary>
    public string TypeLabel => _assessment.AssessmentType switch
    {
        "tengah_semester" => "Tengah Semester",
        "akhir_semester" => "Akhir Semester",
        _ => "Ulangan Harian",
    };

    /// <summary>
    /// Unknown values show as open here, yet InitializeAsync treats anything except exactly
    /// "available" as not available.
    /// </summary>
    public string AvailabilityLabel => Availability() switch
    {
        "inactive" => "Nonaktif",
        "not_started" => "Belum dibuka",
        "closed" => "Jadwal berakhir",
        _ => "Terbuka",
    };

    public string? Description => string.IsNullOrWhiteSpace(_assessment.Description) ? null : _assessment.Description;
    public bool HasDescription => Description is not null;

    public string SubjectText => string.IsNullOrWhiteSpace(_assessment.Subject) ? "-" : _assessment.Subject!;
    public string TeacherText => string.IsNullOrWhiteSpace(_assessment.Teacher?.FullName) ? "-" : _assessment.Teacher!.FullName!;
    public string ClassText => string.IsNullOrWhiteSpace(_assessment.ClassRoom?.Name) ? "-" : _assessment.ClassRoom!.Name!;
    public string DurationText => _assessment.DurationMinutes is { } d ? $"{d} menit" : "Tanpa batas";
    /// <summary>
    /// Passing score 75.0 shows as "75"; 72.456 shows as "72.46".
    /// </summary>
    public string PassingText => _assessment.PassingScore is { } p ? FormatNum(p) : "-";
    public string QuestionCountText => QuestionCount.ToString();

    // MARK: - Flag status

    public bool ShowNote => State is AssessmentDetailState.NotAvailable or AssessmentDetailState.InProgress
        or AssessmentDetailState.Paused or AssessmentDetailState.ResumeApproved;

    public bool ShowToken => State is AssessmentDetailState.New or AssessmentDetailState.ResumeApproved;

    /// <summary>
    /// Paused has no primary action; the student must request a reset and wait for approval first.
    /// </summary>
    public bool ShowPrimaryAction => State == AssessmentDetailState.InProgress || ShowToken;

    public bool ShowResetRequest => State is AssessmentDetailState.InProgress or AssessmentDetailState.Paused;

    public bool ShowResultPending => State == AssessmentDetailState.Submitted && !ResultReleased;
    public bool ShowResultReleased => State == AssessmentDetailState.Submitted && ResultReleased;

    /// <summary>
    /// The verifying label only appears in New; while verifying in ResumeApproved the start label
    /// stays.
    /// </summary>
    public string PrimaryActionLabel => (IsBusy && State == AssessmentDetailState.New)
        ? "Memverifikasi Token…"
        : (State == AssessmentDetailState.InProgress ? "Lanjutkan Sesi" : "Mulai Kerjakan Ujian");

    /// <summary>
    /// These flags are computed properties, so nothing notifies the view for them automatically;
    /// any new flag that depends on State, ResultReleased or IsBusy must be added here.
    /// </summary>
    private void RaiseStateFlags()
    {
        OnPropertyChanged(nameof(ShowResetRequest));
        OnPropertyChanged(nameof(ShowNote));
        OnPropertyChanged(nameof(ShowToken));
        OnPropertyChanged(nameof(ShowPrimaryAction));
        OnPropertyChanged(nameof(ShowResultPending));
        OnPropertyChanged(nameof(ShowResultReleased));
        OnPropertyChanged(nameof(PrimaryActionLabel));
    }

    partial void OnStateChanged(AssessmentDetailState value) => RaiseStateFlags();
    partial void OnResultReleasedChanged(bool value) => RaiseStateFlags();

    public bool HasResultStatus => !string.IsNullOrEmpty(ResultStatusText);
    public bool HasResultRank => !string.IsNullOrEmpty(ResultRankText);
    /// <summary>
    /// Depends on the exact text set in BuildResultAsync, which raises this notification itself.
    /// </summary>
    public bool ResultPassed => ResultStatusText == "Lulus";

    public bool HasTokenError => !string.IsNullOrEmpty(TokenError);
    partial void OnResultStatusTextChanged(string? value) => OnPropertyChanged(nameof(HasResultStatus));
    partial void OnResultRankTextChanged(string? value) => OnPropertyChanged(nameof(HasResultRank));
    partial void OnTokenErrorChanged(string? value) => OnPropertyChanged(nameof(HasTokenError));
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(PrimaryActionLabel));

    // MARK: - Setup

    public async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            // Both requests start before the await so they run concurrently; reading Result after
            // WhenAll does not block.
            var attemptTask = _service.GetLatestAttemptAsync(_assessment.Id, _studentId);
            var questionsTask = _service.GetQuestionsByAssessmentAsync(_assessment.Id);
            await Task.WhenAll(attemptTask, questionsTask);

            var attempt = attemptTask.Result;
            // Stimulus entries are excluded from both the question count and the total score.
            var questions = (questionsTask.Result ?? new List<AssessmentQuestion>())
                .Where(q => q.QuestionType != "stimulus").ToList();
            QuestionCount = questions.Count;
            _totalScore = questions.Sum(q => q.Score);

            var availability = Availability();
            // Checked before the attempt, so a closed or inactive assessment hides even a
            // submitted result.
            if (availability != "available")
            {
                State = AssessmentDetailState.NotAvailable;
                NoteText = availability switch
                {
                    "not_started" => "Asesmen belum dibuka. Periksa kembali sesuai jadwal dari guru.",
                    "closed" => "Jadwal asesmen sudah berakhir. Minta pembuat asesmen mengaktifkannya kembali.",
                    _ => "Asesmen belum aktif.",
                };
                return;
            }

            // Check order matters: an approved resume wins over a paused status. A null attempt or
            // an unmatched status leaves the state New.
            if (attempt?.Status == "submitted")
            {
                State = AssessmentDetailState.Submitted;
                await BuildResultAsync(attempt);
                return;
            }

            if (attempt?.ResumeStatus == "approved")
            {
                State = AssessmentDetailState.ResumeApproved;
                NoteText = "Reset login disetujui. Masukkan token terbaru untuk melanjutkan. Jawaban sebelumnya tetap tersimpan.";
                return;
            }

            if (attempt?.Status == "paused")
            {
                State = AssessmentDetailState.Paused;
                NoteText = "Sesi dijeda. Ajukan reset login dan tunggu persetujuan pengawas. Tekan Perbarui status setelah disetujui.";
                return;
            }

            if (attempt?.Status == "in_progress")
            {
                State = AssessmentDetailState.InProgress;
                NoteText = "Anda punya sesi yang belum selesai — lanjutkan mengerjakan.";
                return;
            }

            State = AssessmentDetailState.New;
        }
        catch (Exception ex)
        {
            // A failure in either request lands here and blocks the screen.
            Log.Error(ex, "Failed to initialize assessment detail");
            State = AssessmentDetailState.NotAvailable;
            NoteText = "Gagal memuat detail asesmen.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private string Availability() => _assessment.Availability;

    private async Task BuildResultAsync(AssessmentAttempt attempt)
    {
        // Until ReleasedAt is set, the result texts stay empty and only the pending view shows.
        ResultReleased = attempt.ReleasedAt is not null;
        if (!ResultReleased) return;

        var score = attempt.Score;
        var total = attempt.TotalScore;
        // Score 37.5 of 50 gives 75. Math.Round rounds halves to even, so 82.5 gives 82. A zero
        // total gives 0 rather than dividing by zero.
        var percent = total > 0 ? (int)Math.Round(score / total * 100) : 0;
        ResultPercentText = percent.ToString();
        ResultScoreText = $"{FormatNum(score)} dari {FormatNum(total)} poin";

        // The percentage is compared with the passing score, so 75 against 75 passes. Without a
        // passing score the status text stays empty and is hidden.
        if (_assessment.PassingScore is { } passing)
        {
            ResultStatusText = percent >= passing ? "Lulus" : "Belum mencapai KKTP";
            OnPropertyChanged(nameof(ResultPassed));
        }

        try
        {
            // A ranking failure is only logged; the released score still shows.
            var allAttempts = await _service.GetAssessmentAttemptsAsync(_assessment.Id);
            if (allAttempts.Count > 0)
            {
                // Ranked by unrounded percentage, highest first; ties keep the order returned. The
                // count is the number of attempts returned, and FindIndex takes the first match
                // for this student.
                var ranked = allAttempts
                    .OrderByDescending(a => a.TotalScore > 0 ? a.Score / a.TotalScore * 100 : 0)
                    .ToList();
                var idx = ranked.FindIndex(a => a.StudentId == _studentId);
                if (idx >= 0)
                    ResultRankText = $"#{idx + 1} dari {ranked.Count} peserta";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Gagal menghitung peringkat asesmen pelatihan");
        }
    }

    // MARK: - Actions

    [RelayCommand]
    private async Task PrimaryActionAsync()
    {
        // Guards against a second run while busy and against states that hide the button.
        if (IsBusy || !ShowPrimaryAction) return;
        TokenError = null;
        IsBusy = true;
        try
        {
            // Token wajib untuk slot baru dan untuk lanjut setelah reset login disetujui.
            string? token = null;
            // InProgress skips verification, so a null token is passed on.
            if (State is AssessmentDetailState.New or AssessmentDetailState.ResumeApproved)
            {
                // Only surrounding whitespace is removed; length is not checked here and is left
                // to the service.
                token = TokenInput?.Trim();
                if (string.IsNullOrEmpty(token))
                {
                    TokenError = $"Masukkan Token Ujian 6 Karakter dari {TokenIssuer}.";
                    return;
                }

                var (ok, reason) = await _service.VerifyAssessmentTokenAsync(_assessment.Id, token);
                if (!ok)
                {
                    // For teacher-targeted assessments, where the operator issues tokens, wording
                    // that mentions the teacher is rewritten.
                    TokenError = _assessment.TargetRole == "guru"
                        ? OperatorTokenMessage(reason ?? "Token tidak valid.")
                        : (reason ?? "Token tidak valid.");
                    return;
                }
            }

            // A null session is treated as failure and the window stays open.
            var session = await _service.StartAssessmentAttemptAsync(_assessment.Id, _studentId, token, _totalScore);
            if (session is null)
            {
                TokenError = "Gagal memulai asesmen. Coba lagi.";
                return;
            }
            RequestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to start guru assessment");
            TokenError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reruns the full load, which is how an approved reset becomes ResumeApproved.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync() => InitializeAsync();

    [RelayCommand]
    private async Task RequestResetAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var ok = await _service.RequestAssessmentResumeAsync(_assessment.Id, _studentId);
            if (ok)
            {
                // Set locally without reloading; the token field stays hidden until a refresh sees
                // the approval.
                State = AssessmentDetailState.Paused;
                NoteText = "Pengajuan reset login terkirim. Tunggu persetujuan pengawas, lalu tekan Perbarui status.";
            }
            else
            {
                // Prefers the service's last error text when it has one.
                TokenError = _service.LastError ?? "Pengajuan gagal. Coba lagi.";
            }
        }
        catch (Exception ex)
        {
            TokenError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(false);

    /// <summary>
    /// The replacements run in order and ignore case, so "dari Guru" becomes "dari operator".
    /// </summary>
    private static string OperatorTokenMessage(string message)
        => message
            .Replace("dari guru", "dari operator", StringComparison.OrdinalIgnoreCase)
            .Replace("Guru belum", "Operator belum", StringComparison.OrdinalIgnoreCase)
            .Replace("belum dibuka guru", "belum dibuka operator", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Values within 0.005 of a whole number print as integers (80.001 gives "80"); others use two
    /// decimals in the current culture's format.
    /// </summary>
    private static string FormatNum(double v) =>
        Math.Abs(v - Math.Round(v)) < 0.005 ? ((long)Math.Round(v)).ToString() : v.ToString("F2");
}
