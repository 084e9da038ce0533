using System.Globalization;
using System.Text.RegularExpressions;
using Odak.Localization;

namespace Odak.Search;

public static partial class SearchQueryRewriter
{
    /// <summary>
    /// Rewrites a natural-language query into Lucene text. Date and size phrases become
    /// modified_date and size ranges, "… içeren" phrases become content, file-name or path clauses,
    /// type words become "ext:" filters and filler words are dropped. A query in which nothing of
    /// this is found comes back unchanged, with HasStructure false.
    /// </summary>
    public static RewriteResult Rewrite(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return new RewriteResult { Query = query ?? string.Empty };

        bool en = IsEnglish(query);
        string text = " " + query.Trim().ToLower(en ? CultureInfo.InvariantCulture : Tr) + " ";
        var clauses = new List<string>();
        var descParts = new List<string>();
        var highlight = new List<string>();
        bool transformed = false;

        string? date = ExtractDate(ref text, ref transformed, en);
        if (date != null)
        {
            clauses.Add(date);
            descParts.Add(Loc.F("Ai_DateFormat", _lastDatePhrase ?? string.Empty));
        }

        string beforeSize = text;
        string? size = ExtractSize(ref text, ref transformed, en);
        if (size != null)
        {
            clauses.Add(size);
            descParts.Add(Loc.F("Ai_SizeFormat", RemovedPhrase(beforeSize, text)));
        }

        text = ExtractContainsPattern(text, clauses, descParts, highlight, ref transformed);

        string[] tokens = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var terms = new List<string>();
        var contentTerms = new List<string>();
        var extGroups = new List<ExtGroup>();
        bool inContent = false;
        for (int i = 0; i < tokens.Length; i++)
        {
            string tok = tokens[i];
            string next = i + 1 < tokens.Length ? tokens[i + 1] : null!;
            if (tok == GapMarker)
                continue;
            if (TryGetExtensions(tok, next, en, out string[] exts, out string key))
            {
                extGroups.Add(new ExtGroup { Exts = exts, Label = ExtensionLabel(key, exts) });
                continue;
            }
            // English "containing …" sends the words after it to the content, like "… içeren".
            if (en && EnContentPreTriggers.Contains(tok))
            {
                inContent = true;
                continue;
            }
            if (IsNoiseWord(tok, next) || (en && (EnStopWords.Contains(tok) || EnFillers.Contains(tok))))
                continue;
            string term = CleanToken(tok);
            if (term.Length == 0)
                continue;
            (inContent ? contentTerms : terms).Add(term);
            AddHighlight(highlight, new Clause { Term = term });
        }

        if (contentTerms.Count > 0)
        {
            clauses.Add(string.Join(" ", contentTerms.Select(t => RenderClause(new Clause { Term = t }))));
            descParts.Add(Loc.F("Ai_InContentFormat", string.Join(", ", contentTerms.Select(Display))));
        }
        if (extGroups.Count > 0)
        {
            var extensions = extGroups.SelectMany(g => g.Exts).Distinct();
            clauses.Add(string.Join(" ", extensions.Select(e => "ext:" + e.TrimStart('.'))));
            descParts.Add(Loc.F("Ai_TypeFormat", string.Join(Loc.T("Ai_Or"), extGroups.Select(g => g.Label).Distinct())));
        }

        if (clauses.Count == 0)
            return new RewriteResult { Query = query };

        return new RewriteResult
        {
            Query = string.Join(" ", terms.Concat(clauses)),
            HasStructure = true,
            Description = string.Join("; ", descParts),
            HighlightText = string.Join(" ", highlight)
        };
    }

    /// <summary>
    /// English when a word of the query is a clear English hint, or when at least two of the weak
    /// hints (words that also occur in other uses) are there.
    /// </summary>
    private static bool IsEnglish(string query)
    {
        int strong = 0, weak = 0;
        foreach (string raw in query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            string tok = raw.Trim(',', ';', '.', '!', '?', '"').ToLowerInvariant();
            if (!EnLanguageHints.Contains(tok))
                continue;
            if (EnWeakHints.Contains(tok))
                weak++;
            else
                strong++;
        }
        return strong > 0 || weak >= 2;
    }

    /// <summary>
    /// The words a phrase consumer took out of the text: what lies between the common start and the
    /// common end of the text before and after.
    /// </summary>
    private static string RemovedPhrase(string before, string after)
    {
        int start = 0;
        while (start < before.Length && start < after.Length && before[start] == after[start])
            start++;
        int end = 0;
        while (end < before.Length - start && end < after.Length - start
               && before[before.Length - 1 - end] == after[after.Length - 1 - end])
            end++;
        return before.Substring(start, before.Length - start - end).Trim();
    }

    /// <summary>
    /// "field:term", or the bare term when the clause names no field.
    /// </summary>
    private static string RenderClause(Clause clause) =>
        clause.Field == null ? clause.Term : clause.Field + ":" + clause.Term;

    /// <summary>
    /// A term as the user reads it: the escapes added by EscapeTerm are taken off.
    /// </summary>
    private static string Display(string term) => Regex.Replace(term, @"\\(.)", "$1");

    /// <summary>
    /// Only words searched in the name or the content are highlighted; path, type, date and size
    /// clauses are not.
    /// </summary>
    private static void AddHighlight(List<string> highlight, Clause clause)
    {
        if (clause.Field is FldPath or FldExtension or FldDate or FldSize)
            return;
        string shown = Display(clause.Term);
        if (shown.Length > 0 && !highlight.Contains(shown))
            highlight.Add(shown);
    }

    /// <summary>
    /// A word that closes a clause with its punctuation, so the words before it do not belong to a
    /// "… içeren" phrase that follows.
    /// </summary>
    private static bool IsBoundaryToken(string tok) =>
        tok.Length > 1 && tok[^1] is ',' or ';' or '.' or '!' or '?';

    /// <summary>
    /// A word that later steps turn into structure (the gap left by a date or size phrase, or a type
    /// word), so a "… içeren" phrase leaves it in the text.
    /// </summary>
    private static bool IsStructuralToken(string tok, string? next) =>
        tok == GapMarker || TryGetExtensions(tok, next!, false, out _);

    /// <summary>
    /// Up to maxSteps stems, each with one more Turkish suffix taken off. The suffixes are tried
    /// longest first, and none is taken off if it would leave fewer than MinStemLength letters.
    /// </summary>
    private static IEnumerable<string> TrStemSteps(string word, int maxSteps)
    {
        string current = word;
        for (int step = 0; step < maxSteps; step++)
        {
            string? suffix = TrSuffixes.FirstOrDefault(s =>
                current.Length - s.Length >= MinStemLength && current.EndsWith(s, StringComparison.Ordinal));
            if (suffix == null)
                yield break;
            current = current[..^suffix.Length];
            yield return current;
        }
    }

    private static CultureInfo DisplayCulture() => Loc.Instance.Culture;

    /// <summary>
    /// "önce…" and "kadar" bound a range from above.
    /// </summary>
    private static bool IsBeforeRelation(string relation) =>
        relation.StartsWith("önce", StringComparison.Ordinal)
        || relation.StartsWith("once", StringComparison.Ordinal)
        || relation == "kadar";

    /// <summary>
    /// "sonra…" starts after the anchor; "beri", "itibaren" and "bu yana" include it.
    /// </summary>
    private static bool IsAfterExclusiveRelation(string relation) =>
        relation.StartsWith("sonra", StringComparison.Ordinal);

    /// <summary>
    /// True for the words of a lower bound ("larger", "büyük", "fazla", "üzeri" …), false for those
    /// of an upper bound ("smaller", "küçük", "az", "altı" …).
    /// </summary>
    private static bool IsGreaterWord(string word) =>
        word is "larger" or "bigger" or "greater" or "more" or "over" or "above" or "heavier" or "fazla" or "yüksek"
        || word.StartsWith("büyük", StringComparison.Ordinal) || word.StartsWith("buyuk", StringComparison.Ordinal)
        || word.StartsWith("üst", StringComparison.Ordinal) || word.StartsWith("ust", StringComparison.Ordinal)
        || word.StartsWith("üzer", StringComparison.Ordinal) || word.StartsWith("uzer", StringComparison.Ordinal);
}
