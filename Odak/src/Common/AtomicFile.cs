using System.IO;
using System.Text;

namespace Odak.Common;

public static class AtomicFile
{
    /// <summary>
    /// Metni önce yanındaki geçici dosyaya yazar, sonra hedefin yerine taşır; okuyan taraf
    /// hiçbir zaman yarım yazılmış bir dosya görmez.
    /// </summary>
    public static void WriteAllText(string path, string text)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The temp name carries machine and process, so two writers on a shared folder never
        // write into the same temp file.
        var tmp = $"{path}.{Environment.MachineName}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                writer.Write(text);
                writer.Flush();
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }
}
