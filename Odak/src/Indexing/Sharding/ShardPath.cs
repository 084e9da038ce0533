/*
 * Turns a path into one comparable form: it is made absolute, trailing separators are removed
 * except on a bare drive root, and a mapped drive letter is replaced by the remote name from the
 * Windows WNetGetConnection call. Drive lookups are cached per drive letter, including misses, for
 * five minutes in a thread-safe dictionary shared by all callers. IsNetworkPath reports whether
 * the canonical form starts with two backslashes, and it returns false if canonicalizing throws.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace Odak.Indexing.Sharding;

/// <summary>
/// Canonical, comparable path form for shard identity. Mapped network drives are
/// replaced by their UNC form.
/// </summary>
public static class ShardPath
{
    private static readonly ConcurrentDictionary<string, (string? Remote, DateTime AtUtc)> _driveCache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan DriveCacheTtl = TimeSpan.FromMinutes(5);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

    public static string ToCanonical(string path)
    {
        string full = Path.GetFullPath(path);
        if (full.Length != 3 || full[1] != ':')
        {
            full = full.TrimEnd('\\', '/');
        }
        if (full.Length >= 2 && full[1] == ':')
        {
            var unc = GetRemoteForDrive(full[..2]);
            if (unc is not null)
            {
                var rest = full.Length > 2 ? full[2..] : string.Empty;
                // Example: with Z: mapped to \\host\share, "Z:\data\" first becomes "Z:\data" and
                // then "\\host\share\data".
                full = unc + (rest.Length == 0 ? string.Empty : rest);
            }
        }
        return full;
    }

    // Lookups, including failed ones, are cached for a few minutes per drive.
    private static string? GetRemoteForDrive(string drive)
    {
        if (_driveCache.TryGetValue(drive, out var cached) && DateTime.UtcNow - cached.AtUtc < DriveCacheTtl)
        {
            return cached.Remote;
        }
        string? remote = null;
        var sb = new StringBuilder(512);
        int length = sb.Capacity;
        if (WNetGetConnection(drive, sb, ref length) == 0)
        {
            remote = sb.ToString().TrimEnd('\\');
        }
        _driveCache[drive] = (remote, DateTime.UtcNow);
        return remote;
    }

    public static bool IsNetworkPath(string path)
    {
        try { return ToCanonical(path).StartsWith(@"\\", StringComparison.Ordinal); }
        catch { return false; }
    }
}
