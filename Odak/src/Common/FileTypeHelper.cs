namespace Odak.Common;

/// <summary>
/// Uzantı grupları: OCR/ASR'nin işleyebildiği türler ve dosya analizi kategorileri.
/// Uzantılar noktalı verilir (".pdf"); karşılaştırma büyük/küçük harf duyarsızdır.
/// </summary>
public static class FileTypeHelper
{
    /// <summary>OCR'ın okuyabildiği türler (PDF, TIFF ve görseller).</summary>
    public static IReadOnlyList<string> OcrSupportedExtensions { get; } = new[]
    {
        ".pdf", ".tif", ".tiff", ".jpg", ".jpeg", ".jfif", ".png", ".webp"
    };

    /// <summary>
    /// Transcribable audio only. AudioExtensions below is wider, e.g. ".mid" is audio but not in
    /// this list.
    /// </summary>
    private static readonly string[] AudioList =
    {
        ".mp3", ".wav", ".m4a", ".flac", ".ogg", ".aac", ".opus", ".wma"
    };

    /// <summary>
    /// Narrower than VideoExtensions: ".flv" is a video but is not transcribed.
    /// </summary>
    private static readonly string[] AsrVideoList =
    {
        ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".webm", ".m4v"
    };

    /// <summary>Konuşmadan metne çevrilebilen ses ve video türleri.</summary>
    public static IReadOnlyList<string> AsrSupportedExtensions { get; } = AudioList.Concat(AsrVideoList).ToArray();

    /// <summary>
    /// The category sets overlap with the OCR and ASR lists: ".pdf" is a document and also
    /// OCR-readable.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".mov", ".avi", ".webm", ".wmv", ".flv", ".m4v", ".3gp", ".f4v", ".mpg", ".mpeg",
        ".mts", ".m2ts", ".3g2", ".vob", ".ogv", ".asf", ".divx"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tiff", ".tif", ".webp", ".svg", ".ico", ".heic"
    };

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".m4a", ".flac", ".ogg", ".aac", ".opus", ".wma", ".mid", ".aiff", ".aif", ".amr",
        ".mka", ".ac3", ".m4b", ".wv"
    };

    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".rtf", ".odt", ".txt", ".md", ".csv", ".xls", ".xlsx", ".ods",
        ".ppt", ".pptx", ".odp", ".epub", ".udf", ".eyp"
    };

    /// <summary>
    /// Null gives false. The extension needs its dot, so "mp4" is not a video.
    /// </summary>
    public static bool IsVideoExtension(string? extension) => extension != null && VideoExtensions.Contains(extension);

    public static bool IsImageExtension(string? extension) => extension != null && ImageExtensions.Contains(extension);

    public static bool IsAudioExtension(string? extension) => extension != null && AudioExtensions.Contains(extension);

    public static bool IsDocumentExtension(string? extension) => extension != null && DocumentExtensions.Contains(extension);
}
