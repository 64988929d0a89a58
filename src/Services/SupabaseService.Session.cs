/*
 * Manages the signed-in Supabase session and replays writes that were queued while offline.
 * Construction reads appsettings.json and points one shared HttpClient at the REST endpoint with
 * the anon key. A successful token refresh replaces the Authorization header with the user's
 * access token and saves the refresh token in the offline database, so TryAutoLoginAsync can
 * restore the session on a later launch. QueueWriteAsync stores offline writes as JSON, optionally
 * with a local-only mirror-cleanup tail. ReplayQueueAsync later strips that tail, sends the
 * operation and removes the local mirror row once the server accepts it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolleDex.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using System.IO;
using System.Windows;

namespace SolleDex.Services;

public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
{
    // Assessment sharing (server-side)

    public async Task<JObject> GetAssessmentSharingAsync(Guid id)
    {
        // The catch only rewrites InvalidOperationExceptions whose message names this RPC and
        // mentions the schema cache or PGRST202. The two validation errors thrown inside the try
        // contain neither, so they propagate unchanged.
        try
        {
            var result = await NativeRpcAsync("assessment_share_options",
                new { p_assessment_id = id }) as JObject;
            // A non-object response makes the as-cast yield null, so result?["teachers"] is null
            // and fails this check as well; both arrays must be present.
            if (result?["teachers"] is not JArray || result["collaborators"] is not JArray)
                throw new InvalidOperationException(
                    "Respons daftar guru tidak lengkap. Pilih Muat ulang daftar guru.");
            // Any sharing_mode other than "owned_copy" is rejected, including a missing field,
            // which casts to null.
            if ((string?)result["sharing_mode"] != "owned_copy")
                throw new InvalidOperationException(
                    "Fitur salinan milik penerima belum diaktifkan di server.");
            return result;
        }
        catch (InvalidOperationException ex)
            when (ex.Message.Contains("assessment_share_options", StringComparison.OrdinalIgnoreCase) &&
                  (ex.Message.Contains("schema cache", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("PGRST202", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "Layanan sharing asesmen belum terpasang di server. Perbarui server terlebih dahulu, lalu pilih Muat ulang daftar guru.", ex);
        }
    }

    /// <summary>
    /// Distinct drops repeated teacher IDs before the array is sent; permission is passed through
    /// untouched as p_permission.
    /// </summary>
    public Task<JToken?> ShareAssessmentAsync(Guid id, IEnumerable<Guid> teachers, string permission)
        => NativeRpcAsync("share_assessment",
            new { p_assessment_id = id, p_target_user_ids = teachers.Distinct().ToArray(), p_permission = permission });

    public Task<JToken?> RemoveAssessmentShareAsync(Guid id, Guid teacher)
        => NativeRpcAsync("remove_assessment_share",
            new { p_assessment_id = id, p_target_user_id = teacher });
    public Profile? CurrentUser { get; private set; }
    public string CurrentUserEmail => _currentUserEmail;

    /// <summary>
    /// Draws 24 bytes from the cryptographic RNG and hex-encodes them, giving a 48-character
    /// uppercase string.
    /// </summary>
    public static string NewInternalStudentPassword()
        => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));

    public string? LastError { get; private set; }
    public event EventHandler<Profile?>? UserStateChanged;

    /// <summary>
    /// Requires more than one minute of remaining life. Because SetAccessToken already stores
    /// expiry 60 s early, a token with expires_in 3600 is stored as now+3540 s and stops counting
    /// as authenticated at now+3480 s.
    /// </summary>
    public bool IsAuthenticated =>
        !string.IsNullOrEmpty(_accessToken) && _accessTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1);

    private string _maintenanceReviewToken = "";
    public string MaintenanceStartsAt { get; private set; } = "";
    public string MaintenanceEndsAt { get; private set; } = "";
    private string _supabaseUrl = "";
    private string _supabaseKey = "";
    private string _storageApiUrl = "";
    private readonly HttpClient _storageHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
    // Auth grant (token) POST requests get their own 30s-timeout client so a
    // hung server / DNS issue surfaces within 30 s with a clear
    // "connection timed out" error.
    private readonly HttpClient _authHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Single permit, so background cache writes started by CacheLocal run one at a time rather
    /// than concurrently against the offline database.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _cacheGate = new(1, 1);
    private DateTime _maintenanceCacheAt = DateTime.MinValue;

    private string _accessToken = "";
    private string _refreshToken = "";
    private DateTimeOffset _accessTokenExpiresAt = DateTimeOffset.MinValue;
    private string _currentUserEmail = "";

    /// <summary>
    /// Set to false by InitializeClient when the URL or key is missing; ServerReachable and
    /// TryAutoLoginAsync check it.
    /// </summary>
    public bool IsOnline { get; private set; } = true;

    private readonly object _allAccountsGate = new();

    public SupabaseService(OfflineDatabaseService offlineDb, NetworkStatusService network)
    {
        _offlineDb = offlineDb;
        _network = network;

        // Connection pool stability via PooledConnectionLifetime: pooled
        // connections refresh after 10 min so we don't accumulate the
        // broken-socket junk over days of continuous use.
        // EnableMultipleHttp2Connections lets the single process open a few
        // parallel HTTP/2 connections when background sync needs more
        // concurrency than one stream.
        _httpClient = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            EnableMultipleHttp2Connections = true
        })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        // LoadConfig must run first because InitializeClient reads the URL and key it fills in.
        LoadConfig();
        InitializeClient();

        // Only the transition to online does anything. Re-authentication runs fire-and-forget, and
        // its exceptions are logged so the discarded task never faults unobserved.
        _network.StatusChanged += online =>
        {
            if (online)
            {
                // Re-establish the session once the server is reachable again.
                _ = Task.Run(async () =>
                {
                    try { await EnsureAuthenticatedAsync(); }
                    catch (Exception ex) { Log.Warning(ex, "Re-auth setelah koneksi pulih gagal"); }
                });
            }
        };
    }

    /// <summary>
    /// Both the configuration-based flag and the live network status must agree that the server can
    /// be reached.
    /// </summary>
    private bool ServerReachable => IsOnline && _network.IsOnline;

    /// <summary>
    /// TaskCanceledException is included because HttpClient raises it when its timeout elapses,
    /// which the caller treats like a dropped connection.
    /// </summary>
    private static bool IsConnectionError(Exception ex)
        => ex is HttpRequestException or TaskCanceledException
            or System.Net.Sockets.SocketException;

    /// <summary>Response body for logs/queue errors (up to 300 chars).</summary>
    private static string TruncateError(string body)
        => body.Length <= 300 ? body : body.Substring(0, 300);

    /// <summary>Write to the local cache in the background, one write at a time.</summary>
    private void CacheLocal(Func<Task> write)
    {
        _ = Task.Run(async () =>
        {
            await _cacheGate.WaitAsync().ConfigureAwait(false);
            try { await write().ConfigureAwait(false); }
            catch (Exception ex) { Log.Warning(ex, "Cache lokal gagal"); }
            finally { _cacheGate.Release(); }
        });
    }

    /// <summary>
    /// Replay satu operasi antrean offline saat online.
    /// Mengembalikan (ok, error).
    /// </summary>
    public async Task<(bool ok, string? error)> ReplayQueueAsync(string table, string operation, string payloadJson)
    {
        // Captured before the tail is removed so every success path can hand them to
        // ReplayOkAsync.
        string? cleanupTable = null, cleanupId = null;
        try
        {
            // Ekor mirror-cleanup tak ditujukan ke server — lepas dulu.
            var probe = Newtonsoft.Json.Linq.JObject.Parse(payloadJson);
            // A queued payload may carry a _mirror_cleanup object naming a local mirror row. It is
            // read, removed and the JSON is reserialised compactly so the server never receives
            // it. A payload that is not a JSON object makes JObject.Parse throw, and the outer
            // catch turns that into a failure.
            if (probe["_mirror_cleanup"] is Newtonsoft.Json.Linq.JObject mc)
            {
                cleanupTable = mc["table"]?.ToString();
                cleanupId = mc["id"]?.ToString();
                probe.Remove("_mirror_cleanup");
                payloadJson = probe.ToString(Newtonsoft.Json.Formatting.None);
            }
            // If no saved session exists this returns without throwing, and the request goes out
            // with the anon key header.
            await EnsureAuthenticatedAsync();
            // For rpc the table argument is used as the request path relative to the REST base
            // address, and the cleaned payload is posted as-is.
            if (operation == "rpc")
            {
                using var rpcRequest = new HttpRequestMessage(HttpMethod.Post, table);
                rpcRequest.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                using var rpcResponse = await _httpClient.SendAsync(rpcRequest);
                if (rpcResponse.IsSuccessStatusCode) return await ReplayOkAsync(cleanupTable, cleanupId);
                var rpcBody = await rpcResponse.Content.ReadAsStringAsync();
                return (false, $"{(int)rpcResponse.StatusCode}: {TruncateError(rpcBody)}");
            }
            // The payload describes an upload rather than a row: bucket (defaulting to rpm-files),
            // objectPath, blobPath on disk and contentType. A missing path or file fails before
            // any network call.
            if (operation == "storage")
            {
                var storagePayload = Newtonsoft.Json.Linq.JObject.Parse(payloadJson);
                var bucket = storagePayload["bucket"]?.ToString() ?? "rpm-files";
                var objectPath = storagePayload["objectPath"]?.ToString();
                var localBlobPath = storagePayload["blobPath"]?.ToString();
                var contentType = storagePayload["contentType"]?.ToString() ?? "application/octet-stream";
                if (string.IsNullOrEmpty(objectPath) || string.IsNullOrEmpty(localBlobPath) || !System.IO.File.Exists(localBlobPath))
                    return (false, "Blob unggahan lokal tidak ditemukan: " + localBlobPath);

                // Saat ini hanya bucket rpm-files yang didukung (Cloudeka).
                if (!string.Equals(bucket, "rpm-files", StringComparison.Ordinal))
                    return (false, "Bucket " + bucket + " tidak didukung. Berkas disimpan di Cloudeka.");
                // The whole blob is read into memory. upsert: true lets a retried upload overwrite
                // an object that an earlier attempt already stored.
                var bytes = await File.ReadAllBytesAsync(localBlobPath);
                var (ok, err) = await UploadRpmObjectAsync(objectPath, bytes, contentType, upsert: true);
                if (ok)
                {
                    // The local blob is deleted only after the upload succeeds; a failed delete is
                    // logged but the replay still counts as successful.
                    try { System.IO.File.Delete(localBlobPath); } catch (System.Exception ex) { Log.Warning(ex, "Gagal menghapus blob lokal {Path}", localBlobPath); }
                    Log.Information("Sinkron: berkas RPM {ObjectPath} berhasil diunggah", objectPath);
                    return await ReplayOkAsync(cleanupTable, cleanupId);
                }
                return (false, err ?? "Gagal mengunggah berkas RPM.");
            }
            // Deletes are addressed by a PostgREST id=eq filter built from the payload's id,
            // escaped for the query string; a payload without id fails without sending anything.
            if (operation == "delete")
            {
                var delObj = Newtonsoft.Json.Linq.JObject.Parse(payloadJson);
                var delId = delObj["id"]?.ToString();
                if (string.IsNullOrEmpty(delId)) return (false, "Payload delete tanpa id");
                var url = table + "?id=eq." + Uri.EscapeDataString(delId);
                using var delRequest = new HttpRequestMessage(HttpMethod.Delete, url);
                using var delResponse = await _httpClient.SendAsync(delRequest);
                if (delResponse.IsSuccessStatusCode) return await ReplayOkAsync(cleanupTable, cleanupId);
                var delBody = await delResponse.Content.ReadAsStringAsync();
                return (false, $"{(int)delResponse.StatusCode}: {TruncateError(delBody)}");
            }

            // Every operation not handled above is sent as a POST to the table. "update" becomes a
            // PATCH filtered by id. "upsert" adds Prefer: resolution=merge-duplicates so PostgREST
            // merges on key conflict instead of rejecting the insert.
            var writeUrl = table;
            var requestMethod = HttpMethod.Post;
            if (operation == "update")
            {
                var updObj = Newtonsoft.Json.Linq.JObject.Parse(payloadJson);
                var updId = updObj["id"]?.ToString();
                if (string.IsNullOrEmpty(updId)) return (false, "Payload update tanpa id");
                writeUrl = table + "?id=eq." + Uri.EscapeDataString(updId);
                requestMethod = HttpMethod.Patch;
            }
            using var request = new HttpRequestMessage(requestMethod, writeUrl);
            request.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            if (operation == "upsert")
                request.Headers.TryAddWithoutValidation("Prefer", "resolution=merge-duplicates");
            using var response = await _httpClient.SendAsync(request);
            // Failures return the status code and at most 300 characters of body, e.g. "409:
            // {...}".
            if (response.IsSuccessStatusCode) return await ReplayOkAsync(cleanupTable, cleanupId);
            var body = await response.Content.ReadAsStringAsync();
            return (false, $"{(int)response.StatusCode}: {TruncateError(body)}");
        }
        catch (Exception ex)
        {
            // Any exception, whether from parsing, authentication, file access or the network,
            // becomes (false, message) instead of propagating to the queue processor.
            Log.Warning(ex, "Replay queue item {Table}/{Operation} failed", table, operation);
            return (false, ex.Message);
        }
    }

    /// <summary>Replay berhasil: baris mirror pseudo-ID dibersihkan.</summary>
    private async Task<(bool ok, string? error)> ReplayOkAsync(string? cleanupTable, string? cleanupId)
    {
        // Cleanup needs both table and id. A failed mirror delete is only logged, because the
        // server has already accepted the change and the result must still be success.
        if (cleanupTable != null && cleanupId != null)
        {
            try { await _offlineDb.DeleteMirrorRowAsync(cleanupTable, cleanupId); }
            catch (Exception ex) { Log.Warning(ex, "Gagal membersihkan baris mirror {Table}/{Id}", cleanupTable, cleanupId); }
        }
        return (true, null);
    }

    /// <summary>
    /// Antrekan penulisan saat offline; menerapkan mirror lokal + mengembalikan true
    /// agar pemanggil bisa anggap operasi sukses di sisi UI.
    /// <para><paramref name="mirrorCleanup"/> menandai baris mirror yang dihapus
    /// setelah server menerima operasi.</para>
    /// </summary>
    private async Task<bool> QueueWriteAsync(string table, string operation, object payload, Func<Task>? mirrorApply = null, (string, string)? mirrorCleanup = null)
    {
        // With a cleanup target, the payload is converted to a JObject and the tail is attached.
        // This requires the payload to serialise as a JSON object; ReplayQueueAsync removes the
        // tail again before sending.
        object toSerialize = payload;
        if (mirrorCleanup != null)
        {
            // Ekor bersifat lokal-saja; dilepas sebelum request ke server.
            var envelope = JObject.FromObject(payload);
            envelope["_mirror_cleanup"] = JToken.FromObject(new { table = mirrorCleanup.Value.Item1, id = mirrorCleanup.Value.Item2 });
            toSerialize = envelope;
        }
        var json = JsonConvert.SerializeObject(toSerialize, OfflineDatabaseService.ColumnOnlySettings);
        // The queue entry is written before the mirror is applied, so the change is kept for sync
        // even if the mirror update fails. An enqueue failure propagates to the caller instead of
        // returning true.
        await _offlineDb.EnqueueAsync(table, operation, json);
        if (mirrorApply != null)
        {
            try { await mirrorApply(); }
            catch (Exception ex) { Log.Warning(ex, "Mirror lokal untuk {Table}/{Operation} gagal diperbarui", table, operation); }
        }
        // Returns true once the change is queued; mirror failures are logged only, and LastError
        // is cleared so the UI shows no error.
        LastError = null;
        Log.Information("Offline: perubahan {Table}/{Operation} masuk antrean sinkronisasi", table, operation);
        return true;
    }

    /// <summary>
    /// Reads appsettings.json beside the executable. A missing file, missing keys or a parse error
    /// leave the URL, key and storage URL as empty strings, and a parse error is logged.
    /// </summary>
    private void LoadConfig()
    {
        try
        {
            // Config lives beside the executable
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            
            if (File.Exists(configPath))
            {
                var config = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(File.ReadAllText(configPath));
                _supabaseUrl = (string?)config?.Supabase?.Url ?? "";
                _supabaseKey = (string?)config?.Supabase?.AnonKey ?? "";
                _storageApiUrl = (string?)config?.Storage?.ApiUrl ?? "";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load Supabase config");
        }
    }

    /// <summary>
    /// With both URL and key set, requests resolve under /rest/v1/ and carry the anon key as both
    /// apikey and Bearer until SetAccessToken swaps in a user token. Without them, IsOnline is set
    /// to false.
    /// </summary>
    private void InitializeClient()
    {
        if (!string.IsNullOrEmpty(_supabaseUrl) && !string.IsNullOrEmpty(_supabaseKey))
        {
            _httpClient.BaseAddress = new Uri(_supabaseUrl + "/rest/v1/");
            _httpClient.DefaultRequestHeaders.Add("apikey", _supabaseKey);
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _supabaseKey);
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
        else
        {
            IsOnline = false;
        }
    }
    /// <summary>
    /// Restores the anon-key Bearer after the user token is cleared; with no key configured the
    /// header is left as it was.
    /// </summary>
    private void ApplyAnonAuthorization()
    {
        if (!string.IsNullOrEmpty(_supabaseKey))
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _supabaseKey);
    }

    /// <summary>
    /// Expiry is stored 60 s early: expires_in 3600 yields now+3540 s, and values of 60 or less use
    /// 3600 s. The refresh token is saved fire-and-forget together with _currentUserEmail, so the
    /// email must already be set; an empty refresh token is not saved.
    /// </summary>
    private void SetAccessToken(string accessToken, string refreshToken, int expiresIn)
    {
        _accessToken = accessToken;
        _refreshToken = refreshToken;
        _accessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn > 60 ? expiresIn - 60 : 3600);
        _httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", accessToken);
        Log.Information("Access token set; expires at {ExpiresAt}", _accessTokenExpiresAt);

        // Persist the refresh token so the next launch can restore the session
        // (auto-login).
        if (!string.IsNullOrEmpty(refreshToken))
            _ = PersistSessionAsync(refreshToken);
    }

    /// <summary>
    /// Errors are logged here because SetAccessToken discards the task and nothing else would
    /// observe them.
    /// </summary>
    private async Task PersistSessionAsync(string refreshToken)
    {
        try { await _offlineDb.SaveSessionAsync(_currentUserEmail, refreshToken); }
        catch (Exception ex) { Log.Warning(ex, "Gagal menyimpan sesi offline"); }
    }

    /// <summary>
    /// The email is cleared too, so the next EnsureAuthenticatedAsync loads whichever saved session
    /// exists instead of one for a specific user; CurrentUser is not touched.
    /// </summary>
    private void ClearAccessToken()
    {
        _accessToken = "";
        _refreshToken = "";
        _accessTokenExpiresAt = DateTimeOffset.MinValue;
        _currentUserEmail = "";
        ApplyAnonAuthorization();
    }

    /// <summary>
    /// Refreshes only when the token is missing or near expiry. With no refresh token in memory it
    /// loads the saved session, filtered by the current email when one is known. If nothing is
    /// saved it returns quietly and calls continue with the anon key.
    /// </summary>
    private async Task EnsureAuthenticatedAsync()
    {
        if (IsAuthenticated) return;

        // Restore the refresh token from the offline DB if memory was cleared
        // (e.g. app restart) so we can silently re-authenticate.
        if (string.IsNullOrEmpty(_refreshToken))
        {
            var saved = await _offlineDb.GetSessionAsync(string.IsNullOrEmpty(_currentUserEmail) ? null : _currentUserEmail);
            if (saved == null) return;
            _currentUserEmail = saved.Value.email;
            _refreshToken = saved.Value.refreshToken;
        }

        Log.Information("Access token expired or missing; attempting refresh.");
        await RefreshTokenAsync();
    }

    /// <summary>
    /// Returns true only when the response holds both an access token and a user id. An error
    /// status, a malformed body, a timeout on the 30-second auth client or any exception clears the
    /// token state and returns false. The request carries only the apikey header, not a Bearer
    /// token.
    /// </summary>
    private async Task<bool> RefreshTokenAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(_supabaseUrl) || string.IsNullOrEmpty(_refreshToken)) return false;

            var refreshUrl = _supabaseUrl + "/auth/v1/token?grant_type=refresh_token";
            var refreshContent = new StringContent(
                JsonConvert.SerializeObject(new { refresh_token = _refreshToken }),
                Encoding.UTF8,
                "application/json");

            using var request = new HttpRequestMessage(HttpMethod.Post, refreshUrl);
            request.Content = refreshContent;
            request.Headers.Add("apikey", _supabaseKey);

            // Pakai _authHttp (Timeout 30 s).
            var response = await _authHttp.SendAsync(request).ConfigureAwait(false);
            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Token refresh failed with status {StatusCode}: {Response}", response.StatusCode, responseContent);
                ClearAccessToken();
                return false;
            }

            var authResponse = JsonConvert.DeserializeObject<AuthResponse>(responseContent);
            if (authResponse?.AccessToken != null && authResponse.User?.Id != null)
            {
                // The email is kept when the response omits it. The user id is stored for
                // TryAutoLoginAsync, which loads the profile with it.
                if (!string.IsNullOrEmpty(authResponse.User.Email))
                    _currentUserEmail = authResponse.User.Email;
                _lastRefreshUserId = authResponse.User.Id;
                SetAccessToken(authResponse.AccessToken, authResponse.RefreshToken ?? "", authResponse.ExpiresIn);
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error refreshing access token");
        }

        ClearAccessToken();
        return false;
    }

    /// <summary>
    /// Prefers error_description, then message, then error, skipping blank values; a body that does
    /// not parse as JSON yields null.
    /// </summary>
    private static string? ExtractGoTrueError(string json)
    {
        try
        {
            var err = JsonConvert.DeserializeObject<GoTrueErrorResponse>(json);
            if (!string.IsNullOrWhiteSpace(err?.ErrorDescription)) return err!.ErrorDescription;
            if (!string.IsNullOrWhiteSpace(err?.Message)) return err!.Message;
            if (!string.IsNullOrWhiteSpace(err?.Error)) return err!.Error;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Restores a saved session without asking for credentials. It loads any saved session, checks
    /// reachability, refreshes the token, then loads the profile by the refreshed user id. It
    /// returns false at the first step that fails, including a user id that is not a valid Guid,
    /// which Guid.Parse rejects and the catch absorbs.
    /// </summary>
    public async Task<bool> TryAutoLoginAsync()
    {
        try
        {
            if (CurrentUser != null) return true; // already restored in this process

            var saved = await _offlineDb.GetSessionAsync(null);
            if (saved == null) return false; // never logged in before

            // Pastikan server terjangkau sebelum memulihkan sesi.
            if (!IsOnline || !_network.IsOnline || string.IsNullOrEmpty(_supabaseUrl))
            {
                Log.Information("Auto-login dilewati: tidak ada koneksi ke server");
                return false;
            }

            _currentUserEmail = saved.Value.email;
            _refreshToken = saved.Value.refreshToken;

            if (!await RefreshTokenAsync() || string.IsNullOrEmpty(_lastRefreshUserId)) return false;

            var profile = await GetProfileByIdAsync(Guid.Parse(_lastRefreshUserId));
            if (profile == null) return false;

            CurrentUser = profile;
            // The profile is cached in the background so the call does not wait on the offline
            // database.
            CacheLocal(() => _offlineDb.SaveProfileAsync(profile));

            // UserStateChanged is raised on the UI thread. With no WPF application it is raised
            // directly, and from a worker thread Dispatcher.Invoke blocks until the handlers
            // finish.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                UserStateChanged?.Invoke(this, CurrentUser);
            else
                dispatcher.Invoke(() => UserStateChanged?.Invoke(this, CurrentUser));

            Log.Information("Auto-login berhasil untuk {FullName} ({Role})", profile.FullName, profile.Role);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Auto-login gagal");
            return false;
        }
    }
}
