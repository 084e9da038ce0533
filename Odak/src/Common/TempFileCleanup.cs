using System.Diagnostics;
using System.IO;

namespace Odak.Common;

/// <summary>
/// Arşivden çıkarılan girdilerin ve ASR'nin ara dosyalarının (çözülmüş ses, önizleme karesi)
/// geçici klasörleri. Program açılırken önceki çalışmalardan (ör. bir çökmeden) kalanlar silinir.
/// </summary>
public static class TempFileCleanup
{
    /// <summary>Arşiv girdilerinin işlenmek üzere çıkarıldığı klasör.</summary>
    public static readonly string ArchiveTempFolder = Path.Combine(Path.GetTempPath(), "OdakArchive");

    /// <summary>ASR'nin ara dosyalarını yazdığı klasör.</summary>
    public static readonly string AsrTempFolder = Path.Combine(Path.GetTempPath(), "OdakAsr");

    public static void CleanupArchiveTemp() => CleanupOlderThanThisRun(ArchiveTempFolder);

    public static void CleanupAsrTemp() => CleanupOlderThanThisRun(AsrTempFolder);

    /// <summary>
    /// Bu süreç başlamadan önce yazılmış her şeyi siler; bu çalışmada yazılanlara dokunmaz.
    /// </summary>
    private static void CleanupOlderThanThisRun(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            DateTime started;
            using (var me = Process.GetCurrentProcess()) started = me.StartTime.ToUniversalTime();

            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < started) File.Delete(file);
                }
                catch { }
            }

            // Subfolders deepest first, so a parent is empty by the time it is checked.
            foreach (var dir in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories)
                         .OrderByDescending(d => d.Length))
            {
                try
                {
                    if (Directory.GetCreationTimeUtc(dir) < started && Directory.GetFileSystemEntries(dir).Length == 0)
                        Directory.Delete(dir);
                }
                catch { }
            }
        }
        catch { }
    }
}
