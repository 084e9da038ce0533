using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Odak.Ocr.Layout;

namespace Odak.Ocr;

/// <summary>
/// Language-aware fixes for OCR text.
/// OCR engines that lack a target language in their model's character inventory
/// read certain glyphs as their closest look-alike. For Turkish this shows up as
/// i→I / I→i swaps and as broken words in ALL CAPS.
///
/// Two stages, both triggered only when the page is detected as Turkish:
/// 1) Character map — pure OCR look-alikes (Í→İ) and chars the inventory has
///    no neighbour for (Ì, Ġ, Ğ-variants, Ș, Ý).
/// 2) Uppercase word fix — a word written fully in caps whose only lowercase
///    glyphs are ambiguous on rasterized caps (ç,ş,ö,ü,ı,i,c,s,o,u,v,w,x,z);
///    each lowercase glyph becomes its unambiguous uppercase version
///    (ç→Ç, ş→Ş, ö→Ö, ü→Ü, ı→I, i→İ). Words with unambiguously lowercase
///    letters (ğ, generic latin a, q, y, g, j, p, d, t, h, m, n, k, f, l,
///    r and all digits) or real mixed case (camelCase like YouTube/eBay) are
///    left alone — so branding survives.
/// Spaced numbering codes are joined on every page.
/// </summary>
public static class OcrTextFixer
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private static readonly Regex WordRx = new(@"[\p{L}]+", RegexOptions.Compiled);

    /// <summary>
    /// Tesseract line accumulators join engine symbols with ' ', so numbering
    /// codes come out as "PU.6 .1." / "EK.1 .7." / "M.4.2.7. 7." — a period
    /// stranded with a space before the next number. When the previous chunk is
    /// ALL-CAPS letters ending in '.' AND the next chunk is a number (or the
    /// previous chunk ends in a number AND the next chunk is '.' plus a number),
    /// it is one spaced code. Requiring all-caps means tokens joined by punctuation (URL,
    /// IP address, "section 10.5 then 10.6") are never touched, and an abbreviation
    /// followed by a numbered list stays separate because the mixed-case item
    /// words break the all-caps chain before the check runs.
    /// </summary>
    private static readonly Regex CodeSpaceRx = new(
        @"(?<=(?:^|[\s(\[])[A-ZÇĞİÖŞÜ]{1,4}(?:\.\d+)*\.)\s+(?=\d+\.)|(?<=(?:^|[\s(\[])[A-ZÇĞİÖŞÜ]{1,4}(?:\.\d+)+)\s+(?=\.\d+\.)",
        RegexOptions.Compiled);

    public static List<OcrSegment> Fix(List<OcrSegment> segments)
    {
        if (segments.Count == 0) return segments;
        bool turkish = IsTurkish(segments.Select(s => s.Text));
        var result = new List<OcrSegment>(segments.Count);
        foreach (var s in segments)
        {
            var fixedText = FixText(s.Text, turkish);
            // A new record is made with 'with' only when the text changed.
            result.Add(fixedText == s.Text ? s : s with { Text = fixedText });
        }
        return result;
    }

    /// <summary>
    /// Page detected as Turkish? Needs both absolute evidence (several Turkish
    /// script letters) and a ratio filter so a stray ş inside a URL never
    /// promotes the page. A single Turkish letter per 250 is enough.
    /// </summary>
    public static bool IsTurkish(IEnumerable<string> texts)
    {
        int turkish = 0, letters = 0;
        foreach (var text in texts)
            foreach (var c in text)
            {
                if (!char.IsLetter(c)) continue;
                letters++;
                if (TurkishLetters.IndexOf(c) >= 0) turkish++;
            }
        // Both rules must hold: at least 3 Turkish letters, and at least 0.4% of all letters. For
        // example, 1000 letters need 4 or more Turkish letters.
        return turkish >= 3 && turkish >= letters * 0.004;
    }

    /// <summary>
    /// Apply Turkish OCR look-alike fixes (only when turkish=true). This class
    /// of fix targets:
    ///   - pure OCR look-alikes (Í→İ, Ì→İ) the model can't express properly;
    ///   - glyphs like Ș/Ý/Þ/Ð that have no Turkish-model neighbour and are
    ///     look-alikes of Ş/İ/Ş/Ğ.
    /// All other accented/Unicode chars pass through unchanged. Spaced numbering
    /// codes are joined regardless of language.
    /// </summary>
    public static string FixText(string text, bool turkish)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var result = text;
        if (turkish)
        {
            // Every mapping is applied one after another to the whole string. No From is also a
            // To, so the order of the pairs does not change the result.
            foreach (var (from, to) in TurkishCharMap)
                if (result.IndexOf(from) >= 0) result = result.Replace(from, to);
        }
        // This is only a quick pre-check: with no period or no space the regex cannot match.
        if (result.IndexOf('.') >= 0 && result.IndexOf(' ') >= 0)
            result = CodeSpaceRx.Replace(result, string.Empty);
        // Word-level fix: a word written fully in caps whose only lowercase
        // glyphs are ambiguous caps renders gains each lowercase char's
        // unambiguous uppercase version, then dotted İ is restored by vowel harmony.
        if (turkish)
            result = WordRx.Replace(result, m => FixCapsVowelHarmony(FixCapsWord(m.Value)));
        // The original instance is returned when nothing changed, and Fix uses that to keep the
        // segment unchanged.
        return result == text ? text : result;
    }

    // OCR routes every capital I variant to plain I. For all-caps words of three
    // or more letters, vowel harmony disambiguates: after a front vowel
    // (E, İ, Ö, Ü, Î) an I becomes the dotted İ; after a back vowel it stays I.
    // An I with no vowel before it decides from the next vowel after it instead.
    // Words containing any lowercase letter are left alone.
    private static string FixCapsVowelHarmony(string word)
    {
        if (word.Length < 3 || word.IndexOf('I') < 0) return word;
        foreach (var c in word)
            if (char.IsLetter(c) && !char.IsUpper(c)) return word;
        var chars = word.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (chars[i] != 'I') continue;
            // Nearest preceding vowel decides.
            char prev = ' ';
            for (int j = i - 1; j >= 0; j--)
                if (FrontVowels.IndexOf(chars[j]) >= 0 || BackVowels.IndexOf(chars[j]) >= 0) { prev = chars[j]; break; }
            if (prev != ' ')
            {
                if (FrontVowels.IndexOf(prev) >= 0) chars[i] = 'İ';
                continue;
            }
            // Otherwise the first following vowel other than I decides.
            for (int j = i + 1; j < chars.Length; j++)
            {
                if (chars[j] == 'I') continue;
                if (FrontVowels.IndexOf(chars[j]) >= 0) { chars[i] = 'İ'; break; }
                else if (BackVowels.IndexOf(chars[j]) >= 0) break;
            }
        }
        return new string(chars);
    }

    // OCR of rasterized caps reads these ambiguous glyphs as LOWERCASE even in
    // words written fully in caps (ÇAĞRI → çAĞRI): the lowercase form has the
    // same shape as the capital, only smaller.
    private const string AmbiguousLower = "icsouvwxzçşöüı";
    private const string TurkishLetters = "çğışöüÇĞİŞÖÜ";

    // ı/i lowercase-versus-dot comes down to vowel harmony: under E/İ/Ö/Ü/Î a
    // dropped dot is the dotted variant, under A/I/O/U/Â/Û it stays dotless.
    private const string FrontVowels = "EİÖÜÎ";
    private const string BackVowels = "AIOUÂÛ";

    private static string FixCapsWord(string word)
    {
        if (word.Length < 2) return word;
        int caps = 0;
        bool hasAmbiguous = false;
        foreach (var c in word)
        {
            if (char.IsUpper(c)) { caps++; continue; }
            hasAmbiguous = true;
            // One lowercase letter outside AmbiguousLower, such as ğ or a, leaves the word as it
            // is, which protects mixed-case names.
            if (AmbiguousLower.IndexOf(c) < 0) return word;
        }
        // At least two real capitals are required, so a word like "Ic" with one capital never gets
        // uppercased.
        if (!hasAmbiguous || caps < 2) return word;
        var sb = new StringBuilder(word.Length);
        // The Turkish culture maps i to İ and ı to I. An invariant uppercase would turn i into a
        // dotless I.
        foreach (var c in word) sb.Append(char.IsUpper(c) ? c : char.ToUpper(c, Tr));
        return sb.ToString();
    }

    private static readonly (char From, char To)[] TurkishCharMap =
    {
        ('Í', 'İ'), ('Ì', 'İ'),                                  // OCR look-alikes / unsupported glyph
        ('Ġ', 'Ğ'), ('ġ', 'ğ'),                                  // look-alike variants of Ğ/ğ
        ('Ǧ', 'Ğ'), ('ǧ', 'ğ'), ('Č', 'Ğ'), ('č', 'ğ'), ('Ĝ', 'Ğ'), ('ĝ', 'ğ'),
        ('Ș', 'Ş'), ('ș', 'ş'),
        ('Ý', 'İ'), ('ý', 'ı'), ('Þ', 'Ş'), ('þ', 'ş'), ('Ð', 'Ğ'), ('ð', 'ğ'),
    };
}
