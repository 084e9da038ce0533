using System.IO;
using System.Text;

namespace Odak.Indexing.Extraction;

/// <summary>
/// ISO 9660 disk image listing (with Joliet names when the image has them). Keys use '/' between
/// folders, like archive entry keys.
/// </summary>
public sealed class IsoImage : IDisposable
{
    private const int SectorSize = 2048;
    private const int MaxDepth = 64;

    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly (long Extent, long Size) _root;
    private readonly bool _joliet;
    private Dictionary<string, (long Extent, long Size)>? _files;

    public IsoImage(string path)
        : this(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), leaveOpen: false)
    {
    }

    internal IsoImage(Stream stream, bool leaveOpen)
    {
        _stream = stream;
        _leaveOpen = leaveOpen;
        try
        {
            (_root, _joliet) = ReadVolumeDescriptors();
        }
        catch
        {
            if (!leaveOpen) stream.Dispose();
            throw;
        }
    }

    public static bool IsIsoPath(string? path)
        => !string.IsNullOrEmpty(path) && Path.GetExtension(path).Equals(".iso", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every file in the image: key, size in bytes and recording date (MinValue when unknown).</summary>
    public IEnumerable<(string Key, long Size, DateTime Date)> EnumerateFiles()
        => Walk().Select(f => (f.Key, f.Size, f.Date));

    /// <summary>The content of one file, or null when it is missing or larger than maxBytes.</summary>
    public MemoryStream? OpenFile(string key, long maxBytes)
    {
        _files ??= BuildFileMap();
        if (!_files.TryGetValue(key, out var file) || file.Size > maxBytes) return null;
        var data = new byte[file.Size];
        _stream.Position = file.Extent * SectorSize;
        int read = ReadFull(data);
        return new MemoryStream(data, 0, read, writable: false);
    }

    public void Dispose()
    {
        if (!_leaveOpen) _stream.Dispose();
    }

    private Dictionary<string, (long Extent, long Size)> BuildFileMap()
    {
        var map = new Dictionary<string, (long, long)>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Walk()) map.TryAdd(file.Key, (file.Extent, file.Size));
        return map;
    }

    private IEnumerable<(string Key, long Extent, long Size, DateTime Date)> Walk()
    {
        var visited = new HashSet<long>();
        var pending = new Stack<(string Prefix, long Extent, long Size, int Depth)>();
        pending.Push((string.Empty, _root.Extent, _root.Size, 0));
        while (pending.Count > 0)
        {
            var (prefix, extent, size, depth) = pending.Pop();
            // A damaged or crafted image may point a folder back at one already listed.
            if (!visited.Add(extent) || depth > MaxDepth) continue;
            foreach (var record in ReadDirectory(extent, size))
            {
                var key = prefix + record.Name;
                if (record.IsDirectory)
                    pending.Push((key + "/", record.Extent, record.Size, depth + 1));
                else
                    yield return (key, record.Extent, record.Size, record.Date);
            }
        }
    }

    /// <summary>
    /// Reads the volume descriptors from sector 16 on: the primary one, or a Joliet
    /// supplementary one (UCS-2 names) when present.
    /// </summary>
    private ((long, long) Root, bool Joliet) ReadVolumeDescriptors()
    {
        (long, long)? primary = null, joliet = null;
        var sector = new byte[SectorSize];
        for (long lba = 16; lba < 16 + 64; lba++)
        {
            _stream.Position = lba * SectorSize;
            if (ReadFull(sector) < SectorSize) break;
            if (sector[1] != 'C' || sector[2] != 'D' || sector[3] != '0' || sector[4] != '0' || sector[5] != '1')
                throw new InvalidDataException("Not an ISO 9660 image.");
            byte type = sector[0];
            if (type == 255) break;
            // The root directory record sits at byte 156 of the descriptor.
            var root = (BitConverter.ToUInt32(sector, 156 + 2), BitConverter.ToUInt32(sector, 156 + 10));
            if (type == 1) primary ??= root;
            // Joliet escape sequences %/@, %/C and %/E (UCS-2 levels 1 to 3).
            else if (type == 2 && sector[88] == '%' && sector[89] == '/' && sector[90] is (byte)'@' or (byte)'C' or (byte)'E')
                joliet ??= root;
        }
        if (joliet != null) return (joliet.Value, true);
        if (primary != null) return (primary.Value, false);
        throw new InvalidDataException("ISO 9660 primary volume descriptor not found.");
    }

    private IEnumerable<(string Name, bool IsDirectory, long Extent, long Size, DateTime Date)> ReadDirectory(long extent, long size)
    {
        // Directories of a sane image are small; a huge size means a damaged record.
        if (size <= 0 || size > 64L * 1024 * 1024) yield break;
        var data = new byte[size];
        _stream.Position = extent * SectorSize;
        int length = ReadFull(data);
        int pos = 0;
        while (pos < length)
        {
            int recordLength = data[pos];
            if (recordLength == 0)
            {
                // Records never cross a sector boundary; a zero length pads to the next sector.
                pos = (pos / SectorSize + 1) * SectorSize;
                continue;
            }
            if (recordLength < 34 || pos + recordLength > length) yield break;
            int nameLength = data[pos + 32];
            if (33 + nameLength > recordLength) yield break;
            long fileExtent = BitConverter.ToUInt32(data, pos + 2);
            long fileSize = BitConverter.ToUInt32(data, pos + 10);
            bool isDirectory = (data[pos + 25] & 0x02) != 0;
            // Names 0x00 and 0x01 are the folder itself and its parent.
            bool self = nameLength == 1 && data[pos + 33] <= 1;
            if (!self)
            {
                var name = _joliet
                    ? Encoding.BigEndianUnicode.GetString(data, pos + 33, nameLength & ~1)
                    : Encoding.ASCII.GetString(data, pos + 33, nameLength);
                // File names carry a ";1" version and, without an extension, a trailing dot.
                int semicolon = name.IndexOf(';');
                if (semicolon >= 0) name = name[..semicolon];
                if (!isDirectory) name = name.TrimEnd('.');
                if (name.Length > 0)
                    yield return (name, isDirectory, fileExtent, fileSize, ReadDate(data, pos + 18));
            }
            pos += recordLength;
        }
    }

    /// <summary>Recording date: years since 1900, month, day, hour, minute, second, GMT offset in 15-minute steps.</summary>
    private static DateTime ReadDate(byte[] d, int offset)
    {
        try
        {
            var local = new DateTime(1900 + d[offset], d[offset + 1], d[offset + 2], d[offset + 3], d[offset + 4], d[offset + 5], DateTimeKind.Unspecified);
            return DateTime.SpecifyKind(local.AddMinutes(-15 * (sbyte)d[offset + 6]), DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException)
        {
            return DateTime.MinValue;
        }
    }

    private int ReadFull(byte[] buffer) => _stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
}
