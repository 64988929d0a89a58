/*
 * Checks the desktop patch validator against a temporary install folder. Each test writes the
 * installed binaries, and Manifest hashes them into a manifest that upgrades 1.3.57 to 1.3.58. The
 * tests expect the validator to accept only a manifest that matches the installed version and both
 * binaries, and to refuse escaping or ambiguous paths. They also expect it to pick the smallest
 * patch whose manifest, served by FakeSchoolServer, checks out.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using SolleDex.Services;

namespace EldeZa.Tests;

public class DesktopUpdateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test works in its own temp folder, which
    /// Dispose deletes with its contents.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("eldeza-app-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Reads each named file as it is when called, so the upper-case hex SHA-256 and size describe
    /// the current bytes; a name not on disk throws.
    /// </summary>
    private JObject Manifest(params string[] files)
    {
        var list = new JArray();
        foreach (var name in files)
        {
            var bytes = File.ReadAllBytes(Path.Combine(_root, name));
            list.Add(new JObject { ["path"] = name, ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)), ["sizeBytes"] = bytes.Length });
        }
        return new JObject { ["fromVersion"] = "1.3.57", ["version"] = "1.3.58", ["platform"] = "win-x64", ["baseFiles"] = list };
    }

    [Fact]
    public async Task PatchManifest_MustMatchTheInstalledFiles_AndCoverBothBinaries()
    {
        File.WriteAllText(Path.Combine(_root, "EldeZa.dll"), "dll");
        File.WriteAllText(Path.Combine(_root, "EldeZa.exe"), "exe");
        Assert.True(await DesktopPatchValidator.MatchesAsync(Manifest("EldeZa.dll", "EldeZa.exe"), _root, "1.3.57", "1.3.58"));
        // Leaving the exe out must fail even though the dll entry matches.
        Assert.False(await DesktopPatchValidator.MatchesAsync(Manifest("EldeZa.dll"), _root, "1.3.57", "1.3.58"));
        // The installed version given here, 1.3.56, differs from the manifest's fromVersion
        // 1.3.57.
        Assert.False(await DesktopPatchValidator.MatchesAsync(Manifest("EldeZa.dll", "EldeZa.exe"), _root, "1.3.56", "1.3.58"));

        // The manifest is built while the exe still holds "exe", so after the rewrite to "EXE" its
        // hash no longer matches, though the size stays 3 bytes.
        var changed = Manifest("EldeZa.dll", "EldeZa.exe");
        File.WriteAllText(Path.Combine(_root, "EldeZa.exe"), "EXE");
        Assert.False(await DesktopPatchValidator.MatchesAsync(changed, _root, "1.3.57", "1.3.58"));
    }

    /// <summary>
    /// A parent-folder step, a backslash separator, a drive-relative path and an empty segment from
    /// a doubled slash; each must give null.
    /// </summary>
    [Theory]
    [InlineData("../EldeZa.exe")]
    [InlineData("lib\\EldeZa.dll")]
    [InlineData("C:EldeZa.dll")]
    [InlineData("lib//EldeZa.dll")]
    public void SafePath_RefusesPathsOutsideOrAmbiguous(string relative) =>
        Assert.Null(DesktopPatchValidator.SafePath(_root, relative));

    [Fact]
    public async Task SelectAsync_TakesTheSmallestPatchWhoseManifestHashAndFilesCheckOut()
    {
        File.WriteAllText(Path.Combine(_root, "EldeZa.dll"), "dll");
        File.WriteAllText(Path.Combine(_root, "EldeZa.exe"), "exe");
        using var server = new FakeSchoolServer();
        var manifest = Manifest("EldeZa.dll", "EldeZa.exe").ToString();
        // The expected hash is taken over the exact UTF-8 text the server returns, so any change
        // to that text makes a patch look tampered.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(manifest)));
        // The "/m/" prefix route answers every patch's manifest URL with this same body.
        server.On("GET", "/m/", manifest);
        DesktopPatch Patch(string name, long size, string manifestHash) =>
            new("1.3.57", new Uri($"{server.Url}/{name}.exe"), new Uri($"{server.Url}/m/{name}.json"), "", manifestHash, size);
        // Full installer 1000 bytes; too-big is 1000, tampered 100 with a hash unequal to the
        // served text's, good 300, so good is expected.
        var release = new DesktopRelease("1.3.58", new Uri(server.Url + "/full.exe"), "", [])
        {
            SizeBytes = 1000,
            Patches = [Patch("too-big", 1000, hash), Patch("tampered", 100, new string('0', 64)), Patch("good", 300, hash)]
        };

        var chosen = await DesktopPatchValidator.SelectAsync(release, new HttpClient(), _root, "1.3.57", CancellationToken.None);

        Assert.Equal("good.exe", chosen?.Installer.Segments[^1]);
        // too-big is never fetched, so a patch no smaller than the full installer must be dropped
        // before any download.
        Assert.DoesNotContain(server.Requests, r => r.PathAndQuery.Contains("too-big"));
    }
}
