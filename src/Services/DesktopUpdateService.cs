/*
 * Decides which roles may enter which portal, describes a published release and its download
 * progress, and picks a patch that the installed files can take instead of the full installer.
 * SelectAsync walks the release's patches from smallest to largest and downloads each manifest. It
 * checks the manifest's size and hash, then MatchesAsync rehashes every base file the manifest
 * lists under the install root, and each path must first pass SafePath. The first patch whose
 * manifest and files all match is returned; otherwise the result is null.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolleDex.Models;
using Newtonsoft.Json.Linq;

namespace SolleDex.Services;

internal static class DesktopLoginPolicy
{
    /// <summary>
    /// Accepts exactly ten ASCII digits after trimming, and null counts as empty. The range pattern
    /// rejects other Unicode digits that char.IsDigit would accept.
    /// </summary>
    public static bool IsNisn(string identifier)
    {
        var value = identifier?.Trim() ?? "";
        return value.Length == 10 && value.All(c => c is >= '0' and <= '9');
    }

    public static bool CanEnter(
        UserRole role,
        IReadOnlyCollection<string> enabledPortals)
    {
        // SuperAdmin enters even when enabledPortals is null or empty.
        if (role == UserRole.SuperAdmin)
            return true;

        // Any role not listed maps to null, which denies entry below.
        var portal = role switch
        {
            UserRole.Operator => "operator",
            UserRole.KepalaSekolah => "kepala",
            UserRole.Tu => "tu",
            UserRole.Guru or UserRole.GuruPendamping => "guru",
            UserRole.Siswa => "siswa",
            _ => null
        };
        // A null collection opens every mapped portal, while an empty one shuts out everyone but
        // SuperAdmin.
        return portal != null && (enabledPortals == null || enabledPortals.Contains(portal));
    }
}

/// <summary>
/// The release the update server publishes. Installer is null when the server's URL is not on the
/// update server itself; Sha256 and SizeBytes are checked after the download (0 skips the size).
/// </summary>
public sealed record DesktopRelease(
    string Version,
    Uri? Installer,
    string Message,
    IReadOnlyList<string> Notes)
{
    public string? Sha256 { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>
    /// Defaults to empty, so SelectAsync can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<DesktopPatch> Patches { get; init; } = [];
}

/// <summary>
/// One progress report of an update download; Total is 0 while the server has not said the size.
/// IsPartial marks the download of a patch instead of the full installer.
/// </summary>
public sealed record DownloadSnapshot(long Received, long Total, double BytesPerSecond)
{
    public bool IsPartial { get; init; }
    /// <summary>
    /// Total 0 gives 0 instead of dividing by zero, and Received above Total is clamped to 100.
    /// </summary>
    public double Percent => Total > 0 ? Math.Min(100, Received * 100.0 / Total) : 0;

    public string Detail
    {
        get
        {
            // Divides by 1024*1024, so 3_145_728 bytes gives "3.0". The invariant culture keeps
            // the dot as the decimal mark on any system locale.
            static string Mb(double bytes) => (bytes / 1_048_576).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            var size = Total > 0 ? $"{Mb(Received)} / {Mb(Total)} MB" : $"{Mb(Received)} MB";
            return $"{(IsPartial ? "perubahan " : "")}{size} · {Mb(BytesPerSecond)} MB/s";
        }
    }
}

public sealed record DesktopPatch(
    string FromVersion,
    Uri Installer,
    Uri Manifest,
    string Sha256,
    string ManifestSha256,
    long SizeBytes);

public static class DesktopPatchValidator
{
    public static string? SafePath(string root, string relative)
    {
        // Rejects colons, backslashes and empty, "." or ".." segments, so leading, trailing or
        // doubled slashes also fail.
        if (string.IsNullOrWhiteSpace(relative)
            || relative.Contains(':')
            || relative.Contains('\\')
            || relative.Split('/').Any(p => p is "" or "." or ".."))
            return null;

        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator stops a sibling folder whose name starts with the root's name
        // from passing the prefix test.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        // Checks the target and each existing ancestor for a reparse point such as a link or
        // junction. The root itself is not probed, because GetDirectoryName returns it without the
        // trailing separator, one character shorter than prefix.
        for (var probe = full; probe.Length >= prefix.Length; probe = Path.GetDirectoryName(probe)!)
        {
            if ((File.Exists(probe) || Directory.Exists(probe))
                && (File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0)
                return null;
        }
        return full;
    }

    public static async Task<bool> MatchesAsync(
        JObject manifest,
        string root,
        string from,
        string target,
        CancellationToken token = default)
    {
        // The manifest must name both versions exactly, the win-x64 platform, and list 1 to 4000
        // base files.
        if ((string?)manifest["fromVersion"] != from
            || (string?)manifest["version"] != target
            || (string?)manifest["platform"] != "win-x64"
            || manifest["baseFiles"] is not JArray baseFiles
            || baseFiles.Count is < 1 or > 4_000)
            return false;

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in baseFiles)
        {
            var rel = (string?)item["path"] ?? "";
            var expected = (string?)item["sha256"] ?? "";
            // A missing path or sha256 becomes "" and fails, and paths repeated in any letter case
            // fail. A missing sizeBytes gives null, which never equals a length. The size is
            // compared before hashing, so a file of the wrong size is never read.
            if (SafePath(root, rel) is not { } file
                || !names.Add(rel)
                || !File.Exists(file)
                || !Regex.IsMatch(expected, "^[a-fA-F0-9]{64}$")
                || new FileInfo(file).Length != (long?)item["sizeBytes"])
                return false;

            await using var stream = File.OpenRead(file);
            // ToHexString returns uppercase, so the comparison ignores case.
            if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, token))
                    .Equals(expected, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // Both names must be among the files that were verified.
        return names.Contains("EldeZa.dll") && names.Contains("EldeZa.exe");
    }

    public static async Task<DesktopPatch?> SelectAsync(
        DesktopRelease release,
        HttpClient http,
        string root,
        string current,
        CancellationToken token)
    {
        // Only patches from the installed version that are smaller than a known full size are
        // tried, cheapest first.
        foreach (var patch in release.Patches
            .Where(p => p.FromVersion == current
                && release.SizeBytes > 0
                && p.SizeBytes > 0
                && p.SizeBytes < release.SizeBytes)
            .OrderBy(p => p.SizeBytes))
        {
            // A failed status throws, which ends the whole selection instead of moving on to the
            // next patch.
            using var response = await http.GetAsync(patch.Manifest, token);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsByteArrayAsync(token);
            // A manifest over 2 MiB or with a wrong hash is skipped before parsing. Invalid JSON
            // throws from JObject.Parse.
            if (body.Length > 2 * 1024 * 1024
                || !Convert.ToHexString(SHA256.HashData(body))
                    .Equals(patch.ManifestSha256, StringComparison.OrdinalIgnoreCase)
                || !await MatchesAsync(
                    JObject.Parse(Encoding.UTF8.GetString(body)),
                    root,
                    current,
                    release.Version,
                    token))
                continue;
            // Because of the ordering, this is the smallest patch that matches.
            return patch;
        }
        return null;
    }
}
