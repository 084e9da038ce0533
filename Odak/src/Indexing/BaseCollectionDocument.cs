using System.IO;

namespace Odak.Indexing;

/// <summary>The file that holds a collection (mail, web archive, package) as opposed to its parts.</summary>
public static class BaseCollectionDocument
{
    /// <summary>
    /// True for a collection file on disk (<see cref="AppConstants.AllCollectionExtensions"/>);
    /// archive entries ("a.zip||b.msg") are parts, not base files. A changed base file is always
    /// read again in full, since any of its parts may have changed.
    /// </summary>
    public static bool IsBaseProgram(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Contains("||")) return false;
        return AppConstants.AllCollectionExtensions.Contains(Path.GetExtension(path));
    }
}
