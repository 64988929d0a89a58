/*
 * Handles a student's exam lifecycle against a PostgREST-style REST API: PIN login, starting an
 * attempt, saving answers, submitting, and the reads that list assessments, attempts and answers,
 * plus RPM period lookups and report archiving. Nearly every request first awaits
 * EnsureAuthenticatedAsync and then calls _httpClient with table filters such as eq. and in.(…) or
 * with rpc/ endpoints. Answer saves, attempt submission, single-assessment reads and RPM periods
 * check ServerReachable and fall back to _offlineDb mirror rows or QueueWriteAsync. The other
 * methods check IsOnline and return empty, null or false instead. Starting and submitting prefer
 * server RPCs, and IsMissingRpcError separates an undeployed function from a real rejection, which
 * is thrown as InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SolleDex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Text;
using System.Text.RegularExpressions;

namespace SolleDex.Services;

/// <summary>
/// Exam progress: per-question answers, submitting an attempt, a student's assessment list, and
/// the teacher results view, plus student PIN login and report archiving. Answer saves are queued
/// while the server is unreachable; attempt submission and the reads go straight to Supabase.
/// </summary>
public partial class SupabaseService
{
    /// <summary>Fetches the raw answer rows for many attempts in one round trip for the report's
    /// answer sheet. Returns answers across all the given attempts; an empty list when there are
    /// no attempts or the request fails.</summary>
    public async Task<List<AssessmentAnswer>> GetAnswersByAttemptIdsAsync(IEnumerable<Guid> attemptIds)
    {
        // Duplicates are removed so each id appears once in the filter; for example [a, a, b]
        // becomes two ids. An empty input returns before any network call or authentication.
        var ids = attemptIds.Distinct().ToList();
        if (ids.Count == 0) return new List<AssessmentAnswer>();

        try
        {
            // An unreachable server gives an empty list, with no local fallback. Callers therefore
            // cannot tell "no answers" apart from "not fetched".
            if (!ServerReachable) return new List<AssessmentAnswer>();
            await EnsureAuthenticatedAsync();

            // The ids are joined with commas into a single PostgREST in.(…) filter. This fetches
            // every attempt's answers in one request instead of one request per attempt.
            var inList = string.Join(",", ids.Select(i => i.ToString()));
            using var resp = await _httpClient.GetAsync(
                $"assessment_answers?attempt_id=in.({inList})&select=*");
            if (!resp.IsSuccessStatusCode)
            {
                Log.Warning("Failed to fetch answers for {Count} attempts: {StatusCode}", ids.Count, resp.StatusCode);
                return new List<AssessmentAnswer>();
            }

            var json = await resp.Content.ReadAsStringAsync();
            // A body that deserializes to null, such as the literal null, is turned into an empty
            // list so callers never receive null.
            return JsonConvert.DeserializeObject<List<AssessmentAnswer>>(json) ?? new List<AssessmentAnswer>();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching answers for {Count} attempts", ids.Count);
            return new List<AssessmentAnswer>();
        }
    }

    /// <summary>POSTs to /rpc/{name}, returning whether it succeeded and surfacing the server's
    /// message on failure through LastError.</summary>
    private async Task<bool> PostRpcAsync(string name, object payload)
    {
        // LastError is cleared first, so after a successful call it never holds a message from an
        // earlier failure.
        LastError = null;
        if (!ServerReachable)
        {
            LastError = "Hubungkan aplikasi ke server untuk tindakan ini.";
            return false;
        }

        try
        {
            await EnsureAuthenticatedAsync();
            using var content = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");
            // The name is appended to "rpc/" relative to the client's base address. The payload's
            // property names must match the server function's argument names.
            using var response = await _httpClient.PostAsync("rpc/" + name, content);
            if (response.IsSuccessStatusCode)
                return true;

            var errorContent = await response.Content.ReadAsStringAsync();
            // The server's JSON "message" field is preferred. A non-JSON body, or one without that
            // field, falls back to a generic message.
            LastError = ExtractRpcErrorMessage(errorContent) ?? "Tindakan gagal. Coba lagi.";
        }
        catch (Exception ex)
        {
            // An exception stores its own message in LastError. The caller sees the same false
            // result as for an HTTP failure.
            LastError = ex.Message;
            Log.Error(ex, "Assessment RPC failed: {Name}", name);
        }
        return false;
    }

    /// <summary>
    /// Logs a student in with NISN and PIN; when setup is true the PIN is created first.
    /// Only student accounts are accepted.
    /// </summary>
    public async Task<bool> LoginWithStudentPinAsync(string nisn, string pin, bool setup)
    {
        LastError = null;
        // Both the service flag and the network monitor must report online. This request goes
        // through _authHttp to the storage host rather than through _httpClient.
        if (!IsOnline || !_network.IsOnline)
        {
            LastError = "Membuat atau memasukkan PIN memerlukan koneksi internet.";
            return false;
        }

        // NISN must be exactly 10 digits and PIN exactly 6; for example a 9-digit NISN fails here
        // without a request. In .NET, \d also matches non-ASCII Unicode decimal digits.
        if (!Regex.IsMatch(nisn, @"^\d{10}$") || !Regex.IsMatch(pin, @"^\d{6}$"))
        {
            LastError = "NISN harus 10 digit dan PIN harus 6 digit angka.";
            return false;
        }

        try
        {
            // A trailing slash is trimmed so joining with "/api/student-pin" does not produce a
            // double slash. A blank setting uses the built-in host.
            var baseUrl = string.IsNullOrWhiteSpace(_storageApiUrl) ? "https://lms.example" : _storageApiUrl.TrimEnd('/');
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/student-pin");
            // Setup and login share one endpoint and differ only by the action field.
            request.Content = new StringContent(JsonConvert.SerializeObject(new
            {
                action = setup ? "setup" : "login",
                nisn,
                pin
            }), System.Text.Encoding.UTF8, "application/json");

            using var response = await _authHttp.SendAsync(request).ConfigureAwait(false);
            // The body is parsed before the status check so an error response can supply its
            // "error" text. A non-JSON body throws and is reported by the catch below.
            var body = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (!response.IsSuccessStatusCode)
            {
                LastError = body["error"]?.ToString() ?? "NISN atau PIN salah.";
                return false;
            }

            var session = body["session"];
            var accessToken = session?["access_token"]?.ToString();
            var refreshToken = session?["refresh_token"]?.ToString();
            var userId = session?["user"]?["id"]?.ToString();
            // All three values are required: an access token, a refresh token, and a user id that
            // parses as a Guid. A session missing any of them is rejected before any state is
            // changed.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken) || !Guid.TryParse(userId, out var profileId))
            {
                LastError = "Sesi siswa tidak valid. Coba lagi.";
                return false;
            }

            // For student logins the NISN is stored in the email field.
            _currentUserEmail = nisn;
            // A missing or non-integer expires_in defaults to 3600 seconds, i.e. one hour.
            var expiresIn = int.TryParse(session?["expires_in"]?.ToString(), out var seconds) ? seconds : 3600;
            // The session is installed before the profile lookup and is cleared again below if the
            // profile is not a student.
            SetAccessToken(accessToken, refreshToken, expiresIn);

            var profile = await GetProfileByIdAsync(profileId).ConfigureAwait(false);
            // A null profile also fails this check, because null?.Role is never equal to Siswa.
            if (profile?.Role != UserRole.Siswa)
            {
                ClearAccessToken();
                LastError = "Akun ini bukan akun siswa.";
                return false;
            }

            CurrentUser = profile;
            // The profile is cached locally so it is available later without a connection.
            CacheLocal(() => _offlineDb.SaveProfileAsync(profile));

            // UserStateChanged is raised on the WPF UI thread. It is invoked directly when there
            // is no Application or the caller is already on that thread; otherwise it goes through
            // Dispatcher.Invoke, which blocks until the handlers finish.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                UserStateChanged?.Invoke(this, CurrentUser);
            else
                dispatcher.Invoke(() => UserStateChanged?.Invoke(this, CurrentUser));

            return true;
        }
        catch (Exception ex)
        {
            // Every exception gets this one message, including JSON parse errors and failures
            // inside the profile lookup. The details go to the log.
            LastError = "Server login siswa tidak dapat dihubungi. Coba lagi.";
            Log.Warning(ex, "Student PIN login failed");
            return false;
        }
    }

    /// <summary>Uploads a mid-term report file (PDF or Excel) to the report archive for a class and,
    /// optionally, a single student. Throws InvalidOperationException when the upload fails.</summary>
    public async Task ArchiveMidReportAsync(string path, Guid classId, Guid? studentId, string year, string semester)
    {
        // The file is read whole into memory before the request. A missing path throws straight to
        // the caller, because this method has no try/catch.
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(await File.ReadAllBytesAsync(path));
        // The MIME type depends only on the extension. ".pdf" is matched case-insensitively, so
        // "report.PDF" is sent as PDF, and every other extension, ".xls" included, is labelled as
        // an xlsx spreadsheet.
        file.Headers.ContentType = new MediaTypeHeaderValue(
            Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                ? "application/pdf"
                : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        // The form carries the file plus classId, year and semester as text fields. studentId is
        // added only when a single student is targeted.
        form.Add(file, "file", Path.GetFileName(path));
        form.Add(new StringContent(classId.ToString()), "classId");
        if (studentId.HasValue)
            form.Add(new StringContent(studentId.Value.ToString()), "studentId");
        form.Add(new StringContent(year), "year");
        form.Add(new StringContent(semester), "semester");

        // Only the success flag and error text of SendStorageAsync's result are used; the third
        // element is discarded.
        var (ok, error, _) = await SendStorageAsync(HttpMethod.Post, "/api/storage/raport", form);
        if (!ok)
            throw new InvalidOperationException(error);
    }

    /// <summary>
    /// Both statistics methods are plain pass-throughs to the general question and attempt queries.
    /// </summary>
    public Task<List<AssessmentQuestion>> GetAssessmentStatisticsQuestionsAsync(Guid assessmentId) =>
        GetQuestionsByAssessmentAsync(assessmentId);

    public Task<List<AssessmentAttempt>> GetAssessmentStatisticsAttemptsAsync(Guid assessmentId) =>
        GetAssessmentAttemptsAsync(assessmentId);

    /// <summary>Saves an answer for an attempt; when the server is unreachable the answer is kept
    /// locally and queued as an upsert.</summary>
    /// <param name="answer">The answer text (multiple-choice option, or essay/short text).</param>
    /// <param name="isCorrect">Whether it's correct — multiple-choice only; null for essay (scored later by the teacher).</param>
    /// <param name="earnedScore">The points earned for this answer — multiple-choice only; null for essay.</param>
    public async Task<bool> SaveAnswerAsync(Guid attemptId, Guid questionId, string? answer, bool? isCorrect, double? earnedScore)
    {
        // Offline, the mirrored answer for the same attempt and question is looked up first.
        // Reusing its Id and CreatedAt means the queued upsert replaces that answer rather than
        // adding a second row for the question.
        if (!ServerReachable)
        {
            var existing = (await _offlineDb.GetMirrorRowsAsync<AssessmentAnswer>("assessment_answers"))
                .FirstOrDefault(a => a.AttemptId == attemptId && a.QuestionId == questionId);
            var answerId = existing?.Id ?? Guid.NewGuid();
            var now = DateTime.UtcNow;
            var local = new AssessmentAnswer
            {
                Id = answerId,
                AttemptId = attemptId,
                QuestionId = questionId,
                Answer = answer,
                IsCorrect = isCorrect,
                Score = earnedScore,
                CreatedAt = existing?.CreatedAt ?? now,
                UpdatedAt = now
            };
            // The queue receives the table, the operation and the full row. The callback writes
            // the same row into the local mirror under the answer's id.
            return await QueueWriteAsync("assessment_answers", "upsert", local,
                () => _offlineDb.SaveMirrorRowAsync("assessment_answers", answerId.ToString(), local));
        }

        try
        {
            // Online saving takes two requests: a select for an existing id, then a PATCH on that
            // id or a POST of a new row.
            await EnsureAuthenticatedAsync();

            // Check if answer already exists for this question and attempt
            var checkResponse = await _httpClient.GetAsync($"assessment_answers?attempt_id=eq.{attemptId}&question_id=eq.{questionId}&select=id");

            bool isUpdate = false;
            Guid answerId = Guid.NewGuid();

            // If the existence check itself fails, the save is treated as new and POSTed with a
            // freshly generated id.
            if (checkResponse.IsSuccessStatusCode)
            {
                var json = await checkResponse.Content.ReadAsStringAsync();
                var existing = JsonConvert.DeserializeObject<List<AssessmentAnswer>>(json);
                if (existing != null && existing.Any())
                {
                    isUpdate = true;
                    // If several rows match the attempt and question, the first returned id is the
                    // one updated.
                    answerId = existing.First().Id;
                }
            }

            var now = DateTime.UtcNow;
            var content = new StringContent(JsonConvert.SerializeObject(new
            {
                id = answerId,
                attempt_id = attemptId,
                question_id = questionId,
                answer,
                is_correct = isCorrect, // only set for multiple-choice questions
                score = earnedScore, // points earned
                created_at = now,
                updated_at = now
            }), System.Text.Encoding.UTF8, "application/json");

            HttpResponseMessage response;

            // Updates are filtered by the row id. Inserts send the client-generated id, so the new
            // row's id is known without reading the response.
            if (isUpdate)
            {
                response = await _httpClient.PatchAsync($"assessment_answers?id=eq.{answerId}", content);
            }
            else
            {
                response = await _httpClient.PostAsync("assessment_answers", content);
            }

            if (response.IsSuccessStatusCode)
            {
                Log.Debug("Saved answer for question {QuestionId}", questionId);
                return true;
            }

            // The error body is logged and false is returned. The answer is not queued, because
            // queueing happens only when the server is marked unreachable.
            var error = await response.Content.ReadAsStringAsync();
            Log.Warning("Failed to save answer: {StatusCode} {Error}", response.StatusCode, error);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving answer");
            return false;
        }
    }

    /// <summary>
    /// Submits an assessment attempt with the calculated score.
    /// </summary>
    public async Task<bool> SubmitAttemptAsync(Guid attemptId, double score, double totalScore)
    {
        // Offline, a partial "update" change is queued with status submitted and the scores. The
        // local callback applies the same values to the mirrored attempt, and returns without
        // changes when no mirrored attempt exists.
        if (!ServerReachable)
        {
            // The queued change and the local mirror each read DateTime.UtcNow separately, so
            // their timestamps can differ slightly.
            var change = new { id = attemptId, status = "submitted", score, total_score = totalScore, submitted_at = DateTime.UtcNow, updated_at = DateTime.UtcNow };
            return await QueueWriteAsync("assessment_attempts", "update", change, async () =>
            {
                var attempt = await _offlineDb.GetMirrorRowAsync<AssessmentAttempt>("assessment_attempts", attemptId.ToString());
                if (attempt == null) return;
                attempt.Status = "submitted";
                attempt.Score = score;
                attempt.TotalScore = totalScore;
                attempt.SubmittedAt = DateTime.UtcNow;
                attempt.UpdatedAt = DateTime.UtcNow;
                await _offlineDb.SaveMirrorRowAsync("assessment_attempts", attemptId.ToString(), attempt);
            });
        }

        try
        {
            await EnsureAuthenticatedAsync();

            // Only the status, scores and timestamps are sent. Answers are not part of this call;
            // they are saved separately through SaveAnswerAsync.
            var updateData = new
            {
                status = "submitted",
                score,
                total_score = totalScore,
                submitted_at = DateTime.UtcNow,
                updated_at = DateTime.UtcNow
            };

            var content = new System.Net.Http.StringContent(
                JsonConvert.SerializeObject(updateData),
                System.Text.Encoding.UTF8,
                "application/json");

            // The PATCH targets exactly one attempt through its id filter.
            var response = await _httpClient.PatchAsync(
                $"assessment_attempts?id=eq.{attemptId}",
                content);

            if (response.IsSuccessStatusCode)
            {
                Log.Information("Successfully submitted attempt {AttemptId} with score {Score}/{TotalScore}",
                    attemptId, score, totalScore);
                return true;
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                Log.Warning("Failed to submit attempt: {StatusCode} {Error}", response.StatusCode, error);
                return false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error submitting assessment attempt");
            return false;
        }
    }

    /// <summary>
    /// Gets all active assessments for a student's class.
    /// </summary>
    public async Task<List<Assessment>> GetActiveAssessmentsForStudentAsync(Guid studentId)
    {
        // This read checks IsOnline only and has no local fallback, so an offline student gets an
        // empty list.
        if (!IsOnline)
        {
            return new List<Assessment>();
        }

        try
        {
            await EnsureAuthenticatedAsync();

            // First, get the student's class
            var studentClass = await GetClassRoomByStudentIdAsync(studentId);

            // A student with no class gets an empty list and a warning, not an error.
            if (studentClass == null)
            {
                Log.Warning("Student {StudentId} is not assigned to any class", studentId);
                return new List<Assessment>();
            }

            // Get active assessments for this class
            var now = DateTime.UtcNow;
            // The server filters by class and is_active and embeds the teacher's profile through
            // the teacher_id relation. The time window is checked client-side below.
            var response = await _httpClient.GetAsync(
                $"assessments?class_room_id=eq.{studentClass.Id}&is_active=eq.true&select=*,teacher:profiles!teacher_id(*)");

            if (!response.IsSuccessStatusCode)
            {
                return new List<Assessment>();
            }

            var json = await response.Content.ReadAsStringAsync();
            var assessments = JsonConvert.DeserializeObject<List<Assessment>>(json) ?? new List<Assessment>();

            // Filter by time if StartsAt/EndsAt are set
            assessments = assessments.Where(a =>
            {
                // A missing StartsAt or EndsAt leaves that side open, and both bounds are
                // inclusive. With StartsAt 08:00 and EndsAt 10:00 UTC, both 08:00 and 10:00 pass
                // and 10:01 does not. ToUniversalTime treats an Unspecified kind as local time.
                var withinStart = !a.StartsAt.HasValue || a.StartsAt.Value.ToUniversalTime() <= now;
                var withinEnd = !a.EndsAt.HasValue || a.EndsAt.Value.ToUniversalTime() >= now;
                return withinStart && withinEnd;
            }).ToList();

            Log.Information("Found {Count} active assessments for student {StudentId}", assessments.Count, studentId);

            return assessments;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching active assessments for student");
            return new List<Assessment>();
        }
    }

    /// <summary>Assessments targeted at gurus (target_role='guru'), newest first, at most 50.
    /// They are not tied to any class_room.</summary>
    public async Task<List<Assessment>> GetOperatorAssessmentsForGuruAsync()
    {
        if (!IsOnline) return new List<Assessment>();
        try
        {
            await EnsureAuthenticatedAsync();
            // Returns the 50 newest guru-targeted assessments with the teacher profile, class name
            // and a question count embedded.
            var response = await _httpClient.GetAsync("assessments?target_role=eq.guru&order=created_at.desc&limit=50&select=*,teacher:profiles!teacher_id(*),class_rooms(name),assessment_questions(count)");
            if (!response.IsSuccessStatusCode)
            {
                var errorJson = await response.Content.ReadAsStringAsync();
                Log.Warning("Failed to fetch guru-target assessments: {StatusCode} {Error}", response.StatusCode, errorJson);
                return new List<Assessment>();
            }
            var json = await response.Content.ReadAsStringAsync();
            var assessments = JsonConvert.DeserializeObject<List<Assessment>>(json) ?? new List<Assessment>();
            Log.Information("Found {Count} guru-target assessments", assessments.Count);
            return assessments;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching guru-target assessments");
            return new List<Assessment>();
        }
    }

    /// <summary>Verifies a exam token against the assessment. Returns (ok, errorMessage).</summary>
    /// <param name="assessmentId">The assessment being taken.</param>
    public async Task<(bool Ok, string? Error)> VerifyAssessmentTokenAsync(Guid assessmentId, string token)
    {
        if (!IsOnline)
            return (false, "Tidak ada koneksi ke server.");

        try
        {
            await EnsureAuthenticatedAsync();

            // The p_-prefixed names are the RPC's argument names. The token is sent exactly as
            // given, unlike StartAssessmentAttemptAsync, which trims and uppercases it.
            var payload = JsonConvert.SerializeObject(new
            {
                p_assessment_id = assessmentId,
                p_token = token
            });

            var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync("rpc/verify_assessment_token", content);

            // A success status alone means the token is valid; the response body is not read.
            if (response.IsSuccessStatusCode)
                return (true, null);

            var errorContent = await response.Content.ReadAsStringAsync();
            // The server's message is returned for display, and the full error body is logged.
            var message = ExtractRpcErrorMessage(errorContent) ?? "Token tidak valid.";
            Log.Warning("Token verification failed for assessment {AssessmentId}: {Error}", assessmentId, errorContent);
            return (false, message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error verifying assessment token");
            return (false, "Gagal memverifikasi token.");
        }
    }

    /// <summary>Gets a student's attempt at an assessment (may be null).</summary>
    /// <param name="assessmentId">The assessment to check attempts for.</param>
    /// <param name="studentId">The student to check attempts for.</param>
    public async Task<AssessmentAttempt?> GetLatestAttemptAsync(Guid assessmentId, Guid studentId)
    {
        if (!IsOnline) return null;

        try
        {
            await EnsureAuthenticatedAsync();

            // Get the most recent attempt
            var response = await _httpClient.GetAsync($"assessment_attempts?assessment_id=eq.{assessmentId}&student_id=eq.{studentId}&order=started_at.desc&limit=1&select=*");

            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<AssessmentAttempt>>(json)?.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching latest attempt");
            return null;
        }
    }

    /// <summary>Starts an attempt via the start_assessment_attempt RPC; falls back to direct
    /// insert if the RPC is missing. Throws InvalidOperationException with the server's
    /// message on a rejection.</summary>
    /// <param name="totalScore">The assessment's total points.</param>
    public async Task<AssessmentAttempt?> StartAssessmentAttemptAsync(Guid assessmentId, Guid studentId, string? token, double totalScore)
    {
        if (!IsOnline) return null;

        try
        {
            await EnsureAuthenticatedAsync();

            // A blank token is sent as JSON null. Otherwise it is trimmed and uppercased, so "
            // ab12 " is sent as "AB12".
            var rpcBody = new System.Net.Http.StringContent(JsonConvert.SerializeObject(new
            {
                p_assessment_id = assessmentId,
                p_token = string.IsNullOrWhiteSpace(token) ? null : token.Trim().ToUpper()
            }), System.Text.Encoding.UTF8, "application/json");
            var rpcResponse = await _httpClient.PostAsync("rpc/start_assessment_attempt", rpcBody);
            // A success response whose body yields no attempt row, such as "[]", is not returned.
            // It falls through to the direct-insert fallback below.
            if (rpcResponse.IsSuccessStatusCode)
            {
                var rpcAttempt = ParseAttemptRow(await rpcResponse.Content.ReadAsStringAsync());
                if (rpcAttempt != null)
                {
                    Log.Information("Started attempt {AttemptId} via RPC for {StudentId}", rpcAttempt.Id, studentId);
                    return rpcAttempt;
                }
            }
            else
            {
                var errorContent = await rpcResponse.Content.ReadAsStringAsync();
                // Only an error showing the function does not exist leads to the fallback. Any
                // other error body is treated as a validation rejection and thrown with the
                // server's message.
                if (!IsMissingRpcError(errorContent)) // RPC exists — a real validation rejection
                {
                    var message = ExtractRpcErrorMessage(errorContent) ?? "Gagal memulai asesmen.";
                    Log.Warning("start_assessment_attempt rejected: {Error}", errorContent);
                    throw new InvalidOperationException(message);
                }
                Log.Warning("start_assessment_attempt RPC not available; falling back to direct insert");
            }

            // Fallback: direct insert
            var existing = await GetLatestAttemptAsync(assessmentId, studentId);
            if (existing != null) return existing;

            var attemptId = await CreateAttemptAsync(assessmentId, studentId, totalScore);
            if (attemptId == Guid.Empty) return null;
            // After a successful insert the row is read back, so the caller gets server values
            // rather than a locally built object.
            return await GetLatestAttemptAsync(assessmentId, studentId);
        }
        catch (InvalidOperationException)
        {
            // Rejections are rethrown here so the general catch below does not turn them into a
            // null result.
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error starting assessment attempt");
            return null;
        }
    }

    /// <summary>Submits answers + score in one server-side call via the submit_assessment_attempt
    /// RPC. Returns false when offline, on errors, or if the RPC isn't deployed so the caller can
    /// fall back. Throws on a server validation rejection.</summary>
    public async Task<bool> SubmitAssessmentAttemptRpcAsync(Guid attemptId, List<KeyValuePair<Guid, string?>> answers,
        double score, double totalScore, string submitReason)
    {
        if (!IsOnline) return false;
        try
        {
            await EnsureAuthenticatedAsync();
            // Each pair becomes an object with question_id and answer. A null answer is sent as
            // JSON null, so the server receives unanswered questions too.
            var body = new System.Net.Http.StringContent(JsonConvert.SerializeObject(new
            {
                p_attempt_id = attemptId,
                p_answers = answers.Select(a => new { question_id = a.Key, answer = a.Value }).ToList(),
                p_score = score,
                p_total_score = totalScore,
                p_submit_reason = submitReason
            }), System.Text.Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync("rpc/submit_assessment_attempt", body);
            if (response.IsSuccessStatusCode) return true;

            var errorContent = await response.Content.ReadAsStringAsync();
            // A missing function returns false and is not thrown, so it is treated like an
            // ordinary failure. Any other error body becomes an InvalidOperationException.
            if (IsMissingRpcError(errorContent)) // Migration not applied yet
            {
                Log.Warning("submit_assessment_attempt RPC not available; caller will fallback");
                return false;
            }
            var message = ExtractRpcErrorMessage(errorContent) ?? "Gagal mengirim jawaban.";
            Log.Warning("submit_assessment_attempt rejected: {Error}", errorContent);
            throw new InvalidOperationException(message);
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error submitting assessment attempt via RPC");
            return false;
        }
    }

    /// <summary>Null for an empty/not-found RPC result (an array or a bare object).</summary>
    private static AssessmentAttempt? ParseAttemptRow(string json)
    {
        // RPC results can arrive as an array or a single object. Whitespace is trimmed before
        // checking for '[', "[]" yields null, and the literal null deserializes to null.
        var trimmed = json.Trim();
        if (trimmed.StartsWith("["))
        {
            var arr = JsonConvert.DeserializeObject<List<AssessmentAttempt>>(trimmed);
            return arr?.FirstOrDefault();
        }
        return JsonConvert.DeserializeObject<AssessmentAttempt>(trimmed);
    }

    /// <summary>
    /// A function is considered missing if the body contains the PostgREST code PGRST202 or either
    /// phrase. The matching is case-sensitive.
    /// </summary>
    private static bool IsMissingRpcError(string errorBody) =>
        errorBody.Contains("PGRST202") || errorBody.Contains("could not find the function") || errorBody.Contains("schema cache");

    private static string? ExtractRpcErrorMessage(string errorBody)
    {
        try
        {
            // The body is read as a flat JSON object. Invalid JSON, a top-level array or a missing
            // "message" key all yield null, and parse exceptions are swallowed.
            var err = JsonConvert.DeserializeObject<Dictionary<string, object>>(errorBody);
            if (err != null && err.TryGetValue("message", out var m))
                return m?.ToString();
        }
        catch { }
        return null;
    }

    /// <summary>RPM collection periods, optionally active-only. Swallows most errors (logged,
    /// returns empty); a missing connection falls back to the last-synced cache.</summary>
    public async Task<List<RpmCollectionPeriod>> GetRpmPeriodsAsync(bool activeOnly = false)
    {
        // Unreachable servers use the last-synced local periods, with the same active-only filter
        // passed through.
        if (!ServerReachable)
            return await LoadRpmPeriodsLocalAsync(activeOnly);

        try
        {
            await EnsureAuthenticatedAsync();
            // The two queries differ only by the is_active filter. Both sort newest first and
            // embed the academic year and the creating profile.
            var filter = activeOnly ? "rpm_collection_periods?is_active=eq.true&order=created_at.desc&select=*,academic_year:academic_years(*),creator:profiles!created_by(*)"
                                    : "rpm_collection_periods?order=created_at.desc&select=*,academic_year:academic_years(*),creator:profiles!created_by(*)";
            var response = await _httpClient.GetAsync(filter);
            if (!response.IsSuccessStatusCode)
                return new List<RpmCollectionPeriod>();

            var json = await response.Content.ReadAsStringAsync();
            var periods = JsonConvert.DeserializeObject<List<RpmCollectionPeriod>>(json) ?? new List<RpmCollectionPeriod>();
            // Each fetched period is saved to the mirror under its id, one awaited write at a
            // time, so a later offline call can serve it.
            foreach (var p in periods)
                await _offlineDb.SaveMirrorRowAsync("rpm_collection_periods", p.Id.ToString(), p);
            Log.Information("Fetched {Count} RPM periods", periods.Count);
            return periods;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            return await LoadRpmPeriodsLocalAsync(activeOnly);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching RPM periods");
            return new List<RpmCollectionPeriod>();
        }
    }

    /// <summary>
    /// Inserts a new in-progress attempt directly, for a server without start_assessment_attempt.
    /// Returns Guid.Empty when the insert is refused.
    /// </summary>
    private async Task<Guid> CreateAttemptAsync(Guid assessmentId, Guid studentId, double totalScore)
    {
        // The row starts in_progress with score 0 and a client-generated id, so that id can be
        // returned without reading the response.
        var attempt = new
        {
            id = Guid.NewGuid(),
            assessment_id = assessmentId,
            student_id = studentId,
            status = "in_progress",
            score = 0,
            total_score = totalScore,
            started_at = DateTime.UtcNow
        };
        using var content = new StringContent(JsonConvert.SerializeObject(attempt), Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync("assessment_attempts", content);
        // On failure the server's response body is logged and Guid.Empty is returned, which
        // StartAssessmentAttemptAsync turns into null.
        if (response.IsSuccessStatusCode) return attempt.id;
        Log.Warning("Direct attempt insert failed: {Error}", await response.Content.ReadAsStringAsync());
        return Guid.Empty;
    }

    /// <summary>
    /// One assessment by id; while the server cannot be reached it comes from the local copy.
    /// </summary>
    public async Task<Assessment?> GetAssessmentByIdAsync(Guid assessmentId)
    {
        // Offline, all locally stored assessments are scanned for the id. Online, this method has
        // no try/catch, so request and deserialization exceptions reach the caller.
        if (!ServerReachable)
            return (await _offlineDb.GetAllAssessmentsLocalAsync()).FirstOrDefault(a => a.Id == assessmentId);
        await EnsureAuthenticatedAsync();
        using var response = await _httpClient.GetAsync($"assessments?id=eq.{assessmentId}&select=*&limit=1");
        if (!response.IsSuccessStatusCode) return null;
        // Filtering by id with limit=1 returns at most one row. Null means it was not found or the
        // request failed.
        return JsonConvert.DeserializeObject<List<Assessment>>(await response.Content.ReadAsStringAsync())?.FirstOrDefault();
    }
}
