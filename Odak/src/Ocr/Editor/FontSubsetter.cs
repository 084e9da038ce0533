/*
 * Builds a smaller TrueType font that keeps only the requested glyphs plus the components they
 * reference. SubsetCore reads the table directory into tag-to-range entries, decodes loca and
 * walks composite glyphs breadth-first to close the glyph set. It then rewrites glyf with unused
 * glyphs left empty and writes loca in the long format. The other tables are copied, except the
 * ones listed in Dropped, and post is cut to version 3 when it is long enough. Assemble lays the
 * tables out in tag order with fresh checksums and patches head's whole-file adjustment; Subset
 * turns any exception into null.
 */
namespace Odak.Ocr.Editor;

using System.Buffers.Binary;
using System.IO;
using System.Text;

/// <summary>Cuts a TrueType font down to the glyphs in use (plus composite components) and drops layout and bitmap tables.</summary>
public static class FontSubsetter
{
    /// <summary>
    /// Matched by exact ordinal tag, so the trailing space in "SVG " is part of the key.
    /// </summary>
    private static readonly HashSet<string> Dropped = new(StringComparer.Ordinal)
    {
        "DSIG", "GPOS", "GSUB", "GDEF", "JSTF", "BASE", "MATH",
        "kern", "hdmx", "VDMX", "LTSH", "PCLT", "morx", "mort", "feat", "meta",
        // Bitmap and color glyph tables.
        "EBDT", "EBLC", "EBSC", "CBDT", "CBLC", "sbix", "SVG ", "COLR", "CPAL",
        // Vertical metrics.
        "vhea", "vmtx",
    };

    /// <summary>Subsetted copy, or null when the face should ride along in full.</summary>
    public static byte[]? Subset(byte[] font, IEnumerable<ushort> glyphs)
    {
        // Anything the parser does not understand walks away with a full font, never ruined.
        try
        {
            return SubsetCore(font, glyphs);
        }
        catch
        {
            return null;
        }
    }

    private static byte[]? SubsetCore(byte[] font, IEnumerable<ushort> glyphs)
    {
        Span<byte> s = font;
        uint version = BinaryPrimitives.ReadUInt32BigEndian(s);
        // Any other header version, such as CFF-based or collection files, yields null and the
        // caller keeps the full font.
        if (version != 0x00010000 && version != 0x74727565) return null; // 'true' headers

        // Directory entries start at byte 12 and take 16 bytes each: tag, checksum, offset and
        // length. The stored checksum is not read because Assemble recomputes it.
        int count = BinaryPrimitives.ReadUInt16BigEndian(s[4..]);
        var dir = new Dictionary<string, (int Offset, int Length)>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            Span<byte> e = s.Slice(12 + i * 16, 16);
            dir[Encoding.ASCII.GetString(e[..4])] = ((int)BinaryPrimitives.ReadUInt32BigEndian(e[8..]),
                (int)BinaryPrimitives.ReadUInt32BigEndian(e[12..]));
        }

        if (!dir.TryGetValue("glyf", out var glyf) || !dir.TryGetValue("loca", out var loca) ||
            !dir.TryGetValue("head", out var head) || !dir.TryGetValue("maxp", out var maxp))
            return null;

        // maxp holds the glyph count at byte 4; head's field at byte 50 selects 32-bit loca
        // entries when it is 1, and otherwise 16-bit entries that store half the offset.
        int numGlyphs = BinaryPrimitives.ReadUInt16BigEndian(s[(maxp.Offset + 4)..]);
        bool loca32 = BinaryPrimitives.ReadInt16BigEndian(s[(head.Offset + 50)..]) == 1;

        // Has one entry more than glyphs so each glyph's length is the gap to the next entry; a
        // short entry of 0x0123 gives offset 582.
        var offsets = new int[numGlyphs + 1];
        for (int i = 0; i <= numGlyphs; i++)
            offsets[i] = loca32
                ? (int)BinaryPrimitives.ReadUInt32BigEndian(s[(loca.Offset + i * 4)..])
                : BinaryPrimitives.ReadUInt16BigEndian(s[(loca.Offset + i * 2)..]) * 2;

        // Composite closure: a component's flags and glyph index sit right after its 10‑byte header.
        var needed = new HashSet<int> { 0 }; // keep .notdef
        // IDs at or beyond numGlyphs are ignored, and HashSet.Add keeps duplicates and component
        // loops from being queued twice.
        var work = new Queue<int>();
        foreach (ushort g in glyphs)
            if (g < numGlyphs && needed.Add(g)) work.Enqueue(g);
        while (work.Count > 0)
        {
            int g = work.Dequeue();
            int at = glyf.Offset + offsets[g];
            // Skips glyphs shorter than the 10-byte header and simple glyphs; a negative contour
            // count at the glyph start marks a composite.
            if (offsets[g + 1] - offsets[g] < 10 || BinaryPrimitives.ReadInt16BigEndian(s[at..]) >= 0) continue;
            int comp = at + 10;
            while (true)
            {
                ushort flags = BinaryPrimitives.ReadUInt16BigEndian(s[comp..]);
                int target = BinaryPrimitives.ReadUInt16BigEndian(s[(comp + 2)..]);
                if (target < numGlyphs && needed.Add(target)) work.Enqueue(target);
                // A component is 2 flag bytes and 2 index bytes, then 2 or 4 argument bytes and 0,
                // 2, 4 or 8 scale bytes; flags 0x0001|0x0008 advance 4+4+2 = 10 bytes.
                comp += 4 + ((flags & 0x0001) != 0 ? 4 : 2); // ARGS_ARE_WORDS
                comp += (flags & 0x0008) != 0 ? 2 : // WE_HAVE_A_SCALE
                        (flags & 0x0040) != 0 ? 4 : // X_AND_Y_SCALE
                        (flags & 0x0080) != 0 ? 8 : 0; // TWO_BY_TWO
                if ((flags & 0x0020) == 0) break;   // MORE_COMPONENTS
            }
        }

        var glyfRebuilt = new MemoryStream();
        // Every glyph keeps its ID, and an unneeded glyph gets the same start as the next one,
        // which is zero length, so the copied tables indexed by glyph ID still line up.
        var newOffsets = new byte[(numGlyphs + 1) * 4];
        for (int g = 0; g < numGlyphs; g++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(newOffsets.AsSpan(g * 4), (uint)glyfRebuilt.Length);
            if (!needed.Contains(g)) continue;
            int len = offsets[g + 1] - offsets[g];
            if (len <= 0) continue;
            glyfRebuilt.Write(font, glyf.Offset + offsets[g], len);
            while (glyfRebuilt.Length % 4 != 0) glyfRebuilt.WriteByte(0);
        }

        // The closing entry marks the end of the last glyph, which loca needs to give that glyph a
        // length.
        BinaryPrimitives.WriteUInt32BigEndian(newOffsets.AsSpan(numGlyphs * 4), (uint)glyfRebuilt.Length);

        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (tag, (off, len)) in dir)
        {
            if (Dropped.Contains(tag)) continue;
            byte[] data = tag switch
            {
                "glyf" => glyfRebuilt.ToArray(),
                "loca" => newOffsets,
                // Version 3 writes no glyph names at all
                "post" when len >= 32 => Post3(font, off),
                _ => s.Slice(off, len).ToArray(),
            };
            tables[tag] = data;
        }

        // head is copied from the source. Its loca format is set to 1 to match the 32-bit loca
        // written above, and the adjustment at byte 8 is zeroed so the checksum is taken over a
        // zero field.
        byte[] resultHead = tables["head"];
        BinaryPrimitives.WriteInt16BigEndian(resultHead.AsSpan(50), 1);
        BinaryPrimitives.WriteUInt32BigEndian(resultHead.AsSpan(8), 0);
        return Assemble(tables, version);
    }

    /// <summary>Version 3 post: keeps the 32‑byte fixed part with its italic angle.</summary>
    private static byte[] Post3(byte[] font, int offset)
    {
        byte[] result = font.AsSpan(offset, 32).ToArray();
        BinaryPrimitives.WriteUInt32BigEndian(result, 0x00030000);
        return result;
    }

    private static byte[] Assemble(SortedDictionary<string, byte[]> tables, uint version)
    {
        int n = tables.Count;
        int searchRange = 1, entrySelector = 0;
        // Example: 11 tables give searchRange 8 and entrySelector 3, so the header stores 128, 3
        // and 176 − 128 = 48.
        while (searchRange * 2 <= n) { searchRange *= 2; entrySelector++; }

        int dataStart = 12 + n * 16;
        // Each table is padded to a multiple of 4 bytes; (len + 3) & ~3 turns 13 into 16.
        var result = new byte[dataStart + tables.Values.Sum(t => (t.Length + 3) & ~3)];
        Span<byte> s = result;
        BinaryPrimitives.WriteUInt32BigEndian(s, version);
        BinaryPrimitives.WriteUInt16BigEndian(s[4..], (ushort)n);
        BinaryPrimitives.WriteUInt16BigEndian(s[6..], (ushort)(searchRange * 16));
        BinaryPrimitives.WriteUInt16BigEndian(s[8..], (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(s[10..], (ushort)(n * 16 - searchRange * 16));

        int offset = dataStart, slot = 0, headOffset = -1;
        foreach ((string tag, byte[] data) in tables)
        {
            Span<byte> e = s.Slice(12 + slot++ * 16, 16);
            Encoding.ASCII.GetBytes(tag, e);
            BinaryPrimitives.WriteUInt32BigEndian(e[4..], Checksum(data));
            BinaryPrimitives.WriteUInt32BigEndian(e[8..], (uint)offset);
            BinaryPrimitives.WriteUInt32BigEndian(e[12..], (uint)data.Length);
            data.CopyTo(s[offset..]);
            if (tag == "head") headOffset = offset;
            offset += (data.Length + 3) & ~3;
        }

        // The file is summed with the adjustment still zero, so subtracting that sum from the
        // constant brings the whole file's checksum to the constant.
        if (headOffset >= 0)
            BinaryPrimitives.WriteUInt32BigEndian(s[(headOffset + 8)..],
                0xB1B0AFBA - Checksum(result));
        return result;
    }

    /// <summary>
    /// Adds big-endian 32-bit words with wraparound and zero-pads a short tail: 5 bytes give two
    /// words, the second being the fifth byte shifted left 24 bits.
    /// </summary>
    private static uint Checksum(byte[] data)
    {
        uint sum = 0;
        for (int i = 0; i < data.Length; i += 4)
        {
            uint word = 0;
            for (int b = 0; b < 4; b++) word = (word << 8) | (i + b < data.Length ? data[i + b] : 0u);
            sum += word;
        }

        return sum;
    }
}
