/*
 * Adds question, assessment, calendar, reset-login and password operations to the service, each
 * talking to the REST endpoints through the shared HTTP client and the local offline database.
 * Most reads check ServerReachable and serve the local copy when it is false or when a connection
 * error is caught, and a successful server read writes its rows back to that copy. Writes made
 * while unreachable go through the local save plus queue helpers, so the server receives them on a
 * later sync. The remaining reads and RPC calls check IsOnline instead and give back an empty list
 * or an error message with no local fallback. Failures are logged and reported as empty results,
 * false or message strings rather than thrown.
 */
using SolleDex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Globalization;

namespace SolleDex.Services;

public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
{
    // ==================== QUESTIONS ====================

    public async Task<List<AssessmentQuestion>> GetAllQuestionsAsync()
    {
        // Offline gives an empty list, not the local cache, so callers cannot tell "no connection"
        // from "no questions".
        if (!IsOnline)
            return new List<AssessmentQuestion>();
        
        try
        {
            // Every question from every assessment is fetched, newest created first, with no
            // assessment filter.
            var response = await _httpClient.GetAsync($"assessment_questions?select=*&order=created_at.desc");
            if (!response.IsSuccessStatusCode)
                return new List<AssessmentQuestion>();
            
            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<AssessmentQuestion>>(json) ?? new List<AssessmentQuestion>();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error fetching all questions");
            return new List<AssessmentQuestion>();
        }
    }

    /// <summary>
    /// Questions come back in sort_order when read from the server; the local path returns whatever
    /// order the offline database gives.
    /// </summary>
    public async Task<List<AssessmentQuestion>> GetQuestionsByAssessmentAsync(Guid assessmentId)
    {
        // Local-first read when the server is unreachable: skip the network
        // round-trip so students answer the synced snapshot.
        if (!ServerReachable)
            return await _offlineDb.GetQuestionsByAssessmentLocalAsync(assessmentId);

        try
        {
            await EnsureAuthenticatedAsync();

            // Ascending sort_order is the order the questions are shown in, so SortOrder values
            // decide question numbering.
            var response = await _httpClient.GetAsync(
                $"assessment_questions?assessment_id=eq.{assessmentId}&select=*&order=sort_order.asc");
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                Serilog.Log.Warning("Failed to fetch questions for {AssessmentId}: {StatusCode} {Body}",
                    assessmentId, response.StatusCode, body);
                // A rejected request returns an empty list rather than the local cache; only
                // connection errors fall back to local data.
                return new List<AssessmentQuestion>();
            }

            var json = await response.Content.ReadAsStringAsync();
            var questions = JsonConvert.DeserializeObject<List<AssessmentQuestion>>(json) ?? new List<AssessmentQuestion>();

            // Cache each question so the assessment still works offline.
            foreach (var q in questions)
                await _offlineDb.SaveQuestionLocalAsync(q, isSynced: true);

            return questions;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Serilog.Log.Warning("Connection lost while fetching questions for {AssessmentId}; using local cache", assessmentId);
            // The local cache holds whatever the last successful fetch stored, so questions edited
            // on the server since then are not seen.
            return await _offlineDb.GetQuestionsByAssessmentLocalAsync(assessmentId);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error fetching questions for assessment {AssessmentId}", assessmentId);
            return new List<AssessmentQuestion>();
        }
    }

    /// <summary>
    /// An Empty Id marks a new question, which is inserted with POST; any other Id is updated with
    /// PATCH.
    /// </summary>
    public async Task<bool> SaveQuestionAsync(AssessmentQuestion question)
    {
        if (!ServerReachable)
            return await SaveQuestionOfflineAsync(question);

        try
        {
            await EnsureAuthenticatedAsync();
            
            // isNew is captured before the Id is replaced below, so the branch choice and the
            // rollback on failure both refer to the question's state on entry.
            var isNew = question.Id == Guid.Empty;
            
            // Build payload with explicit snake_case property names matching DB columns
            var payload = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["id"] = question.Id,
                ["assessment_id"] = question.AssessmentId,
                ["question"] = question.Question,
                ["question_type"] = question.QuestionType,
                ["option_a"] = question.OptionA,
                ["option_b"] = question.OptionB,
                ["option_c"] = question.OptionC,
                ["option_d"] = question.OptionD,
                ["option_a_image"] = question.OptionAImage,
                ["option_b_image"] = question.OptionBImage,
                ["option_c_image"] = question.OptionCImage,
                ["option_d_image"] = question.OptionDImage,
                ["correct_answer"] = question.CorrectAnswer,
                ["correct_answers"] = question.CorrectAnswers,
                ["pairs"] = question.Pairs,
                ["statements"] = question.Statements,
                ["score"] = question.Score,
                ["sort_order"] = question.SortOrder,
                ["image_url"] = question.ImageUrl,
                ["custom_instruction"] = question.CustomInstruction,
                ["stimulus_id"] = question.StimulusId,
                ["updated_at"] = DateTime.UtcNow
            };
            
            // For new questions, include created_at
            if (isNew)
            {
                // The payload dictionary was built with the old Empty Id, so both the question and
                // the payload entry are overwritten with the new value.
                question.Id = Guid.NewGuid();
                question.CreatedAt = DateTime.UtcNow;
                payload["id"] = question.Id;
                payload["created_at"] = question.CreatedAt;
            }
            
            var content = new StringContent(
                JsonConvert.SerializeObject(payload),
                System.Text.Encoding.UTF8,
                "application/json");

            HttpResponseMessage response;
            // POST inserts the new row; PATCH matches on the id filter in the URL, so an update
            // never creates a row.
            if (isNew)
            {
                response = await _httpClient.PostAsync("assessment_questions", content);
            }
            else
            {
                response = await _httpClient.PatchAsync($"assessment_questions?id=eq.{question.Id}", content);
            }

            if (response.IsSuccessStatusCode)
            {
                // The local copy is written only after the server accepts the change and is
                // flagged synced so the offline queue does not send it again.
                question.UpdatedAt = DateTime.UtcNow;
                await _offlineDb.SaveQuestionLocalAsync(question, isSynced: true);
                Serilog.Log.Information("Successfully saved question {QuestionId}", question.Id);
                return true;
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                Serilog.Log.Warning("Failed to save question {QuestionId}: {StatusCode} {Error}", question.Id, response.StatusCode, error);
                // Resetting the Id to Empty keeps a retry on the insert path; without it a second
                // save would PATCH a row that was never created.
                if (isNew)
                    question.Id = Guid.Empty;
                return false;
            }
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Serilog.Log.Warning("Connection lost while saving question {QuestionId}; queuing offline", question.Id);
            // The question may already carry a fresh Id here, which the offline save keeps, so the
            // queued upsert uses the same Id the server request did.
            return await SaveQuestionOfflineAsync(question);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error saving question {QuestionId}", question.Id);
            return false;
        }
    }

    private async Task<bool> SaveQuestionOfflineAsync(AssessmentQuestion question)
    {
        try
        {
            // A new Id and creation time are assigned before queueing so the local row and the
            // queued upsert name the same record.
            if (question.Id == Guid.Empty)
            {
                question.Id = Guid.NewGuid();
                question.CreatedAt = DateTime.UtcNow;
            }
            question.UpdatedAt = DateTime.UtcNow;
            await _offlineDb.SaveQuestionLocalAsync(question, isSynced: false);
            // The local save runs first; if enqueueing then throws, the unsynced local row stays
            // while the method returns false.
            await _offlineDb.EnqueueAsync("assessment_questions", "upsert", question);
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Serilog.Log.Error(ex, "Offline question save failed");
            return false;
        }
    }

    public async Task<bool> DeleteQuestionAsync(Guid questionId)
    {
        // The helper receives the local delete as a callback along with the queued delete for the
        // assessment_questions table.
        if (!ServerReachable)
            return await QueueDeleteAsync("assessment_questions", questionId,
                () => _offlineDb.DeleteQuestionLocalAsync(questionId));

        try
        {
            var response = await _httpClient.DeleteAsync($"assessment_questions?id=eq.{questionId}");
            if (response.IsSuccessStatusCode)
            {
                // The local row is removed only after the server confirms the delete, so a refused
                // delete leaves both copies.
                await _offlineDb.DeleteQuestionLocalAsync(questionId);
                Serilog.Log.Information("Successfully deleted question {QuestionId}", questionId);
                return true;
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                Serilog.Log.Warning("Failed to delete question {QuestionId}: {StatusCode} {Error}", questionId, response.StatusCode, error);
                return false;
            }
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Serilog.Log.Warning("Connection lost while deleting question {QuestionId}; queuing offline", questionId);
            return await QueueDeleteAsync("assessment_questions", questionId,
                () => _offlineDb.DeleteQuestionLocalAsync(questionId));
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error deleting question {QuestionId}", questionId);
            return false;
        }
    }

    // ==================== ASSESSMENTS ====================
    
    public async Task<List<Assessment>> GetAllAssessmentsAsync()
    {
        // Local-first read when the server is unreachable: skip the network round-trip.
        if (!ServerReachable)
            return await _offlineDb.GetAllAssessmentsLocalAsync();

        try
        {
            await EnsureAuthenticatedAsync();

            // Each assessment is returned with its teacher profile, embedded through teacher_id,
            // and its class rooms, newest created first.
            var response = await _httpClient.GetAsync("assessments?select=*,teacher:profiles!teacher_id(*),class_rooms(*)&order=created_at.desc");
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                Serilog.Log.Warning("GetAllAssessmentsAsync failed {StatusCode}: {Error}; using local cache",
                    response.StatusCode, body);
                // LastError records the HTTP status and body while the caller still receives the
                // cached list, so a non-null LastError is the only sign the data may be stale.
                LastError = $"HTTP {(int)response.StatusCode}: {body}";
                return await _offlineDb.GetAllAssessmentsLocalAsync();
            }
            // Cleared as soon as the server answers so an earlier failure message does not linger
            // after a good fetch.
            LastError = null; // server answered
            var json = await response.Content.ReadAsStringAsync();
            var assessments = JsonConvert.DeserializeObject<List<Assessment>>(json) ?? new List<Assessment>();

            // Cache a snapshot of the fetched assessments locally in the background.
			var snapshot = assessments.ToArray();
			// The method returns without waiting for caching; each assessment has its own try so
			// one failing save does not stop the rest.
			CacheLocal(async () =>
			{
				foreach (var a in snapshot) {
					try {
						await _offlineDb.SaveAssessmentLocalAsync(a, isSynced: true).ConfigureAwait(false);
					} catch (Exception cacheError) {
						Serilog.Log.Warning(cacheError, "Failed to cache assessment {AssessmentId} locally", a.Id);
					}
				}
			});

            return assessments;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Serilog.Log.Warning("Connection lost while fetching all assessments; using local cache");
            return await _offlineDb.GetAllAssessmentsLocalAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error fetching all assessments");
            // Errors other than connection loss return an empty list, not the cache, so a parsing
            // failure shows no assessments.
            return new List<Assessment>();
        }
    }
    
    public async Task<List<AssessmentAttempt>> GetAssessmentAttemptsAsync(Guid assessmentId)
    {
        // Attempts are read only from the server; with no connection the list is empty.
        if (!IsOnline)
            return new List<AssessmentAttempt>();

        try
        {
            // Each attempt carries its student profile, embedded through student_id, newest
            // started first.
            var response = await _httpClient.GetAsync(
                $"assessment_attempts?assessment_id=eq.{assessmentId}&select=*,student:profiles!student_id(*)&order=started_at.desc");
            if (!response.IsSuccessStatusCode)
                return new List<AssessmentAttempt>();

            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<AssessmentAttempt>>(json)
                   ?? new List<AssessmentAttempt>();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error fetching assessment attempts for {AssessmentId}", assessmentId);
            return new List<AssessmentAttempt>();
        }
    }

    /// <summary>Teacher generates a random token for an assessment via server RPC.</summary>
    public async Task<(string? Token, DateTime? TokenUpdatedAt, string? Error)> GenerateAssessmentTokenAsync(Guid assessmentId)
    {
        // The token is made by the server RPC, so there is nothing to fall back to offline.
        if (!IsOnline)
            return (null, null, "Tidak ada koneksi ke server.");

        try
        {
            await EnsureAuthenticatedAsync();

            var payload = new { assessment_id = assessmentId };
            var content = new StringContent(
                JsonConvert.SerializeObject(payload),
                System.Text.Encoding.UTF8,
                "application/json");

            var response = await _httpClient.PostAsync("rpc/generate_assessment_token", content);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return (null, null, ExtractRpcErrorMessage(json) ?? "Gagal membuat token.");

            // The body is read as one JSON object; a body of another shape throws and ends in the
            // generic message below.
            var obj = JObject.Parse(json);
            DateTime? updatedAt = null;
            var tokenAt = obj["token_updated_at"];
            // Newtonsoft may already have read an ISO timestamp as a Date token; a value without a
            // zone is taken as UTC, and one with a zone is converted, so a +07:00 value moves
            // seven hours back.
            if (tokenAt?.Type == JTokenType.Date)
            {
                var at = (DateTime)tokenAt;
                updatedAt = at.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(at, DateTimeKind.Utc) : at.ToUniversalTime();
            }
            else if (DateTime.TryParse(tokenAt?.ToString(), CultureInfo.InvariantCulture,
                         DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsedAt))
            {
                // When the value arrives as a plain string it is parsed assuming UTC; a missing or
                // unreadable value leaves updatedAt null while the token is still returned.
                updatedAt = DateTime.SpecifyKind(parsedAt, DateTimeKind.Utc);
            }

            // A response with no token field yields a null token together with a null error.
            return (obj["token"]?.ToString(), updatedAt, null);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error generating assessment token");
            return (null, null, "Gagal membuat token.");
        }
    }

    /// <summary>Publish a single student's score from the review page. Returns null on success, otherwise an error message.</summary>
    public async Task<string?> ReleaseAssessmentResultAsync(Guid attemptId)
    {
        // Null means the result was released; any string returned is a message meant for display.
        if (!IsOnline)
            return "Tidak ada koneksi ke server.";

        try
        {
            await EnsureAuthenticatedAsync();

            var content = new StringContent(
                JsonConvert.SerializeObject(new { attempt_id = attemptId }),
                System.Text.Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync("rpc/release_assessment_result", content);
            if (response.IsSuccessStatusCode)
                return null;

            var body = await response.Content.ReadAsStringAsync();
            // The RPC's own message is shown when it can be extracted, otherwise the fixed
            // fallback text.
            return ExtractRpcErrorMessage(body) ?? "Gagal merilis nilai.";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error releasing assessment result");
            return "Gagal merilis nilai.";
        }
    }

    /// <summary>Teacher-only reset of a submitted attempt via server RPC. Returns null on success, otherwise an error message.</summary>
    public async Task<string?> ResetAssessmentAttemptAsync(Guid attemptId)
    {
        if (!IsOnline)
            return "Tidak ada koneksi ke server.";

        try
        {
            await EnsureAuthenticatedAsync();

            var payload = new { attempt_id = attemptId };
            var content = new StringContent(
                JsonConvert.SerializeObject(payload),
                System.Text.Encoding.UTF8,
                "application/json");

            // The server RPC decides whether the caller may reset the attempt; a refusal comes
            // back as an error body whose message is returned.
            var response = await _httpClient.PostAsync("rpc/reset_assessment_attempt_for_teacher", content);
            if (response.IsSuccessStatusCode)
                return null;

            var body = await response.Content.ReadAsStringAsync();
            return ExtractRpcErrorMessage(body) ?? "Gagal mereset asesmen.";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error resetting assessment attempt");
            return "Gagal mereset asesmen.";
        }
    }

    public async Task<bool> UpdateAssessmentAsync(Assessment assessment)
    {
        // Updating goes through the same save path as creating, so the rules in
        // SaveAssessmentAsync apply to both.
        return await SaveAssessmentAsync(assessment);
    }

    // ==================== CALENDAR EVENTS (Cross-device sync, last-write-wins) ====================
    public async Task<List<CalendarEvent>> GetCalendarEventsAsync(DateTime startDate, DateTime endDate)
    {
        // Local-first read when the server is unreachable: serve the local mirror.
        if (!ServerReachable)
            return (await _offlineDb.GetMirrorRowsAsync<CalendarEvent>("calendar_events"))
                .Where(e => e.EventDate.Date <= endDate.Date
                            && ((e.EndDate ?? e.EventDate).Date >= startDate.Date))
                .OrderBy(e => e.EventDate)
                .ToList();

        // The local filter above keeps the same overlap rule as this server query, so offline and
        // online reads return the same events for a range.
        try
        {
            await EnsureAuthenticatedAsync();

            // Only the date part is sent, so the time of day in startDate and endDate has no
            // effect, matching the .Date comparisons of the local path.
            var startStr = startDate.ToString("yyyy-MM-dd");
            var endStr = endDate.ToString("yyyy-MM-dd");

            // Range overlap on [event_date, end_date ?? event_date]:
            //   event_date LE endStr   AND   COALESCE(end_date, event_date) GE startStr
            // The `or=` clause handles NULL end_date (single-day) for legacy rows.
            var url =
                $"calendar_events?event_date=lte.{endStr}" +
                $"&or=(end_date.gte.{startStr},and(end_date.is.null,event_date.gte.{startStr}))" +
                $"&select=*&order=event_date.asc";

            var response = await _httpClient.GetAsync(url);
            // A rejected request returns an empty list rather than the mirror; only connection
            // errors use local rows.
            if (!response.IsSuccessStatusCode) return new();

            var json = await response.Content.ReadAsStringAsync();
            var events = JsonConvert.DeserializeObject<List<CalendarEvent>>(json) ?? new();
            // Each fetched event is written to the mirror by its Id, so the offline read sees the
            // latest server copy of every event in this range.
            foreach (var e in events)
                await _offlineDb.SaveMirrorRowAsync("calendar_events", e.Id.ToString(), e);
            return events;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            return (await _offlineDb.GetMirrorRowsAsync<CalendarEvent>("calendar_events"))
                .Where(e => e.EventDate.Date <= endDate.Date
                            && ((e.EndDate ?? e.EventDate).Date >= startDate.Date))
                .OrderBy(e => e.EventDate)
                .ToList();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error fetching calendar events");
            return new();
        }
    }

    public async Task<bool> SaveCalendarEventAsync(CalendarEvent calendarEvent)
    {
        // Id and timestamps are set before choosing a path, so the queued write and the server
        // request carry identical values.
        if (calendarEvent.Id == Guid.Empty) calendarEvent.Id = Guid.NewGuid();
        calendarEvent.UpdatedAt = DateTime.UtcNow;
        // A new event gets a creation time equal to its first update time.
        if (calendarEvent.CreatedAt == default) calendarEvent.CreatedAt = calendarEvent.UpdatedAt;
        if (!ServerReachable)
        {
            // The queued upsert is paired with a mirror write so the event is visible locally
            // before it reaches the server.
            return await QueueWriteAsync("calendar_events", "upsert", calendarEvent,
                () => _offlineDb.SaveMirrorRowAsync("calendar_events", calendarEvent.Id.ToString(), calendarEvent));
        }

        try
        {
            // The event is serialized with the offline database's column-only settings so only its
            // column values are sent.
            var content = new StringContent(JsonConvert.SerializeObject(calendarEvent, OfflineDatabaseService.ColumnOnlySettings), System.Text.Encoding.UTF8, "application/json");
            // ON CONFLICT (id) — last-write-wins.
            using var request = new HttpRequestMessage(HttpMethod.Post, "calendar_events?on_conflict=id") { Content = content };
            // With on_conflict=id this header turns the insert into an upsert, so saving an
            // existing event replaces it and the last save wins.
            request.Headers.TryAddWithoutValidation("Prefer", "resolution=merge-duplicates");
            var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                Serilog.Log.Information("Successfully saved calendar event {EventId}", calendarEvent.Id);
                return true;
            }
            var error = await response.Content.ReadAsStringAsync();
            Serilog.Log.Warning("Failed to save calendar event {EventId}: {StatusCode} {Error}", calendarEvent.Id, response.StatusCode, error);
            return false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error saving calendar event {EventId}", calendarEvent.Id);
            return false;
        }
    }

    public async Task<bool> DeleteCalendarEventAsync(Guid eventId)
    {
        // Offline deletion queues a delete carrying only the id and removes the mirror row right
        // away.
        if (!ServerReachable)
            return await QueueWriteAsync("calendar_events", "delete", new { id = eventId },
                () => _offlineDb.DeleteMirrorRowAsync("calendar_events", eventId.ToString()));

        try
        {
            var response = await _httpClient.DeleteAsync($"calendar_events?id=eq.{eventId}");
            if (response.IsSuccessStatusCode)
            {
                Serilog.Log.Information("Successfully deleted calendar event {EventId}", eventId);
                return true;
            }
            var error = await response.Content.ReadAsStringAsync();
            Serilog.Log.Warning("Failed to delete calendar event {EventId}: {StatusCode} {Error}", eventId, response.StatusCode, error);
            return false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error deleting calendar event {EventId}", eventId);
            return false;
        }
    }

    // ==================== RESET LOGIN REQUESTS ====================

    /// <summary>Get pending reset login requests. If teacherId is null, gets all requests for admins.</summary>
    public async Task<List<ResetLoginRequest>> GetPendingResetLoginRequestsAsync(Guid? teacherId = null)
    {
        if (!IsOnline)
            return new List<ResetLoginRequest>();

        try
        {
            await EnsureAuthenticatedAsync();

            // With no teacherId the filter is omitted and every pending request is returned, which
            // is the admin view.
            var teacherFilter = teacherId.HasValue ? $"&teacher_id=eq.{teacherId.Value}" : string.Empty;
            // Each request embeds its assessment and both the student and teacher profiles, newest
            // requested first.
            var query = $"assessment_reset_login_requests?status=eq.pending{teacherFilter}" +
                $"&select=*,assessment:assessments(*),student:profiles!student_id(*),teacher:profiles!teacher_id(*)" +
                $"&order=requested_at.desc";

            var response = await _httpClient.GetAsync(query);
            if (!response.IsSuccessStatusCode)
            {
                var status = response.StatusCode;
                var body = await response.Content.ReadAsStringAsync();
                Serilog.Log.Warning("Reset query failed: {StatusCode} {Body}", status, body);
                return new List<ResetLoginRequest>();
            }

            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<ResetLoginRequest>>(json) ?? new List<ResetLoginRequest>();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error fetching pending reset login requests");
            return new List<ResetLoginRequest>();
        }
    }

    /// <summary>Approve a reset login request</summary>
    public async Task<bool> ApproveResetLoginRequestAsync(Guid requestId)
    {
        // The queued update carries the id in its payload, while the online call below puts it in
        // the URL filter.
        if (!ServerReachable)
            return await QueueWriteAsync("assessment_reset_login_requests", "update",
                new { id = requestId, status = "approved", reviewed_at = DateTime.UtcNow, reviewed_by = CurrentUser?.Id });

        try
        {
            await EnsureAuthenticatedAsync();

            // Only status and review fields are patched; the request's other columns are left as
            // they are.
            var payload = new 
            { 
                status = "approved",
                reviewed_at = DateTime.UtcNow,
                reviewed_by = CurrentUser?.Id
            };

            var content = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");
            var response = await _httpClient.PatchAsync($"assessment_reset_login_requests?id=eq.{requestId}", content);

            if (response.IsSuccessStatusCode)
            {
                Serilog.Log.Information("Approved reset login request {RequestId}", requestId);
                return true;
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                Serilog.Log.Warning("Failed to approve reset login request {RequestId}: {StatusCode} {Error}", requestId, response.StatusCode, error);
                return false;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error approving reset login request {RequestId}", requestId);
            return false;
        }
    }

    /// <summary>Reject a reset login request</summary>
    public async Task<bool> RejectResetLoginRequestAsync(Guid requestId)
    {
        if (!ServerReachable)
            return await QueueWriteAsync("assessment_reset_login_requests", "update",
                new { id = requestId, status = "rejected", reviewed_at = DateTime.UtcNow, reviewed_by = CurrentUser?.Id });

        try
        {
            await EnsureAuthenticatedAsync();

            var payload = new 
            { 
                status = "rejected",
                reviewed_at = DateTime.UtcNow,
                reviewed_by = CurrentUser?.Id
            };

            var content = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");
            var response = await _httpClient.PatchAsync($"assessment_reset_login_requests?id=eq.{requestId}", content);

            if (response.IsSuccessStatusCode)
            {
                Serilog.Log.Information("Rejected reset login request {RequestId}", requestId);
                return true;
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                Serilog.Log.Warning("Failed to reject reset login request {RequestId}: {StatusCode} {Error}", requestId, response.StatusCode, error);
                return false;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error rejecting reset login request {RequestId}", requestId);
            return false;
        }
    }

    public async Task<(bool Success, string? Error)> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        // Both auth calls are built from _supabaseUrl as absolute URLs, so an empty value ends the
        // method before any request.
        if (!IsOnline || string.IsNullOrEmpty(_supabaseUrl))
            return (false, "Tidak terhubung ke server.");

        try
        {
            // The current password is checked first by signing in with it; the change is refused
            // when that sign-in fails.
            using var verifyRequest = new HttpRequestMessage(HttpMethod.Post, $"{_supabaseUrl}/auth/v1/token?grant_type=password");
            verifyRequest.Content = new StringContent(
                JsonConvert.SerializeObject(new { email = _currentUserEmail, password = currentPassword }),
                System.Text.Encoding.UTF8,
                "application/json");
            verifyRequest.Headers.Add("apikey", _supabaseKey);
            // Only the status of this sign-in is used; the tokens in its response are not read, so
            // the session in use is not changed by the check.
            using var verifyResponse = await _authHttp.SendAsync(verifyRequest);
            if (!verifyResponse.IsSuccessStatusCode)
                return (false, "Password lama salah.");

            // Update the password
            var updateUrl = $"{_supabaseUrl}/auth/v1/user";
            var updatePayload = new { password = newPassword };
            var updateContent = new StringContent(
                JsonConvert.SerializeObject(updatePayload),
                System.Text.Encoding.UTF8,
                "application/json");

            using var updateRequest = new HttpRequestMessage(HttpMethod.Put, updateUrl);
            updateRequest.Content = updateContent;
            updateRequest.Headers.Add("apikey", _supabaseKey);
            // The update authenticates with the current session's access token, so it applies to
            // whoever is signed in now.
            updateRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);

            var updateResponse = await _httpClient.SendAsync(updateRequest);
            var updateBody = await updateResponse.Content.ReadAsStringAsync();

            if (!updateResponse.IsSuccessStatusCode)
            {
                // Try to extract a readable message
                return (false, ExtractGoTrueError(updateBody) ?? "Gagal mengubah password. Password lama mungkin salah.");
            }

            Serilog.Log.Information("Password changed successfully for user {UserId}", CurrentUser?.Id);
            return (true, null);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error changing password");
            // Exception messages are passed through to the caller prefixed with "Error:".
            return (false, $"Error: {ex.Message}");
        }
    }
}
