/*
 * Saves a monitoring record's daily entries to the REST backend, or stores them locally and queues
 * them when the server can't be reached. It also works out the current week-of-month period, finds
 * teachers whose school records for a period have no entries, sends those teachers reminder
 * notifications, and lists or marks a user's notifications. Every online path calls
 * EnsureAuthenticatedAsync before it uses the shared _httpClient. Requests use query-string
 * filters such as eq. and in. Save failures are reported through LastError, and the reminder and
 * lookup paths log their errors and return empty results instead of throwing.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using SolleDex.Models;
using Newtonsoft.Json;
using Serilog;

namespace SolleDex.Services;

public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
{
    /// <summary>
    /// Returns false for an empty record id. Goes straight to the offline path when ServerReachable
    /// is false, or when the request fails with a connection error. The entries are changed in
    /// place: they get ids, and on success their record id.
    /// </summary>
    public async Task<bool> SaveMonitoringEntriesAsync(Guid recordId,
        IReadOnlyCollection<MonitoringEntry> entries)
    {
        if (recordId == Guid.Empty) return false;

        if (!ServerReachable)
        {
            return await SaveMonitoringEntriesOfflineAsync(recordId, entries);
        }

        try
        {
            await EnsureAuthenticatedAsync();
            // The projection writes a new Guid back onto any entry that lacks one, so the id that
            // is posted is the same id saved locally afterwards. ToList runs this before the post.
            // The created_at fallback only goes into the payload, not onto the entry.
            var data = entries.Select(x => new
            {
                id = x.Id == Guid.Empty ? (x.Id = Guid.NewGuid()) : x.Id,
                monitoring_record_id = recordId,
                indicator_id = x.IndicatorId,
                senin = x.Senin,
                selasa = x.Selasa,
                rabu = x.Rabu,
                kamis = x.Kamis,
                jumat = x.Jumat,
                sabtu = x.Sabtu,
                ahad = x.Ahad,
                created_at = x.CreatedAt == default ? DateTime.UtcNow : x.CreatedAt,
                updated_at = DateTime.UtcNow,
            }).ToList();

            // on_conflict=id names id as the conflict column for the batch.
            var response = await _httpClient.PostAsync("monitoring_entries?on_conflict=id",
                new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json"));
            if (response.IsSuccessStatusCode)
            {
                // Local copies are written only after the server accepts the batch, and they are
                // flagged as synced so nothing is queued for them.
                foreach (var entry in entries)
                {
                    entry.MonitoringRecordId = recordId;
                    await _offlineDb.SaveMonitoringEntryAsync(entry, isSynced: true);
                }
                return true;
            }

            // A rejected request is not treated as lost connectivity. The server's body goes to
            // LastError and nothing is stored offline.
            LastError = await response.Content.ReadAsStringAsync();
            Log.Warning("Monitoring entry save failed: {StatusCode} {Body}", response.StatusCode, LastError);
            return false;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Log.Warning("Connection lost while saving monitoring entries; queuing offline");
            return await SaveMonitoringEntriesOfflineAsync(recordId, entries);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Log.Error(ex, "Monitoring entry save failed");
            return false;
        }
    }

    /// <summary>
    /// Each entry is saved unsynced and enqueued as an upsert for later sync. Entries that get a
    /// new id also get CreatedAt. If one entry throws, the entries before it stay saved and queued,
    /// yet false is returned.
    /// </summary>
    private async Task<bool> SaveMonitoringEntriesOfflineAsync(Guid recordId,
        IReadOnlyCollection<MonitoringEntry> entries)
    {
        try
        {
            foreach (var entry in entries)
            {
                if (entry.Id == Guid.Empty)
                {
                    entry.Id = Guid.NewGuid();
                    entry.CreatedAt = DateTime.UtcNow;
                }
                entry.UpdatedAt = DateTime.UtcNow;
                entry.MonitoringRecordId = recordId;
                await _offlineDb.SaveMonitoringEntryAsync(entry, isSynced: false);
                await _offlineDb.EnqueueAsync("monitoring_entries", "upsert", entry);
            }
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Log.Error(ex, "Offline monitoring entries save failed");
            return false;
        }
    }

    /// <summary>
    /// Uses local time, and the week is counted within the month. For example, day 15 gives (14 /
    /// 7) + 1 = 3, and days 29 to 31 give week 5.
    /// </summary>
    public MonitoringPeriod GetCurrentMonitoringPeriod()
    {
        var now = DateTime.Now;
        var year = now.Year;
        var month = now.Month;
        var week = ((now.Day - 1) / 7) + 1;
        return new MonitoringPeriod { Week = week, Month = month, Year = year };
    }

    /// <summary>
    /// Pipeline: the school's classes, then that period's records in those classes, then which
    /// records have any entries, then a per-teacher count of empty "sekolah" records, then
    /// profiles. It returns an empty list when offline, when the class or record query fails, or on
    /// any exception.
    /// </summary>
    public async Task<List<PendingMonitoringTarget>> GetPendingMonitoringTargetsAsync(Guid schoolId, MonitoringPeriod period)
    {
        if (!IsOnline) return [];

        try
        {
            await EnsureAuthenticatedAsync();
            
            var classResp = await _httpClient.GetAsync($"class_rooms?school_id=eq.{schoolId}&select=id,name,homeroom_teacher_id,assistant_teacher_id,class_members(student_id)");
            if (!classResp.IsSuccessStatusCode) return [];
            
            var classJson = await classResp.Content.ReadAsStringAsync();
            var classes = JsonConvert.DeserializeObject<List<dynamic>>(classJson) ?? [];
            
            if (classes.Count == 0) return [];
            
            var classIds = classes.Select(c => (string)c.id).ToList();
            var classFilter = $"class_room_id=in.({string.Join(",", classIds)})";
            
            var recordFilter = $"week_number=eq.{period.Week}&month=eq.{period.Month}&year=eq.{period.Year}";
            var url = $"monitoring_records?{classFilter}&{recordFilter}&select=id,student_id,noted_by,type";
            var response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode) return [];
            
            var json = await response.Content.ReadAsStringAsync();
            var records = JsonConvert.DeserializeObject<List<dynamic>>(json) ?? [];
            
            var recordIds = records.Select(r => (string)r.id).ToList();
            var filledRecordIds = new HashSet<string>();
            
            // With no records there is nothing to check, so the entries query is skipped.
            if (recordIds.Count > 0)
            {
                var entryFilter = $"monitoring_record_id=in.({string.Join(",", recordIds)})";
                var entriesUrl = $"monitoring_entries?{entryFilter}&select=monitoring_record_id";
                var entriesResp = await _httpClient.GetAsync(entriesUrl);
                // If this query fails, filledRecordIds stays empty and every school record counts
                // as pending.
                if (entriesResp.IsSuccessStatusCode)
                {
                    var entriesJson = await entriesResp.Content.ReadAsStringAsync();
                    var entries = JsonConvert.DeserializeObject<List<dynamic>>(entriesJson) ?? [];
                    filledRecordIds = new HashSet<string>(entries.Select(e => (string)e.monitoring_record_id));
                }
            }
            
            var targets = new List<PendingMonitoringTarget>();
            // Keyed by the noted_by string. The stored role is a placeholder, because the target's
            // Role comes from the profile.
            var teacherMap = new Dictionary<string, (int count, UserRole role)>();
            
            // Only "sekolah" records are counted. For example, a teacher who noted three such
            // records, one of which has entries, gets a count of 2.
            foreach (var r in records.Where(r => ((string)r.type) == "sekolah"))
            {
                var recordId = (string)r.id;
                if (!filledRecordIds.Contains(recordId))
                {
                    var notedBy = (string)r.noted_by;
                    // A record nobody noted has no teacher to remind, so it is skipped.
                    if (notedBy is null) continue;
                    if (!teacherMap.ContainsKey(notedBy))
                        teacherMap[notedBy] = (0, UserRole.Guru);
                    var (currentCount, role) = teacherMap[notedBy];
                    teacherMap[notedBy] = (currentCount + 1, role);
                }
            }
            
            // Teachers with no returned profile are dropped, and a failed profile request leaves
            // the result empty.
            if (teacherMap.Count > 0)
            {
                var teacherIds = teacherMap.Keys.ToList();
                var profilesUrl = $"profiles?id=in.({string.Join(",", teacherIds)})&select=id,full_name,role";
                var profilesResp = await _httpClient.GetAsync(profilesUrl);
                if (profilesResp.IsSuccessStatusCode)
                {
                    var profilesJson = await profilesResp.Content.ReadAsStringAsync();
                    var profiles = JsonConvert.DeserializeObject<List<Profile>>(profilesJson) ?? [];
                    
                    foreach (var profile in profiles)
                    {
                        // The match relies on noted_by coming back in the lowercase hyphenated
                        // form that Guid.ToString produces.
                        if (teacherMap.TryGetValue(profile.Id.ToString(), out var info) && info.count > 0)
                        {
                            targets.Add(new PendingMonitoringTarget
                            {
                                Id = profile.Id,
                                FullName = profile.FullName,
                                Role = profile.Role,
                                PendingCount = info.count
                            });
                        }
                    }
                }
            }

            Log.Information("Found {Count} pending monitoring targets for period {Period}", targets.Count, period.DisplayText);
            return targets;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching pending monitoring targets");
            return [];
        }
    }

    /// <summary>
    /// Sends one notification per target not yet reminded under period.ReminderKey. For example,
    /// with 5 targets of whom 2 were already reminded, Skipped is 2 and at most 3 notifications are
    /// posted. Sent counts the profiles found, not the ids passed in.
    /// </summary>
    public async Task<ReminderSendResult> SendMonitoringRemindersAsync(Guid schoolId, MonitoringPeriod period, List<Guid> targetUserIds)
    {
        var result = new ReminderSendResult();
        if (!IsOnline) return result;

        try
        {
            await EnsureAuthenticatedAsync();

            var reminderKey = period.ReminderKey;
            // payload->>reminder_key compares the key stored inside each notification's JSON
            // payload, which is what makes repeat calls for the same period skip earlier
            // recipients.
            var checkFilter = $"user_id=in.({string.Join(",", targetUserIds)})&payload->>reminder_key=eq.{reminderKey}";
            var checkResp = await _httpClient.GetAsync($"notifications?{checkFilter}&select=user_id");
            
            var alreadySentUserIds = new HashSet<Guid>();
            // If the check fails, no one counts as already reminded, so every target gets a
            // notification and Skipped is 0.
            if (checkResp.IsSuccessStatusCode)
            {
                var checkJson = await checkResp.Content.ReadAsStringAsync();
                var existing = JsonConvert.DeserializeObject<List<dynamic>>(checkJson) ?? [];
                alreadySentUserIds = new HashSet<Guid>(existing.Select(x => Guid.Parse((string)x.user_id)));
            }

            result.Skipped = alreadySentUserIds.Count;
            var newTargetIds = targetUserIds.Where(id => !alreadySentUserIds.Contains(id)).ToList();

            if (newTargetIds.Count == 0)
            {
                Log.Information("No new targets for reminder; all {Count} already received this period", alreadySentUserIds.Count);
                return result;
            }

            var profileFilter = $"id=in.({string.Join(",", newTargetIds)})";
            var profileResp = await _httpClient.GetAsync($"profiles?{profileFilter}&select=id,full_name,role");
            // A failed profile lookup returns with Skipped set, Sent at 0, and no error recorded.
            if (!profileResp.IsSuccessStatusCode) return result;

            var profileJson = await profileResp.Content.ReadAsStringAsync();
            var profiles = JsonConvert.DeserializeObject<List<Profile>>(profileJson) ?? [];

            // Guru and GuruPendamping are tagged "sekolah", matching the record type counted in
            // GetPendingMonitoringTargetsAsync. Every other role is tagged "rumah". The
            // reminder_key written here is what the duplicate check above matches.
            var notifications = profiles.Select(user => new
            {
                id = Guid.NewGuid(),
                user_id = user.Id,
                type = "info",
                title = "Pengingat monitoring belum diisi",
                body = user.Role == UserRole.Guru || user.Role == UserRole.GuruPendamping
                    ? $"Mohon lengkapi monitoring sekolah untuk pekan ke-{period.Week}."
                    : $"Mohon lengkapi monitoring rumah untuk pekan ke-{period.Week}.",
                payload = new { 
                    reminder_key = reminderKey,
                    type = user.Role == UserRole.Guru || user.Role == UserRole.GuruPendamping ? "sekolah" : "rumah",
                    week = period.Week,
                    month = period.Month,
                    year = period.Year
                },
                is_read = false,
                created_at = DateTime.UtcNow
            }).ToList();

            // All notifications go in one insert, so Sent is either the full count or stays 0.
            var content = new StringContent(JsonConvert.SerializeObject(notifications), Encoding.UTF8, "application/json");
            var insertResponse = await _httpClient.PostAsync("notifications", content);
            
            if (insertResponse.IsSuccessStatusCode)
            {
                result.Sent = notifications.Count;
                Log.Information("Sent {Count} monitoring reminders for period {Period}", result.Sent, period.DisplayText);
                return result;
            }
            else
            {
                var err = await insertResponse.Content.ReadAsStringAsync();
                Log.Warning("Failed to send monitoring reminders: {StatusCode} {Error}", insertResponse.StatusCode, err);
                result.Errors.Add("Insert failed: " + err);
                return result;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error sending monitoring reminders");
            result.Errors.Add(ex.Message);
            return result;
        }
    }

    /// <summary>
    /// The user's notifications, newest first; only the unread ones when asked.
    /// </summary>
    public async Task<List<Notification>> GetNotificationsAsync(Guid userId, bool unreadOnly)
    {
        await EnsureAuthenticatedAsync();
        // unreadOnly adds the is_read filter. Unlike the reminder methods, a failed request throws
        // through EnsureSuccessStatusCode instead of returning an empty list.
        using var response = await _httpClient.GetAsync(
            $"notifications?user_id=eq.{userId}{(unreadOnly ? "&is_read=eq.false" : "")}&select=*&order=created_at.desc");
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<Notification>>(await response.Content.ReadAsStringAsync()) ?? [];
    }

    /// <summary>
    /// Patches only is_read on the notification with this id and reports whether the request
    /// succeeded. Exceptions are not caught here.
    /// </summary>
    public async Task<bool> MarkNotificationAsReadAsync(Guid notificationId)
    {
        await EnsureAuthenticatedAsync();
        using var content = new StringContent(JsonConvert.SerializeObject(new { is_read = true }), Encoding.UTF8, "application/json");
        using var response = await _httpClient.PatchAsync($"notifications?id=eq.{notificationId}", content);
        return response.IsSuccessStatusCode;
    }
}
