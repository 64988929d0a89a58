/*
 * Plays an embedded greeting sound through a single WPF MediaPlayer on the UI thread. Play hops to
 * the dispatcher when called from another thread, closes any previous player, extracts the
 * resource to a temp file, and starts playback once the media opens. Because the player is kept in
 * one static field, a new call stops the previous sound. Failures are logged and never thrown.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Serilog;

namespace SolleDex.Services;

/// <summary>
/// Memutar salam suara setelah dashboard terbuka. MediaPlayer sengaja dijaga
/// di satu instance sehingga berpindah dashboard tidak memutar suara bertumpuk.
/// </summary>
public static class DashboardGreeting
{
    private const string ResourceName = "SolleDex.Assets.Audio.assalamualaikum-dashboard.mp3";
    private static MediaPlayer? _player;

    public static void Play()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            // Re-enters Play on the UI thread at Background priority. When no Application exists,
            // it continues on the calling thread.
            dispatcher.BeginInvoke(new Action(Play), DispatcherPriority.Background);
            return;
        }

        try
        {
            // Closes the earlier player so two greetings never overlap.
            _player?.Close();
            _player = null;
            var path = EnsureFile();
            if (path == null) return;

            var player = new MediaPlayer { Volume = 1 };
            _player = player;
            player.MediaFailed += (_, e) => Log.Warning(e.ErrorException, "Gagal memutar salam dashboard");
            player.MediaEnded += (_, _) =>
            {
                player.Close();
                // Clears the field only if it still refers to this player, so a player started by
                // a later Play keeps its reference.
                if (ReferenceEquals(_player, player)) _player = null;
            };
            // Open is asynchronous, so Play waits for MediaOpened.
            player.MediaOpened += (_, _) => player.Play();
            player.Open(new Uri(path, UriKind.Absolute));
        }
        catch (Exception ex) { Log.Warning(ex, "Gagal menyiapkan salam dashboard"); }
    }

    private static string? EnsureFile()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        // A missing resource is logged and returns null, and Play then stops without sound.
        if (stream == null)
        {
            Log.Warning("Berkas salam dashboard tidak ditemukan di assembly");
            return null;
        }

        // Uses a fixed temp path; File.Create truncates it and the resource is written again on
        // every call.
        var path = Path.Combine(Path.GetTempPath(), "solvovel-assalamualaikum-dashboard.mp3");
        using var file = File.Create(path);
        stream.CopyTo(file);
        return path;
    }
}
