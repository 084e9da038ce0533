/*
 * Supplies the fixed vocabulary and compiled patterns for rewriting free-text Turkish or English
 * search requests into field-scoped terms: field names, trigger words, and date, size, path and
 * quoted-phrase patterns. It also holds helpers that classify single tokens. TryGetExtensions
 * turns a token into file extensions. It checks an explicit ".ext" literal first, then the Turkish
 * map with the raw token and its stems, then English singular forms. TryLookupExt rejects an
 * ambiguous key unless the next token passes IsFileNoun. IsNoiseWord joins stop words, file-noun
 * noise and verb noise, and Fold supplies the Turkish-to-ASCII letter folding most checks share.
 * The two thread-static fields keep date state separate on each thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Odak.Search;

public static partial class SearchQueryRewriter
{
    /// <summary>
    /// Field names gathered into KnownFields. That set compares ignoring case, so "FileName" and
    /// "filename" count as the same field.
    /// </summary>
    private const string FldFileName = "filename";
    private const string FldContent = "content_index";
    private const string FldPath = "path";
    private const string FldExtension = "extension";
    private const string FldDate = "modified_date";
    private const string FldSize = "size";

    /// <summary>
    /// Ordinal and case-sensitive. ExtensionLabel uses it to match keys against CategoryLabels, so
    /// a key must match the dotted lowercase spelling exactly.
    /// </summary>
    private static readonly StringComparer KeyCmp = StringComparer.Ordinal;
    private static readonly HashSet<string> KnownFields = new(StringComparer.OrdinalIgnoreCase)
    {
        FldFileName, FldContent, FldPath, FldExtension, FldDate, FldSize
    };

    /// <summary>
    /// Turkish culture object. Fold does not use it and applies its own fixed letter mapping
    /// instead.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// TryGetExtensions cuts a token at the first of either quote mark, so "pdf'leri" and
    /// "pdf’leri" both reduce to "pdf".
    /// </summary>
    private static readonly char[] AposChars = new[] { '\'', '’' };
    private const string SpecialChars = "+-&|!(){}[]^\"~*?:\\/";
    private const int MinPlausibleYear = 1900;
    private const int MaxPlausibleYear = 2100;
    /// <summary>
    /// 36500 days is 100 × 365, a cap in days for relative spans.
    /// </summary>
    private const int MaxRelativeDays = 36500;
    private static readonly Dictionary<string, int> TrUnits = null!;
    private static readonly Dictionary<string, int> TrTens = null!;
    private static readonly Dictionary<string, long> TrScales = null!;

    /// <summary>
    /// Dotted and ASCII spellings are listed separately because lookup is ordinal. Both "şubat" and
    /// "subat" map to 2, so a key passed through Fold still finds its month.
    /// </summary>
    private static readonly Dictionary<string, int> Months = new(StringComparer.Ordinal)
    {
        ["ocak"] = 1, ["şubat"] = 2, ["subat"] = 2, ["mart"] = 3, ["nisan"] = 4,
        ["mayıs"] = 5, ["mayis"] = 5, ["haziran"] = 6, ["temmuz"] = 7,
        ["ağustos"] = 8, ["agustos"] = 8, ["eylül"] = 9, ["eylul"] = 9,
        ["ekim"] = 10, ["kasım"] = 11, ["kasim"] = 11, ["aralık"] = 12, ["aralik"] = 12
    };

    /// <summary>
    /// Three-letter abbreviations plus "sept" sit beside the full names. "may" has no separate
    /// short form because the full name already has three letters.
    /// </summary>
    private static readonly Dictionary<string, int> EnMonths = new(StringComparer.Ordinal)
    {
        ["january"] = 1, ["february"] = 2, ["march"] = 3, ["april"] = 4, ["may"] = 5, ["june"] = 6,
        ["july"] = 7, ["august"] = 8, ["september"] = 9, ["october"] = 10, ["november"] = 11, ["december"] = 12,
        ["jan"] = 1, ["feb"] = 2, ["mar"] = 3, ["apr"] = 4, ["jun"] = 6, ["jul"] = 7,
        ["aug"] = 8, ["sep"] = 9, ["sept"] = 9, ["oct"] = 10, ["nov"] = 11, ["dec"] = 12
    };

    /// <summary>
    /// "a" and "an" count as 1, so "a week" means one week. Multiword keys such as "a couple of"
    /// can only match a lookup string that keeps its spaces.
    /// </summary>
    private static readonly Dictionary<string, int> EnNumberWords = new(StringComparer.Ordinal)
    {
        ["a"] = 1, ["an"] = 1, ["one"] = 1, ["two"] = 2, ["couple"] = 2, ["three"] = 3, ["a couple"] = 2, ["a couple of"] = 2,
        ["four"] = 4, ["five"] = 5, ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9,
        ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["fifteen"] = 15, ["twenty"] = 20, ["thirty"] = 30
    };

    private static readonly Dictionary<string, string[]> ExtensionMap = null!;
    private static readonly Dictionary<string, string[]> EnExtensionMap = null!;

    private static readonly HashSet<string> AmbiguousExtKeys = null!;
    private static readonly HashSet<string> EnAmbiguousExtKeys = null!;

    /// <summary>
    /// IsFileNoun folds both sides and tests StartsWith, so any inflected or longer form counts.
    /// "Dosyası" folds to "dosyasi" and matches "dosya", and "documentation" matches "document".
    /// </summary>
    private static readonly string[] FileNounPrefixes = new[]
    {
        "belge", "doküman", "dokuman", "dökümanlar", "dosya", "evrak",
        "file", "document", "record",
        "dosyası", "dosyasi", "dosyaları", "dosyalari", "fotoğraf", "fotograf",
        "fotoğrafl", "fotografl", "picture", "photo", "image",
    };

    /// <summary>
    /// Each row gives the extension keys with leading dots and a display label per language.
    /// ExtensionLabel scans the rows in this order, and DocumentExtensions reads rows 0 and 1 by
    /// index.
    /// </summary>
    private static readonly (string[] Keys, string TrCategory, string EnCategory)[] CategoryLabels =
    {
        (new[] { ".doc", ".docx", ".docm", ".rtf", ".odt" }, "Word", "Word"),
        (new[] { ".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".ppsm", ".pot", ".potx", ".potm" }, "PowerPoint", "PowerPoint"),
        (new[] { ".dwg", ".dxf", ".dwt" }, "AutoCAD", "AutoCAD"),
        (new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp" }, "Bilder", "Images"),
        (new[] { ".raw", ".nef", ".cr2", ".arw", ".dng", ".orf", ".rw2" }, "RAW-Bilder", "RAW images"),
        (new[] { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v" }, "Videos", "Videos")
    };

    /// <summary>
    /// Static initializers run in textual order, so CategoryLabels must stay above this line.
    /// Moving the Word or PowerPoint rows away from indexes 0 and 1 changes which extensions this
    /// set contains.
    /// </summary>
    private static readonly string[] DocumentExtensions =
        CategoryLabels[0].Keys.Concat(CategoryLabels[1].Keys).ToArray();

    /// <summary>
    /// Words that follow a name and mark it, as in "rapor adlı". The three "içindeki" forms are
    /// also here, but PostNegationField maps those to the content field rather than the file-name
    /// field.
    /// </summary>
    private static readonly HashSet<string> FilenamePostTriggers = new(StringComparer.Ordinal)
    {
        "adlı", "adli", "adında", "adinda", "adıyla", "adiyla", "namına", "namina",
        "isimli", "isimlisi", "adlısı", "adlisi",
        "içindeki", "içerisindeki", "icindeki"
    };

    /// <summary>
    /// Words that come before the name they introduce.
    /// </summary>
    private static readonly HashSet<string> FilenamePreTriggers = new(StringComparer.Ordinal)
    {
        "ismi", "adı", "adi"
    };

    /// <summary>
    /// "dair" appears in both the pre and post content sets, and "geçen" also sits in
    /// SimilarityTriggers.
    /// </summary>
    private static readonly HashSet<string> ContentPreTriggers = new(StringComparer.Ordinal)
    {
        "içerik", "icerik", "içeriğinde", "içeriginde", "geçen", "gecen", "geçiyor", "gecıyor",
        "gecyor", "işlenmiş", "islenmis", "bahseden", "anlatan", "bulunan", "ifade", "yazan",
        "dair"
    };

    private static readonly HashSet<string> ContentPostTriggers = new(StringComparer.Ordinal)
    {
        "içeriğinde", "iceriginde", "icinde", "içinde", "dair"
    };

    /// <summary>
    /// Pre and post path markers. The post words are locative forms such as "dizininde", which
    /// follow the folder name.
    /// </summary>
    private static readonly HashSet<string> PathPreTriggers = new(StringComparer.Ordinal)
    {
        "yol", "dizin", "dizini"
    };

    private static readonly HashSet<string> PathPostTriggers = new(StringComparer.Ordinal)
    {
        "konumunda", "dizininde", "dizinde", "altındaki", "altindaki"
    };

    /// <summary>
    /// The bare "-" entry lets a lone hyphen token count as negation alongside the Turkish words.
    /// </summary>
    private static readonly HashSet<string> NegationTriggers = new(StringComparer.Ordinal)
    {
        "değil", "degil", "olmayan", "olmasın", "olmasin", "haricinde",
        "-"
    };

    /// <summary>
    /// Its keys are the same fifteen words as FilenamePostTriggers. The first twelve resolve to the
    /// file-name field and the last three to the content field, so both sets must be edited
    /// together.
    /// </summary>
    private static readonly Dictionary<string, string> PostNegationField = new(StringComparer.Ordinal)
    {
        ["adlı"] = FldFileName, ["adli"] = FldFileName, ["adında"] = FldFileName,
        ["adinda"] = FldFileName, ["adıyla"] = FldFileName, ["adiyla"] = FldFileName,
        ["namına"] = FldFileName, ["namina"] = FldFileName,
        ["isimli"] = FldFileName, ["isimlisi"] = FldFileName, ["adlısı"] = FldFileName,
        ["adlisi"] = FldFileName,
        ["içindeki"] = FldContent, ["içerisindeki"] = FldContent, ["icindeki"] = FldContent
    };

    private static readonly HashSet<string> SimilarityTriggers = new(StringComparer.Ordinal)
    {
        "geçen", "gecen", "benzer", "ilgili", "ilişkili", "iliskili"
    };

    /// <summary>
    /// PrefixTriggers and SuffixTriggers hold the same five words.
    /// </summary>
    private static readonly HashSet<string> PrefixTriggers = new(StringComparer.Ordinal)
    {
        "kelimesi", "sözcüğü", "sozcugu", "adı", "adi"
    };

    private static readonly HashSet<string> SuffixTriggers = new(StringComparer.Ordinal)
    {
        "kelimesi", "sözcüğü", "sozcugu", "adı", "adi"
    };

    private static readonly HashSet<string> ExactTriggers = new(StringComparer.Ordinal)
    {
        "tam", "kesin", "aynısı", "aynisi", "birebir"
    };

    /// <summary>
    /// "benzer" is both a fuzzy trigger and a similarity trigger.
    /// </summary>
    private static readonly HashSet<string> FuzzyTriggers = new(StringComparer.Ordinal)
    {
        "yakın", "yakin", "benzer", "bulanık", "bulanik"
    };

    /// <summary>
    /// Multiword entries such as "talks about" can match only a lookup key that itself contains the
    /// space.
    /// </summary>
    private static readonly HashSet<string> EnContentPreTriggers = new(StringComparer.Ordinal)
    {
        "content", "containing", "containt", "contains", "about", "regarding", "mentioning",
        "concerning", "mentions", "talking", "discusses", "about which", "that discusses",
        "talks about", "on the topic of"
    };

    private static readonly HashSet<string> EnFilenamePreTriggers = new(StringComparer.Ordinal)
    {
        "named", "called", "titled", "entitled", "name", "title", "filename"
    };

    private static readonly HashSet<string> EnFolderWords = new(StringComparer.Ordinal)
    {
        "folder", "directory", "subfolder", "subdirectory", "path"
    };

    /// <summary>
    /// English negation words that come before the negated term, unlike the Turkish words that
    /// follow it.
    /// </summary>
    private static readonly HashSet<string> EnPreNegationTriggers = new(StringComparer.Ordinal)
    {
        "excluding", "not", "without"
    };

    private static readonly HashSet<string> EnSimilarityPreTriggers = new(StringComparer.Ordinal)
    {
        "similar", "related", "resembling", "alike"
    };

    private static readonly HashSet<string> EnPrefixPreTriggers = new(StringComparer.Ordinal)
    {
        "starting", "prefix", "prefixed", "prefixing", "prepended", "preceded", "preceding", "precedes", "starts"
    };

    private static readonly HashSet<string> EnSuffixPreTriggers = new(StringComparer.Ordinal)
    {
        "ending", "suffix", "suffixed", "suffixing", "ends"
    };

    private static readonly HashSet<string> EnExactTriggers = new(StringComparer.Ordinal)
    {
        "exactly", "precise", "precisely", "specific", "specifically"
    };

    private static readonly HashSet<string> EnFillers = new(StringComparer.Ordinal)
    {
        "enough", "approximately"
    };

    /// <summary>
    /// Ordinal sets, so a capitalised "The" is not a member.
    /// </summary>
    private static readonly HashSet<string> EnStopWords = new(StringComparer.Ordinal)
    {
        "a", "an", "the", "of", "are", "there", "or"
    };

    private static readonly HashSet<string> EnLanguageHints = new(StringComparer.Ordinal)
    {
        "and", "or", "not", "the", "a", "an", "of", "with", "containing", "mentioning",
        "about", "named", "called", "titled", "description", "description_language",
        "rating", "last_commit", "last_update", "last_edited", "last_visited",
        "last_update_started", "last_exalead_crawl"
    };

    /// <summary>
    /// English prepositions that come before a folder name. FolderContextAfter holds Turkish and
    /// English words that follow one.
    /// </summary>
    private static readonly HashSet<string> EnFolderContextBefore = new(StringComparer.Ordinal)
    {
        "in", "within", "inside", "from", "under", "at"
    };

    private static readonly HashSet<string> FolderContextAfter = new(StringComparer.Ordinal)
    {
        "içinde", "iceride", "içerideki", "icerideki", "altındaki", "altindaki",
        "folder", "directory", "subfolder", "subdirectory", "dizini", "klasörü", "klasoru"
    };

    /// <summary>
    /// IsNoiseWord tests this set against the raw token, not the folded one, so "Bu" or "için"
    /// spelled "icin" only match where that exact form is listed.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "bu", "şu", "su", "o", "bir", "ve", "de", "da", "ta", "te", "mi", "mı", "mu", "mü",
        "ile", "veya", "ya", "için", "icin", "gibi", "hangi", "neler", "nelerdir", "biriktirdiğim",
        "olab", "olsun", "yapt", "falan", "filan", "kombinasyonu",
        "bul", "bulsun"
    };

    private static readonly string[] ExtraStopWords = new[]
    {
        "bilecek", "bilse", "bileyim"
    };

    private static readonly HashSet<string> ContainsNoise = new(StringComparer.Ordinal)
    {
        "content", "contains", "path", "filename", "extension", "datecreated", "datemodified",
        "folder", "memory", "cpu", "now", "today", "yesterday", "c", "previous", "page",
        "api", "milli", "take", "skip"
    };

    /// <summary>
    /// IsFileNounNoise needs a token to start with one of these roots and end in a tail that
    /// FileNounTailRegex accepts. This is stricter than the prefix test in IsFileNoun.
    /// </summary>
    private static readonly string[] FileNounRoots = new[]
    {
        "belge", "doküman", "dokuman", "dosya", "evrak",
        "file", "document", "record",
        "fotoğraf", "fotograf", "picture", "photo", "image",
    };

    /// <summary>
    /// The tail is any run of plural or possessive pieces, and an empty tail matches too. Example:
    /// "dosyalarimiz" leaves "larimiz", which splits as "lar" plus "imiz" and matches. Tails come
    /// from folded text, so only dotted "i" forms are needed.
    /// </summary>
    private static readonly Regex FileNounTailRegex = new(
        @"^(?:l?ar|ler|i(n|m|miz|niz|leri)?)*$", RegexOptions.Compiled);

    /// <summary>
    /// Anchored only at the start, so a match covers a prefix of the token, not the whole token.
    /// IsVerbNoise applies it to folded text and then checks the matched part and the token length.
    /// </summary>
    private static readonly Regex VerbNoiseRegex = new(
        "^(?:" +
        "kullan(?:l?(?:[iı]yor|aca[gğk]))?(?:ir(?:l?(?:[iı]yor|aca[gğk]))?)?" +
        "|getir(?:[iı]l(?:iyor|i[ıi]yor)|il(?:meli|m[iı][sş]|cek|ecek|di|se))?" +
        "|al[iı]nan|al[iı]n[iı][sş]|al[iı]nm[iı][sş]" +
        "|kullan[iı]lan|kullan[iı]lm[iı][sş]" +
        "|ayarland[iı]|ayarlan[iı]r|ayarlan[iı]yor(?:du)?|ayarlan[iı]lm[iı][sş]" +
        "|do[gğ]rulanm[iı][sş]|do[gğ]rulaniyor" +
        "|kullaniyor|getirildi[yi][oö]r?|kullan[iı]l[iı]yor|getirili?yor" +
        ")",
        RegexOptions.Compiled);

    /// <summary>
    /// Exact formats with day first and dots, or ISO year first, each with or without a time part.
    /// </summary>
    private static readonly string[] DirectFormats = new[]
    {
        "yyyy-MM-dd",
        "d.M.yyyy", "dd.MM.yyyy", "d.M.yyyy HH:mm", "dd.MM.yyyy HH:mm",
        "d.M.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm:ss",
        "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss"
    };

    private static readonly Regex PhraseRegex = null!;
    private static readonly Regex ExplicitRangeRegex = null!;
    private static readonly Regex ExplicitDateRegex = null!;
    private static readonly Regex BeforeYearRegex = null!;
    private static readonly Regex AfterYearRegex = null!;
    private static readonly Regex YearOnlyRegex = null!;
    private static readonly Regex YearLocativeRegex = null!;
    private static readonly Regex YearRangeRegex = null!;
    private static readonly Regex MonthYearRegex = null!;

    private const string NumWords = "bir|iki|üç|uç|uc|dört|dort|beş|bes|altı|alti|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|kirk|elli|altmış|altmis|yetmiş|yetmis|seksen|doksan|yüz|yuz|bin";
    /// <summary>
    /// Accepts digits, "birkaç" in its spellings, or a run of Turkish number words separated by
    /// spaces, such as "iki yüz".
    /// </summary>
    private const string NumPattern = @"(\d+|birkaç|birkac|bir\s+kaç|bir\s+kac|(?:" + NumWords + @")(?:\s+(?:" + NumWords + @"))*)";
    private const string UnitPattern = "(gün|gun|hafta|ay|yıl|yil|sene)";
    /// <summary>
    /// An optional suffix glued to the unit with no space, so "günlük" and "haftadır" still read as
    /// "gün" and "hafta".
    /// </summary>
    private const string UnitSuffix = "(?:lık|lik|luk|lük|dır|dir|dur|dür|tır|tir|tur|tür|ın|in|un|ün|nın|nin|nun|nün|ı|i|u|ü|da|de|ta|te|dan|den|tan|ten|daki|deki|taki|teki|dır|dir|ki|lar|ler|ları|leri)?";
    private const string MonthPattern = "ocak|şubat|subat|mart|nisan|mayıs|mayis|haziran|temmuz|ağustos|agustos|eylül|eylul|ekim|kasım|kasim|aralık|aralik";
    /// <summary>
    /// The trailing \w* lets inflected forms such as "önceki" and "sonrasında" match.
    /// </summary>
    private const string RelationPattern = @"(önce\w*|once\w*|sonra\w*|beri|itibaren|bu\s+yana|kadar)";

    /// <summary>
    /// Digits only, with a hyphen, en dash or em dash between them, as in "3-5 gün".
    /// </summary>
    private static readonly Regex CountRangeRegex = new(
        @"^(\d+)\s*[-–—]\s*(\d+)\s+" + UnitPattern + UnitSuffix + @"$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The outer group wraps NumPattern's own group, so captures number 1 (whole number), 2 (inner
    /// number), 3 (unit), 4 and 5 (relation). Code that reads these groups depends on this nesting.
    /// The unit is optional, so "iki hafta önce" and "üç önce" both match.
    /// </summary>
    private static readonly Regex AgoRegex = new(
        @"^(" + NumPattern + @")(?:\s+" + UnitPattern + @")?" + UnitSuffix +
        @"\s+(" + RelationPattern + @")$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex HourRegex = new(
        @"^(" + NumPattern + @")\s+saat" + UnitSuffix +
        @"\s+(" + RelationPattern + @")$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Future form only: the relation must be "sonra…" or "kadar".
    /// </summary>
    private static readonly Regex FutureRegex = new(
        @"^(" + NumPattern + @")(?:\s+" + UnitPattern + @")?" + UnitSuffix +
        @"\s+(sonra\w*|kadar)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Number, optional unit, optional relation word, then a word beginning "içind" or "icind"
    /// followed by an optional UnitSuffix ending.
    /// </summary>
    private static readonly Regex WithinRegex = new(
        @"^(" + NumPattern + @")(?:\s+" + UnitPattern + @")?(?:\s+(?:" +
        RelationPattern + @"\s+)?(?:içind|icind)" + UnitSuffix + @")$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Two ISO dates joined by a dash, a suffix such as "'dan", or "itibaren", with optional spaces
    /// between. It has no IgnoreCase option.
    /// </summary>
    private static readonly Regex IsoRangeRegex = new(
        @"^(\d{4}-\d{2}-\d{2})\s*(?:-|–|—|'dan|'den|'ye|'ya|da|de|ta|te|itibaren)?\s*(\d{4}-\d{2}-\d{2})$",
        RegexOptions.Compiled);

    private static readonly Regex DateRelativeRegex = new(
        @"^(" + NumPattern + @")(?:\s+" + UnitPattern + @")" + UnitSuffix + @"\s+" + RelationPattern + "$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Unlike DateRelativeRegex, the unit is optional here. "2020 öncesi" matches, because
    /// "önce\w*" also takes "si".
    /// </summary>
    private static readonly Regex YearRelativeRegex = new(
        @"^(" + NumPattern + @")(?:\s+(?:" + UnitPattern + @")" + UnitSuffix + @")?\s+" + RelationPattern + "$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The first word is a count or a word such as "bu" or "geçen", so "geçen ocak" and "bu mart"
    /// match.
    /// </summary>
    private static readonly Regex DayMonthRelativeRegex = new(
        @"^(" + NumPattern + @"|bu|önceki|onceki|geçen|gecen|gelecek)\s+(?:(?:" + UnitPattern + @")" + UnitSuffix + @"\s+)?(" + MonthPattern + @")" + UnitSuffix + "$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Two months joined by "'dan", "'den" or a dash. Each month may carry a 2–4 digit year, with
    /// one more optional year at the end, as in "ocak'dan mart 2023".
    /// </summary>
    private static readonly Regex MonthRangeRegex = new(
        @"^(" + MonthPattern + @")(?:\s+(\d{2,4}))?\s*(?:'dan|'den|-|–|—)\s*(" + MonthPattern + @")(?:\s+(\d{2,4}))?(?:\s+(\d{2,4}))?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex MonthRelativeRegex = new(
        @"^(" + NumPattern + @")\s+(?:" + UnitPattern + @")" + UnitSuffix + @"\s+(" + MonthPattern + @")" + UnitSuffix + "$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The period word must be followed directly by the literal "ın", as in "yılın başı" or "ayın
    /// sonu".
    /// </summary>
    private static readonly Regex PeriodStartRegex = new(
        @"^(yıl|yil|ay|hafta|gün|gun)ın\s+(başı|basi|sonu|başından|baslangicindan|sonundan)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Day of 1–2 digits, optionally "'i" or "'nin", then a month with an optional suffix and an
    /// optional 2–4 digit year, such as "5 ocak 2024".
    /// </summary>
    private static readonly Regex DayMonthRegex = new(
        @"^(\d{1,2})(?:'(?:i|nin)?)?\s*(" + MonthPattern + @")" + UnitSuffix +
        @"(?:\s+(\d{2,4}))?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex MonthOnlyRegex = new(
        @"^(" + MonthPattern + @")" + UnitSuffix + @"(?:\s+(\d{2,4}))?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Month and day may have one digit, so "2024-3" and "2024-3-7" both match.
    /// </summary>
    private static readonly Regex IsoDateRegex = new(
        @"^(\d{4})-(\d{1,2})(?:-(\d{1,2}))?$",
        RegexOptions.Compiled);

    private static readonly Regex VagueRecentRegex = new(
        @"^(çok\s+)?(son|yakınlarda|yakin|geçen|gecen|bu|sonraki|gelecek)(\s+zamanlarda)?(\s+(çalıştı|calisti|açtı|acti|baktı|bakti|değişti|degisti|yazdı|yazdi|gördü|gordu|düzenledi|duzenledi))?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Count and unit followed by "önce", "evvel", "eski" and similar, as in "iki ay öncesi".
    /// </summary>
    private static readonly Regex VagueOldRegex = new(
        @"^(" + NumPattern + @")\s+(ayı|ayi|haftayı|haftayi|yılı|yili|günü|gunu|seneyi|ayda|haftada|yılda|yilda|günde|gunde|gün|hafta|ay|yıl|yil|sene)\s*(öncesi|oncesi|önce|once|evvel|eski)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex PeriodRegex = new(
        @"^(bu|önceki|onceki|geçen|gecen|gelecek)\s+(hafta|ay|yıl|yil|sene)" + UnitSuffix + "$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex DayRegex = new(
        @"^(bugün|bugun|dün|dun|yarın|yarin|bugünkü|bugunku|dünkü|dunku|yarınki|yarinki)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex DayNameRegex = new(
        @"^(pazar|pazartesi|salı|sali|çarşamba|carsamba|perşembe|persembe|cuma|cumartesi)" + UnitSuffix + "$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex YesterdayTodayRegex = new(
        @"^(bugün|bugun|dün|dun)\s+(sabah|öğle|öğlen|ogle|ogleden|süemmeyden|akşam|aksam)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Quarter 1–4 with an ordinal mark, then whitespace and "çeyrek", plus an optional four-digit
    /// year, as in "3. çeyrek 2024".
    /// </summary>
    private static readonly Regex QuarterRegex = new(
        @"^([1-4])\s*(?:\.|inci|nci|uncu|üncü|ıncı|ünci|unci)\s+çeyrek(?:\s+(\d{4}))?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // English relational temporal patterns.
    private const string EnNumPattern = @"(\d+|a\s+couple\s+of|a\s+couple|couple\s+of|couple|a\s+few|few|several|an?|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|fifteen|twenty|thirty)";
    /// <summary>
    /// This is itself a capturing group, so each pattern that embeds it gains one more group index.
    /// </summary>
    private const string EnUnitPattern = @"(day|week|month|year)s?";
    private const string EnMonthPattern = @"january|february|march|april|may|june|july|august|september|october|november|december|jan|feb|mar|apr|jun|jul|aug|sept|sep|oct|nov|dec";

    /// <summary>
    /// Singular units only. EnThisPeriodRegex uses EnUnitPattern and also accepts plurals such as
    /// "last weeks".
    /// </summary>
    private static readonly Regex EnLastPeriodRegex = new(
        @"^(last|this|next)\s+(day|week|month|year)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Example: "a couple of weeks ago" matches, with the count phrase in the number group and
    /// "week" in the unit group.
    /// </summary>
    private static readonly Regex EnAgoRegex = new(
        @"^(" + EnNumPattern + @")\s+" + EnUnitPattern + @"\s+ago$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnThisPeriodRegex = new(
        @"^(this|last|next)\s+(" + EnUnitPattern + @")$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnDayRegex = new(
        @"^(today|yesterday)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnDayNameRegex = new(
        @"^(monday|tuesday|wednesday|thursday|friday|saturday|sunday)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Exactly two four-digit years.
    /// </summary>
    private static readonly Regex EnBetweenYearsRegex = new(
        @"^between\s+(\d{4})\s+and\s+(\d{4})$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnRelativeDateRegex = new(
        @"^(" + EnNumPattern + @")\s+" + EnUnitPattern + @"\s+(before|after)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnRelativeYearRegex = new(
        @"^(" + EnNumPattern + @")\s+(year)s?\s+(before)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// A four-digit year, with or without a leading "in".
    /// </summary>
    private static readonly Regex EnInYearRegex = new(
        @"^(?:in\s+)?(\d{4})$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Day before month, as in "5 jan 2024". The year may have 2–4 digits.
    /// </summary>
    private static readonly Regex EnDayMonthRegex = new(
        @"^(\d{1,2})\s+(" + EnMonthPattern + @")(?:\s+(\d{2,4}))?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnMonthYearRegex = new(
        @"^(" + EnMonthPattern + @")\s+(\d{4})$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnMonthOnlyRegex = new(
        @"^(" + EnMonthPattern + @")$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnRecentRegex = new(
        @"^(recent|recently|latest|newest)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnOldRegex = new(
        @"^(old|oldest)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Not anchored. It finds a drive path such as "C:\…" or a path starting with "\\", "/" or "~/"
    /// that ends in one of the listed document extensions. The lazy body stops at the first such
    /// extension and cannot cross a quote mark.
    /// </summary>
    private static readonly Regex FullPathRegex = new(
        @"(?:[A-Za-z]:(?:\\|/)[^'""]*?\.(docx?|xlsx?|pptx?|pdf))|(?:(?:\\\\|/|~/)[^'""]*?\.(docx?|xlsx?|pptx?|pdf))",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The whole token must be a bare drive root such as "D:\" or "c:/".
    /// </summary>
    private static readonly Regex DriveRegex = new(
        @"^[A-Za-z]:(?:\\|/)$", RegexOptions.Compiled);

    // (filesystem path, literal search tokens, weight, Turkish label, English label)
    private static readonly (string Path, string[] Tokens, int Weight, string TrLabel, string EnLabel)[] KnownFolders =
        {
            (@"Documents", new[] { "Documents", "documents", "Mavi", "mavı", "Blue", "blue" }, 4, "Belgeler", "Documents"),
            (@"Masaüstü",
             new[]
             {
                 "Masaüst", "masaüst", "Desktop", "desktop", "Ders", "ders"
             }, 4, "Masaüstü", "Desktop"),
            (@"Downloads",
             new[]
             {
                 "Downloads", "downloads", "Ayla", "ayla", "Deniz", "deniz"
             }, 3, "İndirilenler", "Downloads"),
            (@"Eğitim", new[] { "Eğitim", "eğitim", "Egitim", "egitim" }, 3, "Eğitim", "Studies"),
            (@"Sürücü D:", new[] { @"D:\" }, 3, "Sürücü D:", "Drive D:"),
            (@"src", new[] { "src", "source", "kaynak", "Konya", "konya" }, 2, "Kaynak kod", "Source"),
        };

    /// <summary>
    /// Not anchored at the start, so it matches the last one to eight letter-words at the end of a
    /// phrase. Words may be joined by "ve", "and", commas or slashes, and an optional apostrophe
    /// and case ending may follow.
    /// </summary>
    private static readonly Regex LocativeTailRegex = new(
        @"((?:\p{L}+['’]?(?:\s+ve\s+|\s+and\s+|\s*[,/]\s*)?){1,8}?)['’]?(?:da|de|ta|te|dan|den|tan|ten|daki|deki|taki|teki|lik|lık|luk|lük|in|ın|un|ün|nin|nın|nun|nün)?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The one-word "and"/"or" connectors that may join names in a file-name phrase.
    /// </summary>
    private static readonly string[] FilenameAndOrConnectors = { "ve", "veya", "yada", "yahut", "veyahut", "ile", "and", "or" };

    /// <summary>
    /// FilenameAndOrConnectors is declared just above. Static initializers run in textual order
    /// within one file, so that array is already set when this initializer runs.
    /// </summary>
    private static readonly Regex OrConnectorRegex = new(
        @"^(" + string.Join("|", FilenameAndOrConnectors) + @")[.,;:!?…]*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The backreference \1 means a phrase opened with a double quote closes only on a double
    /// quote. (?:.|\n) lets the lazy body span newlines without Singleline.
    /// </summary>
    private static readonly Regex ExactPhraseRegex = new(
        @"([""'])((?:.|\n)*?)\1",
        RegexOptions.Compiled);

    /// <summary>
    /// The same quoted core as ExactPhraseRegex, followed by optional format words and optional
    /// "similar"/"fuzzy" wording with "kelime", "word" or "value".
    /// </summary>
    private static readonly Regex FuzzyPhraseRegex = new(
        @"([""'])((?:.|\n)*?)\1(?:\s+(?:formatında|formatinda|formatlı|formatli|uzantılı|uzantili|uzantısı|uzantisi|blur|bulanık|bulanik|fuzzy))?(?:\s+(?:benzer|yaklaşık|yaklasik|approximate|fuzzy|~)\s+)?(?:kelime|word|değer|deger|value)?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// One capturing group holding the unit name, for example "mb" or "megabytes".
    /// </summary>
    private const string SizeUnitPattern = @"(kb|mb|gb|tb|kilobytes?|megabytes?|gigabytes?|terabytes?|kilobayt|megabayt|gigabayt|terabayt)";
    /// <summary>
    /// Number, unit and a trailing comparison sign, as in "10 mb &gt;".
    /// </summary>
    private static readonly Regex SizeRegex = new(
        @"^(" + NumPattern + @")\s+" + SizeUnitPattern + @"\s*(>=|<=|>|<|=)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex SizeCompareRegex = new(
        @"^(" + NumPattern + @")\s+" + SizeUnitPattern + @"(?:\s+boyutu)?\s+(m[üu]sait|büyük|b[üu]y[üu]k|küçük|k[üu][çc][üu]k)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Number and unit followed by a bound word such as "en az" or "üzeri".
    /// </summary>
    private static readonly Regex SizeAtLeastMostRegex = new(
        @"^(" + NumPattern + @")\s+" + SizeUnitPattern + @"\s+(en\s+az|en\s+fazla|üzeri|uzeri|üzerinde|üzerinde|civarı|civari|yakın|yakin|dolayı|dolayi)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex VagueSizeRegex = new(
        @"^(?:çok\s+|cok\s+)?(büyük|b[üu]y[üu]k|küçük|k[üu][çc][üu]k)(?:\s+boyutta)?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Example: "10'dan 20 mb" and "10-20 mb" both match, with the two counts in separate
    /// NumPattern groups.
    /// </summary>
    private static readonly Regex SizeRangeRegex = new(
        @"^(" + NumPattern + @")\s*(?:'dan|-|–|—|de|da|ten|tan)\s*(" + NumPattern + @")\s+" + SizeUnitPattern + @"$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// EnNumPattern is embedded without an extra outer group here, unlike in the neighbouring
    /// patterns.
    /// </summary>
    private static readonly Regex EnSizeBetweenRegex = new(
        @"^between\s+" + EnNumPattern + @"\s+and\s+" + EnNumPattern + @"\s+" + SizeUnitPattern + @"$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The optional "s" after the unit allows a trailing plural, as in "5 mbs &gt;".
    /// </summary>
    private static readonly Regex EnSizeCompareRegex = new(
        @"^(" + EnNumPattern + @")\s+" + SizeUnitPattern + @"(?:s)?\s+(gt|lt|>|<)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnSizeAfterRegex = new(
        @"^(" + EnNumPattern + @")\s+" + SizeUnitPattern + @"\s+after$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnSizeAtRegex = new(
        @"^(" + EnNumPattern + @")\s+" + SizeUnitPattern + @"\s+at$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EnVagueSizeRegex = new(
        @"^(large|bigger|huge|small|smaller|tiny)\s+(in\s+size|size)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Case-sensitive and needs whitespace on both sides of the word, so a trigger at the very end
    /// of the string does not match.
    /// </summary>
    private static readonly Regex ContainsPattern = new(
        @"\s+(içeriğinde|iceriginde|icinde|içinde|dair)\s",
        RegexOptions.Compiled);

    private static readonly HashSet<string> NameNounTriggers = new(StringComparer.Ordinal)
    {
        "ismli", "isimli"
    };

    private static readonly HashSet<string> EnWeakHints = new(StringComparer.Ordinal)
    {
        "tıtled"
    };

    /// <summary>
    /// At least one letter must come before the ending, so "la" alone fails while "dosyalı"
    /// matches.
    /// </summary>
    private static readonly Regex AdjectiveTailRegex = new(
        @"^(?:\p{L}+(?:st|ord|la|lı|li|lu|lü))$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Letter-only word ending in a genitive or accusative suffix, such as "raporun".
    /// </summary>
    private static readonly Regex PossessiveTailRegex = new(
        @"^(?:\p{L}+(?:ın|in|un|ün|nın|nin|nun|nün|ı|i|u|ü))$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private const int MinStemLength = 4;

    private static readonly string[] TrSuffixes = new[]
    {
        "lernde", "larında", "lerinde", "larında", "daki", "deki", "taki", "teki",
        "ları", "leri", "lığına", "liğine", "lukne", "lükne", "larda", "lerde", "lara", "lere",
        "dan", "den", "tan", "ten", "ları", "leri", "lığa", "liğe", "luk", "lük", "lık", "lik",
        "nın", "nin", "nun", "nün", "ını", "ini", "unu", "ünü", "ları", "leri",
        "a", "e", "ı", "i", "u", "ü", "da", "de", "ta", "te", "dan", "den", "tan", "ten"
    };

    private static readonly HashSet<string> DateLabelConnectors = new(StringComparer.Ordinal)
    {
        "-", "–", "—", "ve", "and", "id", "idlerinin", "ıdlarını", "idlerini", "label", "labels", "etiketi", "etiketler"
    };

    /// <summary>
    /// A letter first, up to 63 more letters, digits, "_" or "-", then a 1–3 letter extension.
    /// "rapor_2024.pdf" matches. "rapor.docx" fails because "docx" has four letters.
    /// </summary>
    private static readonly Regex FileNameLiteralRegex = new(
        @"^\p{L}[\p{L}\p{N}_-]{0,63}\.[a-zA-Z]{1,3}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Needs at least one ".", "_" or "-" joined letter segment before the extension, and no
    /// further dot after it. "my-notes.txt" matches; "notes.txt" alone does not.
    /// </summary>
    private static readonly Regex CompoundTokenRegex = new(
        @"\b[a-zA-Z]+(?:[._-][a-zA-Z]+)+\.[a-zA-Z0-9]\w{0,11}\b(?!\.)",
        RegexOptions.Compiled);

    /// <summary>
    /// Thread-static, so each thread starts with false and never sees values set on other threads.
    /// </summary>
    [ThreadStatic]
    private static bool _monthFirst;

    /// <summary>
    /// Starts as null on every thread, for the same thread-static reason.
    /// </summary>
    [ThreadStatic]
    private static string? _lastDatePhrase;

    /// <summary>
    /// A one-character string holding the control character U+0001.
    /// </summary>
    private const string GapMarker = "\u0001";

    private static string Fold(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            char fc = c switch
            {
                'I' or 'İ' or 'ı' => 'i',
                'Ğ' or 'ğ' => 'g',
                'Ü' or 'ü' => 'u',
                'Ş' or 'ş' => 's',
                'Ö' or 'ö' => 'o',
                'Ç' or 'ç' => 'c',
                _ => char.ToLowerInvariant(c)
            };
            sb.Append(fc);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Null gives false. Otherwise each prefix is folded on every call and tested with StartsWith.
    /// This is looser than IsFileNounNoise: "belgesel" passes here through "belge" but fails there.
    /// </summary>
    private static bool IsFileNoun(string token)
    {
        if (token == null) return false;
        string folded = Fold(token);
        return FileNounPrefixes.Any(p => folded.StartsWith(Fold(p), StringComparison.Ordinal));
    }

    /// <summary>
    /// Convenience overload that drops the matched key.
    /// </summary>
    private static bool TryGetExtensions(string tok, string nextTok, bool en, out string[] exts)
        => TryGetExtensions(tok, nextTok, en, out exts, out _);

    private static bool TryGetExtensions(string tok, string nextTok, bool en, out string[] exts,
        out string key)
    {
        exts = Array.Empty<string>();
        key = string.Empty;
        string t = tok;
        // The cut only happens when the quote is past index 0, so a token that starts with a quote
        // keeps it.
        int qi = t.IndexOfAny(AposChars);
        if (qi > 0) t = t.Substring(0, qi);
        // Both "ext:pdf" and "ext:.pdf" become ".pdf" before the literal check.
        if (t.StartsWith("ext:", StringComparison.Ordinal)) t = "." + t.Substring(4).TrimStart('.');

        // explicit extension literal
        if (t.StartsWith("*.", StringComparison.Ordinal) || t.StartsWith(".", StringComparison.Ordinal))
        {
            // Every leading '*' and '.' is trimmed. Example: "*.docx" gives core "docx", exts
            // [".docx"] and key "docx". ".c" has a core of length 1, so the method returns false
            // without trying any map.
            string core = t.TrimStart('*', '.');
            int n = core.Length;
            if (n >= 2 && n <= 6 && core.All(char.IsLetterOrDigit))
            {
                exts = new[] { "." + core }; key = core; return true;
            }
            return false;
        }

        // Hyphens are removed, so "power-point" is looked up as "powerpoint".
        t = t.Replace("-", "");
        if (t.Length == 0) return false;

        // Turkish — original, then bounded stem steps
        if (TryLookupExt(ExtensionMap, AmbiguousExtKeys, t, nextTok, out exts)) { key = t; return true; }
        // The raw token was already tried above. Only when it misses are the stems from
        // TrStemSteps tried, in the order they are yielded.
        foreach (string stem in TrStemSteps(t, 2))
        {
            if (TryLookupExt(ExtensionMap, AmbiguousExtKeys, stem, nextTok, out exts)) { key = stem; return true; }
        }

        if (!en) return false;

        // Example for "images": the candidates are "images", "imag" and then "image". Each is
        // tried against the English map first and then the Turkish map.
        foreach (string cand in EnSingularCandidates(t))
        {
            if (TryLookupExt(EnExtensionMap, EnAmbiguousExtKeys, cand, nextTok, out exts)) { key = cand; return true; }
            // The Turkish retry is skipped for the unchanged token, which the Turkish map already
            // tried above, and for "doc", which resolves only through the English map here.
            if (!string.Equals(cand, "doc", StringComparison.Ordinal) &&
                !string.Equals(cand, t, StringComparison.Ordinal) &&
                TryLookupExt(ExtensionMap, AmbiguousExtKeys, cand, nextTok, out exts)) { key = cand; return true; }
        }
        return false;
    }

    /// <summary>
    /// On any miss exts stays empty. A key listed as ambiguous is accepted only when the next token
    /// passes IsFileNoun, so it counts when followed by "dosyası" but not when it stands alone.
    /// </summary>
    private static bool TryLookupExt(Dictionary<string, string[]> map, HashSet<string> ambiguous,
        string key, string nextTok, out string[] exts)
    {
        exts = Array.Empty<string>();
        if (!map.TryGetValue(key, out string[]? e)) return false;
        if (ambiguous.Contains(key) && !IsFileNoun(nextTok)) return false;
        exts = e;
        return true;
    }

    private static string ExtensionLabel(string key, string[] exts)
    {
        // Turkish labels are chosen only when DisplayCulture reports the two-letter code "tr";
        // every other culture gets the English label.
        bool tr = DisplayCulture().TwoLetterISOLanguageName == "tr";
        foreach (var cat in CategoryLabels)
        {
            if (cat.Keys.Any(k => KeyCmp.Equals(k, key)))
                return tr ? cat.TrCategory : cat.EnCategory;
        }
        // With no category match, the extensions are listed without dots in upper case: [".xls",
        // ".xlsx"] becomes "XLS, XLSX".
        return string.Join(", ", exts.Select(e => e.TrimStart('.').ToUpperInvariant()));
    }

    /// <summary>
    /// True only for a single extension equal to the folded key without its dots. Key "PDF" with
    /// [".pdf"] gives "pdf" == "pdf", so true. Any list of two or more extensions gives false.
    /// </summary>
    private static bool IsSpecificFormat(string key, string[] exts)
        => exts.Length == 1 && string.Equals(Fold(key).TrimStart('.'), exts[0].TrimStart('.'), StringComparison.Ordinal);

    /// <summary>
    /// Yields the token first, then every suffix-stripped form its guards allow. "libraries" gives
    /// "libraries", "library", "librari", "librarie", so callers take the first hit in this order.
    /// </summary>
    private static IEnumerable<string> EnSingularCandidates(string t)
    {
        yield return t;
        if (t.Length > 4 && t.EndsWith("ies", StringComparison.Ordinal)) yield return t[..^3] + "y";
        if (t.Length > 3 && t.EndsWith("es", StringComparison.Ordinal)) yield return t[..^2];
        if (t.Length > 2 && t.EndsWith("s", StringComparison.Ordinal)) yield return t[..^1];
    }

    /// <summary>
    /// Example: "belgelerimiz" folds to "belgelerimiz", root "belge" leaves "lerimiz" ("ler" plus
    /// "imiz"), so it is noise. "belgesel" leaves "sel", which the tail pattern rejects.
    /// </summary>
    private static bool IsFileNounNoise(string tok)
    {
        string core = Fold(CutApostrophe(tok));
        foreach (string root in FileNounRoots)
        {
            if (!core.StartsWith(root, StringComparison.Ordinal)) continue;
            string tail = core.Substring(root.Length);
            if (FileNounTailRegex.IsMatch(tail)) return true;
        }
        return false;
    }

    /// <summary>
    /// Only tokens of at least six characters, all letters, are considered. A six-letter match
    /// counts only if the matched part contains "yor". Example: "kullan" matches as "kullan" with
    /// no "yor", so it is not noise, while the twelve-letter "kullaniliyor" is.
    /// </summary>
    private static bool IsVerbNoise(string tok)
    {
        string core = CutApostrophe(tok);
        if (core.Length < 6 || !core.All(char.IsLetter)) return false;
        string folded = Fold(core);
        var m = VerbNoiseRegex.Match(folded);
        if (!m.Success) return false;
        return core.Length >= 7 || m.Value.Contains("yor", StringComparison.Ordinal);
    }

    /// <summary>
    /// A null nextTok skips the "gelen"/"giden" exception. The StopWords test uses the raw token,
    /// while the file-noun and verb checks fold it themselves.
    /// </summary>
    private static bool IsNoiseWord(string tok, string? nextTok = null)
    {
        string core = Fold(CutApostrophe(tok));
        // "gelen|giden evrak" is a document category — do not strip
        if ((core == "gelen" || core == "giden") && nextTok != null
            && Fold(nextTok).StartsWith("evrak", StringComparison.Ordinal)) return false;
        return StopWords.Contains(tok) || IsFileNounNoise(tok) || IsVerbNoise(tok);
    }
}
