using System.Globalization;
using System.Text.RegularExpressions;
using Odak.Localization;

namespace Odak.Search;

public static partial class SearchQueryRewriter
{
    private const int ModeNone = 0, ModePrefix = 1, ModeSuffix = 2, ModeExclude = 3;

    /// <summary>
    /// A field clause typed in Lucene syntax ("size:[10 TO 100]", "filename:notlar"); group 1 is
    /// the field, which counts only when KnownFields has it.
    /// </summary>
    private static readonly Regex TypedFieldRegex = new(
        @"(?<!\S)[+\-]?(\w+):(?:\[[^\]]*\]|\{[^}]*\}|""[^""]*""|\([^()]*\)|\S+)", RegexOptions.Compiled);

    /// <summary>
    /// Rewrites a natural-language query into Lucene text. Date and size phrases become
    /// modified_date and size ranges, "… içeren" phrases become content, file-name or path clauses,
    /// type words become "ext:" filters and filler words are dropped. Typed field clauses and quoted
    /// phrases stay as written; drive paths, known folders and folder words give path clauses; the
    /// words that name a file, start or end its name, are to be left out or are near in spelling
    /// give their clauses, and "tam olarak" or "yazım hatalı" make the other words one phrase or
    /// near spellings. A query in which nothing of this is found comes back unchanged, with
    /// HasStructure false.
    /// </summary>
    public static RewriteResult Rewrite(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return new RewriteResult { Query = query ?? string.Empty };

        bool en = IsEnglish(query);
        var clauses = new List<string>();
        var descParts = new List<string>();
        var highlight = new List<string>();
        var words = new List<Clause>();
        var phrases = new List<string>();
        bool transformed = false, exact = false, fuzzy = false;
        string gap = " " + GapMarker + " ";

        string typed = TypedFieldRegex.Replace(query, m =>
        {
            if (!KnownFields.Contains(m.Groups[1].Value))
                return m.Value;
            clauses.Add(m.Value);
            return gap;
        });
        string text = " " + typed.Trim().ToLower(en ? CultureInfo.InvariantCulture : Tr) + " ";
        text = PhraseRegex.Replace(text, m =>
        {
            phrases.Add(RenderClause(new Clause { Term = EscapeTerm(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value), Quoted = true }));
            return gap;
        });
        text = OrConnectorRegex.Replace(text, "veya");
        text = ExactPhraseRegex.Replace(text, _ => { exact = true; return gap; });
        text = FuzzyPhraseRegex.Replace(text, _ => { fuzzy = true; return gap; });
        // "c:\src içinde" is the path's words as a phrase; "d sürücüsünde" is the drive letter.
        text = FullPathRegex.Replace(text, m =>
        {
            string[] parts = (m.Groups[1].Value + "\\" + m.Groups[2].Value).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            words.Add(new Clause
            {
                Field = FldPath, Term = string.Join(" ", parts.Select(EscapeTerm)), Quoted = parts.Length > 1,
                Display = m.Groups[1].Value + ":\\" + m.Groups[2].Value
            });
            return gap;
        });
        text = DriveRegex.Replace(text, m =>
        {
            words.Add(new Clause { Field = FldPath, Term = m.Groups[1].Value, Display = m.Groups[1].Value.ToUpperInvariant() + ":" });
            return gap;
        });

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
        var contentTerms = new List<string>();
        var extGroups = new List<ExtGroup>();
        bool inContent = false;
        // An English trigger's clause waits for the word after it; a Turkish one acts on the word
        // or type before it (last).
        Clause? pending = null;
        object? last = null;
        for (int i = 0; i < tokens.Length; i++)
        {
            string tok = tokens[i];
            string next = i + 1 < tokens.Length ? tokens[i + 1] : null!;
            string? prev = i > 0 ? tokens[i - 1] : null;
            if (tok == GapMarker)
            {
                last = null;
                continue;
            }
            if (TryGetExtensions(tok, next, en, out string[] exts, out string key))
            {
                var group = new ExtGroup
                {
                    Exts = exts, Label = ExtensionLabel(key, exts), Specific = IsSpecificFormat(key, exts),
                    Negated = pending?.Mode == ModeExclude
                };
                if (group.Negated)
                    pending = null;
                extGroups.Add(group);
                last = group;
                continue;
            }
            if (ExactTriggers.Contains(tok) || (en && EnExactTriggers.Contains(tok)) || FuzzyTriggers.Contains(tok))
            {
                exact |= !FuzzyTriggers.Contains(tok);
                fuzzy |= FuzzyTriggers.Contains(tok);
                continue;
            }
            Clause? trigger = TriggerClause(tok, en);
            if (trigger != null && (trigger.En || ApplyTrigger(trigger, last, words)))
            {
                if (trigger.En)
                    pending = trigger;
                continue;
            }
            // English "containing …" sends the words after it to the content, like "… içeren".
            if (en && EnContentPreTriggers.Contains(tok))
            {
                inContent |= pending == null;
                continue;
            }
            // "elma yazılı": the words before a content verb are searched in the content.
            if (ContentPostTriggers.Contains(tok) && words.Any(IsPlain))
            {
                foreach (Clause word in words.Where(IsPlain).ToList())
                {
                    contentTerms.Add(word.Term);
                    AddHighlight(highlight, word);
                    words.Remove(word);
                }
                last = null;
                continue;
            }
            if (DateLabelConnectors.Contains(tok) && (prev == GapMarker || next == GapMarker))
                continue;
            Clause? folder = FolderClause(tok, prev, next);
            if (folder != null)
            {
                words.Add(folder);
                last = folder;
                continue;
            }
            if (IsNoiseWord(tok, next) || (en && (EnStopWords.Contains(tok) || EnFillers.Contains(tok))))
                continue;
            string term = CleanToken(tok);
            if (term.Length == 0)
                continue;
            if (inContent && pending == null)
            {
                contentTerms.Add(term);
                AddHighlight(highlight, new Clause { Term = term });
                continue;
            }
            var clause = pending ?? new Clause();
            pending = null;
            clause.Term = term;
            clause.Pos = i;
            clause.Quoted = NeedsPhrase(tok);
            if (clause.Field == null && FileNameLiteralRegex.IsMatch(tok))
                clause.Field = FldFileName;
            if (clause.Mode == ModeExclude)
                clause.Field ??= FldContent;
            words.Add(clause);
            last = clause;
        }

        var plain = words.Where(IsPlain).ToList();
        if (fuzzy)
            plain.ForEach(w => w.Fuzzy = true);
        if (exact && plain.Count > 0)
        {
            // The phrase asked for is a clause of its own; its Display keeps it from being plain.
            var phrase = new Clause { Term = string.Join(" ", plain.Select(w => w.Term)), Quoted = true };
            phrase.Display = Display(RenderTerm(phrase));
            words.RemoveAll(plain.Contains);
            words.Add(phrase);
        }
        var terms = new List<string>(phrases);
        foreach (Clause word in words)
        {
            if (IsPlain(word))
            {
                terms.Add(RenderClause(word));
                AddHighlight(highlight, word);
                continue;
            }
            clauses.Add(RenderClause(word));
            string format = word.Mode == ModeExclude ? "Ai_ExcludedFormat"
                : word.Field == FldFileName ? "Ai_InFileNameFormat"
                : word.Field == FldPath ? "Ai_LocationFormat"
                : "Ai_InContentFormat";
            descParts.Add(Loc.F(format, word.Display ?? Display(RenderTerm(word))));
            if (word.Mode != ModeExclude)
                AddHighlight(highlight, word);
        }

        if (contentTerms.Count > 0)
        {
            clauses.Add(string.Join(" ", contentTerms.Select(t => RenderClause(new Clause { Term = t }))));
            descParts.Add(Loc.F("Ai_InContentFormat", string.Join(", ", contentTerms.Select(Display))));
        }
        // A category beside one of its own formats ("word docx") means that format; with only left
        // out types, a word for documents ("pdf olmayan belgeler") asks for the other document formats.
        extGroups.RemoveAll(g => !g.Specific && extGroups.Any(s => s.Specific && s.Negated == g.Negated && g.Exts.Contains(s.Exts[0])));
        if (extGroups.Count > 0 && extGroups.All(g => g.Negated) && tokens.Any(IsDocumentNoun))
        {
            string[] others = DocumentExtensions.Except(extGroups.SelectMany(g => g.Exts)).ToArray();
            extGroups.Add(new ExtGroup { Exts = others, Label = ExtensionLabel(string.Empty, others) });
        }
        AddTypes(extGroups.Where(g => !g.Negated).ToList(), "ext:", "Ai_TypeFormat", Loc.T("Ai_Or"));
        AddTypes(extGroups.Where(g => g.Negated).ToList(), "-ext:", "Ai_ExcludedFormat", ", ");

        if (clauses.Count == 0)
            return new RewriteResult { Query = query };

        return new RewriteResult
        {
            Query = string.Join(" ", terms.Concat(clauses)),
            HasStructure = true,
            Description = string.Join("; ", descParts),
            HighlightText = string.Join(" ", highlight)
        };

        void AddTypes(List<ExtGroup> groups, string prefix, string format, string separator)
        {
            if (groups.Count == 0)
                return;
            clauses.Add(string.Join(" ", groups.SelectMany(g => g.Exts).Distinct().Select(e => prefix + e.TrimStart('.'))));
            descParts.Add(Loc.F(format, string.Join(separator, groups.Select(g => g.Label).Distinct())));
        }
    }

    /// <summary>
    /// A word that only a word of the query stands for: no field, mode or near spelling of its own.
    /// </summary>
    private static bool IsPlain(Clause word) =>
        word.Field == null && word.Mode == ModeNone && !word.Fuzzy && word.Display == null;

    /// <summary>
    /// The clause a trigger word asks for, or null. En is set for an English trigger, which acts on
    /// the word after it; a Turkish one acts on the word before it. A negation is kept to the
    /// content unless the word has a field of its own.
    /// </summary>
    private static Clause? TriggerClause(string tok, bool en)
    {
        if (PostNegationField.TryGetValue(tok, out string? field))
            return new Clause { Field = field, Mode = ModeExclude };
        if (NegationTriggers.Contains(tok))
            return new Clause { Mode = ModeExclude };
        if (FilenamePostTriggers.Contains(tok))
            return new Clause { Field = FldFileName };
        if (PrefixTriggers.Contains(tok) || SuffixTriggers.Contains(tok))
            return new Clause { Field = FldFileName, Mode = PrefixTriggers.Contains(tok) ? ModePrefix : ModeSuffix };
        if (SimilarityTriggers.Contains(tok))
            return new Clause { Fuzzy = true };
        if (PathPostTriggers.Contains(tok) || FolderContextAfter.Contains(tok) || (en && EnFolderWords.Contains(tok)))
            return new Clause { Field = FldPath };
        if (!en)
            return null;
        if (EnPreNegationTriggers.Contains(tok))
            return new Clause { Mode = ModeExclude, En = true };
        if (EnFilenamePreTriggers.Contains(tok))
            return new Clause { Field = FldFileName, En = true };
        if (EnPrefixPreTriggers.Contains(tok) || EnSuffixPreTriggers.Contains(tok))
            return new Clause { Field = FldFileName, Mode = EnPrefixPreTriggers.Contains(tok) ? ModePrefix : ModeSuffix, En = true };
        if (EnSimilarityPreTriggers.Contains(tok))
            return new Clause { Fuzzy = true, En = true };
        return null;
    }

    /// <summary>
    /// Applies a Turkish trigger to the word or type before it; false when there is none, so the
    /// trigger word is searched as a word. A negation leaves a type out. Turkish puts a noun's
    /// modifiers before it, so a name or a negation takes the adjacent words before the word too
    /// while one is an adjective ("kişisel notlar") or the word after it a possessive ("bütçe raporu").
    /// </summary>
    private static bool ApplyTrigger(Clause trigger, object? last, List<Clause> words)
    {
        if (last is ExtGroup group)
        {
            group.Negated |= trigger.Mode == ModeExclude;
            return true;
        }
        if (last is not Clause word)
            return false;
        word.Field ??= trigger.Field ?? (trigger.Mode == ModeExclude ? FldContent : null);
        if (word.Mode == ModeNone)
            word.Mode = trigger.Mode;
        word.Fuzzy |= trigger.Fuzzy;
        for (int at = words.IndexOf(word); at > 0 && word.Mode is ModeNone or ModeExclude && !word.Fuzzy; at--)
        {
            Clause before = words[at - 1];
            if (before.Pos != word.Pos - 1 || !IsPlain(before)
                || !(AdjectiveTailRegex.IsMatch(Fold(before.Term)) || PossessiveTailRegex.IsMatch(Fold(word.Term.Split(' ')[0]))))
                break;
            word.Term = before.Term + " " + word.Term;
            word.Quoted = true;
            word.Pos = before.Pos;
            words.RemoveAt(at - 1);
        }
        return true;
    }

    /// <summary>
    /// The path clause of a known folder ("masaüstünde", "in my documents"), or null. The word may
    /// carry a locative ending; a folder whose word is also an everyday word (a nonzero Weight)
    /// counts only with that ending or with a folder word before or after it.
    /// </summary>
    private static Clause? FolderClause(string tok, string? prev, string? next)
    {
        string core = Fold(string.Concat(tok.Where(c => Array.IndexOf(AposChars, c) < 0)));
        foreach (var folder in KnownFolders)
        {
            string key = Fold(folder.Path);
            if (!core.StartsWith(key, StringComparison.Ordinal))
                continue;
            string rest = core[key.Length..];
            bool locative = LocativeTailRegex.IsMatch(rest) || (rest.Length > 1 && LocativeTailRegex.IsMatch(rest[1..]));
            if (rest.Length > 1 && !locative)
                continue;
            if (folder.Weight > 0 && !locative && !(prev != null && EnFolderContextBefore.Contains(prev))
                && !(next != null && FolderContextAfter.Contains(next)))
                continue;
            string names = string.Join(" OR ", folder.Tokens.Select(EscapeTerm));
            bool tr = DisplayCulture().TwoLetterISOLanguageName == "tr";
            return new Clause
            {
                Field = FldPath, Term = folder.Tokens.Length > 1 ? "(" + names + ")" : names,
                Display = tr ? folder.TrLabel : folder.EnLabel
            };
        }
        return null;
    }

    /// <summary>
    /// A word for documents rather than files in general: a file noun other than "dosya", or
    /// "doc(s)"/"document(s)".
    /// </summary>
    private static bool IsDocumentNoun(string tok)
    {
        string core = Fold(CutApostrophe(tok));
        return core is "doc" or "docs" or "document" or "documents"
            || (IsFileNounNoise(tok) && !core.StartsWith("dosya", StringComparison.Ordinal));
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
    /// "field:term", or the bare term when the clause names no field; "-" before it when the
    /// clause leaves its term out.
    /// </summary>
    private static string RenderClause(Clause clause)
    {
        string rendered = clause.Field == null ? RenderTerm(clause) : clause.Field + ":" + RenderTerm(clause);
        return clause.Mode == ModeExclude ? "-" + rendered : rendered;
    }

    /// <summary>
    /// The term, in quotes for a phrase; a single word gets "*" after it for a prefix, before it
    /// for a suffix, and "~" for a near spelling.
    /// </summary>
    private static string RenderTerm(Clause clause)
    {
        if (clause.Quoted)
            return "\"" + clause.Term + "\"";
        string term = clause.Mode switch { ModePrefix => clause.Term + "*", ModeSuffix => "*" + clause.Term, _ => clause.Term };
        return clause.Fuzzy ? term + "~" : term;
    }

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
