/*
 * Fills, once, the static vocabulary the query rewriter reads: Turkish and English number and
 * month words, word-to-extension maps with category labels, trigger-word sets, stop-word lists,
 * known folders, and compiled regular expressions for dates, times, sizes, paths, phrases and word
 * endings. Everything is assigned inside one static constructor, which the runtime runs a single
 * time before the class is first used. Nearly every set and dictionary is built with the KeyCmp
 * comparer, so that comparer is created first. The closing loops add DirectFormats to
 * ExtensionMap, merge ExtraStopWords into StopWords, and only then copy several sets into
 * ContainsNoise, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Odak.Search;

public static partial class SearchQueryRewriter
{
    /// <summary>
    /// The runtime runs this static constructor once, before the first access to any static member
    /// of SearchQueryRewriter. If a statement here throws, such as a pattern that fails to parse or
    /// an unknown culture name, the error surfaces as TypeInitializationException and the class
    /// stays unusable for the rest of the process. Every pattern added below must therefore be
    /// valid.
    /// </summary>
    static SearchQueryRewriter()
    {
        // Created before any collection below. Every Dictionary and HashSet in this constructor
        // except KnownFields is built with KeyCmp. If KeyCmp were still null when one of those
        // constructors ran, that collection would silently fall back to default string equality.
        KeyCmp = new FoldComparer();
        // Uses ordinal case-insensitive comparison instead of KeyCmp. The six field names
        // therefore match regardless of letter case, but whatever extra equivalence KeyCmp defines
        // does not apply to this set.
        KnownFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { FldFileName, FldContent, FldPath, FldExtension, FldDate, FldSize };
        // GetCultureInfo returns a cached, read-only Turkish CultureInfo. Under its casing rules,
        // lower-case 'i' upper-cases to 'İ' and 'I' lower-cases to 'ı', unlike invariant casing.
        // Any ToLower or ToUpper done with Tr follows these rules.
        Tr = CultureInfo.GetCultureInfo("tr-TR");
        // Three apostrophe forms: the ASCII apostrophe, the typographic right single quote, and
        // the backtick. The suffix parts of the regexes below accept at most ' and ’, never the
        // backtick.
        AposChars = new[] { '\'', '’', '`' };

        // Keys include dotted, dotless and plain-Latin spellings ('iki' and 'ıkı'; 'üç', 'uç' and
        // 'uc') that carry the same value. A lookup therefore returns the same number whether or
        // not KeyCmp treats those spellings as equal. Every number word in the Turkish count
        // regexes below is a key here, in TrTens or in TrScales. Forms such as 'bır', 'bi' and
        // 'ıkı' exist only in the dictionaries.
        TrUnits = new Dictionary<string, int>(KeyCmp)
        {
            ["bir"] = 1, ["bır"] = 1, ["bi"] = 1, ["iki"] = 2, ["ıkı"] = 2, ["üç"] = 3, ["uc"] = 3, ["uç"] = 3,
            ["dört"] = 4, ["dort"] = 4, ["beş"] = 5, ["bes"] = 5, ["altı"] = 6, ["alti"] = 6, ["yedi"] = 7, ["yedı"] = 7,
            ["sekiz"] = 8, ["sekız"] = 8, ["dokuz"] = 9
        };
        // Holds single words only: 'on' is 10, and no key exists for 11–19 or other compounds. 'on
        // iki' can only be resolved word by word, as 10 and 2.
        TrTens = new Dictionary<string, int>(KeyCmp)
        {
            ["on"] = 10, ["yirmi"] = 20, ["otuz"] = 30, ["kırk"] = 40, ["kirk"] = 40, ["elli"] = 50, ["altmış"] = 60,
            ["altmis"] = 60, ["yetmiş"] = 70, ["yetmis"] = 70, ["seksen"] = 80, ["doksan"] = 90
        };
        // Values are long because 'milyar' alone is 1,000,000,000, and any multiple of it above 2,
        // such as 5 × 1,000,000,000, no longer fits in an int.
        TrScales = new Dictionary<string, long>(KeyCmp)
        {
            ["yüz"] = 100L, ["yuz"] = 100L, ["bin"] = 1000L, ["milyon"] = 1000000L, ["milyar"] = 1000000000L
        };
        // Besides the base names, keys include locative forms ('ocakta', 'nisanda'), the
        // possessive 'ocağı'/'ocagi', and variant spellings ('temuz', 'hazıran'). A whole token
        // can therefore be looked up without first stripping its ending. Every Turkish month name
        // the date regexes below can capture is a key here.
        Months = new Dictionary<string, int>(KeyCmp)
        {
            ["ocak"] = 1, ["ocağı"] = 1, ["ocagi"] = 1, ["ocakta"] = 1,
            ["şubat"] = 2, ["subat"] = 2, ["şubatta"] = 2, ["subatta"] = 2,
            ["mart"] = 3, ["martta"] = 3,
            ["nisan"] = 4, ["nisanda"] = 4,
            ["mayıs"] = 5, ["mayis"] = 5, ["mayısta"] = 5, ["mayista"] = 5,
            ["haziran"] = 6, ["hazıran"] = 6, ["haziranda"] = 6,
            ["temmuz"] = 7, ["temuz"] = 7, ["temmuzda"] = 7,
            ["ağustos"] = 8, ["agustos"] = 8, ["ağustosta"] = 8, ["agustosta"] = 8,
            ["eylül"] = 9, ["eylul"] = 9, ["eylülde"] = 9, ["eylulde"] = 9,
            ["ekim"] = 10, ["ekimde"] = 10,
            ["kasım"] = 11, ["kasim"] = 11, ["kasımda"] = 11, ["kasimda"] = 11,
            ["aralık"] = 12, ["aralik"] = 12, ["aralıkta"] = 12, ["aralikta"] = 12
        };
        // 'may' and 'mar' are keys, so looking up the English verb 'may' yields 5.
        // EnMonthOnlyRegex only matches a month after words like 'in' or 'last'. 'may' and 'march'
        // are also in EnWeakHints. Every English month form the regexes below capture is a key
        // here.
        EnMonths = new Dictionary<string, int>(KeyCmp)
        {
            ["january"] = 1, ["jan"] = 1, ["february"] = 2, ["feb"] = 2, ["march"] = 3, ["mar"] = 3,
            ["april"] = 4, ["apr"] = 4, ["may"] = 5, ["june"] = 6, ["jun"] = 6, ["july"] = 7, ["jul"] = 7,
            ["august"] = 8, ["aug"] = 8, ["september"] = 9, ["sep"] = 9, ["sept"] = 9, ["october"] = 10, ["oct"] = 10,
            ["november"] = 11, ["nov"] = 11, ["december"] = 12, ["dec"] = 12
        };
        // Vague amounts map to fixed numbers: 'few', 'a few' and 'several' give 3, the 'couple'
        // forms give 2, and 'a'/'an' give 1. No key exists for 13, 14 or 16–19. The keys
        // correspond one-to-one to the count alternatives of EnLastPeriodRegex and EnAgoRegex,
        // with those patterns allowing \s+ where the keys have one space. When a word is added to
        // either side, the other should be kept in step.
        EnNumberWords = new Dictionary<string, int>(KeyCmp)
        {
            ["a"] = 1, ["an"] = 1, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5, ["six"] = 6,
            ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["fifteen"] = 15,
            ["twenty"] = 20, ["thirty"] = 30, ["few"] = 3, ["a few"] = 3, ["several"] = 3, ["couple"] = 2,
            ["a couple"] = 2, ["couple of"] = 2, ["a couple of"] = 2
        };

        // Each value array holds lower-case extensions with a leading dot. ASCII twins such as
        // 'görsel'/'gorsel' or 'arşiv'/'arsiv' carry identical arrays, so indexer-style
        // initialisation stays consistent even if KeyCmp folds them to one key: a repeated key
        // overwrites with the same value instead of throwing. Close synonyms are not
        // interchangeable, though. For example, 'resim' has 12 extensions, including .ico and
        // .heic, while 'görsel' has 10.
        var extensionMap = new Dictionary<string, string[]>(KeyCmp)
        {
            ["pdf"] = new[] { ".pdf" },
            ["word"] = new[] { ".doc", ".docx" },
            ["doc"] = new[] { ".doc", ".docx" },
            ["docx"] = new[] { ".docx" },
            ["excel"] = new[] { ".xls", ".xlsx", ".xlsm", ".xlsb" },
            ["tablo"] = new[] { ".xls", ".xlsx", ".xlsm" },
            ["xls"] = new[] { ".xls", ".xlsx" },
            ["xlsx"] = new[] { ".xlsx" },
            ["powerpoint"] = new[] { ".ppt", ".pptx", ".pps", ".ppsx" },
            ["sunum"] = new[] { ".ppt", ".pptx" },
            ["ppt"] = new[] { ".ppt", ".pptx" },
            ["pptx"] = new[] { ".pptx" },
            ["resim"] = new[] { ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tiff", ".tif", ".webp", ".svg", ".ico", ".heic" },
            ["görsel"] = new[] { ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tiff", ".tif", ".webp", ".svg" },
            ["gorsel"] = new[] { ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tiff", ".tif", ".webp", ".svg" },
            ["fotoğraf"] = new[] { ".jpg", ".jpeg", ".jfif", ".png", ".heic", ".raw" },
            ["fotograf"] = new[] { ".jpg", ".jpeg", ".jfif", ".png", ".heic", ".raw" },
            ["foto"] = new[] { ".jpg", ".jpeg", ".png" },
            ["metin"] = new[] { ".txt", ".md", ".markdown" },
            ["txt"] = new[] { ".txt" },
            ["log"] = new[] { ".log" },
            ["csv"] = new[] { ".csv" },
            ["json"] = new[] { ".json" },
            ["xml"] = new[] { ".xml" },
            ["html"] = new[] { ".html", ".htm", ".xhtml" },
            ["rtf"] = new[] { ".rtf" },
            ["odt"] = new[] { ".odt" },
            ["epub"] = new[] { ".epub" },
            ["udf"] = new[] { ".udf" },
            ["uyap"] = new[] { ".udf" },
            ["eyp"] = new[] { ".eyp" },
            ["eyazışma"] = new[] { ".eyp" },
            ["eyazisma"] = new[] { ".eyp" },
            ["paket"] = new[] { ".eyp" },
            ["slayt"] = new[] { ".ppt", ".pptx", ".pps", ".ppsx", ".odp" },
            ["sıkıştırılmış"] = new[] { ".zip", ".rar", ".7z", ".tar", ".gz" },
            ["sikistirilmis"] = new[] { ".zip", ".rar", ".7z", ".tar", ".gz" },
            ["iso"] = new[] { ".iso" },
            ["kitap"] = new[] { ".epub", ".pdf", ".mobi", ".azw", ".azw3" },
            ["eposta"] = new[] { ".eml", ".msg" },
            ["email"] = new[] { ".eml", ".msg" },
            ["mail"] = new[] { ".eml", ".msg" },
            ["posta"] = new[] { ".eml", ".msg" },
            ["arşiv"] = new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".iso" },
            ["arsiv"] = new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".iso" },
            ["ses"] = new[] { ".mp3", ".wav", ".m4a", ".flac", ".ogg", ".aac", ".opus", ".wma", ".mid", ".aiff", ".aif", ".amr", ".mka", ".ac3", ".m4b", ".wv" },
            ["müzik"] = new[] { ".mp3", ".flac", ".wav", ".m4a", ".ogg" },
            ["muzik"] = new[] { ".mp3", ".flac", ".wav", ".m4a", ".ogg" },
            ["video"] = new[] { ".mp4", ".mkv", ".mov", ".avi", ".webm", ".wmv", ".flv", ".m4v", ".3gp", ".f4v", ".mpg", ".mpeg", ".mts", ".m2ts", ".3g2", ".vob", ".ogv", ".asf", ".divx" },
            ["veritabanı"] = new[] { ".db", ".sqlite", ".sql", ".mdb", ".accdb" },
            ["veritabani"] = new[] { ".db", ".sqlite", ".sql", ".mdb", ".accdb" },
            ["kod"] = new[] { ".cs", ".java", ".py", ".js", ".ts", ".c", ".cpp", ".h", ".php", ".rb", ".go", ".rs" },
            ["yazılım"] = new[] { ".exe", ".msi", ".dmg", ".deb", ".rpm", ".apk", ".ipa" },
            ["yazilim"] = new[] { ".exe", ".msi", ".dmg", ".deb", ".rpm", ".apk", ".ipa" },
            ["çizim"] = new[] { ".dwg", ".dxf", ".skp", ".ai", ".psd", ".eps" },
            ["cizim"] = new[] { ".dwg", ".dxf", ".skp", ".ai", ".psd", ".eps" },
            ["sertifika"] = new[] { ".cer", ".crt", ".pem", ".p12", ".pfx" },
            ["imza"] = new[] { ".sig", ".p7s", ".asc" }
        };
        // ExtensionMap must be assigned before the DirectFormats loop at the end of the
        // constructor, because that loop adds keys to ExtensionMap.
        ExtensionMap = extensionMap;

        // English nouns mapped to extension arrays in the same dot-prefixed, lower-case form. Some
        // arrays cross media types: 'recording' includes .mp4, and 'outlook' includes .pst and
        // .ost besides .msg.
        var enExtensionMap = new Dictionary<string, string[]>(KeyCmp)
        {
            ["image"] = new[] { ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tiff", ".tif", ".webp", ".svg", ".heic" },
            ["picture"] = new[] { ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tiff", ".tif", ".webp", ".heic" },
            ["pic"] = new[] { ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".heic" },
            ["photo"] = new[] { ".jpg", ".jpeg", ".jfif", ".png", ".heic", ".raw" },
            ["screenshot"] = new[] { ".png", ".jpg", ".jpeg" },
            ["spreadsheet"] = new[] { ".xls", ".xlsx", ".xlsm", ".xlsb", ".ods", ".csv" },
            ["sheet"] = new[] { ".xls", ".xlsx", ".xlsm", ".ods" },
            ["workbook"] = new[] { ".xls", ".xlsx", ".xlsm", ".xlsb" },
            ["presentation"] = new[] { ".ppt", ".pptx", ".pps", ".ppsx", ".odp" },
            ["slide"] = new[] { ".ppt", ".pptx", ".pps", ".ppsx", ".odp" },
            ["slideshow"] = new[] { ".ppt", ".pptx", ".pps", ".ppsx" },
            ["audio"] = new[] { ".mp3", ".wav", ".m4a", ".flac", ".ogg", ".aac", ".opus", ".wma" },
            ["recording"] = new[] { ".mp3", ".wav", ".m4a", ".ogg", ".aac", ".opus", ".wma", ".mp4" },
            ["music"] = new[] { ".mp3", ".flac", ".wav", ".m4a", ".ogg" },
            ["song"] = new[] { ".mp3", ".flac", ".wav", ".m4a", ".ogg" },
            ["movie"] = new[] { ".mp4", ".mkv", ".mov", ".avi", ".webm", ".wmv", ".m4v" },
            ["clip"] = new[] { ".mp4", ".mov", ".webm", ".m4v" },
            ["archive"] = new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".iso" },
            ["zip"] = new[] { ".zip" },
            ["rar"] = new[] { ".rar" },
            ["text"] = new[] { ".txt", ".md", ".markdown" },
            ["code"] = new[] { ".cs", ".java", ".py", ".js", ".ts", ".c", ".cpp", ".h", ".php", ".rb", ".go", ".rs" },
            ["script"] = new[] { ".py", ".js", ".ps1", ".bat", ".cmd", ".sh" },
            ["database"] = new[] { ".db", ".sqlite", ".sql", ".mdb", ".accdb" },
            ["drawing"] = new[] { ".dwg", ".dxf", ".skp", ".ai", ".psd", ".eps" },
            ["cad"] = new[] { ".dwg", ".dxf" },
            ["ebook"] = new[] { ".epub", ".pdf", ".mobi", ".azw", ".azw3" },
            ["book"] = new[] { ".epub", ".pdf", ".mobi", ".azw", ".azw3" },
            ["certificate"] = new[] { ".cer", ".crt", ".pem", ".p12", ".pfx" },
            ["installer"] = new[] { ".exe", ".msi" },
            ["executable"] = new[] { ".exe", ".msi" },
            ["outlook"] = new[] { ".msg", ".pst", ".ost" }
        };
        // The DirectFormats loop writes only to ExtensionMap. 'zip' and 'rar' therefore appear in
        // both maps with the same single-element array, while formats such as 'mp3' or 'png' are
        // keys only in ExtensionMap.
        EnExtensionMap = enExtensionMap;

        // Every entry is a key of the Turkish extension map. This set adds or removes no
        // extensions, so listing a word here leaves its array unchanged.
        AmbiguousExtKeys = new HashSet<string>(KeyCmp)
        {
            "kod", "ses", "imza", "tablo", "metin", "kitap", "log", "sertifika", "çizim", "cizim", "yazılım", "yazilim", "posta", "paket"
        };
        // Every entry is a key of the English extension map. Concrete format words such as 'zip',
        // 'image' or 'photo' are not listed.
        EnAmbiguousExtKeys = new HashSet<string>(KeyCmp)
        {
            "text", "code", "script", "archive", "drawing", "book", "certificate", "sheet", "song", "clip", "recording", "outlook", "database"
        };
        // Combines Turkish stems and English nouns. 'kayd' is the stem form that appears before a
        // vowel ending, as in 'kaydı'. FileNounRoots below is shorter: it has four roots, and
        // 'dokuman' appears only in ASCII form.
        FileNounPrefixes = new[] { "dosya", "belge", "kayıt", "kayit", "kayd", "evrak", "doküman", "dokuman", "file", "document", "record" };

        // Each tuple holds extension-map keys, a Turkish label and an English label. Every key
        // listed is a key of either the Turkish or the English extension map, and no key appears
        // in two tuples. Not every map key has a label: 'pdf', 'csv', 'json', 'log' and 'zip' are
        // in no tuple.
        CategoryLabels = new (string[], string, string)[]
        {
            (new[] { "word", "doc", "docx" }, "Word", "Word"),
            (new[] { "excel", "tablo", "xls", "xlsx", "spreadsheet", "sheet", "workbook" }, "Excel", "Excel"),
            (new[] { "powerpoint", "sunum", "slayt", "ppt", "pptx", "presentation", "slide", "slideshow" }, "Sunum", "Presentation"),
            (new[] { "resim", "görsel", "gorsel", "image", "picture", "pic" }, "Resim", "Image"),
            (new[] { "fotoğraf", "fotograf", "foto", "photo" }, "Fotoğraf", "Photo"),
            (new[] { "screenshot" }, "Ekran görüntüsü", "Screenshot"),
            (new[] { "metin", "text" }, "Metin", "Text"),
            (new[] { "eposta", "email", "mail", "posta", "outlook" }, "E-posta", "Email"),
            (new[] { "arşiv", "arsiv", "archive", "sıkıştırılmış", "sikistirilmis" }, "Arşiv", "Archive"),
            (new[] { "ses", "audio", "recording" }, "Ses", "Audio"),
            (new[] { "müzik", "muzik", "music", "song" }, "Müzik", "Music"),
            (new[] { "video", "movie", "clip" }, "Video", "Video"),
            (new[] { "veritabanı", "veritabani", "database" }, "Veritabanı", "Database"),
            (new[] { "kod", "code", "script" }, "Kod", "Code"),
            (new[] { "yazılım", "yazilim", "installer", "executable" }, "Program", "Program"),
            (new[] { "çizim", "cizim", "drawing", "cad" }, "Çizim", "Drawing"),
            (new[] { "kitap", "ebook", "book" }, "E-kitap", "E-book"),
            (new[] { "sertifika", "certificate" }, "Sertifika", "Certificate"),
            (new[] { "imza" }, "İmza", "Signature"),
            (new[] { "uyap", "udf" }, "UYAP (UDF)", "UYAP (UDF)"),
            (new[] { "eyp", "eyazışma", "eyazisma" }, "e-Yazışma (EYP)", "e-Correspondence (EYP)")
        };
        // Fourteen office, text, UYAP and EYP extensions, in the same dot-prefixed lower-case form
        // as the map values. Image, audio, video and archive extensions are absent.
        DocumentExtensions = new[] { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp", ".rtf", ".txt", ".udf", ".eyp" };

        // Participle and adjective forms, each with an ASCII twin. Keys containing a space, such
        // as 'adı geçen', can match only when the string looked up also contains that space; a
        // single-token lookup never reaches them.
        FilenamePostTriggers = new HashSet<string>(KeyCmp)
        {
            "adlı", "adli", "isimli", "başlıklı", "baslikli", "adıyla", "adiyla", "etiketli", "tagli", "adlandırılmış", "adlandirilmis",
            "adlandırılan", "adlandirilan", "isimlendirilmiş", "isimlendirilmis", "adı geçen", "adi gecen"
        };
        // Contains both joined and spaced forms ('dosyaadı', 'dosya adı'). The loop at the end
        // copies every entry into ContainsNoise.
        FilenamePreTriggers = new HashSet<string>(KeyCmp)
        {
            "adında", "adinda", "isminde", "ismi̇nde", "başlığında", "basliginda", "dosyaadı", "dosyaadi", "dosyaismi", "dosya adı",
            "dosya ismi", "belgeadı", "belgeadi", "belgeismi", "belgebaşlığı", "belgebasligi", "ismini", "ismi", "ismine", "adını",
            "adına", "adini", "ismine sahip"
        };
        // Mixes one-word locatives with multi-word phrases such as 'içeriğinde yer alan'. The
        // whole set is copied into ContainsNoise at the end.
        ContentPreTriggers = new HashSet<string>(KeyCmp)
        {
            "içinde", "icinde", "içeriğinde", "iceriginde", "içerisinde", "icerisinde", "içindeki", "icindeki", "içerisindeki",
            "icerisindeki", "içeriğindeki", "icerigindeki", "metninde", "metnindeki", "içerikli", "icerikli", "metni olan",
            "içeriği olan", "icerigi olan", "içeriğine sahip", "icerigine sahip", "metnine sahip", "içinde geçen",
            "içeriğinde yer alan", "iceriginde yer alan", "metninde yer alan", "ortasında", "ortasinda", "arasında geçen",
            "bünyesinde", "bunyesinde", "gövdesinde", "govdesinde", "yapısında", "yapisinda", "dahilinde"
        };
        // Verb and participle forms, each with an ASCII twin where one exists. The verb
        // alternatives in ContainsPattern are a subset of this set; words such as 'yazılı',
        // 'işleyen' and 'değinir' are here but not in that regex. Unlike ContentPreTriggers, this
        // set is not copied into ContainsNoise.
        ContentPostTriggers = new HashSet<string>(KeyCmp)
        {
            "içeren", "iceren", "içeriyor", "iceriyor", "içerir", "icerir", "içermekte", "icermekte", "içermektedir", "icermektedir",
            "geçen", "gecen", "geçiyor", "geciyor", "geçer", "gecer", "geçmekte", "gecmekte", "geçmektedir", "gecmektedir",
            "barındıran", "barindiran", "barındırıyor", "barindiriyor", "barındırır", "barindirir", "kapsayan", "kapsar",
            "kapsıyor", "kapsiyor", "bahseden", "bahsediyor", "bahseder", "değinen", "deginen", "değiniyor", "deginiyor",
            "değinir", "deginir", "anlatan", "anlatıyor", "anlatiyor", "aktaran", "aktarır", "aktarir", "yazan", "yazıyor",
            "yaziyor", "yazılı", "yazili", "işleyen", "isleyen", "konu alan", "ele alan", "bulunduran", "bulundurur",
            "taşıyan", "tasiyan", "ihtiva eden"
        };
        // Includes whatever value FldPath holds, along with English 'folder' and 'directory'. Both
        // path-trigger sets are copied into ContainsNoise at the end.
        PathPreTriggers = new HashSet<string>(KeyCmp)
        {
            "klasör", "klasor", "dizin", FldPath, "yol", "folder", "directory", "disk", "sürücü", "surucu", "konum", "konumlu"
        };
        // Possessive, locative and ablative forms of the folder, directory, path, location, drive
        // and disk nouns, plus the 'altında' family, each with an ASCII twin.
        PathPostTriggers = new HashSet<string>(KeyCmp)
        {
            "klasörü", "klasoru", "klasöründe", "klasorunde", "klasöründeki", "klasorundeki", "klasörde", "klasorde", "klasörden",
            "klasorden", "klasöründen", "klasorunden", "klasörlerinde", "klasorlerinde", "klasörlerindeki", "klasorlerindeki",
            "dizini", "dizininde", "dizinindeki", "dizinde", "dizinden", "dizininden", "yolunda", "yolundaki", "yolda",
            "konumunda", "konumundaki", "konumundan", "sürücüsünde", "surucusunde", "sürücüsündeki", "surucusundeki",
            "diskinde", "diskindeki", "altında", "altinda", "altındaki", "altindaki"
        };
        // One-word entries only. Each one marks negation without naming a field. PostNegationField
        // below is the table whose keys carry a field.
        NegationTriggers = new HashSet<string>(KeyCmp)
        {
            "olmayan", "olmadığı", "olmadigi", "bulunmayan", "bulunmadığı", "bulunmadigi", "hariç", "haric", "haricindeki",
            "dışındaki", "disindaki", "dışında", "disinda", "değil", "degil", "yok", "olmasın", "olmasin", "istemiyorum",
            "eksik", "negatif", "olumsuz", "istemem", "istemediğim", "istemedigim", "asla", "sakın", "sakin", "bulunmasın",
            "bulunmasin", "istisna"
        };
        // Every value is FldContent. Each key is a negated verb form ending in -meyen, -mediği or
        // -mez, so one lookup gives the field name directly.
        PostNegationField = new Dictionary<string, string>(KeyCmp)
        {
            ["içermeyen"] = FldContent, ["icermeyen"] = FldContent, ["içermediği"] = FldContent, ["icermedigi"] = FldContent,
            ["içermez"] = FldContent, ["icermez"] = FldContent, ["geçmeyen"] = FldContent, ["gecmeyen"] = FldContent,
            ["geçmediği"] = FldContent, ["gecmedigi"] = FldContent, ["geçmez"] = FldContent, ["gecmez"] = FldContent,
            ["barındırmayan"] = FldContent, ["barindirmayan"] = FldContent, ["kapsamayan"] = FldContent,
            ["bahsetmeyen"] = FldContent, ["değinmeyen"] = FldContent, ["deginmeyen"] = FldContent,
            ["anlatmayan"] = FldContent, ["işlemeyen"] = FldContent, ["islemeyen"] = FldContent
        };
        // Contains very common words such as 'gibi', 'aynı', 'yakın', 'eş' and 'es'. 'benzeyen' is
        // written twice; HashSet.Add ignores the repeat, so the set holds it once.
        SimilarityTriggers = new HashSet<string>(KeyCmp)
        {
            "benzer", "benzeri", "benzerleri", "benzerlerini", "benzerini", "benzerlerinden", "benzeyen", "benzeyenler",
            "benzeyenleri", "benzeşen", "benzesen", "gibi", "gibileri", "türevleri", "turevleri", "varyasyonları",
            "varyasyonlari", "varyantları", "varyantlari", "çeşitleri", "cesitleri", "yakın", "yakini", "yakınları",
            "yakinlari", "yakınındaki", "yakinindaki", "aynı", "ayni", "eş", "es", "tıpkı", "tipki", "andıran", "andiran",
            "andıranları", "andiranlari", "çağrıştıran", "cagristiran", "alternatif", "seçenek", "secenek", "versiyon",
            "sürüm", "surum", "yaklaşık", "neredeyse", "eşdeğer", "denk", "tıpkısı", "benzeyen", "andırır", "misali",
            "kabilinden", "türünden", "cinsinden", "mahiyetinde", "formunda", "benzerlik", "yakınlık", "yaklaşik",
            "yaklasik", "muadili", "muadilleri", "emsali", "emsalleri", "kopyası", "kopyasi", "taklidi", "imitasyon"
        };
        // Includes two-word keys, 'ile başlayan' and 'ile başlar', which only a lookup of the
        // joined two-word string can hit.
        PrefixTriggers = new HashSet<string>(KeyCmp)
        {
            "başlayan", "baslayan", "başlar", "baslar", "başlayanlar", "baslayanlar", "başlayanları", "baslayanlari",
            "başlayanı", "baslayani", "başlayanların", "baslayanlarin", "başlayanlardan", "baslayanlardan", "başlıyan",
            "basliyan", "başlıyor", "basliyor", "başındaki", "basindaki", "öneki", "oneki", "prefix", "başlangıçlı",
            "baslangicli", "başlangıcı", "baslangici", "öncelikli", "oncelikli", "önekli", "onekli", "başlayarak",
            "baslayarak", "başlangıcında", "baslangicinda", "ile başlayan", "ile başlar"
        };
        // Like PrefixTriggers, this set mixes single words with two-word 'ile …' keys.
        SuffixTriggers = new HashSet<string>(KeyCmp)
        {
            "biten", "biter", "bitenler", "bitenleri", "bitenlerini", "biteni", "bitenlerinden", "sonlanan", "sonlananlar",
            "sonlananları", "sonlananlari", "sonlananı", "bitmiş", "bitmis", "sonundaki", "sonekli", "soneki", "suffix",
            "sonlu", "bitimli", "bitiminde", "sonunda", "ile biten", "ile biter", "ile sonlanır", "ile sonlanir"
        };
        // Single-word forms only. Multi-word exact-match phrases are found by ExactPhraseRegex
        // instead.
        ExactTriggers = new HashSet<string>(KeyCmp) { "aynen", "birebir", "tıpatıp", "tipatip", "harfiyen", "aynısıyla", "aynisiyla" };
        // Holds just two English words. The Turkish spellings of the same idea exist only in
        // FuzzyPhraseRegex.
        FuzzyTriggers = new HashSet<string>(KeyCmp) { "fuzzy", "typo" };

        // Includes 'with', which is also an entry of EnLanguageHints.
        EnContentPreTriggers = new HashSet<string>(KeyCmp)
        {
            "containing", "contains", "contain", "contained", "including", "includes", "include", "included", "mentioning",
            "mentions", "mention", "mentioned", "referencing", "references", "with"
        };
        // Includes whatever value FldFileName holds, alongside 'named', 'called' and 'titled'.
        EnFilenamePreTriggers = new HashSet<string>(KeyCmp) { "named", "called", "titled", FldFileName, "filenamed" };
        EnFolderWords = new HashSet<string>(KeyCmp) { "folder", "folders", "directory", "directories" };
        // The English pre-trigger sets from here on are small, single-word sets; none of them is
        // copied into ContainsNoise.
        EnPreNegationTriggers = new HashSet<string>(KeyCmp) { "without", "except", "excluding", "exclude", "not", "lacking" };
        EnSimilarityPreTriggers = new HashSet<string>(KeyCmp) { "similar", "like", "resembling", "resembles" };
        EnPrefixPreTriggers = new HashSet<string>(KeyCmp) { "starting", "starts", "start", "beginning", "begins", "begin", "prefixed" };
        EnSuffixPreTriggers = new HashSet<string>(KeyCmp) { "ending", "ends", "end", "suffixed" };
        EnExactTriggers = new HashSet<string>(KeyCmp) { "exact", "exactly", "verbatim", "literally" };
        // Overlaps other tables: 'word' is also a key of the Turkish extension map and of
        // CategoryLabels, and 'a' and 'an' are also EnNumberWords keys and EnStopWords entries.
        // The same token can therefore be found in several tables at once.
        EnFillers = new HashSet<string>(KeyCmp)
        {
            "the", "a", "an", "word", "words", "term", "terms", "phrase", "keyword", "keywords", "string", "to"
        };
        // Includes file nouns ('doc', 'docs'), date and size words (including FldSize's value),
        // and 'one', which is also an EnNumberWords key. 'on' and 'any' are written twice; the set
        // keeps one copy of each.
        EnStopWords = new HashSet<string>(KeyCmp)
        {
            "the", "a", "an", "of", "for", "to", "in", "on", "at", "by", "from", "into", "inside", "within", "under", "all",
            "any", "some", "every", "each", "only", "just", "also", "even", "more", "most", "other", "my", "our", "your",
            "their", "his", "her", "its", "me", "us", "i", "we", "you", "they", "it", "them", "please", "pls", "find",
            "search", "searching", "show", "list", "get", "give", "look", "looking", "locate", "fetch", "bring", "display",
            "open", "need", "want", "would", "could", "can", "may", "might", "do", "does", "did", "is", "are", "was", "were",
            "be", "been", "being", "have", "has", "had", "that", "which", "who", "whom", "what", "where", "when", "how",
            "why", "this", "these", "those", "there", "here", "file", "files", "document", "documents", "doc", "docs",
            "record", "records", "item", "items", "stuff", "things", "about", "regarding", "concerning", "related",
            "relating", "on", "topic", "subject", "made", "created", "modified", "changed", "edited", "updated", "added",
            "saved", "written", "sent", "received", "uploaded", "downloaded", "dated", "date", FldSize, "sized", "than",
            "then", "between", "during", "since", "until", "till", "ago", "so", "such", "very", "really", "maybe", "any",
            "anything", "something", "everything", "thing", "one", "ones", "kind", "type", "types", "version", "versions",
            "copy", "copies", "latest", "new", "newer", "old", "older", "recent"
        };
        // Several words are written twice ('named', 'called', 'titled', 'larger', 'smaller',
        // 'bigger', 'before', 'after', 'emails'), and the set keeps one copy of each. EnWeakHints
        // below is a subset of this set: each of its entries also appears here.
        EnLanguageHints = new HashSet<string>(KeyCmp)
        {
            "the", "a", "an", "files", "file", "documents", "document", "with", "containing", "contains", "contain",
            "including", "includes", "from", "last", "past", "all", "my", "of", "for", "show", "find", "that", "which",
            "named", "called", "titled", "before", "after", "since", "between", "than", "larger", "bigger", "smaller", "ago",
            "today", "yesterday", "this", "week", "month", "year", "days", "weeks", "months", "years", "and", "or", "not",
            "without", "except", "excluding", "in", "on", "folder", "starting", "ending", "similar", "like", "modified",
            "created", "added", "changed", "updated", "recent", "recently", "old", "large", "small", "empty", "photos",
            "images", "pictures", "videos", "spreadsheets", "presentations", "emails", "about", "to", "is", "are", "me",
            "search", "get", "list", "where", "what", "any", "some", "mentioning", "over", "under", "at", "least", "most",
            "exact", "exactly", "image", "photo", "picture", "video", "music", "audio", "spreadsheet", "presentation",
            "email", "emails", "slides", "drive", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday",
            "sunday", "january", "february", "april", "june", "july", "august", "september", "october", "november",
            "december", "may", "march", "named", "called", "titled", "larger", "smaller", "bigger", "before", "after"
        };
        // English words like 'my', 'in' and 'under'. FolderContextAfter below holds the folder
        // nouns themselves.
        EnFolderContextBefore = new HashSet<string>(KeyCmp) { "my", "in", "the", "under", "inside", "from", "on" };
        // Mixes English folder nouns with Turkish 'klasör' forms. 'klasörü' is written twice but
        // kept once.
        FolderContextAfter = new HashSet<string>(KeyCmp)
        {
            "folder", "folders", "directory", "klasörü", "klasoru", "klasörü", "klasöründe", "klasorunde", "klasöründeki", "klasorundeki"
        };

        // Turkish conjunctions, question particles, imperatives, file nouns, date verbs and size
        // nouns. The loop at the end extends this set with ExtraStopWords, so its final contents
        // are larger than this list. 'her şey' contains a space and is reached only by a lookup of
        // that exact two-word string.
        StopWords = new HashSet<string>(KeyCmp)
        {
            "ve", "ile", "ila", "beraber", "birlikte", "hem", "de", "da", "ya", "ki", "ama", "fakat", "ancak", "yalnız",
            "sadece", "tüm", "tum", "bütün", "butun", "son", "birer", "herhangi", "kadar", "adet", "tane", "kez", "üzere",
            "dolayı", "dolayi", "nedeniyle", "sebebiyle", "bu", "şu", "su", "o", "bunlar", "şunlar", "sunlar", "onlar",
            "acaba", "eğer", "eger", "nedir", "nerede", "nasıl", "nasil", "hangi", "nereden", "nereye", "mı", "mi", "mu",
            "mü", "ne", "nerde", "niye", "neden", "var", "varmı", "varmi", "vardır", "vardir", "mıdır", "midir", "mudur",
            "müdür", "diye", "biçiminde", "biciminde", "hangileri", "hangisi", "hangisini", "ilgili", "ilişkin", "iliskin",
            "konulu", "konusunda", "konusundaki", "kelime", "kelimesi", "kelimesini", "kelimeleri", "sözcük", "sozcuk",
            "sözcüğü", "sozcugu", "ifade", "ifadesi", "ifadesini", "ibare", "ibaresi", "ibaresini", "terim", "terimi",
            "terimini", "henüz", "henuz", "şimdi", "simdi", "acil", "hemen", "genelde", "genellikle", "özellikle",
            "ozellikle", "yalnızca", "galiba", "sanırım", "sanirim", "herhalde", "belki", "muhtemelen", "olan", "olanları",
            "olanlari", "olanlar", "olduğu", "oldugu", "olması", "olmasi", "olacak", "geçenler", "gecenler", "arası",
            "arasi", "arasında", "arasindaki", "tarihli", "tarihinde", "tarihindeki", "günü", "gunu", "değişen", "degisen",
            "değişmiş", "degismis", "değiştirilen", "degistirilen", "değiştirilmiş", "degistirilmis", "güncellenen",
            "guncellenen", "güncellenmiş", "guncellenmis", "oluşturulan", "olusturulan", "oluşturulmuş", "olusturulmus",
            "eklenen", "kaydedilen", "kaydedilmiş", "kaydedilmis", "düzenlenen", "duzenlenen", "indirilen", "dosya",
            "dosyalar", "dosyaları", "dosyalari", "dosyada", "dosyalarda", "dosyasını", "dosyasi", "dosyalarını",
            "dosyalarinda", "belge", "belgeler", "belgeleri", "belgede", "belgesini", "evrak", "evrakları", "evraklari",
            "kayıt", "kayit", "kayıtları", "kayitlari", "doküman", "dokuman", "dokümanları", "dokumanlari", "içerik",
            "icerik", "ara", "arar", "bul", "bulur", "getir", "getirir", "göster", "goster", "listele", "tara", "bulun",
            "istiyorum", "arıyorum", "ariyorum", "lütfen", "lutfen", "rica", "olsun", "yardım", "yardim", "bana", "bize",
            "benim", "için", "icin", "araştır", "araştırmak", "araştırma", "incele", "incelemek", "inceleme", "bulmak",
            "arayan", "yap", "yapar", "yapmak", "et", "eder", "etmek", "istersen", "bakalım", "bak", "şöyle", "böyle",
            "şey", "daha", "çok", "cok", "siz", "biz", "ben", "bizim", "sizin", "onların", "bilgi", "bilgiler", "bilgileri",
            "bilgisini", "bilgisine", "bilgiye", "hakkında", "hakkinda", "hakkındaki", "hakkından", "dair", "üzerine",
            "uzerine", "ilk", "en", "fazla", "sonuç", "sonuc", "sonuçları", "bulunan", "bulunduğu", "bulundugu", "mevcut",
            "yer", "yeri", "yerde", "yerler", "yerleri", "yerlerde", "kısım", "kisim", "bölüm", "bolum", "şeklinde",
            "sekli", "tarzında", "tarzinda", "göre", "gore", "herşey", "her şey", "bunları", "bunlari", "şunları",
            "sunlari", "gerek", "gereken", "olası", "muhtemel", "tabii", "yani", "işte", "falan", "filan", "vesaire", "vs",
            "vb", "gibisi", "kadarını", "kadarini", "buyur", "bakar", "bakabilir", "misin", "misiniz", "lazım", "lazim",
            "gerekli", "hani", "peki", "aç", "ac", "kapa", "başlat", "baslat", "çalıştır", "calistir", "gönder", "gonder",
            "al", "ver", "yükle", "yukle", "indir", "kaydet", "düzenle", "duzenle", "görüntüle", "goruntule", "okut",
            "yazdır", "yazdir", "paylaş", "paylas", "taşı", "tasi", "kopyala", "yapıştır", "yapistir", "kes", "yenile",
            "güncelle", "guncelle", "bulabilir", "getirebilir", "gösterebilir", "gosterebilir", "musun", "müsün", "mısın",
            "hatırlıyorum", "hatirliyorum", "sanki", "vardı", "vardi", "olabilir", "olmalı", "olmali", "listesi", "liste",
            "hepsi", "hepsini", "tümünü", "tumunu", "tümü", "tumu", "alakalı", "alakali", "yönelik", "yonelik", "konu",
            "konusu", "hazırlanan", "hazirlanan", "hazırlanmış", "hazirlanmis", "yazılan", "yazilan", "yazılmış",
            "yazilmis", "gönderilen", "gonderilen", "gönderilmiş", "gonderilmis", "alınan", "alinan", "boyut", "boyutu",
            "boyutlu", "boyutunda", "boyutundaki"
        };
        // A plain array, not a set. It takes effect only through the loop that adds it to
        // StopWords. Entries already in StopWords ('misiniz', 'bulur', 'arar', 'alınan', 'herşey',
        // 'şey', 'nereye', 'bulunan', 'getirir', 'bakar') are ignored by HashSet.Add. 'bir' and
        // 'bi' become stop words here even though they are also TrUnits keys.
        ExtraStopWords = new[]
        {
            "merhaba", "merhabalar", "selam", "selamlar", "günaydın", "gunaydin", "iyi", "günler", "gunler", "akşamlar",
            "aksamlar", "teşekkürler", "tesekkurler", "teşekkür", "tesekkur", "sağol", "sagol", "sağolun", "sagolun",
            "ederim", "etsem", "edebilir", "zahmet", "yardımcı", "yardimci", "olur", "olursan", "olursanız", "misiniz",
            "mısınız", "musunuz", "müsünüz", "mıyım", "miyim", "müyüm", "muyum", "mıydı", "miydi", "muydu", "müydü", "bir",
            "bi", "birkaç", "birkac", "her", "şey", "sey", "şeyler", "seyler", "herşey", "hersey", "kendi", "kendim",
            "kendimin", "şunu", "sunu", "bunu", "onu", "onları", "onlari", "kim", "kimin", "kime", "kimden", "neler",
            "nelerdir", "hangisinde", "hangilerinde", "nereye", "neresi", "ait", "aittir", "olarak", "tarafından",
            "tarafindan", "ilişkili", "iliskili", "dahil", "tip", "tipi", "tipinde", "türü", "turu", "türünde", "turunde",
            "türündeki", "turundeki", "format", "formatı", "formati", "formatında", "formatinda", "formatındaki",
            "formatindaki", "uzantı", "uzanti", "uzantılı", "uzantili", "uzantısı", "uzantisi", "uzantısında",
            "uzantisinda", "bulur", "gösterir", "gosterir", "getirir", "arar", "bakar", "açar", "acar", "bulsana",
            "göstersene", "gostersene", "getirsene", "listelesene", "arasana", "baksana", "bulmam", "bulmamız", "bulmamiz",
            "görmek", "gormek", "bakmak", "açmak", "acmak", "getirmek", "listelemek", "aramak", "aldım", "aldim", "attım",
            "attim", "yazdım", "yazdim", "baktım", "baktim", "açtım", "actim", "sildim", "buldum", "gördüm", "gordum",
            "koydum", "ekledim", "aldık", "aldik", "attık", "attik", "gönderdim", "gonderdim", "indirdim", "kaydettim",
            "hazırladım", "hazirladim", "oluşturdum", "olusturdum", "düzenledim", "duzenledim", "yükledim", "yukledim",
            "taradım", "taradim", "imzaladım", "imzaladim", "çektim", "cektim", "istedim", "aradım", "aradim", "bulamadım",
            "bulamadim", "bulamıyorum", "bulamiyorum", "gönderen", "gonderen", "hazırlayan", "hazirlayan", "oluşturan",
            "olusturan", "düzenleyen", "duzenleyen", "ekleyen", "yükleyen", "yukleyen", "indiren", "kaydeden",
            "imzalayan", "onaylayan", "paylaşan", "paylasan", "alınan", "alinan", "atılan", "atilan", "açılan", "acilan",
            "silinen", "bulunan", "yapılan", "yapilan", "edilen", "kalan", "giden", "gelen", "hali", "hâli", "halini",
            "hâlini", "halleri", "no", "nolu", "numaralı", "numarali"
        };
        // Created empty. The loops at the end fill it, and they must run after ExtraStopWords is
        // merged into StopWords; otherwise the extra words would be missing from this set.
        ContainsNoise = new HashSet<string>(KeyCmp);

        // Four roots, with 'dokuman' only in ASCII form. For example, removing 'dosya' from
        // 'dosyalarinda' leaves 'larinda', a tail that FileNounTailRegex accepts.
        FileNounRoots = new[] { "dosya", "belge", "evrak", "dokuman" };
        // Anchored at both ends, and every part is optional, so the empty string matches. The
        // vowel classes list only i, u, a and e. The tail 'lari' therefore matches, while 'ları'
        // with a dotless ı does not. Trace of 'larinda': 'lar', then the possessive 'i', then the
        // locative 'nda'. 'sina' is 's' plus 'i', then 'na'.
        FileNounTailRegex = new Regex(@"^(?:l[ae]r)?(?:[iu]m[iu]z|[iu]n[iu]z|[iu]m|[iu]n|s[iu]|l[ae]r[iu]|[iu])?(?:n?(?:[iu]n|[iu]|[ae]|d[ae]ki|t[ae]ki|d[ae]n|t[ae]n|d[ae]|t[ae])|y[iuae]|yl[ae])?$", RegexOptions.Compiled);
        // Anchored only at the end, so it tests how a word ends. 'aldigim' ends in 'digim'.
        // 'geliyor' ends in 'iyor'. 'yazmis' ends in 'mis'. The vowel-plus-l-or-n form also
        // accepts plain words such as 'gelen'. As in FileNounTailRegex, only ASCII vowels appear
        // in the classes.
        VerbNoiseRegex = new Regex(@"(?:[dt][iu]g[iu](?:m[iu]z|n[iu]z|m|n)?(?:l[ae]r[iu]?)?(?:n?[iu]|n?[ae]|n?d[ae](?:ki)?|n?d[ae]n)?|[dt][iu]kl[ae]r(?:[iu]m[iu]z|[iu]n[iu]z|[iu]m|[iu]n|[iu])?[iu]?|[aeiou][ln][ae]n(?:l[ae]r[iu]?)?|m[iu]s(?:t[iu]r|l[ae]r|[iu]m|s[iu]n)?|[iu]?yor(?:[iu]m|s[iu]n|[iu]z|s[iu]n[iu]z|l[ae]r|d[iu]m?|d[iu]k)?|[dt][iu](?:k|n[iu]z)|[ae]bil[iu]r(?:s[iu]n|m[iu]s[iu]n|m[iu])?)$", RegexOptions.Compiled);
        // The loop at the end turns each entry into an ExtensionMap key whose array is that format
        // with a leading dot, so '7z' maps to '.7z'. Of these entries, only 'iso' already exists
        // in the Turkish map, and TryAdd leaves its array untouched.
        DirectFormats = new[]
        {
            "zip", "rar", "7z", "mp3", "mp4", "wav", "m4a", "flac", "png", "jpg", "jpeg", "jfif", "gif", "bmp", "tif", "tiff",
            "webp", "heic", "msg", "eml", "pst", "ods", "odp", "md", "dwg", "dxf", "psd", "mkv", "mov", "avi", "wmv", "ppsx",
            "xlsm", "sqlite", "iso"
        };
        // Group 1 captures text inside straight double quotes and group 2 text inside curly
        // quotes. Empty quotes never match, because each group needs at least one character. A
        // straight opening quote paired with a curly closing one matches neither alternative.
        PhraseRegex = new Regex(@"""([^""]+)""|“([^”]+)”", RegexOptions.Compiled);

        // Three numeric parts of one to two, one to two and four digits, each separated by . or /,
        // twice, joined by a dash, comma or connector word; for '01.02.2023 ile 05.02.2023',
        // groups 1–6 are 01, 02, 2023, 05, 02, 2023. Like most patterns here, it has no
        // IgnoreCase, so 'İle' or 'TO' are not accepted as written.
        ExplicitRangeRegex = new Regex(@"\b(\d{1,2})[.\/](\d{1,2})[.\/](\d{4})\s*(?:-|–|—|ile|ila|ve|,|to|and|until|till)\s*(\d{1,2})[.\/](\d{1,2})[.\/](\d{4})\b", RegexOptions.Compiled);
        // Each separator is matched independently, so mixed forms like '15.03/2024' match too. The
        // digits are not range-checked, so '99.99.2024' matches as well.
        ExplicitDateRegex = new Regex(@"\b(\d{1,2})[.\/](\d{1,2})[.\/](\d{4})\b", RegexOptions.Compiled);
        // The optional apostrophe plus up to four letters absorbs case endings: '2020'den önce'
        // captures 2020. .NET treats Turkish letters as word characters, so \b behaves correctly
        // next to them.
        BeforeYearRegex = new Regex(@"\b(\d{4})(?:'?[a-zçğıöşü]{0,4})?\s+(?:önce|öncesi|öncesinde|oncesi|oncesinde|öncesine)\b", RegexOptions.Compiled);
        // Mirror of BeforeYearRegex: '2019'dan sonrası' captures 2019.
        AfterYearRegex = new Regex(@"\b(\d{4})(?:'?[a-zçğıöşü]{0,4})?\s+(?:sonra|sonrası|sonrasında|sonrasi|sonrasinda)\b", RegexOptions.Compiled);
        // '2021 yılına ait' captures 2021. The trailing lookahead requires whitespace or end of
        // text after the match, in place of \b.
        YearOnlyRegex = new Regex(@"\b(\d{4})(?:'?[a-zçğıöşü]{0,4})?\s+(?:yıl|yil|sene)[a-zçğıöşü]*(?:\s+(?:ait|içinde|icinde|içerisinde|icerisinde|boyunca|zarfında|zarfinda))?(?=\s|$)", RegexOptions.Compiled);
        // The apostrophe is required: '2021'de' and '2021’deki' match, but '2021de' does not.
        YearLocativeRegex = new Regex(@"\b(\d{4})['’](?:da|de|ta|te|daki|deki|taki|teki)(?=\s|$)", RegexOptions.Compiled);
        // '2020 ile 2023 yılları arasında' captures 2020 and 2023: 'ile' is the connector,
        // 'yılları' fills the optional year-word slot, and 'arasında' fills the final one.
        // '2020-01-15' does not match, because the second number must have four digits.
        YearRangeRegex = new Regex(@"\b(\d{4})(?:['’]?[a-zçğıöşü]{0,4})?(?:\s+(?:yılı|yili|senesi))?\s*(?:-|–|—|ile|ila)\s*(\d{4})(?:['’]?[a-zçğıöşü]{0,4})?(?:\s+(?:yıl|yil|sene)[a-zçğıöşü]*)?(?:\s+(?:arası|arasi|arasında|arasinda|arasındaki|arasindaki))?(?=\s|$)", RegexOptions.Compiled);
        // The two orders land in different groups: '2023 mart' fills groups 1 and 2, while 'mart
        // 2023' fills groups 3 and 4.
        MonthYearRegex = new Regex(@"\b(?:(\d{4})\s+(ocak|şubat|subat|mart|nisan|mayıs|mayis|haziran|temmuz|ağustos|agustos|eylül|eylul|ekim|kasım|kasim|aralık|aralik)|(ocak|şubat|subat|mart|nisan|mayıs|mayis|haziran|temmuz|ağustos|agustos|eylül|eylul|ekim|kasım|kasim|aralık|aralik)\s+(\d{4}))\b", RegexOptions.Compiled);
        // 'son üç ay' gives group 1 'üç' and group 2 'ay'. A bare 'son hafta' also matches, with
        // group 1 empty. 'geçen hafta' does not match, because the 'geçen' branch needs a number;
        // PeriodRegex covers that form.
        CountRangeRegex = new Regex(@"\b(?:(?:son|geçen|gecen|önceki|onceki|geçtiğimiz|gectigimiz)\s+(\d+|birkaç|birkac|bir\s+kaç|bir\s+kac|(?:bir|iki|üç|uç|uc|dört|dort|beş|bes|altı|alti|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|kirk|elli|altmış|altmis|yetmiş|yetmis|seksen|doksan|yüz|yuz|bin)(?:\s+(?:bir|iki|üç|uç|uc|dört|dort|beş|bes|altı|alti|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|kirk|elli|altmış|altmis|yetmiş|yetmis|seksen|doksan|yüz|yuz|bin))*)|son)\s+(gün|gun|hafta|ay|yıl|yil|sene)(?:lık|lik|luk|lük|dır|dir|dur|dür|tır|tir|tur|tür|ın|in|un|ün|nın|nin|nun|nün|ı|i|u|ü|da|de|ta|te|dan|den|tan|ten|daki|deki|taki|teki|dır|dir|ki|lar|ler|ları|leri)?\b", RegexOptions.Compiled);
        // Number words may repeat, so 'yirmi beş gün önce' gives group 1 'yirmi beş', group 2
        // 'gün' and group 3 'önce'. 'önce\w*' also takes longer forms such as 'önceki'.
        AgoRegex = new Regex(@"\b(\d+|birkaç|birkac|bir\s+kaç|bir\s+kac|(?:bir|iki|üç|uç|uc|dört|dort|beş|bes|altı|alti|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|kirk|elli|altmış|altmis|yetmiş|yetmis|seksen|doksan|yüz|yuz|bin)(?:\s+(?:bir|iki|üç|uç|uc|dört|dort|beş|bes|altı|alti|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|kirk|elli|altmış|altmis|yetmiş|yetmis|seksen|doksan|yüz|yuz|bin))*)\s+(gün|gun|hafta|ay|yıl|yil|sene)\s+(önce\w*|once\w*|evvel\w*)", RegexOptions.Compiled);
        // 'son 2 saat içinde' gives groups 'son', '2', 'saat', 'içinde'. 'yarım saat önce' gives
        // group 2 'yarım'. Up to five letters or apostrophes may follow the unit, as in 'saattir'.
        HourRegex = new Regex(@"\b(?:(son)\s+)?(\d+|yarım|yarim|(?:bir|iki|üç|uç|uc|dört|dort|beş|bes|altı|alti|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|kirk|elli|altmış|altmis|yetmiş|yetmis|seksen|doksan|yüz|yuz|bin)(?:\s+(?:bir|iki|üç|uç|uc|dört|dort|beş|bes|altı|alti|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|kirk|elli|altmış|altmis|yetmiş|yetmis|seksen|doksan|yüz|yuz|bin))*)\s+(saat|dakika|dk)[a-zçğıöşü']{0,5}(?:\s+(önce\w*|once\w*|içinde|icinde|içerisinde|icerisinde))?(?=\s|$)", RegexOptions.Compiled);
        // 'iki hafta sonra' gives 'iki', 'hafta', 'sonra'. The closing \b rejects 'sonrası',
        // because another letter follows 'sonra'.
        FutureRegex = new Regex(@"\b(\d+|birkaç|birkac|bir\s+kaç|bir\s+kac|(?:bir|iki|üç|uç|uc|dört|dort|beş|bes|altı|alti|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|kirk|elli|altmış|altmis|yetmiş|yetmis|seksen|doksan|yüz|yuz|bin)(?:\s+(?:bir|iki|üç|uç|uc|dört|dort|beş|bes|altı|alti|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|kirk|elli|altmış|altmis|yetmiş|yetmis|seksen|doksan|yüz|yuz|bin))*)\s+(gün|gun|hafta|ay|yıl|yil|sene)\s+(sonra)\b", RegexOptions.Compiled);
        // 'son 3 gün içinde' and 'bir hafta içinde' both match; 'son' is optional. The same text
        // can also satisfy CountRangeRegex.
        WithinRegex = new Regex(@"\b(?:son\s+)?(\d+|birkaç|birkac|bir\s+kaç|bir\s+kac|(?:bir|iki|üç|uç|uc|dört|dort|beş|bes|altı|alti|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|kirk|elli|altmış|altmis|yetmiş|yetmis|seksen|doksan|yüz|yuz|bin)(?:\s+(?:bir|iki|üç|uç|uc|dört|dort|beş|bes|altı|alti|yedi|sekiz|dokuz|on|yirmi|otuz|kırk|kirk|elli|altmış|altmis|yetmiş|yetmis|seksen|doksan|yüz|yuz|bin))*)\s+(gün|gun|hafta|ay|yıl|yil|sene)(?:lık|lik|luk|lük|dır|dir|dur|dür|tır|tir|tur|tür|ın|in|un|ün|nın|nin|nun|nün|ı|i|u|ü|da|de|ta|te|dan|den|tan|ten|daki|deki|taki|teki|dır|dir|ki|lar|ler|ları|leri)?\s+(?:içinde|icinde|içerisinde|icerisinde|zarfında|zarfinda|boyunca)\b", RegexOptions.Compiled);
        // Whitespace is required around the separator, so '2024-01-01 - 2024-02-01' matches, but
        // '2024-01-01–2024-02-01' does not.
        IsoRangeRegex = new Regex(@"\b(\d{4})-(\d{1,2})-(\d{1,2})\s+(?:-|–|—|ile|ila|ve|to|and|until|till)\s+(\d{4})-(\d{1,2})-(\d{1,2})\b", RegexOptions.Compiled);
        // '01.02.2023'ten sonra' fills groups 1–3 and gives group 7 'sonra'. An ISO date such as
        // '2023-02-01 öncesi' fills groups 4–6 instead.
        DateRelativeRegex = new Regex(@"\b(?:(\d{1,2})[.\/](\d{1,2})[.\/](\d{4})|(\d{4})-(\d{1,2})-(\d{1,2}))(?:'?[a-zçğıöşü]{0,5})?\s+(önce\w*|once\w*|sonra\w*|beri|itibaren|bu\s+yana|kadar)\b", RegexOptions.Compiled);
        // '2020 yılından sonra' captures 2020 and 'sonra': 'yılı' plus 'ndan' fill the optional
        // year-word slot.
        YearRelativeRegex = new Regex(@"\b(\d{4})(?:'?[a-zçğıöşü]{0,5})?(?:\s+(?:yılı|yili|senesi)[a-zçğıöşü]{0,5})?\s+(önce\w*|once\w*|sonra\w*|beri|itibaren|bu\s+yana|kadar)\b", RegexOptions.Compiled);
        // '15 mart 2023'ten sonra' gives 15, mart, 2023 and sonra. The year group stays empty when
        // no four-digit year follows the month.
        DayMonthRelativeRegex = new Regex(@"\b(\d{1,2})\s+(ocak|şubat|subat|mart|nisan|mayıs|mayis|haziran|temmuz|ağustos|agustos|eylül|eylul|ekim|kasım|kasim|aralık|aralik)[a-zçğıöşü'’]{0,5}(?:\s+(\d{4})[a-zçğıöşü'’]{0,5})?\s+(önce\w*|once\w*|sonra\w*|beri|itibaren|bu\s+yana|kadar)\b", RegexOptions.Compiled);
        // 'ocak-mart 2024 arası' gives ocak, mart and 2024. The trailing 'arası' phrase is
        // optional.
        MonthRangeRegex = new Regex(@"\b(ocak|şubat|subat|mart|nisan|mayıs|mayis|haziran|temmuz|ağustos|agustos|eylül|eylul|ekim|kasım|kasim|aralık|aralik)[a-zçğıöşü'’]{0,4}\s*(?:-|–|ile|ila)\s*(ocak|şubat|subat|mart|nisan|mayıs|mayis|haziran|temmuz|ağustos|agustos|eylül|eylul|ekim|kasım|kasim|aralık|aralik)[a-zçğıöşü'’]{0,6}(?:\s+(\d{4}))?(?:\s+(?:ay(?:ı|i|ları|lari))?\s*(?:arası|arasi|arasında|arasinda|arasındaki|arasindaki))?(?=\s|$)", RegexOptions.Compiled);
        // 'mart 2023'ten sonra' gives mart, 2023 and sonra. Up to six letters or apostrophes may
        // follow the month or year.
        MonthRelativeRegex = new Regex(@"\b(ocak|şubat|subat|mart|nisan|mayıs|mayis|haziran|temmuz|ağustos|agustos|eylül|eylul|ekim|kasım|kasim|aralık|aralik)(?:\s+(\d{4}))?(?:\s+ay)?[a-zçğıöşü'’]{0,6}\s+(önce\w*|once\w*|sonra\w*|beri|itibaren|bu\s+yana|kadar)\b", RegexOptions.Compiled);
        // 'yıl başından beri' captures 'yıl': 'başı' is followed by 'ndan'. Because the space is
        // \s*, the joined spelling 'yılbaşından' matches too.
        PeriodStartRegex = new Regex(@"\b(yıl|yil|ay|hafta)\s*(?:başı|basi)(?:ndan)?\s+(?:beri|itibaren|bu\s+yana)\b", RegexOptions.Compiled);
        // '15 mart 2024' gives 15, mart and 2024. '3 ocakta' matches with the suffix 'ta' and an
        // empty year group.
        DayMonthRegex = new Regex(@"\b(\d{1,2})\s+(ocak|şubat|subat|mart|nisan|mayıs|mayis|haziran|temmuz|ağustos|agustos|eylül|eylul|ekim|kasım|kasim|aralık|aralik)[a-zçğıöşü']{0,5}(?:\s+(\d{4}))?\b", RegexOptions.Compiled);
        // A month alone never matches here; it must be followed by ' ay…' or a locative ending.
        // 'geçen mart ayında' gives group 1 'geçen' and group 2 'mart'. 'martta' matches through
        // 'ta'.
        MonthOnlyRegex = new Regex(@"\b(?:(bu|geçen|gecen|önceki|onceki|geçtiğimiz|gectigimiz)\s+)?(ocak|şubat|subat|mart|nisan|mayıs|mayis|haziran|temmuz|ağustos|agustos|eylül|eylul|ekim|kasım|kasim|aralık|aralik)(?:\s+ay(?:ı|i|ında|inda|ındaki|indaki)|'?(?:ta|da|te|de|nda|nde|ında|inde|taki|daki|teki|deki))\b", RegexOptions.Compiled);
        IsoDateRegex = new Regex(@"\b(\d{4})-(\d{1,2})-(\d{1,2})\b", RegexOptions.Compiled);
        // At a given starting point, alternatives are tried in the order written. 'en son eklenen'
        // is therefore captured whole, because it comes before the shorter 'en son', which is
        // tried last.
        VagueRecentRegex = new Regex(@"\b(yakın zamanda|yakin zamanda|son zamanlarda|yakınlarda|yakinlarda|yeni eklenen|yeni oluşturulan|yeni olusturulan|en son eklenen|son eklenen|en son değiştirilen|en son degistirilen|son değiştirilen|son degistirilen|geçenlerde|gecenlerde|son günlerde|son gunlerde|bu aralar|bu günlerde|bu gunlerde|en yeni|en güncel|en guncel|en son)\b", RegexOptions.Compiled);
        // The file noun sits inside a lookahead, so 'eski dosyalar' matches only 'eski ' and the
        // noun stays outside the matched text.
        VagueOldRegex = new Regex(@"\b(çok\s+eski|cok\s+eski|eski)\s+(?=(?:dosya|belge|evrak|doküman|dokuman|kayıt|kayit|pdf|word|excel)\w*)", RegexOptions.Compiled);
        // 'geçen ayın' gives group 1 'geçen' and group 2 'ay', with 'ın' taken by the optional
        // suffix list.
        PeriodRegex = new Regex(@"\b(bu|geçen|gecen|önceki|onceki|geçtiğimiz|gectigimiz|içinde bulunduğumuz|icinde bulundugumuz)\s+(hafta|ay|yıl|yil|sene)(?:lık|lik|luk|lük|dır|dir|dur|dür|tır|tir|tur|tür|ın|in|un|ün|nın|nin|nun|nün|ı|i|u|ü|da|de|ta|te|dan|den|tan|ten|daki|deki|taki|teki|dır|dir|ki|lar|ler|ları|leri)?\b", RegexOptions.Compiled);
        // Both one-word and two-word day expressions are listed. The closing \b keeps 'dün' from
        // matching inside a longer word such as 'dünya'.
        DayRegex = new Regex(@"\b(bugün|bugun|bugünkü|bugunku|dün|dun|dünkü|dunku|evvelki gün|önceki gün|onceki gun)\b", RegexOptions.Compiled);
        // 'geçen haftanın cuma günü' gives 'geçen' and 'cuma'. 'pazartesi' is listed before
        // 'pazar'. This order matters: 'pazar' plus four optional letters 'tesi' would also
        // satisfy the pattern and capture the wrong day.
        DayNameRegex = new Regex(@"\b(bu|geçen|gecen|gelecek|önümüzdeki|onumuzdeki|geçtiğimiz|gectigimiz)\s+(?:hafta(?:nın|nin)?\s+)?(pazartesi|salı|sali|çarşamba|carsamba|perşembe|persembe|cumartesi|cuma|pazar)(?:[a-zçğıöşü']{0,4})?(?:\s+(?:günü|gunu))?\b", RegexOptions.Compiled);
        // Has no capture groups; only the whole match carries information. It accepts 'dün ve
        // bugün', 'dünden beri', 'dünden bugüne' and 'dundan beri'.
        YesterdayTodayRegex = new Regex(@"\b(?:dün|dun)(?:\s+(?:ve|ile)\s+(?:bugün|bugun)|den\s+(?:beri|bugüne|bugune|itibaren)|dan\s+beri)\b", RegexOptions.Compiled);
        // '2023'ün ilk çeyreği' gives group 2 '2023' and group 3 'ilk'. 'geçen yılın son çeyreği'
        // gives group 1 'geçen' and group 3 'son'. '3. çeyrek' gives group 3 '3.'.
        QuarterRegex = new Regex(@"\b(?:(?:(geçen|gecen|bu)\s+(?:yıl|yil|sene)(?:ın|in|nin)?|(\d{4})(?:['’]?[a-zçğıöşü]{0,4})?(?:\s+(?:yılının|yilinin|yılı|yili))?)\s+)?(ilk|birinci|ikinci|üçüncü|ucuncu|son|dördüncü|dorduncu|[1-4]\.)\s+(?:çeyrek|ceyrek|çeyre[ğg][iı]\w*|ceyreg[iı]\w*)", RegexOptions.Compiled);

        // 'in the last 3 weeks' gives groups 'in', 'last', '3' and 'week'. The plural s sits
        // outside group 4. 'past week' leaves groups 1 and 3 empty.
        EnLastPeriodRegex = new Regex(@"\b(?:(in|within|over|during)\s+(?:the\s+)?)?(last|past|previous|prior)\s+(?:(\d+|a\s+couple\s+of|a\s+couple|couple\s+of|couple|a\s+few|few|several|an?|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|fifteen|twenty|thirty)\s+)?(day|week|month|year)s?\b", RegexOptions.Compiled);
        // 'a couple of days ago' gives group 1 'a couple of', which is an EnNumberWords key, and
        // group 2 'day'.
        EnAgoRegex = new Regex(@"\b(\d+|a\s+couple\s+of|a\s+couple|couple\s+of|couple|a\s+few|few|several|an?|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|fifteen|twenty|thirty)\s+(day|week|month|year)s?\s+ago\b", RegexOptions.Compiled);
        // Covers only week, month and year; 'this day' does not match.
        EnThisPeriodRegex = new Regex(@"\b(?:this|current)\s+(week|month|year)\b", RegexOptions.Compiled);
        // Longer phrases start earlier in the text, so 'the day before yesterday' wins over the
        // 'yesterday' inside it.
        EnDayRegex = new Regex(@"\b(the\s+day\s+before\s+yesterday|day\s+before\s+yesterday|yesterday|today)\b", RegexOptions.Compiled);
        // Accepts 'last', 'this' or 'on' before a weekday name; a bare weekday name does not
        // match.
        EnDayNameRegex = new Regex(@"\b(last|this|on)\s+(monday|tuesday|wednesday|thursday|friday|saturday|sunday)\b", RegexOptions.Compiled);
        // 'between 2019 and 2021' and 'from 2019 to 2021' give the two years. The 'from' form also
        // satisfies EnRelativeYearRegex.
        EnBetweenYearsRegex = new Regex(@"\b(?:between|from)\s+(\d{4})\s+(?:and|to|until|till|-)\s+(\d{4})\b", RegexOptions.Compiled);
        // 'since 2023-01-05' fills groups 5–7. 'before 01/02/2023' fills groups 2–4. Group 1 holds
        // the relation word.
        EnRelativeDateRegex = new Regex(@"\b(before|after|since|until|till|from|prior\s+to)\s+(?:(\d{1,2})[.\/](\d{1,2})[.\/](\d{4})|(\d{4})-(\d{1,2})-(\d{1,2}))\b", RegexOptions.Compiled);
        // 'prior to 2020' captures 'prior to' as group 1, with whatever spaces separate the two
        // words.
        EnRelativeYearRegex = new Regex(@"\b(before|after|since|until|till|from|prior\s+to)\s+(\d{4})\b", RegexOptions.Compiled);
        // '2021' only counts when it follows 'in', 'during', 'of', 'for' or 'throughout'.
        EnInYearRegex = new Regex(@"\b(?:in|during|of|for|throughout)\s+(\d{4})\b", RegexOptions.Compiled);
        // '3rd of march, 2024' fills groups 1, 2 and 5. 'march 3rd 2024' fills groups 3, 4 and 5.
        // The year group is optional in both orders.
        EnDayMonthRegex = new Regex(@"\b(?:(\d{1,2})(?:st|nd|rd|th)?\s+(?:of\s+)?(january|february|march|april|may|june|july|august|september|october|november|december|jan|feb|mar|apr|jun|jul|aug|sept|sep|oct|nov|dec)|(january|february|march|april|may|june|july|august|september|october|november|december|jan|feb|mar|apr|jun|jul|aug|sept|sep|oct|nov|dec)\s+(\d{1,2})(?:st|nd|rd|th)?)(?:,?\s+(\d{4}))?\b", RegexOptions.Compiled);
        // 'march of 2024' gives 'march' and '2024'.
        EnMonthYearRegex = new Regex(@"\b(january|february|march|april|may|june|july|august|september|october|november|december|jan|feb|mar|apr|jun|jul|aug|sept|sep|oct|nov|dec)\s+(?:of\s+)?(\d{4})\b", RegexOptions.Compiled);
        // A month counts only after one of the six listed words, so a lone 'may' or 'march' does
        // not match.
        EnMonthOnlyRegex = new Regex(@"\b(in|during|last|this|from|since)\s+(january|february|march|april|may|june|july|august|september|october|november|december|jan|feb|mar|apr|jun|jul|aug|sept|sep|oct|nov|dec)\b", RegexOptions.Compiled);
        // 'recently added' is listed first, so it is captured whole instead of stopping at
        // 'recently'.
        EnRecentRegex = new Regex(@"\b(recently\s+(?:added|modified|changed|created|updated|saved)|most\s+recent|recently|recent|lately|newest|latest)\b", RegexOptions.Compiled);
        // As in VagueOldRegex, the noun is only looked ahead at: 'old files' matches 'old '.
        EnOldRegex = new Regex(@"\b(very\s+old|old)\s+(?=(?:files?|documents?|docs?|pdfs?|records?|reports?|photos?|images?)\b)", RegexOptions.Compiled);

        // The lookbehind stops a letter in the middle of a word from being read as a drive. Only
        // lower-case ASCII drive letters qualify. Group 2 stops at whitespace or quotes.
        // 'c:\projeler\2024'te klasöründe' gives group 1 'c' and group 2 'projeler\2024', and also
        // consumes the apostrophe suffix and the folder word. A path containing a space is cut at
        // that space.
        FullPathRegex = new Regex(@"(?<![\w])([a-z]):[\\/]([^\s""']*)(?:['’][a-zçğıöşü]{0,6})?(?:\s+(?:içinde|icinde|içindeki|icindeki|içerisinde|icerisinde|altında|altinda|altındaki|altindaki|klasöründe|klasorunde|klasöründeki|klasorundeki|dizininde|dizinindeki)(?=\s|$))?", RegexOptions.Compiled);
        // Accepts 'd:', 'd: disk', 'd sürücüsünde' and 'd drive'. Whitespace or end of text must
        // follow. 'c:\x' does not match here, because '\' follows the colon; FullPathRegex covers
        // that case.
        DriveRegex = new Regex(@"\b([a-z])(?::\s+(?:sürücü|surucu|disk|drive)[a-zçğıöşü]*|:|\s+(?:sürücü|surucu|disk|drive)[a-zçğıöşü]*)(?=\s|$)", RegexOptions.Compiled);
        // Each tuple holds a search word or stem, an array of folder names, an int, a Turkish
        // label and an English label. The desktop stems 'masaüst'/'masaust' omit their final
        // letter. The int is 0 for the desktop, downloads and OneDrive entries, 2 for the Turkish
        // possessive forms such as 'belgelerim', and 1 for the bare English names 'documents',
        // 'pictures', 'music' and 'videos'.
        KnownFolders = new (string, string[], int, string, string)[]
        {
            ("masaüst", new[] { "desktop", "masaüstü" }, 0, "Masaüstü", "Desktop"),
            ("masaust", new[] { "desktop", "masaüstü" }, 0, "Masaüstü", "Desktop"),
            ("desktop", new[] { "desktop" }, 0, "Masaüstü", "Desktop"),
            ("indirilenler", new[] { "downloads", "indirilenler" }, 0, "İndirilenler", "Downloads"),
            ("indirdiklerim", new[] { "downloads", "indirilenler" }, 0, "İndirilenler", "Downloads"),
            ("downloads", new[] { "downloads" }, 0, "İndirilenler", "Downloads"),
            ("belgelerim", new[] { "documents", "belgelerim" }, 2, "Belgeler", "Documents"),
            ("resimlerim", new[] { "pictures", "resimler" }, 2, "Resimler", "Pictures"),
            ("videolarım", new[] { "videos", "videolar" }, 2, "Videolar", "Videos"),
            ("videolarim", new[] { "videos", "videolar" }, 2, "Videolar", "Videos"),
            ("müziklerim", new[] { "music", "müzik" }, 2, "Müzik", "Music"),
            ("muziklerim", new[] { "music", "müzik" }, 2, "Müzik", "Music"),
            ("onedrive", new[] { "onedrive" }, 0, "OneDrive", "OneDrive"),
            ("documents", new[] { "documents", "belgelerim" }, 1, "Belgeler", "Documents"),
            ("pictures", new[] { "pictures", "resimler" }, 1, "Resimler", "Pictures"),
            ("music", new[] { "music", "müzik" }, 1, "Müzik", "Music"),
            ("videos", new[] { "videos", "videolar" }, 1, "Videolar", "Videos")
        };
        // Anchored at both ends, so the whole tail must be one locative or ablative ending, such
        // as 'nda', 'daki' or 'ten'.
        LocativeTailRegex = new Regex(@"^(?:n?d[ae](?:ki)?|n?t[ae](?:ki)?|n?d[ae]n|n?t[ae]n)$", RegexOptions.Compiled);
        // Only multi-word or compound forms are listed. A plain 'veya' does not match, and the \b
        // keeps 'yahut' from matching inside 'veyahut'.
        OrConnectorRegex = new Regex(@"\b(ya da|yahut|veyahut|veya da)\b", RegexOptions.Compiled);
        // Phrase counterpart of ExactTriggers and EnExactTriggers, with Turkish and English
        // multi-word forms.
        ExactPhraseRegex = new Regex(@"\b(tam olarak|tam eşleşme|tam eslesme|tam eşleşen|tam eslesen|kelimesi kelimesine|harfi harfine|olduğu gibi|oldugu gibi|exact match|exactly matching|word for word)\b", RegexOptions.Compiled);
        // Phrase counterpart of FuzzyTriggers, with the Turkish and English spellings.
        FuzzyPhraseRegex = new Regex(@"\b(yazım hatası|yazim hatasi|yazım hatalı|yazim hatali|yanlış yazılmış|yanlis yazilmis|hatalı yazılmış|hatali yazilmis|yakın yazım|yakin yazim|benzer yazım|benzer yazim|hatalı yazım|hatali yazim|yaklaşık yazım|yaklasik yazim|misspelled|misspelling|similar spelling|approximate spelling|with typos|with a typo)\b", RegexOptions.Compiled);

        // Accepts comma or dot decimals: '1,5 mb' gives '1,5' and 'mb'. There is no IgnoreCase, so
        // 'MB' does not match, unlike the size patterns below that set it.
        SizeRegex = new Regex(@"\b(\d+(?:[.,]\d+)?)\s*(kb|mb|gb|tb|kilobytes?|megabytes?|gigabytes?|terabytes?|kilobayt|megabayt|gigabayt|terabayt)\b", RegexOptions.Compiled);
        // '10 mb'tan büyük' gives 10, mb and büyük, with "'tan" taken by the optional suffix. '10
        // mb ve üzeri' gives group 3 'üzeri'. There is no leading \b.
        SizeCompareRegex = new Regex(@"(\d+(?:[.,]\d+)?)\s*(kb|mb|gb|tb|kilobytes?|megabytes?|gigabytes?|terabytes?|kilobayt|megabayt|gigabayt|terabayt)(?:'?[a-zçğıöşü]{0,3})?\s*(?:ve\s+)?(büyük\w*|buyuk\w*|küçük\w*|kucuk\w*|fazla|az|yüksek|düşük|üst\w*|ust\w*|üzer\w*|uzer\w*|alt\w*|aşağı\w*|asagi\w*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // 'en az 5 mb' gives 'az', 5 and mb. 'en fazla 2 gb' gives 'fazla'.
        SizeAtLeastMostRegex = new Regex(@"\ben\s+(az|fazla|çok|cok)\s+(\d+(?:[.,]\d+)?)\s*(kb|mb|gb|tb|kilobytes?|megabytes?|gigabytes?|terabytes?|kilobayt|megabayt|gigabayt|terabayt)(?:'?[a-zçğıöşü]{0,5})?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // 'çok büyük dosyalar' gives group 1 'çok ' and group 2 'büyük'. The noun stays outside
        // the match because it is only looked ahead at.
        VagueSizeRegex = new Regex(@"\b(çok\s+|cok\s+)?(büyük|buyuk|küçük|kucuk|boş|bos|ağır|agir|hafif)\s+(?=(?:dosya|belge|evrak|doküman|dokuman|pdf|video|resim|excel|word|sunum|arşiv|arsiv|kayıt|kayit)\w*)", RegexOptions.Compiled);
        // Both units are required, so '5 mb - 10 mb' matches but '5-10 mb' does not.
        SizeRangeRegex = new Regex(@"(\d+(?:[.,]\d+)?)\s*(kb|mb|gb|tb|kilobytes?|megabytes?|gigabytes?|terabytes?|kilobayt|megabayt|gigabayt|terabayt)\s*(?:-|–|ile|ila|to|and)\s*(\d+(?:[.,]\d+)?)\s*(kb|mb|gb|tb|kilobytes?|megabytes?|gigabytes?|terabytes?|kilobayt|megabayt|gigabayt|terabayt)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // The first unit is optional: 'between 5 and 10 mb' gives 5, an empty group 2, 10 and mb.
        EnSizeBetweenRegex = new Regex(@"\bbetween\s+(\d+(?:[.,]\d+)?)\s*(kb|mb|gb|tb|kilobytes?|megabytes?|gigabytes?|terabytes?|kilobayt|megabayt|gigabayt|terabayt)?\s+and\s+(\d+(?:[.,]\d+)?)\s*(kb|mb|gb|tb|kilobytes?|megabytes?|gigabytes?|terabytes?|kilobayt|megabayt|gigabayt|terabayt)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // 'larger than 10 mb' gives larger, 10 and mb. 'than' is optional, so 'over 1 gb' also
        // matches.
        EnSizeCompareRegex = new Regex(@"\b(larger|bigger|greater|more|over|above|heavier|smaller|less|under|below|lighter)(?:\s+than)?\s+(\d+(?:[.,]\d+)?)\s*(kb|mb|gb|tb|kilobytes?|megabytes?|gigabytes?|terabytes?|kilobayt|megabayt|gigabayt|terabayt)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // The comparison word comes after the size here: '10 mb or larger' gives 10, mb and
        // larger.
        EnSizeAfterRegex = new Regex(@"\b(\d+(?:[.,]\d+)?)\s*(kb|mb|gb|tb|kilobytes?|megabytes?|gigabytes?|terabytes?|kilobayt|megabayt|gigabayt|terabayt)\s+(?:or\s+)?(larger|bigger|greater|more|over|above|smaller|less|under|below)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // 'at least 2 gb' gives least, 2 and gb.
        EnSizeAtRegex = new Regex(@"\bat\s+(least|most)\s+(\d+(?:[.,]\d+)?)\s*(kb|mb|gb|tb|kilobytes?|megabytes?|gigabytes?|terabytes?|kilobayt|megabayt|gigabayt|terabayt)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // 'very large files' gives 'very ' and 'large'. As in VagueSizeRegex, the noun is only
        // looked ahead at.
        EnVagueSizeRegex = new Regex(@"\b(very\s+)?(large|big|huge|small|tiny|empty)\s+(?=(?:files?|documents?|docs?|pdfs?|videos?|images?|photos?|pictures?|spreadsheets?|presentations?|archives?|records?)\b)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Captures one to four whitespace-separated tokens before a content verb. Matching starts
        // at the leftmost position that can succeed, so in 'son yıl bütçe raporu içeren' group 1
        // is all four words, including 'son' and 'yıl'. The verb list is a subset of
        // ContentPostTriggers.
        ContainsPattern = new Regex(@"([^\s]+(?:\s+[^\s]+){0,3})\s+(içeren|iceren|geçen|gecen|geçiyor|geciyor|geçer|gecer|geçmekte|gecmekte|barındıran|barindiran|barındırıyor|barindiriyor|barındırır|barindirir|kapsayan|kapsıyor|kapsiyor|kapsar|içeriyor|iceriyor|içerir|icerir|içermekte|icermekte|bahseden|bahsediyor|bahseder|değinen|deginen|değiniyor|deginiyor|anlatan|anlatıyor|anlatiyor|aktaran|aktarır|aktarir|bulunduran|bulundurur|taşıyan|tasiyan|yazan|yazıyor|yaziyor)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Every entry also appears in EnLanguageHints.
        EnWeakHints = new HashSet<string>(KeyCmp)
        {
            "is", "are", "on", "in", "at", "to", "a", "an", "or", "and", "me", "list", "get", "old", "over", "under", "most",
            "least", "any", "some", "this", "not", "like", "similar", "of", "for", "all", "my", "last", "year", "month",
            "week", "may", "march", "drive"
        };
        NameNounTriggers = new HashSet<string>(KeyCmp) { "adı", "adi", "ismi", "başlığı", "basligi" };
        // Anchored only at the end. 'yasal', 'renkli' and 'içindeki' match, but 'dosyalı' does
        // not, because only ASCII i and u are listed.
        AdjectiveTailRegex = new Regex(@"(?:sel|sal|l[iu]|s[iu]z|ki)$", RegexOptions.Compiled);
        // Accepts 'raporu' (consonant plus u), 'masasi' and 'dosyalari'. Any word ending in a
        // consonant plus i or u also matches, such as 'kedi'.
        PossessiveTailRegex = new Regex(@"(?:s[iu]|l[ae]r[iu]|[^aeiou][iu])$", RegexOptions.Compiled);
        // Sorted longest first. A scan in array order therefore meets 'larından' in
        // 'raporlarından' before 'dan' or a single vowel. OrderByDescending is stable, so endings
        // of equal length keep their written order.
        TrSuffixes = new[]
        {
            "larından", "lerinden", "larındaki", "lerindeki", "larında", "lerinde", "larıyla", "leriyle", "larına", "lerine",
            "larını", "lerini", "lardaki", "lerdeki", "lardan", "lerden", "larım", "lerim", "ların", "lerin", "ları", "leri",
            "larda", "lerde", "lara", "lere", "ndaki", "ndeki", "ndan", "nden", "daki", "deki", "taki", "teki", "ımız",
            "imiz", "umuz", "ümüz", "yla", "yle", "nın", "nin", "nun", "nün", "dan", "den", "tan", "ten", "lar", "ler",
            "nda", "nde", "da", "de", "ta", "te", "sı", "si", "su", "sü", "yı", "yi", "yu", "yü", "ın", "in", "un", "ün",
            "na", "ne", "ya", "ye", "ım", "im", "um", "üm", "ı", "i", "u", "ü", "a", "e"
        }.OrderByDescending(s => s.Length).ToArray();
        // Connectors that may sit between two dates, in Turkish and English.
        DateLabelConnectors = new HashSet<string>(KeyCmp)
        {
            "ile", "ila", "ve", "arası", "arasi", "arasında", "arasinda", "arasındaki", "arasindaki", "and", "to", "until", "till"
        };
        // A whole token must end in one of the listed extensions and may not start with
        // whitespace, a quote, '*' or '.'. 'rapor.pdf' matches, while '.pdf', '*.pdf' and
        // 'Rapor.PDF' do not. 'docx?', 'jpe?g', 'tiff?' and 'html?' each cover two spellings.
        FileNameLiteralRegex = new Regex(@"^[^\s'""*.][^\s'""]*\.(?:pdf|docx?|xlsx?|xlsm|pptx?|txt|csv|rtf|odt|ods|odp|msg|eml|zip|rar|7z|jpe?g|png|gif|tiff?|bmp|mp3|mp4|wav|mkv|mov|avi|json|xml|html?|md|log|dwg|dxf|epub)$", RegexOptions.Compiled);
        // Unanchored: it finds '@' anywhere, or a letter or digit, then one of - / . _ : \, then
        // another letter or digit, as in 'proje-2024' or 'v1.2'.
        CompoundTokenRegex = new Regex(@"@|[\p{L}\p{N}][\-/._:\\][\p{L}\p{N}]", RegexOptions.Compiled);

        // TryAdd never replaces an existing key. A format that already has an entry in the Turkish
        // map keeps that entry's array.
        foreach (var format in DirectFormats)
            ExtensionMap.TryAdd(format, new[] { "." + format });
        // Must run before the ContainsNoise loops, so the extra words reach ContainsNoise too.
        foreach (var word in ExtraStopWords)
            StopWords.Add(word);
        // ContainsNoise becomes a superset of the final StopWords.
        foreach (var word in StopWords)
            ContainsNoise.Add(word);
        // The pre-trigger and path sets follow. ContentPostTriggers, NegationTriggers and the
        // English sets are not copied.
        foreach (var trigger in ContentPreTriggers)
            ContainsNoise.Add(trigger);
        foreach (var trigger in FilenamePreTriggers)
            ContainsNoise.Add(trigger);
        foreach (var trigger in PathPreTriggers)
            ContainsNoise.Add(trigger);
        foreach (var trigger in PathPostTriggers)
            ContainsNoise.Add(trigger);
        // 've', 'ile' and 'ya' are already in StopWords and are ignored as repeats. 'yada',
        // 'yahut' and 'veyahut' are new entries.
        foreach (var connector in new[] { "ve", "ile", "ya", "yada", "veyahut", "yahut" })
            ContainsNoise.Add(connector);
    }
}
