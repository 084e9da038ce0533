/*
 * Reads a document's creation time from the file system and its author and last-author names from
 * the document itself, choosing a reader by file extension. Office Open XML and OpenDocument files
 * are zip archives whose metadata XML part is searched by element local name. Legacy Office files
 * are OLE compound files whose summary-information property set is parsed by hand, and PDFs use
 * PdfPig's document information. All text passes through Clean, and any failure while reading
 * gives null or empty strings instead of an exception, so Read does not throw for unreadable or
 * unsupported files.
 */
using CfbReader = DocSharp.Binary.StructuredStorage.Reader;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace Odak.Indexing.Extraction
{
    /// <summary>Creation time and author fields read from a document.</summary>
    public readonly record struct DocumentMetadata(DateTime? CreatedUtc, string Author, string LastAuthor);

    public static class DocumentMetadataReader
    {
        /// <summary>
        /// Upper bound in characters for any returned name; Clean cuts longer text to this length.
        /// </summary>
        private const int MaxTextLength = 256;

        /// <summary>
        /// These sets pick the reader in ReadAuthors, and they compare case-insensitively, so
        /// ".DOCX" and ".docx" match alike.
        /// </summary>
        private static readonly HashSet<string> OpenXmlExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".docx", ".docm", ".dotx", ".dotm",
            ".xlsx", ".xlsm", ".xltx", ".xltm",
            ".pptx", ".pptm", ".potx", ".potm", ".ppsx", ".ppsm",
        };

        private static readonly HashSet<string> OdfExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".odt", ".ods", ".odp", ".odg", ".ott", ".ots", ".otp",
        };

        private static readonly HashSet<string> OleExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".dot", ".xls", ".xlt", ".ppt", ".pps", ".pot",
        };

        public static DocumentMetadata Read(string path)
        {
            DateTime? created = null;
            // A missing or inaccessible file leaves created null instead of failing the whole
            // read.
            try
            {
                // Creation times before 1980 are placeholder values left by copying tools;
                // showing nothing is better than showing those.
                var time = File.GetCreationTimeUtc(path);
                // Example: a file stamped in 1979 yields a null CreatedUtc, while any time in 1980
                // or later is kept as UTC.
                if (time.Year >= 1980)
                {
                    created = time;
                }
            }
            catch
            {
            }

            var (author, lastAuthor) = ReadAuthors(path);
            return new DocumentMetadata(created, author, lastAuthor);
        }

        /// <summary>
        /// Dispatches on the extension alone, not on the file contents. An unlisted extension, or
        /// any exception thrown by a reader (corrupt zip, bad XML, locked file), yields two empty
        /// strings.
        /// </summary>
        private static (string Author, string LastAuthor) ReadAuthors(string path)
        {
            try
            {
                var ext = Path.GetExtension(path);
                if (OpenXmlExtensions.Contains(ext))
                {
                    return ReadZipXml(path, "docProps/core.xml", "creator", "lastModifiedBy");
                }
                if (OdfExtensions.Contains(ext))
                {
                    // In OpenDocument meta.xml, initial-creator names the original author and
                    // creator names the last one to save, hence the order differs from Open XML's
                    // creator and lastModifiedBy.
                    return ReadZipXml(path, "meta.xml", "initial-creator", "creator");
                }
                if (OleExtensions.Contains(ext))
                {
                    return ReadOle(path);
                }
                if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    return ReadPdf(path);
                }
            }
            catch
            {
            }
            return (string.Empty, string.Empty);
        }

        private static (string Author, string LastAuthor) ReadZipXml(
            string path, string entryName, string authorName, string lastAuthorName)
        {
            using var zip = ZipFile.OpenRead(path);
            // A package without the metadata part is not an error; it simply has no authors.
            var entry = zip.GetEntry(entryName);
            if (entry is null)
            {
                return (string.Empty, string.Empty);
            }
            using var stream = entry.Open();
            var xml = XDocument.Load(stream);
            return (Clean(FindValue(xml, authorName)), Clean(FindValue(xml, lastAuthorName)));
        }

        /// <summary>
        /// Matches on local name only, so the namespace prefix does not matter. The first such
        /// element in document order wins, and null comes back when none exists, which Clean turns
        /// into an empty string.
        /// </summary>
        private static string? FindValue(XDocument xml, string localName)
        {
            return xml.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;
        }

        private static (string Author, string LastAuthor) ReadPdf(string path)
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(path);
            // PDF carries a single /Author entry and no last-author field.
            return (Clean(document.Information.Author), string.Empty);
        }

        // Legacy Office formats are OLE compound files; their \x05SummaryInformation stream
        // holds the author (PID 4) and last author (PID 8) as string properties.
        private static (string Author, string LastAuthor) ReadOle(string path)
        {
            const string Stream = "\\\x05SummaryInformation";
            // Shared read, write and delete access lets the file be read while another process
            // holds it open.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new CfbReader.StructuredStorageReader(file);
            // A compound file without the summary stream has no authors to report.
            if (!reader.FullNameOfAllEntries.Contains(Stream))
            {
                return (string.Empty, string.Empty);
            }
            byte[] data;
            using (var stream = reader.GetStream(Stream))
            {
                // At most 1 MiB is read, which keeps the int cast below in range; an empty stream
                // returns empty authors.
                var length = Math.Min(stream.Length, 1024 * 1024);
                if (length <= 0)
                {
                    return (string.Empty, string.Empty);
                }
                data = new byte[(int)length];
                int read = 0;
                int n;
                // Read may return fewer bytes than asked, so this loops until the buffer is full
                // or the stream ends; bytes past an early end stay zero.
                while (read < data.Length && (n = stream.Read(data, read, data.Length - read)) > 0)
                {
                    read += n;
                }
            }
            return ParseSummaryInformation(data);
        }

        /// <summary>
        /// Walks only the first section's PID and offset table and remembers where PIDs 1, 4 and 8
        /// point. The strings are decoded afterwards, so the code page is known whatever the table
        /// order.
        /// </summary>
        private static (string Author, string LastAuthor) ParseSummaryInformation(byte[] d)
        {
            // ObjectHeader: ByteOrderIdentifier(2) FormatVersion(2) then CLSID and the
            // section count. PropertySetStream: SectionListOffset(4) at byte 44 of a 48 byte
            // header; the first section's property list is what we walk.
            if (d.Length < 48 || BitConverter.ToUInt16(d, 0) != 0xFFFE)
            {
                return (string.Empty, string.Empty);
            }
            // The section offset is absolute within the stream, and the property offsets read
            // below are relative to it.
            int sectionOffset = BitConverter.ToInt32(d, 44);
            if (sectionOffset < 0 || sectionOffset + 8 > d.Length)
            {
                return (string.Empty, string.Empty);
            }
            // Section header: Size(4) PropertyCount(4), then { PID(4) Offset(4) } pairs.
            int count = BitConverter.ToInt32(d, sectionOffset + 4);
            // A negative or implausibly large property count is treated as a damaged stream, and
            // nothing is read.
            if (count < 0 || count > 1000)
            {
                return (string.Empty, string.Empty);
            }
            // Used when the section has no type-2 PID 1 code-page property.
            int codePage = 1252;
            int authorOffset = -1, lastAuthorOffset = -1;
            for (int i = 0; i < count; i++)
            {
                int entry = sectionOffset + 8 + i * 8;
                if (entry + 8 > d.Length)
                {
                    break;
                }
                int pid = BitConverter.ToInt32(d, entry);
                // Example: a section at 48 with a stored offset of 96 puts the value at byte 144,
                // where the type word comes first and the payload starts 4 bytes later.
                int value = sectionOffset + BitConverter.ToInt32(d, entry + 4);
                // Offsets that point before the section or leave fewer than 8 bytes are skipped,
                // not fatal, and the rest of the table is still read.
                if (value < sectionOffset || value + 8 > d.Length)
                {
                    continue;
                }
                // The 16-bit code page follows the 4-byte type field. A repeated PID overwrites
                // the earlier match.
                if (pid == 1 && BitConverter.ToUInt16(d, value) == 0x0002)
                {
                    codePage = BitConverter.ToUInt16(d, value + 4);
                }
                else if (pid == 4) { authorOffset = value; }
                else if (pid == 8) { lastAuthorOffset = value; }
            }
            // An author PID that was never seen keeps offset -1, which ReadOleString turns into an
            // empty string.
            return (
                ReadOleString(d, authorOffset, codePage),
                ReadOleString(d, lastAuthorOffset, codePage));
        }

        // Type (4) then UTF-16 (31) with a code-unit count, or CodePageString (30) with a
        // byte count. Any other type is skipped.
        private static string ReadOleString(byte[] d, int offset, int codePage)
        {
            if (offset < 0 || offset + 8 > d.Length)
            {
                return string.Empty;
            }
            int type = BitConverter.ToUInt16(d, offset);
            // The 4-byte count follows the 4-byte type field, and the text begins at offset + 8.
            int length = BitConverter.ToInt32(d, offset + 4);
            int start = offset + 8;
            if (length <= 0 || start >= d.Length)
            {
                return string.Empty;
            }
            if (type == 0x1F)
            {
                // The count is in UTF-16 code units, so it is doubled to bytes and clamped to what
                // is left. Example: a count of 6 with only 10 bytes remaining decodes just those
                // 10 bytes.
                return Clean(Encoding.Unicode.GetString(d, start, Math.Min(length * 2, d.Length - start)));
            }
            if (type != 0x1E)
            {
                return string.Empty;
            }
            Encoding encoding;
            try
            {
                // Code page 1200 is UTF-16 little-endian, and any other value is looked up by
                // number; an unknown or unavailable code page falls back to Latin1.
                encoding = codePage == 1200 ? Encoding.Unicode : Encoding.GetEncoding(codePage);
            }
            catch
            {
                encoding = Encoding.Latin1;
            }
            // Here the count is already in bytes and is clamped the same way.
            return Clean(encoding.GetString(d, start, Math.Min(length, d.Length - start)));
        }

        /// <summary>
        /// Turns null or blank into empty, strips NULs anywhere in the text, trims, then cuts to
        /// MaxTextLength. Example: a 300-character name comes back as its first 256 characters.
        /// </summary>
        private static string Clean(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            // Word pads string properties with a trailing NUL, which renders as a phantom box.
            var text = value.Replace("\0", string.Empty).Trim();
            return text.Length <= MaxTextLength ? text : text[..MaxTextLength];
        }
    }
}
