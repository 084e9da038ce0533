/*
 * Extracts plain text from Word, PowerPoint and Excel packages by opening the stream as a zip
 * archive and streaming selected XML parts through XmlReader. Each public reader filters and
 * orders entries by a normalized, lowercased path, then feeds them one at a time into a shared
 * StringBuilder until maxChars is reached. Limit then trims any overshoot. Word and slide parts go
 * through AppendRunText with their own namespace. Excel first loads the shared-string table so
 * that AppendSheetText can resolve cells that refer to it by index. XML, zip-data and I/O errors
 * inside a part end that part quietly, keeping any text it had already appended.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Odak.Indexing.Extraction;

internal static class OpenXmlZipText
{
    private const string WordNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string SheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string DrawingNs = "http://schemas.openxmlformats.org/drawingml/2006/main";
    /// <summary>
    /// Every reader uses these settings: DTDs are skipped rather than processed, comments and
    /// processing instructions never surface as nodes, and the entry stream is left for its own
    /// using to dispose.
    /// </summary>
    private static readonly XmlReaderSettings ReaderSettings = new()
    {
        DtdProcessing = DtdProcessing.Ignore,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        CloseInput = false
    };

    internal static string ReadWord(Stream stream, int maxChars)
    {
        using var archive = OpenZip(stream);
        var sb = new StringBuilder();
        // The main body comes first, then shorter paths, then ordinal name order, so
        // "word/header2.xml" precedes "word/header10.xml" because it is one character shorter,
        // which gives numeric order for numbered parts.
        foreach (var (entry, _) in archive.Entries
                     .Select(e => (e, n: Normalize(e.FullName)))
                     .Where(x => IsWordTextPart(x.n))
                     .OrderBy(x => x.n == "word/document.xml" ? 0 : 1)
                     .ThenBy(x => x.n.Length)
                     .ThenBy(x => x.n, StringComparer.Ordinal))
        {
            // This check stops further parts from opening once the budget is spent. The per-node
            // check inside AppendRunText can still let the last value run past maxChars.
            if (sb.Length >= maxChars) break;
            AppendRunText(entry, WordNs, sb, maxChars);
        }
        return Limit(sb, maxChars);
    }

    internal static string ReadPowerPoint(Stream stream, int maxChars)
    {
        using var archive = OpenZip(stream);
        var sb = new StringBuilder();
        // Length-then-name ordering puts slide9 before slide10, and slide files, with their
        // shorter paths, come ahead of notes-slide files of similar numbering.
        foreach (var (entry, _) in archive.Entries
                     .Select(e => (e, n: Normalize(e.FullName)))
                     .Where(x => x.n.EndsWith(".xml", StringComparison.Ordinal) &&
                                 (x.n.StartsWith("ppt/slides/slide", StringComparison.Ordinal) ||
                                  x.n.StartsWith("ppt/notesslides/notesslide", StringComparison.Ordinal)))
                     .OrderBy(x => x.n.Length)
                     .ThenBy(x => x.n, StringComparer.Ordinal))
        {
            if (sb.Length >= maxChars) break;
            AppendRunText(entry, DrawingNs, sb, maxChars);
        }
        return Limit(sb, maxChars);
    }

    internal static string ReadExcel(Stream stream, int maxChars)
    {
        using var archive = OpenZip(stream);
        var shared = new List<string>();
        // Shared strings must be loaded before any sheet, because cells with t="s" hold only an
        // index into this list. Without the part, the list stays empty and such cells come out
        // empty.
        var sharedEntry = archive.Entries.FirstOrDefault(e => Normalize(e.FullName) == "xl/sharedstrings.xml");
        if (sharedEntry != null) ReadSharedStrings(sharedEntry, shared);

        var sb = new StringBuilder();
        foreach (var (entry, _) in archive.Entries
                     .Select(e => (e, n: Normalize(e.FullName)))
                     .Where(x => x.n.StartsWith("xl/worksheets/sheet", StringComparison.Ordinal) && x.n.EndsWith(".xml", StringComparison.Ordinal))
                     .OrderBy(x => x.n.Length)
                     .ThenBy(x => x.n, StringComparer.Ordinal))
        {
            if (sb.Length >= maxChars) break;
            AppendSheetText(entry, shared, sb, maxChars);
        }
        return Limit(sb, maxChars);
    }

    /// <summary>
    /// Copies only the content of t elements in the given namespace, turns tab into a tab character
    /// and br or cr into a newline, and adds a newline at each closing p. Text outside t elements
    /// is dropped.
    /// </summary>
    private static void AppendRunText(ZipArchiveEntry entry, string ns, StringBuilder sb, int maxChars)
    {
        try
        {
            using var stream = entry.Open();
            using var xml = XmlReader.Create(stream, ReaderSettings);
            var inTextRun = false;
            while (sb.Length < maxChars && xml.Read())
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element:
                        // Inside the switch, continue moves the while loop on to the next node,
                        // skipping elements from other namespaces.
                        if (xml.NamespaceURI != ns) continue;
                        switch (xml.LocalName)
                        {
                            case "t":
                                // An empty <t/> has no matching end tag, so the flag must stay
                                // false for it, or text after it would be captured.
                                inTextRun = !xml.IsEmptyElement;
                                break;
                            case "tab":
                                sb.Append('\t');
                                break;
                            case "br" or "cr":
                                sb.Append('\n');
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (xml.NamespaceURI != ns) continue;
                        if (xml.LocalName == "t") inTextRun = false;
                        else if (xml.LocalName == "p") sb.Append('\n');
                        break;
                    // Whitespace node types are included so that a run holding only spaces still
                    // contributes them.
                    case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace
                        when inTextRun:
                        sb.Append(xml.Value);
                        break;
                }
            }
        }
        catch (XmlException) { }
        catch (InvalidDataException) { }
        catch (IOException) { }
    }

    /// <summary>
    /// Builds the list in si order, so a list position equals the index that sheet cells store.
    /// Each si yields one entry: an empty &lt;si/&gt; adds "" at once, and any other si adds the
    /// joined text of all its t elements at its end tag. If parsing stops partway, later indexes
    /// are absent and resolve to empty text.
    /// </summary>
    private static void ReadSharedStrings(ZipArchiveEntry entry, List<string> shared)
    {
        try
        {
            using var stream = entry.Open();
            using var xml = XmlReader.Create(stream, ReaderSettings);
            var current = new StringBuilder();
            var inString = false;
            var phoneticDepth = 0;
            while (xml.Read())
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element:
                        if (xml.NamespaceURI != SheetNs) continue;
                        switch (xml.LocalName)
                        {
                            case "si":
                                current.Clear();
                                if (xml.IsEmptyElement) shared.Add(string.Empty);
                                break;
                            case "rPh":
                                if (!xml.IsEmptyElement) phoneticDepth++;
                                break;
                            case "t":
                                // Text under a phonetic rPh run is excluded, so
                                // <si><t>A</t><rPh><t>B</t></rPh></si> yields just "A".
                                inString = phoneticDepth == 0 && !xml.IsEmptyElement;
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (xml.NamespaceURI != SheetNs) continue;
                        switch (xml.LocalName)
                        {
                            case "t":
                                inString = false;
                                break;
                            case "rPh":
                                if (phoneticDepth > 0) phoneticDepth--;
                                break;
                            case "si":
                                shared.Add(current.ToString());
                                break;
                        }
                        break;
                    case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace
                        when inString:
                        current.Append(xml.Value);
                        break;
                }
            }
        }
        catch (XmlException) { }
        catch (InvalidDataException) { }
        catch (IOException) { }
    }

    /// <summary>
    /// Gathers each c cell's text from v or inline t and resolves shared-string indexes at the
    /// cell's end tag. Each non-empty value is followed by a space, and each row ends with a
    /// newline. Example: a row with a t="s" cell of v 0, where shared[0] is "Name", and a plain
    /// cell of v 42 gives "Name 42 \n".
    /// </summary>
    private static void AppendSheetText(ZipArchiveEntry entry, List<string> shared, StringBuilder sb, int maxChars)
    {
        try
        {
            using var stream = entry.Open();
            using var xml = XmlReader.Create(stream, ReaderSettings);
            var current = new StringBuilder();
            string? cellType = null;
            var inValue = false;
            while (sb.Length < maxChars && xml.Read())
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element:
                        if (xml.NamespaceURI != SheetNs) continue;
                        switch (xml.LocalName)
                        {
                            case "c":
                                // GetAttribute returns null when there is no t attribute. Such
                                // cells keep their v text as written, and formula f text is never
                                // collected because only v and t set inValue.
                                cellType = xml.GetAttribute("t");
                                current.Clear();
                                break;
                            case "v" or "t":
                                inValue = !xml.IsEmptyElement;
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (xml.NamespaceURI != SheetNs) continue;
                        switch (xml.LocalName)
                        {
                            case "v" or "t":
                                inValue = false;
                                break;
                            case "c":
                                var value = current.ToString();
                                // A negative, out-of-range or unparsable index becomes empty, so
                                // the cell is skipped rather than throwing.
                                if (cellType == "s")
                                    value = int.TryParse(value, out var index) && index >= 0 && index < shared.Count
                                        ? shared[index]
                                        : string.Empty;
                                if (value.Length > 0)
                                {
                                    sb.Append(value);
                                    sb.Append(' ');
                                }
                                cellType = null;
                                current.Clear();
                                break;
                            case "row":
                                sb.Append('\n');
                                break;
                        }
                        break;
                    case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace
                        when inValue:
                        current.Append(xml.Value);
                        break;
                }
            }
        }
        catch (XmlException) { }
        catch (InvalidDataException) { }
        catch (IOException) { }
    }

    private static ZipArchive OpenZip(Stream stream)
    {
        // A seekable stream is rewound so an already-moved position still opens from the archive
        // start. With leaveOpen, the caller's stream survives disposal of the archive.
        if (stream.CanSeek) stream.Position = 0;
        return new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
    }

    private static bool IsWordTextPart(string name)
        => name == "word/document.xml" ||
           (name.EndsWith(".xml", StringComparison.Ordinal) &&
            (name.StartsWith("word/header", StringComparison.Ordinal) ||
             name.StartsWith("word/footer", StringComparison.Ordinal) ||
             name == "word/footnotes.xml" || name == "word/endnotes.xml"));

    /// <summary>
    /// Turns backslashes into slashes, drops leading slashes and lowercases the name, so
    /// "\Word\Document.xml" matches "word/document.xml". This is why the filters use lowercase
    /// forms such as "notesslides" and "sharedstrings".
    /// </summary>
    private static string Normalize(string name) => name.Replace('\\', '/').TrimStart('/').ToLowerInvariant();

    /// <summary>
    /// Cuts overshoot to exactly maxChars. For example, 995 characters plus a final 10-character
    /// run make 1005, and the first 1000 are returned.
    /// </summary>
    private static string Limit(StringBuilder sb, int maxChars)
        => sb.Length <= maxChars ? sb.ToString() : sb.ToString(0, maxChars);
}
