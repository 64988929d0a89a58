/*
 * Runs one student's sitting of an assessment in a WPF view. InitializeAsync loads and shuffles
 * the questions, finds or starts the attempt, then uses InitializeConnectionAsync to check a local
 * recovery draft and the server before any timers start. Answers flow from the bound properties
 * through SaveCurrentAnswer into StudentAnswers, the local draft and the server. A one-second
 * countdown timer and a ten-second heartbeat timer run alongside. Every connection or server
 * problem funnels into PauseForInterruptionAsync, and SubmitCoreAsync grades locally and sends the
 * result; the flags _examEnded, IsInterrupted and IsLoading gate almost every step.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleDex.Models;
using SolleDex.Services;
using System.Windows.Threading;
using Serilog;
using Newtonsoft.Json;

namespace SolleDex.ViewModels
{
    public partial class AssessmentTakingViewModel : ObservableObject
    {
        /// <summary>
        /// Local recovery record for the current attempt: a snapshot of answers plus an Active
        /// flag. Active is true while the exam runs or while a pause has not been confirmed by the
        /// server, and false once the server confirms a pause. InitializeConnectionAsync reads it
        /// to tell whether the previous run ended cleanly.
        /// </summary>
        private AssessmentConnectionDraft? _connectionDraft;
        /// <summary>
        /// Holds the first pause task. Later calls to PauseForInterruptionAsync return this same
        /// task, and nothing resets it, so the pause work runs at most once per view-model
        /// instance.
        /// </summary>
        private Task? _pauseTask;
        /// <summary>
        /// Set for the length of one heartbeat in ConnectionTick, so a slow server call is not
        /// overlapped by the next ten-second tick.
        /// </summary>
        private bool _heartbeatBusy;
        private bool _connectionSubscribed;
        /// <summary>
        /// True while the time-up heartbeat is in flight. SubmitCoreAsync returns at once while it
        /// is set, so a manual submit cannot run alongside the timeout check.
        /// </summary>
        private bool _timeoutChecking;
        /// <summary>
        /// Set by DisposeConnection. InitializeAsync and InitializeConnectionAsync test it after
        /// their awaits, so a page left mid-load pauses the attempt instead of starting timers and
        /// subscribing to events.
        /// </summary>
        private bool _connectionDisposed;
        /// <summary>
        /// Heartbeat timer, handled by ConnectionTick. It starts only at the end of a successful
        /// InitializeConnectionAsync.
        /// </summary>
        private readonly DispatcherTimer _connectionTimer = new()
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        /// <summary>
        /// Raised when a pause begins, after the draft is written and before the server has
        /// answered the pause request.
        /// </summary>
        public event EventHandler? ExamInterrupted;
        /// <summary>
        /// Only PauseConnectionCoreAsync sets this, and nothing here sets it back to false. It
        /// stops the countdown, heartbeats and submission, and CanEditExam follows it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanEditExam))]
        private bool _isInterrupted;
        public bool CanEditExam => !IsInterrupted;
        /// <summary>
        /// Computed on every read with no change notification. ConnectionChanged checks it when its
        /// queued callback runs, so it sees the state at that moment rather than when the event
        /// fired.
        /// </summary>
        public bool CanPauseForInterruption =>
            _attemptId != Guid.Empty && !_examEnded && !IsInterrupted && !IsLoading;

        /// <summary>
        /// Copies StudentAnswers and then overlays the current question's live CurrentAnswer,
        /// because that edit may still be waiting on the 350 ms debounce. For example, text typed
        /// 100 ms ago is already in the draft even though StudentAnswers still holds the old value.
        /// Nothing happens while the draft is null, and most callers catch exceptions from Write.
        /// </summary>
        private void PersistConnectionDraft()
        {
            if (_connectionDraft == null) return;
            // A new dictionary, so later changes to StudentAnswers do not alter the snapshot held
            // by the draft.
            _connectionDraft.Answers = new Dictionary<Guid, string>(StudentAnswers);
            if (CurrentQuestion != null)
            {
                // A null answer is stored here as an empty string, whereas SaveCurrentAnswer
                // removes blank answers altogether.
                _connectionDraft.Answers[CurrentQuestion.Id] = CurrentAnswer ?? "";
            }
            _connectionDraft.Write(_studentId);
        }

        /// <summary>
        /// Returns true only when the exam may run; false means a pause has already been started.
        /// The order is: recovery check, server confirmation, answer sync, and only then the
        /// heartbeat subscription.
        /// </summary>
        private async Task<bool> InitializeConnectionAsync()
        {
            var recovered = AssessmentConnectionDraft.Read(_studentId, _attemptId);
            _connectionDraft = recovered ?? new AssessmentConnectionDraft
            {
                AttemptId = _attemptId,
                Active = true
            };
            // Active still true from an earlier run means that run ended without a confirmed
            // pause. The answers saved in the draft are restored and the attempt is paused, so
            // this path never loads the server's answers.
            if (recovered?.Active == true)
            {
                // Draft entries whose question id is not in the current Questions list are
                // dropped.
                foreach (var answer in recovered.Answers.Where(a => Questions.Any(q => q.Id == a.Key)))
                {
                    StudentAnswers[answer.Key] = answer.Value;
                }
                await PauseForInterruptionAsync(
                    "Sesi sebelumnya terputus. Ajukan izin pengawas untuk melanjutkan.");
                return false;
            }
            // The page may have been left while the draft was read. This check and the ones after
            // each await keep a disposed view from going on to subscribe.
            if (_connectionDisposed)
            {
                await PauseForInterruptionAsync("Halaman asesmen ditinggalkan saat memuat sesi.");
                return false;
            }

            // The heartbeat both confirms the attempt is live and supplies StartedAt and
            // PausedTotalSeconds for the countdown.
            var attempt = await _supabaseService.HeartbeatAssessmentAsync(_attemptId);
            if (_connectionDisposed)
            {
                await PauseForInterruptionAsync("Halaman asesmen ditinggalkan saat memuat sesi.");
                return false;
            }
            // Any status other than "in_progress" pauses the attempt rather than resuming it.
            if (attempt.Status != "in_progress")
            {
                await PauseForInterruptionAsync(
                    "Sesi belum dapat dilanjutkan. Periksa status melalui daftar asesmen.");
                return false;
            }
            // Moving the start forward by the paused seconds removes paused time from elapsed
            // time. Example: started 08:00 UTC, 300 seconds paused, 60-minute duration gives a
            // deadline of 09:05 UTC.
            _startTime = attempt.StartedAt.ToUniversalTime().AddSeconds(attempt.PausedTotalSeconds);
            _connectionDraft.Active = true;
            // The draft is written as Active before answers are loaded, so a crash during loading
            // takes the recovered branch on the next start.
            PersistConnectionDraft();
            // Replaces StudentAnswers with the server's copy; the second persist then records
            // those answers in the draft.
            await LoadExistingAnswersAsync(_attemptId);
            if (_connectionDisposed)
            {
                await PauseForInterruptionAsync("Halaman asesmen ditinggalkan saat memuat jawaban.");
                return false;
            }
            PersistConnectionDraft();

            // Subscriptions happen only after every early return, and _connectionSubscribed
            // records this for DisposeConnection.
            _connectionTimer.Tick += ConnectionTick;
            _supabaseService.AssessmentConnectionChanged += ConnectionChanged;
            _connectionSubscribed = true;
            _connectionTimer.Start();
            return true;
        }

        /// <summary>
        /// Async void timer handler. The guard skips the tick while another heartbeat runs, the
        /// exam is over or paused, or IsLoading is set, for example during submission.
        /// </summary>
        private async void ConnectionTick(object? sender, EventArgs e)
        {
            if (_heartbeatBusy || _examEnded || IsInterrupted || IsLoading) return;
            _heartbeatBusy = true;
            try
            {
                var attempt = await _supabaseService.HeartbeatAssessmentAsync(_attemptId);
                // A status other than "in_progress" reported by the server pauses the local
                // session too.
                if (attempt.Status != "in_progress")
                {
                    await PauseForInterruptionAsync(
                        "Sesi dijeda oleh server. Periksa status melalui daftar asesmen.");
                }
            }
            catch
            {
                // Any exception from the heartbeat is treated as a lost connection.
                await PauseForInterruptionAsync(
                    "Koneksi terputus. Waktu pengerjaan dijeda.");
            }
            finally
            {
                // Cleared in finally so that a throwing pause still lets later ticks run.
                _heartbeatBusy = false;
            }
        }

        /// <summary>
        /// A change to online is ignored; nothing here resumes an interrupted exam, and
        /// IsInterrupted stays set.
        /// </summary>
        private void ConnectionChanged(bool online)
        {
            if (online) return;
            // Queues the pause on the WPF dispatcher so view-model state and timers are touched on
            // the UI thread. When Application.Current is null, nothing is queued.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(async () =>
            {
                if (CanPauseForInterruption)
                {
                    await PauseForInterruptionAsync(
                        "Koneksi terputus. Waktu pengerjaan dijeda.");
                }
            });
        }

        /// <summary>
        /// Runs once the countdown reaches zero and asks the server before acting. An attempt still
        /// "in_progress" is submitted with reason "timeout"; any other status, or a failed call,
        /// pauses instead.
        /// </summary>
        private async Task CheckTimeoutConnectionAsync()
        {
            if (_timeoutChecking || IsInterrupted || _examEnded) return;
            _timeoutChecking = true;
            try
            {
                var attempt = await _supabaseService.HeartbeatAssessmentAsync(_attemptId);
                // Must be cleared before SubmitCoreAsync, which returns immediately while
                // _timeoutChecking is true; otherwise the timeout submit would never run.
                _timeoutChecking = false;
                if (attempt.Status == "in_progress")
                {
                    // IsTimeUp is already true here, so SubmitCoreAsync skips the confirmation
                    // dialog.
                    await SubmitCoreAsync("timeout");
                }
                else
                {
                    await PauseForInterruptionAsync(
                        "Sesi dijeda. Waktu akan diperiksa kembali setelah izin pengawas.");
                }
            }
            catch
            {
                // When the remaining time cannot be confirmed with the server, the attempt is
                // paused instead of submitted.
                await PauseForInterruptionAsync(
                    "Koneksi terputus saat memeriksa waktu. Waktu pengerjaan dijeda.");
            }
            finally
            {
                _timeoutChecking = false;
            }
        }

        /// <summary>
        /// Single entry point for every pause, called from heartbeats, dispatcher callbacks, the
        /// countdown, submit failures, init failures and Dispose. It returns a completed task when
        /// there is no attempt, the exam has ended or it is already interrupted.
        /// </summary>
        public Task PauseForInterruptionAsync(string reason)
        {
            // The cached task is checked first, so a caller arriving during a pause awaits the
            // same work instead of returning early because IsInterrupted is already true.
            if (_pauseTask != null) return _pauseTask;
            if (_attemptId == Guid.Empty || _examEnded || IsInterrupted) return Task.CompletedTask;
            return _pauseTask = PauseConnectionCoreAsync(reason);
        }

        /// <summary>
        /// Applies all local effects synchronously before the first await, then reports to the
        /// server. The local state is frozen even if the server call never returns.
        /// </summary>
        private async Task PauseConnectionCoreAsync(string reason)
        {
            // The pending debounce is cancelled and the current answer saved now, so the draft and
            // the pause payload hold the latest edit.
            _answerDebounce?.Cancel();
            SaveCurrentAnswer();
            _timer.Stop();
            _connectionTimer.Stop();
            IsInterrupted = true;
            StatusMessage = reason;
            // The draft can still be null if InitializeAsync fails after the attempt id is known
            // but before InitializeConnectionAsync creates it.
            _connectionDraft ??= new AssessmentConnectionDraft
            {
                AttemptId = _attemptId,
                Active = true
            };
            // Active is written as true before the server call, so closing the app now makes the
            // next start take the recovered branch.
            _connectionDraft.Active = true;
            try
            {
                PersistConnectionDraft();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Local assessment recovery file unavailable");
            }
            // Raised before awaiting the server, so the view reacts at once.
            ExamInterrupted?.Invoke(this, EventArgs.Empty);
            try
            {
                // Sends the draft's answer snapshot together with the pause request.
                var attempt = await _supabaseService.PauseDisconnectedAssessmentAsync(
                    _attemptId,
                    _connectionDraft.Answers);
                // Cleared only after the server confirms, so the next Read of this attempt no
                // longer takes the recovered branch.
                _connectionDraft.Active = false;
                try
                {
                    _connectionDraft.Write(_studentId);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Assessment pause confirmed; local marker could not be updated");
                }
                // The server may report the attempt as already submitted. _examEnded then blocks
                // later saves, submits and pauses, while IsInterrupted stays true.
                if (attempt.Status == "submitted")
                {
                    _examEnded = true;
                    StatusMessage = "Asesmen sudah terkirim. Periksa hasil melalui daftar asesmen.";
                    return;
                }
                StatusMessage = "Waktu pengerjaan dijeda dan jawaban disimpan. " +
                    "Ajukan izin pengawas melalui daftar asesmen untuk melanjutkan.";
            }
            catch
            {
                // The draft keeps Active true in this case, so the next start restores its answers
                // and pauses again.
                StatusMessage = "Waktu pengerjaan dijeda di perangkat. Jawaban akan diselaraskan saat koneksi kembali; izin pengawas tetap diperlukan.";
            }
        }

        /// <summary>
        /// Only acts while interrupted, and raises ExamFinished whether or not the window is
        /// locked.
        /// </summary>
        [RelayCommand]
        private void LeaveInterruptedExam()
        {
            if (IsInterrupted)
            {
                ExamFinished?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Can run more than once. The disposed flag is set first so in-flight initialization sees
        /// it, and removing a Tick handler that was never added has no effect.
        /// </summary>
        private void DisposeConnection()
        {
            _connectionDisposed = true;
            _connectionTimer.Stop();
            _connectionTimer.Tick -= ConnectionTick;
            if (_connectionSubscribed)
            {
                _supabaseService.AssessmentConnectionChanged -= ConnectionChanged;
            }
            _connectionSubscribed = false;
        }

        private readonly SupabaseService _supabaseService;
        private readonly Guid _assessmentId;
        private readonly Guid _studentId;
        
        /// <summary>
        /// Decides whether FinishLockedExam and a successful submit raise ExamFinished to close the
        /// view.
        /// </summary>
        public bool IsWindowLocked { get; }
        public event EventHandler? ExamFinished;

        /// <summary>
        /// One-second countdown timer, started only for assessments with a DurationMinutes value.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// UTC start of the attempt, shifted forward by paused seconds; the deadline is this value
        /// plus DurationMinutes.
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// Guid.Empty until an attempt is found or created. Many guards read Guid.Empty as no
        /// attempt yet.
        /// </summary>
        private Guid _attemptId;

        [ObservableProperty]
        private Assessment? _assessment;

        [ObservableProperty]
        private ObservableCollection<AssessmentQuestion> _questions = new();

        [ObservableProperty]
        private AssessmentQuestion? _currentQuestion;

        [ObservableProperty]
        private int _currentQuestionIndex;

        [ObservableProperty]
        private int _totalQuestions;

        /// <summary>
        /// Maps question id to its stored answer string: plain text, or JSON for multi, menjodohkan
        /// and tabel questions. Blank answers are removed, so Count equals the answered count.
        /// Changes to it raise no notifications.
        /// </summary>
        [ObservableProperty]
        private Dictionary<Guid, string> _studentAnswers = new();

        /// <summary>
        /// Toggled in place, so MarkForReview raises its change notification by hand.
        /// </summary>
        [ObservableProperty]
        private HashSet<Guid> _markedForReview = new();

        /// <summary>
        /// Working answer for the current question. Each change made outside a restore writes the
        /// draft and schedules a debounced save.
        /// </summary>
        [ObservableProperty]
        private string? _currentAnswer;

        /// <summary>
        /// Checkbox state for multi questions; each change rebuilds CurrentAnswer through
        /// UpdateMultiAnswer.
        /// </summary>
        [ObservableProperty]
        private bool _answerA;
        [ObservableProperty]
        private bool _answerB;
        [ObservableProperty]
        private bool _answerC;
        [ObservableProperty]
        private bool _answerD;

        [ObservableProperty]
        private ObservableCollection<MatchingRow> _matchingRows = new();

        [ObservableProperty]
        private ObservableCollection<StatementRow> _statementRows = new();

        /// <summary>
        /// These flags are set together in OnCurrentQuestionChanged; at most one is true, and none
        /// for an unrecognised type.
        /// </summary>
        [ObservableProperty]
        private bool _isCurrentPilihanGanda;
        [ObservableProperty]
        private bool _isCurrentMulti;
        [ObservableProperty]
        private bool _isCurrentBenarSalah;
        [ObservableProperty]
        private bool _isCurrentIsian;
        [ObservableProperty]
        private bool _isCurrentUraian;
        [ObservableProperty]
        private bool _isCurrentMenjodohkan;
        [ObservableProperty]
        private bool _isCurrentTabel;

        [ObservableProperty]
        private TimeSpan _remainingTime;

        [ObservableProperty]
        private string _remainingTimeDisplay = "00:00:00";

        [ObservableProperty]
        private bool _isTimeUp;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private int _answeredCount;

        [ObservableProperty]
        private double _progressPercentage;

        /// <summary>
        /// True during LoadCurrentAnswer, so setting bound properties from a stored answer does not
        /// write that answer back or trigger saves.
        /// </summary>
        private bool _restoringAnswer;
        private System.Threading.CancellationTokenSource? _answerDebounce;
        /// <summary>
        /// Set after a confirmed submit, when the server reports the attempt submitted, or when a
        /// locked exam is finished. It stops saves, submits and pauses.
        /// </summary>
        private bool _examEnded;

        /// <summary>
        /// Only stores ids and builds the countdown timer; the timer is started later in
        /// InitializeAsync.
        /// </summary>
        public AssessmentTakingViewModel(
            SupabaseService supabaseService, Guid assessmentId, Guid studentId, bool lockWindow = false)
        {
            _supabaseService = supabaseService;
            _assessmentId = assessmentId;
            _studentId = studentId;
            IsWindowLocked = lockWindow;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += Timer_Tick;
        }

        /// <summary>
        /// Steps: load the assessment, resolve media, drop stimulus rows, shuffle, resume or start
        /// the attempt, run the connection check, then start the countdown and show the first
        /// question. IsLoading stays true throughout and is cleared in finally.
        /// </summary>
        public async Task InitializeAsync()
        {
            IsLoading = true;
            StatusMessage = "Memuat asesmen...";

            try
            {
                Assessment = await LoadAssessmentAsync(_assessmentId);
                if (Assessment == null)
                {
                    StatusMessage = "Gagal memuat asesmen. Asesmen tidak ditemukan.";
                    FinishLockedExam("Gagal memuat asesmen. Asesmen tidak ditemukan.");
                    return;
                }

                var questions = await _supabaseService.GetQuestionsByAssessmentAsync(_assessmentId);
                foreach (var q in questions)
                {
                    // Resolve stored media paths to full URLs.
                    string? resolvedImg = _supabaseService.ResolveMediaUrl(q.ImageUrl);
                    // An empty or null result keeps the stored value instead of blanking it.
                    if (!string.IsNullOrEmpty(resolvedImg))
                        q.ImageUrl = resolvedImg;

                    string? resolvedA = _supabaseService.ResolveMediaUrl(q.OptionAImage);
                    if (!string.IsNullOrEmpty(resolvedA))
                        q.OptionAImage = resolvedA;

                    string? resolvedB = _supabaseService.ResolveMediaUrl(q.OptionBImage);
                    if (!string.IsNullOrEmpty(resolvedB))
                        q.OptionBImage = resolvedB;

                    string? resolvedC = _supabaseService.ResolveMediaUrl(q.OptionCImage);
                    if (!string.IsNullOrEmpty(resolvedC))
                        q.OptionCImage = resolvedC;

                    string? resolvedD = _supabaseService.ResolveMediaUrl(q.OptionDImage);
                    if (!string.IsNullOrEmpty(resolvedD))
                        q.OptionDImage = resolvedD;
                }

                // Exclude stimulus rows — they are not interactive questions
                // in the navigation/scoring path.
                var nonStimulusQuestions = new System.Collections.Generic.List<AssessmentQuestion>();
                // Sorting by SortOrder before shuffling gives the deterministic shuffle the same
                // input every time, so a reload reproduces the same order.
                foreach (var q in questions.Where(q => q.QuestionType != "stimulus").OrderBy(x => x.SortOrder))
                {
                    nonStimulusQuestions.Add(q);
                }
                if (!nonStimulusQuestions.Any())
                {
                    StatusMessage = "Asesmen ini tidak memiliki soal.";
                    // A locked window shows the message and closes through FinishLockedExam; an
                    // unlocked one only shows the status text.
                    FinishLockedExam("Asesmen ini tidak memiliki soal.");
                    return;
                }

                // Shuffle per student and keep stimulus groups contiguous.
                var shuffled = ShuffleQuestionsForStudent(nonStimulusQuestions);

                // Annotate the layout using the full question list.
                AssessmentQuestionLayout.Annotate(shuffled, questions);

                // The existing collection is refilled in place rather than replaced.
                Questions.Clear();
                foreach (var q in shuffled)
                {
                    Questions.Add(q);
                }

                TotalQuestions = Questions.Count;

                // A page left during loading returns here, before any attempt is looked up or
                // created.
                if (_connectionDisposed) return;
                var existingAttempt = await CheckExistingAttemptAsync();
                if (existingAttempt != null)
                {
                    if (existingAttempt.Status != "in_progress")
                    {
                        // Thrown so the catch handles it. _attemptId is still Guid.Empty at this
                        // point, so the catch shows the error instead of pausing.
                        throw new InvalidOperationException(
                            "Sesi dijeda. Ajukan reset login melalui detail asesmen.");
                    }

                    _attemptId = existingAttempt.Id;
                    // The same paused-time shift as in InitializeConnectionAsync, which recomputes
                    // it from the heartbeat.
                    _startTime = existingAttempt.StartedAt.ToUniversalTime().AddSeconds(existingAttempt.PausedTotalSeconds);
                    StatusMessage = "Melanjutkan asesmen...";
                }
                else
                {
                    _attemptId = await StartNewAttemptAsync();
                    // A provisional start time; InitializeConnectionAsync replaces it with the
                    // server's StartedAt.
                    _startTime = DateTime.UtcNow;
                    StatusMessage = "Asesmen dimulai!";
                }

                // False means a pause was already started; finally still clears IsLoading.
                if (!await InitializeConnectionAsync()) return;

                if (Assessment.DurationMinutes.HasValue)
                {
                    // Example: 90-minute duration and 30 minutes elapsed give 60 minutes
                    // remaining.
                    var elapsed = DateTime.UtcNow - _startTime;
                    var totalDuration = TimeSpan.FromMinutes(Assessment.DurationMinutes.Value);
                    RemainingTime = totalDuration - elapsed;

                    if (RemainingTime.TotalSeconds <= 0)
                    {
                        IsTimeUp = true;
                        StatusMessage = "Waktu habis! Asesmen akan otomatis disubmit.";
                        // Cleared before submitting because SubmitCoreAsync returns immediately
                        // while IsLoading is true.
                        IsLoading = false;
                        await SubmitCoreAsync("timeout");
                        return; // Do NOT start the timer — we're done.
                    }

                    // Untimed assessments never start the countdown, so they have no time-up path
                    // and the display stays at "00:00:00".
                    _timer.Start();
                }

                if (Questions.Any())
                {
                    CurrentQuestionIndex = 0;
                    // Setting CurrentQuestion runs OnCurrentQuestionChanged first, so the type
                    // flags are correct when LoadCurrentAnswer reads them.
                    CurrentQuestion = Questions[0];
                    LoadCurrentAnswer();
                }

                StatusMessage = "Selamat mengerjakan!";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to initialize assessment taking");
                // Once an attempt exists, a failure pauses it rather than ending it; before that,
                // the error is shown and a locked window closes.
                if (_attemptId != Guid.Empty && !_examEnded)
                {
                    await PauseForInterruptionAsync(
                        "Sesi belum dapat dikonfirmasi. Waktu pengerjaan dijeda.");
                    return;
                }
                StatusMessage = $"Error: {ex.Message}";
                FinishLockedExam(StatusMessage);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task<Assessment?> LoadAssessmentAsync(Guid assessmentId)
        {
            return await _supabaseService.GetAssessmentByIdAsync(assessmentId);
        }

        private async Task<AssessmentAttempt?> CheckExistingAttemptAsync()
        {
            return await _supabaseService.GetLatestAttemptAsync(_assessmentId, _studentId);
        }

        private async Task<Guid> StartNewAttemptAsync()
        {
            // The total is the sum of Score over the questions left after stimulus rows were
            // removed.
            var totalScore = Questions.Sum(q => q.Score);

            var attempt = await _supabaseService.StartAssessmentAttemptAsync(
                _assessmentId,
                _studentId,
                null,
                totalScore);

            // A null attempt throws, and InitializeAsync's catch handles it.
            return (attempt ?? throw new InvalidOperationException(
                "Gagal memulai sesi ujian.")).Id;
        }

        /// <summary>
        /// Replaces local answers with the server's, skipping empty ones, then recounts progress.
        /// </summary>
        private async Task LoadExistingAnswersAsync(Guid attemptId)
        {
            var answers = await _supabaseService.GetAnswersByAttemptIdsAsync(new[] { attemptId });
            StudentAnswers.Clear();
            foreach (var ans in answers)
            {
                if (!string.IsNullOrEmpty(ans.Answer))
                    StudentAnswers[ans.QuestionId] = ans.Answer;
            }
            UpdateProgress();
        }

        /// <summary>
        /// Remaining time is recomputed from the clock each second rather than decremented, so
        /// delayed ticks do not drift. The server-online flag is also checked every second.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            if (IsInterrupted) return;
            if (!_supabaseService.AssessmentServerOnline)
            {
                _ = PauseForInterruptionAsync(
                    "Koneksi terputus. Waktu pengerjaan dijeda.");
                return;
            }
            // A null or non-positive duration yields zero, which leads to the time-up branch.
            RemainingTime = (Assessment?.DurationMinutes ?? 0) > 0
                ? _startTime.AddMinutes(Assessment!.DurationMinutes!.Value) - DateTime.UtcNow
                : TimeSpan.Zero;

            if (RemainingTime < TimeSpan.Zero)
            {
                RemainingTime = TimeSpan.Zero;
            }

            // Hours come from TotalHours, so long durations still show correctly. Example: 1 h 5
            // min 9 s reads "01:05:09", and 26 hours reads "26:00:00".
            RemainingTimeDisplay = $"{(int)RemainingTime.TotalHours:D2}:{RemainingTime.Minutes:D2}:{RemainingTime.Seconds:D2}";

            if (RemainingTime.TotalSeconds <= 0)
            {
                // Stopping the timer here makes the time-up branch run once;
                // CheckTimeoutConnectionAsync then decides between submitting and pausing.
                _timer.Stop();
                IsTimeUp = true;
                StatusMessage = "Waktu habis!";
                _ = CheckTimeoutConnectionAsync();
                return;
            }

            if (RemainingTime.TotalMinutes <= 5)
            {
                // This overwrites StatusMessage on every tick during the last five minutes.
                StatusMessage = "⚠️ Waktu hampir habis!";
            }
        }

        /// <summary>
        /// Null or blank types count as "pilihan_ganda" and "essay" counts as "uraian"; all other
        /// values pass through unchanged.
        /// </summary>
        private static string NormalizeType(string? type)
        {
            if (string.IsNullOrWhiteSpace(type)) return "pilihan_ganda";
            if (type == "essay") return "uraian";
            return type;
        }

        [RelayCommand]
        private void NextQuestion()
        {
            // Saving before moving keeps an edit still waiting on its debounce. On the last
            // question this does nothing.
            if (CurrentQuestionIndex < TotalQuestions - 1)
            {
                SaveCurrentAnswer();
                CurrentQuestionIndex++;
                CurrentQuestion = Questions[CurrentQuestionIndex];
                LoadCurrentAnswer();
                UpdateProgress();
            }
        }

        [RelayCommand]
        private void PreviousQuestion()
        {
            if (CurrentQuestionIndex > 0)
            {
                SaveCurrentAnswer();
                CurrentQuestionIndex--;
                CurrentQuestion = Questions[CurrentQuestionIndex];
                LoadCurrentAnswer();
            }
        }

        [RelayCommand]
        private void GoToQuestion(AssessmentQuestion? question)
        {
            if (question == null) return;
            // A question not found in Questions is ignored.
            int index = Questions.IndexOf(question);
            if (index >= 0)
            {
                SaveCurrentAnswer();
                CurrentQuestionIndex = index;
                CurrentQuestion = question;
                LoadCurrentAnswer();
            }
        }

        [RelayCommand]
        private void MarkForReview()
        {
            if (CurrentQuestion != null)
            {
                // The set is changed in place, which raises no notification, so OnPropertyChanged
                // is called by hand.
                if (MarkedForReview.Contains(CurrentQuestion.Id))
                    MarkedForReview.Remove(CurrentQuestion.Id);
                else
                    MarkedForReview.Add(CurrentQuestion.Id);

                OnPropertyChanged(nameof(MarkedForReview));
            }
        }

        [RelayCommand]
        private void SelectAnswer(string? answer)
        {
            // Setting CurrentAnswer also schedules a debounced save; when that runs 350 ms later,
            // SaveCurrentAnswer finds the same stored value and returns early.
            CurrentAnswer = answer;
            SaveCurrentAnswer();
            UpdateProgress();
        }

        partial void OnCurrentQuestionChanged(AssessmentQuestion? value)
        {
            // Sets the view flags that pick the editor; LoadCurrentAnswer relies on them being
            // updated before it runs.
            var normalized = NormalizeType(value?.QuestionType);
            IsCurrentPilihanGanda = normalized == "pilihan_ganda"
                                 || normalized == "bergambar";
            IsCurrentMulti = normalized == "pilihan_ganda_multiple"
                          || normalized == "pilihan_ganda_multiple_checkbox";
            IsCurrentBenarSalah = normalized == "benar_salah";
            IsCurrentIsian = normalized == "isian";
            IsCurrentUraian = normalized == "uraian";
            IsCurrentMenjodohkan = normalized == "menjodohkan";
            IsCurrentTabel = normalized == "tabel_benar_salah";
        }

        partial void OnCurrentAnswerChanged(string? value)
        {
            // Restores from LoadCurrentAnswer skip both the draft write and the server save.
            if (_restoringAnswer) return;
            // The draft is written on every change, so no edit is lost locally, while server
            // writes wait for the debounce.
            try { PersistConnectionDraft(); }
            catch (Exception ex) { Log.Warning(ex, "Assessment answer recovery cache unavailable"); }
            // Each change cancels the previous delay. Example: keys typed 100 ms apart lead to a
            // single server save, 350 ms after the last key.
            _answerDebounce?.Cancel();
            _answerDebounce = new System.Threading.CancellationTokenSource();
            _ = SaveEditedAnswerAsync(CurrentQuestion?.Id, _answerDebounce.Token);
        }

        private async Task SaveEditedAnswerAsync(Guid? questionId, System.Threading.CancellationToken token)
        {
            try
            {
                await Task.Delay(350, token);
                // If the student moved to another question in the meantime, navigation has already
                // saved this one, so the stale save is skipped.
                if (CurrentQuestion?.Id == questionId && !_examEnded)
                {
                    SaveCurrentAnswer();
                    UpdateProgress();
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// All four checkbox handlers rebuild one combined answer.
        /// </summary>
        partial void OnAnswerAChanged(bool value) => UpdateMultiAnswer();
        partial void OnAnswerBChanged(bool value) => UpdateMultiAnswer();
        partial void OnAnswerCChanged(bool value) => UpdateMultiAnswer();
        partial void OnAnswerDChanged(bool value) => UpdateMultiAnswer();

        private void UpdateMultiAnswer()
        {
            // Skipped while restoring, and on non-multi questions, where LoadCurrentAnswer resets
            // the four flags.
            if (_restoringAnswer || !IsCurrentMulti) return;
            var selected = new List<string>();
            if (AnswerA) selected.Add("a");
            if (AnswerB) selected.Add("b");
            if (AnswerC) selected.Add("c");
            if (AnswerD) selected.Add("d");
            // Example: A and C ticked gives the string ["a","c"]; nothing ticked gives null, which
            // SaveCurrentAnswer treats as blank.
            CurrentAnswer = selected.Count > 0
                ? Newtonsoft.Json.JsonConvert.SerializeObject(selected)
                : null;
            SaveCurrentAnswer();
            UpdateProgress();
        }

        /// <summary>
        /// Called by each MatchingRow's OnChanged. Rows with no selection are omitted; example:
        /// rows 0 and 2 chosen give {"0":"x","2":"y"}, with Json.NET writing the integer keys as
        /// strings.
        /// </summary>
        private void OnMatchingRowChanged()
        {
            if (_restoringAnswer || !IsCurrentMenjodohkan) return;
            var dict = new Dictionary<int, string>();
            foreach (var row in MatchingRows)
            {
                if (!string.IsNullOrWhiteSpace(row.SelectedRight))
                    dict[row.Index] = row.SelectedRight!;
            }
            CurrentAnswer = dict.Count > 0
                ? Newtonsoft.Json.JsonConvert.SerializeObject(dict)
                : null;
            SaveCurrentAnswer();
            UpdateProgress();
        }

        /// <summary>
        /// Same scheme as OnMatchingRowChanged, keyed by statement index with the chosen value as
        /// the value.
        /// </summary>
        private void OnStatementRowChanged()
        {
            if (_restoringAnswer || !IsCurrentTabel) return;
            var dict = new Dictionary<int, string>();
            foreach (var row in StatementRows)
            {
                if (!string.IsNullOrWhiteSpace(row.Choice))
                    dict[row.Index] = row.Choice!;
            }
            CurrentAnswer = dict.Count > 0
                ? Newtonsoft.Json.JsonConvert.SerializeObject(dict)
                : null;
            SaveCurrentAnswer();
            UpdateProgress();
        }

        private void SaveCurrentAnswer()
        {
            // Does nothing while restoring, after the exam ends, with no question, or before an
            // attempt exists.
            if (_restoringAnswer || _examEnded || CurrentQuestion == null || _attemptId == Guid.Empty) return;

            var answerToSave = CurrentAnswer ?? "";
            // An unchanged answer causes no write, so repeated calls from navigation, debounce and
            // submit are cheap.
            if (StudentAnswers.TryGetValue(CurrentQuestion.Id, out var existing) && existing == answerToSave) return;

            // Blank answers are removed so they do not count as answered.
            if (string.IsNullOrWhiteSpace(answerToSave))
                StudentAnswers.Remove(CurrentQuestion.Id);
            else
                StudentAnswers[CurrentQuestion.Id] = answerToSave;

            try { PersistConnectionDraft(); }
            catch (Exception ex) { Log.Warning(ex, "Assessment answer recovery cache unavailable"); }

            // Not awaited. The question and answer are passed as values, so later navigation does
            // not change what is sent.
            _ = SaveAnswerToDatabaseAsync(CurrentQuestion, answerToSave);
        }

        private void LoadCurrentAnswer()
        {
            // Blocks write-back while bound properties are set from the stored answer; finally
            // always clears it.
            _restoringAnswer = true;
            try
            {
                string? savedAnswer = CurrentQuestion != null && StudentAnswers.TryGetValue(CurrentQuestion.Id, out var stored)
                    ? stored
                    : null;

                CurrentAnswer = savedAnswer;
                // All four boxes are cleared first so ticks from the previous question do not
                // carry over.
                AnswerA = AnswerB = AnswerC = AnswerD = false;

                if (IsCurrentMulti)
                {
                    var restoredMulti = ParseJson<List<string>>(savedAnswer) ?? new List<string>();
                    AnswerA = restoredMulti.Contains("a");
                    AnswerB = restoredMulti.Contains("b");
                    AnswerC = restoredMulti.Contains("c");
                    AnswerD = restoredMulti.Contains("d");
                }

                // New row collections are built on every load, which discards rows from the
                // previous question.
                MatchingRows = new ObservableCollection<MatchingRow>();
                if (IsCurrentMenjodohkan && CurrentQuestion != null)
                {
                    // Pairs come from the Pairs property if present, otherwise from CorrectAnswer
                    // parsed as JSON.
                    var pairs = CurrentQuestion.Pairs
                        ?? ParseJson<List<MatchPair>>(CurrentQuestion.CorrectAnswer)
                        ?? new List<MatchPair>();
                    var restored = ParseJson<Dictionary<int, string>>(savedAnswer)
                        ?? new Dictionary<int, string>();
                    // Every row shares one options list holding all non-blank right-hand values.
                    var rights = pairs
                        .Select(p => p.Right)
                        .Where(r => !string.IsNullOrWhiteSpace(r))
                        .ToList();
                    for (int i = 0; i < pairs.Count; i++)
                    {
                        var row = new MatchingRow
                        {
                            Index = i,
                            Left = pairs[i].Left,
                            Options = rights,
                            OnChanged = OnMatchingRowChanged
                        };
                        // A stored choice is restored only if it is still among the options.
                        if (restored.TryGetValue(i, out var val)
                            && rights.Contains(val))
                        {
                            row.SelectedRight = val;
                        }
                        MatchingRows.Add(row);
                    }
                }

                StatementRows = new ObservableCollection<StatementRow>();
                if (IsCurrentTabel && CurrentQuestion != null)
                {
                    var statements = CurrentQuestion.Statements
                        ?? new List<TfStatement>();
                    var restored = ParseJson<Dictionary<int, string>>(savedAnswer)
                        ?? new Dictionary<int, string>();
                    for (int i = 0; i < statements.Count; i++)
                    {
                        var row = new StatementRow
                        {
                            Index = i,
                            Text = statements[i].Text,
                            OnChanged = OnStatementRowChanged
                        };
                        // Only "benar" or "salah" is restored; anything else leaves the row
                        // unanswered.
                        if (restored.TryGetValue(i, out var val)
                            && (val == "benar" || val == "salah"))
                        {
                            row.Choice = val;
                        }
                        StatementRows.Add(row);
                    }
                }
            }
            finally
            {
                _restoringAnswer = false;
            }
        }

        /// <summary>
        /// Grades on the device and sends the correctness and score with the answer. A failed save
        /// keeps the local copy and sets a status message, unless the exam has ended or been
        /// interrupted.
        /// </summary>
        private async Task SaveAnswerToDatabaseAsync(AssessmentQuestion question, string answer)
        {
            var (isCorrect, score) = GradeAnswer(question, answer);
            bool saved = await _supabaseService.SaveAnswerAsync(
                _attemptId,
                question.Id,
                answer,
                isCorrect,
                score);
            if (!saved && !_examEnded && !IsInterrupted)
            {
                StatusMessage = "Jawaban tersimpan di perangkat. Periksa koneksi sebelum mengirim asesmen.";
            }
        }

        /// <summary>
        /// Returns (null, null) for blank answers, for uraian and unknown types, and for isian with
        /// no key; CalculateScore adds nothing for these. Otherwise it returns the full Score or 0.
        /// </summary>
        private static (bool? isCorrect, double? score) GradeAnswer(AssessmentQuestion question, string? answer)
        {
            if (string.IsNullOrWhiteSpace(answer)) return (null, null);
            var normalizedType = NormalizeType(question.QuestionType);

            switch (normalizedType)
            {
                case "pilihan_ganda":
                case "bergambar":
                case "benar_salah":
                {
                    // Trimmed and case-insensitive: " B " matches "b".
                    var matched = answer.Trim().Equals(question.CorrectAnswer?.Trim(), StringComparison.OrdinalIgnoreCase);
                    return (matched, matched ? question.Score : 0);
                }
                case "pilihan_ganda_multiple":
                case "pilihan_ganda_multiple_checkbox":
                {
                    // Order does not matter: ["c","a"] matches ["a","c"]. JSON that will not parse
                    // scores (false, 0).
                    var studentSet = ParseJson<List<string>>(answer);
                    var correctSet = question.CorrectAnswers
                        ?? ParseJson<List<string>>(question.CorrectAnswer);
                    if (studentSet == null || correctSet == null)
                        return (false, 0);
                    bool matched = studentSet.Count == correctSet.Count
                                && studentSet.All(c => correctSet.Contains(c));
                    return (matched, matched ? question.Score : 0);
                }
                case "isian":
                {
                    var correct = question.CorrectAnswer?.Trim();
                    if (string.IsNullOrEmpty(correct)) return (null, null);
                    bool matched = answer.Trim().Equals(correct, StringComparison.OrdinalIgnoreCase);
                    return (matched, matched ? question.Score : 0);
                }
                case "menjodohkan":
                {
                    // Every pair index must match its Right value; a missing row compares as null,
                    // so any gap fails the whole question.
                    var studentMap = ParseJson<Dictionary<int, string>>(answer);
                    var pairs = question.Pairs
                        ?? ParseJson<List<MatchPair>>(question.CorrectAnswer);
                    if (studentMap == null || pairs == null)
                        return (false, 0);
                    bool matched = true;
                    for (int i = 0; i < pairs.Count; i++)
                    {
                        studentMap.TryGetValue(i, out var val);
                        if (!string.Equals(val?.Trim(), pairs[i].Right?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            matched = false;
                            break;
                        }
                    }
                    return (matched, matched ? question.Score : 0);
                }
                case "tabel_benar_salah":
                {
                    // Like menjodohkan: every statement index must carry its Correct value.
                    var studentMap = ParseJson<Dictionary<int, string>>(answer);
                    var statements = question.Statements;
                    if (studentMap == null || statements == null)
                        return (false, 0);
                    bool matched = true;
                    for (int i = 0; i < statements.Count; i++)
                    {
                        studentMap.TryGetValue(i, out var val);
                        if (!string.Equals(val?.Trim(), statements[i].Correct?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            matched = false;
                            break;
                        }
                    }
                    return (matched, matched ? question.Score : 0);
                }
                default:
                    return (null, null);
            }
        }

        private static T? ParseJson<T>(string? raw)
        {
            // Null, blank or unparsable input gives default, which is null for the reference types
            // used here.
            if (string.IsNullOrWhiteSpace(raw)) return default;
            try { return JsonConvert.DeserializeObject<T>(raw); }
            catch { return default; }
        }

        private void UpdateProgress()
        {
            // Example: 7 answers out of 20 questions give 35.
            AnsweredCount = StudentAnswers.Count;
            ProgressPercentage = TotalQuestions > 0
                ? (double)AnsweredCount / TotalQuestions * 100
                : 0;
        }

        [RelayCommand]
        private Task SubmitAssessmentAsync() => SubmitCoreAsync("manual");

        /// <summary>
        /// reason is "manual" or "timeout" and is passed to the server. Entry is refused while
        /// loading, ended, interrupted or during the timeout check.
        /// </summary>
        private async Task SubmitCoreAsync(string reason)
        {
            if (IsLoading || _examEnded || IsInterrupted || _timeoutChecking) return;
            _answerDebounce?.Cancel();
            SaveCurrentAnswer();
            UpdateProgress();

            if (reason == "manual" && !IsTimeUp)
            {
                var result = ShowExamDialog(
                    $"Anda telah menjawab {AnsweredCount} dari {TotalQuestions} soal.\n\nApakah Anda yakin ingin submit asesmen?",
                    "Konfirmasi Submit",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes) return;
            }

            // Checked again after the dialog, because the user may wait there while the countdown
            // or a connection event pauses or ends the exam.
            if (IsLoading || _examEnded || IsInterrupted) return;
            IsLoading = true;
            StatusMessage = "Memproses jawaban...";
            // The countdown is stopped during submission; finally restarts it if the exam is still
            // running.
            _timer.Stop();

            try
            {
                SaveCurrentAnswer();
                // The score is computed on the device over all questions, with ungraded types
                // counted as 0.
                var (score, totalScore) = CalculateScore();

                // One entry per question in display order; unanswered questions carry null.
                var insertedAnswers = Questions
                    .Select(q => new KeyValuePair<Guid, string?>(
                        q.Id,
                        StudentAnswers.TryGetValue(q.Id, out var a) ? a : null))
                    .ToList();

                bool submitted = await _supabaseService.SubmitAssessmentAttemptRpcAsync(
                    _attemptId,
                    insertedAnswers,
                    score,
                    totalScore,
                    reason);

                if (submitted)
                {
                    _examEnded = true;
                    // Stops the heartbeat and unsubscribes before any dialogs are shown.
                    DisposeConnection();
                    try
                    {
                        // Removing the draft keeps a later start from finding an Active marker for
                        // this attempt.
                        AssessmentConnectionDraft.Remove(_studentId, _attemptId);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Submitted assessment cache cleanup deferred");
                    }
                    try
                    {
                        await ShowResultAsync(score, totalScore);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Exam submitted; result unavailable");
                        StatusMessage = "Jawaban sudah terkirim. " +
                            "Hasil dapat dilihat setelah koneksi pulih.";
                        ShowExamDialog(
                            StatusMessage,
                            "Asesmen selesai",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    finally
                    {
                        // Only a locked window is closed here; an unlocked view stays open after
                        // the result.
                        if (IsWindowLocked)
                            ExamFinished?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    // A false result from the submit call pauses the attempt; _examEnded stays
                    // false.
                    await PauseForInterruptionAsync(
                        "Jawaban belum terkirim karena gangguan koneksi. Waktu pengerjaan dijeda.");
                }
            }
            catch (Exception ex)
            {
                // An exception leaves the exam running, so finally restarts the countdown when
                // time remains.
                Log.Error(ex, "Failed to submit assessment");
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
                if (!_examEnded && !IsTimeUp && !IsInterrupted && Assessment?.DurationMinutes.HasValue == true)
                    _timer.Start();
            }
        }

        /// <summary>
        /// Prefers the server's score and total, falling back to the values computed on the device.
        /// A missing attempt or one with no ReleasedAt shows a waiting message and no score.
        /// </summary>
        private async Task ShowResultAsync(double clientScore, double clientTotal)
        {
            double score = clientScore;
            double totalScore = clientTotal;

            var attempt = await _supabaseService.GetLatestAttemptAsync(_assessmentId, _studentId);
            if (attempt != null)
            {
                score = attempt.Score;
                if (attempt.TotalScore > 0) totalScore = attempt.TotalScore;
            }

            if (attempt?.ReleasedAt == null)
            {
                StatusMessage = "Jawaban terkirim. Menunggu penilaian guru.";
                ShowExamDialog(
                    $"Hasil Asesmen\n\nStatus: Nilai belum dirilis\n\nJawaban Anda sudah terkirim dan sedang menunggu penilaian untuk soal isian/uraian.",
                    "Hasil Asesmen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Example: 17.5 of 20 is 87.5, which rounds away from zero to 88.
            int percentage = totalScore > 0
                ? (int)Math.Round((score / totalScore) * 100, MidpointRounding.AwayFromZero)
                : 0;

            double? passingPercent = Assessment?.PassingScore;
            var rankLine = await BuildRankLineAsync();

            var lines = new List<string>
            {
                "Hasil Asesmen", "",
                $"Nilai Anda: {percentage}",
                $"{FormatScore(score)} dari {FormatScore(totalScore)} poin"
            };
            if (passingPercent.HasValue)
                lines.Add(percentage >= passingPercent.Value
                    ? "Status: Lulus"
                    : "Status: Belum mencapai KKTP");
            if (rankLine != null)
                lines.Add(rankLine);

            StatusMessage = $"Asesmen selesai! Nilai Anda: {percentage}";
            ShowExamDialog(
                string.Join("\n", lines),
                "Hasil Asesmen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns a "Peringkat: #X dari Y siswa" line from the attempts the
        /// student can read. Null on any failure.
        /// </summary>
        private async Task<string?> BuildRankLineAsync()
        {
            try
            {
                var attempts = await _supabaseService.GetAssessmentAttemptsAsync(_assessmentId);
                if (attempts.Count == 0) return null;
                // Attempts are ordered by percentage, and OrderByDescending keeps server order for
                // ties. Example: 90, 75 and 0 percent with the student at 75 gives "Peringkat: #2
                // dari 3 siswa".
                var sorted = attempts
                    .OrderByDescending(a => a.TotalScore > 0 ? a.Score / a.TotalScore * 100 : 0)
                    .ToList();
                // The first attempt with this student's id is the one ranked.
                int rank = sorted.FindIndex(a => a.StudentId == _studentId);
                return rank >= 0 ? $"Peringkat: #{rank + 1} dari {sorted.Count} siswa" : null;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Gagal menghitung peringkat");
                return null;
            }
        }

        private static MessageBoxResult ShowExamDialog(
            string message,
            string title,
            MessageBoxButton buttons,
            MessageBoxImage image)
        {
            // The main window is used as owner when one exists, so the dialog stays in front of
            // it.
            var owner = Application.Current?.MainWindow;
            return owner != null
                ? MessageBox.Show(owner, message, title, buttons, image)
                : MessageBox.Show(message, title, buttons, image);
        }

        private void FinishLockedExam(string message)
        {
            // Only a locked window is closed, and only once; unlocked views keep their status
            // message.
            if (!IsWindowLocked || _examEnded) return;
            _examEnded = true;
            ShowExamDialog(
                message,
                "Asesmen",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            ExamFinished?.Invoke(this, EventArgs.Empty);
        }

        private static string FormatScore(double v)
        {
            // Values within 0.005 of a whole number print as integers: 12.001 prints "12", and
            // 12.25 prints "12.25" with the current culture's separator.
            return Math.Abs(v - Math.Round(v)) < 0.005
                ? ((long)Math.Round(v)).ToString()
                : v.ToString("F2");
        }

        /// <summary>
        /// Deterministic per-student shuffle (Fisher-Yates driven by a
        /// Mulberry32 PRNG seeded from hash("{studentId}:{assessmentId}")).
        /// Stimulus questions form a contiguous group that moves as one unit;
        /// stimulus rows themselves are excluded from this list.
        /// </summary>
        private List<AssessmentQuestion> ShuffleQuestionsForStudent(List<AssessmentQuestion> questions)
        {
            // Questions sharing a StimulusId are bucketed, with groups kept in order of first
            // appearance and each group keeping its SortOrder order.
            var singles = new List<AssessmentQuestion>();
            var groupOrder = new List<Guid>();
            var byStimulus = new Dictionary<Guid, List<AssessmentQuestion>>();

            foreach (var q in questions)
            {
                if (q.StimulusId == null)
                {
                    singles.Add(q);
                }
                else
                {
                    var sid = q.StimulusId.Value;
                    if (!byStimulus.TryGetValue(sid, out var bucket))
                    {
                        bucket = new List<AssessmentQuestion>();
                        byStimulus[sid] = bucket;
                        groupOrder.Add(sid);
                    }
                    bucket.Add(q);
                }
            }

            // The seed depends on the exact text of both ids, so the same student and assessment
            // always get the same order.
            var random = Mulberry32(HashString($"{_studentId}:{_assessmentId}"));

            // Shuffle the standalone (non-stimulus) questions
            for (int i = singles.Count - 1; i > 0; i--)
            {
                // j falls in [0, i]. Example with singles [Q1, Q2, Q3]: i=2, r=0.5 gives j=1 and
                // [Q1, Q3, Q2]; then i=1, r=0.2 gives j=0 and [Q3, Q1, Q2].
                int j = (int)Math.Floor(random() * (i + 1));
                (singles[i], singles[j]) = (singles[j], singles[i]);
            }

            // Shuffle the contiguous stimulus groupings
            var shuffledGroups = groupOrder.Select(sid => byStimulus[sid]).ToList();
            // Groups draw from the same number stream after the singles, so the number of singles
            // also affects the group order.
            for (int i = shuffledGroups.Count - 1; i > 0; i--)
            {
                int j = (int)Math.Floor(random() * (i + 1));
                (shuffledGroups[i], shuffledGroups[j]) = (shuffledGroups[j], shuffledGroups[i]);
            }

            // Append the contiguous question bundles after the standalone stack
            var shuffled = new List<AssessmentQuestion>(singles);
            foreach (var group in shuffledGroups)
                shuffled.AddRange(group);

            return shuffled;
        }

        /// <summary>
        /// Mulberry32 PRNG closure: returns a parameterless function that
        /// yields successive numbers in the range [0, 1), using unsigned
        /// 32-bit arithmetic.
        /// </summary>
        private static Func<double> Mulberry32(int seed)
        {
            // The signed seed is reinterpreted bit for bit as unsigned.
            uint s = unchecked((uint)seed);
            return () =>
            {
                s += 0x6D2B79F5u;
                uint t = (s ^ (s >> 15)) * (1u | s);
                t = t + ((t ^ (t >> 7)) * (61u | t)) ^ t;
                t ^= t >> 14;
                // t is below 2^32, so t divided by 2^32 lies in [0, 1).
                return (double)t / 4294967296.0;
            };
        }

        /// <summary>
        /// JavaScript-style string hash: hash = ((hash &lt;&lt; 5) − hash)
        /// + charCode, applied as a signed 32-bit accumulation.
        /// </summary>
        private static int HashString(string str)
        {
            unchecked
            {
                int hash = 0;
                foreach (char ch in str)
                {
                    // Example: "ab" gives 97, then 31 * 97 + 98 = 3105; overflow wraps because of
                    // unchecked.
                    hash = 31 * hash + ch;
                }
                return hash;
            }
        }

        private (double score, double totalScore) CalculateScore()
        {
            double score = 0;
            double totalScore = 0;

            foreach (var question in Questions)
            {
                // Every question counts toward the total, answered or not.
                totalScore += question.Score;

                if (!StudentAnswers.TryGetValue(question.Id, out var answer)) continue;

                var (_, grade) = GradeAnswer(question, answer);
                if (grade != null) score += grade.Value;
            }

            return (score, totalScore);
        }

        [RelayCommand]
        private async Task SaveDraftAsync()
        {
            IsLoading = true;
            StatusMessage = "Menyimpan draft...";

            try
            {
                // The database write started by SaveCurrentAnswer is not awaited, so the dialog
                // appears once the answer is stored locally and in the draft.
                SaveCurrentAnswer();
                StatusMessage = "Draft berhasil disimpan!";
                ShowExamDialog(
                    $"Jawaban Anda telah disimpan. Anda dapat melanjutkan nanti.",
                    "Draft Tersimpan",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save draft");
                StatusMessage = $"Gagal menyimpan draft: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        public string GetQuestionStatus(Guid questionId)
        {
            // An answered question reports "Answered" even when it is also marked for review.
            if (StudentAnswers.ContainsKey(questionId)) return "Answered";
            if (MarkedForReview.Contains(questionId)) return "Review";
            return "Unanswered";
        }

        public void Dispose()
        {
            _timer?.Stop();
            // Timers and events are released before the pause, which then runs without being
            // awaited if the attempt is still active.
            DisposeConnection();
            if (_attemptId != Guid.Empty && !_examEnded && !IsInterrupted)
            {
                _ = PauseForInterruptionAsync(
                    "Halaman asesmen ditinggalkan. Ajukan izin pengawas untuk melanjutkan.");
            }
        }
    }
}
