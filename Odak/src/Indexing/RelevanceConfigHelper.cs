namespace Odak.Indexing;

public static class RelevanceConfigHelper
{
    /// <summary>
    /// The file name shown for a path: for an archive entry ("a.zip||dir/b.pdf") the entry's own
    /// name, else the name of the file.
    /// </summary>
    public static string GetSystemFileName(string path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        var idx = path.LastIndexOf("||", StringComparison.Ordinal);
        var last = idx >= 0 ? path[(idx + 2)..] : path;
        var cut = last.LastIndexOfAny(new[] { '/', '\\' });
        return cut >= 0 ? last[(cut + 1)..] : last;
    }
}
