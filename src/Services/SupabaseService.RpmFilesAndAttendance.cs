/*
 * Handles RPM grading, RPM and image file storage, and daily attendance for the partial
 * SupabaseService. Grade writes go to the REST client when ServerReachable is true; otherwise they
 * go through QueueWriteAsync, with a callback that keeps the local mirror in step. Photo,
 * assessment-image and RPM uploads all pass through SendStorageAsync, which adds the bearer token
 * and turns a failed response into status-plus-body error text. When the server is unreachable,
 * RPM files are copied into a pending-uploads folder under a name hashed from the object path, so
 * later lookups can find the local copy from the stored path alone. Attendance reads and saves
 * need the server and report problems through LastError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SolleDex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using CommunityToolkit.Mvvm.Messaging;

namespace SolleDex.Services
{
    public partial class SupabaseService : IAssessmentReviewSource, IBulkStudentStore
    {
        #region RPM Grading

        /// <summary>
        /// Give grade to an RPM submission
        /// </summary>
        public async Task<RpmGrade?> GradeRpmAsync(Guid submissionId, Guid teacherId, Guid periodId, string grade, string feedback, Guid kepalaId)
        {
            // When the server cannot be reached, the grade row is built locally with a fresh Guid
            // and UTC timestamps, so the caller gets a usable object at once. Online, the id and
            // timestamps come from the row the server returns.
            if (!ServerReachable)
            {
                var offlineGrade = new RpmGrade
                {
                    Id = Guid.NewGuid(),
                    SubmissionId = submissionId,
                    TeacherId = teacherId,
                    PeriodId = periodId,
                    Grade = grade,
                    Feedback = feedback,
                    GradedBy = kepalaId,
                    GradedAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                };
                // The row is passed to QueueWriteAsync as an upsert. The callback stores the same
                // object in the offline mirror under its new id, so offline reads of rpm_grades
                // can see it.
                await QueueWriteAsync(
                    "rpm_grades", "upsert", offlineGrade,
                    () => _offlineDb.SaveMirrorRowAsync("rpm_grades", offlineGrade.Id.ToString(), offlineGrade));
                return offlineGrade;
            }

            try
            {
                await EnsureAuthenticatedAsync();

                // The online insert sends only the grading fields in snake_case; id, graded_at and
                // created_at are left out of the body.
                var content = new StringContent(JsonConvert.SerializeObject(new
                {
                    submission_id = submissionId,
                    teacher_id = teacherId,
                    period_id = periodId,
                    grade = grade,
                    feedback = feedback,
                    graded_by = kepalaId
                }), Encoding.UTF8, "application/json");

                // The select=* query together with the return=representation header makes the
                // server answer with the inserted row, which is then deserialized.
                using var request = new HttpRequestMessage(HttpMethod.Post, "rpm_grades?select=*") { Content = content };
                request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
                var response = await _httpClient.SendAsync(request);
                // A rejected insert is logged with the server's body and returns null, the same
                // result an exception gives.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("Failed to grade RPM: {Error}", await response.Content.ReadAsStringAsync());
                    return null;
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                var grades = JsonConvert.DeserializeObject<List<RpmGrade>>(responseContent);
                // The POST asks for the inserted row back (return=representation); an empty array
                // yields null even though the request succeeded.
                var result = grades?.FirstOrDefault();

                Log.Information("Graded RPM submission {SubmissionId} with grade {Grade}", submissionId, grade);
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error grading RPM submission");
                return null;
            }
        }

        /// <summary>
        /// Update an existing grade
        /// </summary>
        public async Task<bool> UpdateRpmGradeAsync(Guid gradeId, string grade, string feedback)
        {
            // Offline, the row id travels inside the payload because no URL filter carries it
            // here. The method returns whatever QueueWriteAsync reports.
            if (!ServerReachable)
            {
                return await QueueWriteAsync(
                    "rpm_grades", "update", new
                    {
                        id = gradeId,
                        grade,
                        feedback,
                        graded_at = DateTime.UtcNow
                    },
                    async () =>
                    {
                        // Keep the offline mirror consistent with the queued update.
                        var local = await _offlineDb.GetMirrorRowAsync<RpmGrade>(
                            "rpm_grades", gradeId.ToString());
                        // A grade that is not in the local mirror is left alone; the callback
                        // returns without creating a mirror row.
                        if (local == null)
                        {
                            return;
                        }

                        local.Grade = grade;
                        local.Feedback = feedback;
                        local.GradedAt = DateTime.UtcNow;
                        await _offlineDb.SaveMirrorRowAsync(
                            "rpm_grades", gradeId.ToString(), local);
                    });
            }

            try
            {
                await EnsureAuthenticatedAsync();

                // graded_at is stamped from the local clock in UTC on each edit, both here and in
                // the offline branch.
                var content = new StringContent(JsonConvert.SerializeObject(new
                {
                    grade = grade,
                    feedback = feedback,
                    graded_at = DateTime.UtcNow
                }), Encoding.UTF8, "application/json");

                // The PATCH targets one row through the PostgREST id=eq filter. No representation
                // is requested, so only the status code decides the result.
                var response = await _httpClient.PatchAsync(
                    $"rpm_grades?id=eq.{gradeId}",
                    content);

                if (response.IsSuccessStatusCode)
                {
                    Log.Information("Updated RPM grade {GradeId}", gradeId);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating RPM grade");
                return false;
            }
        }

        /// <summary>
        /// Get approved RPM submissions (for grading queue)
        /// </summary>
        public async Task<List<RpmSubmission>> GetApprovedRpmSubmissionsAsync(Guid? periodId = null)
        {
            // The grading queue is just the submission list filtered to the approved status,
            // optionally narrowed to one period.
            return await GetRpmSubmissionsAsync(periodId, "approved");
        }

        #endregion

        /// <summary>
        /// Kirim ke Storage API terautentikasi (setara unggah langsung di halaman profil web).
        /// </summary>
        private async Task<(bool Ok, string? Error, string? JsonBody)> SendStorageAsync(
            HttpMethod method, string relativePath, HttpContent? content = null)
        {
            // This is checked before authentication, so a missing setting fails at once with a
            // readable message.
            if (string.IsNullOrWhiteSpace(_storageApiUrl))
            {
                return (false, "Storage.ApiUrl kosong di appsettings.json", null);
            }
            // EnsureAuthenticatedAsync runs first so the token read next is current. If the token
            // is still empty afterwards, no request is sent.
            await EnsureAuthenticatedAsync();
            if (string.IsNullOrEmpty(_accessToken))
            {
                return (false, "Sesi masuk tidak ada.", null);
            }
            // Trailing slashes are trimmed from the base, and relativePath starts with '/', so a
            // base ending in '/' plus "/api/account/photo" gets exactly one slash between them.
            using var request = new HttpRequestMessage(method, _storageApiUrl.TrimEnd('/') + relativePath);
            // The bearer token is attached to this individual request on _storageHttp.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
            if (content != null)
            {
                request.Content = content;
            }
            using var response = await _storageHttp.SendAsync(request);
            // The body is read before the status check so the error text can include it. On
            // success the raw JSON is returned for the caller to parse. Exceptions from sending
            // are not caught here.
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The error text is the numeric status plus the truncated body; for example, a 413
                // with body B becomes "413: " followed by TruncateError(B).
                return (false, $"{(int)response.StatusCode}: {TruncateError(body)}", null);
            }
            return (true, null, body);
        }

        /// <summary>
        /// Ubah path relatif dari API menjadi URL publik, atau kembalikan URL apa adanya.
        /// </summary>
        public string? ResolveMediaUrl(string? path)
        {
            // Full http or https URLs pass through untouched; anything else is treated as a path
            // under the storage API base.
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            if (string.IsNullOrWhiteSpace(_storageApiUrl)) return null;
            // A leading slash is added only when missing, so "avatars/a.png" and "/avatars/a.png"
            // both resolve to the base without its trailing slash plus "/avatars/a.png".
            return _storageApiUrl.TrimEnd('/') + (path.StartsWith('/') ? path : "/" + path);
        }

        /// <summary>
        /// Unggah foto profil via Storage API — sama seperti unggah foto di web.
        /// </summary>
        public async Task<string?> UploadProfilePhotoAsync(Profile profile, string localFilePath)
        {
            // A missing file returns null without touching LastError, unlike the size and type
            // checks below.
            if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
            {
                return null;
            }
            var fileInfo = new FileInfo(localFilePath);
            // The limit is 2 × 1024 × 1024 = 2,097,152 bytes and the comparison is strict, so a
            // file of exactly that size is accepted.
            if (fileInfo.Length > 2 * 1024 * 1024)
            {
                LastError = "Ukuran foto maksimal 2 MB.";
                return null;
            }
            var ext = Path.GetExtension(localFilePath).ToLowerInvariant();
            // The content type comes only from the lowercased extension, so "PHOTO.JPG" maps to
            // image/jpeg; the file's bytes are not inspected.
            var contentType = ext switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".jpg" or ".jpeg" => "image/jpeg",
                _ => null
            };
            if (contentType == null)
            {
                LastError = "File harus berupa gambar (jpg, png, atau webp).";
                return null;
            }

            var form = new MultipartFormDataContent();
            // The whole file is read into memory, which the 2 MB cap keeps bounded. It is sent as
            // the multipart field "file" with the original file name.
            var fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(localFilePath));
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            form.Add(fileContent, "file", Path.GetFileName(localFilePath));

            var (ok, error, body) = await SendStorageAsync(
                HttpMethod.Post, "/api/account/photo", form);
            if (!ok || string.IsNullOrEmpty(body))
            {
                LastError = error ?? "Gagal mengunggah foto.";
                return null;
            }

            // The success body must be a JSON object with a "url" value. JObject.Parse throws on
            // anything else, and nothing in this method catches it.
            var json = JObject.Parse(body);
            var url = json["url"]?.ToString();
            if (string.IsNullOrEmpty(url))
            {
                LastError = "Server tidak mengembalikan foto.";
                return null;
            }

            // The new URL is written to the passed profile and, when that profile is the signed-in
            // user's, to CurrentUser as well, so both agree before the profile is saved offline.
            profile.AvatarUrl = url;
            if (CurrentUser?.Id == profile.Id)
            {
                CurrentUser.AvatarUrl = url;
            }

            await _offlineDb.SaveProfileAsync(profile);
            // LastError is cleared only on success, so a failed upload leaves its message for the
            // caller to show.
            LastError = null;
            return url;
        }

        /// <summary>
        /// Unggah gambar soal/jawaban via Storage API.
        /// </summary>
        public async Task<string?> UploadAssessmentImageAsync(Guid assessmentId, string localFilePath)
        {
            if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
            {
                return null;
            }
            var fileInfo = new FileInfo(localFilePath);
            if (fileInfo.Length > 2 * 1024 * 1024)
            {
                LastError = "Ukuran gambar maksimal 2 MB.";
                return null;
            }
            var ext = Path.GetExtension(localFilePath).ToLowerInvariant();
            var contentType = ext switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".jpg" or ".jpeg" => "image/jpeg",
                _ => null
            };
            if (contentType == null)
            {
                LastError = "File harus berupa gambar (jpg, png, atau webp).";
                return null;
            }

            var form = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(localFilePath));
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            form.Add(fileContent, "file", Path.GetFileName(localFilePath));
            // An assessment with no id yet (Guid.Empty) is sent as "tmp" instead of the empty Guid
            // string.
            form.Add(new StringContent(
                assessmentId == Guid.Empty ? "tmp" : assessmentId.ToString()), "assessment_id");

            var (ok, error, body) = await SendStorageAsync(
                HttpMethod.Post, "/api/storage/assessment-image", form);
            if (!ok || string.IsNullOrEmpty(body))
            {
                LastError = error ?? "Gagal mengunggah gambar.";
                return null;
            }

            var json = JObject.Parse(body);
            var url = json["url"]?.ToString();
            if (string.IsNullOrEmpty(url))
            {
                LastError = "Server tidak mengembalikan gambar.";
                return null;
            }

            // Unlike the profile photo, nothing is saved locally; the caller gets the URL and
            // decides where to keep it.
            LastError = null;
            return url;
        }

        /// <summary>
        /// Unggah satu objek ke bucket <c>rpm-files</c> lewat Storage API.
        /// </summary>
        private async Task<(bool ok, string? error)> UploadRpmObjectAsync(
            string objectPath, byte[] bytes, string contentType, bool upsert)
        {
            // The "file" part is named after the last segment of objectPath. The full objectPath
            // goes in its own field so the server is told the exact storage path.
            var form = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(bytes);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            form.Add(fileContent, "file", Path.GetFileName(objectPath));
            form.Add(new StringContent(objectPath), "objectPath");
            // The upsert field is added only when requested; when false it is left out rather than
            // sent as "false".
            if (upsert)
            {
                form.Add(new StringContent("true"), "upsert");
            }
            // The response body is discarded; callers get only the success flag and the error
            // text.
            var (ok, error, _) = await SendStorageAsync(
                HttpMethod.Post, "/api/storage/rpm", form);
            return (ok, error);
        }

        /// <summary>
        /// Upload RPM file via the Storage API
        /// </summary>
        public async Task<string?> UploadRpmFileAsync(
            Guid teacherId,
            Guid periodId,
            string localFilePath,
            string? fileName = null)
        {
            // The local file check comes first, so a missing file is logged whatever the
            // connection state.
            if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
            {
                Log.Warning("UploadRpmFile: berkas lokal tidak ditemukan ({Path})", localFilePath);
                return null;
            }
            // If IsOnline is false or _supabaseUrl is empty, null is returned without queuing. The
            // offline queue below is therefore reached only when IsOnline holds but
            // ServerReachable does not.
            if (!IsOnline || string.IsNullOrEmpty(_supabaseUrl))
            {
                return null;
            }

            var safeName = string.IsNullOrWhiteSpace(fileName)
                ? Path.GetFileName(localFilePath)
                : fileName;
            // Every character other than a letter, digit, '.', '-' or '_' becomes '_', so "RPM
            // Kelas 7 (rev).pdf" becomes "RPM_Kelas_7__rev_.pdf".
            safeName = new string(safeName.Select(c =>
                char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_').ToArray());
            // The path is teacherId/periodId/<Unix milliseconds>-<safeName>. The millisecond
            // prefix gives repeat uploads of the same name distinct paths unless two land in the
            // same millisecond, and the upload below passes upsert false.
            var objectPath =
                $"{teacherId}/{periodId}/{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{safeName}";

            if (!ServerReachable)
            {
                // RPM can be large; never buffer the whole PDF in RAM offline.
                return await QueueRpmFileOfflineAsync(objectPath, safeName, localFilePath);
            }

            try
            {
                // Online uploads read the whole file into memory before sending, unlike the
                // streamed offline copy.
                var bytes = await File.ReadAllBytesAsync(localFilePath);
                var (ok, error) = await UploadRpmObjectAsync(
                    objectPath, bytes, GetRpmContentType(safeName), upsert: false);
                // On a failed response, LastError gets the status-and-body text from
                // SendStorageAsync. Exceptions from reading or sending are caught below and leave
                // LastError unchanged.
                if (!ok)
                {
                    LastError = error ?? "Gagal mengunggah berkas RPM.";
                    Log.Warning("Failed to upload RPM file: {Error}", error);
                    return null;
                }
                Log.Information("Uploaded RPM file to storage: {Path}", objectPath);
                return objectPath; // Store path, not full URL
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error uploading RPM file");
                return null;
            }
        }

        /// <summary>
        /// Simpan berkas RPM untuk diunggah saat koneksi pulih, dan kembalikan
        /// path objek. Mengandalkan objek yang ber-UUID (guru/masa/nama+timestamp).
        /// </summary>
        private async Task<string?> QueueRpmFileOfflineAsync(
            string objectPath, string safeName, string localFilePath)
        {
            try
            {
                // The blob goes to PendingBlobPath(objectPath), so the same object path always
                // maps to the same local file and can be found again without the queue entry.
                var blobPath = PendingBlobPath(objectPath);
                var blobDir = Path.GetDirectoryName(blobPath);
                if (!string.IsNullOrEmpty(blobDir))
                {
                    Directory.CreateDirectory(blobDir);
                }
                // Stream from disk — a multi-MB PDF is never held in memory.
                await using (var src = File.OpenRead(localFilePath))
                await using (var dst = File.Create(blobPath))
                {
                    await src.CopyToAsync(dst);
                }

                // The queue entry holds only paths and the content type; the file bytes stay in
                // the blob on disk.
                var op = new
                {
                    bucket = "rpm-files",
                    objectPath,
                    blobPath,
                    contentType = GetRpmContentType(safeName)
                };
                await _offlineDb.EnqueueAsync("rpm-files", "storage", JsonConvert.SerializeObject(op));
                LastError = null;
                Log.Information("Offline: berkas RPM {ObjectPath} disimpan lokal & masuk antrean unggah", objectPath);
                // Returning objectPath rather than blobPath gives the caller the same kind of
                // value an online upload returns.
                return objectPath;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Gagal menyimpan berkas RPM offline");
                return null;
            }
        }

        /// <summary>
        /// All pending RPM blobs live in one flat folder under the offline database's data root.
        /// </summary>
        private static string PendingUploadRoot => Path.Combine(OfflineDatabaseService.DataRoot, "pending-uploads");

        internal static string PendingBlobPath(string objectPath)
        {
            // The lowercase SHA-256 hex of the UTF-8 object path gives a 64-character name without
            // the '/' separators of objectPath. The extension is kept, so "t/p/1700-a.pdf" maps to
            // 64 hex characters plus ".pdf". Because the name is deterministic, it can be
            // recomputed from a stored path.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(objectPath))).ToLowerInvariant();
            return Path.Combine(PendingUploadRoot, hash + Path.GetExtension(objectPath));
        }
        /// <summary>
        /// Mendapatkan URL bertanda tangan untuk berkas RPM, atau path lokal bila berkas tersedia di disk.
        /// </summary>
        public async Task<string?> GetRpmFileSignedUrlAsync(string fileUrl)
        {
            if (string.IsNullOrWhiteSpace(fileUrl))
            {
                return null;
            }

            // Lookup order matters: full URLs, then an existing absolute local path, then a
            // pending offline blob, and only then the signing endpoint. A file still in the upload
            // queue therefore opens from disk even while online.
            if (fileUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                fileUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return fileUrl;
            }

            if (Path.IsPathRooted(fileUrl) && File.Exists(fileUrl))
            {
                return fileUrl;
            }

            // Berkas RPM yang belum terunggah (antrean offline): gunakan salinan lokal.
            var blobPath = PendingBlobPath(fileUrl);
            if (File.Exists(blobPath))
            {
                return blobPath;
            }

            // With no network or no storage base URL, signing is not attempted and null is
            // returned.
            if (!IsOnline || string.IsNullOrEmpty(_storageApiUrl))
            {
                return null;
            }

            try
            {
                var (ok, error, body) = await SendStorageAsync(
                    HttpMethod.Get, $"/api/storage/rpm?path={Uri.EscapeDataString(fileUrl)}");
                if (!ok || string.IsNullOrEmpty(body))
                {
                    Log.Warning("Failed to sign RPM file URL: {Error}", error);
                    return null;
                }

                var urlToken = JObject.Parse(body)["url"];
                var signedUrl = urlToken?.ToString();
                if (string.IsNullOrEmpty(signedUrl))
                {
                    Log.Warning("RPM sign response missing url: {Body}", TruncateError(body));
                    return null;
                }

                return signedUrl;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error creating RPM signed URL");
                return null;
            }
        }

        private static async Task CopyWithProgressAsync(Stream input, Stream output, long? totalBytes, IProgress<int>? progress)
        {
            // The stream is copied in 81,920-byte chunks, and each chunk may move the percentage.
            var buffer = new byte[81920];
            long written = 0;
            var lastPercent = 0;
            progress?.Report(0);

            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await output.WriteAsync(buffer, 0, read);
                written += read;

                int percent;
                if (totalBytes.HasValue && totalBytes.Value > 0)
                {
                    // The percentage is integer-divided and capped at 100: with totalBytes
                    // 1,000,000, two chunks (163,840 bytes) give 16. A null or zero total falls to
                    // the else branch.
                    percent = (int)Math.Min(100, (written * 100) / totalBytes.Value);
                }
                else
                {
                    // Unknown size: keep bar moving slowly (never exceed 99% until complete).
                    percent = Math.Min(99, lastPercent + 1);
                }

                // Progress is reported only when the percentage changes, so the IProgress handler
                // gets no repeated values.
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress?.Report(percent);
                }
            }

            // A final 100 is always reported, even for an empty stream or an unknown size that
            // stopped at 99.
            progress?.Report(100);
        }

        private static string GetRpmContentType(string name)
        {
            var extension = Path.GetExtension(name).ToLowerInvariant();
            // Unrecognised extensions fall back to application/octet-stream, so every file still
            // gets a content type.
            return extension switch
            {
                ".pdf" => "application/pdf",
                ".doc" => "application/msword",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xls" => "application/vnd.ms-excel",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".ppt" => "application/vnd.ms-powerpoint",
                ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                _ => "application/octet-stream"
            };
        }

        public async Task<Dictionary<Guid, StudentAttendanceRecord>> GetStudentAttendanceAsync(
            DateOnly date,
            IEnumerable<Guid> classMemberIds)
        {
            LastError = null;
            // Duplicate ids are removed before building the in.(...) filter. An empty list returns
            // at once without contacting the server.
            var ids = classMemberIds.Distinct().ToList();
            if (ids.Count == 0)
            {
                return new Dictionary<Guid, StudentAttendanceRecord>();
            }

            // There is no offline path. An unreachable server returns an empty result with
            // LastError set, so callers must check LastError to tell "no records" from "could not
            // load".
            if (!ServerReachable)
            {
                LastError = "Absensi membutuhkan koneksi internet.";
                return new Dictionary<Guid, StudentAttendanceRecord>();
            }

            try
            {
                await EnsureAuthenticatedAsync();
                var idFilter = string.Join(",", ids);
                // class_subject_id=is.null limits the query to day-level rows, the kind
                // SaveStudentAttendanceAsync inserts with a null class_subject_id; per-subject
                // rows for the same date are excluded.
                var url = $"attendance?select=id,class_member_id,status&date=eq.{date:yyyy-MM-dd}&class_subject_id=is.null&class_member_id=in.({idFilter})";
                var response = await _httpClient.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // The raw response body becomes the error message when there is one.
                    LastError = string.IsNullOrWhiteSpace(content)
                        ? "Gagal memuat absensi siswa."
                        : content;
                    return new Dictionary<Guid, StudentAttendanceRecord>();
                }

                var rows = JsonConvert.DeserializeObject<List<StudentAttendanceRecord>>(content)
                           ?? new List<StudentAttendanceRecord>();

                // Grouping before ToDictionary keeps only the first row per member, so two rows
                // for one student on one date do not cause a duplicate-key exception.
                return rows
                    .GroupBy(row => row.ClassMemberId)
                    .ToDictionary(group => group.Key, group => group.First());
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return new Dictionary<Guid, StudentAttendanceRecord>();
            }
        }

        public async Task<Dictionary<Guid, TeacherAttendanceRecord>> GetTeacherAttendanceAsync(DateOnly date)
        {
            LastError = null;
            if (!ServerReachable)
            {
                LastError = "Absensi membutuhkan koneksi internet.";
                return new Dictionary<Guid, TeacherAttendanceRecord>();
            }

            try
            {
                await EnsureAuthenticatedAsync();
                // Reads use teacher_attendance_effective, while SaveTeacherAttendanceAsync writes
                // to teacher_attendance.
                var url = $"teacher_attendance_effective?select=id,teacher_id,status&date=eq.{date:yyyy-MM-dd}";
                var response = await _httpClient.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Any error body mentioning teacher_attendance becomes a message asking for
                    // the TU role migration; other bodies are shown as they are.
                    LastError = content.Contains("teacher_attendance", StringComparison.OrdinalIgnoreCase)
                        ? "Tabel absensi guru belum ada. Jalankan migrasi role TU di Supabase."
                        : string.IsNullOrWhiteSpace(content) ? "Gagal memuat absensi guru." : content;
                    return new Dictionary<Guid, TeacherAttendanceRecord>();
                }

                var rows = JsonConvert.DeserializeObject<List<TeacherAttendanceRecord>>(content)
                           ?? new List<TeacherAttendanceRecord>();

                // As with students, only the first row per teacher is kept, so duplicates do not
                // break ToDictionary.
                return rows
                    .GroupBy(row => row.TeacherId)
                    .ToDictionary(group => group.Key, group => group.First());
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return new Dictionary<Guid, TeacherAttendanceRecord>();
            }
        }

        /// <summary>
        /// Inserts or updates a student's status in <c>attendance</c> and returns its id.
        /// </summary>
        public Task<Guid?> SaveStudentAttendanceAsync(
            Guid classMemberId,
            Guid? existingId,
            DateOnly date,
            string status)
        {
            // An existing id makes this a PATCH of that single row; otherwise the table URL is
            // used for an insert.
            var url = existingId.HasValue
                ? $"attendance?id=eq.{existingId}"
                : "attendance";

            // Updates send only status and recorded_by, so an existing row's member and date never
            // change. Inserts carry the full row, with class_subject_id explicitly null to match
            // the day-level rows GetStudentAttendanceAsync reads. recorded_by is null when no user
            // is signed in.
            object payload = existingId.HasValue
                ? new { status, recorded_by = CurrentUser?.Id }
                : new
                {
                    class_member_id = classMemberId,
                    class_subject_id = (Guid?)null,
                    date = date.ToString("yyyy-MM-dd"),
                    status,
                    recorded_by = CurrentUser?.Id
                };

            return SaveAttendanceAsync(existingId, url, payload);
        }

        /// <summary>
        /// Inserts or updates today's teacher status in <c>teacher_attendance</c>.
        /// </summary>
        public Task<Guid?> SaveTeacherAttendanceAsync(
            Guid teacherId,
            Guid? existingId,
            DateOnly date,
            string status)
        {
            var url = existingId.HasValue
                ? $"teacher_attendance?id=eq.{existingId}"
                : "teacher_attendance";

            // The split matches the student case: an update changes only status and recorded_by,
            // while an insert also supplies teacher_id and the yyyy-MM-dd date.
            object payload = existingId.HasValue
                ? new { status, recorded_by = CurrentUser?.Id }
                : new
                {
                    teacher_id = teacherId,
                    date = date.ToString("yyyy-MM-dd"),
                    status,
                    recorded_by = CurrentUser?.Id
                };

            return SaveAttendanceAsync(existingId, url, payload);
        }

        private async Task<Guid?> SaveAttendanceAsync(Guid? existingId, string url, object payload)
        {
            LastError = null;
            // Saving needs the server; nothing is queued when it is unreachable.
            if (!ServerReachable)
            {
                LastError = "Absensi membutuhkan koneksi internet.";
                return null;
            }

            try
            {
                await EnsureAuthenticatedAsync();
                var content = new StringContent(
                    JsonConvert.SerializeObject(payload),
                    Encoding.UTF8,
                    "application/json");

                // An existing id means PATCH to that row; otherwise POST creates a new row and asks
                // for it back, since its id is read below.
                var response = existingId.HasValue
                    ? await _httpClient.PatchAsync(url, content)
                    : await _httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = content, Headers = { { "Prefer", "return=representation" } } });

                var responseContent = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    LastError = string.IsNullOrWhiteSpace(responseContent)
                        ? "Gagal menyimpan absensi."
                        : responseContent;
                    return null;
                }

                // A successful PATCH returns the id it was given without reading the body.
                if (existingId.HasValue)
                {
                    return existingId;
                }

                // The inserted row is read as StudentAttendanceRecord for both tables, and only
                // its Id is used. An empty array or a missing id (Guid.Empty) returns null despite
                // the successful status.
                var rows = JsonConvert.DeserializeObject<List<StudentAttendanceRecord>>(responseContent);
                var newId = rows?.FirstOrDefault()?.Id ?? Guid.Empty;
                return newId == Guid.Empty ? null : newId;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }
    }
}
