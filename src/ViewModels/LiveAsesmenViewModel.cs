using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels;

/// <summary>
/// Page for live exams and their results: the attempts of one assessment, its token, resetting an
/// attempt, grading short-answer and essay answers, releasing results and the Excel export.
/// </summary>
public partial class LiveAsesmenViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Attempts change while students work, so the selected assessment's list is reloaded on this
    /// beat. It is long enough not to load the server from every open page, and short enough that
    /// a student who has stopped shows up during the exam.
    /// </summary>
    private static readonly TimeSpan LiveRefreshInterval = TimeSpan.FromSeconds(15);

    private readonly SupabaseService _service;

    /// <summary>
    /// Null lists every teacher's assessments; otherwise only that teacher's own and shared ones.
    /// </summary>
    private readonly Guid? _teacherId;

    private readonly bool _canManage;
    private readonly CancellationTokenSource _lifetime = new();
    private bool _pollingStarted;
    private bool _disposed;

    /// <summary>
    /// Set while a reload restores the selection itself, so the change handler does not start a
    /// second attempts load beside the one the reload awaits.
    /// </summary>
    private bool _restoringSelection;

    /// <summary>
    /// False when the pending-grading counts could not be read. Without them an attempt that still
    /// needs grading would look ready, so the bulk release stays off until a reload succeeds.
    /// </summary>
    private bool _pendingCountsLoaded;

    public ObservableCollection<Assessment> Assessments { get; } = new();
    public ObservableCollection<AssessmentAttempt> Attempts { get; } = new();
    public ObservableCollection<LiveReviewRow> ReviewRows { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateTokenCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportExcelCommand))]
    private Assessment? _selectedAssessment;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetAttemptCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenReviewCommand))]
    private AssessmentAttempt? _selectedAttempt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReviewOpen))]
    [NotifyPropertyChangedFor(nameof(ReviewTitle))]
    [NotifyPropertyChangedFor(nameof(ReviewHint))]
    [NotifyCanExecuteChangedFor(nameof(SaveScoresCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReleaseReviewCommand))]
    private AssessmentReviewSheet? _review;

    [ObservableProperty]
    private string _tokenText = string.Empty;

    [ObservableProperty]
    private string _attemptSummary = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public bool IsReviewOpen => Review != null;

    public string ReviewTitle => Review == null
        ? string.Empty
        : $"{Review.Attempt.StudentName} · {Review.Assessment.Title} · Nilai {Review.Attempt.ScoreDisplay}";

    /// <summary>
    /// Tells the user why the score inputs are locked, in the same order AssessmentReviewSheet.CanEdit
    /// checks them.
    /// </summary>
    public string ReviewHint => Review switch
    {
        null => string.Empty,
        { CanEdit: true } when _canManage => "Isi nilai soal isian dan uraian, simpan, lalu rilis nilai.",
        { CanManage: false } => "Anda hanya dapat melihat hasil ini.",
        { Attempt.IsSubmitted: false } => "Peserta belum selesai mengerjakan; hasil hanya dapat dilihat.",
        { Attempt.ReleasedAt: not null } => "Nilai sudah dirilis; hasil hanya dapat dilihat.",
        _ => "Anda hanya dapat melihat hasil ini.",
    };

    /// <summary>
    /// Staff route. With allTeachers false the page narrows to the signed-in user's own
    /// assessments; with no one signed in that is an empty id, which matches nothing rather than
    /// everything.
    /// </summary>
    public LiveAsesmenViewModel(SupabaseService service, bool allTeachers)
        : this(service, allTeachers ? (Guid?)null : service.CurrentUser?.Id ?? Guid.Empty, canManage: true)
    {
    }

    /// <summary>
    /// Teacher route: the teacher's own and shared assessments. canManage false leaves the page
    /// read-only (no token, reset, grading or release), as BankSoalViewModel does.
    /// </summary>
    public LiveAsesmenViewModel(SupabaseService service, Guid teacherId, bool canManage)
        : this(service, (Guid?)teacherId, canManage)
    {
    }

    private LiveAsesmenViewModel(SupabaseService service, Guid? teacherId, bool canManage)
    {
        _service = service;
        _teacherId = teacherId;
        _canManage = canManage;
    }

    /// <summary>
    /// Loads the list, then starts the periodic attempts refresh once. When it is called from the
    /// UI thread the refresh continues there, so the collections are only touched on that thread.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadAssessmentsAsync();
        if (_pollingStarted || _disposed) return;
        _pollingStarted = true;
        _ = PollAttemptsAsync(_lifetime.Token);
    }

    /// <summary>
    /// Stops the periodic refresh. The token source is only cancelled, not disposed: the refresh
    /// loop may still be between two ticks and reads the token once more to see that it is over.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
    }

    private async Task PollAttemptsAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(LiveRefreshInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                // A command that is busy with the server reloads the attempts itself when it
                // finishes, so a tick during it is skipped rather than run alongside.
                if (!IsLoading)
                    await LoadAttemptsAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Dispose ended the page.
        }
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAssessmentsAsync();

    private async Task LoadAssessmentsAsync()
    {
        IsLoading = true;
        try
        {
            var previousId = SelectedAssessment?.Id;
            var assessments = _teacherId.HasValue
                ? await _service.GetAssessmentsByTeacherAsync(_teacherId.Value)
                : await _service.GetAllAssessmentsAsync();
            Assessments.Clear();
            foreach (var assessment in assessments.OrderByDescending(a => a.CreatedAt))
                Assessments.Add(assessment);
            // The fetched rows are new objects, so the earlier choice is found again by id.
            _restoringSelection = true;
            try
            {
                SelectedAssessment = Assessments.FirstOrDefault(a => a.Id == previousId) ?? Assessments.FirstOrDefault();
            }
            finally
            {
                _restoringSelection = false;
            }
            StatusMessage = Assessments.Count == 0 ? "Belum ada asesmen." : $"{Assessments.Count} asesmen dimuat.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load live assessments");
            StatusMessage = "Gagal memuat asesmen: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
        await LoadAttemptsAsync();
    }

    partial void OnSelectedAssessmentChanged(Assessment? value)
    {
        TokenText = value == null ? string.Empty : DescribeToken(value);
        // The old assessment's attempts must not stay on screen, or be released, under the new one.
        Attempts.Clear();
        AttemptSummary = string.Empty;
        ReleaseResultsCommand.NotifyCanExecuteChanged();
        if (!_restoringSelection)
            _ = LoadAttemptsAsync();
    }

    private static string DescribeToken(Assessment assessment) =>
        string.IsNullOrWhiteSpace(assessment.Token)
            ? "Token: belum dibuat"
            : assessment.TokenUpdatedAt is { } updated
                ? $"Token: {assessment.Token} (dibuat {updated.ToLocalTime():dd MMM yyyy HH:mm})"
                : $"Token: {assessment.Token}";

    /// <summary>
    /// Reloads the selected assessment's attempts with their pending-grading counts and ranks,
    /// keeping the selected attempt by id.
    /// </summary>
    private async Task LoadAttemptsAsync()
    {
        var assessment = SelectedAssessment;
        if (assessment == null) return;
        var attempts = await _service.GetAssessmentAttemptsAsync(assessment.Id);
        // Only submitted, unreleased attempts can still wait for grading.
        var waiting = attempts.Where(a => a.IsSubmitted && a.ReleasedAt == null).Select(a => a.Id).ToList();
        Dictionary<Guid, int>? pending = null;
        try
        {
            pending = await _service.GetAssessmentPendingManualCountsAsync(waiting);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not count pending manual grading for assessment {AssessmentId}", assessment.Id);
        }
        // Another assessment may have been chosen while this one loaded; its own load wins.
        if (!ReferenceEquals(assessment, SelectedAssessment)) return;

        foreach (var attempt in attempts)
            attempt.PendingManualCount = pending?.GetValueOrDefault(attempt.Id) ?? 0;
        AssignRanks(attempts);
        _pendingCountsLoaded = pending != null;

        var selectedId = SelectedAttempt?.Id;
        Attempts.Clear();
        foreach (var attempt in attempts)
            Attempts.Add(attempt);
        SelectedAttempt = Attempts.FirstOrDefault(a => a.Id == selectedId);
        ReleaseResultsCommand.NotifyCanExecuteChanged();

        var submitted = attempts.Count(a => a.IsSubmitted);
        var needGrading = attempts.Count(a => a.PendingManualCount > 0);
        var ready = attempts.Count(a => a.CanRelease);
        AttemptSummary = $"{attempts.Count} peserta · {attempts.Count - submitted} mengerjakan · {submitted} selesai · "
            + $"{needGrading} perlu koreksi · {ready} siap rilis"
            + (_pendingCountsLoaded ? string.Empty : " · jumlah koreksi tertunda tidak dapat dimuat, rilis massal ditahan");
    }

    /// <summary>
    /// Standard competition ranking of submitted attempts on their share of the total points: two
    /// students on 80% both rank 2 and the next ranks 4. Unfinished attempts keep rank 0 ("—").
    /// </summary>
    private static void AssignRanks(IReadOnlyList<AssessmentAttempt> attempts)
    {
        static double Share(AssessmentAttempt attempt) =>
            attempt.TotalScore > 0 ? attempt.Score / attempt.TotalScore : attempt.Score;

        var ranked = attempts.Where(a => a.IsSubmitted).OrderByDescending(Share).ToList();
        for (var i = 0; i < ranked.Count; i++)
            ranked[i].Rank = i > 0 && Share(ranked[i]) == Share(ranked[i - 1]) ? ranked[i - 1].Rank : i + 1;
    }

    private bool CanGenerateToken() => _canManage && SelectedAssessment != null;

    [RelayCommand(CanExecute = nameof(CanGenerateToken))]
    private async Task GenerateTokenAsync()
    {
        var assessment = SelectedAssessment;
        if (assessment == null || IsLoading) return;
        IsLoading = true;
        try
        {
            var (token, updatedAt, error) = await _service.GenerateAssessmentTokenAsync(assessment.Id);
            if (error != null || string.IsNullOrWhiteSpace(token))
            {
                StatusMessage = error ?? "Gagal membuat token.";
                return;
            }
            // The list row keeps the new token, so choosing the assessment again shows it.
            assessment.Token = token;
            assessment.TokenUpdatedAt = updatedAt;
            if (ReferenceEquals(assessment, SelectedAssessment))
                TokenText = DescribeToken(assessment);
            StatusMessage = $"Token baru untuk {assessment.Title}: {token}";
            Log.Information("Generated token for assessment {AssessmentId}", assessment.Id);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanResetAttempt() => _canManage && SelectedAttempt != null;

    [RelayCommand(CanExecute = nameof(CanResetAttempt))]
    private async Task ResetAttemptAsync()
    {
        var attempt = SelectedAttempt;
        if (attempt == null || !Confirm(
                $"Reset pekerjaan {attempt.StudentName}? Jawaban dan nilainya dihapus, dan siswa dapat mengerjakan ulang.",
                "Reset Peserta"))
            return;
        await ApplyResetAsync(attempt);
    }

    /// <summary>
    /// Resets one attempt on the server and reloads the list; the confirmation is asked by the
    /// command before this runs.
    /// </summary>
    public async Task ApplyResetAsync(AssessmentAttempt attempt)
    {
        if (!_canManage || IsLoading) return;
        IsLoading = true;
        string? error;
        try
        {
            error = await _service.ResetAssessmentAttemptAsync(attempt.Id);
        }
        finally
        {
            IsLoading = false;
        }
        // An open review of this attempt would show answers that no longer exist.
        if (error == null && Review?.Attempt.Id == attempt.Id)
            CloseReview();
        await LoadAttemptsAsync();
        StatusMessage = error ?? $"Pekerjaan {attempt.StudentName} direset.";
    }

    private bool CanOpenReview() => SelectedAttempt != null;

    [RelayCommand(CanExecute = nameof(CanOpenReview))]
    private async Task OpenReviewAsync()
    {
        var attempt = SelectedAttempt;
        if (attempt == null || IsLoading) return;
        StatusMessage = await LoadReviewSheetAsync(attempt.AssessmentId, attempt.Id)
            ?? $"Hasil {attempt.StudentName} dibuka.";
    }

    /// <summary>
    /// Loads one attempt's questions and answers into ReviewRows. Returns the error to show, or
    /// null when the review is on screen.
    /// </summary>
    private async Task<string?> LoadReviewSheetAsync(Guid assessmentId, Guid attemptId)
    {
        IsLoading = true;
        try
        {
            var sheet = await _service.LoadReviewAsync(assessmentId, attemptId);
            var editable = _canManage && sheet.CanEdit;
            ReviewRows.Clear();
            // ForEditor numbers the questions as the student saw them; passages carry no answer
            // and are left out.
            foreach (var question in AssessmentQuestionLayout.ForEditor(sheet.Questions).Where(q => q.QuestionType != "stimulus"))
                ReviewRows.Add(new LiveReviewRow(question, sheet.Answer(question.Id), editable));
            Review = sheet;
            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load review of attempt {AttemptId}", attemptId);
            return "Gagal membuka hasil: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CloseReview()
    {
        Review = null;
        ReviewRows.Clear();
    }

    private bool CanEditReview() => _canManage && Review?.CanEdit == true;

    [RelayCommand(CanExecute = nameof(CanEditReview))]
    private async Task SaveScoresAsync()
    {
        var sheet = Review;
        if (sheet == null || IsLoading) return;
        var scores = new Dictionary<Guid, double>();
        foreach (var row in ReviewRows.Where(r => r.CanGrade && !string.IsNullOrWhiteSpace(r.ScoreText)))
        {
            // One bad entry stops the whole save, so the teacher fixes it before anything is written.
            if (!AssessmentReviewSheet.ValidScore(row.ScoreText, row.MaxScore, out var score))
            {
                StatusMessage = $"Nilai soal nomor {row.Number} harus angka antara 0 dan {row.MaxScore:0.##}.";
                return;
            }
            if (score != row.SavedScore)
                scores[row.QuestionId] = score;
        }
        if (scores.Count == 0)
        {
            StatusMessage = "Tidak ada nilai yang berubah.";
            return;
        }

        IsLoading = true;
        var saved = 0;
        string message;
        try
        {
            await _service.SaveReviewScoresAsync(sheet.Assessment.Id, sheet.Attempt.Id, scores, _ => saved++);
            message = $"{saved} nilai {sheet.Attempt.StudentName} tersimpan.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save review scores for attempt {AttemptId}", sheet.Attempt.Id);
            // Scores saved before the failure stay saved, so the message counts them.
            message = saved > 0
                ? $"{saved} nilai tersimpan, sisanya gagal: {ex.Message}"
                : "Gagal menyimpan nilai: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
        await ReloadAfterReviewChangeAsync(sheet, message);
    }

    [RelayCommand(CanExecute = nameof(CanEditReview))]
    private async Task ReleaseReviewAsync()
    {
        var sheet = Review;
        if (sheet == null || IsLoading) return;
        // Release reads the saved scores only, so typed but unsaved ones would be lost silently.
        if (ReviewRows.Any(HasUnsavedScore))
        {
            StatusMessage = "Simpan nilai yang sudah diisi terlebih dahulu sebelum merilis.";
            return;
        }
        IsLoading = true;
        string message;
        try
        {
            await _service.ReleaseReviewAsync(sheet.Assessment.Id, sheet.Attempt.Id);
            message = $"Nilai {sheet.Attempt.StudentName} dirilis.";
            Log.Information("Released result of attempt {AttemptId}", sheet.Attempt.Id);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to release attempt {AttemptId}", sheet.Attempt.Id);
            message = "Gagal merilis nilai: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
        await ReloadAfterReviewChangeAsync(sheet, message);
    }

    private static bool HasUnsavedScore(LiveReviewRow row)
    {
        if (!row.CanGrade || string.IsNullOrWhiteSpace(row.ScoreText)) return false;
        return !AssessmentReviewSheet.ValidScore(row.ScoreText, row.MaxScore, out var score) || score != row.SavedScore;
    }

    /// <summary>
    /// The server recomputes the attempt's total and release state, so both the review and the
    /// attempts list are read again instead of being patched here.
    /// </summary>
    private async Task ReloadAfterReviewChangeAsync(AssessmentReviewSheet sheet, string message)
    {
        var error = await LoadReviewSheetAsync(sheet.Assessment.Id, sheet.Attempt.Id);
        if (SelectedAssessment?.Id == sheet.Assessment.Id)
            await LoadAttemptsAsync();
        StatusMessage = error == null ? message : message + " " + error;
    }

    private bool CanReleaseResults() => _canManage && _pendingCountsLoaded && Attempts.Any(a => a.CanRelease);

    [RelayCommand(CanExecute = nameof(CanReleaseResults))]
    private async Task ReleaseResultsAsync()
    {
        var ready = Attempts.Count(a => a.CanRelease);
        if (ready == 0 || !Confirm(
                $"Rilis nilai {ready} peserta yang siap? Setelah dirilis siswa dapat melihat nilainya dan koreksi ditutup.",
                "Rilis Nilai"))
            return;
        await ReleaseReadyResultsAsync();
    }

    /// <summary>
    /// Releases every attempt that is ready, one at a time. It stops at the first refusal, since
    /// the reason (usually the connection) would refuse the rest as well.
    /// </summary>
    public async Task ReleaseReadyResultsAsync()
    {
        if (!CanReleaseResults() || IsLoading) return;
        var ready = Attempts.Where(a => a.CanRelease).ToList();
        IsLoading = true;
        var released = 0;
        string? error = null;
        try
        {
            foreach (var attempt in ready)
            {
                error = await _service.ReleaseAssessmentResultAsync(attempt.Id);
                if (error != null) break;
                released++;
            }
        }
        finally
        {
            IsLoading = false;
        }
        Log.Information("Released {Released} of {Ready} assessment results", released, ready.Count);
        await LoadAttemptsAsync();
        StatusMessage = error == null
            ? $"{released} nilai dirilis."
            : $"{released} dari {ready.Count} nilai dirilis. Gagal: {error}";
    }

    private bool HasSelectedAssessment() => SelectedAssessment != null;

    [RelayCommand(CanExecute = nameof(HasSelectedAssessment))]
    private async Task ExportExcelAsync()
    {
        var assessment = SelectedAssessment;
        if (assessment == null || IsLoading) return;
        var path = AskExcelPath(assessment.Title);
        if (path == null) return;
        await ExportResultsAsync(assessment, path);
    }

    /// <summary>
    /// The only WPF piece of the export, kept apart so the rest runs without a window.
    /// </summary>
    private static string? AskExcelPath(string title)
    {
        var name = string.Concat(title.Split(Path.GetInvalidFileNameChars())).Trim();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"Hasil {(name.Length == 0 ? "Asesmen" : name)}.xlsx",
            Filter = "Excel (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx"
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Writes the per-question statistics and the score recap of one assessment to an .xlsx file.
    /// The data is read fresh from the server, not from the list on screen, so the file holds every
    /// attempt and answer.
    /// </summary>
    public async Task ExportResultsAsync(Assessment assessment, string path)
    {
        IsLoading = true;
        try
        {
            var questions = await _service.GetAssessmentAnalysisQuestionsAsync(assessment.Id);
            var attempts = await _service.GetAssessmentAnalysisAttemptsAsync(assessment.Id);
            var submitted = attempts.Where(a => a.IsSubmitted).Select(a => a.Id).ToList();
            // Only submitted attempts count in the statistics, so only their answers are read.
            var answers = await _service.GetAssessmentAnalysisAnswersAsync(submitted);
            var stats = AssessmentAnalysis.Build(questions, submitted, answers);
            await Task.Run(() =>
            {
                using var workbook = AssessmentExcelExport.Build(stats, attempts);
                workbook.SaveAs(path);
            });
            StatusMessage = $"Hasil {assessment.Title} diekspor ke {Path.GetFileName(path)}.";
            Log.Information("Exported results of assessment {AssessmentId} to {Path}", assessment.Id, path);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to export results of assessment {AssessmentId}", assessment.Id);
            StatusMessage = "Gagal mengekspor hasil: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static bool Confirm(string message, string title) =>
        System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
}

/// <summary>
/// One question of the review with the student's answer. ScoreText is what the teacher types; it
/// starts from the saved score so an unchanged row is not sent again.
/// </summary>
public class LiveReviewRow
{
    public LiveReviewRow(AssessmentQuestion question, AssessmentAnswer? answer, bool canEdit)
    {
        var answered = AssessmentAnalysis.HasAnswer(answer?.Answer);
        var manual = AssessmentReviewSheet.IsManual(question);
        QuestionId = question.Id;
        Number = question.DisplayNumber;
        // Question text is stored as HTML; tags become spaces so words do not run together.
        QuestionText = WebUtility.HtmlDecode(Regex.Replace(question.Question ?? string.Empty, "<[^>]*>", " ")).Trim();
        QuestionType = question.QuestionType;
        AnswerText = answered ? answer!.Answer! : "(tidak dijawab)";
        MaxScore = question.Score;
        // Matches AssessmentReviewSheet.ValidateGrade: only an answered short or essay question is
        // graded by hand.
        CanGrade = canEdit && manual && answered;
        SavedScore = answer?.Score;
        ScoreText = answer?.Score is { } score ? score.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
        ResultText = !answered
            ? "Tidak dijawab"
            : manual
                ? answer!.Score is { } given ? $"{given:0.##} / {MaxScore:0.##}" : "Belum dinilai"
                : answer!.IsCorrect switch
                {
                    true => "Benar",
                    false => "Salah",
                    null => "Belum dinilai",
                };
    }

    public Guid QuestionId { get; }
    public int Number { get; }
    public string QuestionText { get; }
    public string QuestionType { get; }
    public string AnswerText { get; }
    public double MaxScore { get; }
    public bool CanGrade { get; }
    public double? SavedScore { get; }
    public string ResultText { get; }
    public string ScoreText { get; set; }
}
