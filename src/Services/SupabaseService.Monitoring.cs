/*
 * Builds the monthly learning-monitoring recap as flat export rows. GetMonitoringReportAsync first
 * settles which classes to include: the given class, or every class from GetClassRoomsAsync when
 * schoolWide is set. It then fetches that month's monitoring_records in one query, with the
 * student, the class and each indicator's day scores embedded. Each record becomes one ExportRow
 * per indicator entry, and the rows are sorted at the end. Failures never throw to the caller;
 * they set LastError and return an empty list, while ScoreCell formats the seven day columns.
 */
using SolleDex.Models;
using Newtonsoft.Json;
using Serilog;

namespace SolleDex.Services;

/// <summary>
/// The weekly learning-monitoring feature — <c>monitoring_records</c> plus its
/// indicators and score entries.
/// </summary>
public partial class SupabaseService
{
    /// <summary>
    /// Flat export rows for a month and one class, or the whole school when
    /// <paramref name="schoolWide"/> is set.
    /// </summary>
    public async Task<List<ExportRow>> GetMonitoringReportAsync(Guid? classId, bool schoolWide, int month, int year)
    {
        // The offline check runs before authentication, so no request is attempted and the caller
        // gets the message with an empty list.
        if (!ServerReachable)
        {
            LastError = "Tidak ada koneksi. Rekap monitoring membutuhkan data terbaru dari server.";
            return new List<ExportRow>();
        }

        try
        {
            await EnsureAuthenticatedAsync();
            // LastError is cleared only after authentication succeeds; if authentication throws,
            // the catch block sets its own message instead.
            LastError = null;

            var classIds = new List<Guid>();
            // A concrete classId takes priority over schoolWide; when neither is supplied,
            // classIds stays empty.
            if (classId.HasValue)
            {
                classIds.Add(classId.Value);
            }
            else if (schoolWide)
            {
                var rooms = await GetClassRoomsAsync();
                classIds.AddRange(rooms.Select(room => room.Id));
            }

            // This also covers a school-wide request that finds no rooms; LastError stays null, so
            // an empty list here is not reported as an error.
            if (classIds.Count == 0)
            {
                return new List<ExportRow>();
            }

            // The ids are joined into a PostgREST in-filter, for example two classes give
            // class_room_id=in.(idA,idB); the select embeds the related tables through their
            // foreign keys.
            var classFilter = string.Join(",", classIds);
            var endpoint =
                $"monitoring_records?month=eq.{month}&year=eq.{year}&class_room_id=in.({classFilter})" +
                "&select=id,student_id,type,week_number,notes,Student:profiles!student_id(id,full_name),ClassRoom:class_rooms(name)," +
                "Entries:monitoring_entries(senin,selasa,rabu,kamis,jumat,sabtu,ahad,Indicator:monitoring_indicators(name,sort_order))" +
                "&order=week_number.asc";

            var response = await _httpClient.GetAsync(endpoint);

            // The raw error body goes only to the log, and the user sees a generic message.
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                LastError = "Gagal memuat data monitoring.";
                Log.Warning("Failed to fetch monitoring rekap: {StatusCode} {Body}", response.StatusCode, errorBody);
                return new List<ExportRow>();
            }

            var json = await response.Content.ReadAsStringAsync();
            // A body that deserializes to null is treated as no records, so the method returns
            // zero rows and no error.
            var monitoringRecords = JsonConvert.DeserializeObject<List<MonitoringRecord>>(json) ?? new List<MonitoringRecord>();
            var rows = new List<ExportRow>();

            foreach (var record in monitoringRecords)
            {
                // If the record's own student_id column is empty, the id comes from the embedded
                // profile, and Guid.Empty is used when both are missing.
                var studentId = record.StudentId != Guid.Empty ? record.StudentId : record.Student?.Id ?? Guid.Empty;
                // Placeholder names keep a row readable and sortable when the embedded join comes
                // back without a name.
                var studentName = string.IsNullOrWhiteSpace(record.Student?.FullName) ? "Siswa" : record.Student!.FullName;
                var className = string.IsNullOrWhiteSpace(record.ClassRoom?.Name) ? "Kelas" : record.ClassRoom!.Name;
                var typeLabel = record.Type == MonitoringType.Rumah ? "Rumah" : "Sekolah";
                var weekLabel = $"Minggu {record.WeekNumber}";
                var notes = record.Notes ?? string.Empty;

                // Null Entries counts as none; entries without an indicator sort as order 0 and
                // then by a null name.
                var entries = (record.Entries ?? new List<MonitoringEntry>())
                    .OrderBy(entry => entry.Indicator?.SortOrder ?? 0)
                    .ThenBy(entry => entry.Indicator?.Name)
                    .ToList();

                // A week with no indicator rows still gets one row so the
                // student/week stays visible in the export.
                if (entries.Count == 0)
                {
                    rows.Add(new ExportRow
                    {
                        StudentId = studentId,
                        StudentName = studentName,
                        ClassName = className,
                        TypeLabel = typeLabel,
                        WeekLabel = weekLabel,
                        WeekNumber = record.WeekNumber,
                        Indicator = "—",
                        IndicatorOrSubject = $"{typeLabel} · {weekLabel}",
                        Notes = notes
                    });
                    continue;
                }

                // One row per indicator, so a week with five indicators yields five rows that
                // share the student, type, week and notes.
                foreach (var entry in entries)
                {
                    var indicatorName = string.IsNullOrWhiteSpace(entry.Indicator?.Name) ? "Indikator" : entry.Indicator!.Name;

                    // Value carries the entry's TotalScore, while the day columns hold display
                    // strings from ScoreCell.
                    rows.Add(new ExportRow
                    {
                        StudentId = studentId,
                        StudentName = studentName,
                        ClassName = className,
                        TypeLabel = typeLabel,
                        WeekLabel = weekLabel,
                        WeekNumber = record.WeekNumber,
                        SortOrder = entry.Indicator?.SortOrder ?? 0,
                        Indicator = indicatorName,
                        IndicatorOrSubject = $"{typeLabel} · {weekLabel} · {indicatorName}",
                        Senin = ScoreCell(entry.Senin),
                        Selasa = ScoreCell(entry.Selasa),
                        Rabu = ScoreCell(entry.Rabu),
                        Kamis = ScoreCell(entry.Kamis),
                        Jumat = ScoreCell(entry.Jumat),
                        Sabtu = ScoreCell(entry.Sabtu),
                        Ahad = ScoreCell(entry.Ahad),
                        Value = entry.TotalScore,
                        Notes = notes
                    });
                }
            }

            // Rows are ordered by class, student, type label, week number, then indicator order
            // with the name as tie-breaker. Because "Rumah" sorts before "Sekolah", a student's
            // home rows come before school rows for the same week.
            rows.Sort((a, b) =>
            {
                var classCompare = string.Compare(a.ClassName, b.ClassName, StringComparison.CurrentCultureIgnoreCase);
                if (classCompare != 0) return classCompare;
                var studentCompare = string.Compare(a.StudentName, b.StudentName, StringComparison.CurrentCultureIgnoreCase);
                if (studentCompare != 0) return studentCompare;
                var typeCompare = string.Compare(a.TypeLabel, b.TypeLabel, StringComparison.CurrentCultureIgnoreCase);
                if (typeCompare != 0) return typeCompare;
                var weekCompare = a.WeekNumber.CompareTo(b.WeekNumber);
                if (weekCompare != 0) return weekCompare;
                return a.SortOrder == b.SortOrder
                    ? string.Compare(a.Indicator, b.Indicator, StringComparison.CurrentCultureIgnoreCase)
                    : a.SortOrder.CompareTo(b.SortOrder);
            });

            Log.Information("Fetched {Count} monitoring rekap rows for export", rows.Count);
            return rows;
        }
        catch (Exception ex)
        {
            // This catches authentication, network and JSON failures alike, all with the same
            // user-facing message.
            LastError = "Gagal memuat data monitoring.";
            Log.Error(ex, "Error fetching monitoring rekap data");
            return new List<ExportRow>();
        }
    }

    /// <summary>A day's score as the recap shows it; a day with no entry is a dash.</summary>
    private static string ScoreCell(int? dayScore) => dayScore?.ToString() ?? "—";
}
