using System.Diagnostics;
using System.IO;
using System.Text;

namespace Odak.Common;

/// <summary>
/// Dosya işlenirken programı kapatan (ör. yerel kütüphanede çöken) dosyaları ayırır. İşlenen her
/// dosya için veri klasörüne bir "işleniyor" işareti yazılır ve iş bitince silinir. Program
/// açılırken, artık çalışmayan bir sürecin bıraktığı işaretler çökme sayılır: o dosyaların
/// anahtarları karantinaya alınır ve bir daha içerikleri okunmaz. Anahtar değiştirme zamanı ve
/// boyutu içerdiği için dosya değişince karantinadan çıkar.
/// </summary>
public static class CrashGuard
{
    private const string MarkerExtension = ".inflight";
    private static readonly object _sync = new();
    private static readonly HashSet<string> _quarantined = new(StringComparer.OrdinalIgnoreCase);
    private static string? _folder;
    private static long _sequence;
    private static bool _exitHooked;

    public static void Initialize(string appDataFolder, Action<string> log)
    {
        try
        {
            var folder = Path.Combine(appDataFolder, "crashguard");
            Directory.CreateDirectory(folder);
            var quarantineFile = Path.Combine(folder, "quarantine.txt");

            lock (_sync)
            {
                _folder = folder;
                _quarantined.Clear();
                // A normal exit (also one that does not wait for indexing to stop) removes this
                // process's markers; only a crash, which skips ProcessExit, leaves them behind.
                if (!_exitHooked)
                {
                    _exitHooked = true;
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => RemoveOwnMarkers();
                }
                if (File.Exists(quarantineFile))
                {
                    foreach (var line in File.ReadAllLines(quarantineFile))
                        if (line.Length > 0) _quarantined.Add(line);
                }

                foreach (var marker in Directory.GetFiles(folder, "*" + MarkerExtension))
                {
                    // Markers of a process that is still running (e.g. the instance this second
                    // start hands over to) are not crashes.
                    if (IsProcessAlive(Path.GetFileNameWithoutExtension(marker))) continue;
                    try
                    {
                        var key = File.ReadAllText(marker, Encoding.UTF8);
                        if (key.Length > 0 && _quarantined.Add(key))
                        {
                            File.AppendAllText(quarantineFile, key + Environment.NewLine, Encoding.UTF8);
                            log($"Önceki çalışmada program bu dosya işlenirken kapandı; dosya artık yalnızca adıyla indekslenecek: {key}");
                        }
                        File.Delete(marker);
                    }
                    catch (Exception ex)
                    {
                        log($"Çökme işareti okunamadı: {marker} ({ex.Message})");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            log($"Çökme koruması başlatılamadı: {ex.Message}");
        }
    }

    public static string MakeKey(string path, long lastModifiedTicks, long size)
        => $"{path}|{lastModifiedTicks}|{size}";

    public static bool IsQuarantined(string key)
    {
        lock (_sync) return _quarantined.Contains(key);
    }

    /// <summary>
    /// Dosyanın işlendiğini diske yazar; dönen nesne dispose edilince işaret silinir. Initialize
    /// çağrılmadıysa hiçbir şey yazılmaz.
    /// </summary>
    public static async Task<IDisposable> EnterAsync(string key, CancellationToken token)
    {
        string? folder;
        lock (_sync) folder = _folder;
        if (folder == null) return Entry.None;

        // Process id first: Initialize uses it to tell a crashed run from a live one.
        var marker = Path.Combine(folder,
            $"{Environment.ProcessId}_{Interlocked.Increment(ref _sequence)}{MarkerExtension}");
        await File.WriteAllTextAsync(marker, key, Encoding.UTF8, token).ConfigureAwait(false);
        return new Entry(marker);
    }

    private static void RemoveOwnMarkers()
    {
        try
        {
            string? folder;
            lock (_sync) folder = _folder;
            if (folder == null) return;
            foreach (var marker in Directory.GetFiles(folder, $"{Environment.ProcessId}_*{MarkerExtension}"))
            {
                try { File.Delete(marker); } catch { }
            }
        }
        catch { }
    }

    private static bool IsProcessAlive(string markerName)
    {
        var sep = markerName.IndexOf('_');
        if (sep <= 0 || !int.TryParse(markerName.AsSpan(0, sep), out var pid)) return false;
        if (pid == Environment.ProcessId) return false;
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private sealed class Entry : IDisposable
    {
        public static readonly Entry None = new(null);
        private string? _marker;

        public Entry(string? marker) => _marker = marker;

        public void Dispose()
        {
            var marker = Interlocked.Exchange(ref _marker, null);
            if (marker == null) return;
            try { File.Delete(marker); } catch { }
        }
    }
}
