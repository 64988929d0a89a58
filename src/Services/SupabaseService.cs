/*
 * Wraps the school's Supabase PostgREST API for assessment review, maintenance-window checks,
 * school-period sync, and profile and assessment updates. Most reads and RPCs first go through
 * EnsureNativeSessionAsync, which throws unless the server is reachable and a session is
 * authenticated. NativeReadAsync, NativeReadAllAsync, NativeCountAsync and NativeRpcAsync then
 * send relative resources on the shared _httpClient. The review methods first build a review sheet
 * from four parallel reads, then validate and save scores or release a result. Maintenance calls
 * use short-lived HttpClients against a checked HTTPS endpoint and carry a review token that is
 * kept in instance state between StartMaintenanceReviewAsync and EndMaintenanceReview.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using SolleDex.Constants;
using SolleDex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SolleDex.Services;

/// <summary>
/// Bridge to the Supabase (PostgREST + GoTrue) backend over plain HTTPS.
/// </summary>
public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
{
    private readonly HttpClient _httpClient;
    private readonly OfflineDatabaseService _offlineDb;
    private readonly NetworkStatusService _network;
    /// <summary>
    /// Cleared whenever maintenance review mode starts or ends.
    /// </summary>
    private bool? _maintenanceCache;
    private string? _lastRefreshUserId;
    private Task<string>? _pendingAllAccountsJson;
    public bool AssessmentServerOnline => ServerReachable;
    /// <summary>
    /// Handlers are attached straight to the network service's StatusChanged event, so no handler
    /// list is kept here and subscribers receive that service's bool.
    /// </summary>
    public event Action<bool> AssessmentConnectionChanged
    {
        add { _network.StatusChanged += value; }
        remove { _network.StatusChanged -= value; }
    }

    /// <summary>
    /// Both connection calls go through AssessmentConnectionRpcAsync; the pause call also sends the
    /// unsaved answers as an array of question_id/answer objects.
    /// </summary>
    public Task<AssessmentAttempt> HeartbeatAssessmentAsync(Guid attempt) => AssessmentConnectionRpcAsync("heartbeat_assessment_attempt", new { p_attempt_id = attempt });
    public Task<AssessmentAttempt> PauseDisconnectedAssessmentAsync(Guid attempt,
        IEnumerable<KeyValuePair<Guid, string>> answers) => AssessmentConnectionRpcAsync("pause_assessment_attempt_for_disconnect", new { p_attempt_id = attempt,
        p_answers = answers.Select(a => new { question_id = a.Key, answer = a.Value }).ToArray() });

    /// <summary>
    /// The session check runs first, then all four reads start together and are awaited as a group.
    /// A missing assessment or attempt throws with a user message; limit=1 keeps SingleOrDefault
    /// from seeing more than one row. CanEdit is true for the assessment's own teacher or any Tu or
    /// Admin user, and false when nobody is signed in.
    /// </summary>
    public async Task<AssessmentReviewSheet> LoadReviewAsync(Guid assessmentId, Guid attemptId)
    {
        await EnsureNativeSessionAsync();
        var assessmentTask = NativeReadAsync($"assessments?id=eq.{assessmentId}&select=*&limit=1");
        var attemptTask = NativeReadAsync($"assessment_attempts?id=eq.{attemptId}&assessment_id=eq.{assessmentId}&select=*,student:profiles!student_id(*)&limit=1");
        var questionsTask = GetAssessmentAnalysisQuestionsAsync(assessmentId);
        var answersTask = GetAssessmentAnalysisAnswersAsync(new[] { attemptId });
        // Awaiting the finished tasks again below only reads their results; nothing is sent twice.
        await Task.WhenAll(assessmentTask, attemptTask, questionsTask, answersTask);
        var assessment = (await assessmentTask).ToObject<List<Assessment>>()?.SingleOrDefault()
            ?? throw new InvalidOperationException("Asesmen tidak ditemukan atau tidak dapat diakses.");
        var attempt = (await attemptTask).ToObject<List<AssessmentAttempt>>()?.SingleOrDefault()
            ?? throw new InvalidOperationException("Hasil peserta tidak ditemukan pada asesmen ini.");
        var questions = await questionsTask;
        var answers = await answersTask;
        bool canEdit = CurrentUser != null && (CurrentUser.Id == assessment.TeacherId
            || CurrentUser.Role is UserRole.Tu or UserRole.Admin);
        return new AssessmentReviewSheet(assessment, attempt, questions, answers, canEdit);
    }
    /// <summary>
    /// A single score becomes a one-entry batch with a callback that does nothing.
    /// </summary>
    public async Task SaveReviewScoreAsync(Guid assessmentId, Guid attemptId, Guid questionId, double score) =>
        await SaveReviewScoresAsync(assessmentId, attemptId, new Dictionary<Guid, double>{[questionId] = score}, _ => {});
    public async Task SaveReviewScoresAsync(Guid assessmentId, Guid attemptId,
        IReadOnlyDictionary<Guid, double> scores, Action<Guid> saved)
    {
        // The scores are copied once so validation and saving see the same entries; an empty batch
        // returns before any network call.
        var changes = scores.ToArray();
        if (changes.Length == 0) return;
        var sheet = await LoadReviewAsync(assessmentId, attemptId);
        // Every score is validated against a freshly loaded sheet before the first save, so one
        // bad grade rejects the whole batch with nothing written.
        foreach (var change in changes) sheet.ValidateGrade(change.Key, change.Value);
        // Scores are saved one RPC at a time and saved() is called after each success. If a later
        // call throws, the earlier scores stay stored and have already been reported.
        foreach (var change in changes)
        {
            await NativeRpcAsync("save_answer_score", new { p_attempt = attemptId,
                p_question = change.Key, p_score = change.Value });
            saved(change.Key);
        }
    }
    public async Task ReleaseReviewAsync(Guid assessmentId, Guid attemptId)
    {
        var sheet = await LoadReviewAsync(assessmentId, attemptId);
        // Uses the same edit rule as LoadReviewAsync: only the assessment's teacher, Tu or Admin
        // may release.
        if (!sheet.CanEdit) throw new InvalidOperationException("Hasil ini tidak dapat dirilis.");
        // Release is blocked while any answered short-answer (isian) or essay (uraian) question
        // still has no score, the same answers GetAssessmentPendingManualCountsAsync counts.
        if (sheet.Questions.Any(q => q.QuestionType is AssessmentQuestionTypes.Isian
            or AssessmentQuestionTypes.Uraian && sheet.Answer(q.Id) is { Score: null } answer
            && AssessmentAnalysis.HasAnswer(answer.Answer)))
            throw new InvalidOperationException("Selesaikan koreksi isian dan uraian terlebih dahulu.");
        await NativeRpcAsync("release_assessment_result", new { attempt_id = attemptId });
    }
    bool IBulkStudentStore.IsOnline => ServerReachable;
    public bool MaintenanceReviewAllowed { get; private set; }
    private Uri MaintenanceEndpoint()
    {
        var uri = new Uri(WebBaseUrl.TrimEnd('/') + "/api/maintenance");
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != NativeApiService.SchoolHost)
            throw new InvalidOperationException("Alamat layanan maintenance tidak valid.");
        return uri;
    }
    /// <summary>
    /// Posts the key to the review sub-path. The call succeeds only when the status is successful
    /// and the JSON carries a reviewToken string; otherwise the server's "error" text, or a default
    /// message, is thrown. A body that is not a JSON object makes JObject.Parse throw.
    /// </summary>
    public async Task StartMaintenanceReviewAsync(string key)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var content = new StringContent(new JObject { ["action"] = "review", ["key"] = key }.ToString(),
            Encoding.UTF8, "application/json");
        using var response = await client.PostAsync(new Uri(MaintenanceEndpoint().AbsoluteUri + "/review"), content);
        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
        if (!response.IsSuccessStatusCode || body.Value<string>("reviewToken") is not { } token)
            throw new InvalidOperationException(body.Value<string>("error") ?? "Mode review belum tersedia.");
        // Storing the token lets later maintenance checks send it in the X-Maintenance-Review
        // header.
        _maintenanceReviewToken = token;
        MaintenanceReviewAllowed = true;
        _maintenanceCache = null;
    }
    public void EndMaintenanceReview()
    {
        _maintenanceReviewToken = "";
        MaintenanceReviewAllowed = false;
        _maintenanceCache = null;
    }
    /// <summary>
    /// Returns null when the check fails for any reason, including a non-success status. Otherwise
    /// it returns true only when maintenance is enabled and the server does not grant review access
    /// to this client.
    /// </summary>
    private async Task<bool?> GetMaintenanceApiAsync()
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var request = new HttpRequestMessage(HttpMethod.Get, MaintenanceEndpoint());
            if (_maintenanceReviewToken.Length > 0)
                request.Headers.Add("X-Maintenance-Review", _maintenanceReviewToken);
            using var response = await client.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            // Review permission is taken from the server on every check, so a token the server no
            // longer accepts turns MaintenanceReviewAllowed off again.
            MaintenanceReviewAllowed = body.Value<bool?>("reviewAllowed") == true;
            // Times are converted to UTC+8 and labelled WITA, so a start at 02:00 UTC shows as
            // 10:00. A missing or unparseable value leaves the text empty.
            MaintenanceStartsAt = DateTimeOffset.TryParse(body.Value<string>("startsAt"), out var start)
                ? "Mulai: " + start.ToOffset(TimeSpan.FromHours(8)).ToString("dd MMM yyyy HH:mm") + " WITA" : "";
            MaintenanceEndsAt = DateTimeOffset.TryParse(body.Value<string>("endsAt"), out var end)
                ? "Perkiraan selesai: " + end.ToOffset(TimeSpan.FromHours(8)).ToString("dd MMM yyyy HH:mm") + " WITA" : "";
            return body.Value<bool?>("enabled") == true && !MaintenanceReviewAllowed;
        }
        catch { return null; }
    }
    /// <summary>
    /// Reachability is checked before authentication is attempted. When no session results,
    /// RequiresSignIn decides whether to ask for a fresh sign-in or to wait for a connection.
    /// </summary>
    private async Task EnsureNativeSessionAsync()
    {
        if (!ServerReachable)
            throw new InvalidOperationException(
                "Tidak terhubung ke server. Periksa koneksi lalu pilih Muat ulang; data terbaru belum dimuat.");
        await EnsureAuthenticatedAsync();
        if (!IsAuthenticated)
            throw new InvalidOperationException(RequiresSignIn
                ? "Sesi server sudah berakhir. Keluar lalu masuk kembali untuk memuat data yang sama dengan web."
                : "Sesi online belum tersedia. Masuk kembali saat terhubung ke internet untuk memuat data terbaru.");
    }

    /// <summary>Count a PostgREST resource exactly from the server's Content-Range header.</summary>
    public async Task<int> NativeCountAsync(string resource)
    {
        if (!ServerReachable)
            throw new InvalidOperationException("Hubungkan aplikasi ke server untuk memperbarui ringkasan.");
        // Only relative resource paths are accepted: a leading slash, a scheme or a parent segment
        // is rejected.
        if (resource.StartsWith('/') || resource.Contains("://") || resource.Contains(".."))
            throw new InvalidOperationException("Sumber data tidak valid.");
        await EnsureNativeSessionAsync();
        using var request = new HttpRequestMessage(HttpMethod.Get, resource);
        // count=exact asks for the total row count, and Range 0-0 limits the body to at most one
        // row, so only the header matters.
        request.Headers.TryAddWithoutValidation("Prefer", "count=exact");
        request.Headers.TryAddWithoutValidation("Range", "0-0");
        using var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Ringkasan belum dapat dimuat. Pilih Muat ulang.");
        // PostgREST writes the range without a unit, which the typed ContentRange header does not
        // parse, so the raw value is read and the number after its last '/' taken.
        var range = response.Content.Headers.NonValidated.TryGetValues("Content-Range", out var values) ? values.ToString() : "";
        long? total = long.TryParse(range[(range.LastIndexOf('/') + 1)..], out var count) ? count : null;
        if (total is null)
            throw new InvalidOperationException("Server belum mengembalikan jumlah data yang lengkap.");
        // A total above int.MaxValue throws OverflowException instead of wrapping.
        return checked((int)total.Value);
    }
    /// <summary>Call one native RPC and return its JSON result.</summary>
    public async Task<JToken?> NativeRpcAsync(string name, object args)
    {
        await EnsureNativeSessionAsync();
        // RpcJsonAsync reports failure as an error string, which is rethrown as an exception here.
        var (body, error) = await RpcJsonAsync(name, args);
        if (error != null) throw new InvalidOperationException(error);
        return body;
    }

    /// <summary>Read every page of an ordered PostgREST resource.</summary>
    public async Task<JArray> NativeReadAllAsync(string resource)
    {
        // Offset paging needs a stable order, otherwise rows could repeat or be skipped between
        // pages.
        if (!resource.Contains("order=", StringComparison.Ordinal))
            throw new ArgumentException("Urutan data wajib ditentukan untuk membaca semua halaman.");
        var rows = new JArray();
        // Pages of 1000 are read until a page comes back short. For 2500 rows that means 1000,
        // 1000, then 500. For exactly 2000 rows a third request returns 0 rows and ends the loop.
        for (var offset = 0; ; offset += 1000)
        {
            // The paging parameters are joined with & when the resource already has a query
            // string, and with ? when it does not.
            var page = await NativeReadAsync($"{resource}{(resource.Contains('?') ? "&" : "?")}limit=1000&offset={offset}");
            foreach (var row in page) rows.Add(row);
            if (page.Count < 1000) return rows;
        }
    }

    public async Task<Profile> UpdateTuProfileAsync(string name, string? phone)
    {
        await EnsureNativeSessionAsync();
        var user = CurrentUser ?? throw new InvalidOperationException("Masuk kembali untuk mengubah profil.");
        // Only Tu users may use this. The trimmed name must be non-blank and at most 200
        // characters, and the trimmed phone at most 50. A null phone passes because the null
        // length comparison is false.
        if (user.Role != UserRole.Tu || string.IsNullOrWhiteSpace(name) || name.Trim().Length > 200
            || phone?.Trim().Length > 50)
            throw new InvalidOperationException("Isi nama maksimal 200 karakter dan telepon maksimal 50 karakter.");
        using var request = new HttpRequestMessage(HttpMethod.Patch, $"profiles?id=eq.{user.Id}&select=*");
        request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
        // A blank phone is sent as null and clears the stored value.
        request.Content = new StringContent(JsonConvert.SerializeObject(new
        {
            full_name = name.Trim(),
            phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim()
        }), Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ExtractRpcErrorMessage(body) ?? "Profil belum tersimpan.");
        var profile = JsonConvert.DeserializeObject<List<Profile>>(body)?.SingleOrDefault()
            ?? throw new InvalidOperationException("Profil belum tersimpan. Muat ulang dan coba kembali.");
        // The returned row must be the signed-in user and still a Tu before it replaces
        // CurrentUser and UserStateChanged fires.
        if (profile.Id != user.Id || profile.Role != UserRole.Tu)
            throw new InvalidOperationException("Respons profil tidak sesuai dengan akun yang masuk.");
        CurrentUser = profile;
        UserStateChanged?.Invoke(this, CurrentUser);
        return profile;
    }

    /// <summary>Parse without date coercion so rows match web instead of device culture.</summary>
    public async Task<JArray> NativeReadAsync(string resource)
    {
        if (!ServerReachable)
            throw new InvalidOperationException("Hubungkan aplikasi ke server untuk memperbarui data.");
        if (resource.StartsWith('/') || resource.Contains("://") || resource.Contains(".."))
            throw new InvalidOperationException("Sumber data tidak valid.");
        await EnsureNativeSessionAsync();
        using var response = await _httpClient.GetAsync(resource);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The server's error message is used when one can be extracted, otherwise a generic
            // one.
            var error = new InvalidOperationException(ExtractRpcErrorMessage(body) ?? "Data belum dapat dimuat.");
            try
            {
                // The PostgREST error code is attached under "PostgrestCode" so callers can react
                // to specific codes. A body that is not JSON leaves it unset.
                error.Data["PostgrestCode"] = JObject.Parse(body).Value<string>("code");
            }
            catch (JsonException) { }
            throw error;
        }
        // DateParseHandling.None keeps timestamps as the exact server strings. A null result
        // becomes an empty array.
        return JsonConvert.DeserializeObject<JArray>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) ?? new JArray();
    }
    /// <summary>Raised when the server applies a new academic boundary.</summary>
    public event Action? SchoolPeriodChanged;

    public async Task<bool> CheckSchoolPeriodAsync()
    {
        await EnsureAuthenticatedAsync();
        // A non-success status throws HttpRequestException through EnsureSuccessStatusCode.
        using var response = await _httpClient.PostAsync("rpc/active_school_period", new StringContent("{}", Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        // A literal JSON null means there is no active period; nothing is applied and the method
        // returns false.
        if (body == "null")
            return false;

        var period = JObject.Parse(body);
        var epoch = period.Value<string>("epoch");
        if (string.IsNullOrWhiteSpace(epoch))
            throw new InvalidOperationException("Periode aktif tidak valid; sinkronisasi ditunda.");

        // The offline store decides whether the epoch or archive flag is new, and
        // SchoolPeriodChanged fires only when it reports a change.
        var changed = await _offlineDb.ApplySchoolPeriodAsync(epoch, period.Value<bool?>("hasArchives") == true);
        if (changed)
            SchoolPeriodChanged?.Invoke();
        return changed;
    }

    /// <summary>Open or close an assessment.</summary>
    public async Task<bool> SetAssessmentActiveAsync(Assessment assessment, bool active)
    {
        // Failures are returned as false with LastError set rather than thrown. Only the
        // assessment's creator, holding one of the four listed roles, may toggle access.
        LastError = null;
        if (CurrentUser == null || assessment.TeacherId != CurrentUser.Id
            || CurrentUser.Role is not (UserRole.Tu or UserRole.Admin or UserRole.Teacher or UserRole.Principal))
        {
            LastError = "Hanya pembuat asesmen yang dapat mengubah akses.";
            return false;
        }
        if (!ServerReachable)
        {
            LastError = "Perlu koneksi internet untuk mengubah akses asesmen.";
            return false;
        }
        try
        {
            await EnsureNativeSessionAsync();
            var body = new JObject { ["is_active"] = active };
            // Opening an assessment also clears starts_at and ends_at.
            if (active)
            {
                body["starts_at"] = JValue.CreateNull();
                body["ends_at"] = JValue.CreateNull();
            }
            // The teacher_id filter limits the server update to the signed-in teacher's own row.
            using var request = new HttpRequestMessage(HttpMethod.Patch,
                $"assessments?id=eq.{assessment.Id}&teacher_id=eq.{CurrentUser.Id}&select=id,is_active,starts_at,ends_at");
            request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
            request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                LastError = ExtractGoTrueError(responseBody) ?? "Server menolak perubahan akses asesmen.";
                return false;
            }
            var rows = JArray.Parse(responseBody);
            var row = rows.Count == 1 ? rows[0] : null;
            // Exactly one row with the same id and the requested state must come back. An empty
            // array means the filter matched nothing, so the change is reported as refused.
            if (row is null || (Guid?)row["id"] != assessment.Id || (bool?)row["is_active"] != active)
            {
                LastError = "Asesmen tidak dapat diubah. Muat ulang dan periksa hak akses Anda.";
                return false;
            }
            assessment.IsActive = (bool)row["is_active"]!;
            assessment.StartsAt = (DateTime?)row["starts_at"];
            assessment.EndsAt = (DateTime?)row["ends_at"];
            // A failed local cache write is only logged; the server change still counts as
            // success.
            try { await _offlineDb.SaveAssessmentLocalAsync(assessment, true); }
            catch (Exception exception) { Log.Warning(exception,
                "Could not cache assessment access {Id}", assessment.Id); }
            return true;
        }
        catch (Exception exception)
        {
            // Any exception in the try block, including a session failure, gets this generic
            // message.
            LastError = "Gagal menyimpan akses asesmen. Periksa koneksi dan coba lagi.";
            Log.Warning(exception, "Could not change assessment access {Id}", assessment.Id);
            return false;
        }
    }
    /// <summary>Questions are returned in exact database order for analysis.</summary>
    public async Task<List<AssessmentQuestion>> GetAssessmentAnalysisQuestionsAsync(Guid assessmentId) =>
        (await NativeReadAllAsync($"assessment_questions?assessment_id=eq.{assessmentId}&select=*&order=sort_order,id"))
            .ToObject<List<AssessmentQuestion>>() ?? new List<AssessmentQuestion>();

    /// <summary>Attempts are returned in exact database order for analysis.</summary>
    public async Task<List<AssessmentAttempt>> GetAssessmentAnalysisAttemptsAsync(Guid assessmentId) =>
        (await NativeReadAllAsync($"assessment_attempts?assessment_id=eq.{assessmentId}&select=*,student:profiles!student_id(*)&order=id"))
            .ToObject<List<AssessmentAttempt>>() ?? new List<AssessmentAttempt>();

    /// <summary>Answers are batched to avoid very long query strings.</summary>
    public async Task<List<AssessmentAnswer>> GetAssessmentAnalysisAnswersAsync(IEnumerable<Guid> attemptIds)
    {
        // Ids are de-duplicated and sent in chunks of 50, each read in full. For 120 ids that is
        // three chunks of 50, 50 and 20.
        var answers = new List<AssessmentAnswer>();
        foreach (var ids in attemptIds.Distinct().Chunk(50))
        {
            var filter = string.Join(",", ids);
            answers.AddRange((await NativeReadAllAsync(
                $"assessment_answers?attempt_id=in.({filter})&select=*&order=id"))
                .ToObject<List<AssessmentAnswer>>() ?? new List<AssessmentAnswer>());
        }
        return answers;
    }

    /// <summary>
    /// Counts unscored short-answer and essay answers per attempt. The join
    /// excludes automatic choice/true-false rows, and only answered rows are counted.
    /// </summary>
    public async Task<Dictionary<Guid, int>> GetAssessmentPendingManualCountsAsync(
        IEnumerable<Guid> attemptIds)
    {
        // Attempts with no pending answers are left out of the dictionary rather than stored as
        // zero.
        var counts = new Dictionary<Guid, int>();
        foreach (var ids in attemptIds.Distinct().Chunk(50))
        {
            var filter = string.Join(",", ids);
            // The inner join with the type filter drops every question type except isian and
            // uraian on the server, and score=is.null keeps only unscored rows.
            var rows = await NativeReadAllAsync(
                $"assessment_answers?attempt_id=in.({filter})&select=attempt_id,answer,score,question:assessment_questions!inner(question_type)&question.question_type=in.(isian,uraian)&score=is.null&order=id");
            foreach (var row in rows)
            {
                // Blank answers and rows whose attempt_id does not parse are skipped on the
                // client.
                if (AssessmentAnalysis.HasAnswer((string?)row["answer"]) &&
                    Guid.TryParse((string?)row["attempt_id"], out var attempt))
                    counts[attempt] = counts.GetValueOrDefault(attempt) + 1;
            }
        }
        return counts;
    }

    /// <summary>
    /// Calls the RPC with no arguments; a null result gives an empty list.
    /// </summary>
    public async Task<List<ClassRoom>> GetTeacherAssessmentClassesAsync() =>
        (await NativeRpcAsync("teacher_assessment_classes", new { }))?.ToObject<List<ClassRoom>>() ?? new List<ClassRoom>();
}
