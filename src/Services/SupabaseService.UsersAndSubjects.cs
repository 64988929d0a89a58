/*
 * Resolves the signed-in user's school, reads school names, looks up users by email, performs
 * admin password and signing-PIN resets, creates and edits users, and loads a classroom's subject
 * catalog and subject assignments, all through _httpClient using PostgREST-style query strings.
 * Most methods call EnsureAuthenticatedAsync or EnsureNativeSessionAsync before their first
 * request. They generally return null, false or an empty collection on failure instead of
 * throwing, and SaveUserAsync and the two reset methods put user-facing text in the shared
 * LastError. When the server is unreachable, the school id comes from a mirror row written by an
 * earlier online lookup, and new users and staff edits are queued through QueueWriteAsync together
 * with a local mirror write.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using SolleDex.Models;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using ClosedXML.Excel;
using Serilog;
using System.Linq;

namespace SolleDex.Services
{
    /// <summary>
    /// Service for communicating with Supabase REST API
    /// </summary>
    public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
    {
        /// <summary>
        /// Get current user's school_id from profiles table
        /// </summary>
        public async Task<Guid?> GetCurrentUserSchoolIdAsync()
        {
            // With no signed-in user this returns null before the cache or the network is touched,
            // so a cached school id is never served when nobody is signed in.
            if (CurrentUser == null) return null;

            // Offline: serve the local mirror instead of hanging on HTTP calls that will time out.
            if (!ServerReachable)
            {
                // Reads the row that the online branch below saves under "_meta"/"school_id". The
                // result is null if no online lookup has ever succeeded on this machine.
                return (await _offlineDb.GetMirrorRowAsync<SchoolIdCache>("_meta", "school_id"))?.SchoolId;
            }

            try
            {
                await EnsureAuthenticatedAsync();

                Guid? resolved = null;

                // The first source is the user's membership row. Because of limit=1, only the
                // first row the server returns is used when a user has several memberships.
                var response = await _httpClient.GetAsync($"school_members?user_id=eq.{CurrentUser.Id}&select=school_id&limit=1");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var members = JsonConvert.DeserializeObject<List<SchoolMember>>(json);
                    var schoolId = members?.FirstOrDefault()?.SchoolId;
                    // Guid.Empty is treated as no result, so a zero id is never cached or
                    // returned.
                    if (schoolId.HasValue && schoolId.Value != Guid.Empty)
                        resolved = schoolId.Value;
                }

                // Single-school systems: use the school row when a user has no school_members row yet.
                if (!resolved.HasValue)
                {
                    // The fallback has no filter and takes the first school row. With several
                    // schools in the table, the result is whichever row the server returns first.
                    var schoolsResponse = await _httpClient.GetAsync("schools?select=id&limit=1");
                    if (schoolsResponse.IsSuccessStatusCode)
                    {
                        var schoolsJson = await schoolsResponse.Content.ReadAsStringAsync();
                        var schools = JsonConvert.DeserializeObject<List<School>>(schoolsJson);
                        var sid = schools?.FirstOrDefault()?.Id;
                        if (sid.HasValue && sid.Value != Guid.Empty)
                            resolved = sid.Value;
                    }
                }

                // Persist so later (possibly offline) calls can reuse it.
                if (resolved.HasValue)
                    await _offlineDb.SaveMirrorRowAsync("_meta", "school_id", new SchoolIdCache { SchoolId = resolved.Value });

                // When neither query yields an id, this returns null and leaves the cache alone,
                // so an older cached id still serves later offline calls.
                return resolved;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by EnsureAuthenticatedAsync, is logged and
                // turned into null, and nothing is cached.
                Log.Error(ex, "Error fetching current user school");
                return null;
            }
        }

        /// <summary>
        /// School name for report headers, queried from the server. Returns null when offline.
        /// </summary>
        public async Task<string?> GetSchoolNameAsync(Guid schoolId)
        {
            // An empty id or an unreachable server gives null immediately, and no offline copy is
            // consulted.
            if (schoolId == Guid.Empty || !ServerReachable) return null;
            try
            {
                await EnsureAuthenticatedAsync();
                var response = await _httpClient.GetAsync($"schools?id=eq.{schoolId}&select=name");
                if (!response.IsSuccessStatusCode) return null;
                var json = await response.Content.ReadAsStringAsync();
                var schools = JsonConvert.DeserializeObject<List<School>>(json);
                var name = schools?.FirstOrDefault()?.Name;
                // Whitespace-only names also come back as null, so callers need only a null check
                // to fall back to a default header.
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load school name {SchoolId}", schoolId);
                return null;
            }
        }

        /// <summary>Maps UI role enum to the snake_case value stored in profiles.role.</summary>
        private static string RoleToSnakeCase(UserRole role) => role switch
        {
            UserRole.SuperAdmin => "super_admin",
            UserRole.Operator => "operator",
            UserRole.KepalaSekolah => "kepala_sekolah",
            UserRole.Tu => "tu",
            UserRole.Guru => "guru",
            UserRole.GuruPendamping => "guru_pendamping",
            UserRole.Siswa => "siswa",
            UserRole.WaliMurid => "wali_murid",
            _ => role.ToString().ToLowerInvariant()
        };

        /// <summary>
        /// Check if an email is already registered, via the SECURITY DEFINER lookup RPC.
        /// </summary>
        public async Task<bool> CheckEmailExistsAsync(string email)
        {
            // Offline or blank input returns false, which is the same answer an unregistered email
            // gets.
            if (!IsOnline || string.IsNullOrWhiteSpace(email)) return false;

            try
            {
                // Existence means the lookup produced an id. A non-success status from the RPC
                // also yields null and therefore reads as "not registered".
                return await LookupAuthUserIdAsync(email) != null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error checking email existence for {Email}", email);
                return false;
            }
        }

        /// <summary>
        /// Get user by email via the SECURITY DEFINER lookup RPC (auth.users itself isn't
        /// visible to non-admins over REST).
        /// </summary>
        public async Task<Guid?> GetUserIdByEmailAsync(string email)
        {
            // Returns null offline or for blank input, the same result as an email with no
            // account.
            if (!IsOnline || string.IsNullOrWhiteSpace(email)) return null;

            try
            {
                return await LookupAuthUserIdAsync(email);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error fetching user by email {Email}", email);
                return null;
            }
        }

        /// <summary>
        /// Shared helper for both email lookups. Exceptions are not caught here; they propagate to
        /// the public caller's catch block.
        /// </summary>
        private async Task<Guid?> LookupAuthUserIdAsync(string email)
        {
            await EnsureAuthenticatedAsync();

            // Only surrounding whitespace is removed. Letter case is sent as typed, whereas
            // SaveUserAsync lowercases the email when it creates a user.
            var content = new StringContent(
                JsonConvert.SerializeObject(new { p_email = email.Trim() }),
                Encoding.UTF8,
                "application/json");
            var response = await _httpClient.PostAsync("rpc/lookup_auth_user_id", content);
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();
            // The RPC body is expected to be a JSON string holding the id. Trimming whitespace and
            // quotes turns a quoted GUID into text that Guid.TryParse accepts, while a JSON null
            // body becomes "null", fails to parse and gives null.
            return Guid.TryParse(json.Trim().Trim('"'), out var userId) ? userId : null;
        }

        /// <summary>
        /// Reset user password (admin only)
        /// </summary>
        public async Task<bool> ResetUserPasswordAsync(Guid userId, string newPassword)
        {
            // Clearing LastError first keeps a message from an earlier failed call from appearing
            // after a success.
            LastError = null;
            // The length rule is enforced locally before any network call: a 7-character password
            // is rejected here and an 8-character one goes on.
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 8)
            {
                LastError = "Password baru minimal 8 karakter.";
                return false;
            }

            // Password resets are never queued offline; the call simply fails with a message.
            if (!ServerReachable)
            {
                LastError = "Hubungkan internet untuk mereset password. Password belum diubah.";
                return false;
            }

            try
            {
                // Both reset RPCs and the pending-PIN query prepare the session with
                // EnsureNativeSessionAsync rather than EnsureAuthenticatedAsync.
                await EnsureNativeSessionAsync();

                // The password travels only in the request body. The log lines below record the
                // user id and the status code, never the body.
                var body = new { p_user_id = userId, p_new_password = newPassword };
                var json = JsonConvert.SerializeObject(body);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Use the RPC function for password reset
                using var response = await _httpClient.PostAsync("rpc/reset_user_password", content);

                if (response.IsSuccessStatusCode)
                {
                    Log.Information("Successfully reset password for user {UserId}", userId);
                    return true;
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                Log.Warning("Password reset rejected for {UserId}: {StatusCode}", userId, response.StatusCode);
                // The error text is taken from the RPC-style error first, then from the
                // GoTrue-style error, and only then from the generic message.
                LastError = ExtractRpcErrorMessage(responseBody) ?? ExtractGoTrueError(responseBody) ?? "Gagal mereset password.";
                return false;
            }
            catch (Exception ex)
            {
                Log.Warning("Password reset did not complete for {UserId}", userId);
                // Connection failures get a retry hint; any other exception shows its raw message.
                LastError = IsConnectionError(ex)
                    ? "Koneksi terputus. Periksa koneksi sebelum mencoba reset password lagi."
                    : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// User ids with a pending forgotten-PIN request (admin view), used for menu badges.
        /// Returns an empty set when the request fails.
        /// </summary>
        public async Task<HashSet<Guid>> GetPendingSigningPinResetsAsync()
        {
            // No reachability check is made; any exception, including a failed request, lands in
            // the catch block and yields an empty set.
            try
            {
                await EnsureNativeSessionAsync();
                using var response = await _httpClient.GetAsync(
                    "report_signing_pin_reset_requests?status=eq.pending&select=user_id");
                if (!response.IsSuccessStatusCode)
                    return new HashSet<Guid>();
                var json = await response.Content.ReadAsStringAsync();
                var rows = JsonConvert.DeserializeObject<List<JObject>>(json) ?? new List<JObject>();
                // Rows whose user_id is null or missing are dropped. The HashSet collapses
                // duplicates, so a user with three pending requests produces one badge. A user_id
                // value that is not a GUID makes the cast throw, and the whole result becomes
                // empty through the catch.
                return rows
                    .Select(r => (Guid?)r["user_id"])
                    .Where(id => id.HasValue)
                    .Select(id => id!.Value)
                    .ToHashSet();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Gagal memuat pengajuan reset PIN TTD");
                return new HashSet<Guid>();
            }
        }

        /// <summary>
        /// Clears a user's report signing PIN (forgotten-PIN flow, admin only).
        /// </summary>
        public async Task<bool> ResetSigningPinAsync(Guid userId)
        {
            // LastError is reset so the caller sees only this call's outcome.
            LastError = null;
            if (!ServerReachable)
            {
                LastError = "Hubungkan internet untuk mereset PIN TTD.";
                return false;
            }

            try
            {
                await EnsureNativeSessionAsync();

                var body = new { p_user_id = userId };
                var json = JsonConvert.SerializeObject(body);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await _httpClient.PostAsync("rpc/reset_report_signing_pin", content);

                if (response.IsSuccessStatusCode)
                    return true;

                var rspBody = await response.Content.ReadAsStringAsync();
                // Unlike the password reset, this has no GoTrue-style fallback: it uses the RPC
                // message or the generic text.
                LastError = ExtractRpcErrorMessage(rspBody) ?? "Gagal mereset PIN TTD.";
                return false;
            }
            catch (Exception ex)
            {
                // The connection-error check mirrors the password reset, giving a retry hint or
                // else the exception message.
                LastError = IsConnectionError(ex)
                    ? "Koneksi terputus. Periksa koneksi sebelum mencoba lagi."
                    : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Save user (create new or update existing)
        /// </summary>
        public async Task<Profile?> SaveUserAsync(UserFormModel user)
        {
            // This check runs before any connectivity test, so it fails the same way online and
            // offline. The limit applies after trimming: 205 characters that include 5 surrounding
            // spaces pass.
            if (user.Role == UserRole.Siswa && user.GuardianName.Trim().Length > 200)
            {
                LastError = "Nama wali murid maksimal 200 karakter.";
                return null;
            }

            // Editing a student's guardian is a server-only operation.
            if (!ServerReachable && user.Role == UserRole.Siswa && user.GuardianNameChanged)
            {
                // A guardian-name change stops offline saves of students, both new and existing.
                LastError = "Menyimpan nama wali murid membutuhkan koneksi ke server.";
                return null;
            }

            // Student identity edits change server-only NISN/login state, so they need the server.
            if (!ServerReachable && user.Id != Guid.Empty && user.Role == UserRole.Siswa)
            {
                // Together with the previous check, the only student saves that can reach the
                // offline queue are new students with an unchanged guardian name.
                LastError = "Mengubah data siswa dan NISN login membutuhkan koneksi ke server.";
                return null;
            }

            // Offline: stage through the queue and apply the change to the local mirror.
            if (!ServerReachable)
            {
                // An offline create needs the same email and password as the online path, because
                // the queued RPC replays them later.
                if (user.Id == Guid.Empty)
                {
                    if (string.IsNullOrWhiteSpace(user.Email) || string.IsNullOrWhiteSpace(user.Password))
                    {
                        LastError = "Email dan password wajib diisi untuk pengguna baru.";
                        return null;
                    }
                    // Staff are queued with the school the online path would resolve, and stop
                    // the same way when there is none; students are created without one.
                    var schoolId = user.Role == UserRole.Siswa ? null : user.SchoolId ?? await GetCurrentUserSchoolIdAsync();
                    if (user.Role != UserRole.Siswa && schoolId == null)
                    {
                        LastError = "Sekolah tidak ditemukan. Pengguna staf wajib memiliki sekolah.";
                        return null;
                    }
                    // One timestamp is shared by CreatedAt and UpdatedAt, so the new mirror row
                    // starts out unmodified.
                    var now = DateTime.UtcNow;
                    // This id is generated locally and is not the id the server will assign. The
                    // mirrorCleanup key below uses it to find the local profiles row tied to the
                    // queued RPC.
                    var id = Guid.NewGuid();
                    var profile = new Profile
                    {
                        Id = id,
                        FullName = user.FullName.Trim(),
                        Role = user.Role,
                        Phone = user.Phone,
                        Nisn = user.Nisn,
                        Email = user.Email.Trim(),
                        CreatedAt = now,
                        UpdatedAt = now,
                    };
                    // The queued create reuses the email, password and role mapping of the online
                    // path. The profile is written to the mirror with a locally generated id, and
                    // mirrorCleanup ties the queued RPC to that local profiles row.
                    await QueueWriteAsync(
                        "rpc/create_user_with_role",
                        "rpc",
                        new { p_email = user.Email.Trim().ToLowerInvariant(), p_password = user.Password,
                              p_full_name = user.FullName.Trim(), p_role = RoleToSnakeCase(user.Role),
                              p_school_id = schoolId, p_check_guru_mapel = true },
                        () => _offlineDb.SaveProfileAsync(profile),
                        mirrorCleanup: ("profiles", id.ToString()));
                    // The caller receives the profile with the local id, which the UI can show
                    // right away.
                    return profile;
                }

                // Only existing staff reach here, because student edits were rejected above. The
                // payload carries the snake_case role, and the mirror row is updated directly
                // through ApplyProfileEditLocalAsync.
                await QueueWriteAsync(
                    "profiles",
                    "update",
                    new { id = user.Id, full_name = user.FullName.Trim(), phone = user.Phone,
                          nisn = user.Nisn,
                          role = RoleToSnakeCase(user.Role), updated_at = DateTime.UtcNow },
                    () => _offlineDb.ApplyProfileEditLocalAsync(
                        user.Id, user.FullName.Trim(), user.Phone, user.Nisn, user.Role.ToString()));
                // Returns the mirror row after the local edit, or null if that profile was never
                // mirrored.
                return await _offlineDb.GetProfileAsync(user.Id);
            }

            try
            {
                await EnsureAuthenticatedAsync();

                // The online path splits three ways: new user, existing student, and existing
                // staff.
                if (user.Id == Guid.Empty)
                {
                    // Create new user - first create in auth.users, then profile

                    if (string.IsNullOrWhiteSpace(user.Email) || string.IsNullOrWhiteSpace(user.Password))
                    {
                        LastError = "Email dan password wajib diisi untuk pengguna baru.";
                        return null;
                    }

                    // Strict one-role-per-email: refuse to create a second user with the same email.
                    var existingUserId = await GetUserIdByEmailAsync(user.Email);
                    // A visible profile blocks creation for every role. An email with no visible
                    // profile blocks staff, but a student continues so a soft-deleted account can
                    // be recovered below.
                    if (existingUserId.HasValue)
                    {
                        var existing = await GetUserByIdAsync(existingUserId.Value);
                        if (existing != null)
                        {
                            LastError = $"Email sudah terdaftar sebagai {existing.RoleDisplayName} ({existing.FullName}). Satu email hanya boleh memiliki satu peran.";
                        }
                        else if (user.Role != UserRole.Siswa)
                        {
                            // The email is registered but has no visible profile.
                            LastError = "Email sudah terdaftar. Satu email hanya boleh memiliki satu peran.";
                        }
                        // A student gets past this only when an account id exists but no profile
                        // is visible for it.
                        if (existing != null || user.Role != UserRole.Siswa) return null;
                    }

                    // Staff users must be scoped to a school; students are created without one.
                    Guid? schoolId = null;
                    if (user.Role != UserRole.Siswa)
                    {
                        // Staff creation without a resolvable school stops here, before any
                        // account is created on the server.
                        schoolId = user.SchoolId ?? await GetCurrentUserSchoolIdAsync();
                        if (schoolId == null)
                        {
                            LastError = "Sekolah tidak ditemukan. Pengguna staf wajib memiliki sekolah.";
                            return null;
                        }
                    }

                    // Use the RPC function to create user without logging out admin.
                    var newUser = new
                    {
                        p_email = user.Email.Trim().ToLowerInvariant(),
                        p_password = user.Password,
                        p_full_name = user.FullName.Trim(),
                        p_role = RoleToSnakeCase(user.Role),
                        p_school_id = schoolId,
                        p_check_guru_mapel = true
                    };

                    // This payload is built up front but is posted only when no recovery response
                    // is kept.
                    var content = new StringContent(
                        JsonConvert.SerializeObject(newUser),
                        Encoding.UTF8,
                        "application/json");

                    // Siswa: try recovering a soft-deleted account first; when none is found
                    // fall back to creating a new one.
                    HttpResponseMessage? response = null;
                    // Holds the body of whichever RPC response is kept last; the status checks and
                    // GUID parsing below read it.
                    string responseBody = "";
                    // Tracks whether the returned id belongs to an account that already existed,
                    // which changes the rollback rule below.
                    bool recoveredAccount = false;
                    // For students the recovery RPC is tried first. A successful JSON null means
                    // no deleted account matched that email.
                    if (user.Role == UserRole.Siswa)
                    {
                        var recoverBody = new
                        {
                            p_email = user.Email.Trim().ToLowerInvariant(),
                            p_full_name = user.FullName.Trim(),
                            p_password = user.Password,
                        };
                        var recoverContent = new StringContent(
                            JsonConvert.SerializeObject(recoverBody), Encoding.UTF8, "application/json");
                        response = await _httpClient.PostAsync("rpc/recover_deleted_student_account", recoverContent);
                        // The body is read immediately because the checks below compare its
                        // trimmed text with "null" and parse it as a GUID.
                        responseBody = await response.Content.ReadAsStringAsync();
                        // Retry recovery with the legacy synthetic email for a 10-digit NISN.
                        if (response.IsSuccessStatusCode && responseBody.Trim() == "null"
                            && System.Text.RegularExpressions.Regex.IsMatch(user.Nisn ?? "", "^[0-9]{10}$")
                            && user.Email.Trim().Equals(user.Nisn + "@siswa.solvovel.sch.id",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: with NISN "0012345678" and an email equal to that NISN plus
                            // the first suffix (compared case-insensitively), a null result
                            // triggers one more recovery attempt with the NISN plus the second
                            // suffix. The first response is disposed before the variable is
                            // reassigned.
                            response.Dispose();
                            using var legacyRecovery = new StringContent(
                                JsonConvert.SerializeObject(new { p_email = user.Nisn + "@solvovel.sch.id",
                                    p_full_name = user.FullName.Trim(), p_password = user.Password }),
                                Encoding.UTF8, "application/json");
                            response = await _httpClient.PostAsync("rpc/recover_deleted_student_account", legacyRecovery);
                            responseBody = await response.Content.ReadAsStringAsync();
                        }
                        // A recovery counts only when the success body parses as a GUID.
                        recoveredAccount = response.IsSuccessStatusCode
                            && Guid.TryParse(responseBody.Trim().Trim('"'), out _);
                        // If recovery still returns null after one or two attempts, its response
                        // is dropped so the normal create below runs.
                        if (response.IsSuccessStatusCode && responseBody.Trim() == "null")
                        {
                            response.Dispose();
                            response = null;
                        }
                    }
                    // If recovery returned an error status, response stays non-null and create is
                    // not attempted, so the recovery error is reported below.
                    if (response == null)
                    {
                        response = await _httpClient.PostAsync("rpc/create_user_with_role", content);
                        responseBody = await response.Content.ReadAsStringAsync();
                    }

                    // This check covers both a failed create and a failed recovery.
                    if (!response.IsSuccessStatusCode)
                    {
                        Log.Warning("Failed to create user: {StatusCode} {Error}", response.StatusCode, responseBody);
                        LastError = ExtractGoTrueError(responseBody) ?? "Gagal membuat pengguna baru.";
                        return null;
                    }

                    // RPC returns user_id as JSON string, need to parse
                    if (Guid.TryParse(responseBody.Trim().Trim('"'), out Guid userId))
                    {
                        // Students with a NISN: write NISN, phone and guardian name; a new
                        // account is rolled back if that fails.
                        if (user.Role == UserRole.Siswa && !string.IsNullOrWhiteSpace(user.Nisn))
                        {
                            // The profile patch runs only for students with a non-blank NISN. A
                            // blank phone is sent as null rather than as empty text.
                            var profilePatch = JObject.FromObject(new
                            {
                                nisn = user.Nisn.Trim(),
                                phone = string.IsNullOrWhiteSpace(user.Phone) ? null : user.Phone.Trim(),
                                updated_at = DateTime.UtcNow
                            });
                            // The guardian name is written only when it changed, so an untouched
                            // field leaves the stored value as it is.
                            if (user.GuardianNameChanged)
                                profilePatch["guardian_name"] = user.GuardianName.Trim();
                            var nisnContent = new StringContent(
                                profilePatch.ToString(),
                                Encoding.UTF8,
                                "application/json");

                            // The PATCH targets the id returned by the RPC, which is either the
                            // new account or the recovered one.
                            var nisnResponse = await _httpClient.PatchAsync($"profiles?id=eq.{userId}", nisnContent);
                            if (!nisnResponse.IsSuccessStatusCode)
                            {
                                var nisnError = await nisnResponse.Content.ReadAsStringAsync();
                                Log.Warning("Failed to set NISN for new student {UserId}: {StatusCode} {Error}",
                                    userId, nisnResponse.StatusCode, nisnError);
                                // A recovered account existed before this call, so it is kept.
                                // Only a newly created account is deleted through DeleteUserAsync,
                                // and the message depends on whether that deletion succeeded.
                                if (recoveredAccount)
                                {
                                    LastError = "Akun dipulihkan, tetapi data siswa gagal diperbarui. Muat ulang daftar siswa untuk memeriksanya.";
                                }
                                else
                                {
                                    var rolledBack = await DeleteUserAsync(userId);
                                    LastError = rolledBack
                                        ? "Data siswa gagal disimpan. Akun baru dibatalkan; silakan coba lagi."
                                        : "Akun dibuat tetapi data siswa belum lengkap. Muat ulang daftar sebelum mencoba lagi.";
                                }
                                // Every patch failure returns null, even though the account may
                                // still exist on the server.
                                return null;
                            }
                        }
                        // Success returns a fresh server read of the profile, which is null if it
                        // cannot be read back.
                        return await GetUserByIdAsync(userId);
                    }

                    // The status was a success but the body was not a GUID, so there is no id to
                    // load.
                    LastError = "Berhasil membuat pengguna tetapi ID tidak valid.";
                    return null;
                }
                else if (user.Role == UserRole.Siswa)
                {
                    // Student identity edits go through an RPC instead of a direct profile PATCH.
                    // NISN and phone are trimmed, and a null value stays null.
                    var studentUpdate = JObject.FromObject(new
                    {
                        p_student_id = user.Id,
                        p_full_name = user.FullName.Trim(),
                        p_nisn = user.Nisn?.Trim(),
                        p_phone = user.Phone?.Trim()
                    });
                    // The guardian parameter is added only when the name changed, matching the
                    // choice of RPC below.
                    if (user.GuardianNameChanged)
                        studentUpdate["p_guardian_name"] = user.GuardianName.Trim();
                    using var studentContent = new StringContent(
                        studentUpdate.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    // The guardian-aware RPC is called only when the guardian name changed;
                    // otherwise the plain identity RPC is used.
                    using var nisnResponse = await _httpClient.PostAsync(
                        user.GuardianNameChanged
                            ? "rpc/update_student_identity_with_guardian"
                            : "rpc/update_student_identity",
                        studentContent);
                    if (!nisnResponse.IsSuccessStatusCode)
                    {
                        var error = await nisnResponse.Content.ReadAsStringAsync();
                        // A PGRST202 code in the error from the guardian RPC gets its own message.
                        // Any other error goes through ExtractGoTrueError or the generic text.
                        LastError = user.GuardianNameChanged && error.Contains("PGRST202", StringComparison.Ordinal)
                            ? "Pembaruan server untuk menyimpan nama wali murid belum diterapkan. Data belum diubah."
                            : (ExtractGoTrueError(error) ?? "Data siswa gagal diperbarui.");
                        return null;
                    }
                    return await GetUserByIdAsync(user.Id);
                }
                else
                {
                    // Update existing user
                    var update = new
                    {
                        full_name = user.FullName.Trim(),
                        phone = user.Phone,
                        nisn = user.Nisn,
                        role = RoleToSnakeCase(user.Role),
                        updated_at = DateTime.UtcNow
                    };

                    // Staff edits PATCH the profile row directly and include the snake_case role.
                    // Phone and NISN are sent as entered, while the full name is trimmed.
                    var content = new StringContent(
                        JsonConvert.SerializeObject(update),
                        Encoding.UTF8,
                        "application/json");

                    // The row is matched by the PostgREST id filter.
                    var response = await _httpClient.PatchAsync($"profiles?id=eq.{user.Id}", content);

                    if (!response.IsSuccessStatusCode)
                    {
                        var responseBody = await response.Content.ReadAsStringAsync();
                        Log.Warning("Failed to update user {UserId}: {StatusCode} {Error}", user.Id, response.StatusCode, responseBody);
                        // The response body is logged for diagnosis, but the user sees only the
                        // generic message.
                        LastError = "Gagal memperbarui pengguna.";
                        return null;
                    }

                    // Returns the profile as re-read from the server after the update.
                    return await GetUserByIdAsync(user.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving user");
                // Any exception in the online branches surfaces its raw message with a prefix.
                LastError = "Error: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Class identity for the assign page's class picker (name/level/year/shift).
        /// </summary>
        public async Task<ClassRoom?> GetClassRoomByIdAsync(Guid classRoomId)
        {
            // Offline gives null, and no local copy is consulted.
            if (!IsOnline) return null;
            try
            {
                await EnsureAuthenticatedAsync();
                // select=* returns every column. The first row is used, or null when the id
                // matches nothing.
                var response = await _httpClient.GetAsync($"class_rooms?id=eq.{classRoomId}&select=*");
                if (!response.IsSuccessStatusCode) return null;
                var json = await response.Content.ReadAsStringAsync();
                var rows = JsonConvert.DeserializeObject<List<ClassRoom>>(json);
                return rows?.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error fetching classroom {ClassRoomId}", classRoomId);
                return null;
            }
        }

        /// <summary>
        /// A school's subject catalog — backs the subject_guru assignment page.
        /// </summary>
        public async Task<List<SchoolSubject>> GetSchoolSubjectsAsync(Guid schoolId)
        {
            var list = new List<SchoolSubject>();
            // Subjects are filtered to the school, sorted by name and capped at 500 rows.
            var json = await GetJsonAsync(
                $"subjects?select=id,name,code,category&school_id=eq.{schoolId}&order=name.asc&limit=500").ConfigureAwait(false);
            // Anything other than a JSON array yields an empty list.
            if (json is not JArray arr) return list;
            // A missing name becomes empty text, and the category goes through
            // SubjectCategories.Normalize.
            foreach (var s in arr)
                list.Add(new SchoolSubject
                {
                    Id = G(s["id"]),
                    Name = S(s["name"]) ?? "",
                    Code = S(s["code"]),
                    Category = SubjectCategories.Normalize(S(s["category"]))
                });
            return list;
        }

        /// <summary>
        /// A classroom's subject→teacher assignments (subject_guru), human-readable.
        /// Returns empty on any failure so the page simply shows "no subjects yet".
        /// The full teacher profile embed is tried first, then the base embed so the
        /// page still lists subjects when the profile embed is unavailable.
        /// </summary>
        public async Task<List<ClassSubjectAssignment>> GetClassSubjectAssignmentsAsync(Guid classRoomId)
        {
            var list = new List<ClassSubjectAssignment>();
            // The profile embeds name their foreign keys because class_subjects references
            // profiles twice, once for the teacher and once for the assistant, and the hint tells
            // PostgREST which relationship each alias follows.
            string full = "id,subject_id,teacher_id,assistant_teacher_id," +
                "subject:subjects(name,code)," +
                "teacher:profiles!class_subjects_teacher_id_fkey(full_name)," +
                "assistant:profiles!class_subjects_assistant_teacher_id_fkey(full_name)";
            var json = await GetJsonAsync(
                $"class_subjects?select={full}&class_room_id=eq.{classRoomId}" +
                $"&order=created_at.asc&limit=200").ConfigureAwait(false);
            // If the full query does not produce an array, the query is repeated without both
            // teacher embeds so the subjects still load.
            if (json is not JArray arr)
            {
                var fallbackJson = await GetJsonAsync(
                    $"class_subjects?select=id,subject_id,teacher_id,assistant_teacher_id,subject:subjects(name,code)" +
                    $"&class_room_id=eq.{classRoomId}&order=created_at.asc&limit=200").ConfigureAwait(false);
                // When even the fallback fails, the empty list is returned.
                if (fallbackJson is not JArray fallbackRows) return list;
                arr = fallbackRows;
            }
            // In fallback rows the "teacher" and "assistant" keys are absent, so the names below
            // end up as their placeholders.
            foreach (var a in arr)
            {
                var subj = a["subject"];
                var teacherName = PersonName(a["teacher"]);
                var assistantName = PersonName(a["assistant"]);
                // Teacher and assistant ids are still read from the plain columns, so they are
                // available even when the names are placeholders.
                list.Add(new ClassSubjectAssignment
                {
                    Id = G(a["id"]),
                    SubjectId = G(a["subject_id"]),
                    SubjectName = S(subj?["name"]) ?? "Mapel",
                    Code = S(subj?["code"]),
                    TeacherId = NullableId(a["teacher_id"]),
                    AssistantTeacherId = NullableId(a["assistant_teacher_id"]),
                    TeacherName = string.IsNullOrWhiteSpace(teacherName) ? "Belum ditentukan" : teacherName,
                    AssistantName = string.IsNullOrWhiteSpace(assistantName) ? "—" : assistantName
                });
            }
            // Sorting happens after mapping. OrderBy is stable, so two subjects with the same name
            // keep the created_at order from the query.
            return list.OrderBy(item => item.SubjectName).ToList();
        }

    }
}
