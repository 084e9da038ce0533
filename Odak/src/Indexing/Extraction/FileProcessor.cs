using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using ExcelDataReader;
using Odak.Models;
using SharpCompress.Archives;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Odak.Indexing.Extraction;

/// <summary>
/// Dosya türü tespiti ve metin çıkarımı. Arşiv girdileri "arşiv||girdi" biçimindeki sanal
/// yollarla verilir; girdi belleğe açılıp aynı çıkarıcılardan geçer. PDF sayfaları form feed
/// ('\f') ile ayrılır. OCR sayfa yardımcıları (Windows.Data.Pdf ve WPF) OcrService içindir.
/// </summary>
public static class FileProcessor
{
    /// <summary>Upper bound of the text kept per file.</summary>
    private const int MaxTextChars = 10_000_000;

    /// <summary>Archive entries larger than this are not copied into memory for extraction.</summary>
    private const long MaxEntryBytes = 256L * 1024 * 1024;

    private const string EntrySeparator = "||";

    /// <summary>
    /// Code pages 1252/1254 (legacy Office, .xls, Turkish text files, the summary streams
    /// DocumentMetadataReader decodes) are not built into .NET; registered once as the program loads.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterCodePages() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static readonly Dictionary<string, Func<Stream, CancellationToken, string>> Extractors =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".pdf"] = ReadPdf,
            [".docx"] = (s, _) => OpenXmlZipText.ReadWord(s, MaxTextChars),
            [".docm"] = (s, _) => OpenXmlZipText.ReadWord(s, MaxTextChars),
            [".dotx"] = (s, _) => OpenXmlZipText.ReadWord(s, MaxTextChars),
            [".dotm"] = (s, _) => OpenXmlZipText.ReadWord(s, MaxTextChars),
            [".pptx"] = (s, _) => OpenXmlZipText.ReadPowerPoint(s, MaxTextChars),
            [".pptm"] = (s, _) => OpenXmlZipText.ReadPowerPoint(s, MaxTextChars),
            [".ppsx"] = (s, _) => OpenXmlZipText.ReadPowerPoint(s, MaxTextChars),
            [".potx"] = (s, _) => OpenXmlZipText.ReadPowerPoint(s, MaxTextChars),
            [".potm"] = (s, _) => OpenXmlZipText.ReadPowerPoint(s, MaxTextChars),
            [".ppsm"] = (s, _) => OpenXmlZipText.ReadPowerPoint(s, MaxTextChars),
            [".xlsx"] = (s, _) => OpenXmlZipText.ReadExcel(s, MaxTextChars),
            [".xlsm"] = (s, _) => OpenXmlZipText.ReadExcel(s, MaxTextChars),
            [".xltx"] = (s, _) => OpenXmlZipText.ReadExcel(s, MaxTextChars),
            [".xltm"] = (s, _) => OpenXmlZipText.ReadExcel(s, MaxTextChars),
            [".doc"] = ReadWordBinary,
            [".dot"] = ReadWordBinary,
            [".xls"] = ReadExcelBinary,
            [".xlt"] = ReadExcelBinary,
            [".xlsb"] = ReadExcelBinary,
            [".odt"] = ReadOdf,
            [".ods"] = ReadOdf,
            [".odp"] = ReadOdf,
            [".ott"] = ReadOdf,
            [".ots"] = ReadOdf,
            [".otp"] = ReadOdf,
            [".odg"] = ReadOdf,
            [".rtf"] = (s, _) => RtfToText(ReadText(s)),
            [".html"] = (s, _) => StripHtml(ReadText(s)),
            [".htm"] = (s, _) => StripHtml(ReadText(s)),
            [".xhtml"] = (s, _) => StripHtml(ReadText(s)),
            [".mht"] = ReadMime,
            [".mhtml"] = ReadMime,
            [".eml"] = ReadMime,
            [".msg"] = ReadMsg,
            [".epub"] = ReadEpub,
            [".udf"] = ReadUdf,
            [".eyp"] = ReadPackage,
        };

    private static readonly HashSet<string> PlainTextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".text", ".md", ".markdown", ".csv", ".tsv", ".log", ".json", ".xml", ".yaml", ".yml",
        ".ini", ".cfg", ".conf", ".sql", ".cs", ".java", ".py", ".js", ".ts", ".c", ".cpp", ".h",
        ".php", ".rb", ".go", ".rs", ".ps1", ".bat", ".cmd", ".sh", ".css", ".srt", ".vtt",
    };

    /// <summary>Extensions that recovery tools give files whose real type is unknown.</summary>
    private static readonly HashSet<string> RecoveredExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".file", ".chk",
    };

    /// <summary>Spellings of one type that share a single entry in the type selection.</summary>
    private static readonly Dictionary<string, string> SelectionAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpeg"] = ".jpg", [".jpe"] = ".jpg", [".jfif"] = ".jpg",
        [".tif"] = ".tiff",
        [".htm"] = ".html", [".xhtml"] = ".html",
        [".mhtml"] = ".mht",
        [".markdown"] = ".md",
        [".yml"] = ".yaml",
    };

    /// <summary>Archive types whose entries are indexed one by one.</summary>
    public static IReadOnlyList<string> ArchiveContentExtensions { get; } = new[] { ".zip", ".rar", ".7z", ".tar", ".iso" };

    /// <summary>Önerilen türler: grup adı (dil anahtarı) ve türleri.</summary>
    public static Dictionary<string, List<string>> RecommendedGroup { get; } = new()
    {
        ["FileTypes_Recommended"] = new() { ".pdf", ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".txt", ".rtf", ".odt", ".udf", ".eyp", ".msg", ".eml" },
    };

    /// <summary>Dosya türü grupları: grup adı (dil anahtarı) ve türleri.</summary>
    public static Dictionary<string, List<string>> FileTypeGroups { get; } = new()
    {
        ["FileTypes_Documents"] = new() { ".pdf", ".docx", ".doc", ".docm", ".dotx", ".odt", ".rtf", ".txt", ".md", ".udf", ".eyp", ".epub" },
        ["FileTypes_Spreadsheets"] = new() { ".xlsx", ".xls", ".xlsm", ".xlsb", ".ods", ".csv" },
        ["FileTypes_Presentations"] = new() { ".pptx", ".ppt", ".ppsx", ".pps", ".odp" },
        ["FileTypes_Email"] = new() { ".msg", ".eml" },
        ["FileTypes_Web"] = new() { ".html", ".mht", ".xml", ".json" },
        ["FileTypes_Images"] = new() { ".jpg", ".png", ".tiff", ".bmp", ".gif", ".webp", ".heic" },
        ["FileTypes_Audio"] = new() { ".mp3", ".wav", ".m4a", ".flac", ".ogg", ".aac", ".opus", ".wma" },
        ["FileTypes_Video"] = new() { ".mp4", ".mkv", ".mov", ".avi", ".webm", ".wmv", ".m4v", ".mpg" },
        ["FileTypes_Archives"] = ArchiveContentExtensions.ToList(),
        ["FileTypes_Code"] = new() { ".cs", ".java", ".py", ".js", ".ts", ".c", ".cpp", ".h", ".php", ".sql", ".ps1", ".bat", ".sh", ".log", ".ini" },
        ["FileTypes_Recovered"] = RecoveredExtensions.ToList(),
    };

    /// <summary>The key under which an extension stands in the type selection (".jpeg" -> ".jpg").</summary>
    public static string SelectionKey(string? ext)
    {
        // A null extension becomes an empty key.
        var e = (ext ?? string.Empty).ToLowerInvariant();
        return SelectionAliases.TryGetValue(e, out var key) ? key : e;
    }

    /// <summary>"PDF", or for a key with other spellings "JPG (JPEG, JPE, JFIF)".</summary>
    public static string ExtensionDisplayName(string? ext)
    {
        if (string.IsNullOrEmpty(ext)) return string.Empty;
        var key = SelectionKey(ext);
        // Alias spellings are listed in the order of the alias table.
        var others = SelectionAliases.Where(a => a.Value == key).Select(a => a.Key.TrimStart('.').ToUpperInvariant()).ToList();
        var name = key.TrimStart('.').ToUpperInvariant();
        return others.Count == 0 ? name : name + " (" + string.Join(", ", others) + ")";
    }

    /// <summary>
    /// The extension must include its leading dot, as Path.GetExtension returns it.
    /// </summary>
    public static bool HasContentExtractor(string? ext)
        => !string.IsNullOrEmpty(ext) && (Extractors.ContainsKey(ext) || PlainTextExtensions.Contains(ext));

    public static bool IsRecoveredExtension(string? ext)
        => !string.IsNullOrEmpty(ext) && RecoveredExtensions.Contains(ext);

    /// <summary>
    /// True when the extracted PDF text looks like a partly scanned document: more than
    /// <paramref name="maxLowShare"/> of its pages ('\f' separated) hold fewer than
    /// <paramref name="minPageChars"/> characters, or the pages average fewer than
    /// <paramref name="minAverageChars"/>.
    /// </summary>
    public static bool TextHasLowTextPages(string text, int minPageChars, double maxLowShare, int minAverageChars)
    {
        // Empty text counts as a scanned document.
        if (string.IsNullOrEmpty(text)) return true;
        // Split always returns at least one element, so the division below never divides by zero.
        var pages = text.Split('\f');
        int low = 0;
        long total = 0;
        foreach (var page in pages)
        {
            int chars = page.Count(c => !char.IsWhiteSpace(c));
            total += chars;
            if (chars < minPageChars) low++;
        }
        // The average uses integer division; for pages of 0, 500 and 40 characters with
        // minPageChars 50 and maxLowShare 0.5, low = 2 > 1.5 gives true.
        return low > pages.Length * maxLowShare || total / pages.Length < minAverageChars;
    }

    /// <summary>
    /// Metni çıkarır. İkinci değer, içerik uzantıdan başka bir türe çıktığında o türdür (yoksa
    /// null). İçerik indeksleme kapalıysa (<see cref="OcrSettings.IndexContent"/>) metin boş döner.
    /// OCR here is the caller's (CreateDocumentCoreAsync); the progress and the file counts are
    /// the caller's own and reading one file reports nothing of its own.
    /// </summary>
    public static Task<(string Text, string? Type)> ExtractTextWithTypeAsync(
        string path, string ext, OcrSettings? ocrSettings, IProgress<ProgressReportModel>? progress,
        int currentCount, int totalCount, CancellationToken token)
    {
        // Extensions are lowercased once here; the tables compare case-insensitively anyway.
        ext = (ext ?? string.Empty).ToLowerInvariant();
        // Types without an extractor (media, images, archives) are not opened at all.
        if ((ocrSettings != null && !ocrSettings.IndexContent) || !HasContentExtractor(ext))
            return Task.FromResult((string.Empty, (string?)null));
        // When the token is already cancelled, Task.Run returns a cancelled task without running.
        return Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            using var stream = OpenSource(path);
            // A missing or oversized archive entry gives empty text.
            if (stream == null) return (string.Empty, (string?)null);

            string text;
            // Extraction failures yield empty text so that detection is tried; only cancellation
            // propagates.
            try { text = ExtractFromStream(stream, ext, token); }
            catch (OperationCanceledException) { throw; }
            catch { text = string.Empty; }
            if (text.Length > 0) return (text, (string?)null);

            // The extension's extractor found nothing: the content may be of another type (for
            // example an RTF or HTML saved as .doc/.xls).
            string? detected;
            // Detection reuses the same stream; both detection and ExtractFromStream reset
            // Position first, so the earlier read does not matter.
            try { detected = DetectFromStream(stream); }
            catch { detected = null; }
            // The retry runs only for a different type that has an extractor, so the same
            // extractor never runs twice.
            if (detected == null || detected == ext || !HasContentExtractor(detected))
                return (text, (string?)null);
            try { return (ExtractFromStream(stream, detected, token), (string?)detected); }
            catch (OperationCanceledException) { throw; }
            catch { return (string.Empty, (string?)detected); }
        }, token);
    }

    /// <summary>The real type of a file (or "arşiv||girdi") from its content, or null.</summary>
    public static string? DetectFileType(string path)
    {
        try
        {
            using var stream = OpenSource(path);
            return stream == null ? null : DetectFromStream(stream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An ISO image by its extension or, for a recovered extension (".file"), by its content.
    /// </summary>
    public static bool IsIsoImage(string path)
        => IsoImage.IsIsoPath(path) || (IsRecoveredExtension(Path.GetExtension(path)) && DetectFileType(path) == ".iso");

    #region Kaynak açma

    /// <summary>
    /// A seekable stream over a file, or over an archive entry ("a.zip||dir/b.pdf", nested
    /// entries add more "||" parts). Null when an entry is missing or too large.
    /// </summary>
    private static Stream? OpenSource(string path)
    {
        var parts = path.Split(EntrySeparator);
        // Sharing ReadWrite and Delete lets files that another program holds open, or is deleting,
        // still be read.
        Stream current = new FileStream(parts[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        string containerName = parts[0];
        for (int i = 1; i < parts.Length; i++)
        {
            Stream? next;
            // Each container is disposed as soon as its entry is copied into memory, even if
            // OpenEntry throws, so a nested path holds only one level open at a time.
            try { next = OpenEntry(current, containerName, parts[i]); }
            finally { current.Dispose(); }
            if (next == null) return null;
            current = next;
            // The entry key becomes the next container's name, so the ISO test at the next level
            // sees the entry's own extension.
            containerName = parts[i];
        }
        return current;
    }

    private static MemoryStream? OpenEntry(Stream container, string containerName, string key)
    {
        if (IsoImage.IsIsoPath(containerName)
            || (IsRecoveredExtension(Path.GetExtension(containerName)) && DetectFromStream(container) == ".iso"))
        {
            using var iso = new IsoImage(container, leaveOpen: true);
            return iso.OpenFile(key, MaxEntryBytes);
        }
        // The detection above may have read from the container.
        container.Position = 0;
        using var archive = ArchiveFactory.OpenArchive(container);
        // An exact-case match wins over a case-insensitive one when two keys differ only in case.
        var entry = archive.Entries.FirstOrDefault(e => !e.IsDirectory && string.Equals(e.Key, key, StringComparison.Ordinal))
                    ?? archive.Entries.FirstOrDefault(e => !e.IsDirectory && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        if (entry == null || entry.Size > MaxEntryBytes) return null;
        var ms = new MemoryStream();
        using (var es = entry.OpenEntryStream())
            es.CopyTo(ms);
        ms.Position = 0;
        return ms;
    }

    private static string ExtractFromStream(Stream stream, string ext, CancellationToken token)
    {
        // The stream may have been read by detection or an earlier extractor; every extractor
        // expects to start at byte 0.
        if (stream.CanSeek) stream.Position = 0;
        if (Extractors.TryGetValue(ext, out var extractor)) return Limit(extractor(stream, token));
        return PlainTextExtensions.Contains(ext) ? ReadText(stream) : string.Empty;
    }

    /// <summary>
    /// For example 10,000,001 characters are cut to 10,000,000.
    /// </summary>
    private static string Limit(string text) => text.Length <= MaxTextChars ? text : text[..MaxTextChars];

    #endregion

    #region Tür tespiti

    private static string? DetectFromStream(Stream stream)
    {
        stream.Position = 0;
        var head = new byte[64];
        int n = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        // Under 4 bytes only the text test applies: "abc" gives ".txt", an empty file gives null.
        if (n < 4) return n > 0 && LooksLikeText(head.AsSpan(0, n)) ? ".txt" : null;
        var h = head.AsSpan(0, n);

        if (StartsWith(h, "%PDF")) return ".pdf";
        if (h[0] == 'P' && h[1] == 'K' && h[2] == 3 && h[3] == 4) return DetectZip(stream);
        if (h.StartsWith(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 })) return DetectOle(stream);
        if (StartsWith(h, "Rar!")) return ".rar";
        if (h.StartsWith(new byte[] { (byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C })) return ".7z";
        if (h[0] == 0x1F && h[1] == 0x8B) return ".gz";
        if (StartsWith(h, "BZh")) return ".bz2";
        if (h.StartsWith(new byte[] { 0xFD, (byte)'7', (byte)'z', (byte)'X', (byte)'Z', 0 })) return ".xz";
        if (h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF) return ".jpg";
        if (h.StartsWith(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' })) return ".png";
        if (StartsWith(h, "GIF8")) return ".gif";
        if (StartsWith(h, "II*\0") || StartsWith(h, "MM\0*")) return ".tif";
        if (n >= 12 && StartsWith(h, "RIFF"))
        {
            var kind = Encoding.ASCII.GetString(head, 8, 4);
            if (kind == "WEBP") return ".webp";
            if (kind == "WAVE") return ".wav";
            if (kind == "AVI ") return ".avi";
        }
        // For these containers the brand follows "ftyp" at offset 4; an unrecognised brand is
        // taken as ".mp4".
        if (n >= 12 && Encoding.ASCII.GetString(head, 4, 4) == "ftyp")
        {
            var brand = Encoding.ASCII.GetString(head, 8, 4);
            if (brand.StartsWith("M4A")) return ".m4a";
            if (brand == "qt  ") return ".mov";
            if (brand is "heic" or "heix" or "mif1") return ".heic";
            return ".mp4";
        }
        if (StartsWith(h, "ID3") || (h[0] == 0xFF && (h[1] & 0xE6) == 0xE2)) return ".mp3";
        if (StartsWith(h, "OggS")) return ".ogg";
        if (StartsWith(h, "fLaC")) return ".flac";
        if (h.StartsWith(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }))
            return Encoding.ASCII.GetString(head, 0, n).Contains("webm") ? ".webm" : ".mkv";
        if (h.StartsWith(new byte[] { 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11 })) return ".wmv";
        if (StartsWith(h, "{\\rtf")) return ".rtf";
        // "BM" alone can also begin plain text, so bytes 6 to 9 must also be zero.
        if (StartsWith(h, "BM") && n >= 14 && h[6] == 0 && h[7] == 0 && h[8] == 0 && h[9] == 0) return ".bmp";
        // These signatures lie past the 64-byte head and are checked last; HasAt moves the stream
        // position.
        if (HasAt(stream, 257, "ustar")) return ".tar";
        if (HasAt(stream, 0x8001, "CD001")) return ".iso";

        // No signature: text types are told apart by their first lines.
        stream.Position = 0;
        var sample = new byte[8192];
        int m = stream.ReadAtLeast(sample, sample.Length, throwOnEndOfStream: false);
        if (!LooksLikeText(sample.AsSpan(0, m))) return null;
        // The BOM character and leading whitespace are trimmed so that the prefix tests see the
        // first markup or header.
        var start = Encoding.UTF8.GetString(sample, 0, m).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        if (start.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) || start.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
            return ".html";
        if (start.StartsWith("<?xml", StringComparison.Ordinal))
            return start.Contains("<html", StringComparison.OrdinalIgnoreCase) ? ".html" : ".xml";
        // A message must start with one of these headers and also carry a Subject line further on;
        // a file starting with "Date:" but without Subject stays ".txt".
        if (Regex.IsMatch(start, @"\A(Return-Path|Received|From|Message-ID|MIME-Version|Date|Subject):", RegexOptions.IgnoreCase)
            && start.Contains("\nSubject:", StringComparison.OrdinalIgnoreCase))
            return ".eml";
        return ".txt";
    }

    private static string DetectZip(Stream stream)
    {
        stream.Position = 0;
        try
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/').TrimStart('/')).ToList();
            bool Has(string name) => names.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (Has("word/document.xml")) return ".docx";
            if (Has("xl/workbook.xml")) return ".xlsx";
            if (Has("ppt/presentation.xml")) return ".pptx";
            var mimeEntry = zip.Entries.FirstOrDefault(e => e.FullName == "mimetype");
            if (mimeEntry != null)
            {
                using var reader = new StreamReader(mimeEntry.Open());
                var mime = reader.ReadToEnd().Trim();
                if (mime == "application/epub+zip") return ".epub";
                if (mime.EndsWith("opendocument.text")) return ".odt";
                if (mime.EndsWith("opendocument.spreadsheet")) return ".ods";
                if (mime.EndsWith("opendocument.presentation")) return ".odp";
            }
            // Office parts and the mimetype entry are checked first; a zip that matches nothing
            // stays ".zip".
            if (names.Any(x => x.StartsWith("UstYazi/", StringComparison.OrdinalIgnoreCase))) return ".eyp";
            // A zip with content.xml and at most 3 entries is treated as UDF.
            if (names.Count <= 3 && Has("content.xml")) return ".udf";
        }
        catch (InvalidDataException)
        {
        }
        // Only InvalidDataException is absorbed here; other errors reach the callers, which catch
        // them.
        return ".zip";
    }

    private static string? DetectOle(Stream stream)
    {
        stream.Position = 0;
        try
        {
            using var root = OpenMcdf.RootStorage.Open(stream, OpenMcdf.StorageModeFlags.LeaveOpen);
            var names = root.EnumerateEntries().Select(e => e.Name).ToList();
            if (names.Contains("WordDocument")) return ".doc";
            if (names.Contains("Workbook") || names.Contains("Book")) return ".xls";
            if (names.Contains("PowerPoint Document")) return ".ppt";
            if (names.Any(x => x.StartsWith("__substg1.0_", StringComparison.Ordinal))) return ".msg";
        }
        catch
        {
        }
        // Unlike DetectZip there is no container fallback: an unrecognised or unreadable OLE file
        // gives null.
        return null;
    }

    private static bool StartsWith(ReadOnlySpan<byte> data, string ascii)
    {
        if (data.Length < ascii.Length) return false;
        for (int i = 0; i < ascii.Length; i++)
            if (data[i] != ascii[i]) return false;
        return true;
    }

    private static bool HasAt(Stream stream, long offset, string ascii)
    {
        // The length test keeps the read from seeking past the end of short files.
        if (stream.Length < offset + ascii.Length) return false;
        stream.Position = offset;
        var buf = new byte[ascii.Length];
        return stream.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false) == buf.Length && StartsWith(buf, ascii);
    }

    /// <summary>Text has no NUL bytes and few control characters (UTF-16 with a BOM also counts).</summary>
    private static bool LooksLikeText(ReadOnlySpan<byte> data)
    {
        // A UTF-16 BOM is accepted before the NUL check, because UTF-16 text is full of zero
        // bytes.
        if (data.Length >= 2 && ((data[0] == 0xFF && data[1] == 0xFE) || (data[0] == 0xFE && data[1] == 0xFF))) return true;
        int control = 0;
        foreach (var b in data)
        {
            if (b == 0) return false;
            if (b < 0x20 && b != '\r' && b != '\n' && b != '\t' && b != '\f') control++;
        }
        // Under 5% control bytes counts as text: 100 bytes allow 4 and fail at 5. Math.Max keeps
        // an empty span counted as text.
        return control * 20 < Math.Max(1, data.Length);
    }

    #endregion

    #region Çıkarıcılar

    /// <summary>BOM when present, else strict UTF-8, else Turkish Windows code page 1254.</summary>
    private static string ReadText(Stream stream)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while (ms.Length < MaxTextChars * 2L && (n = stream.Read(buffer, 0, buffer.Length)) > 0) ms.Write(buffer, 0, n);
        // GetBuffer avoids a copy; its spare capacity is cut off by the length.
        var bytes = ms.GetBuffer().AsSpan(0, (int)ms.Length);
        if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) return Encoding.UTF8.GetString(bytes[3..]);
        if (bytes.StartsWith(new byte[] { 0xFF, 0xFE })) return Encoding.Unicode.GetString(bytes[2..]);
        if (bytes.StartsWith(new byte[] { 0xFE, 0xFF })) return Encoding.BigEndianUnicode.GetString(bytes[2..]);
        try
        {
            // Strict decoding throws on invalid UTF-8, so such files fall back to code page 1254
            // instead of being filled with replacement characters.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.GetEncoding(1254).GetString(bytes);
        }
    }

    private static string ReadPdf(Stream stream, CancellationToken token)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(stream);
        var sb = new StringBuilder();
        foreach (var page in document.GetPages())
        {
            token.ThrowIfCancellationRequested();
            // A form feed goes before every page but the first, so Split('\f') yields exactly one
            // element per page.
            if (page.Number > 1) sb.Append('\f');
            string text;
            // Page.Text is used only when the layout-based extractor throws.
            try { text = ContentOrderTextExtractor.GetText(page); }
            catch { text = page.Text; }
            sb.Append(text);
            // The loop stops once the limit is reached; Limit in ExtractFromStream trims the
            // overshoot.
            if (sb.Length >= MaxTextChars) break;
        }
        return sb.ToString();
    }

    private static string ReadExcelBinary(Stream stream, CancellationToken token)
    {
        // LeaveOpen keeps the stream usable for the detection fallback after this reader is
        // disposed.
        using var reader = ExcelReaderFactory.CreateReader(stream, new ExcelReaderConfiguration { LeaveOpen = true });
        var sb = new StringBuilder();
        do
        {
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // The invariant culture keeps numbers and dates independent of the user's
                    // culture.
                    var value = Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(value)) sb.Append(value).Append(' ');
                }
                sb.Append('\n');
                if (sb.Length >= MaxTextChars) return sb.ToString();
            }
        } while (reader.NextResult());
        return sb.ToString();
    }

    /// <summary>
    /// Word 97-2003 (.doc): the document's text through its piece table (the CLX in the table
    /// stream), each piece either 8-bit (code page 1252) or UTF-16. Encrypted files give nothing.
    /// </summary>
    private static string ReadWordBinary(Stream stream, CancellationToken token)
    {
        using var root = OpenMcdf.RootStorage.Open(stream, OpenMcdf.StorageModeFlags.LeaveOpen);
        var word = ReadAll(root.OpenStream("WordDocument"));
        ushort flags = BitConverter.ToUInt16(word, 0x0A);
        // This bit marks an encrypted document, which the summary says gives no text.
        if ((flags & 0x0100) != 0) return string.Empty;
        // fWhichTblStm chooses the table stream; fcClx/lcbClx point at the piece table in it.
        var table = ReadAll(root.OpenStream((flags & 0x0200) != 0 ? "1Table" : "0Table"));
        int fcClx = BitConverter.ToInt32(word, 0x01A2);
        int lcbClx = BitConverter.ToInt32(word, 0x01A6);
        // The end is clamped to the table stream so that a bad lcbClx cannot run past it.
        int pos = fcClx, end = Math.Min(table.Length, fcClx + lcbClx);
        // Property runs (0x01) come before the piece table (0x02).
        while (pos < end && table[pos] == 0x01) pos += 3 + BitConverter.ToInt16(table, pos + 1);
        // At least 5 bytes are needed here: the 0x02 marker and the 4-byte length of the piece
        // table.
        if (pos + 5 > end || table[pos] != 0x02) return string.Empty;
        int lcb = BitConverter.ToInt32(table, pos + 1);
        int plc = pos + 5;
        // The piece table holds n+1 four-byte character positions followed by n eight-byte
        // descriptors, so lcb = 12n + 4; for example lcb = 28 gives 2 pieces.
        int pieces = (lcb - 4) / 12;
        var cp1252 = Encoding.GetEncoding(1252);
        var sb = new StringBuilder();
        for (int i = 0; i < pieces && sb.Length < MaxTextChars; i++)
        {
            token.ThrowIfCancellationRequested();
            // Piece i's character count is the difference between consecutive character positions.
            int chars = BitConverter.ToInt32(table, plc + (i + 1) * 4) - BitConverter.ToInt32(table, plc + i * 4);
            // A descriptor starts after the (pieces + 1) character positions and is 8 bytes long;
            // its file offset is at byte 2 within it.
            uint fc = BitConverter.ToUInt32(table, plc + (pieces + 1) * 4 + i * 8 + 2);
            bool compressed = (fc & 0x40000000) != 0;
            // With this bit set the piece is 8-bit and the stored value is twice the byte offset;
            // for example fc = 0x40000800 gives offset 0x400 (1024).
            int offset = compressed ? (int)((fc & ~0x40000000u) / 2) : (int)fc;
            int bytes = compressed ? chars : chars * 2;
            // Pieces with a non-positive length or that fall outside the WordDocument stream are
            // skipped rather than failing the whole file.
            if (chars <= 0 || offset < 0 || offset + bytes > word.Length) continue;
            sb.Append(compressed ? cp1252.GetString(word, offset, bytes) : Encoding.Unicode.GetString(word, offset, bytes));
        }
        // Paragraph and cell marks become line breaks and tabs; field marks and other control
        // characters are dropped.
        var text = new StringBuilder(sb.Length);
        foreach (var c in sb.ToString())
        {
            if (c == '\r' || c == '\v') text.Append('\n');
            else if (c == '\a') text.Append('\t');
            else if (c >= ' ' || c is '\t' or '\f') text.Append(c);
        }
        return text.ToString();
    }

    private static byte[] ReadAll(Stream stream)
    {
        using (stream)
        {
            // The buffer is sized from Length; a short read leaves the rest zero.
            var data = new byte[stream.Length];
            stream.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);
            return data;
        }
    }

    /// <summary>OpenDocument: the text of content.xml, one line per paragraph or heading.</summary>
    private static string ReadOdf(Stream stream, CancellationToken token)
    {
        const string TextNs = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var entry = zip.GetEntry("content.xml");
        if (entry == null) return string.Empty;
        using var es = entry.Open();
        // DTDs are ignored rather than processed or rejected.
        using var xml = XmlReader.Create(es, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
        var sb = new StringBuilder();
        while (xml.Read() && sb.Length < MaxTextChars)
        {
            switch (xml.NodeType)
            {
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace:
                    sb.Append(xml.Value);
                    break;
                case XmlNodeType.Element when xml.NamespaceURI == TextNs:
                    // Each text:s, tab and line-break element becomes one space, tab or newline.
                    if (xml.LocalName == "s") sb.Append(' ');
                    else if (xml.LocalName == "tab") sb.Append('\t');
                    else if (xml.LocalName == "line-break") sb.Append('\n');
                    break;
                // A newline is added at the end of each paragraph or heading.
                case XmlNodeType.EndElement when xml.NamespaceURI == TextNs && xml.LocalName is "p" or "h":
                    sb.Append('\n');
                    break;
            }
        }
        return sb.ToString();
    }

    private static string ReadEpub(Stream stream, CancellationToken token)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var sb = new StringBuilder();
        foreach (var entry in zip.Entries
                     .Where(e => e.FullName.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase)
                                 || e.FullName.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                                 || e.FullName.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            using var es = entry.Open();
            sb.Append(StripHtml(ReadText(es))).Append('\n');
            if (sb.Length >= MaxTextChars) break;
        }
        return sb.ToString();
    }

    /// <summary>UYAP belgesi: content.xml içindeki content öğesi.</summary>
    private static string ReadUdf(Stream stream, CancellationToken token)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var entry = zip.GetEntry("content.xml");
        if (entry == null) return string.Empty;
        using var es = entry.Open();
        var doc = XDocument.Load(es);
        return doc.Root?.Element("content")?.Value ?? string.Empty;
    }

    /// <summary>e-Yazışma paketi: paketteki belgelerin (üst yazı, ekler, üst veri) metni.</summary>
    private static string ReadPackage(Stream stream, CancellationToken token)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var sb = new StringBuilder();
        foreach (var entry in zip.Entries.OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            var ext = Path.GetExtension(entry.Name).ToLowerInvariant();
            // Package relationship and content-type parts, types without an extractor and
            // oversized entries are skipped.
            if (entry.FullName.Contains("_rels/") || entry.Name == "[Content_Types].xml" || !HasContentExtractor(ext)
                || entry.Length > MaxEntryBytes)
                continue;
            using var ms = new MemoryStream();
            // ZIP entry streams cannot seek, and extractors need position 0 and detection, so the
            // entry is copied to memory first.
            using (var es = entry.Open()) es.CopyTo(ms);
            string text;
            // An entry goes through ExtractFromStream, so a package inside a package is read the
            // same way.
            try { text = ExtractFromStream(ms, ext, token); }
            catch (OperationCanceledException) { throw; }
            catch { continue; }
            if (string.IsNullOrWhiteSpace(text)) continue;
            // Documents are separated by a blank line.
            if (sb.Length > 0) sb.Append("\n\n");
            sb.Append(text);
            if (sb.Length >= MaxTextChars) break;
        }
        return sb.ToString();
    }

    /// <summary>MIME messages (.eml) and web archives (.mht): headers and body text.</summary>
    private static string ReadMime(Stream stream, CancellationToken token)
    {
        var message = MsgReader.Mime.Message.Load(stream);
        var sb = new StringBuilder();
        var headers = message.Headers;
        if (headers != null)
        {
            AppendLine(sb, headers.Subject);
            AppendLine(sb, headers.From?.ToString());
            AppendLine(sb, string.Join("; ", headers.To.Select(t => t.ToString())));
        }
        var body = message.TextBody?.GetBodyAsText();
        // The HTML body is used only when the plain body is empty or blank.
        if (string.IsNullOrWhiteSpace(body)) body = StripHtml(message.HtmlBody?.GetBodyAsText() ?? string.Empty);
        AppendLine(sb, body);
        return sb.ToString();
    }

    private static string ReadMsg(Stream stream, CancellationToken token)
    {
        using var message = new MsgReader.Outlook.Storage.Message(stream, FileAccess.Read, leaveStreamOpen: true);
        var sb = new StringBuilder();
        AppendLine(sb, message.Subject);
        AppendLine(sb, message.Sender?.DisplayName);
        AppendLine(sb, message.Sender?.Email);
        AppendLine(sb, message.GetEmailRecipients(MsgReader.Outlook.RecipientType.To, false, false));
        AppendLine(sb, message.GetEmailRecipients(MsgReader.Outlook.RecipientType.Cc, false, false));
        var body = message.BodyText;
        if (string.IsNullOrWhiteSpace(body)) body = StripHtml(message.BodyHtml ?? string.Empty);
        AppendLine(sb, body);
        return sb.ToString();
    }

    private static void AppendLine(StringBuilder sb, string? text)
    {
        if (!string.IsNullOrWhiteSpace(text)) sb.Append(text.Trim()).Append('\n');
    }

    /// <summary>
    /// Script and style blocks are removed whole before the generic tag pass; otherwise their
    /// contents would remain as text.
    /// </summary>
    private static readonly Regex HtmlSkipRegex = new(@"<(script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// Block ends become newlines before the remaining tags are replaced by spaces.
    /// </summary>
    private static readonly Regex HtmlBreakRegex = new(@"<(br|/p|/div|/tr|/li|/h[1-6]|/title)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HtmlTagRegex = new(@"<!--.*?-->|<[^>]*>", RegexOptions.Singleline | RegexOptions.Compiled);

    private static string StripHtml(string html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        var text = HtmlSkipRegex.Replace(html, " ");
        text = HtmlBreakRegex.Replace(text, "\n");
        text = HtmlTagRegex.Replace(text, " ");
        // Entities are decoded last so that a decoded "&lt;" is never taken for a tag.
        return WebUtility.HtmlDecode(text).Trim();
    }

    /// <summary>RTF to plain text: paragraphs, tabs, \'hh and \uN characters; destination groups skipped.</summary>
    private static string RtfToText(string rtf)
    {
        var skipWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "themedata", "colorschememapping",
            "datastore", "latentstyles", "listtable", "listoverridetable", "rsidtbl", "generator", "xmlnstbl",
        };
        var sb = new StringBuilder();
        var stack = new Stack<(bool Skip, int Uc)>();
        bool skip = false;
        int uc = 1, pendingSkip = 0;
        // Code page 1252 applies until \ansicpg names another.
        var encoding = Encoding.GetEncoding(1252);
        int i = 0;
        while (i < rtf.Length && sb.Length < MaxTextChars)
        {
            char c = rtf[i];
            if (c == '{') { stack.Push((skip, uc)); i++; continue; }
            // An unmatched '}' is ignored.
            if (c == '}') { if (stack.Count > 0) (skip, uc) = stack.Pop(); i++; continue; }
            // Raw line breaks in RTF source are not text.
            if (c == '\r' || c == '\n') { i++; continue; }
            if (c != '\\')
            {
                if (pendingSkip > 0) pendingSkip--;
                else if (!skip) sb.Append(c);
                i++;
                continue;
            }
            if (++i >= rtf.Length) break;
            c = rtf[i];
            if (!char.IsAsciiLetter(c))
            {
                i++;
                if (c == '\'' && i + 2 <= rtf.Length)
                {
                    var hex = rtf.Substring(i, 2);
                    i += 2;
                    if (pendingSkip > 0) { pendingSkip--; continue; }
                    if (!skip && byte.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var b))
                        sb.Append(encoding.GetString(new[] { b }));
                }
                else if (c == '*') skip = true;
                else if (c is '\\' or '{' or '}') { if (!skip) sb.Append(c); }
                else if (c == '~') { if (!skip) sb.Append(' '); }
                else if (c is '\r' or '\n') { if (!skip) sb.Append('\n'); }
                continue;
            }
            int start = i;
            while (i < rtf.Length && char.IsAsciiLetter(rtf[i])) i++;
            var word = rtf[start..i];
            int numStart = i;
            if (i < rtf.Length && rtf[i] == '-') i++;
            while (i < rtf.Length && char.IsAsciiDigit(rtf[i])) i++;
            // A missing or overflowing parameter gives null.
            int? param = i > numStart && int.TryParse(rtf.AsSpan(numStart, i - numStart), out var p) ? p : null;
            // One space after a control word is its delimiter, not text.
            if (i < rtf.Length && rtf[i] == ' ') i++;
            switch (word)
            {
                case "par" or "line" or "row" or "sect" or "page": if (!skip) sb.Append('\n'); break;
                case "tab" or "cell": if (!skip) sb.Append('\t'); break;
                case "uc": uc = param ?? 1; break;
                case "u" when param.HasValue:
                    if (!skip) sb.Append((char)(param.Value < 0 ? param.Value + 65536 : param.Value));
                    pendingSkip = uc;
                    break;
                case "ansicpg" when param.HasValue:
                    // An unknown code page keeps the current encoding.
                    try { encoding = Encoding.GetEncoding(param.Value); } catch { }
                    break;
                default:
                    // The skip applies until the enclosing group closes and restores the saved
                    // state.
                    if (skipWords.Contains(word)) skip = true;
                    break;
            }
        }
        return sb.ToString();
    }

    #endregion

    #region OCR sayfa yardımcıları (Windows)

    public static async Task<PdfDocument?> LoadPdfDocumentAsync(string path)
    {
        try
        {
            // StorageFile needs an absolute path.
            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            return await PdfDocument.LoadFromFileAsync(file);
        }
        catch
        {
            return null;
        }
    }

    public static int GetTiffPageCount(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the frame count is read; the stream is closed on return.
            var decoder = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
            return decoder.Frames.Count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Renders one page (0-based) at the given DPI as PNG bytes; null when the page does not exist.</summary>
    public static async Task<byte[]?> RenderPdfPageToPngAsync(PdfDocument document, int pageIndex, int dpi)
    {
        // An out-of-range page gives null rather than an exception.
        if (pageIndex < 0 || pageIndex >= document.PageCount) return null;
        using var page = document.GetPage((uint)pageIndex);
        // For example an 816-DIP-wide page at 150 DPI renders 1275 pixels wide; the size is at
        // least 1 pixel.
        var options = new PdfPageRenderOptions
        {
            // PDF page sizes are given in DIPs (1/96 inch).
            DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * dpi / 96.0)),
            DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * dpi / 96.0)),
        };
        using var output = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(output, options);
        using var ms = new MemoryStream();
        using (var read = output.AsStreamForRead())
        {
            // The stream is rewound after rendering so the whole PNG is copied.
            read.Position = 0;
            await read.CopyToAsync(ms).ConfigureAwait(false);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// One page (0-based) of an image file (TIFF frames for multi-page files) or of a PDF, as a
    /// frozen bitmap; null when there is no such page.
    /// </summary>
    public static async Task<BitmapSource?> LoadImageOrPdfPageAsync(string path, int pageIndex, int dpi, string ext)
    {
        if (string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var document = await LoadPdfDocumentAsync(path).ConfigureAwait(false);
            if (document == null) return null;
            try
            {
                var png = await RenderPdfPageToPngAsync(document, pageIndex, dpi).ConfigureAwait(false);
                return png == null ? null : DecodeFrame(new MemoryStream(png), 0);
            }
            finally
            {
                // The document is closed even when rendering throws.
                ClosePdfDocument(document);
            }
        }
        var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        return DecodeFrame(new MemoryStream(bytes), pageIndex);
    }

    private static BitmapSource? DecodeFrame(MemoryStream stream, int frameIndex)
    {
        using (stream)
        {
            // OnLoad decodes at once, so the frame stays usable after the stream is disposed.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            if (frameIndex < 0 || frameIndex >= decoder.Frames.Count) return null;
            BitmapSource frame = decoder.Frames[frameIndex];
            // A frozen bitmap can be used from other threads, such as the UI thread.
            if (frame.CanFreeze) frame.Freeze();
            return frame;
        }
    }

    /// <summary>
    /// Releases a document from <see cref="LoadPdfDocumentAsync"/> at once rather than at the next
    /// garbage collection, so the file is no longer held open; null is ignored.
    /// </summary>
    public static void ClosePdfDocument(PdfDocument? document)
    {
        // Disposing the native object releases the file handle immediately.
        if (document is WinRT.IWinRTObject winrt) winrt.NativeObject.Dispose();
    }

    #endregion
}
