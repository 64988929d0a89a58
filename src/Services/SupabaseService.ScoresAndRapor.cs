/*
 * Loads class rosters, member counts, STS scores, rapor sheets, rapor signatures and classrooms
 * from PostgREST-style REST endpoints, and saves imported score matrices back. When
 * ServerReachable is false, reads come from _offlineDb mirror rows and score writes are queued
 * through QueueWriteAsync. Online reads write their results through to the same mirror, so a later
 * offline call returns the last data loaded. GetRaporSheetAsync builds on GetClassStudentsAsync
 * and GetStsScoresAsync and adds its own subject and record queries. Score upserts go through
 * PostRaw, whose Prefer header merges rows that clash on the path's on_conflict columns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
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
        /// Returns the roster ordered by roll number, then creation time, then id. An empty class
        /// id returns an empty list without reaching the network or the cache. A roster loaded
        /// online replaces the mirror row saved for that class id.
        /// </summary>
        public async Task<List<SheetStudent>> GetClassStudentsAsync(Guid classRoomId)
        {
            var output = new List<SheetStudent>();
            if (classRoomId == Guid.Empty) return output;
            // Offline, the roster saved by the last online load is used, so scores can still be
            // entered for the class.
            if (!ServerReachable)
                return await _offlineDb.GetMirrorRowAsync<List<SheetStudent>>("class_students", classRoomId.ToString()) ?? output;

            // Tries to embed each student's profile through the named foreign key first. If the
            // answer is not an array, the query is retried with student_id alone. The limit of
            // 1000 caps the roster size.
            var data = await GetJsonAsync($"class_members?select=student_id,student:profiles!class_members_student_id_fkey(id,full_name,nisn)&class_room_id=eq.{classRoomId}&order=roll_number.asc,created_at.asc,id.asc&limit=1000")
                .ConfigureAwait(false);
            if (data is not JArray)
            {
                data = await GetJsonAsync($"class_members?select=student_id&class_room_id=eq.{classRoomId}&order=roll_number.asc,created_at.asc,id.asc&limit=1000")
                    .ConfigureAwait(false);
            }
            // If the second query also fails, an empty list is returned and the mirror is left
            // unchanged.
            if (data is not JArray rows) return output;

            // Fall back to a direct profiles read when the embedded form
            // didn't yield names.
            var missingNameIds = new List<Guid>();
            foreach (var row in rows)
            {
                var profileToken = row["student"];
                // The embedded profile can arrive as an object or as an array. For an array, its
                // first element is used.
                var profileObj = profileToken as JObject
                    ?? (profileToken as JArray)?.FirstOrDefault();
                // The id from the embedded profile is used first, then the row's student_id
                // column. Rows with neither are skipped.
                var studentId = profileObj is not null ? G(profileObj["id"]) : Guid.Empty;
                if (studentId == Guid.Empty)
                {
                    studentId = G(row["student_id"]);
                }
                if (studentId == Guid.Empty)
                {
                    continue;
                }
                var name = profileObj is not null ? S(profileObj["full_name"]) : null;
                if (string.IsNullOrWhiteSpace(name))
                {
                    // Students without a name are queued for the direct profiles lookup. Meanwhile
                    // "Siswa" is stored as the name, so every student has a display name even if
                    // that lookup fails.
                    missingNameIds.Add(studentId);
                }
                output.Add(new SheetStudent
                {
                    Id = studentId,
                    FullName = string.IsNullOrWhiteSpace(name) ? "Siswa" : name!,
                    Nisn = profileObj is not null ? S(profileObj["nisn"]) : null
                });
            }
            if (missingNameIds.Count > 0)
            {
                // Makes one profiles request for all unresolved ids, with duplicates removed. For
                // example, two rows for the same nameless student put that id into the filter only
                // once.
                var profilesData = await GetJsonAsync(
                    $"profiles?select=id,full_name,nisn&id=in.({string.Join(",", missingNameIds.Distinct())})&limit=1000")
                    .ConfigureAwait(false);
                if (profilesData is JArray profiles)
                {
                    // Indexes the profiles by id. A matched student's name is replaced only when
                    // the profile name is non-blank. Nisn is filled only where the embed left it
                    // null.
                    var byId = profiles.ToDictionary(p => G(p["id"]));
                    foreach (var s in output)
                    {
                        if (byId.TryGetValue(s.Id, out var p))
                        {
                            var resolved = S(p["full_name"]);
                            if (!string.IsNullOrWhiteSpace(resolved))
                                s.FullName = resolved;
                            s.Nisn ??= S(p["nisn"]);
                        }
                    }
                }
            }
            // The mirror is saved after names are resolved, so an offline roster carries the
            // resolved names.
            await _offlineDb.SaveMirrorRowAsync("class_students", classRoomId.ToString(), output);
            return output;
        }

        /// <summary>
        /// Seeds every distinct, non-empty class id with zero. A class with no members, or a failed
        /// query, therefore still reports 0. Rows for a class that was not requested are ignored,
        /// and the single query is capped at 10000 member rows across all classes.
        /// </summary>
        public async Task<Dictionary<Guid, int>> GetClassStudentCountsAsync(IEnumerable<Guid> classRoomIds)
        {
            var counts = new Dictionary<Guid, int>();
            var ids = classRoomIds.Where(id => id != Guid.Empty).Distinct().ToList();
            foreach (var id in ids) counts[id] = 0;
            if (ids.Count == 0) return counts;

            // Single query instead of an N+1 loop.
            var data = await GetJsonAsync(
                $"class_members?select=class_room_id&class_room_id=in.({string.Join(",", ids)})&limit=10000")
                .ConfigureAwait(false);
            if (data is not JArray rows) return counts;
            foreach (var row in rows)
            {
                var classId = G(row["class_room_id"]);
                if (counts.ContainsKey(classId)) counts[classId]++;
            }
            return counts;
        }

        #region STS Scores

        /// <summary>
        /// Builds the key from the same four columns as the scores on_conflict target, so saving
        /// the same score again overwrites its mirror entry. Example:
        /// "subjId:studentId:formatif:Formatif 1".
        /// </summary>
        private static string StsScoreMirrorKey(StsScoreRow r) =>
            $"{r.ClassSubjectId}:{r.StudentId}:{r.Category}:{r.Title}";

        /// <summary>
        /// Offline, or when the online answer is not an array, returns mirror rows whose subject id
        /// is in the requested list. An empty id list returns an empty result before either source
        /// is read.
        /// </summary>
        public async Task<List<StsScoreRow>> GetStsScoresAsync(IEnumerable<Guid> classSubjectIds)
        {
            var all = new List<StsScoreRow>();
            var ids = classSubjectIds.ToList();
            if (ids.Count == 0) return all;

            if (!ServerReachable)
            {
                return (await _offlineDb.GetMirrorRowsAsync<StsScoreRow>("sts_scores"))
                    .Where(r => ids.Contains(r.ClassSubjectId)).ToList();
            }

            var data = await GetJsonAsync(
                $"scores?select=class_subject_id,student_id,category,title,score&class_subject_id=in.({string.Join(",", ids)})&limit=20000")
                .ConfigureAwait(false);
            if (data is not JArray rows)
            {
                return (await _offlineDb.GetMirrorRowsAsync<StsScoreRow>("sts_scores"))
                    .Where(r => ids.Contains(r.ClassSubjectId)).ToList();
            }

            foreach (var row in rows)
            {
                // A missing category or title becomes an empty string, so the mirror key never
                // contains "null". The score itself stays nullable.
                var score = new StsScoreRow
                {
                    ClassSubjectId = G(row["class_subject_id"]),
                    StudentId = G(row["student_id"]),
                    Category = S(row["category"]) ?? string.Empty,
                    Title = S(row["title"]) ?? string.Empty,
                    Score = D(row["score"])
                };
                all.Add(score);
                await _offlineDb.SaveMirrorRowAsync("sts_scores", StsScoreMirrorKey(score), score);
            }
            return all;
        }

        /// <summary>
        /// Save the Formatif/Sumatif part of a rekap import: upsert one Formatif 1..N and
        /// one Sumatif 1..M per student plus STS and SAS, then delete numbered
        /// Formatif/Sumatif scores beyond the new counts. Stored titles are classified
        /// via <see cref="StsLogic.Classify"/>.
        /// <para>
        /// items: student id -> (Formatif values, Sumatif values, STS, SAS).
        /// </para>
        /// </summary>
        public async Task<(bool ok, string? error)> SaveStsMatrixAsync(
            Guid classSubjectId, Guid gradedBy, int formatifCount, int sumatifCount,
            IEnumerable<(Guid studentId, decimal?[] formatif, decimal?[] sumatif,
                decimal? sts, decimal? sas)> items)
        {
            // Local builder that captures classSubjectId and gradedBy. Its keys are the scores
            // columns, and the offline path reads those same keys back by name.
            Dictionary<string, object?> ScorePayload(Guid studentId, string category, string title, decimal? score) =>
                new Dictionary<string, object?>
                {
                    ["class_subject_id"] = classSubjectId,
                    ["student_id"] = studentId,
                    ["category"] = category,
                    ["title"] = title,
                    ["score"] = score,
                    ["graded_by"] = gradedBy
                };

            // Offline, each payload is queued as its own upsert. mirrorApply writes the matching
            // sts_scores mirror row under the key GetStsScoresAsync reads. This path trims no
            // extra Formatif or Sumatif rows.
            if (!ServerReachable)
            {
                var writes = new List<Dictionary<string, object?>>();
                foreach (var item in items)
                {
                    // Row counts follow the array lengths, not formatifCount or sumatifCount.
                    // Index 0 becomes "Formatif 1", and null entries are still written with a null
                    // score. For example, [80, null, 90] produces Formatif 1 to 3, with a null
                    // score for number 2.
                    for (var i = 0; i < item.formatif.Length; i++)
                        writes.Add(ScorePayload(item.studentId, "formatif", $"Formatif {i + 1}", item.formatif[i]));
                    for (var i = 0; i < item.sumatif.Length; i++)
                        writes.Add(ScorePayload(item.studentId, "sumatif", $"Sumatif {i + 1}", item.sumatif[i]));
                    writes.Add(ScorePayload(item.studentId, "sts", "STS", item.sts));
                    writes.Add(ScorePayload(item.studentId, "sas", "SAS", item.sas));
                }
                // With no items there is nothing to queue, and success is returned.
                if (writes.Count == 0) return (true, null);

                foreach (var payload in writes)
                {
                    // The casts hold because every payload comes from ScorePayload. A boxed null
                    // score casts back to a null decimal?.
                    var mirrorRow = new StsScoreRow
                    {
                        ClassSubjectId = classSubjectId,
                        StudentId = (Guid)payload["student_id"]!,
                        Category = (string)payload["category"]!,
                        Title = (string)payload["title"]!,
                        Score = (decimal?)payload["score"]
                    };
                    await QueueWriteAsync(
                        "scores?on_conflict=class_subject_id,student_id,category,title",
                        "upsert", payload,
                        mirrorApply: () => _offlineDb.SaveMirrorRowAsync("sts_scores", StsScoreMirrorKey(mirrorRow), mirrorRow));
                }
                return (true, null);
            }

            try
            {
                // Online, every student's rows are collected into one list and sent in a single
                // request.
                var rows = new List<Dictionary<string, object?>>();
                foreach (var item in items)
                {
                    for (var i = 0; i < item.formatif.Length; i++)
                        rows.Add(ScorePayload(item.studentId, "formatif", $"Formatif {i + 1}", item.formatif[i]));
                    for (var i = 0; i < item.sumatif.Length; i++)
                        rows.Add(ScorePayload(item.studentId, "sumatif", $"Sumatif {i + 1}", item.sumatif[i]));
                    rows.Add(ScorePayload(item.studentId, "sts", "STS", item.sts));
                    rows.Add(ScorePayload(item.studentId, "sas", "SAS", item.sas));
                }
                if (rows.Count == 0) return (true, null);

                // With merge-duplicates, rows that match an existing class subject, student,
                // category and title update that score instead of failing.
                var response = await PostRaw("scores?on_conflict=class_subject_id,student_id,category,title", rows);

                if (!response.IsSuccessStatusCode)
                {
                    var firstError = await response.Content.ReadAsStringAsync();

                    // A check-constraint violation (23514) means the database has no
                    // 'sas' category; park SAS under 'lainnya' so the rest of the
                    // import still saves.
                    if (firstError.Contains("23514"))
                    {
                        // The same row list is changed in place, so the retry resends every
                        // payload with only the SAS category changed. Any other first failure
                        // returns its body at once, and a second failure returns the retry's body.
                        // In both cases the deletion step is skipped.
                        foreach (var row in rows)
                        {
                            if (Equals(row["category"], "sas")) row["category"] = "lainnya";
                        }
                        response = await PostRaw("scores?on_conflict=class_subject_id,student_id,category,title", rows);
                        if (!response.IsSuccessStatusCode)
                        {
                            var secondError = await response.Content.ReadAsStringAsync();
                            return (false, TruncateError(secondError));
                        }
                    }
                    else
                    {
                        return (false, TruncateError(firstError));
                    }
                }

                // The sheet is the source of truth: drop Formatif/Sumatif beyond the
                // new counts, for every stored category (formatif, sumatif, tugas,
                // ulangan_harian), but only titles of the form "Formatif N"/"Sumatif N".
                // STS and other categories stay.
                var scoresData = await GetJsonAsync(
                    $"scores?select=id,category,title&class_subject_id=eq.{classSubjectId}" +
                    $"&category=in.(formatif,sumatif,tugas,ulangan_harian)&limit=20000") as JArray;

                // If the listing is not an array, nothing is deleted and success is still
                // returned.
                if (scoresData != null)
                {
                    var toDelete = new List<string?>();
                    foreach (var row in scoresData)
                    {
                        // The category and number compared below come from StsLogic.Classify, not
                        // from the stored column. The regex admits only titles made of the word
                        // Formatif or Sumatif, optional whitespace and digits, in any case. So
                        // "Formatif 3" is checked but "Formatif 3 revisi" is not. With
                        // formatifCount 2, numbers 3 and above are collected for deletion.
                        var title = (S(row["title"]) ?? string.Empty).Trim();
                        var (category, number) = StsLogic.Classify(S(row["category"]) ?? string.Empty, title);
                        var numbered = System.Text.RegularExpressions.Regex.IsMatch(
                            title, @"^(Formatif|Sumatif)\s*\d+$",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (!numbered) continue;
                        if ((category == "formatif" && number > formatifCount) ||
                            (category == "sumatif" && number > sumatifCount))
                        {
                            toDelete.Add(S(row["id"]));
                        }
                    }

                    if (toDelete.Count > 0)
                    {
                        // All ids go into one DELETE filter. If it fails, the error is returned
                        // even though the upsert has already been stored.
                        var deleteFilter = "id=in.(" + string.Join(",", toDelete) + ")";
                        var deleteRes = await _httpClient.DeleteAsync("scores?" + deleteFilter);
                        if (!deleteRes.IsSuccessStatusCode)
                        {
                            var err = await deleteRes.Content.ReadAsStringAsync();
                            return (false, TruncateError(err));
                        }
                    }
                }

                return (true, null);
            }
            catch (Exception ex)
            {
                // Any exception on the online path, network failures included, is returned as its
                // message. Nothing is queued here.
                return (false, ex.Message);
            }
        }

        #endregion

        #region Rapor

        /// <summary>
        /// One-shot loader for the Rapor KKM / Capaian sheets. Fires three queries
        /// in parallel: class students, class subjects and report records, then
        /// loads the scores of those subjects.
        /// </summary>
        public async Task<RaporSheetData> GetRaporSheetAsync(Guid classRoomId, string academicYear, string semester)
        {
            // The three requests start before any of them is awaited, so they run concurrently.
            // Only the student load has an offline fallback of its own.
            var studentsTask = GetClassStudentsAsync(classRoomId);
            var subjTask = GetJsonAsync(
                $"class_subjects?select=id,subject:subjects(name,code,category)&class_room_id=eq.{classRoomId}");
            var recTask = GetJsonAsync(
                $"student_rapor_records?select=student_id,homeroom_notes,report_place,report_date" +
                $"&class_room_id=eq.{classRoomId}&academic_year=eq.{Uri.EscapeDataString(academicYear)}&semester=eq.{Uri.EscapeDataString(semester)}");

            await Task.WhenAll(studentsTask, subjTask, recTask).ConfigureAwait(false);

            // The tasks have already completed, so awaiting them just unwraps their results.
            var data = new RaporSheetData { Students = await studentsTask };

            if (await subjTask is JArray subjRows)
            {
                foreach (var row in subjRows)
                {
                    data.Subjects.Add(new SheetSubject
                    {
                        Id = G(row["id"]),
                        Name = S(row["subject"]?["name"]) ?? "-",
                        Code = S(row["subject"]?["code"]),
                        Category = SubjectCategories.Normalize(S(row["subject"]?["category"]))
                    });
                }

                // Re-order to match the class's report subject arrangement;
                // subjects without a rank keep their order at the end.
                var ranks = (await GetClassReportSubjectOrderAsync(classRoomId))
                            .Select((id, index) => (id, index))
                            .ToDictionary(x => x.id, x => x.index);
                // OrderBy is stable, so unranked subjects keep the server's order after the ranked
                // ones. Example: a report order of [B, A] with subjects A, B, C gives B, A, C.
                data.Subjects = data.Subjects
                    .OrderBy(x => ranks.GetValueOrDefault(x.Id, int.MaxValue))
                    .ToList();
            }

            if (await recTask is JArray recRows)
            {
                foreach (var row in recRows)
                {
                    // Records are keyed by student id, so if a student has two rows, the later one
                    // wins.
                    data.Records[G(row["student_id"])] = new RaporRecord
                    {
                        Notes = S(row["homeroom_notes"]),
                        Place = S(row["report_place"]),
                        Date = S(row["report_date"])
                    };
                }
            }

            // Scores are read only after subjects are known. With no subjects, GetStsScoresAsync
            // returns an empty list without querying.
            data.Scores = await GetStsScoresAsync(data.Subjects.Select(x => x.Id));
            return data;
        }

        /// <summary>
        /// Reads the digital-signature state of a class' report for one period:
        /// the status plus every stage's signer name. Null when the RPC yields
        /// no report object.
        /// </summary>
        public async Task<RaporSignatures?> GetRaporSignaturesAsync(Guid classRoomId, string academicYear, string semester)
        {
            // Only an object result counts as a report. A missing status is reported as "none",
            // while each missing name or token stays null.
            if ((await RpcJsonAsync("rapor_signatures", new
            {
                p_class = classRoomId,
                p_year = academicYear,
                p_semester = semester
            })).Data is not JObject root)
            {
                return null;
            }
            return new RaporSignatures
            {
                Status = S(root["status"]) ?? "none",
                HeadmasterName = S(root["headmaster_name"]),
                HomeroomName = S(root["homeroom_name"]),
                WaliToken = S(root["wali_token"]),
                WaliName = S(root["wali_name"]),
                KepsekToken = S(root["kepsek_token"]),
                KepsekName = S(root["kepsek_name"]),
                RevisionNote = S(root["revision_note"])
            };
        }

        /// <summary>
        /// Verification by UUID token: validity, role, the signer's name and
        /// signature time, plus the class/period identity and student name.
        /// Returns (null, error) when the rpc yields no result object.
        /// </summary>
        public async Task<(RaporVerifyResult? result, string? error)> VerifyRaporAsync(Guid token, Guid? studentId)
        {
            // p_student is sent even when it is null. Valid is read as false when the field is
            // absent or null.
            var (result, error) = await RpcJsonAsync("rapor_verify", new Dictionary<string, object?>
            {
                ["p_token"] = token,
                ["p_student"] = studentId
            });
            if (result is not JObject o)
                return (null, error ?? "Respons tidak dikenali.");
            return (new RaporVerifyResult
            {
                Valid = (bool?)o["valid"] ?? false,
                Role = S(o["role"]),
                SignerName = S(o["signer_name"]),
                SignedAt = S(o["signed_at"]),
                ClassName = S(o["class_name"]),
                AcademicYear = S(o["academic_year"]),
                Semester = S(o["semester"]),
                StudentName = S(o["student_name"])
            }, null);
        }
        #endregion

        public async Task<List<ClassRoom>> GetClassRoomsAsync()
        {
            // The snapshot is taken here and persisted in the background.
            ClassRoom[] snapshot;
            // Offline, every locally cached classroom is returned. Online, the query embeds both
            // teachers' profiles and a member count.
            if (!ServerReachable)
            {
                return await _offlineDb.GetAllClassRoomsLocalAsync();
            }
            try
            {
                await EnsureAuthenticatedAsync();
                var response = await _httpClient.GetAsync("class_rooms?select=*,homeroom_teacher:profiles!homeroom_teacher_id(*),assistant_teacher:profiles!assistant_teacher_id(*),class_members(count)");
                // A non-success status returns an empty list and leaves the cache untouched.
                if (!response.IsSuccessStatusCode)
                {
                    return new List<ClassRoom>();
                }
                var content = await response.Content.ReadAsStringAsync();
                var dataList = JsonConvert.DeserializeObject<List<ClassRoom>>(content) ?? new List<ClassRoom>();
                // Cache snapshot
                snapshot = dataList.ToArray();
                CacheLocal(async () =>
                {
                    foreach (var cls in snapshot)
                        await _offlineDb.SaveClassRoomLocalAsync(cls).ConfigureAwait(false);
                });
                return dataList;
            }
            catch (Exception ex) when (IsConnectionError(ex))
            {
                Log.Warning("Connection lost while fetching classrooms; using local cache");
                return await _offlineDb.GetAllClassRoomsLocalAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error fetching classrooms");
                return new List<ClassRoom>();
            }
        }

        public async Task<List<ClassRoom>> GetClassRoomsForTeacherAsync(Guid teacherId)
        {
            ClassRoom[] snapshot;
            // LastError is cleared on each call. It is set only for a non-success status or a
            // non-connection exception, so a cache fallback leaves it null.
            LastError = null;
            if (!ServerReachable)
            {
                // Offline: only the teacher's own classes from the local cache.
                return await _offlineDb.GetClassRoomsForTeacherLocalAsync(teacherId);
            }
            try
            {
                await EnsureAuthenticatedAsync();
                // Only this teacher's own classes.
                var query = $"or=(homeroom_teacher_id.eq.{teacherId},assistant_teacher_id.eq.{teacherId})";
                var response = await _httpClient.GetAsync($"class_rooms?{query}&select=*,class_members(count)&order=name.asc");
                if (!response.IsSuccessStatusCode)
                {
                    LastError = "Gagal memuat kelas.";
                    Log.Warning("Classrooms for teacher {TeacherId} failed: {StatusCode} {Body}",
                                teacherId, response.StatusCode, await response.Content.ReadAsStringAsync());
                    return new List<ClassRoom>();
                }
                var content = await response.Content.ReadAsStringAsync();
                var dataList = JsonConvert.DeserializeObject<List<ClassRoom>>(content) ?? new List<ClassRoom>();
                snapshot = dataList.ToArray();
                CacheLocal(async () =>
                {
                    foreach (var cls in snapshot)
                        await _offlineDb.SaveClassRoomLocalAsync(cls).ConfigureAwait(false);
                });
                return dataList;
            }
            catch (Exception ex) when (IsConnectionError(ex))
            {
                Log.Warning("Connection lost while fetching classrooms for teacher {TeacherId}; using local cache", teacherId);
                return await _offlineDb.GetClassRoomsForTeacherLocalAsync(teacherId);
            }
            catch (Exception ex)
            {
                LastError = "Gagal memuat kelas.";
                Log.Error(ex, "Error fetching classrooms for teacher {TeacherId}", teacherId);
                return new List<ClassRoom>();
            }
        }

        public async Task<ClassRoom?> GetClassRoomByStudentIdAsync(Guid studentId)
        {
            // This check uses IsOnline rather than ServerReachable, and has no cache fallback.
            // Offline, it returns null.
            if (!IsOnline)
            {
                return null;
            }
            try
            {
                await EnsureAuthenticatedAsync();
                var response = await _httpClient.GetAsync($"class_members?student_id=eq.{studentId}&select=class_room:class_rooms(*)");
                if (!response.IsSuccessStatusCode) return null;
                var content = await response.Content.ReadAsStringAsync();
                var members = JsonConvert.DeserializeObject<List<ClassMember>>(content);
                // A student listed in several classes gets whichever membership the server returns
                // first.
                return members?.FirstOrDefault()?.ClassRoom;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error fetching classroom for student {StudentId}", studentId);
                return null;
            }
        }

        /// <summary>
        /// Posts a batch of rows as an upsert on the path's on_conflict columns; the caller reads the
        /// status and the error body.
        /// </summary>
        private async Task<HttpResponseMessage> PostRaw(string path, List<Dictionary<string, object?>> rows)
        {
            // Authentication is ensured before every batch. The request is disposed when this
            // method returns, and the response is handed to the caller.
            await EnsureAuthenticatedAsync();
            using var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(JsonConvert.SerializeObject(rows), System.Text.Encoding.UTF8, "application/json")
            };
            // return=minimal asks the server for no row body, so a failure body is the only
            // content callers read from the response.
            request.Headers.TryAddWithoutValidation("Prefer", "resolution=merge-duplicates,return=minimal");
            return await _httpClient.SendAsync(request);
        }
    }
}
