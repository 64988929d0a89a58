/*
 * Creates, updates, deletes and reads RPM collection periods and teacher submissions, against a
 * PostgREST-style HTTP API with a local SQLite mirror behind it. Most write methods first check
 * ServerReachable: when it is false they pass QueueWriteAsync a target, an operation name and a
 * payload, along with a callback that makes the same change to the mirror, and then report the
 * local result. When the server is reachable they call EnsureAuthenticatedAsync, send the HTTP
 * request, and on success keep the mirror in step. The two submission readers fall back to
 * filtering mirror rows on connection errors. Deletes remove the database row first, then the
 * mirror rows, and then make a best-effort attempt to remove the stored files.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolleDex.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace SolleDex.Services
{
    public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
    {
        /// <summary>
        /// Reads every mirrored period row and sorts the rows newest CreatedAt first. The rows are
        /// filtered to active periods only when activeOnly is true.
        /// </summary>
        private async Task<List<RpmCollectionPeriod>> LoadRpmPeriodsLocalAsync(bool activeOnly)
        {
            var periods = await _offlineDb.GetMirrorRowsAsync<RpmCollectionPeriod>("rpm_collection_periods");
            // When activeOnly is false the predicate is true for every row, so inactive periods
            // are kept.
            return periods.Where(p => !activeOnly || p.IsActive).OrderByDescending(p => p.CreatedAt).ToList();
        }

        #region RPM (Rencana Pembelajaran Mendalam) Collection Operations

        /// <summary>
        /// Create a new RPM collection period.
        /// </summary>
        public async Task<RpmCollectionPeriod?> CreateRpmPeriodAsync(RpmPeriodFormModel formModel)
        {
            // Offline path: the period is built on the client, queued for later replay, and
            // returned straight away.
            if (!ServerReachable)
            {
                // A school id is required even offline, because the row needs SchoolId. Both a
                // null and an empty result stop here, with a user-facing message in LastError.
                var schoolId = await GetCurrentUserSchoolIdAsync();
                if (schoolId == null || schoolId == Guid.Empty)
                {
                    LastError = "Tidak dapat menentukan sekolah tanpa koneksi.";
                    return null;
                }

                // The Id is generated here, so the queued upsert and the mirror row share the same
                // key. CreatedBy becomes Guid.Empty when there is no current user.
                var local = new RpmCollectionPeriod
                {
                    Id = Guid.NewGuid(),
                    SchoolId = schoolId.Value,
                    Title = formModel.Title,
                    Description = formModel.Description,
                    Deadline = formModel.Deadline,
                    AcademicYearId = formModel.AcademicYearId,
                    CreatedBy = CurrentUser?.Id ?? Guid.Empty,
                    IsActive = formModel.IsActive,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                // The callback saves the mirror row under the same id as the queued payload. The
                // bool that QueueWriteAsync returns is not checked, and the local row is returned
                // after the await.
                await QueueWriteAsync("rpm_collection_periods", "upsert", local,
                    () => _offlineDb.SaveMirrorRowAsync("rpm_collection_periods", local.Id.ToString(), local));
                return local;
            }

            try
            {
                // Authentication is checked before the school lookup and the request, so both run
                // with a current session.
                await EnsureAuthenticatedAsync();

                var schoolId = await GetCurrentUserSchoolIdAsync();
                if (schoolId == Guid.Empty)
                {
                    Log.Warning("Cannot create RPM period: user not associated with school");
                    return null;
                }

                // The snake_case member names are the column names. No id or timestamps are sent,
                // so the row that comes back holds whatever the database assigns to them.
                var data = new
                {
                    school_id = schoolId,
                    title = formModel.Title,
                    description = formModel.Description,
                    deadline = formModel.Deadline,
                    academic_year_id = formModel.AcademicYearId,
                    created_by = CurrentUser?.Id ?? Guid.Empty,
                    is_active = formModel.IsActive
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(data),
                    Encoding.UTF8,
                    "application/json");

                // PostgREST returns the inserted row, as a one-element array, only when asked with
                // return=representation; select=* picks its columns.
                using var request = new HttpRequestMessage(HttpMethod.Post, "rpm_collection_periods?select=*") { Content = content };
                // Prefer is not a typed header on HttpRequestHeaders, so it is added without
                // validation. Without return=representation the response body would be empty and
                // the method would return null even after a successful insert.
                request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
                var response = await _httpClient.SendAsync(request);

                // An HTTP failure is logged with the server's body and returns null. LastError is
                // not set on this path.
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    Log.Warning("Failed to create RPM period: {Error}", error);
                    return null;
                }

                var responseJson = await response.Content.ReadAsStringAsync();
                // The body is a JSON array even for a single insert, so it is read as a list.
                var periods = JsonConvert.DeserializeObject<List<RpmCollectionPeriod>>(responseJson);

                Log.Information("Created RPM period: {Title}", formModel.Title);
                // A null result from deserialization, or an empty array, gives null. Otherwise the
                // caller gets the first inserted row.
                return periods?.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Every exception, connection errors included, ends in null here. Nothing is
                // queued on this path.
                Log.Error(ex, "Error creating RPM period");
                return null;
            }
        }

        /// <summary>
        /// Update an existing RPM collection period.
        /// </summary>
        public async Task<bool> UpdateRpmPeriodAsync(Guid periodId, RpmPeriodFormModel formModel)
        {
            // Offline path: the queued change carries the id so the replay can target the row. The
            // callback makes the same edit to the mirror.
            if (!ServerReachable)
            {
                var change = new
                {
                    id = periodId,
                    title = formModel.Title,
                    description = formModel.Description,
                    deadline = formModel.Deadline,
                    academic_year_id = formModel.AcademicYearId,
                    is_active = formModel.IsActive,
                    updated_at = DateTime.UtcNow
                };
                // The method's result is QueueWriteAsync's own bool.
                return await QueueWriteAsync("rpm_collection_periods", "update", change,
                    async () =>
                    {
                        var row = await _offlineDb.GetMirrorRowAsync<RpmCollectionPeriod>("rpm_collection_periods", periodId.ToString());
                        // A period that is missing from the mirror is skipped silently, but the
                        // queued change has already been handed to QueueWriteAsync.
                        if (row == null) return;
                        row.Title = formModel.Title; row.Description = formModel.Description;
                        row.Deadline = formModel.Deadline; row.AcademicYearId = formModel.AcademicYearId;
                        row.IsActive = formModel.IsActive; row.UpdatedAt = DateTime.UtcNow;
                        await _offlineDb.SaveMirrorRowAsync("rpm_collection_periods", periodId.ToString(), row);
                    });
            }
            try
            {
                await EnsureAuthenticatedAsync();

                // Only the editable fields and updated_at are sent; school_id and created_by are
                // left as they are. The id goes in the URL filter, not in the body.
                var data = new
                {
                    title = formModel.Title,
                    description = formModel.Description,
                    deadline = formModel.Deadline,
                    academic_year_id = formModel.AcademicYearId,
                    is_active = formModel.IsActive,
                    updated_at = DateTime.UtcNow
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(data),
                    Encoding.UTF8,
                    "application/json");

                // The id=eq filter picks the row. PostgREST answers a PATCH with success even when
                // no row matches, so true does not prove that a row changed.
                var response = await _httpClient.PatchAsync(
                    $"rpm_collection_periods?id=eq.{periodId}",
                    content);

                if (response.IsSuccessStatusCode)
                {
                    Log.Information("Updated RPM period {PeriodId}", periodId);
                    return true;
                }

                var error = await response.Content.ReadAsStringAsync();
                Log.Warning("Failed to update RPM period: {Error}", error);
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating RPM period");
                return false;
            }
        }

        /// <summary>
        /// Delete an RPM collection period.
        /// </summary>
        public async Task<bool> DeleteRpmPeriodAsync(Guid periodId)
        {
            // LastError is cleared first, so a caller only ever sees a message from this call.
            LastError = null;
            // An empty id is rejected before any queue, network or mirror work.
            if (periodId == Guid.Empty)
            {
                LastError = "Periode tidak dipilih.";
                return false;
            }

            if (!ServerReachable)
            {
                // Offline, the delete is queued as an RPC call with its p_period_id argument. The
                // mirror callback removes only the period row: mirrored submissions for the period
                // stay, and no files are removed.
                return await QueueWriteAsync(
                    "rpc/delete_rpm_period",
                    "rpc",
                    new { p_period_id = periodId },
                    () => _offlineDb.DeleteMirrorRowAsync("rpm_collection_periods", periodId.ToString()));
            }

            try
            {
                await EnsureAuthenticatedAsync();

                // Collect submissions BEFORE the cascading delete so their files can be removed.
                var submissionResponse = await _httpClient.GetAsync(
                    $"rpm_submissions?period_id=eq.{periodId}&select=id,file_url");
                // These lists hold the submission ids, used for mirror cleanup, and the file
                // paths, used for storage cleanup, once the server delete succeeds.
                var submissionIds = new List<string>();
                var fileUrls = new List<string>();
                // If this lookup fails, both lists stay empty and the delete still goes ahead. The
                // submissions' mirror rows and files are then left in place.
                if (submissionResponse.IsSuccessStatusCode)
                {
                    var submissionJson = await submissionResponse.Content.ReadAsStringAsync();
                    // A blank body is treated as an empty array, so JArray.Parse does not throw on
                    // it.
                    foreach (var item in JArray.Parse(string.IsNullOrWhiteSpace(submissionJson) ? "[]" : submissionJson))
                    {
                        // The id and the file_url are collected separately. A row with an id but
                        // no file_url adds only its id, so the two lists can differ in length.
                        var id = item["id"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(id)) submissionIds.Add(id);
                        var fileUrl = item["file_url"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(fileUrl)) fileUrls.Add(fileUrl);
                    }
                }

                var content = new StringContent(
                    JsonConvert.SerializeObject(new { p_period_id = periodId }),
                    Encoding.UTF8,
                    "application/json");

                // The delete runs through the delete_rpm_period RPC rather than a plain DELETE on
                // the table.
                var response = await _httpClient.PostAsync("rpc/delete_rpm_period", content);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    Log.Warning("Failed to delete RPM period {PeriodId}: {Error}", periodId, errorContent);
                    // The server's message, when ReadPostgrestMessage finds one, is shown to the
                    // user. Otherwise a generic message is used.
                    LastError = ReadPostgrestMessage(errorContent) ?? "Gagal menghapus periode pengumpulan.";
                    return false;
                }

                // The mirror is touched only after the server confirms the delete, so a failed RPC
                // leaves the local copy matching the server.
                await _offlineDb.DeleteMirrorRowAsync("rpm_collection_periods", periodId.ToString());
                foreach (var submissionId in submissionIds)
                {
                    await _offlineDb.DeleteMirrorRowAsync("rpm_submissions", submissionId);
                }

                // Storage cleanup is best-effort, done after the authoritative DB delete.
                foreach (var fileUrl in fileUrls)
                {
                    // DeleteRpmFileAsync catches its own errors, so one failed file removal does
                    // not stop the loop or change the result.
                    await DeleteRpmFileAsync(fileUrl);
                }

                Log.Information("Deleted RPM period {PeriodId}", periodId);
                return true;
            }
            catch (Exception ex)
            {
                // An exception in any step, including the mirror deletes that come after a
                // successful RPC, returns false. So false does not prove the period still exists
                // on the server.
                Log.Error(ex, "Error deleting RPM period");
                LastError = "Gagal menghapus periode pengumpulan.";
                return false;
            }
        }

        /// <summary>
        /// Remove a single RPM submission (and its stored file) from its collection period.
        /// </summary>
        public async Task<bool> DeleteRpmSubmissionAsync(Guid submissionId, string? fileUrl = null)
        {
            // An empty id returns false without setting LastError.
            if (submissionId == Guid.Empty)
            {
                return false;
            }

            if (!ServerReachable)
            {
                // Offline, only the row delete is queued and the mirror row removed. fileUrl is
                // not used on this path, so no file is removed.
                return await QueueWriteAsync("rpm_submissions", "delete",
                    new { id = submissionId },
                    () => _offlineDb.DeleteMirrorRowAsync("rpm_submissions", submissionId.ToString()));
            }

            try
            {
                await EnsureAuthenticatedAsync();

                // The row is deleted by its id through the id=eq filter.
                var response = await _httpClient.DeleteAsync($"rpm_submissions?id=eq.{submissionId}");
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    Log.Warning("Failed to delete RPM submission {SubmissionId}: {Error}", submissionId, errorContent);
                    LastError = "Gagal menghapus pengumpulan RPM.";
                    return false;
                }

                await _offlineDb.DeleteMirrorRowAsync("rpm_submissions", submissionId.ToString());

                // The stored file is removed only when the caller passes its path. This method
                // does not look it up.
                if (!string.IsNullOrWhiteSpace(fileUrl))
                {
                    await DeleteRpmFileAsync(fileUrl); // best-effort after authoritative DB delete
                }

                Log.Information("Deleted RPM submission {SubmissionId}", submissionId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error deleting RPM submission {SubmissionId}", submissionId);
                LastError = "Gagal menghapus pengumpulan RPM.";
                return false;
            }
        }

        /// <summary>
        /// Best-effort removal of a single RPM submission file from the rpm bucket.
        /// External URLs (legacy data) and failures are ignored; callers still see a single DB failure only for the DB row.
        /// </summary>
        private async Task DeleteRpmFileAsync(string objectPath)
        {
            // Blank paths are skipped. Both callers already filter them out, but this method does
            // not depend on that.
            if (string.IsNullOrWhiteSpace(objectPath))
            {
                return;
            }

            // Legacy rows may store full external URLs; nothing to remove in that case.
            if (objectPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || objectPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || Path.IsPathRooted(objectPath))
            {
                return;
            }

            try
            {
                // The path is escaped as one query value. For example, "a b/c.pdf" becomes
                // "a%20b%2Fc.pdf". The third tuple element is not used.
                var (success, error, _) = await SendStorageAsync(
                    HttpMethod.Delete,
                    $"/api/storage/rpm?path={Uri.EscapeDataString(objectPath)}",
                    null);
                // A failure is only logged as a warning; the caller is never told.
                if (!success)
                {
                    Log.Warning("Failed to delete RPM file {Path}: {Error}", objectPath, error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged as warnings and not rethrown. This keeps the removal
                // best-effort for both delete methods.
                Log.Warning(ex, "Error deleting RPM file {Path}", objectPath);
            }
        }

        /// <summary>
        /// Get RPM submissions with optional filters.
        /// </summary>
        public async Task<List<RpmSubmission>> GetRpmSubmissionsAsync(Guid? periodId = null, string? status = null)
        {
            // With no server, results come from the mirror with the same period and status
            // filters.
            if (!ServerReachable)
            {
                return await LoadRpmSubmissionsLocalAsync(periodId, status, null);
            }
            try
            {
                await EnsureAuthenticatedAsync();

                // Each alias embeds a related row. profiles is referenced twice, so !teacher_id
                // and !approved_by name the foreign-key column that each embed follows.
                var query = "rpm_submissions?select=*,period:rpm_collection_periods(*),teacher:profiles!teacher_id(*),approver:profiles!approved_by(*),grade:rpm_grades(*)&order=submitted_at.desc";

                if (periodId.HasValue)
                {
                    // Filters are appended only when given. The status is URL-escaped because it
                    // is free text, while a Guid needs no escaping.
                    query += $"&period_id=eq.{periodId.Value}";
                }
                if (!string.IsNullOrWhiteSpace(status))
                {
                    query += $"&status=eq.{Uri.EscapeDataString(status)}";
                }

                var response = await _httpClient.GetAsync(query);

                // When the embedded query fails, the same filters and order are retried without
                // embeds. The submissions then come back without their period, teacher, approver
                // or grade objects.
                if (!response.IsSuccessStatusCode)
                {
                    // Embedded relations can fail if the FK constraint was never created
                    // (PostgREST then cannot resolve the embed). Fall back to a flat query.
                    var embedError = await response.Content.ReadAsStringAsync();
                    Log.Warning("RPM submissions embed failed {Status}: {Error}", response.StatusCode, embedError);

                    var fallbackQuery = "rpm_submissions?select=*&order=submitted_at.desc";
                    if (periodId.HasValue)
                    {
                        fallbackQuery += $"&period_id=eq.{periodId.Value}";
                    }
                    if (!string.IsNullOrWhiteSpace(status))
                    {
                        fallbackQuery += $"&status=eq.{Uri.EscapeDataString(status)}";
                    }

                    response = await _httpClient.GetAsync(fallbackQuery);
                    if (!response.IsSuccessStatusCode)
                    {
                        // If the flat query also fails, an empty list is returned and the mirror
                        // is not consulted.
                        return new List<RpmSubmission>();
                    }
                }

                var json = await response.Content.ReadAsStringAsync();
                var submissions = JsonConvert.DeserializeObject<List<RpmSubmission>>(json) ?? new List<RpmSubmission>();
                // Each fetched row is upserted into the mirror, one call per row. The mirror is
                // never cleared here, so rows deleted elsewhere stay in it until removed by id.
                foreach (var s in submissions) await _offlineDb.SaveMirrorRowAsync("rpm_submissions", s.Id.ToString(), s);

                Log.Information("Fetched {Count} RPM submissions", submissions.Count);
                return submissions;
            }
            catch (Exception ex) when (IsConnectionError(ex))
            {
                // Only connection errors fall back to the mirror. This keeps the list usable when
                // the link drops mid-request.
                return await LoadRpmSubmissionsLocalAsync(periodId, status, null);
            }
            catch (Exception ex)
            {
                // Any other error, for example a JSON parse failure, gives an empty list and no
                // mirror fallback.
                Log.Error(ex, "Error fetching RPM submissions");
                return new List<RpmSubmission>();
            }
        }

        /// <summary>
        /// Null or blank filters are skipped. The status match ignores case, unlike the server's eq
        /// filter, so "Pending" matches a stored "pending" here.
        /// </summary>
        private async Task<List<RpmSubmission>> LoadRpmSubmissionsLocalAsync(Guid? periodId, string? status, Guid? teacherId)
        {
            var rows = (await _offlineDb.GetMirrorRowsAsync<RpmSubmission>("rpm_submissions")).AsEnumerable();
            if (periodId.HasValue) rows = rows.Where(s => s.PeriodId == periodId.Value);
            if (!string.IsNullOrWhiteSpace(status)) rows = rows.Where(s => string.Equals(s.Status, status, StringComparison.OrdinalIgnoreCase));
            if (teacherId.HasValue) rows = rows.Where(s => s.TeacherId == teacherId.Value);
            // The rows are ordered newest SubmittedAt first, matching the order=submitted_at.desc
            // used online.
            return rows.OrderByDescending(s => s.SubmittedAt).ToList();
        }

        /// <summary>
        /// Get RPM submissions for a specific teacher.
        /// </summary>
        public async Task<List<RpmSubmission>> GetMyRpmSubmissionsAsync(Guid teacherId)
        {
            // The teacher's submissions come from the mirror when the server is unreachable.
            if (!ServerReachable)
            {
                return await LoadRpmSubmissionsLocalAsync(null, null, teacherId);
            }
            try
            {
                await EnsureAuthenticatedAsync();

                // Only the period and grade embeds are requested here. Unlike
                // GetRpmSubmissionsAsync, there is no flat-query retry when the embeds fail.
                var query = $"rpm_submissions?teacher_id=eq.{teacherId}&select=*,period:rpm_collection_periods(*),grade:rpm_grades(*)&order=submitted_at.desc";

                var response = await _httpClient.GetAsync(query);

                if (!response.IsSuccessStatusCode)
                {
                    return new List<RpmSubmission>();
                }

                var json = await response.Content.ReadAsStringAsync();
                var submissions = JsonConvert.DeserializeObject<List<RpmSubmission>>(json) ?? new List<RpmSubmission>();
                // Fetched rows are saved to the mirror, so the offline path can return them later.
                foreach (var s in submissions) await _offlineDb.SaveMirrorRowAsync("rpm_submissions", s.Id.ToString(), s);

                Log.Information("Fetched {Count} RPM submissions for teacher {TeacherId}", submissions.Count, teacherId);
                return submissions;
            }
            catch (Exception ex) when (IsConnectionError(ex))
            {
                return await LoadRpmSubmissionsLocalAsync(null, null, teacherId);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error fetching teacher RPM submissions");
                return new List<RpmSubmission>();
            }
        }

        /// <summary>
        /// Submit RPM for a period.
        /// </summary>
        public async Task<RpmSubmission?> SubmitRpmAsync(RpmSubmissionFormModel formModel, Guid teacherId)
        {
            // Offline submission: the row is built locally with status pending, then queued and
            // mirrored under its client-generated Id.
            if (!ServerReachable)
            {
                var schoolId = await GetCurrentUserSchoolIdAsync();
                if (schoolId == null || schoolId == Guid.Empty)
                {
                    LastError = "Tidak dapat menentukan sekolah tanpa koneksi.";
                    return null;
                }
                // SchoolId comes from the current user, not from the form. All three timestamps
                // use the same kind of UTC value.
                var local = new RpmSubmission
                {
                    Id = Guid.NewGuid(), PeriodId = formModel.PeriodId, TeacherId = teacherId,
                    SchoolId = schoolId.Value, FileUrl = formModel.FileUrl, FileName = formModel.FileName,
                    Notes = formModel.Notes, Status = "pending", SubmittedAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
                };
                // The bool from QueueWriteAsync is not checked. The local row is returned after
                // the await.
                await QueueWriteAsync("rpm_submissions", "upsert", local,
                    () => _offlineDb.SaveMirrorRowAsync("rpm_submissions", local.Id.ToString(), local));
                return local;
            }
            try
            {
                await EnsureAuthenticatedAsync();

                var schoolId = await GetCurrentUserSchoolIdAsync();
                // Here only Guid.Empty stops the submit, and a warning is logged instead of
                // setting LastError.
                if (schoolId == Guid.Empty)
                {
                    Log.Warning("Cannot submit RPM: user not associated with school");
                    return null;
                }

                // New submissions always start as pending; the form cannot choose a status.
                var data = new
                {
                    period_id = formModel.PeriodId,
                    teacher_id = teacherId,
                    school_id = schoolId,
                    file_url = formModel.FileUrl,
                    file_name = formModel.FileName,
                    notes = formModel.Notes,
                    status = "pending"
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(data),
                    Encoding.UTF8,
                    "application/json");

                // select=* together with the Prefer header makes the server return the inserted
                // row as a one-element array.
                using var request = new HttpRequestMessage(HttpMethod.Post, "rpm_submissions?select=*") { Content = content };
                request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    Log.Warning("Failed to submit RPM: {Error}", error);
                    return null;
                }

                var responseJson = await response.Content.ReadAsStringAsync();
                var submissions = JsonConvert.DeserializeObject<List<RpmSubmission>>(responseJson);

                Log.Information("Submitted RPM for period {PeriodId} by teacher {TeacherId}",
                    formModel.PeriodId, teacherId);
                // Null is returned if the array is empty or cannot be read.
                return submissions?.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error submitting RPM");
                return null;
            }
        }

        /// <summary>
        /// Update an RPM submission (resubmit after revision request).
        /// </summary>
        public async Task<bool> UpdateRpmSubmissionAsync(Guid submissionId, RpmSubmissionFormModel formModel)
        {
            // The offline resubmit changes only the file, name and notes. Status, operator notes
            // and approval fields keep their values in both the queue and the mirror.
            if (!ServerReachable)
            {
                var change = new { id = submissionId, file_url = formModel.FileUrl, file_name = formModel.FileName, notes = formModel.Notes, updated_at = DateTime.UtcNow };
                return await QueueWriteAsync("rpm_submissions", "update", change,
                    async () =>
                    {
                        var row = await _offlineDb.GetMirrorRowAsync<RpmSubmission>("rpm_submissions", submissionId.ToString());
                        // A submission missing from the mirror is skipped, while the queued change
                        // stays.
                        if (row == null) return;
                        row.FileUrl = formModel.FileUrl; row.FileName = formModel.FileName;
                        row.Notes = formModel.Notes; row.UpdatedAt = DateTime.UtcNow;
                        await _offlineDb.SaveMirrorRowAsync("rpm_submissions", submissionId.ToString(), row);
                    });
            }
            try
            {
                await EnsureAuthenticatedAsync();

                // The status is not sent, so a resubmitted row keeps whatever status it had on the
                // server.
                var data = new
                {
                    file_url = formModel.FileUrl,
                    file_name = formModel.FileName,
                    notes = formModel.Notes,
                    updated_at = DateTime.UtcNow
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(data),
                    Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.PatchAsync(
                    $"rpm_submissions?id=eq.{submissionId}",
                    content);

                if (response.IsSuccessStatusCode)
                {
                    Log.Information("Updated RPM submission {SubmissionId}", submissionId);
                    return true;
                }

                var error = await response.Content.ReadAsStringAsync();
                Log.Warning("Failed to update RPM submission: {Error}", error);
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating RPM submission");
                return false;
            }
        }

        /// <summary>
        /// Approve or reject an RPM submission.
        /// </summary>
        public async Task<bool> ApproveRejectRpmAsync(Guid submissionId, bool approve, string? operatorNotes = null)
        {
            // Offline review: the new status is worked out once and used by both the queued
            // payload and the mirror callback, so the two agree.
            if (!ServerReachable)
            {
                var newStatus = approve ? "approved" : "rejected";
                // approved_by is null here when there is no current user, while the online path
                // sends Guid.Empty in that case.
                var change = new { id = submissionId, status = newStatus, operator_notes = operatorNotes, approved_by = CurrentUser?.Id, approved_at = DateTime.UtcNow, updated_at = DateTime.UtcNow };
                return await QueueWriteAsync("rpm_submissions", "update", change,
                    async () =>
                    {
                        var row = await _offlineDb.GetMirrorRowAsync<RpmSubmission>("rpm_submissions", submissionId.ToString());
                        if (row == null) return;
                        row.Status = newStatus; row.OperatorNotes = operatorNotes;
                        // The approval time is set from the client clock at the moment the
                        // callback runs, not when the queue is replayed.
                        row.ApprovedBy = CurrentUser?.Id; row.ApprovedAt = DateTime.UtcNow; row.UpdatedAt = DateTime.UtcNow;
                        await _offlineDb.SaveMirrorRowAsync("rpm_submissions", submissionId.ToString(), row);
                    });
            }
            try
            {
                await EnsureAuthenticatedAsync();

                // approved_by and approved_at are written for both approve and reject, so a
                // rejected row also records who reviewed it and when.
                var data = new
                {
                    status = approve ? "approved" : "rejected",
                    operator_notes = operatorNotes,
                    approved_by = CurrentUser?.Id ?? Guid.Empty,
                    approved_at = DateTime.UtcNow,
                    updated_at = DateTime.UtcNow
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(data),
                    Encoding.UTF8,
                    "application/json");

                // The review is a PATCH on the submission's row, chosen by id.
                var response = await _httpClient.PatchAsync(
                    $"rpm_submissions?id=eq.{submissionId}",
                    content);

                if (response.IsSuccessStatusCode)
                {
                    Log.Information("{Action} RPM submission {SubmissionId}",
                        approve ? "Approved" : "Rejected", submissionId);
                    return true;
                }

                var error = await response.Content.ReadAsStringAsync();
                Log.Warning("Failed to approve/reject RPM: {Error}", error);
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error approving/rejecting RPM submission");
                return false;
            }
        }

        /// <summary>
        /// Get RPM collection period statistics.
        /// </summary>
        public async Task<RpmPeriodStats?> GetRpmPeriodStatsAsync(Guid periodId)
        {
            // This checks IsOnline rather than ServerReachable. Stats have no mirror copy, so null
            // is returned while offline.
            if (!IsOnline)
            {
                return null;
            }
            try
            {
                await EnsureAuthenticatedAsync();

                var content = new StringContent(
                    JsonConvert.SerializeObject(new { p_period_id = periodId }),
                    Encoding.UTF8,
                    "application/json");

                // The stats are computed on the server by the get_rpm_period_stats RPC, with the
                // period id as its only argument.
                var response = await _httpClient.PostAsync("rpc/get_rpm_period_stats", content);

                // An HTTP failure gives null without logging the response body.
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var responseJson = await response.Content.ReadAsStringAsync();
                // The body is read as one stats object, and nothing is written to the mirror.
                var stats = JsonConvert.DeserializeObject<RpmPeriodStats>(responseJson);

                Log.Information("Fetched stats for RPM period {PeriodId}", periodId);
                return stats;
            }
            catch (Exception ex)
            {
                // Any exception is logged and gives null, so callers must handle a missing result.
                Log.Error(ex, "Error fetching RPM period stats");
                return null;
            }
        }

        #endregion
    }
}
