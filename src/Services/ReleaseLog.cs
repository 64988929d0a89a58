/*
 * Holds the app's release notes with their version and records which notes version the user has
 * already read, in a text file under the roaming application data folder. ReadSeen and MarkSeen
 * log file errors and carry on, so a missing or unreadable file simply reads as an empty string.
 */
using System.Collections.ObjectModel;
using System.IO;
using Serilog;

namespace SolleDex.Services;

/// <summary>Catatan pembaruan aplikasi dan penanda versi catatan yang sudah dibaca.</summary>
public static class ReleaseLog
{
    public const string Version = "1.3.57";

    public static readonly IReadOnlyList<string> Notes = new[]
    {
        "Sembunyikan tombol akses review admin dari layar maintenance; akses admin tetap melalui pintasan keyboard."
    };

    private static string SeenPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EldeZa", "seen-release.txt");

    public static string ReadSeen()
    {
        // Returns an empty string both when the file is absent and when reading fails, so callers
        // cannot tell the two apart.
        try { return File.Exists(SeenPath) ? File.ReadAllText(SeenPath).Trim() : ""; }
        catch (Exception ex) { Log.Warning(ex, "Versi catatan pembaruan yang sudah dibaca tidak bisa dibuka"); return ""; }
    }

    public static void MarkSeen(string version)
    {
        try
        {
            var dir = Path.GetDirectoryName(SeenPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Replaces the whole file with the given version.
            File.WriteAllText(SeenPath, version);
        }
        catch (Exception ex) { Log.Warning(ex, "Gagal menyimpan versi catatan pembaruan"); }
    }

    /// <summary>Isi daftar catatan; bila kosong, pakai pesan sebagai isi tunggal.</summary>
    public static void Fill(ObservableCollection<string> target, IReadOnlyList<string> notes, string message = "")
    {
        target.Clear();
        foreach (var n in notes)
        {
            var t = n.Trim();
            if (t.Length > 0) target.Add(t);
            // Keeps at most 12 trimmed, non-blank notes. For example, 15 notes with one blank
            // yield the first 12 non-blank ones.
            if (target.Count == 12) break;
        }
        // The message is used only when no note survived and the message itself is not blank.
        if (target.Count == 0 && !string.IsNullOrWhiteSpace(message)) target.Add(message.Trim());
    }
}
