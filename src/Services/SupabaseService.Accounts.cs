/*
 * Handles sign-in fallback, sign-out, profile and role lookups, student listing, class score
 * visibility and report approval calls. When the server is reachable it prefers the server, and
 * otherwise it uses the local _offlineDb store. Several online results are written back to
 * _offlineDb so later offline calls can return them. Sign-in and sign-out change CurrentUser and
 * raise UserStateChanged, so listeners see each change. Most failures become empty lists, default
 * values, null or (false, message) tuples instead of exceptions, which lets callers render partial
 * data.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using SolleDex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SolleDex.Services;

public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
{
    /// <summary>
    /// Looks the credentials up in the local store only. On a match it sets CurrentUser and the
    /// trimmed email, clears LastError and notifies listeners. It returns false with a LastError
    /// message when no stored profile matches or when the lookup throws.
    /// </summary>
    private async Task<bool> TryOfflineLoginAsync(string email, string password)
    {
        try
        {
            // The email is trimmed here and again at the assignment below, so the lookup and the
            // stored session email use the same string.
            var offlineProfile = await _offlineDb.TryOfflineLoginAsync(email.Trim(), password);
            if (offlineProfile == null)
            {
                LastError = "Tidak terhubung ke server. Login offline hanya tersedia untuk akun yang pernah masuk di perangkat ini.";
                return false;
            }
            CurrentUser = offlineProfile;
            _currentUserEmail = email.Trim();
            LastError = null;
            // Raised only after CurrentUser and the email are set, so handlers read the new
            // profile.
            UserStateChanged?.Invoke(this, CurrentUser);
            Log.Information("Offline login successful for {FullName} ({Role})", offlineProfile.FullName, offlineProfile.Role);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Offline login failed");
            LastError = "Tidak terhubung ke server dan login offline gagal.";
            return false;
        }
    }

    /// <summary>
    /// The server logout is sent only when online and when both the URL and the access token exist,
    /// and a failure there is only logged. The finally block runs in every case, so the token, the
    /// user and the offline session are always cleared and listeners receive null.
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            if (IsOnline && !string.IsNullOrEmpty(_supabaseUrl) && !string.IsNullOrEmpty(_accessToken))
            {
                try
                {
                    var logoutReq = new HttpRequestMessage(HttpMethod.Post, _supabaseUrl + "/auth/v1/logout");
                    logoutReq.Headers.Add("apikey", _supabaseKey);
                    logoutReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    await _authHttp.SendAsync(logoutReq);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Logout request failed");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Logout error");
        }
        finally
        {
            ClearAccessToken();
            CurrentUser = null;
            // This task is not awaited, so listeners at the next line may be notified before the
            // offline session is gone. SafeClearSessionAsync catches its own exceptions, so this
            // discarded task does not fault.
            _ = SafeClearSessionAsync();
            UserStateChanged?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Wraps the offline session clear so that a failure is only logged as a warning, since
    /// LogoutAsync never awaits this task.
    /// </summary>
    private async Task SafeClearSessionAsync()
    {
        try
        {
            await _offlineDb.ClearSessionAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Gagal menghapus sesi offline saat logout");
        }
    }

    /// <summary>
    /// This method checks IsOnline, not ServerReachable. A non-success status or an exception falls
    /// back to the offline copy. A successful but empty response returns null and does not consult
    /// the offline store.
    /// </summary>
    private async Task<Profile?> GetProfileByIdAsync(Guid userId)
    {
        if (!IsOnline)
        {
            return await _offlineDb.GetProfileAsync(userId);
        }
        try
        {
            await EnsureAuthenticatedAsync();
            var response = await _httpClient.GetAsync($"profiles?id=eq.{userId}&select=*");
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Failed to fetch profile for user {UserId}: {StatusCode}", userId, response.StatusCode);
                return await _offlineDb.GetProfileAsync(userId);
            }
            var json = await response.Content.ReadAsStringAsync();
            var profiles = JsonConvert.DeserializeObject<List<Profile>>(json);
            if (profiles == null || !profiles.Any())
            {
                Log.Warning("No profile found for user ID: {UserId}", userId);
                return null;
            }
            return profiles.First();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching profile for user {UserId}", userId);
            return await _offlineDb.GetProfileAsync(userId);
        }
    }

    /// <summary>
    /// Online, each returned profile is cached locally through CacheLocal. A non-success status
    /// returns an empty list, not the cache. A connection error, as judged by IsConnectionError,
    /// falls back to the cache, and any other exception gives an empty list.
    /// </summary>
    public async Task<List<Profile>> GetUsersByRoleAsync(UserRole role)
    {
        if (!ServerReachable)
        {
            return await _offlineDb.GetProfilesByRoleLocalAsync(role);
        }
        try
        {
            await EnsureAuthenticatedAsync();
            string roleString = RoleToSnakeCase(role);
            var url = $"profiles?role=eq.{roleString}&select=*";
            var response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode) return new List<Profile>();

            var json = await response.Content.ReadAsStringAsync();
            var list = JsonConvert.DeserializeObject<List<Profile>>(json) ?? new();
            // The profiles are copied into an array before the deferred caching work, so that work
            // iterates its own snapshot and not the list handed back to the caller.
            var toCache = list.ToArray();
            CacheLocal(async () =>
            {
                foreach (var p in toCache)
                    await _offlineDb.SaveProfileAsync(p).ConfigureAwait(false);
            });
            return list;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Log.Warning("Connection lost while fetching users by role {Role}; using local cache", role);
            return await _offlineDb.GetProfilesByRoleLocalAsync(role);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching users by role");
            return new List<Profile>();
        }
    }

    /// <summary>
    /// The extra Where keeps only profiles whose Role is Siswa, whichever source
    /// GetUsersByRoleAsync used. An empty result returns before any further request is made.
    /// Otherwise alumni are removed and emails are attached from the account listing.
    /// </summary>
    public async Task<List<Profile>> GetRegisteredStudentsAsync()
    {
        var students = (await GetUsersByRoleAsync(UserRole.Siswa))
            .Where(student => student.Role == UserRole.Siswa)
            .ToList();
        if (students.Count == 0) return students;

        // The alumni list is only fetched online and for Admin, Operator or Guru. In every other
        // case the set stays empty and the filter below is skipped. Ids are compared as strings,
        // ignoring case.
        var needAlumniFlag = ServerReachable
            && CurrentUser?.Role is UserRole.Admin or UserRole.Operator or UserRole.Guru;
        // Both reads start before the await, so they run at the same time. Neither rethrows,
        // because GetJsonAsync and ReadAllAccountEmailsAsync catch their own failures. The .Result
        // reads below therefore only read tasks that have already finished.
        var alumniTask = needAlumniFlag ? ReadAlumniIdsAsync() : Task.FromResult(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        var emailsTask = ReadAllAccountEmailsAsync();
        await Task.WhenAll(alumniTask, emailsTask);

        var alumniIds = alumniTask.Result;
        // Guid.ToString() gives lowercase hex. The set compares ignoring case, so a server id
        // written in uppercase still matches and the student is removed.
        if (alumniIds.Count > 0)
            students = students.Where(s => !alumniIds.Contains(s.Id.ToString())).ToList();

        var accounts = emailsTask.Result;
        foreach (var student in students)
        {
            // A student with no entry in the account map keeps the Email already present on its
            // profile.
            if (accounts.TryGetValue(student.Id, out var email))
                student.Email = email;
        }

        return students;
    }

    /// <summary>
    /// Accounts with a blank email are dropped, and when several rows share an Id the first one
    /// wins. Null JSON, a null deserialization or any exception all give an empty map, so the
    /// student list still loads without emails.
    /// </summary>
    private async Task<Dictionary<Guid, string>> ReadAllAccountEmailsAsync()
    {
        try
        {
            var json = await GetAllAuthAccountsJsonAsync();
            if (json is null) return new Dictionary<Guid, string>();

            var accounts = JsonConvert.DeserializeObject<List<Profile>>(json);
            if (accounts is null) return new Dictionary<Guid, string>();
            return accounts
                .Where(account => !string.IsNullOrWhiteSpace(account.Email))
                .GroupBy(account => account.Id)
                .ToDictionary(group => group.Key, group => group.First().Email!);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Registered students loaded without email");
            return new Dictionary<Guid, string>();
        }
    }

    /// <summary>
    /// Callers that arrive while a fetch is in flight share the same task under the lock, so they
    /// cause only one request. The field is reset when the fetch ends, so a call after completion
    /// starts a fresh request rather than reusing an old result.
    /// </summary>
    private Task<string?> GetAllAuthAccountsJsonAsync()
    {
        lock (_allAccountsGate)
        {
            _pendingAllAccountsJson ??= FetchAllAuthAccountsJsonAsync();
            return _pendingAllAccountsJson;
        }
    }

    /// <summary>
    /// Posts an empty JSON object to the RPC. A non-success status logs the status and body, then
    /// returns null. Exceptions propagate to the caller's catch. The finally block clears the
    /// shared pending task under the same lock on success, on failure and on throw.
    /// </summary>
    private async Task<string?> FetchAllAuthAccountsJsonAsync()
    {
        try
        {
            using var rpcContent = new StringContent("{}", Encoding.UTF8, "application/json");
            using var rpcResponse = await _httpClient.PostAsync("rpc/get_all_auth_users_with_profiles", rpcContent);
            if (!rpcResponse.IsSuccessStatusCode)
            {
                var rpcError = await rpcResponse.Content.ReadAsStringAsync();
                Log.Warning("get_all_auth_users_with_profiles failed: {StatusCode} {Body}", rpcResponse.StatusCode, rpcError);
                return null;
            }

            return await rpcResponse.Content.ReadAsStringAsync();
        }
        finally
        {
            lock (_allAccountsGate) _pendingAllAccountsJson = null;
        }
    }

    /// <summary>
    /// Only an explicit false hides scores. Unreachable, a non-success status, no row, a missing or
    /// null field, or an exception all yield true. For example, [{"scores_visible":false}] gives
    /// false and [] gives true.
    /// </summary>
    public async Task<bool> GetClassScoresVisibleAsync(Guid classRoomId)
    {
        if (!ServerReachable) return true;
        try
        {
            var response = await _httpClient.GetAsync($"class_rooms?select=scores_visible&id=eq.{classRoomId}");
            if (!response.IsSuccessStatusCode) return true;
            var arr = JArray.Parse(await response.Content.ReadAsStringAsync());
            var token = arr.FirstOrDefault()?["scores_visible"];
            return token is null || token.Type == JTokenType.Null || (bool)token;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to read scores_visible for {ClassId}", classRoomId);
            return true;
        }
    }

    /// <summary>
    /// The change is sent through an RPC and needs reachability. A server error body is shortened
    /// by TruncateError, and an exception returns its own message.
    /// </summary>
    public async Task<(bool Success, string? Error)> SetClassScoresVisibilityAsync(Guid classRoomId, bool visible)
    {
        if (!ServerReachable)
            return (false, "Perlu koneksi internet untuk mengubah visibilitas nilai.");
        try
        {
            var body = JsonConvert.SerializeObject(new Dictionary<string, object?>
            {
                ["p_class_room_id"] = classRoomId,
                ["p_visible"] = visible,
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync("rpc/set_class_scores_visibility", content);
            if (response.IsSuccessStatusCode) return (true, null);
            var error = await response.Content.ReadAsStringAsync();
            return (false, TruncateError(error));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns an empty list when unreachable or on a non-success status. The catch sits outside
    /// the loop, so rows parsed before an exception are kept and the rest are dropped. For example,
    /// Guid.Parse throws when class_room_id is missing or malformed, which stops the loop at that
    /// row.
    /// </summary>
    public async Task<List<RaporApprovalInfo>> GetRaporApprovalsAsync(string academicYear, string semester)
    {
        var result = new List<RaporApprovalInfo>();
        if (!ServerReachable) return result;
        try
        {
            // The year and semester are URI-escaped, so characters such as '/' or spaces cannot
            // break the query string.
            var url = "rapor_approvals" +
                      "?select=class_room_id,academic_year,semester,status,wali_signed_at,submitted_at,kepsek_signed_at,revision_note,class:class_rooms(name)" +
                      "&academic_year=eq." + Uri.EscapeDataString(academicYear) +
                      "&semester=eq." + Uri.EscapeDataString(semester);
            var response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode) return result;
            var arr = JArray.Parse(await response.Content.ReadAsStringAsync());
            foreach (var item in arr)
            {
                // WaliSigned is true only when wali_signed_at is present and not JSON null.
                // Missing text fields fall back to the requested year and semester, "draft" or
                // "-".
                result.Add(new RaporApprovalInfo
                {
                    ClassRoomId = Guid.Parse((string)item["class_room_id"]!),
                    ClassName = (string?)item["class"]?["name"] ?? "-",
                    AcademicYear = (string?)item["academic_year"] ?? academicYear,
                    Semester = (string?)item["semester"] ?? semester,
                    Status = (string?)item["status"] ?? "draft",
                    WaliSigned = item["wali_signed_at"] is { Type: not JTokenType.Null },
                    RevisionNote = (string?)item["revision_note"]
                });
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load rapor approvals");
        }
        return result;
    }

    /// <summary>
    /// The fn argument becomes the RPC path. p_note is added only for rapor_request_revision, and a
    /// null note becomes an empty string.
    /// </summary>
    public async Task<(bool Success, string? Error)> CallRaporRpcAsync(string fn, Guid classRoomId,
        string academicYear, string semester, string? note = null)
    {
        if (!ServerReachable) return (false, "Perlu koneksi internet.");
        try
        {
            var args = new Dictionary<string, object?>
            {
                ["p_class"] = classRoomId,
                ["p_year"] = academicYear,
                ["p_semester"] = semester,
            };
            if (fn == "rapor_request_revision") args["p_note"] = note ?? string.Empty;

            using var content = new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync("rpc/" + fn, content);
            if (response.IsSuccessStatusCode) return (true, null);
            var error = await response.Content.ReadAsStringAsync();
            // When the error body is a JSON object with a message field, that text is used.
            // Otherwise the parse failure is swallowed and the raw body is kept before truncation.
            try { error = (string?)JObject.Parse(error)["message"] ?? error; } catch { }
            return (false, TruncateError(error));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Gives an empty string when _storageApiUrl is null, so callers never receive null.
    /// </summary>
    public string WebBaseUrl => _storageApiUrl ?? string.Empty;

    // ─────────────────────────── Nilai & cetak nilai ───────────────────────────

    private static Guid G(JToken? t) => Guid.TryParse((string?)t, out var g) ? g : Guid.Empty;
    /// <summary>
    /// Returns null for a missing token or a JSON null. Otherwise it casts explicitly, and that
    /// cast throws when the token cannot convert to decimal. S, on the next line, follows the same
    /// rule for strings.
    /// </summary>
    private static decimal? D(JToken? t) => t is null || t.Type == JTokenType.Null ? null : (decimal?)t;
    private static string? S(JToken? t) => t is null || t.Type == JTokenType.Null ? null : (string?)t;

    /// <summary>
    /// Returns null when unreachable, on a non-success status or on any exception, which is logged
    /// with the URL. Callers cast with "as JArray", so null and non-array results are handled the
    /// same way.
    /// </summary>
    private async Task<JToken?> GetJsonAsync(string url)
    {
        if (!ServerReachable) return null;
        try
        {
            var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return JToken.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (Exception ex) { Log.Warning(ex, "GET {Url} failed", url); return null; }
    }

    /// <summary>
    /// Returns (data, null) on success, (null, null) when a successful body is blank, and (null,
    /// message) on an error status, when unreachable or on an exception. Error bodies prefer their
    /// JSON message field, as in CallRaporRpcAsync.
    /// </summary>
    private async Task<(JToken? Data, string? Error)> RpcJsonAsync(string fn, object args)
    {
        if (!ServerReachable) return (null, "Perlu koneksi internet.");
        try
        {
            using var content = new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync("rpc/" + fn, content).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                try { body = (string?)JObject.Parse(body)["message"] ?? body; } catch { }
                return (null, TruncateError(body));
            }
            return string.IsNullOrWhiteSpace(body) ? (null, null) : (JToken.Parse(body), null);
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>
    /// The query matches rows where the user is either the teacher or the assistant teacher. If the
    /// online GET fails, this returns an empty list and neither reads nor overwrites the saved
    /// list.
    /// </summary>
    public async Task<List<TeacherClassSubject>> GetTeacherClassSubjectsAsync(Guid userId)
    {
        var result = new List<TeacherClassSubject>();
        // Offline, the list saved by the last online load is used, so score entry still opens.
        if (!ServerReachable)
            return await _offlineDb.GetMirrorRowAsync<List<TeacherClassSubject>>("teacher_class_subjects", userId.ToString()) ?? result;
        var arr = await GetJsonAsync(
            $"class_subjects?select=id,class_room_id,subject:subjects(name,code),class_room:class_rooms(name)&or=(teacher_id.eq.{userId},assistant_teacher_id.eq.{userId})")
            .ConfigureAwait(false) as JArray;
        if (arr is null) return result;
        foreach (var item in arr)
        {
            result.Add(new TeacherClassSubject
            {
                Id = G(item["id"]),
                ClassRoomId = G(item["class_room_id"]),
                SubjectName = S(item["subject"]?["name"]) ?? "-",
                ClassName = S(item["class_room"]?["name"]) ?? "-"
            });
        }
        result = result.OrderBy(x => x.ClassName).ThenBy(x => x.SubjectName).ToList();
        // The list is saved after sorting, so the offline copy comes back in the same
        // class-then-subject order.
        await _offlineDb.SaveMirrorRowAsync("teacher_class_subjects", userId.ToString(), result);
        return result;
    }

    /// <summary>
    /// This method has no offline fallback and caps the query at 200 rows. IsAssistant is true only
    /// when the user is the assistant and not the main teacher; a row naming the user in both
    /// columns gives false.
    /// </summary>
    public async Task<List<TeacherSubjectDuty>> GetTeacherSubjectDutiesAsync(Guid teacherId)
    {
        var result = new List<TeacherSubjectDuty>();
        var arr = await GetJsonAsync(
            $"class_subjects?select=id,class_room_id,teacher_id,assistant_teacher_id,subject:subjects(name),class_room:class_rooms(name)&or=(teacher_id.eq.{teacherId},assistant_teacher_id.eq.{teacherId})&limit=200")
            .ConfigureAwait(false) as JArray;
        if (arr is null) return result;
        foreach (var item in arr)
        {
            var subject = Embed(item["subject"]);
            var classRoom = Embed(item["class_room"]);
            result.Add(new TeacherSubjectDuty
            {
                Id = G(item["id"]),
                ClassRoomId = G(item["class_room_id"]),
                SubjectName = S(subject?["name"]) ?? "Mapel",
                ClassName = S(classRoom?["name"]) ?? "Kelas",
                IsAssistant = G(item["teacher_id"]) != teacherId && G(item["assistant_teacher_id"]) == teacherId
            });
        }
        return result.OrderBy(x => x.ClassName).ThenBy(x => x.SubjectName).ToList();
    }

    public async Task<(List<FilledScore> Rows, string? Error)> GetFilledScoresAsync(Guid classSubjectId, Guid teacherId, DateTime throughLocalDay)
    {
        var rows = new List<FilledScore>();
        if (!ServerReachable) return (rows, "Perlu koneksi internet.");
        try
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);
            // Any time on the given day becomes 23:59:59.9999999 local time that day, then
            // converts to UTC, so the lte filter covers the whole local day. The format keeps
            // milliseconds, giving .999Z.
            var throughUtc = throughLocalDay.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
            var throughStr = throughUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            var select = "student_id,category,title,score,student:profiles!scores_student_id_fkey(full_name,nisn)";
            var url = $"scores?select={select}&class_subject_id=eq.{classSubjectId}" +
                      $"&graded_by=eq.{teacherId}" +
                      $"&updated_at=lte.{Uri.EscapeDataString(throughStr)}&limit=5000";
            using var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Filled scores failed: {Status} {Body}", response.StatusCode, body);
                return (rows, "Gagal memuat nilai.");
            }
            // A successful body that is not a JSON array gives no rows and no error.
            if (JToken.Parse(body) is not JArray arr) return (rows, null);
            foreach (var item in arr)
            {
                var student = Embed(item["student"]);
                var score = D(item["score"]);
                var cat = S(item["category"]) ?? "";
                // A score of 87.50 is shown as "87.5" and 90 as "90", while a null score shows a
                // dash. A missing title falls back to the label for the category.
                rows.Add(new FilledScore
                {
                    StudentId = G(item["student_id"]),
                    StudentName = S(student?["full_name"]) ?? "Siswa",
                    Nisn = S(student?["nisn"]) ?? "—",
                    Category = cat,
                    Title = S(item["title"]) ?? ScoreCategoryLabel(cat),
                    ScoreText = score.HasValue ? score.Value.ToString("0.##") : "—"
                });
            }
            return (rows, null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Filled scores failed");
            return (rows, "Gagal memuat nilai.");
        }
    }

    /// <summary>
    /// Ids of the students who have graduated (school_alumni), so the active student list can leave
    /// them out. A failed read leaves nobody out.
    /// </summary>
    private async Task<HashSet<string>> ReadAlumniIdsAsync()
    {
        // Rows whose student_id is null are skipped. When GetJsonAsync returns null or a
        // non-array, the set stays empty.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (await GetJsonAsync("school_alumni?select=student_id") is JArray rows)
            foreach (var row in rows)
                if (S(row["student_id"]) is { } id) ids.Add(id);
        return ids;
    }
}
