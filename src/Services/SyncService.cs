/*
 * Keeps a local change queue in step with the server. Every trigger funnels into SyncAsync: a
 * debounce timer restarted when the network comes online, when the queue changes or when a profile
 * is signed in; a 60-second retry timer while changes are pending; and a periodic timer whose
 * interval comes from appsettings.json. SyncAsync pushes queued items in order and stops at the
 * first problem. Only when the queue is empty afterwards does it pull server data into the local
 * store through PullMirrorAsync. The public state properties plus StateChanged and SyncCompleted
 * let a UI show the pending count, progress and result.
 */
using System.IO;
using System.Net.Http;
using SolleDex.Models;
using Newtonsoft.Json;
using Serilog;

namespace SolleDex.Services;

/// <summary>Sync client: pushes locally queued changes to the server and pulls data back to the device.</summary>
public class SyncService : IDisposable
{
    private readonly OfflineDatabaseService _offlineDb;
    private readonly SupabaseService _supabase;
    private readonly NetworkStatusService _network;
    private readonly Timer _autoSyncTimer;
    private readonly Timer _retryTimer;
    /// <summary>
    /// One-shot timer: each ScheduleSync call restarts its countdown, so a burst of triggers
    /// produces one sync after the last delay.
    /// </summary>
    private readonly Timer _debounceTimer;
    /// <summary>
    /// Single-slot gate that SyncAsync tries with a zero timeout, so a sync requested while another
    /// is running is dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public int PendingCount { get; private set; }
    public bool IsSyncing { get; private set; }
    public bool ShowProgress { get; private set; }
    public int SyncProgress { get; private set; }
    public string SyncProgressDetail { get; private set; } = "";
    public string? LastSyncMessage { get; private set; }
    public DateTime? LastSyncAt { get; private set; }
    public event Action? StateChanged;
    public event Action<int>? SyncCompleted;

    public SyncService(OfflineDatabaseService offlineDb, SupabaseService supabase, NetworkStatusService network)
    {
        _offlineDb = offlineDb;
        _supabase = supabase;
        _network = network;
        // Created disabled with an infinite due time; only ScheduleSync starts it.
        _debounceTimer = new Timer(_ =>
        {
            if (_network.IsOnline) _ = SyncAsync();
        }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // First fires 60 seconds after construction and every 60 seconds after that, but syncs
        // only when online with pending changes.
        _retryTimer = new Timer(_ =>
        {
            if (_network.IsOnline && PendingCount > 0) _ = SyncAsync();
        }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        // Auto-sync periodik (interval dapat diatur di appsettings AutoSyncIntervalMinutes; default 15 menit)
        int intervalMin = 15;
        try
        {
            var cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            if (File.Exists(cfgPath))
            {
                dynamic cfg = JsonConvert.DeserializeObject(File.ReadAllText(cfgPath))!;
                // A missing file, missing App section or missing key leaves 15 minutes. Malformed
                // JSON is logged and also leaves 15.
                intervalMin = (int?)cfg?.App?.AutoSyncIntervalMinutes ?? 15;
            }
        }
        catch (Exception ex) { Log.Warning(ex, "Gagal membaca interval auto-sync; pakai default 15 menit"); }
        // Zero or negative values, for example -5, also fall back to 15 minutes.
        if (intervalMin < 1) intervalMin = 15;
        // This timer does not check the network; SyncAsync handles the offline case itself.
        _autoSyncTimer = new Timer(_ => _ = SyncAsync(), null,
            TimeSpan.FromMinutes(intervalMin), TimeSpan.FromMinutes(intervalMin));
        _network.StatusChanged += OnNetworkStatusChanged;
        _offlineDb.QueueChanged += OnQueueChanged;
        // The initial pending count is loaded in the background without being awaited.
        _ = RefreshStateAsync();
        _supabase.UserStateChanged += OnUserStateChanged;
    }

    private void OnNetworkStatusChanged(bool online)
    {
        // Going online syncs after a short 500 ms delay; going offline only refreshes the pending
        // count.
        if (online) ScheduleSync(TimeSpan.FromMilliseconds(500));
        else _ = RefreshStateAsync();
    }

    private void OnQueueChanged()
    {
        _ = RefreshStateAsync();
        // Enqueueing several changes within 2 seconds keeps pushing the timer back, so they are
        // sent in one run.
        ScheduleSync(TimeSpan.FromSeconds(2));
    }

    private void OnUserStateChanged(object? sender, Profile? profile)
    {
        // A null profile, such as after sign-out, schedules nothing.
        if (profile != null) ScheduleSync(TimeSpan.FromSeconds(2));
    }

    private void ScheduleSync(TimeSpan delay)
    {
        // Events arriving after Dispose would hit a disposed timer; the exception is ignored.
        try { _debounceTimer.Change(delay, Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { }
    }

    public async Task RefreshStateAsync()
    {
        PendingCount = await _offlineDb.PendingCountAsync();
        StateChanged?.Invoke();
    }

    public Task SyncAsync() => SyncAsync(false);

    /// <summary>Progres sinkronisasi: setiap data yang terkirim/diambil menaikkan persentase.</summary>
    private void ReportProgress(int percent, string detail)
    {
        percent = Math.Clamp(percent, 0, 100);
        // Skips the event when nothing changed, avoiding redundant UI refreshes.
        if (SyncProgress == percent && SyncProgressDetail == detail) return;
        SyncProgress = percent;
        SyncProgressDetail = detail;
        StateChanged?.Invoke();
    }

    public async Task SyncAsync(bool interactive)
    {
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            // Without a signed-in user nothing happens. ownerId is captured so that a later
            // account switch can be detected mid-sync.
            if (IsSyncing || _supabase.CurrentUser?.Id is not { } ownerId) return;
            if (!_network.IsOnline)
            {
                LastSyncMessage = "Offline — perubahan menunggu sinkronisasi.";
                await RefreshStateAsync();
                return;
            }
            if (!await _supabase.PrepareOnlineSessionAsync())
            {
                LastSyncMessage = _network.IsOnline
                    ? "Sesi belum siap. Data tetap tersimpan di perangkat; masuk kembali bila sesi telah berakhir."
                    : "Offline — perubahan menunggu sinkronisasi.";
                return;
            }
            await _supabase.CheckSchoolPeriodAsync();
            var pending = await _offlineDb.GetPendingAsync();
            // total tahapan = kiriman antrean + sejumlah tahap tarik data di akhir sinkronisasi
            int total = Math.Max(1, pending.Count + 8), done = 0;
            // Capped at 99 so that 100% is reported only by the final ReportProgress of a complete
            // run.
            void Step(string detail) { done++; ReportProgress((int)Math.Min(99, Math.Round(done * 100.0 / total)), detail); }
            // The progress display appears for interactive runs or whenever something needs
            // pushing.
            ShowProgress = interactive || pending.Count > 0;
            SyncProgress = 0;
            SyncProgressDetail = pending.Count > 0 ? $"Mengirim 0 dari {pending.Count} perubahan" : "Memeriksa data di server";
            IsSyncing = true;
            StateChanged?.Invoke();
            int pushed = 0;
            bool stopPush = false;
            for (int queuedIndex = 0; queuedIndex < pending.Count; queuedIndex++)
            {
                // Sending stops before the next item if the account changed or the network
                // dropped.
                if (_supabase.CurrentUser?.Id != ownerId || !_network.IsOnline)
                {
                    stopPush = true;
                    break;
                }
                var item = pending[queuedIndex];
                // An item with no OwnerId is sent under any account. One owned by another account
                // is marked failed and ends the push.
                if (item.OwnerId is not null && item.OwnerId != _supabase.CurrentUser?.Id.ToString())
                {
                    await _offlineDb.MarkFailedAsync(item.Id, "Masuk dengan akun yang membuat perubahan ini untuk menyinkronkannya.");
                    stopPush = true;
                    break;
                }
                var result = await _supabase.ReplayQueueAsync(item.Table, item.Operation, item.Payload);
                if (result.ok)
                {
                    await _offlineDb.MarkSyncedAsync(item.Id);
                    pushed++;
                    // setelah tabel periode terkirim, periksa ulang periode sekolah; bila berubah, hentikan pengiriman
                    if (item.Table is "academic_years" or "semesters" && await _supabase.CheckSchoolPeriodAsync())
                    {
                        stopPush = true;
                        break;
                    }
                }
                else
                {
                    // The item is marked failed, yet Step below still counts it before the loop
                    // breaks.
                    await _offlineDb.MarkFailedAsync(item.Id, result.error ?? "Gagal tanpa keterangan");
                    stopPush = true;
                }
                Step($"Mengirim {queuedIndex + 1} dari {pending.Count} perubahan");
                if (stopPush) break; // berhenti; sisanya dicoba lagi pada sinkronisasi berikutnya
            }
            // Re-read from the store, so it reflects whatever MarkSyncedAsync and MarkFailedAsync
            // left pending.
            var remaining = await _offlineDb.PendingCountAsync();
            // The pull and LastSyncAt happen only when the push ran to the end and nothing
            // remains.
            if (!stopPush && remaining == 0) await PullMirrorAsync(() => Step("Memperbarui data di perangkat"));
            if (!stopPush && remaining == 0) LastSyncAt = DateTime.Now;
            // For example, 3 pushed with 2 remaining gives the first message. With none remaining,
            // none pushed but some pending at the start, the third message is used.
            LastSyncMessage = remaining > 0
                ? $"{pushed} perubahan terkirim; {remaining} masih tersimpan di perangkat dan menunggu sinkronisasi."
                : pushed > 0 ? $"{pushed} perubahan tersinkron ke server." : pending.Count > 0 ? "Sebagian perubahan belum berhasil dikirim; akan dicoba lagi." : "Data sudah mutakhir.";
            Log.Information("Sinkronisasi selesai: {Pushed} perubahan dikirim", pushed);
            if (!stopPush && remaining == 0)
            {
                ReportProgress(100, LastSyncMessage);
                // Keeps the full bar visible briefly before the finally block hides it.
                if (ShowProgress) await Task.Delay(450);
            }
            // Receives the count of pushed items even when the push stopped early.
            SyncCompleted?.Invoke(pushed);
        }
        catch (Exception ex)
        {
            // Errors are logged and turned into a message, never rethrown to the timer or caller.
            LastSyncMessage = $"Sinkronisasi gagal: {ex.Message}";
            Log.Error(ex, "Sinkronisasi gagal");
        }
        finally
        {
            IsSyncing = false;
            ShowProgress = false;
            // The gate is released even if refreshing the count throws, so later syncs are not
            // blocked.
            try { await RefreshStateAsync(); }
            finally { _gate.Release(); }
        }
    }

    /// <summary>
    /// Copies profiles, rooms, members and indicators into the local store. The per-class-subject,
    /// RPM period and semester calls are made only for their effects, since their return values are
    /// not used here. A single try covers everything, so the first exception abandons the remaining
    /// steps but still lets SyncAsync finish.
    /// </summary>
    private async Task PullMirrorAsync(Action? step = null)
    {
        try
        {
            foreach (var profile in await _supabase.GetAllUsersAsync()) await _offlineDb.SaveProfileAsync(profile);
            step?.Invoke();
            foreach (var room in await _supabase.GetClassRoomsAsync()) await _offlineDb.SaveClassRoomLocalAsync(room);
            step?.Invoke();
            foreach (var member in await _supabase.GetClassMembersAsync()) await _offlineDb.SaveClassMemberLocalAsync(member);
            step?.Invoke();
            // Indikator monitoring sekolah dan rumah
            foreach (var ind in await _supabase.GetMonitoringIndicatorsAsync(MonitoringType.Sekolah)) await _offlineDb.SaveIndicatorLocalAsync(ind);
            step?.Invoke();
            foreach (var ind in await _supabase.GetMonitoringIndicatorsAsync(MonitoringType.Rumah)) await _offlineDb.SaveIndicatorLocalAsync(ind);
            step?.Invoke();
            // data guru yang masuk: siswa, nilai STS dan TP tiap kelas-mapel, lalu penilaian beserta soalnya
            if (_supabase.CurrentUser is { } me)
            {
                foreach (var classSubject in await _supabase.GetTeacherClassSubjectsAsync(me.Id))
                {
                    // Stops walking class subjects if the network drops or another user signs in
                    // mid-pull.
                    if (!_network.IsOnline) break;
                    if (_supabase.CurrentUser?.Id != me.Id) break;
                    await _supabase.GetClassStudentsAsync(classSubject.ClassRoomId);
                    await _supabase.GetStsScoresAsync(new[] { classSubject.Id });
                    await _supabase.GetLearningObjectivesAsync(classSubject.Id);
                }
                foreach (var a in await _supabase.GetAssessmentsByTeacherAsync(me.Id))
                {
                    // Assessments and questions come from the server, so they are saved as synced.
                    await _offlineDb.SaveAssessmentLocalAsync(a, isSynced: true);
                    foreach (var q in await _supabase.GetQuestionsByAssessmentAsync(a.Id))
                        await _offlineDb.SaveQuestionLocalAsync(q, isSynced: true);
                }
            }
            step?.Invoke();
            // periode RPM, tahun ajaran dan semester
            await _supabase.GetRpmPeriodsAsync(false);
            step?.Invoke();
            var years = await _supabase.GetAcademicYearsAsync();
            // Semesters are fetched once per academic year.
            foreach (var ay in years) await _supabase.GetSemestersAsync(ay.Id);
            step?.Invoke();
        }
        catch (Exception ex) { Log.Warning(ex, "Pull mirror sebagian gagal; data lokal tetap dipakai"); }
    }

    public void Dispose()
    {
        // Handlers are detached before the timers and gate are disposed, so no new sync is
        // scheduled during teardown.
        _network.StatusChanged -= OnNetworkStatusChanged;
        _offlineDb.QueueChanged -= OnQueueChanged;
        _supabase.UserStateChanged -= OnUserStateChanged;
        _autoSyncTimer.Dispose();
        _retryTimer.Dispose();
        _debounceTimer.Dispose();
        _gate.Dispose();
    }
}
