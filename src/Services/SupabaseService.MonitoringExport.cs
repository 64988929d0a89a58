/*
 * Builds the rows of a monthly monitoring export and sends monitoring and assessment data to the
 * backend over PostgREST-style REST queries and RPC calls, using the partial class's shared
 * _httpClient, _offlineDb and LastError. GetReportDataAsync merges three sources into one flat,
 * sorted list of ExportRow: attendance rows per student and day, monitoring entries per indicator
 * and week, and a weekly completion status. It gets the monitoring entries from
 * GetMonitoringEntriesForClassesAsync and fixes each entry's week with NormalizeMonitoringWeek.
 * Monitoring saves are queued in the offline store rather than posted at once. The nested private
 * classes are JSON shapes for settings rows and auth responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolleDex.Models;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace SolleDex.Services;

public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
{
    /// <summary>
    /// Binds only the value column of a settings row; Json.NET skips other JSON members by default,
    /// so extra columns do no harm.
    /// </summary>
    private sealed class PortalRolesSettingRow
    {
        [JsonProperty("value")]
        public PortalRolesSettingValue Value { get; set; }
    }

    private sealed class PortalRolesSettingValue
    {
        [JsonProperty("enabled")]
        public List<string> Enabled { get; set; }
    }

    private sealed class MaintenanceSettingRow
    {
        [JsonProperty("value")]
        public MaintenanceSettingValue Value { get; set; }
    }

    /// <summary>
    /// Requested is nullable, so a missing "requested" key stays null instead of reading as false;
    /// StartsAt and EndsAt stay raw strings and are not parsed here.
    /// </summary>
    private sealed class MaintenanceSettingValue
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("requested")]
        public bool? Requested { get; set; }

        [JsonProperty("startsAt")]
        public string StartsAt { get; set; }

        [JsonProperty("endsAt")]
        public string EndsAt { get; set; }
    }

    private sealed class SchoolIdCache
    {
        public Guid SchoolId { get; set; }
    }

    /// <summary>
    /// The initializers keep the string fields non-null when the JSON omits them, and TokenType
    /// falls back to "bearer".
    /// </summary>
    private class AuthResponse
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; } = "";
        [JsonProperty("refresh_token")] public string RefreshToken { get; set; } = "";
        [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
        [JsonProperty("user")] public AuthUser User { get; set; }
        [JsonProperty("token_type")] public string TokenType { get; set; } = "bearer";
    }

    private class AuthUser
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
    }

    private class GoTrueErrorResponse
    {
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("error_description")] public string ErrorDescription { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    private class NisnLoginResult
    {
        [JsonProperty("email")] public string Email { get; set; } = "";
        [JsonProperty("login_secret")] public string LoginSecret { get; set; } = "";
    }

            /// <summary>
            /// Writes to days only when value differs from previous, so unchanged days never
            /// appear. For example, value 3 with previous null stores 3, and value null with
            /// previous 2 stores null under that day. Two nulls or two equal numbers leave the
            /// dictionary untouched.
            /// </summary>
            private static void SetChangedDay(IDictionary<string, int?> days, string day, int? value, int? previous)
        {
            if (value != previous)
            {
                days[day] = value;
            }
        }

    /// <summary>
    /// Fails fast when the server is unreachable, then authenticates and posts the payload to
    /// rpc/name. A non-success status, an empty array or a null result all end in an
    /// InvalidOperationException.
    /// </summary>
    private async Task<AssessmentAttempt> AssessmentConnectionRpcAsync(string name, object payload)
    {
        if (!ServerReachable) throw new InvalidOperationException("Tidak terhubung ke server asesmen.");
        await EnsureAuthenticatedAsync();
        // A single six-second token covers both the POST and the body read, so a slow response is
        // cancelled instead of waiting forever.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        using var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync("rpc/" + name, content, cts.Token).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Status koneksi asesmen belum dapat dikonfirmasi. Jawaban tetap disimpan di perangkat.");
        var parsed = JToken.Parse(json);
        // An RPC can return a set or a single object. For an array only the first element is used,
        // and an empty array gives null.
        var token = parsed is JArray array ? array.First : parsed;
        return token?.ToObject<AssessmentAttempt>()
            ?? throw new InvalidOperationException("Sesi asesmen tidak tersedia.");
    }

    /// <summary>
    /// Attendance is filtered only by classId, the completion query drops that filter when
    /// schoolWide is true, and monitoring covers every class in classIds. With schoolWide false and
    /// no classId, classIds stays empty, so no monitoring rows are added.
    /// </summary>
    public async Task<List<ExportRow>> GetReportDataAsync(Guid? classId, bool schoolWide, int month, int year)
    {
        var rows = new List<ExportRow>();
        string classFilter = classId.HasValue
            ? $"&class_id=eq.{Uri.EscapeDataString(classId.Value.ToString())}"
            : "";

        var classIds = new List<Guid>();
        if (schoolWide)
        {
            var classes = await GetClassRoomsAsync();
            foreach (var room in classes)
                classIds.Add(room.Id);
        }
        else if (classId.HasValue)
        {
            classIds.Add(classId.Value);
        }

        // --- Fetch attendance ---
        string attUrl = $"attendance?month=eq.{month}&year=eq.{year}&deleted_at=is.null{classFilter}";
        const string attendanceSelect = "class_id,student_id,day,reason,profiles(full_name,classes:class_id(name,academic_year))";
        // cadangan lama untuk dukung tahun ajaran lama yang belum dimigrasikan
        const string legacyAttendanceSelect = "class_id,student_id,day,reason,profiles(full_name,classes:class_id(name))";
        string attendanceUrl = attUrl + $"&select={attendanceSelect}";
        string legacyAttendanceUrl = attUrl + $"&select={legacyAttendanceSelect}";

        // If the first query returns no rows, the same query is repeated without academic_year in
        // the nested class select.
        string attResponse = await _httpClient.GetStringAsync(attendanceUrl);
        var attData = JArray.Parse(attResponse);
        // Jika 0 baris, mungkin kolom academic_year belum ada — coba query lama
        if (attData.Count == 0)
        {
            attResponse = await _httpClient.GetStringAsync(legacyAttendanceUrl);
            attData = JArray.Parse(attResponse);
        }

        foreach (var row in attData)
        {
            var profile = row["profiles"];
            var cls = profile?["classes"];
            // The week comes from the day of the month as (day - 1) / 7 + 1, clamped to 1..5. Day
            // 15 gives 14/7+1 = 3, day 31 gives 5, and a day that does not parse gives week 1. A
            // reason outside the mapped codes gets an empty Indicator.
            rows.Add(new ExportRow
            {
                ClassName = cls?["name"]?.ToString() ?? "",
                StudentName = profile?["full_name"]?.ToString() ?? "",
                TypeLabel = "Presensi",
                Indicator = (
                    row["reason"]?.ToString() == "present" ? "Hadir" :
                    row["reason"]?.ToString() == "holiday" ? "Libur" :
                    row["reason"]?.ToString() == "absent" ? "Tidak Hadir" :
                    row["reason"]?.ToString() == "pts_day" ? "Hari PTS" :
                    row["reason"]?.ToString() == "pas_day" ? "Hari PAS" :
                    row["reason"]?.ToString() == "pkg_pu_day" ? "Hari PKG/PU" :
                    row["reason"]?.ToString() == "ukk_day" ? "Hari UKK" :
                    row["reason"]?.ToString() == "field_activity" ? "Kegiatan Lapangan" :
                    row["reason"]?.ToString() == "false_entry" ? "Kurang Presensi" :
                    row["reason"]?.ToString() == "izin" ? "Izin" :
                    row["reason"]?.ToString() == "alpa" ? "Alpa" :
                    row["reason"]?.ToString() == "sakit" ? "Sakit" :
                    row["reason"]?.ToString() == "bolos" ? "Bolos" : ""
                ),
                WeekNumber = (int.TryParse(row["day"]?.ToString(), out int wk) ? Math.Min(Math.Max((wk - 1) / 7 + 1, 1), 5) : 1)
            });
        }

        // --- Fetch monitoring entries ---
        var monitoringEntries = new List<MonitoringEntry>();
        // Sends one request per distinct class, so a class listed twice is fetched only once.
        foreach (var classIdValue in classIds.Distinct())
        {
            var batch = await GetMonitoringEntriesForClassesAsync(month, year, new[] { classIdValue });
            monitoringEntries.AddRange(batch);
        }

        foreach (var entry in monitoringEntries
                     .OrderBy(item => item.Indicator?.SortOrder ?? 0)
                     .ThenBy(item => item.Indicator?.Name))
        {
            if (!classIds.Contains(entry.ClassId)) continue;
            // The week is clamped to the month's real week count. Thirty days give (30+6)/7 = 5
            // weeks, so an entry without its own week and with indicator week 7 lands in week 5.
            int exportWeek = NormalizeMonitoringWeek(entry.Indicator?.WeekNumber ?? 0, entry.WeekNumber, monthDayCount: DateTime.DaysInMonth(year, month));

            // Monitoring rows have empty class and student names, so the final sort puts them
            // before any attendance row that has a name. An unknown indicator type is shown as its
            // raw value.
            rows.Add(new ExportRow
            {
                ClassName = "",
                StudentName = "",
                TypeLabel = entry.Indicator?.IndicatorType switch
                {
                    "academic" => "📝 Nilai Akademik",
                    "health" => "💚 Kesehatan",
                    "action" => "✓ Tindakan",
                    _ => entry.Indicator?.IndicatorType ?? ""
                },
                Indicator = entry.Indicator?.Name ?? "",
                WeekNumber = exportWeek,
                SortOrder = entry.Indicator?.SortOrder ?? 0
            });
        }

        // --- Fetch monitoring status per week (is_completed flag) ---
        var completionUrl = schoolWide
            ? $"monitoring_completion?select=week_number,is_completed&month=eq.{month}&year=eq.{year}"
            : $"monitoring_completion?select=week_number,is_completed&month=eq.{month}&year=eq.{year}{classFilter}";

        // A week_number that is missing or outside 1..5 drops the row, and a missing is_completed
        // counts as not filled in.
        var completionData = await _httpClient.GetStringAsync(completionUrl);
        foreach (var row in JArray.Parse(completionData))
        {
            int wk = row["week_number"]?.Value<int>() ?? 0;
            if (wk >= 1 && wk <= 5)
            {
                rows.Add(new ExportRow
                {
                    ClassName = "",
                    StudentName = "",
                    TypeLabel = "STATUS MONITORING",
                    Indicator = (row["is_completed"]?.Value<bool>() ?? false) ? "Sudah Lengkap" : "Belum Diisi",
                    WeekNumber = wk
                });
            }
        }

        // Rows are ordered by class, student, type label, week, SortOrder and then indicator name.
        // Text comparisons ignore case under the current culture.
        rows.Sort((a, b) =>
        {
            int classCompare = string.Compare(a.ClassName, b.ClassName, StringComparison.CurrentCultureIgnoreCase);
            if (classCompare != 0) return classCompare;
            int nameCompare = string.Compare(a.StudentName, b.StudentName, StringComparison.CurrentCultureIgnoreCase);
            if (nameCompare != 0) return nameCompare;
            int typeCompare = string.Compare(a.TypeLabel, b.TypeLabel, StringComparison.CurrentCultureIgnoreCase);
            if (typeCompare != 0) return typeCompare;
            int weekCompare = a.WeekNumber.CompareTo(b.WeekNumber);
            if (weekCompare != 0) return weekCompare;
            int orderCompare = a.SortOrder.CompareTo(b.SortOrder);
            if (orderCompare != 0) return orderCompare;
            return string.Compare(a.Indicator, b.Indicator, StringComparison.CurrentCultureIgnoreCase);
        });

        return rows;
    }

    /// <summary>
    /// Returns true once the patch is queued and mirrored. It does not wait for the server. Any
    /// exception is stored in LastError and gives false.
    /// </summary>
    public async Task<bool> SaveMonitoringPatchAsync(MonitoringRecord record, IReadOnlyCollection<MonitoringEntry> entries)
    {
        var payload = new { p_record = record, p_entries = entries, p_notify = true };
        var json = JsonConvert.SerializeObject(payload);
        try
        {
            // The RPC call is enqueued before the local mirror runs. If mirroring then throws, the
            // queued patch stays queued even though the method returns false.
            await _offlineDb.EnqueueAsync("rpc/save_monitoring_patch", "rpc", json);
            await MirrorMonitoringWeekAsync(record, entries, false);
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The monitoring entries of a month's records for the given classes, each carrying its
    /// indicator and its record's class and week.
    /// </summary>
    private async Task<IEnumerable<MonitoringEntry>> GetMonitoringEntriesForClassesAsync(int month, int year, Guid[] classIds)
    {
        // An empty class list returns at once, so no request is sent with an empty in.() filter.
        if (classIds.Length == 0) return [];
        var records = JArray.Parse(await _httpClient.GetStringAsync(
            $"monitoring_records?month=eq.{month}&year=eq.{year}&class_room_id=in.({string.Join(",", classIds)})" +
            "&select=class_room_id,week_number,entries:monitoring_entries(*,indicator:monitoring_indicators(*))"));
        var entries = new List<MonitoringEntry>();
        foreach (var record in records)
        {
            foreach (var entry in record["entries"]?.ToObject<List<MonitoringEntry>>() ?? [])
            {
                // The class and week are copied from the parent record onto each entry. A missing
                // class_room_id makes the cast throw, and a missing week becomes 0, which
                // NormalizeMonitoringWeek later replaces.
                entry.ClassId = (Guid)record["class_room_id"]!;
                entry.WeekNumber = record.Value<int?>("week_number") ?? 0;
                entries.Add(entry);
            }
        }
        return entries;
    }

    /// <summary>
    /// The week an entry belongs to in a month's recap: the record's own week, else the indicator's,
    /// kept within the weeks the month really has (four for a 28-day February, five otherwise).
    /// </summary>
    private static int NormalizeMonitoringWeek(int indicatorWeek, int entryWeek, int monthDayCount)
    {
        // An entry week of 0 or less falls back to the indicator's week. If both are 0 or less the
        // clamp gives week 1, and indicator week 6 in a 31-day month gives 5.
        var week = entryWeek > 0 ? entryWeek : indicatorWeek;
        return Math.Clamp(week, 1, (monthDayCount + 6) / 7);
    }
}
