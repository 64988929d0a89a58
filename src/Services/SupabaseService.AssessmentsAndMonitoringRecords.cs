/*
 * Reads and writes assessments, monitoring records, academic years, school settings and user
 * profiles through a PostgREST-style REST endpoint on _httpClient, and uses _offlineDb as a local
 * store. Most public methods check ServerReachable first (a few check IsOnline instead) and serve
 * or write locally when it is false. Otherwise they call the server and, on success, copy the
 * results into the local store. Connection errors recognised by IsConnectionError usually take the
 * same local path, while other exceptions are logged and produce an empty list, false or null.
 * Offline writes save a row with a synced flag of false and enqueue an "upsert" or "delete" entry
 * for a later sync to replay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using SolleDex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SolleDex.Services
{
    public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
    {
    /// <summary>
    /// Returns the assessments the teacher owns plus those shared with them through collaborator
    /// rows, each tagged with the teacher's permission level on it.
    /// </summary>
    public async Task<List<Assessment>> GetAssessmentsByTeacherAsync(Guid teacherId)
    {
        if (!ServerReachable)
            return await _offlineDb.GetAssessmentsByTeacherLocalAsync(teacherId);
        try
        {
            await EnsureNativeSessionAsync();
            // Collaborator rows are read first because their assessment ids widen the filter below
            // and their permission_level is copied onto the results afterwards.
            var sharedRows = await NativeReadAllAsync(
                $"assessment_collaborators?select=assessment_id,permission_level&teacher_id=eq.{teacherId}&order=assessment_id");
            // Null or non-GUID ids are dropped so they never reach the id.in list, and Distinct
            // keeps each shared assessment in that list once.
            var sharedIds = sharedRows
                .Select(r => (string?)r["assessment_id"])
                .Where(id => Guid.TryParse(id, out _))
                .Distinct()
                .ToArray();
            // With no shared ids the filter is just the owner match; with two shared ids A and B
            // it becomes or=(teacher_id.eq.T,id.in.(A,B)), so owned and shared rows come back in
            // one request.
            var filter = sharedIds.Length == 0
                ? $"teacher_id=eq.{teacherId}"
                : $"or=(teacher_id.eq.{teacherId},id.in.({string.Join(',', sharedIds)}))";
            var response = await _httpClient.GetAsync($"assessments?{filter}&select=*");
            // A non-success status gives an empty list rather than the local cache, which only
            // connection errors fall back to.
            if (!response.IsSuccessStatusCode)
                return new List<Assessment>();
            var json = await response.Content.ReadAsStringAsync();
            var list = JsonConvert.DeserializeObject<List<Assessment>>(json) ?? new();
            // The first collaborator row whose id matches sets SharingPermission; assessments the
            // teacher only owns get string.Empty.
            foreach (var item in list)
                item.SharingPermission = (string?)sharedRows
                    .FirstOrDefault(r => (string?)r["assessment_id"] == item.Id.ToString())?
                    ["permission_level"]
                    ?? string.Empty;
            // The array copy fixes which items are cached, so later additions to or removals from
            // the returned list do not change what CacheLocal writes.
            var snapshot = list.ToArray();
            CacheLocal(async () =>
            {
                // Rows are stored with the synced flag true because they came from the server.
                foreach (var a in snapshot)
                    await _offlineDb.SaveAssessmentLocalAsync(a, true).ConfigureAwait(false);
            });
            return list;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            // A dropped connection returns the local copy; any other exception below yields an
            // empty list.
            Log.Warning("Connection lost while fetching teacher assessments; using local cache");
            return await _offlineDb.GetAssessmentsByTeacherLocalAsync(teacherId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching teacher assessments");
            return new List<Assessment>();
        }
    }

        /// <summary>
        /// Inserts with POST when Id is Guid.Empty and updates with PATCH otherwise, caching the
        /// result locally as synced on success.
        /// </summary>
        public async Task<bool> SaveAssessmentAsync(Assessment assessment)
        {
            if (!ServerReachable)
                return await SaveAssessmentOfflineAsync(assessment);

            try
            {
                await EnsureAuthenticatedAsync();
                // The id is generated on the client and sent in the body, so the server row and
                // the local cache share the same key.
                var id = assessment.Id == Guid.Empty ? Guid.NewGuid() : assessment.Id;
                // isNew is captured now because Id is overwritten before the request and is needed
                // later to undo that on failure.
                var isNew = assessment.Id == Guid.Empty;
                // created_at falls back to the current UTC time when the model has no value, and
                // updated_at is always the time of this call.
                var data = new
                {
                    id,
                    teacher_id = assessment.TeacherId,
                    class_room_id = assessment.ClassRoomId,
                    academic_year_id = assessment.AcademicYearId,
                    title = assessment.Title,
                    description = assessment.Description,
                    subject = assessment.Subject,
                    duration_minutes = assessment.DurationMinutes,
                    passing_score = assessment.PassingScore,
                    is_active = assessment.IsActive,
                    starts_at = assessment.StartsAt,
                    ends_at = assessment.EndsAt,
                    assessment_type = assessment.AssessmentType,
                    semester_id = assessment.SemesterId,
                    created_at = assessment.CreatedAt == default ? DateTime.UtcNow : assessment.CreatedAt,
                    updated_at = DateTime.UtcNow
                };
                var json = JsonConvert.SerializeObject(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                // Id and CreatedAt are written onto the caller's object before the POST, so the
                // local save and any offline retry use the same values.
                if (assessment.Id == Guid.Empty)
                {
                    assessment.Id = id;
                    assessment.CreatedAt = data.created_at;
                    response = await _httpClient.PostAsync("assessments", content);
                }
                else
                {
                    // The PATCH is scoped to one row with an id=eq filter; the body also carries
                    // id and created_at.
                    response = await _httpClient.PatchAsync($"assessments?id=eq.{assessment.Id}", content);
                }

                if (response.IsSuccessStatusCode)
                {
                    // The synced flag true marks this local copy as matching the server.
                    await _offlineDb.SaveAssessmentLocalAsync(assessment, true);
                    Log.Information("Successfully saved assessment {AssessmentId}", assessment.Id);
                    return true;
                }
                var error = await response.Content.ReadAsStringAsync();
                Log.Warning("Failed to save assessment {AssessmentId}: {StatusCode} {Error}", assessment.Id, response.StatusCode, error);
                // Resetting Id to Guid.Empty makes the next save POST again instead of PATCHing a
                // row the server never stored.
                if (isNew)
                    assessment.Id = Guid.Empty;
                return false;
            }
            catch (Exception ex) when (IsConnectionError(ex))
            {
                Log.Warning("Connection lost while saving assessment {AssessmentId}; queuing offline", assessment.Id);
                // For a new assessment the id assigned before the POST is still set here, so the
                // offline save keeps it and its CreatedAt instead of generating new ones.
                return await SaveAssessmentOfflineAsync(assessment);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving assessment");
                return false;
            }
        }

        /// <summary>
        /// Stores the assessment locally as unsynced and queues an upsert, assigning an Id and
        /// CreatedAt if it has none.
        /// </summary>
        private async Task<bool> SaveAssessmentOfflineAsync(Assessment assessment)
        {
            try
            {
                if (assessment.Id == Guid.Empty)
                {
                    assessment.Id = Guid.NewGuid();
                    assessment.CreatedAt = DateTime.UtcNow;
                }

                assessment.UpdatedAt = DateTime.UtcNow;
                // The local write comes before the queue entry; if it throws, nothing is queued
                // and the method returns false.
                await _offlineDb.SaveAssessmentLocalAsync(assessment, false);
                await _offlineDb.EnqueueAsync("assessments", "upsert", assessment);
                // LastError is cleared on success so callers reading it after this call see no
                // stale message.
                LastError = null;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Log.Error(ex, "Offline assessment save failed");
                return false;
            }
        }

        /// <summary>
        /// Deletes on the server first and removes the local copy only after a success status, so a
        /// failed delete leaves the cached row in place.
        /// </summary>
        public async Task<bool> DeleteAssessmentAsync(Guid assessmentId)
        {
            if (!ServerReachable)
                return await QueueDeleteAsync(
                    "assessments",
                    assessmentId,
                    () => _offlineDb.DeleteAssessmentLocalAsync(assessmentId));

            try
            {
                await EnsureAuthenticatedAsync();
                var response = await _httpClient.DeleteAsync($"assessments?id=eq.{assessmentId}");
                if (response.IsSuccessStatusCode)
                {
                    await _offlineDb.DeleteAssessmentLocalAsync(assessmentId);
                    return true;
                }
                // On a non-success status LastError holds the raw response body.
                LastError = await response.Content.ReadAsStringAsync();
                Log.Warning("Failed to delete assessment {AssessmentId}: {StatusCode} {Error}", assessmentId, response.StatusCode, LastError);
                return false;
            }
            catch (Exception ex) when (IsConnectionError(ex))
            {
                Log.Warning("Connection lost while deleting assessment {AssessmentId}; queuing offline", assessmentId);
                return await QueueDeleteAsync(
                    "assessments",
                    assessmentId,
                    () => _offlineDb.DeleteAssessmentLocalAsync(assessmentId));
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Log.Error(ex, "Error deleting assessment {AssessmentId}", assessmentId);
                return false;
            }
        }

        /// <summary>
        /// Removes the row locally and then queues a delete for the given table, so the row
        /// disappears from local reads before the server sees the delete.
        /// </summary>
        private async Task<bool> QueueDeleteAsync(string table, Guid id, Func<Task> localDelete)
        {
            try
            {
                await localDelete();
                // The queued payload is a JSON string holding only the id, whereas upserts enqueue
                // the model object itself.
                await _offlineDb.EnqueueAsync(table, "delete", JsonConvert.SerializeObject(new { id }));
                LastError = null;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Log.Error(ex, "Offline delete queue failed for {Table} {Id}", table, id);
                return false;
            }
        }

    /// <summary>
    /// Returns one class's monitoring records for a year, with a week or month of zero or less
    /// meaning that filter is skipped.
    /// </summary>
    public async Task<List<MonitoringRecord>> GetMonitoringRecordsAsync(Guid classId, int week, int month, int year)
    {
        if (!ServerReachable)
            return await GetMonitoringRecordsLocalAsync(classId, week, month, year);
        try
        {
            await EnsureAuthenticatedAsync();
            // For example week 2 and month 0 give class_room_id=eq.C&year=eq.Y&week_number=eq.2,
            // which matches every month of that year.
            var query = $"class_room_id=eq.{classId}&year=eq.{year}";
            if (week > 0) query += $"&week_number=eq.{week}";
            if (month > 0) query += $"&month=eq.{month}";

            // The select embeds each record's student profile through student_id as Student and
            // its monitoring_entries rows as Entries.
            var response = await _httpClient.GetAsync($"monitoring_records?{query}&select=*,Student:profiles!student_id(*),Entries:monitoring_entries(*)");
            if (!response.IsSuccessStatusCode) return new List<MonitoringRecord>();
            
            var json = await response.Content.ReadAsStringAsync();
            var records = JsonConvert.DeserializeObject<List<MonitoringRecord>>(json) ?? new();

            // Asinkron: cache ke SQLite
            foreach (var record in records)
            {
                // Each record and then each of its entries is saved as synced, one awaited write
                // at a time, before the list is returned.
                await _offlineDb.SaveMonitoringRecordAsync(record, true);
                foreach (var entry in record.Entries)
                    await _offlineDb.SaveMonitoringEntryAsync(entry, true);
            }
            return records;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Log.Warning("Connection lost while fetching monitoring records; using local cache");
            return await GetMonitoringRecordsLocalAsync(classId, week, month, year);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching monitoring records");
            return new List<MonitoringRecord>();
        }
    }

        /// <summary>
        /// Rebuilds local records in the same shape as the server result by loading each record's
        /// student profile and entries separately.
        /// </summary>
        private async Task<List<MonitoringRecord>> GetMonitoringRecordsLocalAsync(Guid classId, int week, int month, int year)
        {
            var records = await _offlineDb.GetMonitoringRecordsLocalAsync(classId, week, month, year);
            foreach (var r in records)
            {
                r.Student = await _offlineDb.GetProfileAsync(r.StudentId);
                r.Entries = await _offlineDb.GetMonitoringEntriesLocalAsync(r.Id);
            }
            return records;
        }

    /// <summary>
    /// Returns all monitoring records for a year; the online result carries only the listed
    /// columns, without Student or Entries.
    /// </summary>
    public async Task<List<MonitoringRecord>> GetMonitoringYearSummaryAsync(int year)
    {
        if (!ServerReachable)
        {
            // Offline, the year is assembled class by class with week and month 0, so every week
            // and month of that year is included, with Student and Entries filled in.
            var classes = await GetClassRoomsAsync();
            var local = new List<MonitoringRecord>();
            foreach (var classRoom in classes)
                local.AddRange(await GetMonitoringRecordsLocalAsync(classRoom.Id, 0, 0, year));
            return local;
        }
        try
        {
            await EnsureAuthenticatedAsync();
            var response = await _httpClient.GetAsync(
                $"monitoring_records?year=eq.{year}&select=id,class_room_id,student_id,noted_by,week_number,month,year,type,created_at");
            if (!response.IsSuccessStatusCode)
                return new List<MonitoringRecord>();
            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<MonitoringRecord>>(json) ?? new();
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Log.Warning("Connection lost while fetching monitoring summary; using local cache");
            var classes = await GetClassRoomsAsync();
            var local = new List<MonitoringRecord>();
            foreach (var classRoom in classes)
                local.AddRange(await GetMonitoringRecordsLocalAsync(classRoom.Id, 0, 0, year));
            return local;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching monitoring year summary");
            return new List<MonitoringRecord>();
        }
    }

        /// <summary>
        /// Saves a monitoring record with POST or PATCH like SaveAssessmentAsync and returns true
        /// only when the server accepts it.
        /// </summary>
        public async Task<bool> SaveMonitoringRecordAsync(MonitoringRecord record)
        {
            if (!ServerReachable)
                return await SaveMonitoringRecordOfflineAsync(record);

            try
            {
                await EnsureAuthenticatedAsync();
                var id = record.Id == Guid.Empty ? Guid.NewGuid() : record.Id;
                var isNew = record.Id == Guid.Empty;
                // Type is sent as the enum member's name in lower case.
                var data = new
                {
                    id,
                    class_room_id = record.ClassRoomId,
                    student_id = record.StudentId,
                    academic_year_id = record.AcademicYearId,
                    week_number = record.WeekNumber,
                    month = record.Month,
                    year = record.Year,
                    type = record.Type.ToString().ToLowerInvariant(),
                    notes = record.Notes,
                    noted_by = record.NotedBy,
                    paraf_teacher = record.ParafTeacher,
                    paraf_parent = record.ParafParent,
                    created_at = record.CreatedAt == default ? DateTime.UtcNow : record.CreatedAt,
                    updated_at = DateTime.UtcNow
                };
                var json = JsonConvert.SerializeObject(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                if (record.Id == Guid.Empty)
                {
                    record.Id = id;
                    record.CreatedAt = data.created_at;
                    response = await _httpClient.PostAsync("monitoring_records", content);
                }
                else
                {
                    response = await _httpClient.PatchAsync($"monitoring_records?id=eq.{record.Id}", content);
                }
                if (response.IsSuccessStatusCode)
                {
                    await _offlineDb.SaveMonitoringRecordAsync(record, true);
                    return true;
                }
                var error = await response.Content.ReadAsStringAsync();
                Log.Warning("Failed to save monitoring record {RecordId}: {StatusCode} {Error}", record.Id, response.StatusCode, error);
                // Resetting Id lets a later save retry as an insert.
                if (isNew)
                    record.Id = Guid.Empty;
            }
            catch (Exception ex) when (IsConnectionError(ex))
            {
                // A new record keeps the id assigned before the POST, so the offline copy and the
                // queued upsert use it.
                Log.Warning("Connection lost while saving monitoring record {RecordId}; queuing offline", record.Id);
                return await SaveMonitoringRecordOfflineAsync(record);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving monitoring record online, saving locally");
                // Other exceptions keep a local unsynced copy but enqueue nothing, and the method
                // still returns false.
                await _offlineDb.SaveMonitoringRecordAsync(record, false);
            }
            // Reached after a non-success response or the general exception path.
            return false;
        }

        /// <summary>
        /// Stores the record locally as unsynced and queues an upsert, assigning an Id and
        /// CreatedAt when missing.
        /// </summary>
        private async Task<bool> SaveMonitoringRecordOfflineAsync(MonitoringRecord record)
        {
            try
            {
                if (record.Id == Guid.Empty)
                {
                    record.Id = Guid.NewGuid();
                    record.CreatedAt = DateTime.UtcNow;
                }

                record.UpdatedAt = DateTime.UtcNow;
                await _offlineDb.SaveMonitoringRecordAsync(record, false);
                await _offlineDb.EnqueueAsync("monitoring_records", "upsert", record);
                LastError = null;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Log.Error(ex, "Offline monitoring record save failed");
                return false;
            }
        }

    /// <summary>
    /// Returns academic years ordered by start_date newest first and mirrors each one locally,
    /// keyed by its id as a string.
    /// </summary>
    public async Task<List<AcademicYear>> GetAcademicYearsAsync()
    {
        if (!ServerReachable)
            return await _offlineDb.GetMirrorRowsAsync<AcademicYear>("academic_years");
        try
        {
            var response = await _httpClient.GetAsync("academic_years?select=*&order=start_date.desc");
            if (!response.IsSuccessStatusCode) return new List<AcademicYear>();
            var json = await response.Content.ReadAsStringAsync();
            var years = JsonConvert.DeserializeObject<List<AcademicYear>>(json) ?? new();
            // Simpan cache
            foreach (var y in years)
                await _offlineDb.SaveMirrorRowAsync("academic_years", y.Id.ToString(), y);
            return years;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            // A dropped connection falls back to the mirrored rows without logging.
            return await _offlineDb.GetMirrorRowsAsync<AcademicYear>("academic_years");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching academic years");
            return new List<AcademicYear>();
        }
    }

        /// <summary>
        /// Returns the enabled list from the portal_roles_desktop setting, or null when offline, on
        /// a failed request, an exception, no row or a row without a value.
        /// </summary>
        public async Task<List<string>?> GetPortalRolesAsync()
        {
            if (!IsOnline)
                return null;
            try
            {
                var response = await _httpClient.GetAsync("school_settings?select=value&key=eq.portal_roles_desktop");
                if (!response.IsSuccessStatusCode)
                    return null;
                var json = await response.Content.ReadAsStringAsync();
                var rows = JsonConvert.DeserializeObject<List<PortalRolesSettingRow>>(json);
                // An empty JSON array gives null here, not an empty list.
                return rows?.FirstOrDefault()?.Value?.Enabled;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error fetching portal roles setting");
                return null;
            }
        }

        // Ringan & tidak per-render: cache 20 s, atau null jika offline (biarkan notice lama).
        public async Task<bool?> GetMaintenanceEnabledAsync()
        {
            // Null means the state is unknown, so the caller keeps its previous notice.
            if (!IsOnline)
                return null;
            // A value is served from cache only when one is stored and is younger than 20 seconds:
            // cached at t, a call at t+15 s reuses it and a call at t+25 s fetches again; null
            // results are never cached.
            if (_maintenanceCache.HasValue && DateTime.UtcNow - _maintenanceCacheAt < TimeSpan.FromSeconds(20))
                return _maintenanceCache;
            try
            {
                // A non-null answer from GetMaintenanceApiAsync is used and cached without reading
                // the settings table.
                var api = await GetMaintenanceApiAsync();
                if (api != null)
                {
                    _maintenanceCache = api;
                    _maintenanceCacheAt = DateTime.UtcNow;
                    return api;
                }
                // MaintenanceReviewAllowed is set to false whenever the settings table has to be
                // read instead.
                MaintenanceReviewAllowed = false;
                var response = await _httpClient.GetAsync("school_settings?select=value&key=eq.maintenance")
                    .ConfigureAwait(false);
                // A failed request returns null and leaves the previous cache entry in place.
                if (!response.IsSuccessStatusCode)
                    return null;
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var rows = JsonConvert.DeserializeObject<List<MaintenanceSettingRow>>(json);
                var m = rows?.FirstOrDefault()?.Value;
                // Requested overrides Enabled when set, and the window is checked against now:
                // with Requested null, Enabled true, no StartsAt and an EndsAt already passed, the
                // result is false; an unparsable StartsAt or EndsAt also gives false.
                var on = m != null && (m.Requested ?? m.Enabled)
                                   && (m.StartsAt == null || DateTimeOffset.TryParse(m.StartsAt, out var s) && s <= DateTimeOffset.UtcNow)
                                   && (m.EndsAt == null || DateTimeOffset.TryParse(m.EndsAt, out var e) && DateTimeOffset.UtcNow < e);
                _maintenanceCache = on;
                _maintenanceCacheAt = DateTime.UtcNow;
                return on;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Gagal membaca status pemeliharaan");
                return null;
            }
        }

        /// <summary>
        /// Deletes an academic year on the server and its local mirror row; offline,
        /// QueueWriteAsync queues a delete and removes the mirror row.
        /// </summary>
        public async Task<bool> DeleteAcademicYearAsync(Guid academicYearId)
    {
        if (!ServerReachable)
            return await QueueWriteAsync("academic_years", "delete", new { id = academicYearId }, () => _offlineDb.DeleteMirrorRowAsync("academic_years", academicYearId.ToString()));
            try
            {
                // Online, every exception, connection errors included, is logged and returns
                // false, and nothing is queued.
                var response = await _httpClient.DeleteAsync($"academic_years?id=eq.{academicYearId}");
                if (response.IsSuccessStatusCode)
                {
                    await _offlineDb.DeleteMirrorRowAsync("academic_years", academicYearId.ToString());
                    Log.Information("Successfully deleted academic year {AcademicYearId}", academicYearId);
                    return true;
                }
                var error = await response.Content.ReadAsStringAsync();
                Log.Warning("Failed to delete academic year {AcademicYearId}: {StatusCode} {Error}", academicYearId, response.StatusCode, error);
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error deleting academic year {AcademicYearId}", academicYearId);
                return false;
            }
        }

        /// <summary>
        /// Loads all users from the account listing from GetAllAuthAccountsJsonAsync merged with
        /// phone and nisn from profiles, or from the profiles table alone when that listing yields
        /// null.
        /// </summary>
        public async Task<List<Profile>> GetAllUsersAsync()
        {
            if (!ServerReachable)
                return await _offlineDb.GetAllProfilesLocalAsync();

            try
            {
                await EnsureAuthenticatedAsync();

                // The account listing and the contacts request start together so their round trips
                // overlap.
                var rpcJsonTask = GetAllAuthAccountsJsonAsync();
                var contactsTask = _httpClient.GetAsync("profiles?select=id,phone,nisn");

                await Task.WhenAll(rpcJsonTask, contactsTask);

                // Reading Result is non-blocking here because WhenAll has already completed; if
                // either task faulted, WhenAll threw first.
                var fastJson = rpcJsonTask.Result;
                // The using disposes the contacts response on every path, including the fallback,
                // where it goes unread.
                using var contactsResponse = contactsTask.Result;

                if (fastJson != null)
                {
                    var users = JsonConvert.DeserializeObject<List<Profile>>(fastJson) ?? new();
                    // Phone and nisn are copied from the contacts response onto the listed users
                    // before caching.
                    await MergeProfileContactAsync(users, contactsResponse);

                    var snapshotFast = users.ToArray();
                    CacheLocal(async () =>
                    {
                        foreach (var u in snapshotFast)
                            await _offlineDb.SaveProfileAsync(u).ConfigureAwait(false);
                    });
                    return users;
                }

                // Fallback path: every profile column is read directly, and its results are cached
                // the same way.
                var response = await _httpClient.GetAsync("profiles?select=*");
                if (!response.IsSuccessStatusCode)
                    return new List<Profile>();

                var json = await response.Content.ReadAsStringAsync();
                var fallbackUsers = JsonConvert.DeserializeObject<List<Profile>>(json) ?? new();

                var snapshotFallback = fallbackUsers.ToArray();
                CacheLocal(async () =>
                {
                    foreach (var u in snapshotFallback)
                        await _offlineDb.SaveProfileAsync(u).ConfigureAwait(false);
                });

                return fallbackUsers;
            }
            catch (Exception ex) when (IsConnectionError(ex))
            {
                Log.Warning("Connection lost while fetching users; using local cache");
                return await _offlineDb.GetAllProfilesLocalAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error fetching all users");
                return new List<Profile>();
            }
        }

        /// <summary>
        /// Copies Phone and Nisn from contact rows onto matching users by Id, doing nothing when
        /// there are no users, the request failed or the body is null.
        /// </summary>
        private static async Task MergeProfileContactAsync(List<Profile> users, HttpResponseMessage contactsResponse)
        {
            if (users.Count == 0 || !contactsResponse.IsSuccessStatusCode)
                return;

            var json = await contactsResponse.Content.ReadAsStringAsync();
            var contactRows = JsonConvert.DeserializeObject<List<Profile>>(json);
            if (contactRows == null)
                return;

            // ToDictionary throws on a duplicate Id, and that exception propagates to the catch
            // blocks of GetAllUsersAsync.
            var byId = contactRows.ToDictionary(profile => profile.Id);
            foreach (var user in users)
            {
                // Users without a contact row keep whatever Phone and Nisn they already had.
                if (!byId.TryGetValue(user.Id, out var contact))
                    continue;
                user.Phone = contact.Phone;
                user.Nisn = contact.Nisn;
            }
        }

        /// <summary>
        /// Fetches one profile by id and falls back to the local profile on a non-success status,
        /// an empty result or any exception, so it can still return null.
        /// </summary>
        public async Task<Profile?> GetUserByIdAsync(Guid userId)
        {
            if (!IsOnline)
                return await _offlineDb.GetProfileAsync(userId);

            try
            {
                await EnsureAuthenticatedAsync();
                var response = await _httpClient.GetAsync($"profiles?id=eq.{userId}&select=*");
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("Failed to fetch user {UserId}: {StatusCode}", userId, response.StatusCode);
                    return await _offlineDb.GetProfileAsync(userId);
                }

                var json = await response.Content.ReadAsStringAsync();
                var users = JsonConvert.DeserializeObject<List<Profile>>(json);
                var user = users?.FirstOrDefault();
                // An empty JSON array counts as not found online and triggers the local lookup.
                return user ?? await _offlineDb.GetProfileAsync(userId);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error fetching user {UserId}", userId);
                return await _offlineDb.GetProfileAsync(userId);
            }
        }
    }
}
