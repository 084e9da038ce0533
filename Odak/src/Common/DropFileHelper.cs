using System.IO;

namespace Odak.Common;

public static class DropFileHelper
{
    /// <summary>
    /// Sürüklenip bırakılan yolları dosya listesine açar: klasörlerin içi alt klasörleriyle
    /// taranır, yalnızca <paramref name="extensions"/> içindeki uzantılar alınır. Aynı dosya
    /// bir kez yer alır; okunamayan klasörler atlanır.
    /// </summary>
    public static List<string> Expand(string[] paths, ISet<string> extensions)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (paths == null) return result;

        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var path in paths)
        {
            if (string.IsNullOrEmpty(path)) continue;
            if (Directory.Exists(path))
            {
                IEnumerable<string> files;
                try { files = Directory.EnumerateFiles(path, "*", options).ToList(); }
                catch { continue; }
                foreach (var file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    if (extensions.Contains(Path.GetExtension(file)) && seen.Add(file))
                        result.Add(file);
                }
            }
            else if (File.Exists(path) && extensions.Contains(Path.GetExtension(path)) && seen.Add(path))
            {
                result.Add(path);
            }
        }
        return result;
    }
}
