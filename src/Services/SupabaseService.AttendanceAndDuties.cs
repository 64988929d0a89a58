/*
 * Wraps the school backend's attendance, learning-objective, subject, student-PIN, teacher-duty,
 * extracurricular and report-order calls as async methods on the shared SupabaseService partial
 * class. Most methods first ensure a session through EnsureNativeSessionAsync or
 * EnsureAuthenticatedAsync. They then call a named database function through an RPC helper or send
 * a PostgREST-style request through _httpClient. Failures come back as an
 * InvalidOperationException, a false or null result, or a LastError message. Operator-only
 * operations check CurrentUser's role and ServerReachable before any network call. Learning
 * objectives are mirrored into _offlineDb after each successful online read, so the offline branch
 * can serve the last copy.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SolleDex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolleDex.Services;

public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
{
    /// <summary>
    /// A stored refresh token keeps this false even when IsAuthenticated is false; it is true only
    /// when both are absent.
    /// </summary>
    public bool RequiresSignIn => !IsAuthenticated && string.IsNullOrEmpty(_refreshToken);

    /// <summary>
    /// Called with an empty argument object. An RPC error becomes an InvalidOperationException, and
    /// a null result yields an empty list rather than null.
    /// </summary>
    public async Task<List<ClassRoom>> GetStudentAttendanceClassesAsync()
    {
        await EnsureNativeSessionAsync();
        var (result, error) = await RpcJsonAsync("student_attendance_classes", new { });
        if (error is not null) throw new InvalidOperationException(error);
        return result?.ToObject<List<ClassRoom>>() ?? [];
    }

    public async Task<List<StudentAttendanceRow>> GetStudentRollAsync(Guid room, DateOnly date)
    {
        await EnsureNativeSessionAsync();
        // The DateOnly goes out as year-month-day text with no time or offset, the same format
        // every date parameter in this class uses.
        var (result, error) = await RpcJsonAsync(
            "student_attendance_roll", new { p_class_subject = room, p_date = date.ToString("yyyy-MM-dd") });
        if (error is not null) throw new InvalidOperationException(error);
        return result?.ToObject<List<StudentAttendanceRow>>() ?? [];
    }

    public async Task SaveStudentRollAsync(Guid room, DateOnly date, IEnumerable<StudentAttendanceRow> rows)
    {
        await EnsureNativeSessionAsync();
        // Only each row's MemberId and Status are sent, under the keys student_id and status.
        // Other row fields never leave the client, and rows is enumerated once while the array is
        // built.
        var (_, error) = await RpcJsonAsync("save_student_attendance", new
        {
            p_class_subject = room,
            p_date = date.ToString("yyyy-MM-dd"),
            p_records = rows.Select(r => new { student_id = r.MemberId, status = r.Status }).ToArray()
        });
        if (error is not null) throw new InvalidOperationException(error);
    }

    public async Task<List<StudentAttendanceRecap>> GetStudentAttendanceRecapAsync(Guid room, DateOnly from, DateOnly to)
    {
        await EnsureNativeSessionAsync();
        // from and to are forwarded as given, with no local check on their order.
        var (result, error) = await RpcJsonAsync("student_attendance_recap", new
        {
            p_class_subject = room,
            p_from = from.ToString("yyyy-MM-dd"),
            p_to = to.ToString("yyyy-MM-dd")
        });
        if (error is not null) throw new InvalidOperationException(error);
        return result?.ToObject<List<StudentAttendanceRecap>>() ?? [];
    }

    public async Task<bool> PrepareOnlineSessionAsync()
    {
        // Returns false without any network work when the server is unreachable or no user is
        // loaded.
        if (!ServerReachable || CurrentUser is null) return false;
        await EnsureAuthenticatedAsync().ConfigureAwait(false);
        // Both properties are read again after EnsureAuthenticatedAsync, so the result reflects
        // the state after that call rather than before it.
        return ServerReachable && IsAuthenticated;
    }

    public async Task<List<Profile>> GetActiveAttendanceParticipantsAsync()
    {
        await EnsureNativeSessionAsync();
        // PostgREST filters keep profiles whose role is one of the four listed values and whose
        // account_deleted_at is null. Sorting by full_name then id gives equal names a stable
        // order.
        var rows = await NativeReadAllAsync("profiles?role=in.(guru,guru_pendamping,kepala_sekolah,staf_sekolah)&account_deleted_at=is.null&select=*&order=full_name,id");
        return rows.ToObject<List<Profile>>() ?? [];
    }

    public async Task<string> GetReportSessionTokenAsync()
    {
        await EnsureAuthenticatedAsync();
        // Throws with a sign-in-again message instead of handing out a null or empty token.
        if (string.IsNullOrEmpty(_accessToken)) throw new InvalidOperationException("Silakan masuk kembali.");
        return _accessToken!;
    }

    public async Task<LearningObjectiveSet> GetLearningObjectivesAsync(Guid classSubjectId)
    {
        // Offline, the last mirrored copy stored under nilai_tp and the class-subject id is
        // returned. If this subject was never opened online, the method throws.
        if (!ServerReachable)
            return await _offlineDb.GetMirrorRowAsync<LearningObjectiveSet>(
                       "nilai_tp", classSubjectId.ToString())
                   ?? throw new InvalidOperationException(
                       "Buka mata pelajaran ini saat online terlebih dahulu agar TP tersedia offline.");
        await EnsureAuthenticatedAsync();
        var (result, error) = await RpcJsonAsync(
            "get_class_learning_objectives", new { p_class_subject_id = classSubjectId });
        // Both an RPC error and a null result throw, so nothing invalid reaches the mirror below.
        if (error is not null || result is null) throw new InvalidOperationException(error ?? "Respons TP tidak valid.");
        var plan = result.ToObject<LearningObjectiveSet>()
            ?? throw new InvalidOperationException("Respons TP tidak valid.");
        // The mirror is written only after a valid online result, overwriting the earlier copy. A
        // failed call therefore leaves the previous offline copy intact.
        await _offlineDb.SaveMirrorRowAsync("nilai_tp", classSubjectId.ToString(), plan);
        return plan;
    }

    public async Task<LearningObjectiveSet> SaveLearningObjectivesAsync(
        Guid classSubjectId, string[] objectives, string version)
    {
        // The returned set is not written to the offline mirror here; only
        // GetLearningObjectivesAsync refreshes it.
        await EnsureAuthenticatedAsync();
        var (result, error) = await RpcJsonAsync("save_class_learning_objectives", new
        {
            p_class_subject_id = classSubjectId,
            p_objectives = objectives,
            p_version = version
        });
        if (error is not null || result is null) throw new InvalidOperationException(error ?? "Respons TP tidak valid.");
        return result.ToObject<LearningObjectiveSet>()
            ?? throw new InvalidOperationException("Respons TP tidak valid.");
    }

    public async Task<List<SchoolSubject>> GetSubjectsForBulkAsync(Guid schoolId)
    {
        if (!ServerReachable) throw new InvalidOperationException("Perlu koneksi internet untuk memuat mapel.");
        await EnsureAuthenticatedAsync().ConfigureAwait(false);
        // Asks for id, name and code of the school's subjects in alphabetical order, capped at 500
        // rows by the limit parameter.
        using var response = await _httpClient.GetAsync(
            $"subjects?select=id,name,code&school_id=eq.{schoolId}&order=name.asc&limit=500")
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Gagal memuat mapel. Periksa koneksi lalu buka kembali pengaturan mapel massal.");
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<List<SchoolSubject>>(json) ?? [];
    }

    /// <summary>
    /// Does not throw: role, connectivity, HTTP and parse failures all return ok=false with a
    /// message. Success returns the server's added and skipped counts.
    /// </summary>
    public async Task<(bool ok, int added, int skipped, string? error)> AddSubjectsToClassesAsync(
        Guid[] classIds, Guid[] subjectIds)
    {
        // A null CurrentUser has a null Role, which also matches this pattern, so signed-out
        // callers are rejected along with every non-operator, non-admin role.
        if (CurrentUser?.Role is not UserRole.Operator and not UserRole.Admin)
            return (false, 0, 0, "Hanya operator yang dapat menambahkan mapel massal.");
        if (!ServerReachable)
            return (false, 0, 0, "Perlu koneksi internet untuk menambahkan mapel massal.");
        try
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);
            var payload = JsonConvert.SerializeObject(new
            {
                p_class_ids = classIds.Distinct().ToArray(),
                p_subject_ids = subjectIds.Distinct().ToArray()
            });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await _httpClient
                .PostAsync("rpc/add_subjects_to_classes", content).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, 0, 0, SubjectError(json, "Gagal menambahkan mapel massal."));
            var j = JObject.Parse(json);
            // A missing or null added or skipped field reads as 0 through the nullable int casts.
            return (true, (int?)j["added"] ?? 0, (int?)j["skipped"] ?? 0, null);
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, but the caller only gets a fixed message.
            Serilog.Log.Error(ex, "Bulk class subjects failed");
            return (false, 0, 0, "Gagal menyimpan mapel. Periksa koneksi lalu coba lagi.");
        }
    }
    /// <summary>
    /// Returns the service's pinSet value, or null when it cannot decide. That covers an NISN that
    /// is not exactly ten digits, a non-success status, a missing or non-boolean pinSet, and any
    /// exception.
    /// </summary>
    public async Task<bool?> GetStudentPinStatusAsync(string nisn)
    {
        if (!Regex.IsMatch(nisn, @"^\d{10}$")) return null;
        try
        {
            // An empty or whitespace _storageApiUrl falls back to a fixed default host. A
            // configured one loses its trailing slashes, so "base/" plus the path gives
            // "base/api/student-pin" with a single slash.
            var endpoint = string.IsNullOrWhiteSpace(_storageApiUrl)
                ? "https://school-lms.example"
                : _storageApiUrl.TrimEnd('/');
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint + "/api/student-pin");
            request.Content = new StringContent(
                JsonConvert.SerializeObject(new { mode = "status", nisn }),
                Encoding.UTF8,
                "application/json");
            // Unlike the reset call below, no bearer token is attached; the body carries only mode
            // and nisn.
            using var response = await _authHttp.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var result = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // pinSet is read through its string form, so JSON true becomes "True", which
            // bool.TryParse accepts. Any other value gives null.
            return bool.TryParse(result["pinSet"]?.ToString(), out var pinSet) ? pinSet : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> ResetStudentPinAsync(Guid studentId)
    {
        // Cleared first so a message from an earlier call is not mistaken for this one's.
        LastError = null;
        if (!ServerReachable)
        {
            LastError = "Reset PIN memerlukan koneksi internet.";
            return false;
        }
        if (CurrentUser?.Role is not UserRole.Operator and not UserRole.Admin)
        {
            LastError = "Hanya operator yang dapat mereset PIN siswa.";
            return false;
        }

        try
        {
            await EnsureAuthenticatedAsync();
            // The token is checked because it is sent explicitly as the Bearer header on the
            // _authHttp request.
            if (string.IsNullOrEmpty(_accessToken))
            {
                LastError = "Sesi operator berakhir. Silakan masuk kembali.";
                return false;
            }
            var endpoint = string.IsNullOrWhiteSpace(_storageApiUrl)
                ? "https://school-lms.example"
                : _storageApiUrl.TrimEnd('/');
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint + "/api/student-pin/reset");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
            request.Content = new StringContent(
                Newtonsoft.Json.JsonConvert.SerializeObject(new { studentId }),
                System.Text.Encoding.UTF8,
                "application/json");
            using var response = await _authHttp.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return true;
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // If the error body is JSON without an error field, LastError ends up null while false
            // is still returned. If the body is not JSON, the generic reset message is used.
            try { LastError = Newtonsoft.Json.Linq.JObject.Parse(body)["error"]?.ToString(); }
            catch { LastError = "Reset PIN gagal. Coba lagi."; }
            return false;
        }
        catch (Exception ex)
        {
            // Logged with the student id, while the caller sees a fixed unreachable-service
            // message.
            Serilog.Log.Warning(ex, "Student PIN reset failed for {StudentId}", studentId);
            LastError = "Layanan reset PIN tidak dapat dihubungi.";
            return false;
        }
    }

    public async Task<List<TeacherAttendanceMonth>> GetTeacherMonthAsync(DateOnly month)
    {
        await EnsureNativeSessionAsync();
        // The month is sent as a full date exactly as passed; its day-of-month is not reset here.
        using var content = new StringContent(JsonConvert.SerializeObject(new { p_month = month.ToString("yyyy-MM-dd") }), Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync("rpc/teacher_discipline_month", content);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ExtractRpcErrorMessage(body) ?? "Gagal memuat rekap kehadiran.");
        return JsonConvert.DeserializeObject<List<TeacherAttendanceMonth>>(body) ?? [];
    }

    /// <summary>
    /// Shared GET helper for the teacher-attendance tables. path is a PostgREST query relative to
    /// _httpClient's base address. A body that deserializes to null, such as a literal null, yields
    /// an empty list.
    /// </summary>
    private async Task<List<T>> ReadTeacherAttendanceAsync<T>(string path)
    {
        await EnsureNativeSessionAsync();
        using var response = await _httpClient.GetAsync(path);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ExtractRpcErrorMessage(body) ?? "Gagal memuat kehadiran.");
        return JsonConvert.DeserializeObject<List<T>>(body) ?? [];
    }

    public Task<List<TeacherLeaveRequest>> GetTeacherLeavesAsync(Guid? teacherId = null) =>
        ReadTeacherAttendanceAsync<TeacherLeaveRequest>("teacher_leave_requests?select=*,teacher:profiles!teacher_id(full_name)&order=date.desc&" + (teacherId is null
            ? "status=eq.menunggu" : $"teacher_id=eq.{teacherId}"));

    public async Task<List<TeacherDutySchedule>> GetTeacherDutySchedulesAsync()
    {
        // UTC is shifted by eight hours before taking the date, so at 20:00 UTC the next calendar
        // day already counts as today.
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(8));
        // The range is inclusive, covering today plus 13 more days, 14 days in all.
        var rows = await GetDutyRangeAsync(today, today.AddDays(13));
        return rows.ToObject<List<TeacherDutySchedule>>() ?? [];
    }

    /// <summary>
    /// A non-array result, including null, becomes an empty JArray, so callers never get null.
    /// </summary>
    public async Task<JArray> GetDutyRangeAsync(DateOnly from, DateOnly until, Guid? teacherId = null) =>
        await NativeRpcAsync(
            "teacher_duty_schedule_range_v2",
            new { p_from = from.ToString("yyyy-MM-dd"), p_until = until.ToString("yyyy-MM-dd"), p_teacher_id = teacherId }) as JArray ?? [];

    /// <summary>
    /// Same shape as GetDutyRangeAsync but calls the task-schedule function, with the same fallback
    /// to an empty array.
    /// </summary>
    public async Task<JArray> GetDutyTaskRangeAsync(DateOnly from, DateOnly until, Guid? teacherId = null) =>
        await NativeRpcAsync(
            "teacher_duty_task_schedule_range",
            new { p_from = from.ToString("yyyy-MM-dd"), p_until = until.ToString("yyyy-MM-dd"), p_teacher_id = teacherId }) as JArray ?? [];

    public async Task<TeacherDutyRules> GetTeacherDutyRulesAsync() =>
        (await ReadTeacherAttendanceAsync<TeacherDutyRules>("teacher_attendance_rules?select=check_in_time,late_grace_minutes&id=eq.1")).FirstOrDefault()
        ?? throw new InvalidOperationException("Jam masuk sekolah belum diatur.");

    public Task<bool> SaveTeacherDutyAsync(Guid teacherId, int weekday, int early, DateOnly from) =>
        PostRpcAsync("save_teacher_duty", new
        {
            p_teacher_id = teacherId,
            p_weekday = weekday,
            p_early_minutes = early,
            p_effective_from = from.ToString("yyyy-MM-dd")
        });

    public Task<bool> EndTeacherDutyAsync(Guid planId) =>
        PostRpcAsync("end_teacher_duty", new { p_plan_id = planId });

    public Task<bool> SaveTeacherDutyRulesAsync(string time, int grace) =>
        PostRpcAsync("save_teacher_attendance_rules", new { p_check_in_time = time, p_late_grace = grace });

    public Task<bool> SubmitTeacherLeaveAsync(DateOnly date, string kind, string note) =>
        PostRpcAsync("submit_teacher_attendance_leave",
            new { p_date = date.ToString("yyyy-MM-dd"), p_kind = kind, p_note = note });

    public Task<bool> ReviewTeacherLeaveAsync(Guid requestId, bool approve) =>
        PostRpcAsync("review_teacher_leave_request",
            new { p_id = requestId, p_approve = approve });

    /// <summary>
    /// Any answers not yet on the server are first stored as a paused attempt, then a reset-login
    /// request is filed. The pause must succeed before the request is sent.
    /// </summary>
    public async Task<bool> RequestAssessmentResumeAsync(Guid assessmentId, Guid participantId)
    {
        var attempt = await GetLatestAttemptAsync(assessmentId, participantId);
        // A missing attempt, or one already submitted, has nothing to resume.
        if (attempt is null || attempt.Status == "submitted")
        {
            LastError = "Tidak ada sesi ujian yang dapat dilanjutkan.";
            return false;
        }

        var cached = AssessmentConnectionDraft.Read(participantId, attempt.Id);
        // An active local draft alone triggers the pause step, even when the server status is not
        // in_progress.
        if (attempt.Status == "in_progress" || cached?.Active == true)
        {
            // Server answers load first and active draft answers overwrite them per question.
            // Server {q1:A, q2:B} with draft {q2:C} gives {q1:A, q2:C}.
            var answers = (await GetAnswersByAttemptIdsAsync(new[] { attempt.Id }))
                .ToDictionary(a => a.QuestionId, a => a.Answer ?? "");
            if (cached?.Active == true)
                foreach (var answer in cached.Answers) answers[answer.Key] = answer.Value;
            try
            {
                await PauseDisconnectedAssessmentAsync(attempt.Id, answers);
                // The draft is marked inactive only after the pause succeeds. If the pause throws,
                // the draft stays active and no request is sent.
                if (cached is not null)
                {
                    cached.Active = false;
                    cached.Write(participantId);
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        // Reached both when there was nothing to pause and after a successful pause; the note text
        // is fixed.
        return await PostRpcAsync("submit_reset_login_request",
            new { p_assessment_id = assessmentId, p_note = "Meminta izin melanjutkan sesi dari aplikasi desktop." });
    }

    /// <summary>
    /// Throws instead of returning a flag. Role is checked before connectivity, so an offline
    /// non-operator sees the role message.
    /// </summary>
    private void RequireEkskulOperator()
    {
        if (CurrentUser?.Role is not (UserRole.Operator or UserRole.Admin))
            throw new InvalidOperationException("Hanya operator yang dapat mengelola daftar ekskul.");
        if (!ServerReachable)
            throw new InvalidOperationException("Pengelolaan ekskul membutuhkan koneksi ke server.");
    }

    public async Task<List<ExtracurricularChoice>> GetManagedExtracurricularsAsync(Guid schoolId)
    {
        RequireEkskulOperator();
        await EnsureAuthenticatedAsync();
        // Lists the school's extracurriculars by name, capped at 500 rows.
        using var response = await _httpClient.GetAsync($"extracurriculars?select=id,name&school_id=eq.{schoolId}&order=name.asc&limit=500");
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Daftar ekskul gagal dimuat. Silakan coba lagi.");
        return JsonConvert.DeserializeObject<List<ExtracurricularChoice>>(json) ?? [];
    }

    public async Task SaveManagedExtracurricularAsync(Guid schoolId, Guid? id, string name)
    {
        RequireEkskulOperator();
        name = name.Trim();
        if (schoolId == Guid.Empty) throw new InvalidOperationException("Sekolah tidak ditemukan.");
        if (name.Length is 0 or > 200) throw new InvalidOperationException("Nama ekskul wajib diisi, maksimal 200 karakter.");

        await EnsureAuthenticatedAsync();
        // A null id creates a row with POST. Otherwise PATCH filters on both id and schoolId, so
        // an id belonging to another school matches no row.
        var path = id is null ? "extracurriculars" : $"extracurriculars?id=eq.{id}&school_id=eq.{schoolId}";
        using var request = new HttpRequestMessage(id is null ? HttpMethod.Post : HttpMethod.Patch, path);
        // return=representation makes the response list the affected rows, which the count check
        // below depends on.
        request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
        request.Content = new StringContent(JsonConvert.SerializeObject(new { school_id = schoolId, name }), Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(json.Contains("23505") ? "Nama ekskul sudah ada. Gunakan nama lain." : "Ekskul gagal disimpan. Silakan coba lagi.");
        // Exactly one returned row means one record was inserted or updated. Zero rows means the
        // id was not found in this school.
        if (JsonConvert.DeserializeObject<List<ExtracurricularChoice>>(json)?.Count != 1)
            throw new InvalidOperationException("Ekskul tidak ditemukan atau tidak dapat diubah. Muat ulang daftar.");
    }

    public async Task DeleteManagedExtracurricularAsync(Guid schoolId, Guid id)
    {
        RequireEkskulOperator();
        await EnsureAuthenticatedAsync();
        // Filters by id and schoolId together, so only this school's row can be deleted.
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"extracurriculars?id=eq.{id}&school_id=eq.{schoolId}");
        request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
        using var response = await _httpClient.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Ekskul gagal dihapus. Silakan coba lagi.");
        // A successful status with zero returned rows still throws, because nothing matched the
        // filter.
        if (JsonConvert.DeserializeObject<List<ExtracurricularChoice>>(json)?.Count != 1)
            throw new InvalidOperationException("Ekskul tidak ditemukan atau tidak dapat dihapus. Muat ulang daftar.");
    }

    public async Task<List<Guid>> GetClassReportSubjectOrderAsync(Guid classId)
    {
        // A non-array result throws rather than giving an empty order.
        if (await NativeRpcAsync("class_report_subject_order", new { p_class_id = classId }) is not JArray rows)
            throw new InvalidOperationException("Urutan mapel rapor belum dapat dimuat.");
        // Each row's class_subject_id is parsed into a Guid, keeping the server's row order.
        return rows.Select(row => Guid.Parse(row["class_subject_id"]!.ToString())).ToList();
    }

    public Task<JToken> GetSubjectReportOrderAsync(Guid schoolId, int level)
        => NativeRpcAsync("get_subject_report_order", new { p_school_id = schoolId, p_level = level });

    public Task<JToken> SaveSubjectReportOrderAsync(
        Guid schoolId, int level, IEnumerable<Guid> subjects, string version)
        => NativeRpcAsync("save_subject_report_order", new
        {
            p_school_id = schoolId,
            p_level = level,
            p_subjects = subjects.ToArray(),
            p_version = version
        });

    private void NotifyUserStateChanged()
        => UserStateChanged?.Invoke(this, CurrentUser);

}
