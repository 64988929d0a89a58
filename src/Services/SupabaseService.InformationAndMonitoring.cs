/*
 * Reads and writes teacher information posts, weekly monitoring records with their indicator
 * entries, and semesters against a PostgREST-style REST endpoint reached through _httpClient, with
 * the local SQLite-backed store in _offlineDb as a fallback. Each public method first checks
 * ServerReachable: when it is false, reads come from locally stored rows, and most writes go
 * through a queue plus a local mirror update. Online reads write what they fetch back into that
 * mirror, except for monitoring history and entries. Online calls run EnsureAuthenticatedAsync
 * first, and connection errors recognized by IsConnectionError usually drop to the same local path
 * as offline mode. Failures are mostly reported through the shared LastError string and Serilog
 * rather than thrown, except in the two semester methods, which let HTTP and authentication errors
 * reach the caller.
 */
using System.Net.Http;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
using Serilog;
using SolleDex.Models;
using Microsoft.Data.Sqlite;

namespace SolleDex.Services;

public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
{
    /// <summary>
    /// Informasi yang diposting wali kelas (standalone model).
    /// </summary>
    public async Task<List<SolleDex.Models.Information>> GetInformationByTeacherAsync(Guid teacherId)
    {
        // When the server is unreachable, the answer comes only from mirrored "informations" rows.
        // Filtering by teacher and sorting pinned first, then newest, reproduces the order the
        // server query asks for, so callers see the same ordering in both modes.
        if (!ServerReachable)
        {
            // Offline is not treated as an error here, so any stale message from an earlier call
            // is cleared.
            LastError = null;
            var all = await _offlineDb.GetMirrorRowsAsync<SolleDex.Models.Information>("informations");
            return all
                .Where(i => i.TeacherId == teacherId)
                .OrderByDescending(i => i.IsPinned)
                .ThenByDescending(i => i.CreatedAt)
                .ToList();
        }

        try
        {
            // Authentication sits inside the try, so a failure there is handled by the catch
            // clauses below instead of escaping.
            await EnsureAuthenticatedAsync();
            LastError = null;
            var response = await _httpClient.GetAsync(
                $"informations?teacher_id=eq.{teacherId}&select=*&order=is_pinned.desc,created_at.desc");

            if (!response.IsSuccessStatusCode)
            {
                LastError = "Gagal memuat informasi.";
                var body = await response.Content.ReadAsStringAsync();
                Log.Warning("Information query failed: {StatusCode} {Body}", response.StatusCode, body);
                // A non-success status yields an empty list rather than cached rows; only
                // exceptions recognized by IsConnectionError fall back to the mirror.
                return new List<SolleDex.Models.Information>();
            }

            var json = await response.Content.ReadAsStringAsync();
            var infos = JsonConvert.DeserializeObject<List<SolleDex.Models.Information>>(json)
                        ?? new List<SolleDex.Models.Information>();
            // Each fetched row is written to the mirror keyed by its Id, which is what the offline
            // branches read back. This loop only adds or overwrites rows and never removes any.
            foreach (var info in infos)
            {
                await _offlineDb.SaveMirrorRowAsync("informations", info.Id.ToString(), info);
            }

            return infos;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            // Losing the connection mid-request is handled like offline mode: the same filter and
            // order are applied over the mirror, and LastError is cleared.
            LastError = null;
            var all = await _offlineDb.GetMirrorRowsAsync<SolleDex.Models.Information>("informations");
            return all
                .Where(i => i.TeacherId == teacherId)
                .OrderByDescending(i => i.IsPinned)
                .ThenByDescending(i => i.CreatedAt)
                .ToList();
        }
        catch (Exception ex)
        {
            // Any other failure, including a JSON parse error, returns an empty list and leaves a
            // user-facing message in LastError.
            LastError = "Gagal memuat informasi.";
            Log.Error(ex, "Information query failed for {TeacherId}", teacherId);
            return new List<SolleDex.Models.Information>();
        }
    }

    public async Task<SolleDex.Models.Information?> SaveInformationAsync(SolleDex.Models.Information information)
    {
        // Offline saves are accepted optimistically: the object gets its id and timestamps here
        // and is returned to the caller even though the server has not seen it.
        if (!ServerReachable)
        {
            // A Guid.Empty id marks a record that was never saved, so it is given a fresh id and
            // CreatedAt; existing records only have UpdatedAt moved.
            var isNew = information.Id == Guid.Empty;
            if (isNew)
            {
                information.Id = Guid.NewGuid();
                information.CreatedAt = DateTime.UtcNow;
            }

            information.UpdatedAt = DateTime.UtcNow;
            // New records are queued as "upsert" and existing ones as "update", and the callback
            // writes the same object into the local mirror under its id. The return value of
            // QueueWriteAsync is not used.
            await QueueWriteAsync(
                "informations",
                isNew ? "upsert" : "update",
                information,
                () => _offlineDb.SaveMirrorRowAsync("informations", information.Id.ToString(), information));
            return information;
        }

        try
        {
            await EnsureAuthenticatedAsync();
            // The id is generated on the client before the POST, so the row the server stores
            // carries the same id the caller already holds.
            var isNew = information.Id == Guid.Empty;
            if (isNew)
            {
                information.Id = Guid.NewGuid();
                information.CreatedAt = DateTime.UtcNow;
            }

            information.UpdatedAt = DateTime.UtcNow;
            // The whole model is serialized, so the JSON property names follow the model's own
            // serialization settings.
            var json = JsonConvert.SerializeObject(information);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            HttpResponseMessage response;
            if (isNew)
            {
                response = await _httpClient.PostAsync("informations", content);
            }
            else
            {
                // Scope update to informations owned by the same teacher.
                response = await _httpClient.PatchAsync(
                    $"informations?id=eq.{information.Id}&teacher_id=eq.{information.TeacherId}",
                    content);
            }

            if (response.IsSuccessStatusCode)
            {
                LastError = null;
                return information;
            }

            LastError = "Gagal menyimpan informasi.";
            var body = await response.Content.ReadAsStringAsync();
            Log.Warning("Information save failed: {StatusCode} {Body}", response.StatusCode, body);
            // On a rejected create, the id is reset to Guid.Empty so that a retry with the same
            // object takes the POST path again and picks a new id. CreatedAt and UpdatedAt keep
            // the values set above.
            if (isNew)
                information.Id = Guid.Empty;
            // A null return signals failure to callers; success returns the same instance that was
            // passed in.
            return null;
        }
        catch (Exception ex)
        {
            LastError = "Gagal menyimpan informasi.";
            Log.Error(ex, "Information save failed");
            return null;
        }
    }

    public async Task<bool> DeleteInformationAsync(Guid informationId, Guid teacherId)
    {
        // Offline deletes queue only the id, remove the mirror row through the callback, and
        // return whatever QueueWriteAsync reports.
        if (!ServerReachable)
        {
            return await QueueWriteAsync(
                "informations",
                "delete",
                new { id = informationId },
                () => _offlineDb.DeleteMirrorRowAsync("informations", informationId.ToString()));
        }

        try
        {
            await EnsureAuthenticatedAsync();
            // Scope delete to informations owned by the same teacher.
            var response = await _httpClient.DeleteAsync($"informations?id=eq.{informationId}&teacher_id=eq.{teacherId}");
            // Any 2xx status counts as a successful delete.
            if (response.IsSuccessStatusCode)
            {
                LastError = null;
                return true;
            }

            LastError = "Gagal menghapus informasi.";
            var body = await response.Content.ReadAsStringAsync();
            Log.Warning("Information delete failed: {StatusCode} {Body}", response.StatusCode, body);
            return false;
        }
        catch (Exception ex)
        {
            LastError = "Gagal menghapus informasi.";
            Log.Error(ex, "Information delete failed");
            return false;
        }
    }

    /// <summary>
    /// Ambil seluruh riwayat monitoring (semua minggu) untuk pasangan
    /// siswa + tahun ajaran + tipe, termasuk entry indikatornya.
    /// Dipakai untuk menampilkan grid indikator dengan kolom minggu horizontal.
    /// </summary>
    public async Task<List<SolleDex.Models.MonitoringRecord>> GetStudentMonitoringHistoryAsync(
        Guid classRoomId,
        Guid studentId,
        Guid academicYearId,
        SolleDex.Models.MonitoringType type)
    {
        // classRoomId is only needed by the local path, which loads records per class room; the
        // server query filters by student, year and type alone.
        if (!ServerReachable)
        {
            return await LoadStudentMonitoringHistoryLocalAsync(classRoomId, studentId, academicYearId, type);
        }

        try
        {
            await EnsureAuthenticatedAsync();
            // The enum name is lowercased before it goes into the type filter, the same conversion
            // SaveMonitoringWeekAsync uses when building its payload.
            var typeStr = type.ToString().ToLowerInvariant();
            // The select embeds each record's monitoring_entries under the alias Entries, and each
            // entry's indicator (id, name and sort_order only) under Indicator. This lets one
            // request fill record.Entries and entry.Indicator. Rows are ordered newest year, then
            // month, then week first.
            var query =
                $"monitoring_records?student_id=eq.{studentId}&academic_year_id=eq.{academicYearId}" +
                $"&type=eq.{typeStr}" +
                $"&select=*,Entries:monitoring_entries(*,Indicator:monitoring_indicators(id,name,sort_order))" +
                $"&order=year.desc,month.desc,week_number.desc";
            var response = await _httpClient.GetAsync(query);
            if (!response.IsSuccessStatusCode)
            {
                LastError = "Gagal memuat riwayat monitoring.";
                var body = await response.Content.ReadAsStringAsync();
                Log.Warning("Monitoring history failed: {StatusCode} {Body}", response.StatusCode, body);
                return new List<SolleDex.Models.MonitoringRecord>();
            }

            // Server results are returned as they are and are not mirrored locally here.
            LastError = null;
            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<SolleDex.Models.MonitoringRecord>>(json)
                   ?? new List<SolleDex.Models.MonitoringRecord>();
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Log.Warning("Connection lost while fetching monitoring history; using local cache");
            // On connection loss, the local history is returned and LastError is left unchanged.
            return await LoadStudentMonitoringHistoryLocalAsync(classRoomId, studentId, academicYearId, type);
        }
        catch (Exception ex)
        {
            LastError = "Gagal memuat riwayat monitoring.";
            Log.Error(ex, "Monitoring history failed");
            return new List<SolleDex.Models.MonitoringRecord>();
        }
    }

    private async Task<List<SolleDex.Models.MonitoringRecord>> LoadStudentMonitoringHistoryLocalAsync(
        Guid classRoomId,
        Guid studentId,
        Guid academicYearId,
        SolleDex.Models.MonitoringType type)
    {
        // All records stored locally for the class room are loaded with the three numeric
        // arguments passed as 0. They are then narrowed in memory to this student, year and type,
        // and sorted like the server query.
        var records = await _offlineDb.GetMonitoringRecordsLocalAsync(classRoomId, 0, 0, 0);
        var filtered = records
            .Where(r => r.StudentId == studentId && r.AcademicYearId == academicYearId && r.Type == type)
            .OrderByDescending(r => r.Year)
            .ThenByDescending(r => r.Month)
            .ThenByDescending(r => r.WeekNumber)
            .ToList();

        // Indicators for the type are loaded once and matched to entries by id in memory, instead
        // of one lookup per entry. An entry whose indicator is not in the local store keeps
        // Indicator as null.
        var indicators = await _offlineDb.GetIndicatorsLocalAsync(type);
        foreach (var record in filtered)
        {
            // Entries are fetched per record, so the number of local queries grows with the number
            // of weeks in the history.
            record.Entries = await _offlineDb.GetMonitoringEntriesLocalAsync(record.Id);
            foreach (var entry in record.Entries)
            {
                entry.Indicator = indicators.FirstOrDefault(i => i.Id == entry.IndicatorId);
            }
        }

        return filtered;
    }

    /// <summary>
    /// Set status paraf (dilihat wali kiai) pada sebuah monitoring record.
    /// Kolom parafed_at diisi waktu sekarang.
    /// </summary>
    public async Task<bool> SetMonitoringParafAsync(Guid recordId, bool paraf)
    {
        // An empty id returns false at once without touching LastError.
        if (recordId == Guid.Empty) return false;

        // Paraf changes are never queued: offline, the call fails with a message and nothing is
        // stored locally.
        if (!ServerReachable)
        {
            LastError = "Tidak terhubung ke server.";
            return false;
        }

        try
        {
            await EnsureAuthenticatedAsync();
            var body = new
            {
                paraf_teacher = paraf,
                parafed_at = DateTime.UtcNow
            };
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await _httpClient.PatchAsync($"monitoring_records?id=eq.{recordId}", content);

            // Success is judged by status code alone, and the local mirror is not updated here.
            if (response.IsSuccessStatusCode)
            {
                LastError = null;
                return true;
            }

            LastError = "Gagal memperbarui paraf.";
            var responseBody = await response.Content.ReadAsStringAsync();
            Log.Warning("Monitoring paraf failed: {StatusCode} {Body}", response.StatusCode, responseBody);
            return false;
        }
        catch (Exception ex)
        {
            LastError = "Gagal memperbarui paraf.";
            Log.Error(ex, "Monitoring paraf failed");
            return false;
        }
    }

    /// <summary>
    /// Set paraf kolektif khusus monitoring sekolah untuk satu minggu.
    /// Menandai semua record sekolah pada minggu tsb secara bersamaan.
    /// </summary>
    public async Task<bool> MarkSchoolMonitoringParafAsync(Guid studentId, Guid academicYearId, int week, int month, int year)
    {
        // Offline, this returns false silently: nothing is queued and LastError is not set. The
        // same holds for every failure path below, which only logs a warning.
        if (!ServerReachable) return false;

        try
        {
            await EnsureAuthenticatedAsync();
            // The filter fixes type to "sekolah" and names one week by week_number, month and
            // year. A single PATCH therefore updates every matching record of that student for
            // that week at once.
            var filter =
                $"monitoring_records?student_id=eq.{studentId}&academic_year_id=eq.{academicYearId}" +
                $"&type=eq.sekolah&week_number=eq.{week}&month=eq.{month}&year=eq.{year}";
            var body = new
            {
                parafed = true,
                parafed_at = DateTime.UtcNow
            };
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await _httpClient.PatchAsync(filter, content);

            if (!response.IsSuccessStatusCode)
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                Log.Warning("Auto paraf monitoring failed: {StatusCode} {Body}", response.StatusCode, responseBody);
                return false;
            }

            // Success depends only on the status code; the response body is not inspected for how
            // many rows changed.
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Auto paraf monitoring failed");
            return false;
        }
    }

    /// <summary>
    /// Simpan monitoring mingguan (record + entry status indikator).
    /// Hanya nilai hari yang berubah terhadap baseline (dan catatan bila berubah)
    /// yang dikirim sebagai patch ke RPC <c>save_monitoring_patch</c>.
    /// Bila server tidak terjangkau, perubahan diantrekan dan disimpan lokal.
    /// </summary>
    public async Task<bool> SaveMonitoringWeekAsync(
        SolleDex.Models.MonitoringRecord record,
        IReadOnlyCollection<SolleDex.Models.MonitoringEntry> entries,
        IReadOnlyCollection<SolleDex.Models.MonitoringEntry>? baselineEntries = null,
        string? baselineNotes = null)
    {
        // patch maps indicator id text to a map of day name to value. Only indicators with at
        // least one changed day get a key.
        var patch = new Dictionary<string, Dictionary<string, int?>>();
        foreach (var entry in entries)
        {
            // The baseline entry is found by IndicatorId. With no baseline collection, or no
            // matching entry, every baseline day is null.
            var beforeEntry = baselineEntries?.FirstOrDefault(x => x.IndicatorId == entry.IndicatorId);
            var days = new Dictionary<string, int?>();

            // A day is sent only when its value differs from the baseline. A day set back to null
            // is sent as null, and with no baseline every non-null day counts as changed.
            void addDay(string key, int? value, int? baseline)
            {
                if (!value.HasValue && !baseline.HasValue) return;
                if (value == baseline) return;
                days[key] = value;
            }

            // Example: baseline Senin 2, Selasa 1, Rabu null against current Senin 2, Selasa null,
            // Rabu 3 gives days {"selasa": null, "rabu": 3}. Senin is equal to its baseline and is
            // left out.
            addDay("senin", entry.Senin, beforeEntry?.Senin);
            addDay("selasa", entry.Selasa, beforeEntry?.Selasa);
            addDay("rabu", entry.Rabu, beforeEntry?.Rabu);
            addDay("kamis", entry.Kamis, beforeEntry?.Kamis);
            addDay("jumat", entry.Jumat, beforeEntry?.Jumat);
            addDay("sabtu", entry.Sabtu, beforeEntry?.Sabtu);
            addDay("ahad", entry.Ahad, beforeEntry?.Ahad);

            if (days.Count > 0)
            {
                patch[entry.IndicatorId.ToString()] = days;
            }
        }
        // Notes are compared after trimming, with null treated as empty, so "  izin " against
        // "izin", or null against "", counts as unchanged.
        var notes = (record.Notes ?? "").Trim();
        var notesChanged = notes != (baselineNotes ?? "").Trim();
        // With no changed day and unchanged notes, nothing is sent, queued or mirrored, and the
        // call reports success.
        if (patch.Count == 0 && !notesChanged) return true;

        // The record is identified by student, class room, academic year, type, week, month and
        // year rather than by id. notes is null when unchanged, and entries carries only the
        // changed days.
        var payload = new
        {
            student_id = record.StudentId,
            class_room_id = record.ClassRoomId,
            academic_year_id = record.AcademicYearId,
            type = record.Type.ToString().ToLowerInvariant(),
            week_number = record.WeekNumber,
            month = record.Month,
            year = record.Year,
            notes = notesChanged ? notes : null,
            entries = patch
        };
        // The JSON is built once, before the reachability check, so the online request and the
        // queued offline call carry the same payload.
        var json = JsonConvert.SerializeObject(payload);

        if (!ServerReachable)
        {
            return await QueueMonitoringWeekAsync();
        }

        try
        {
            await EnsureAuthenticatedAsync();
            using var response = await _httpClient.PostAsync("rpc/save_monitoring_patch",
                new StringContent(json, Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode)
            {
                // Unlike the fixed messages elsewhere, LastError here receives the raw response
                // body.
                LastError = await response.Content.ReadAsStringAsync();
                return false;
            }

            // The RPC result is read as a single Guid. A non-empty value replaces record.Id, so
            // the mirror row written next uses the server's id.
            var savedId = JsonConvert.DeserializeObject<Guid>(await response.Content.ReadAsStringAsync());
            if (savedId != Guid.Empty) record.Id = savedId;
            // The mirror is written, and marked as synced, only after the server has accepted the
            // patch.
            await MirrorMonitoringWeekAsync(record, entries, synced: true);
            LastError = null;
            return true;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            // A connection failure during the request falls back to the same queue path as offline
            // mode. Other exceptions are not caught here and reach the caller.
            return await QueueMonitoringWeekAsync();
        }

        // Rows for this record in the 'error' state are switched to the RPC operation with the new
        // payload and set back to pending; then the patch is queued as the same rpc call the online
        // path makes, and the local mirror is written unsynced.
        async Task<bool> QueueMonitoringWeekAsync()
        {
            // The record id is matched in the "N" format, which is 32 hex digits with no hyphens.
            var parameters = new SqliteParameter[]
            {
                new("@payload", json),
                new("@dirty_id", record.Id.ToString("N"))
            };
            await _offlineDb.ExecuteAsync("""
                UPDATE sync_queue
                SET operation = 'rpc_save_monitoring_patch', status = 'pending', payload = @payload, last_error = NULL
                WHERE table_name = 'monitoring_records' AND dirty_primary_key = @dirty_id AND status = 'error'
            """, parameters);
            // The queued item targets the same rpc/save_monitoring_patch endpoint with the same
            // JSON the online path posts.
            await _offlineDb.EnqueueAsync("rpc/save_monitoring_patch", "rpc", json);
            await MirrorMonitoringWeekAsync(record, entries, synced: false);
            // Success is reported once both queue calls return; a failed mirror write is only
            // logged inside MirrorMonitoringWeekAsync.
            return true;
        }
    }

    private async Task MirrorMonitoringWeekAsync(
        SolleDex.Models.MonitoringRecord record,
        IReadOnlyCollection<SolleDex.Models.MonitoringEntry> entries, bool synced)
    {
        try
        {
            // Records and entries without an id get a new one and a CreatedAt here, so the local
            // store always receives a keyed row.
            if (record.Id == Guid.Empty)
            {
                record.Id = Guid.NewGuid();
                record.CreatedAt = DateTime.UtcNow;
            }

            record.UpdatedAt = DateTime.UtcNow;
            await _offlineDb.SaveMonitoringRecordAsync(record, synced);
            foreach (var entry in entries)
            {
                if (entry.Id == Guid.Empty)
                {
                    entry.Id = Guid.NewGuid();
                    entry.CreatedAt = DateTime.UtcNow;
                }

                entry.UpdatedAt = DateTime.UtcNow;
                // Each entry is pointed at the record's id, which may have just been assigned
                // above or replaced by the server id. This keeps entries linked to the mirrored
                // record.
                entry.MonitoringRecordId = record.Id;
                await _offlineDb.SaveMonitoringEntryAsync(entry, synced);
            }
        }
        catch (Exception ex)
        {
            // Mirror failures are logged and swallowed, so a save already accepted by the server
            // or the queue still reports success.
            Log.Warning(ex, "Mirror monitoring week failed");
        }
    }

    // -------------------------------------------------------------------
    // SEMESTER (Quran Mudarrisan)
    // -------------------------------------------------------------------

    public async Task<List<SolleDex.Models.Semester>> GetSemestersAsync(Guid academicYearId)
    {
        // Offline reads filter mirrored semesters by academic year and return them in stored
        // order, without the name ordering the server applies.
        if (!ServerReachable)
        {
            var all = await _offlineDb.GetMirrorRowsAsync<SolleDex.Models.Semester>("semesters");
            return (from s in all where s.AcademicYearId == academicYearId select s).ToList();
        }

        // This method has no try/catch, so authentication errors, connection errors, and the
        // exception EnsureSuccessStatusCode throws on a non-success status all reach the caller.
        await EnsureAuthenticatedAsync();
        using var response = await _httpClient.GetAsync(
            $"semesters?academic_year_id=eq.{academicYearId}&select=*&order=name.asc");
        response.EnsureSuccessStatusCode();
        var semesters = JsonConvert.DeserializeObject<List<SolleDex.Models.Semester>>(
                            await response.Content.ReadAsStringAsync()) ?? new List<SolleDex.Models.Semester>();
        // Each fetched semester is mirrored by id for later offline reads.
        foreach (var s in semesters)
        {
            await _offlineDb.SaveMirrorRowAsync("semesters", s.Id.ToString(), s);
        }
        return semesters;
    }

    public async Task<bool> SaveSemesterAsync(SolleDex.Models.Semester semester)
    {
        if (!ServerReachable)
        {
            // Offline creates get a client id at once, so the queued payload and the mirror row
            // share it. Unlike the online body, this payload includes that id.
            var isNew = semester.Id == Guid.Empty;
            if (isNew) semester.Id = Guid.NewGuid();
            // Name is converted with ToString and lowercased, and dates are sent as yyyy-MM-dd
            // text or null, matching the online body.
            var payload = new
            {
                id = semester.Id,
                academic_year_id = semester.AcademicYearId,
                name = semester.Name.ToString().ToLowerInvariant(),
                start_date = semester.StartDate?.ToString("yyyy-MM-dd"),
                end_date = semester.EndDate?.ToString("yyyy-MM-dd"),
                is_active = semester.IsActive
            };
            return await QueueWriteAsync(
                "semesters",
                isNew ? "upsert" : "update",
                payload,
                () => _offlineDb.SaveMirrorRowAsync("semesters", semester.Id.ToString(), semester));
        }

        // As in GetSemestersAsync, exceptions from authentication or from the request itself are
        // not caught here.
        await EnsureAuthenticatedAsync();
        // The body omits id, so on a POST the server assigns it and semester.Id stays Guid.Empty
        // in the caller's object.
        var json = JsonConvert.SerializeObject(new
        {
            academic_year_id = semester.AcademicYearId,
            name = semester.Name.ToString().ToLowerInvariant(),
            start_date = semester.StartDate?.ToString("yyyy-MM-dd"),
            end_date = semester.EndDate?.ToString("yyyy-MM-dd"),
            is_active = semester.IsActive
        });
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        if (semester.Id == Guid.Empty)
        {
            response = await _httpClient.PostAsync("semesters", content);
        }
        else
        {
            response = await _httpClient.PatchAsync($"semesters?id=eq.{semester.Id}", content);
        }
        // The try/finally only guarantees the response is disposed. LastError gets the raw body on
        // failure and is not cleared on success.
        try
        {
            if (response.IsSuccessStatusCode) return true;
            LastError = await response.Content.ReadAsStringAsync();
            return false;
        }
        finally
        {
            response.Dispose();
        }
    }

    public async Task<List<SolleDex.Models.MonitoringIndicator>> GetMonitoringIndicatorsAsync(SolleDex.Models.MonitoringType type)
    {
        if (!ServerReachable)
        {
            return await _offlineDb.GetIndicatorsLocalAsync(type);
        }

        try
        {
            await EnsureAuthenticatedAsync();
            // Only active indicators of the given type are requested, ordered by sort_order.
            var query = $"monitoring_indicators?type=eq.{type.ToString().ToLowerInvariant()}&is_active=eq.true&select=*&order=sort_order.asc";
            var response = await _httpClient.GetAsync(query);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                Log.Warning("Indicator query failed: {StatusCode} {Body}", response.StatusCode, body);
                return new List<SolleDex.Models.MonitoringIndicator>();
            }

            var json = await response.Content.ReadAsStringAsync();
            var indicators = JsonConvert.DeserializeObject<List<SolleDex.Models.MonitoringIndicator>>(json)
                          ?? new List<SolleDex.Models.MonitoringIndicator>();
            // Each fetched indicator is written locally with SaveIndicatorLocalAsync. A
            // non-success status skips this step and returns an empty list without setting
            // LastError.
            foreach (var i in indicators)
            {
                await _offlineDb.SaveIndicatorLocalAsync(i);
            }
            return indicators;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Log.Warning("Connection lost while fetching indicators; using local cache");
            return await _offlineDb.GetIndicatorsLocalAsync(type);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Indicator query failed");
            return new List<SolleDex.Models.MonitoringIndicator>();
        }
    }

    public async Task<List<SolleDex.Models.MonitoringEntry>> GetMonitoringEntriesAsync(Guid recordId)
    {
        // Offline entries come from the local store for that record id.
        if (!ServerReachable)
        {
            return await _offlineDb.GetMonitoringEntriesLocalAsync(recordId);
        }

        try
        {
            await EnsureAuthenticatedAsync();
            // Entries come back oldest first by created_at and, unlike indicators and information
            // rows, are not written to the local store.
            var query = $"monitoring_entries?monitoring_record_id=eq.{recordId}&select=*&order=created_at.asc";
            var response = await _httpClient.GetAsync(query);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                Log.Warning("Monitoring entry query failed: {StatusCode} {Body}", response.StatusCode, body);
                return new List<SolleDex.Models.MonitoringEntry>();
            }

            var json = await response.Content.ReadAsStringAsync();
            var entries = JsonConvert.DeserializeObject<List<SolleDex.Models.MonitoringEntry>>(json)
                       ?? new List<SolleDex.Models.MonitoringEntry>();
            return entries;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Log.Warning("Connection lost while fetching monitoring entries; using local cache");
            return await _offlineDb.GetMonitoringEntriesLocalAsync(recordId);
        }
        catch (Exception ex)
        {
            // Other failures return an empty list; this method never sets LastError.
            Log.Error(ex, "Monitoring entry query failed");
            return new List<SolleDex.Models.MonitoringEntry>();
        }
    }
}
