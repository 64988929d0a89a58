/*
 * Reads and writes score activity, subjects, class-subject links, student extracurriculars,
 * classrooms and academic years through the shared _httpClient, using PostgREST-style table URLs
 * with select, eq., in. and order parameters. Most public methods first check ServerReachable and
 * then await EnsureAuthenticatedAsync before sending anything. Methods that build their own
 * requests catch exceptions and report failure as a value: a tuple carrying an error text, or null
 * with LastError set. Embed, PersonName, ScoreCategoryLabel and SubjectError are shared helpers
 * for flattening embedded JSON and turning server error bodies into messages. The two Save methods
 * also work offline by assigning ids locally and passing the row to QueueWriteAsync with a
 * callback that writes the local copy.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;
using SolleDex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SolleDex.Services;

public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
{
    /// <summary>Aktivitas input nilai terbaru (papan monitoring).</summary>
    public async Task<(List<ScoreInputEvent> Rows, string? Error)> GetRecentScoreActivityAsync(int limit = 40)
    {
        // The list is created before the reachability check so that every return path, including
        // errors, hands back a non-null list.
        var rows = new List<ScoreInputEvent>();
        if (!ServerReachable)
            return (rows, "Perlu koneksi internet.");

        try
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);

            // scores links to profiles twice, once for the student and once for the grader, so
            // each embed names its foreign key after the "!" to say which relation to follow.
            // class_subject then nests subject, class_room and teacher, so one request yields
            // every name the monitoring row needs.
            const string selectEmbed = "id,category,title,score,updated_at," +
                "student:profiles!scores_student_id_fkey(full_name)," +
                "grader:profiles!scores_graded_by_fkey(full_name)," +
                "class_subject:class_subjects(subject:subjects(name),class_room:class_rooms(name),teacher:profiles!class_subjects_teacher_id_fkey(full_name))";

            // Rows are newest first by updated_at, and limit caps how many come back. The default
            // of 40 gives at most 40 events.
            var url = $"scores?select={selectEmbed}&order=updated_at.desc&limit={limit}";
            using var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Recent score activity failed: {Status} {Body}", response.StatusCode, body);
                return (rows, "Gagal memuat aktivitas nilai.");
            }

            // A successful reply that is not a JSON array yields an empty list with no error, so
            // callers cannot tell it apart from "no activity".
            if (JToken.Parse(body) is not JArray arr)
                return (rows, null);

            foreach (var item in arr)
            {
                // Embedded relations may arrive as an object or as a one-element array. Embed
                // normalises both, so the later ["teacher"], ["class_room"] and ["subject"]
                // lookups work either way.
                var classSubject = Embed(item["class_subject"]);
                var graderName = PersonName(item["grader"]);
                var teacherName = PersonName(classSubject?["teacher"]);
                var score = D(item["score"]);
                // If updated_at is missing or unparsable, TryParse leaves updatedAt at default.
                // The initializer below replaces that with the current UTC time. RoundtripKind
                // keeps the offset or Z marker of an ISO string.
                DateTime.TryParse((string?)item["updated_at"], null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var updatedAt);

                // Name fallbacks run in order. TeacherName prefers the grader, then the
                // class-subject teacher, then a generic label. For example, an empty grader with
                // teacher "Ani" gives "Ani". ScoreText uses "0.##", so 90 becomes "90", 87.5 stays
                // "87.5", 86.666 becomes "86.67", and a null score shows a dash.
                rows.Add(new ScoreInputEvent
                {
                    Id = G(item["id"]),
                    TeacherName = string.IsNullOrWhiteSpace(graderName)
                        ? (string.IsNullOrWhiteSpace(teacherName) ? "Guru" : teacherName!)
                        : graderName!,
                    ClassName = S(Embed(classSubject?["class_room"])?["name"]) ?? "Kelas",
                    SubjectName = S(Embed(classSubject?["subject"])?["name"]) ?? "Mapel",
                    StudentName = PersonName(item["student"]) is { Length: > 0 } sn ? sn : "Siswa",
                    CategoryLabel = ScoreCategoryLabel(S(item["category"])),
                    Title = S(item["title"]) ?? "",
                    ScoreText = score == null ? "—" : score.Value.ToString("0.##"),
                    UpdatedAt = updatedAt == default ? DateTime.UtcNow : updatedAt
                });
            }

            return (rows, null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Recent score activity failed");
            return (rows, "Gagal memuat aktivitas nilai.");
        }
    }

    /// <summary>
    /// Returns null for an absent token or a JSON null. For an array it returns the first element,
    /// or null if the array is empty. Anything else is returned as is, so callers can chain ?[...]
    /// safely.
    /// </summary>
    private static JToken? Embed(JToken? token)
    {
        if (token == null || token.Type == JTokenType.Null) return null;
        if (token is JArray a) return a.FirstOrDefault();
        return token;
    }

    /// <summary>
    /// Maps the stored category codes to display labels. Any other value, including null, falls
    /// through to the generic "Nilai" label.
    /// </summary>
    private static string ScoreCategoryLabel(string? category) =>
        category switch
        {
            "formatif" => "Formatif",
            "sumatif" => "Sumatif",
            "sts" => "STS",
            "sas" => "SAS",
            "tugas" => "Tugas",
            "ulangan_harian" => "Ulangan",
            _ => "Nilai"
        };

    /// <summary>
    /// Turns an empty Guid from G into null, so an absent or blank id reads as "no value" instead
    /// of Guid.Empty.
    /// </summary>
    private static Guid? NullableId(JToken? token)
    {
        var id = G(token);
        return id == Guid.Empty ? null : id;
    }

    /// <summary>
    /// Unlike Embed, this returns an empty string rather than null for a missing person. That is
    /// why callers test with IsNullOrWhiteSpace or a Length pattern instead of a null check. An
    /// empty array leaves token null, and the ?? supplies the empty string.
    /// </summary>
    private static string? PersonName(JToken? token)
    {
        if (token == null || token.Type == JTokenType.Null) return "";
        if (token is JArray a) token = a.FirstOrDefault();
        return S(token?["full_name"]) ?? "";
    }

    /// <summary>
    /// Returns the new subject's id on success. On every failure it returns Guid.Empty and an
    /// error, so callers should test the id or the error and not rely on exceptions.
    /// </summary>
    public async Task<(Guid SubjectId, string? Error)> CreateSubjectAsync(
        Guid schoolId, string name, string code, string category = "wajib")
    {
        if (!ServerReachable)
            return (Guid.Empty, "Perlu koneksi internet.");

        try
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);

            var payload = new
            {
                school_id = schoolId,
                name,
                code,
                category = SubjectCategories.Normalize(category)
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, "subjects")
            {
                Content = new StringContent(
                    JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json")
            };
            // return=representation makes the server send the inserted row back as a JSON array.
            // The method needs that reply because the id is generated server-side and is read from
            // it below.
            request.Headers.TryAddWithoutValidation("Prefer", "return=representation");

            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (Guid.Empty, SubjectError(body, "Gagal menambah mapel."));

            // An empty array, or a row without an id, leaves id at Guid.Empty and is reported as a
            // failed create even though the status was a success.
            var created = JArray.Parse(body).FirstOrDefault();
            var id = G(created?["id"]);
            return id == Guid.Empty
                ? (Guid.Empty, "Gagal menambah mapel.")
                : (id, null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Create subject failed");
            return (Guid.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Sends name, code and normalised category together, so all three are overwritten on each
    /// call. The row is chosen by the id=eq filter.
    /// </summary>
    public async Task<(bool Ok, string? Error)> UpdateSubjectAsync(
        Guid subjectId, string name, string code, string category)
    {
        if (!ServerReachable) return (false, "Perlu koneksi internet.");

        try
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);

            var payload = new { name, code, category = SubjectCategories.Normalize(category) };
            using var content = new StringContent(
                JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PatchAsync($"subjects?id=eq.{subjectId}", content)
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return (true, null);

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (false, SubjectError(body, "Gagal menyimpan mapel."));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update subject failed");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Deletes by id. If the server rejects the delete, for instance because rows still reference
    /// the subject, the reply body goes through SubjectError to build the message.
    /// </summary>
    public async Task<(bool Ok, string? Error)> DeleteSubjectAsync(Guid subjectId)
    {
        if (!ServerReachable) return (false, "Perlu koneksi internet.");

        try
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);
            using var response = await _httpClient.DeleteAsync($"subjects?id=eq.{subjectId}")
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return (true, null);

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (false, SubjectError(body, "Gagal menghapus mapel."));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Delete subject failed");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Counts class_subjects rows per subject id, for example to show how many classes use each
    /// subject. Rows A, A, B give {A: 2, B: 1}. Subjects with no rows are absent rather than mapped
    /// to 0, and counting stops at the 20000-row limit of the request.
    /// </summary>
    public async Task<Dictionary<Guid, int>> GetSubjectUsageAsync()
    {
        var usage = new Dictionary<Guid, int>();
        var json = await GetJsonAsync("class_subjects?select=subject_id&limit=20000").ConfigureAwait(false);
        if (json is not JArray arr) return usage;
        foreach (var item in arr)
        {
            var id = G(item["subject_id"]);
            if (id == Guid.Empty) continue;
            // The TryGetValue form increments an existing count or starts a new one at 1, so
            // duplicate ids are tallied and never overwrite each other.
            usage[id] = usage.TryGetValue(id, out var c) ? c + 1 : 1;
        }
        return usage;
    }

    /// <summary>
    /// Links a subject to a classroom with optional main and assistant teachers. A null teacher id
    /// is serialised as JSON null, so the column is stored empty.
    /// </summary>
    public async Task<(bool Ok, string? Error)> AddClassSubjectAsync(
        Guid classRoomId, Guid subjectId, Guid? teacherId, Guid? assistantTeacherId)
    {
        if (!ServerReachable) return (false, "Perlu koneksi internet.");

        try
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);

            var payload = new
            {
                class_room_id = classRoomId,
                subject_id = subjectId,
                teacher_id = teacherId,
                assistant_teacher_id = assistantTeacherId
            };
            using var content = new StringContent(
                JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync("class_subjects", content)
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return (true, null);

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (false, SubjectError(body, "Gagal menambah mapel ke kelas."));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Add class subject failed");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Both teacher columns are always sent. Passing null for either one clears that assignment
    /// instead of leaving it unchanged.
    /// </summary>
    public async Task<(bool Ok, string? Error)> UpdateClassSubjectTeachersAsync(
        Guid classSubjectId, Guid? teacherId, Guid? assistantTeacherId)
    {
        if (!ServerReachable) return (false, "Perlu koneksi internet.");

        try
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);

            var payload = new { teacher_id = teacherId, assistant_teacher_id = assistantTeacherId };
            using var content = new StringContent(
                JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PatchAsync(
                $"class_subjects?id=eq.{classSubjectId}", content).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return (true, null);

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (false, SubjectError(body, "Gagal menyimpan guru mapel."));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update class subject failed");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Removes only the class-subject link chosen by id. The subject row itself stays.
    /// </summary>
    public async Task<(bool Ok, string? Error)> DeleteClassSubjectAsync(Guid classSubjectId)
    {
        if (!ServerReachable) return (false, "Perlu koneksi internet.");

        try
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);
            using var response = await _httpClient.DeleteAsync($"class_subjects?id=eq.{classSubjectId}")
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return (true, null);

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (false, SubjectError(body, "Gagal menghapus mapel."));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Delete class subject failed");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Builds the message for a failed write from the server's JSON error body. If the body is not
    /// valid JSON, the fallback is returned. If message is missing, the raw body is used. Other
    /// codes pass through TruncateError.
    /// </summary>
    private static string SubjectError(string body, string fallback)
    {
        try
        {
            var json = JObject.Parse(body);
            var code = (string?)json["code"];
            var msg = (string?)json["message"] ?? body;
            // 23505 is the PostgreSQL unique-violation code. The text of the message tells which
            // constraint was hit: one mentioning subjects means a duplicate subject code, and any
            // other means the subject is already linked to the class.
            if (code == "23505")
            {
                if (msg.Contains("subjects", StringComparison.OrdinalIgnoreCase))
                    return "Kode mapel sudah dipakai.";
                return "Mapel tersebut sudah ada di kelas ini.";
            }
            return TruncateError(msg);
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Returns the school's extracurriculars ordered by name, at most 500. A missing name becomes
    /// an empty string so list bindings never see null.
    /// </summary>
    public async Task<List<ExtracurricularChoice>> GetExtracurricularsAsync(Guid schoolId)
    {
        var list = new List<ExtracurricularChoice>();
        var json = await GetJsonAsync($"extracurriculars?select=id,name&school_id=eq.{schoolId}&order=name.asc&limit=500")
            .ConfigureAwait(false);
        if (json is not JArray arr) return list;
        foreach (var item in arr)
        {
            list.Add(new ExtracurricularChoice
            {
                Id = G(item["id"]),
                Name = S(item["name"]) ?? ""
            });
        }
        return list;
    }

    /// <summary>
    /// Returns each student's extracurricular ids in one request. Students with no memberships are
    /// absent from the dictionary rather than mapped to an empty list.
    /// </summary>
    public async Task<Dictionary<Guid, List<Guid>>> GetStudentExtracurricularIdsAsync(
        IEnumerable<Guid> studentIds)
    {
        var result = new Dictionary<Guid, List<Guid>>();
        // Empty ids are dropped and duplicates removed before the URL is built. If nothing
        // remains, the method returns without making a request, which also avoids sending an empty
        // in.() filter.
        var ids = studentIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0) return result;

        // Guids contain only hex digits and hyphens, so the comma-joined list can go into in.(...)
        // without quoting. For example, two students give in.(id1,id2). The limit of 5000 applies
        // to all rows together, not per student.
        var joined = string.Join(",", ids);
        var json = await GetJsonAsync(
            $"student_extracurriculars?select=student_id,extracurricular_id&student_id=in.({joined})&limit=5000")
            .ConfigureAwait(false);
        if (json is not JArray arr) return result;

        foreach (var item in arr)
        {
            var studentId = G(item["student_id"]);
            var extId = G(item["extracurricular_id"]);
            // Lists are created on first sight of a student. Rows (S1, E1) and (S1, E2) give S1 →
            // [E1, E2].
            if (!result.TryGetValue(studentId, out var list))
            {
                list = new List<Guid>();
                result[studentId] = list;
            }
            list.Add(extId);
        }
        return result;
    }

    /// <summary>
    /// Stores the classroom together with the student-extracurricular pair.
    /// </summary>
    public async Task<(bool Ok, string? Error)> AssignStudentExtracurricularAsync(
        Guid studentId, Guid extracurricularId, Guid classRoomId)
    {
        if (!ServerReachable) return (false, "Perlu koneksi internet.");

        try
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);
            var payload = new
            {
                student_id = studentId,
                extracurricular_id = extracurricularId,
                class_room_id = classRoomId
            };
            using var content = new StringContent(
                JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, "student_extracurriculars")
            {
                Content = content
            };
            // resolution=ignore-duplicates asks the server to skip a row that conflicts with an
            // existing one, so repeating an assignment reports success instead of a
            // unique-violation error. return=minimal asks for no response body, which this method
            // does not read on success.
            request.Headers.TryAddWithoutValidation("Prefer", "resolution=ignore-duplicates,return=minimal");

            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return (true, null);

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (false, SubjectError(body, "Gagal menambah ekskul siswa."));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Assign student extracurricular failed");
            return (false, ex.Message);
        }
    }

    public async Task<(bool Ok, string? Error)> RemoveStudentExtracurricularAsync(
        Guid studentId, Guid extracurricularId)
    {
        if (!ServerReachable) return (false, "Perlu koneksi internet.");

        try
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);
            // Both filters must match, so only this one pairing is removed. class_room_id is not
            // part of the filter, so matching rows for any classroom are deleted.
            using var response = await _httpClient.DeleteAsync(
                    $"student_extracurriculars?student_id=eq.{studentId}&extracurricular_id=eq.{extracurricularId}")
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return (true, null);

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (false, SubjectError(body, "Gagal melepas ekskul siswa."));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Remove student extracurricular failed");
            return (false, ex.Message);
        }
    }

    // Class rooms
    public async Task<ClassRoom?> SaveClassRoomAsync(ClassRoom classRoom)
    {
        // Offline, the classroom is saved locally and queued for later sending. The method returns
        // the caller's object at once, without a server round trip.
        if (!ServerReachable)
        {
            // wasNew is captured before the id is assigned, because afterwards the object always
            // has an id and a new row could no longer be told from an edit.
            var wasNew = classRoom.Id == Guid.Empty;
            if (wasNew)
            {
                classRoom.Id = Guid.NewGuid();
                classRoom.CreatedAt = DateTime.UtcNow;
            }
            // Offline, the trimmed name is written back onto the object. Online, only the payload
            // is trimmed.
            classRoom.Name = classRoom.Name.Trim();
            // A new row is queued as an upsert and includes created_at. An edit is queued as an
            // update that omits created_at, so the stored creation time is not overwritten when
            // the queue is replayed.
            var offlineData = wasNew
                ? (object)new
                {
                    id = classRoom.Id,
                    school_id = classRoom.SchoolId,
                    academic_year_id = classRoom.AcademicYearId,
                    name = classRoom.Name,
                    grade_level = classRoom.GradeLevel,
                    homeroom_teacher_id = classRoom.HomeroomTeacherId,
                    assistant_teacher_id = classRoom.AssistantTeacherId,
                    created_at = classRoom.CreatedAt
                }
                : new
                {
                    id = classRoom.Id,
                    school_id = classRoom.SchoolId,
                    academic_year_id = classRoom.AcademicYearId,
                    name = classRoom.Name,
                    grade_level = classRoom.GradeLevel,
                    homeroom_teacher_id = classRoom.HomeroomTeacherId,
                    assistant_teacher_id = classRoom.AssistantTeacherId
                };
            // The lambda writes the local copy through _offlineDb. It closes over the same
            // classRoom instance, so it stores the id and trimmed name set above.
            await QueueWriteAsync("class_rooms", wasNew ? "upsert" : "update", offlineData,
                () => _offlineDb.SaveClassRoomLocalAsync(classRoom));
            return classRoom;
        }

        try
        {
            await EnsureAuthenticatedAsync();

            if (classRoom.Id == Guid.Empty)
            {
                // The id is generated on the client and sent in the insert, so no reply body is
                // needed to learn it. CreatedAt, however, is set on the object even if the POST
                // then fails.
                var newId = Guid.NewGuid();
                classRoom.CreatedAt = DateTime.UtcNow;
                var createData = new
                {
                    id = newId,
                    school_id = classRoom.SchoolId,
                    academic_year_id = classRoom.AcademicYearId,
                    name = classRoom.Name.Trim(),
                    grade_level = classRoom.GradeLevel,
                    homeroom_teacher_id = classRoom.HomeroomTeacherId,
                    assistant_teacher_id = classRoom.AssistantTeacherId,
                    created_at = classRoom.CreatedAt
                };

                var content = new StringContent(JsonConvert.SerializeObject(createData), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync("class_rooms", content);

                // On failure the id stays empty on the caller's object, so passing the same
                // object again tries the create once more.
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    Log.Warning("Failed to create classroom: {StatusCode} {Error}", response.StatusCode, error);
                    LastError = "Gagal membuat kelas.";
                    return null;
                }

                classRoom.Id = newId;
                return classRoom;
            }

            // Updates send every column except id and created_at. The row is chosen only by the id
            // filter in the URL.
            var updateData = new
            {
                school_id = classRoom.SchoolId,
                academic_year_id = classRoom.AcademicYearId,
                name = classRoom.Name.Trim(),
                grade_level = classRoom.GradeLevel,
                homeroom_teacher_id = classRoom.HomeroomTeacherId,
                assistant_teacher_id = classRoom.AssistantTeacherId
            };

            var updateContent = new StringContent(JsonConvert.SerializeObject(updateData), Encoding.UTF8, "application/json");
            var updateResponse = await _httpClient.PatchAsync($"class_rooms?id=eq.{classRoom.Id}", updateContent);

            // On failure the object is left as the caller passed it. null plus LastError is the
            // only signal, so callers must check for null before using the result.
            if (!updateResponse.IsSuccessStatusCode)
            {
                var error = await updateResponse.Content.ReadAsStringAsync();
                Log.Warning("Failed to update classroom {ClassRoomId}: {StatusCode} {Error}", classRoom.Id, updateResponse.StatusCode, error);
                LastError = "Gagal memperbarui kelas.";
                return null;
            }

            return classRoom;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving classroom");
            LastError = "Error: " + ex.Message;
            return null;
        }
    }

    // Academic years
    public async Task<AcademicYear?> GetAcademicYearByIdAsync(Guid academicYearId)
    {
        // This read checks IsOnline, not ServerReachable. A null result covers being offline, a
        // failed request, no matching row and an exception alike.
        if (!IsOnline) return null;

        try
        {
            await EnsureAuthenticatedAsync();

            var response = await _httpClient.GetAsync($"academic_years?id=eq.{academicYearId}&select=*");
            // The filter is on the primary key, so the deserialised list holds at most one year,
            // and FirstOrDefault returns it or null.
            if (!response.IsSuccessStatusCode) return null;

            var years = JsonConvert.DeserializeObject<List<AcademicYear>>(await response.Content.ReadAsStringAsync());
            return years?.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching academic year {AcademicYearId}", academicYearId);
            return null;
        }
    }

    public async Task<AcademicYear?> SaveAcademicYearAsync(AcademicYear year)
    {
        // Works like the offline branch of SaveClassRoomAsync: a new year gets a local id and
        // creation time, and its trimmed name is written back onto the object.
        if (!ServerReachable)
        {
            var wasNew = year.Id == Guid.Empty;
            if (wasNew)
            {
                year.Id = Guid.NewGuid();
                year.CreatedAt = DateTime.UtcNow;
            }
            year.Name = year.Name.Trim();
            // created_at is included only when queuing a new row, for the same reason as for
            // classrooms: replaying an update must not reset the creation time.
            var offlineData = wasNew
                ? (object)new
                {
                    id = year.Id,
                    school_id = year.SchoolId,
                    name = year.Name,
                    start_date = year.StartDate,
                    end_date = year.EndDate,
                    is_active = year.IsActive,
                    created_at = year.CreatedAt
                }
                : new
                {
                    id = year.Id,
                    school_id = year.SchoolId,
                    name = year.Name,
                    start_date = year.StartDate,
                    end_date = year.EndDate,
                    is_active = year.IsActive
                };
            // Academic years are stored locally as a generic mirror row keyed by the id's string
            // form, so the id must already be set when this runs.
            await QueueWriteAsync("academic_years", wasNew ? "upsert" : "update", offlineData,
                () => _offlineDb.SaveMirrorRowAsync("academic_years", year.Id.ToString(), year));
            return year;
        }

        try
        {
            await EnsureAuthenticatedAsync();

            // As with classrooms, the id is set on the object only after the POST succeeds, so a
            // retry after a failed create tries the create again.
            if (year.Id == Guid.Empty)
            {
                // The id is generated here and copied onto year only after the POST succeeds.
                // CreatedAt is updated on the object even when the create fails.
                var newId = Guid.NewGuid();
                year.CreatedAt = DateTime.UtcNow;
                var createData = new
                {
                    id = newId,
                    school_id = year.SchoolId,
                    name = year.Name.Trim(),
                    start_date = year.StartDate,
                    end_date = year.EndDate,
                    is_active = year.IsActive,
                    created_at = year.CreatedAt
                };

                var content = new StringContent(JsonConvert.SerializeObject(createData), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync("academic_years", content);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    Log.Warning("Failed to create academic year: {StatusCode} {Error}", response.StatusCode, error);
                    LastError = "Gagal membuat tahun ajaran.";
                    return null;
                }

                year.Id = newId;
                return year;
            }

            // Includes is_active and both dates on every update, so a caller editing only the name
            // must still pass the current values of these fields.
            var updateData = new
            {
                school_id = year.SchoolId,
                name = year.Name.Trim(),
                start_date = year.StartDate,
                end_date = year.EndDate,
                is_active = year.IsActive
            };

            var updateContent = new StringContent(JsonConvert.SerializeObject(updateData), Encoding.UTF8, "application/json");
            var updateResponse = await _httpClient.PatchAsync($"academic_years?id=eq.{year.Id}", updateContent);

            if (!updateResponse.IsSuccessStatusCode)
            {
                var error = await updateResponse.Content.ReadAsStringAsync();
                Log.Warning("Failed to update academic year {YearId}: {StatusCode} {Error}", year.Id, updateResponse.StatusCode, error);
                LastError = "Gagal memperbarui tahun ajaran.";
                return null;
            }

            return year;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving academic year");
            LastError = "Error: " + ex.Message;
            return null;
        }
    }
}
