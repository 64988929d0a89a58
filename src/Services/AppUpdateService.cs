/*
 * Checks a fixed update server for a newer desktop release, downloads its installer or a matching
 * patch, verifies the download and hands it to a script that installs and restarts the app.
 * CheckAsync shares one in-flight check and reuses a successful result for the TTL. CheckCoreAsync
 * fills _published and _latest and sets IsUpdateRequired. DownloadAsync reads _latest, so a check
 * that found a newer version must run first. DownloadAsync also records in _downloadedPatch
 * whether a patch was chosen, which LaunchInstaller reads to add the install directory argument.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SolleDex.Services;

public sealed class AppUpdateService
{
    /// <summary>
    /// How long a successful check result is reused before CheckAsync starts a new request.
    /// </summary>
    private static readonly TimeSpan CheckTtl = TimeSpan.FromSeconds(90);
    private static readonly Uri UpdateBase = new("https://updates.example/");
    private readonly HttpClient _http;
    private readonly object _sync;
    /// <summary>
    /// Set by DownloadAsync and read by LaunchInstaller; true when the last download was a patch
    /// rather than the full installer.
    /// </summary>
    private bool _downloadedPatch;
    /// <summary>
    /// _latest holds the release only when it is newer than the running version, while _published
    /// holds whatever the server last advertised, newer or not.
    /// </summary>
    private DesktopRelease? _latest;
    private DesktopRelease? _published;
    /// <summary>
    /// Shared check task: callers that arrive while it runs, or within CheckTtl after it succeeded,
    /// get this same task.
    /// </summary>
    private Task<DesktopRelease?>? _inflight;
    private DateTime _checkedAt;

    public AppUpdateService()
    {
        // With no automatic decompression, the bytes on disk are exactly what the server sent, so
        // the size and hash checks apply to them. The long timeout covers large downloads; the
        // check itself uses a shorter linked token.
        _http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.None })
        {
            Timeout = TimeSpan.FromMinutes(30)
        };
        _sync = new object();
        _checkedAt = DateTime.MinValue;
    }

    public bool IsUpdateRequired { get; private set; }

    public static string CurrentVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            return version.Build >= 0 ? $"{version.Major}.{version.Minor}.{version.Build}" : $"{version.Major}.{version.Minor}";
        }
    }

    public Task<DesktopRelease?> CheckAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // Startup + tab aktif + polling tidak boleh memukul server beberapa kali dalam hitungan detik.
            if (_inflight is { IsCompleted: false })
                return _inflight;
            // A faulted or cancelled task is not reused, so a failed check is retried on the next
            // call; a succeeded one is reused only until CheckTtl has passed since _checkedAt.
            if (_inflight is { IsCompletedSuccessfully: true } && DateTime.UtcNow - _checkedAt < CheckTtl)
                return _inflight;
            // The first caller's token goes into the shared task, so cancelling it cancels the
            // check for every caller awaiting that task.
            _inflight = CheckCoreAsync(cancellationToken);
            return _inflight;
        }
    }

    public async Task<DesktopRelease?> GetPublishedAsync(CancellationToken cancellationToken = default)
    {
        // Exceptions from the check propagate to the caller. _published can be non-null even when
        // no update is required.
        await CheckAsync(cancellationToken);
        return _published;
    }

    private async Task<DesktopRelease?> CheckCoreAsync(CancellationToken cancellationToken)
    {
        var apiBase = UpdateBase;
        using var checkTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The check request gets 15 seconds, whatever the HttpClient's 30-minute timeout allows.
        checkTimeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await _http.GetAsync(new Uri(apiBase, "/api/desktop/update"), checkTimeout.Token);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(checkTimeout.Token);
        var json = JObject.Parse(body);
        var version = json["version"]?.ToString()?.Trim() ?? "";
        var installerUrl = json["url"]?.ToString()?.Trim() ?? "";
        var message = json["message"]?.ToString()?.Trim() ?? "";
        var notes = ParseNotes(json["notes"]);
        // An empty version means no release is advertised, so all state is cleared.
        if (string.IsNullOrWhiteSpace(version))
        {
            _published = null; _latest = null; IsUpdateRequired = false; _checkedAt = DateTime.UtcNow;
            return null;
        }
        // Server bersifat authority — installer HARUS satu origin dengan server.
        var installer = ResolveInstaller(installerUrl, apiBase);
        // _published is stored before the version comparison, so GetPublishedAsync can show the
        // server's release even when it is not newer; its installer may be null here.
        _published = new DesktopRelease(version, installer, message, notes)
        {
            Sha256 = (string?)json["sha256"],
            SizeBytes = (long?)json["sizeBytes"] ?? 0,
            Patches = ParsePatches(json["patches"], apiBase)
        };
        // Example: server "v1.4" against current "1.3.9" parses to 1.4 and 1.3.9, so an update is
        // required.
        if (!IsNewer(version, CurrentVersion))
        {
            _latest = null; IsUpdateRequired = false; _checkedAt = DateTime.UtcNow;
            return null;
        }
        // A newer version without a usable installer address fails the check rather than reporting
        // an update that cannot be downloaded.
        if (installer is null)
            throw new InvalidOperationException("Alamat pemasang di server tidak valid.");
        _latest = _published;
        IsUpdateRequired = true;
        _checkedAt = DateTime.UtcNow;
        return _latest;
    }

    public async Task<string> DownloadAsync(IProgress<DownloadSnapshot> progress, CancellationToken cancellationToken = default)
    {
        var uri = _latest?.Installer ?? throw new InvalidOperationException("Tidak ada pembaruan untuk diunduh.");
        DesktopPatch? patch = null;
        try
        {
            // Patch selection errors other than cancellation are logged, and the full installer is
            // used instead; cancellation still aborts the download.
            patch = await DesktopPatchValidator.SelectAsync(
                _latest, _http, AppContext.BaseDirectory, CurrentVersion, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Paket perubahan tidak cocok; menggunakan pemasang lengkap");
        }

        if (patch is not null)
            uri = patch.Installer;

        // Sumber tunggal untuk status "Mengunduh perubahan"; kegagalan patch tetap fallback ke pemasang lengkap.
        _downloadedPatch = patch is not null;
        // Hash and size come from the patch when one was chosen, otherwise from the release. A
        // size of 0 skips the size check, and an empty hash skips the hash check.
        var expectedHash = patch?.Sha256 ?? _latest?.Sha256;
        var expectedSize = patch?.SizeBytes ?? _latest?.SizeBytes ?? 0;
        var dir = UpdateDirectory();
        Directory.CreateDirectory(dir);
        var target = Path.Combine(dir, "EldeZa-Setup.exe");
        // Data goes to a .partial file and is renamed to the target only after every check passes,
        // so a failed or interrupted download never replaces the target.
        var partial = target + ".partial";

        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("Berkas pemasang belum ada di server. Unggah EldeZa-Setup.exe ke server terlebih dahulu.");
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Server menolak unduhan pemasang.");
        // Total is 0 when the server sends no Content-Length; the final report then uses the
        // received count for both values.
        var total = response.Content.Headers.ContentLength ?? 0;
        var clock = Stopwatch.StartNew();
        // Kecepatan memakai jendela ~1 detik agar tidak lompat karena satu potongan besar/kecil.
        var samples = new Queue<(long Ms, long Bytes)>();
        long received = 0;
        double lastSpeed = 0;
        var lastReport = TimeSpan.MinValue;
        // Reports at most every 100 ms unless forced. Speed is the bytes gained since the oldest
        // sample in a window trimmed to about 1.2 seconds, keeping at least two samples. A window
        // under 200 ms repeats the previous speed. Example: samples at 0 ms/0 bytes and 1000
        // ms/500000 bytes give 500000 bytes per second.
        void Reporter(bool force)
        {
            var now = clock.Elapsed;
            if (!force && now - lastReport < TimeSpan.FromMilliseconds(100)) return;
            lastReport = now;
            var sampleTime = (long)now.TotalMilliseconds;
            samples.Enqueue((sampleTime, received));
            while (samples.Count > 2 && sampleTime - samples.Peek().Ms > 1200) samples.Dequeue();
            var (ms, bytes) = samples.Peek();
            var elapsedMs = sampleTime - ms;
            var speed = elapsedMs >= 200 ? (received - bytes) * 1000.0 / elapsedMs : lastSpeed;
            lastSpeed = speed;
            progress.Report(new DownloadSnapshot(received, total, speed) { IsPartial = _downloadedPatch });
        }
        Reporter(force: true);
        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var output = File.Create(partial))
        {
            var buffer = new byte[81920];
            while (true)
            {
                var count = await input.ReadAsync(buffer, cancellationToken);
                if (count <= 0) break;
                await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                received += count;
                Reporter(force: false);
            }
        }
        progress.Report(new DownloadSnapshot(total > 0 ? total : received, total > 0 ? total : received, lastSpeed) { IsPartial = _downloadedPatch });

        await using (var verify = File.OpenRead(partial))
        {
            var header = new byte[2];
            // Rejects files under 262,144 bytes or not starting with the MZ header of a Windows
            // executable. The stream is closed before the delete because Windows cannot delete a
            // file that is still open.
            if (verify.Length < 262_144 || await verify.ReadAsync(header, cancellationToken) < 2 || header[0] != 'M' || header[1] != 'Z')
            {
                verify.Close();
                File.Delete(partial);
                throw new InvalidOperationException("Berkas yang diunduh bukan pemasang aplikasi.");
            }
        }
        if (expectedSize > 0 && received != expectedSize)
        {
            File.Delete(partial);
            throw new InvalidOperationException("Ukuran unduhan tidak sesuai. Coba lagi.");
        }
        // Verifikasi SHA256 supaya HANYA file yang persis sama dengan yang dipublish
        // di server yang dijalankan. Hash gagal = paksa hapus + batalkan install.
        if (!string.IsNullOrWhiteSpace(expectedHash))
        {
            await using var hashStream = File.OpenRead(partial);
            // ToHexString gives uppercase hex, so the comparison ignores case to accept lowercase
            // published hashes.
            var computed = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, cancellationToken));
            if (!computed.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                hashStream.Close();
                File.Delete(partial);
                throw new InvalidOperationException("Verifikasi pembaruan gagal. Coba unduh kembali.");
            }
        }
        // Replaces an installer left from an earlier download.
        if (File.Exists(target)) File.Delete(target);
        File.Move(partial, target);
        return target;
    }

    public void LaunchInstaller(string installerPath)
    {
        // The path must resolve inside the update folder, end with the fixed installer name and
        // exist. The appended separator stops a sibling folder whose name only starts with the
        // same text from matching.
        var fullInstaller = Path.GetFullPath(installerPath);
        var allowedRoot = Path.GetFullPath(UpdateDirectory());
        if (!fullInstaller.StartsWith(allowedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !fullInstaller.EndsWith("EldeZa-Setup.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(fullInstaller))
            throw new InvalidOperationException("Lokasi pemasang tidak valid.");
        var exe = Path.Combine(AppContext.BaseDirectory, "EldeZa.exe");
        // For a patch, the installer is pointed at the current application folder. The trailing
        // separator is removed so the quoted path does not end in a backslash before the closing
        // quote.
        var dirArgument = _downloadedPatch
            ? " /DIR=\"" + AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + "\""
            : "";
        var script = Path.Combine(allowedRoot, "apply-update.cmd");
        // The script pauses by pinging localhost three times, runs the installer silently, and
        // then starts the app again if its executable exists.
        File.WriteAllText(script, "@echo off\r\n" +
            "ping -n 3 127.0.0.1 > nul\r\n" +
            $"\"{fullInstaller}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS{dirArgument}\r\n" +
            $"if exist \"{exe}\" start \"\" \"{exe}\"\r\n");
        Process.Start(new ProcessStartInfo
        {
            FileName = script, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = allowedRoot
        });
    }

    /// <summary>
    /// Downloads and the apply script share one fixed folder under the user's temp directory.
    /// </summary>
    private static string UpdateDirectory() => Path.Combine(Path.GetTempPath(), "EldeZa");

    /// <summary>
    /// Accepts a root-relative path, resolved against the server base, or an absolute URL. Either
    /// form must have the server's scheme and host and a path ending in .exe; otherwise the result
    /// is null.
    /// </summary>
    private static Uri? ResolveInstaller(string url, Uri apiBase)
    {
        if (url.Length == 0) return null;
        Uri? uri;
        if (url.StartsWith('/')) uri = new Uri(apiBase, url);
        else if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return null;
        if (!string.Equals(uri.Scheme, apiBase.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.IdnHost, apiBase.IdnHost, StringComparison.OrdinalIgnoreCase)) return null;
        if (!uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        return uri;
    }

    /// <summary>
    /// Reads at most 20 entries. An entry is skipped unless its installer resolves, its manifest is
    /// an https .json address on the server's host, fromVersion parses as a Version and both hashes
    /// are 64 hex characters.
    /// </summary>
    private static IReadOnlyList<DesktopPatch> ParsePatches(JToken? token, Uri origin)
    {
        var list = new List<DesktopPatch>();
        if (token is not JArray array) return list;
        foreach (var item in array.Take(20))
        {
            var installer = ResolveInstaller((string?)item["url"] ?? "", origin);
            var manifestUrl = (string?)item["manifestUrl"] ?? "";
            if (!Uri.TryCreate(origin, manifestUrl, out var manifest) ||
                manifest.Scheme != "https" || manifest.IdnHost != origin.IdnHost ||
                !manifest.AbsolutePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                installer is null) continue;
            var sha256 = (string?)item["sha256"] ?? "";
            var manifestSha256 = (string?)item["manifestSha256"] ?? "";
            var from = (string?)item["fromVersion"] ?? "";
            if (!Version.TryParse(from, out _) || !Regex.IsMatch(sha256, "^[a-fA-F0-9]{64}$") ||
                !Regex.IsMatch(manifestSha256, "^[a-fA-F0-9]{64}$")) continue;
            list.Add(new DesktopPatch(from, installer, manifest, sha256, manifestSha256, (long?)item["sizeBytes"] ?? 0));
        }
        return list;
    }

    private static IReadOnlyList<string> ParseNotes(JToken? token)
    {
        if (token is not JArray array) return [];
        // Keeps up to 12 non-empty trimmed notes; a notes value that is not an array gives an
        // empty list.
        return array.Select(item => item?.ToString()?.Trim() ?? "").Where(item => item.Length > 0).Take(12).ToArray();
    }

    private static bool IsNewer(string latest, string current)
    {
        // A leading v is dropped and non-numeric parts become 0, so "v2.1.x" parses as 2.1.0;
        // parts beyond the fourth are ignored.
        static Version Parse(string raw)
        {
            var parts = raw.Trim().TrimStart('v', 'V').Split('.', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => int.TryParse(part, out var value) ? value : 0).ToArray();
            return parts.Length switch
            {
                >= 4 => new Version(parts[0], parts[1], parts[2], parts[3]),
                3 => new Version(parts[0], parts[1], parts[2]),
                2 => new Version(parts[0], parts[1]),
                1 => new Version(parts[0], 0),
                _ => new Version(0, 0)
            };
        }
        return Parse(latest) > Parse(current);
    }
}
