/*
 * Signs a user in against the Supabase auth token endpoint, falling back to cached offline
 * credentials when the service is offline or the request fails at the HTTP level. A successful
 * login stores the session token, loads the profile into CurrentUser, queues local caching of the
 * profile and credentials, and raises UserStateChanged on the UI thread. LastError carries the
 * user-facing message for failed logins and is reset on each attempt. The same partial class also
 * upserts homeroom report metadata through the shared API client and downloads lesson files from a
 * signed URL or a local path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using SolleDex.Models;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using Serilog;
using SkiaSharp;

namespace SolleDex.Services
{
    public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
    {
public async Task<bool> LoginAsync(string email, string password)
        {
            // Cleared first so that a message from an earlier attempt is not shown after this one;
            // each failure path in the try block sets it again.
            LastError = null;

            // Login needs the Supabase API specifically, not general internet access.
            if (!IsOnline || string.IsNullOrEmpty(_supabaseUrl) || !_network.IsOnline)
            {
                Log.Warning("LoginAsync called but service is offline; trying cached credentials");
                // The result of the cached-credential check is returned as the login result, so an
                // offline sign-in never touches the network.
                return await TryOfflineLoginAsync(email, password);
            }

            try
            {
                Log.Information("Attempting login for email: {Email}", email);

                var url = $"{_supabaseUrl}/auth/v1/token?grant_type=password";
                // The email is trimmed here and again when stored, while the password is sent
                // exactly as typed.
                var jsonBody = JsonConvert.SerializeObject(new { email = email.Trim(), password = password });

                using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                // PostAsync does not add custom headers. Use HttpRequestMessage so the
                // Supabase API key is definitely sent with the login request.
                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = content
                };
                request.Headers.Add("apikey", _supabaseKey);

                var response = await _authHttp.SendAsync(request);
                // The body is read before the status check because both the failure log and
                // ExtractGoTrueError need it.
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("Auth failed with status {StatusCode}: {Response}", response.StatusCode, responseContent);
                    // When ExtractGoTrueError finds no message in the body and returns null, the
                    // fixed wrong-credentials text is used.
                    LastError = ExtractGoTrueError(responseContent) ?? "Email atau password salah. Silakan coba lagi.";
                    return false;
                }

                var authResponse = JsonConvert.DeserializeObject<AuthResponse>(responseContent);

                // The user id is needed for the profile lookup and the access token for the
                // session, so a response missing either counts as invalid.
                if (authResponse == null || authResponse.User?.Id == null || string.IsNullOrEmpty(authResponse.AccessToken))
                {
                    LastError = "Response autentikasi tidak valid.";
                    Log.Warning("Invalid auth response structure");
                    return false;
                }

                var userId = authResponse.User.Id;
                Log.Information("User ID from auth: {UserId}", userId);

                // Remember the login email.
                _currentUserEmail = email.Trim();

                // Save the access token so authenticated requests to Supabase (storage, exams, assignments, …) work.
                SetAccessToken(authResponse.AccessToken, authResponse.RefreshToken ?? "", authResponse.ExpiresIn);

                // Guid.Parse throws FormatException for a non-GUID id, which lands in the general
                // catch below. ConfigureAwait(false) means the code after this may run off the UI
                // thread.
                var profile = await GetProfileByIdAsync(Guid.Parse(userId)).ConfigureAwait(false);

                if (profile != null)
                {
                    CurrentUser = profile; // already loaded above; don't hit the network again

                    // Copied into locals so the deferred delegate below captures exactly the
                    // values used for this login.
                    var loginEmail = email.Trim();
                    var loginPassword = password;
                    // The delegate handed to CacheLocal first removes duplicate local profile rows
                    // for this name and role, then saves the profile and the credential cache.
                    CacheLocal(async () =>
                    {
                        await TransferProfileIdAsync(profile.FullName);
                        await SaveOfflineCredentialsAsync(loginEmail, loginPassword, profile);
                    });

                    // With no WPF application (dispatcher is null) or when already on the UI
                    // thread, the event is raised directly. Otherwise Invoke marshals it
                    // synchronously, so handlers that touch UI elements are safe to run.
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    if (dispatcher == null || dispatcher.CheckAccess())
                        UserStateChanged?.Invoke(this, CurrentUser);
                    else
                        dispatcher.Invoke(() => UserStateChanged?.Invoke(this, CurrentUser));

                    Log.Information("Login successful for user: {FullName} ({Role})", profile.FullName, profile.Role);
                    return true;
                }

                LastError = "Profil pengguna tidak ditemukan.";
                Log.Warning("Profile not found for user ID: {UserId}", userId);
                // Don't keep a token that has no profile behind it – callers would
                // treat GetAccessToken() returning non-empty as an authenticated session.
                ClearAccessToken();
                return false;
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException (for example DNS or connection failures) triggers the
                // offline fallback. A timeout surfaces as TaskCanceledException and goes to the
                // general catch, which returns false.
                Log.Error(ex, "HTTP error during login; trying cached credentials");
                return await TryOfflineLoginAsync(email, password);
            }
            catch (Exception ex)
            {
                // Any other failure is reported with the raw exception message, and no cached
                // login is tried.
                LastError = $"Error: {ex.Message}";
                Log.Error(ex, "Login failed with exception");
                return false;
            }
        }

        /// <summary>
        /// Upsert a student_rapor_records row (report metadata) from the homeroom report card,
        /// keyed on class_room_id,student_id,academic_year,semester.
        /// </summary>
        public async Task<(bool ok, string? error)> UpsertRaporRecordAsync(
            Guid classRoomId, Guid studentId, string academicYear, string semester,
            Dictionary<string, int?> days, string place, string date, string? notes)
        {
            // Without a reachable server nothing is queued or retried; the caller receives the
            // message and false.
            if (!ServerReachable) return (false, "Perlu koneksi internet.");
            try
            {
                // Blank or whitespace-only notes are stored as null, and other notes are trimmed.
                var raporFields = new Dictionary<string, object?>
                {
                    ["class_room_id"] = classRoomId,
                    ["student_id"] = studentId,
                    ["academic_year"] = academicYear,
                    ["semester"] = semester,
                    ["report_place"] = place,
                    ["report_date"] = date,
                    ["homeroom_notes"] = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()
                };
                // Day counts are added as extra columns. Because the indexer overwrites, a day key
                // equal to a base field name would replace that field.
                foreach (var kv in days) raporFields[kv.Key] = kv.Value;
                // The relative path is resolved against the base address of _httpClient.
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    "student_rapor_records?on_conflict=class_room_id,student_id,academic_year,semester");
                req.Content = new StringContent(JsonConvert.SerializeObject(new[] { raporFields }), Encoding.UTF8, "application/json");
                // merge-duplicates turns the POST into an upsert on the on_conflict columns.
                // return=minimal asks for no response body, so success is reported without parsing
                // anything.
                req.Headers.TryAddWithoutValidation("Prefer", "resolution=merge-duplicates,return=minimal");
                var resp = await _httpClient.SendAsync(req);
                if (resp.IsSuccessStatusCode) return (true, null);
                var body = await resp.Content.ReadAsStringAsync();
                return (false, TruncateError(body));
            }
            catch (Exception ex) { return (false, ex.Message); }
        }
        /// <summary>
        /// Download a .rpm lesson file to disk.
        /// </summary>
        public async Task<bool> DownloadRpmFileAsync(string fileUrl, string destinationPath, IProgress<int>? progress = null)
        {
            // Returns false before reporting any progress when either argument is blank.
            if (string.IsNullOrWhiteSpace(fileUrl) || string.IsNullOrWhiteSpace(destinationPath))
                return false;

            progress?.Report(0);
            // The resolved source may be an http(s) URL or a local file path; an empty result
            // means the file could not be located.
            var sourcePath = await GetRpmFileSignedUrlAsync(fileUrl);
            if (string.IsNullOrWhiteSpace(sourcePath)) return false;

            try
            {
                var directory = Path.GetDirectoryName(destinationPath);
                // Parent folders are created so File.Create below does not fail on a new path.
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                // Anything without an http or https scheme is treated as a path on disk and copied
                // with its known length as the progress total.
                if (!sourcePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !sourcePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    if (!File.Exists(sourcePath)) return false;
                    await using var local = File.OpenRead(sourcePath);
                    await using var localDest = File.Create(destinationPath);
                    await CopyWithProgressAsync(local, localDest, local.Length, progress);
                    return true;
                }

                // A fresh client with a 60-second timeout is used, so the shared client's base
                // address and default headers do not apply to this request.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                // ResponseHeadersRead lets the body stream straight to disk instead of being
                // buffered in memory first.
                using var response = await http.GetAsync(sourcePath, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("Failed to download RPM file: {Status}", response.StatusCode);
                    return false;
                }

                await using var stream = await response.Content.ReadAsStreamAsync();
                await using var file = File.Create(destinationPath);
                // ContentLength is null when the server sends no length, and it is passed to
                // CopyWithProgressAsync unchanged in that case.
                await CopyWithProgressAsync(stream, file, response.Content.Headers.ContentLength, progress);
                return true;
            }
            catch (Exception ex)
            {
                // Network, timeout and file I/O errors all end here, logged and reported as false.
                Log.Error(ex, "Error saving RPM archive");
                return false;
            }
        }

        /// <summary>
        /// A user created while offline is mirrored under a stand-in id until the server makes the
        /// account. Once that user signs in with the real id, the stand-in rows under the same name and
        /// role are dropped, so lists show the person once.
        /// </summary>
        private async Task TransferProfileIdAsync(string fullName)
        {
            // LoginAsync sets CurrentUser before queuing this, so the current user's role and id
            // are available here.
            if (CurrentUser is not { } user) return;
            // Deletes every local row sharing the name and role whose id differs from the
            // signed-in id, so the user's own row is kept.
            await _offlineDb.ExecuteAsync("DELETE FROM profiles WHERE full_name = $name AND role = $role AND id <> $id",
            [
                new SqliteParameter("$name", fullName),
                new SqliteParameter("$role", user.Role.ToString()),
                new SqliteParameter("$id", user.Id.ToString())
            ]);
        }

        /// <summary>
        /// Keeps the profile and a salted hash of the password on this machine, so the same account can
        /// sign in while the server is unreachable.
        /// </summary>
        private async Task SaveOfflineCredentialsAsync(string email, string password, Profile profile)
        {
            // The profile is stored first, then the auth cache entry linking the email to that
            // profile id.
            await _offlineDb.SaveProfileAsync(profile);
            await _offlineDb.SaveAuthCacheAsync(email, profile.Id, password);
        }
    }
}
