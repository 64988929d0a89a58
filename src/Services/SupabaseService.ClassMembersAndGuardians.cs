/*
 * Reads and writes class membership, student login by NISN, user and classroom deletion, a
 * student's assessments, and guardian-to-student links, mostly through PostgREST queries on the
 * shared _httpClient. Class members and class lists fall back to the local offline store when the
 * server is unreachable. Offline writes for memberships and deletions go through QueueWriteAsync,
 * which gets both a server payload and a delegate that applies the same change locally. The
 * membership, class, assessment and deletion methods catch their exceptions and return empty lists
 * or false, often with a user-facing message in LastError. Several guardian methods let failed
 * requests throw. GetStudentGuardiansAsync and GetGuardiansForStudentAsync merge rows from
 * student_guardians with active wali_nisn_links.
 */
using System.Net.Http;
using SolleDex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SolleDex.Services;

public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
{
    public async Task<List<ClassMember>> GetClassMembersAsync(Guid? classRoomId = null)
    {
        ClassMember[]? serverSnapshot;

        // When offline, local members can only be looked up for one room, so a call without a
        // classRoomId gets an empty list rather than every cached member.
        if (!ServerReachable)
        {
            return classRoomId is { } localRoomId
                ? await _offlineDb.GetClassMembersLocalAsync(localRoomId)
                : [];
        }

        try
        {
            await EnsureAuthenticatedAsync();
            // Ordering by roll number, then creation time, then id gives a fixed order even when
            // roll numbers tie or are missing. The room and student profile are embedded in each
            // row.
            var query =
                "class_members?select=*,class_room:class_rooms(*),student:profiles!student_id(*)&order=roll_number.asc,created_at.asc,id.asc";
            if (classRoomId.HasValue)
            {
                query += $"&class_room_id=eq.{classRoomId.Value}";
            }

            var response = await _httpClient.GetAsync(query);
            if (!response.IsSuccessStatusCode)
            {
                // A non-success status returns an empty list without falling back to the cache;
                // only connection errors do that.
                return [];
            }

            var serverList =
                JsonConvert.DeserializeObject<List<ClassMember>>(await response.Content.ReadAsStringAsync()) ?? [];
            // The array is a separate copy, so the caching delegate walks its own snapshot even if
            // the caller later changes the returned list.
            serverSnapshot = serverList.ToArray();
            // Each fetched member is written to the offline store, so a later offline call for the
            // same room can serve these rows.
            CacheLocal(async () =>
            {
                foreach (var member in serverSnapshot)
                    await _offlineDb.SaveClassMemberLocalAsync(member).ConfigureAwait(false);
            });

            return serverList;
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Log.Warning("Connection lost while fetching class members; using local cache");
            return classRoomId is { } roomId
                ? await _offlineDb.GetClassMembersLocalAsync(roomId)
                : [];
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching class members");
            return [];
        }
    }

    public async Task<List<ClassRoom>> GetClassRoomsByStudentIdAsync(Guid studentId)
    {
        if (!ServerReachable)
        {
            return await _offlineDb.GetClassRoomsByStudentLocalAsync(studentId);
        }

        try
        {
            await EnsureAuthenticatedAsync();
            // Only the embedded class_room of each membership is selected, because the caller
            // wants rooms and not the membership rows.
            var response = await _httpClient.GetAsync(
                $"class_members?student_id=eq.{studentId}&select=class_room:class_rooms(*)");
            if (!response.IsSuccessStatusCode)
            {
                return [];
            }

            var classMembers =
                JsonConvert.DeserializeObject<List<ClassMember>>(await response.Content.ReadAsStringAsync()) ??
                [];
            // A student with two membership rows in one room would list that room twice, so rooms
            // are grouped by Id and the first of each is kept, then sorted by name. Rows with no
            // embedded room are dropped.
            return classMembers
                .Where(member => member.ClassRoom != null)
                .Select(member => member.ClassRoom!)
                .GroupBy(room => room.Id)
                .Select(group => group.First())
                .OrderBy(room => room.Name)
                .ToList();
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            Log.Warning("Connection lost while fetching classrooms for student {StudentId}; using local cache", studentId);
            return await _offlineDb.GetClassRoomsByStudentLocalAsync(studentId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching classrooms for student {StudentId}", studentId);
            return [];
        }
    }

    public async Task<bool> AddStudentsToClassAsync(
        Guid classRoomId,
        IReadOnlyCollection<Guid> studentIds)
    {
        LastError = null;
        // Empty GUIDs and repeats are removed first. For example, [A, A, Guid.Empty] becomes [A],
        // and an input with only empty GUIDs fails with a message.
        var ids = studentIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            LastError = "Pilih minimal satu siswa.";
            return false;
        }

        if (!ServerReachable)
        {
            // Offline, students already in the local membership list are skipped, because the
            // queued upsert has no server-side duplicate handling to fall back on.
            var existingLocal = await _offlineDb.GetClassMembersLocalAsync(classRoomId);
            var existingIds = existingLocal.Select(member => member.StudentId).ToHashSet();
            int queued = 0;
            foreach (var studentId in ids)
            {
                if (existingIds.Contains(studentId)) continue;
                // The id and creation time are made on the client, so the local row and the queued
                // server row carry the same identity.
                var member = new ClassMember
                {
                    Id = Guid.NewGuid(),
                    ClassRoomId = classRoomId,
                    StudentId = studentId,
                    CreatedAt = DateTime.UtcNow
                };
                // The queue call returns a result, but it is not checked; each queued student is
                // counted as added.
                await QueueWriteAsync("class_members", "upsert", new
                {
                    id = member.Id,
                    class_room_id = member.ClassRoomId,
                    student_id = member.StudentId,
                    created_at = member.CreatedAt
                }, () => _offlineDb.SaveClassMemberLocalAsync(member));
                queued++;
            }

            // Failing when nothing was queued lets the UI report that every chosen student was
            // already in the class.
            if (queued == 0)
            {
                LastError = "Siswa yang dipilih sudah berada di kelas ini.";
                return false;
            }

            return true;
        }

        try
        {
            await EnsureAuthenticatedAsync();
            // One POST inserts all students at once; the server fills in id and created_at.
            var payload = ids.Select(studentId => new
            {
                class_room_id = classRoomId,
                student_id = studentId
            }).ToList();
            // With on_conflict on the (class_room_id, student_id) pair and the ignore-duplicates
            // preference, students already in the class are skipped instead of failing the whole
            // batch. return=minimal asks for no body on success.
            const string insertPath = "class_members?on_conflict=class_room_id,student_id";
            using var insertRequest = new HttpRequestMessage(HttpMethod.Post, insertPath)
            {
                Content = new StringContent(
                    JsonConvert.SerializeObject(payload),
                    System.Text.Encoding.UTF8,
                    "application/json")
            };
            insertRequest.Headers.TryAddWithoutValidation(
                "Prefer",
                "resolution=ignore-duplicates,return=minimal");

            using var response = await _httpClient.SendAsync(insertRequest);
            if (!response.IsSuccessStatusCode)
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                Log.Warning("Failed to add students to class {ClassRoomId}: {StatusCode} {Error}",
                    classRoomId, response.StatusCode, responseBody);
                // The server's own message is shown when the body has one; otherwise a generic
                // message is used.
                LastError = ReadPostgrestMessage(responseBody) ??
                    "Gagal memasukkan siswa ke kelas.";
                return false;
            }

            // Re-fetching the room's members writes the new rows into the offline cache. The
            // returned list is not used.
            await GetClassMembersAsync(classRoomId);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error adding students to class {ClassRoomId}", classRoomId);
            LastError = "Error: " + ex.Message;
            return false;
        }
    }

    /// <summary>Extrak pesan teks dari body error PostgREST, buat ditampilkan di UI.</summary>
    private static string? ReadPostgrestMessage(string body)
    {
        // Returns null for a blank body, a body that is not a JSON object, or a missing or blank
        // "message" field, so callers can fall back to their own text.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            var json = JObject.Parse(body);
            var message = json["message"]?.ToString();
            return string.IsNullOrWhiteSpace(message) ? null : message;
        }
        catch (JsonException)
        {
            return null;
        }
    }



    // LOGIN EXTRAS

    public async Task<bool> LoginWithNisnAsync(string nisn)
    {
        try
        {
            LastError = null;
            // Login needs the RPC, so there is no offline path here.
            if (!IsOnline)
            {
                LastError =
                    "Tidak terhubung ke server. Periksa koneksi internet.";
                return false;
            }

            Log.Information("Attempting NISN login for: {Nisn}", nisn);

            // The RPC URL is absolute and is sent through _authHttp with the project key as both
            // apikey and bearer token, because no user session exists before login.
            var rpcUrl = _supabaseUrl + "/rest/v1/rpc/begin_siswa_nisn_login";
            var requestBody = new StringContent(
                JsonConvert.SerializeObject(new { p_nisn = nisn }),
                System.Text.Encoding.UTF8,
                "application/json");
            using var rpcRequest = new HttpRequestMessage(HttpMethod.Post, rpcUrl)
            {
                Content = requestBody
            };
            rpcRequest.Headers.Add("apikey", _supabaseKey);
            rpcRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _supabaseKey);

            var rpcResponse = await _authHttp.SendAsync(rpcRequest).ConfigureAwait(false);
            var rpcResult = await rpcResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

            // Any non-success status is reported as an unknown NISN; the real status and body go
            // only to the log.
            if (!rpcResponse.IsSuccessStatusCode)
            {
                Log.Warning("NISN RPC failed with status {StatusCode}: {Response}", rpcResponse.StatusCode, rpcResult);
                LastError = "NISN tidak ditemukan";
                return false;
            }

            var nisnResult =
                JsonConvert.DeserializeObject<List<NisnLoginResult>>(rpcResult);
            // The RPC must return a row that has both an email and a login secret; without either,
            // sign-in cannot go on.
            if (nisnResult == null || nisnResult.Count == 0 || string.IsNullOrEmpty(nisnResult[0].Email)
                || string.IsNullOrEmpty(nisnResult[0].LoginSecret))
            {
                LastError = "NISN tidak terdaftar";
                Log.Warning("No student profile found for NISN: {Nisn}", nisn);
                return false;
            }

            var result = nisnResult[0];

            // The NISN is turned into ordinary credentials and passed to LoginAsync, which sets
            // LastError and CurrentUser.
            if (!await LoginAsync(result.Email, result.LoginSecret))
            {
                Log.Warning("NISN login failed for {Nisn}: auth failed", nisn);

                // An empty error, or the email-or-password message from LoginAsync, is replaced
                // with an NISN message, since the user never typed an email or password. Other
                // errors from LoginAsync are kept.
                if (string.IsNullOrEmpty(LastError) || LastError.Contains("Email atau password salah"))
                {
                    LastError = "Login gagal. Periksa NISN atau coba lagi.";
                }

                return false;
            }

            // The session has already been created at this point, so a non-student account is
            // logged out again before returning false.
            if (CurrentUser?.Role != UserRole.Siswa)
            {
                LastError = "NISN ini bukan milik siswa";
                Log.Warning("NISN {Nisn} found but role is {Role}, not Siswa",
                    nisn, CurrentUser?.Role);
                await LogoutAsync();
                return false;
            }

            Log.Information("NISN login successful for {Email} (NISN: {Nisn})", result.Email, nisn);
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Log.Error(ex, "Error logging in with NISN: {Nisn}", nisn);
            return false;
        }
    }

    public async Task<bool> LoginWithGoogleAsync()
    {
        try
        {
            LastError = "Google login belum diimplementasikan untuk desktop";
            Log.Warning("Google login called but not implemented for desktop");
            return await Task.FromResult(false);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Log.Error(ex, "Error logging in with Google");
            return false;
        }
    }

    // USER MANAGEMENT

    /// <summary>
    /// Deletes a user's profile by ID from the profiles table.
    /// </summary>
    public async Task<bool> DeleteUserAsync(Guid userId)
    {
        LastError = null;
        if (!ServerReachable)
        {
            // Offline, the delete is queued with a delegate that removes the profile locally, and
            // the queue result is returned as the outcome.
            return await QueueWriteAsync("profiles", "delete", new { id = userId },
                () => _offlineDb.DeleteProfileLocalAsync(userId));
        }

        try
        {
            var response = await _httpClient.DeleteAsync($"profiles?id=eq.{userId}");

            if (response.IsSuccessStatusCode)
            {
                Log.Information("Successfully deleted user {UserId}", userId);
                return true;
            }

            var error = await response.Content.ReadAsStringAsync();
            Log.Warning("Failed to delete user {UserId}: {StatusCode} {Error}", userId, response.StatusCode, error);
            // Server bisa menolak berdasarkan auth.uid() atau constraint — coba
            // jelaskan ke guru/operator alih-alih gagal diam.
            LastError = ExtractGoTrueError(error)
                ?? "Penghapusan ditolak server. Muat ulang daftar lalu coba lagi.";
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error deleting user {UserId}", userId);
            // Distinguish network outage from server policy rejection for UX.
            LastError = "Koneksi ke server terputus. Coba hapus kembali setelah terhubung.";
            return false;
        }
    }

    public async Task<bool> DeleteClassRoomAsync(Guid classRoomId)
    {
        // Same offline queuing as DeleteUserAsync, but failures here leave LastError unchanged and
        // are only logged.
        if (!ServerReachable)
        {
            return await QueueWriteAsync("class_rooms", "delete", new { id = classRoomId },
                () => _offlineDb.DeleteClassRoomLocalAsync(classRoomId));
        }

        try
        {
            var response = await _httpClient.DeleteAsync($"class_rooms?id=eq.{classRoomId}");

            if (response.IsSuccessStatusCode)
            {
                Log.Information("Successfully deleted classroom {ClassRoomId}", classRoomId);
                return true;
            }

            var error = await response.Content.ReadAsStringAsync();
            Log.Warning("Failed to delete classroom {ClassRoomId}: {StatusCode} {Error}", classRoomId, response.StatusCode, error);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error deleting classroom {ClassRoomId}", classRoomId);
            return false;
        }
    }



    // ASSESSMENT OPERATIONS (Student)

    public async Task<List<Assessment>> GetAssessmentsForStudentAsync(Guid studentId)
    {
        if (!IsOnline) return [];
        try
        {
            await EnsureAuthenticatedAsync();

            // Two steps: find the student's class rooms from memberships, then fetch the
            // assessments for those rooms.
            var membersResponse = await _httpClient.GetAsync(
                $"class_members?student_id=eq.{studentId}&select=class_room_id");
            if (!membersResponse.IsSuccessStatusCode) return [];

            var members = JsonConvert.DeserializeObject<List<ClassMember>>(
                await membersResponse.Content.ReadAsStringAsync()) ?? [];
            var classRoomIds = members.Select(m => m.ClassRoomId).Distinct().ToList();

            // With no memberships, the method returns before making the assessments request.
            if (!classRoomIds.Any())
            {
                Log.Information("Student {StudentId} is not enrolled in any class", studentId);
                return [];
            }

            // The room ids are joined into a PostgREST in filter. For example, rooms a and b give
            // class_room_id=in.(a,b).
            var ids = string.Join(",", classRoomIds);
            var assessmentsResponse = await _httpClient.GetAsync(
                $"assessments?class_room_id=in.({ids})" +
                "&select=*,class_room:class_rooms(*),teacher:profiles!teacher_id(*)&order=created_at.desc");

            if (!assessmentsResponse.IsSuccessStatusCode) return [];

            var json = await assessmentsResponse.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<Assessment>>(json) ?? [];
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching assessments for student {StudentId}", studentId);
            return [];
        }
    }

    public async Task<List<AssessmentResult>> GetAssessmentResultsByStudentAsync(Guid studentId)
    {
        if (!IsOnline) return [];
        try
        {
            await EnsureAuthenticatedAsync();
            // Only submitted attempts are returned, newest submission first, each with its
            // assessment embedded.
            var response = await _httpClient.GetAsync(
                $"assessment_attempts?student_id=eq.{studentId}&status=eq.submitted&select=*,assessment:assessments(*)&order=submitted_at.desc");
            if (!response.IsSuccessStatusCode) return [];

            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<AssessmentResult>>(json) ?? [];
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching assessment results for student {StudentId}", studentId);
            return [];
        }
    }

    public async Task<List<StudentGuardian>> GetStudentGuardiansAsync(Guid guardianId)
    {
        var result = new List<StudentGuardian>();
        // Offline returns an empty list. Online, a non-success status throws from
        // EnsureSuccessStatusCode, because this method has no catch.
        if (!IsOnline) return result;
        await EnsureAuthenticatedAsync();
        using var foundResponse = await _httpClient.GetAsync(
            $"student_guardians?guardian_id=eq.{guardianId}&select=*,student:profiles!student_id(*)");
        foundResponse.EnsureSuccessStatusCode();
        result.AddRange(JsonConvert.DeserializeObject<List<StudentGuardian>>(
            await foundResponse.Content.ReadAsStringAsync()) ?? []);

        // Active NISN links are turned into StudentGuardian entries, so callers see one list
        // whether a link came from student_guardians or wali_nisn_links.
        var links = await GetWaliLinkedStudentsAsync(guardianId);
        result.AddRange(links.Select(link => new StudentGuardian
        {
            Id = link.Id,
            GuardianId = guardianId,
            StudentId = link.StudentId,
            Student = link.Student
        }));

        // One entry is kept per student. Sorting by "has a Student profile" puts entries with a
        // loaded profile first. For example, a student_guardians row with Student null and a link
        // with its profile keeps the link. On a tie the earlier entry, from student_guardians, is
        // kept.
        return result
            .GroupBy(link => link.StudentId)
            .Select(group => group.OrderByDescending(link => link.Student != null).First())
            .ToList();
    }

    public async Task<List<StudentGuardian>> GetGuardiansForStudentAsync(Guid studentId)
    {
        // This method has no online check and no catch, so any failed request throws to the
        // caller.
        await EnsureAuthenticatedAsync();

        using var linksResponse = await _httpClient.GetAsync(
            $"wali_nisn_links?student_id=eq.{studentId}&status=eq.active&select=*");
        linksResponse.EnsureSuccessStatusCode();
        var links = JsonConvert.DeserializeObject<List<WaliNisnLink>>(
            await linksResponse.Content.ReadAsStringAsync()) ?? [];

        using var legacyResponse = await _httpClient.GetAsync(
            $"student_guardians?student_id=eq.{studentId}&select=*,guardian:profiles!guardian_id(*)");
        legacyResponse.EnsureSuccessStatusCode();
        var result = JsonConvert.DeserializeObject<List<StudentGuardian>>(
            await legacyResponse.Content.ReadAsStringAsync()) ?? [];

        // The guardian profile for each active link is fetched one at a time, so a student with
        // three links makes three more requests.
        foreach (var link in links)
        {
            result.Add(new StudentGuardian
            {
                Id = link.Id,
                GuardianId = link.WaliId,
                StudentId = studentId,
                Guardian = await GetUserByIdAsync(link.WaliId)
            });
        }

        // One entry is kept per guardian. student_guardians rows were added first, so they win
        // over a link for the same guardian.
        return result
            .GroupBy(link => link.GuardianId)
            .Select(group => group.First())
            .ToList();
    }

    public async Task<List<MonitoringRecord>> GetMonitoringRecordsForGuardianAsync(Guid guardianId)
    {
        if (!IsOnline) return [];
        try
        {
            await EnsureAuthenticatedAsync();
            // GetStudentGuardiansAsync can throw on a failed request; here the catch below turns
            // that into an empty list.
            var guardianLinks = await GetStudentGuardiansAsync(guardianId);
            var studentIds = guardianLinks.Select(g => g.StudentId).Distinct().ToList();

            if (!studentIds.Any()) return [];

            var ids = string.Join(",", studentIds);
            // The embeds are aliased as Student, ClassRoom and Entries, so each record arrives
            // with those keys, carrying its student, class room and entries.
            var response = await _httpClient.GetAsync(
                $"monitoring_records?student_id=in.({ids})" +
                $"&select=*,Student:profiles!student_id(*),ClassRoom:class_rooms(*),Entries:monitoring_entries(*)" +
                $"&order=created_at.desc");

            if (!response.IsSuccessStatusCode) return [];

            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<MonitoringRecord>>(json) ?? [];
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching monitoring records for guardian {GuardianId}", guardianId);
            return [];
        }
    }

    /// <summary>
    /// The guardian's active NISN links, each with the student's profile. No online check and no
    /// catch here: a failed request throws to the caller.
    /// </summary>
    public async Task<List<WaliNisnLink>> GetWaliLinkedStudentsAsync(Guid waliId)
    {
        await EnsureAuthenticatedAsync();
        // Links come oldest first, so callers showing them keep the order in which children were
        // linked.
        using var response = await _httpClient.GetAsync(
            $"wali_nisn_links?wali_id=eq.{waliId}&status=eq.active&select=*,student:profiles!student_id(*)&order=created_at.asc");
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<WaliNisnLink>>(await response.Content.ReadAsStringAsync()) ?? [];
    }

    /// <summary>
    /// Links the guardian to the student who holds this NISN. An unknown NISN or a child already
    /// linked gives a message instead of a second link.
    /// </summary>
    public async Task<LinkNisnResult> LinkWaliToStudentAsync(Guid waliId, string nisn)
    {
        await EnsureAuthenticatedAsync();
        // The NISN is URL-escaped before going into the filter, and only profiles with role siswa
        // match. The limit of 1 means only the first match is used.
        using var found = await _httpClient.GetAsync(
            $"profiles?nisn=eq.{Uri.EscapeDataString(nisn)}&role=eq.siswa&select=id,full_name,nisn&limit=1");
        found.EnsureSuccessStatusCode();
        var student = JsonConvert.DeserializeObject<List<Profile>>(await found.Content.ReadAsStringAsync())?.FirstOrDefault();
        if (student is null)
            return new LinkNisnResult { Message = "Siswa dengan NISN tersebut tidak ditemukan." };
        // The duplicate check only counts active links, which are the ones
        // GetWaliLinkedStudentsAsync returns.
        if ((await GetWaliLinkedStudentsAsync(waliId)).Any(link => link.StudentId == student.Id))
            return new LinkNisnResult { Message = $"{student.FullName} sudah terhubung dengan akun Anda." };

        using var content = new StringContent(JsonConvert.SerializeObject(new
        {
            wali_id = waliId,
            student_id = student.Id,
            status = "active"
        }), System.Text.Encoding.UTF8, "application/json");
        // The new link is created as active, so it shows up at once in GetWaliLinkedStudentsAsync
        // and the guardian lookups above.
        using var insert = await _httpClient.PostAsync("wali_nisn_links", content);
        // An error message from the server body is used if ExtractRpcErrorMessage finds one;
        // otherwise a generic message is returned in place of an exception.
        if (!insert.IsSuccessStatusCode)
            return new LinkNisnResult { Message = ExtractRpcErrorMessage(await insert.Content.ReadAsStringAsync()) ?? "NISN gagal dihubungkan." };
        return new LinkNisnResult
        {
            Success = true,
            Message = $"Berhasil terhubung dengan {student.FullName}.",
            StudentId = student.Id,
            StudentName = student.FullName
        };
    }
}
