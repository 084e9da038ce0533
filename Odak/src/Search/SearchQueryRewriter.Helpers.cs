/*
 * Turns phrases matched by ContainsPattern into search clauses and supplies the token and date
 * helpers the rewriter uses. ExtractContainsPattern splits each match into words, sends words
 * before a path trigger to path clauses, and sends the rest to content or file-name clauses. It
 * appends those clauses to the caller's clauses list, their localized descriptions to descParts
 * and their terms to highlight. Only structural words stay in the text. CleanToken and EscapeTerm
 * prepare each term. The date helpers work out absolute dates, relative shifts and calendar
 * periods, and RangeClause renders them as UTC tick bounds on the date field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Odak.Localization;

namespace Odak.Search
{
    public static partial class SearchQueryRewriter
    {
        /// <summary>
        /// «… içinde geçen» kalıplarını içerik, yol ya da dosya adı yan tümcelerine çevirir.
        /// Yapısal belirteçler metinde kalır.
        /// </summary>
        private static string ExtractContainsPattern(string text, List<string> clauses, List<string> descParts, List<string> highlight, ref bool transformed)
        {
            // A ref parameter cannot be used inside the lambda, so the callback records any change
            // here and transformed is set once after Replace finishes.
            bool localChanged = false;
            string result = ContainsPattern.Replace(text, m =>
            {
                string body = m.Groups[1].Value.Trim();
                if (body.Length == 0)
                    return m.Value;

                string[] tokens = body.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var kept = new List<string>();
                bool changed = false;

                // Tokens up to and including the last GapMarker stay in the text and are not
                // searched. For example, [a, GapMarker, b] keeps [a, GapMarker] and goes on with
                // [b].
                int markerIdx = Array.LastIndexOf(tokens, GapMarker);
                if (markerIdx >= 0)
                {
                    kept.AddRange(tokens.Take(markerIdx + 1));
                    tokens = tokens.Skip(markerIdx + 1).ToArray();
                }

                // Only tokens after the last boundary token are searched; the boundary token and
                // everything before it stay in the text.
                int boundaryIdx = Array.FindLastIndex(tokens, IsBoundaryToken);
                if (boundaryIdx >= 0)
                {
                    kept.AddRange(tokens.Take(boundaryIdx + 1));
                    tokens = tokens.Skip(boundaryIdx + 1).ToArray();
                }

                // pathIdx > 0 needs at least one word before the trigger. A trigger in first
                // position starts no path handling, and the trigger itself is dropped by the Skip
                // below.
                int pathIdx = Array.FindIndex(tokens, p => PathPostTriggers.Contains(p));
                if (pathIdx > 0)
                {
                    var locationTerms = new List<string>();
                    string[] pathTokens = tokens.Take(pathIdx).ToArray();
                    for (int o = 0; o < pathTokens.Length; o++)
                    {
                        string tok = pathTokens[o];
                        if (ContainsNoise.Contains(tok) || IsNoiseWord(tok, null))
                            continue;
                        // The look-ahead stays inside the path slice, so the word after the last
                        // path word is seen as null.
                        if (IsStructuralToken(tok, o + 1 < pathTokens.Length ? pathTokens[o + 1] : null))
                        {
                            kept.Add(tok);
                            continue;
                        }
                        string term = CleanToken(tok);
                        if (term.Length == 0)
                            continue;
                        clauses.Add(RenderClause(new Clause { Field = FldPath, Term = term }));
                        locationTerms.Add(Display(term));
                        changed = true;
                    }
                    if (locationTerms.Count > 0)
                        descParts.Add(Loc.F("Ai_LocationFormat", string.Join(", ", locationTerms)));
                    tokens = tokens.Skip(pathIdx + 1).ToArray();
                }

                // A file-name pre-trigger or name noun counts as meaningful even though it is a
                // noise word. If the first meaningful word is one of these, every term in the
                // match goes to the file-name field.
                int firstIdx = Array.FindIndex(tokens, p =>
                    p.Length > 0
                    && (!ContainsNoise.Contains(p) || FilenamePreTriggers.Contains(p))
                    && (!IsNoiseWord(p, null) || NameNounTriggers.Contains(p)));
                bool inFileName = firstIdx >= 0
                    && (FilenamePreTriggers.Contains(tokens[firstIdx]) || NameNounTriggers.Contains(tokens[firstIdx]));

                // "veya" starts a new group. Terms are ANDed within a group and groups are ORed.
                // Repeated or trailing "veya" leaves empty groups, which the Where below removes.
                var groups = new List<List<string>> { new List<string>() };
                for (int t = 0; t < tokens.Length; t++)
                {
                    string tok = tokens[t];
                    if (tok.Length == 0)
                        continue;
                    if (tok == "veya")
                    {
                        groups.Add(new List<string>());
                        continue;
                    }
                    // Name nouns only choose the file-name field, so they never become terms.
                    if (ContainsNoise.Contains(tok) || NameNounTriggers.Contains(tok))
                        continue;
                    string next = t + 1 < tokens.Length ? tokens[t + 1] : null;
                    if (IsNoiseWord(tok, next))
                        continue;
                    if (IsStructuralToken(tok, next))
                    {
                        kept.Add(tok);
                        continue;
                    }
                    string term = CleanToken(tok);
                    if (term.Length > 0)
                        groups[groups.Count - 1].Add(term);
                }
                groups = groups.Where(s => s.Count > 0).ToList();

                if (groups.Count > 0)
                {
                    // A null field leaves the clause on the default field, which is content
                    // search.
                    string field = inFileName ? FldFileName : null;
                    List<string> rendered = groups.Select(seg =>
                    {
                        List<string> parts = seg.Select(p => RenderClause(new Clause { Field = field, Term = p })).ToList();
                        if (parts.Count == 1)
                            return parts[0];
                        string anded = "(" + string.Join(" AND ", parts) + ")";
                        // Only a content group of 2 to 5 terms with no escaped character also gets
                        // the exact phrase boosted 4. For example, [a, b] gives ("a b"^4 OR (A AND
                        // B)), where A and B are the rendered clauses.
                        if (field != null || seg.Count > 5 || seg.Any(p => p.IndexOf('\\') >= 0))
                            return anded;
                        return $"(\"{string.Join(" ", seg)}\"^4 OR {anded})";
                    }).ToList();
                    clauses.Add(rendered.Count == 1 ? rendered[0] : "(" + string.Join(" OR ", rendered) + ")");

                    string desc = string.Join(Loc.T("Ai_Or"), groups.Select(seg => string.Join(", ", seg.Select(Display))));
                    descParts.Add(Loc.F(inFileName ? "Ai_InFileNameFormat" : "Ai_InContentFormat", desc));

                    foreach (List<string> seg in groups)
                    {
                        foreach (string term in seg)
                            AddHighlight(highlight, new Clause { Field = field, Term = term });
                    }
                    changed = true;
                }

                // An unchanged match is returned as it was, so later passes still see the original
                // words.
                if (!changed)
                    return m.Value;
                localChanged = true;
                // The replacement is padded with spaces so neighbouring words do not merge; a
                // match with nothing kept becomes a single space.
                if (kept.Count <= 0)
                    return " ";
                return " " + string.Join(" ", kept) + " ";
            });
            if (localChanged)
                transformed = true;
            return result;
        }

        private static string CutApostrophe(string tok)
        {
            // An apostrophe at index 0, or none at all, leaves the token whole; "dosya'nın"
            // becomes "dosya".
            int idx = tok.IndexOfAny(AposChars);
            if (idx <= 0)
                return tok;
            return tok.Substring(0, idx);
        }

        /// <summary>
        /// The apostrophe suffix and surrounding punctuation are removed before the compound test.
        /// This trim set has no '.' or ':', unlike CleanToken.
        /// </summary>
        private static bool NeedsPhrase(string tok) =>
            CompoundTokenRegex.IsMatch(CutApostrophe(tok).Trim('(', ')', '"', ',', ';', '!', '?'));

        private static string CleanToken(string tok)
        {
            int idx = tok.IndexOfAny(AposChars);
            if (idx > 0)
                tok = tok.Substring(0, idx);
            // Only leading and trailing punctuation is removed; inner characters stay and are
            // escaped.
            tok = tok.Trim('(', ')', '"', '.', ',', ';', ':', '!', '?', '»', '«', '…', '*');
            if (tok.Length == 0)
                return "";
            // An escaped term can contain a backslash, which is what the phrase test in
            // ExtractContainsPattern checks for.
            return EscapeTerm(tok);
        }

        private static string EscapeTerm(string t)
        {
            var sb = new StringBuilder(t.Length + 4);
            foreach (char c in t)
            {
                // Each character found in SpecialChars gets a backslash prefix.
                if (SpecialChars.IndexOf(c) >= 0)
                    sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static bool IsPlausibleYear(int y) => y >= MinPlausibleYear && y <= MaxPlausibleYear;

        private static DateTime? SafeDate(int year, int month, int day)
        {
            // Returns null for a year outside the plausible range or for a day and month that do
            // not exist, such as 31 February, where the DateTime constructor throws.
            if (!IsPlausibleYear(year))
                return null;
            try
            {
                return new DateTime(year, month, day);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Month-first order applies only when en is true and the current culture's short date
        /// pattern begins with 'M', as in "M/d/yyyy".
        /// </summary>
        private static bool UsesMonthFirst(bool en) =>
            en && CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.TrimStart().StartsWith("M", StringComparison.Ordinal);

        /// <summary>
        /// Uses the shared _monthFirst flag. int.Parse throws on non-digits, so callers must pass
        /// digit strings.
        /// </summary>
        private static DateTime? DayMonthYear(string d, string m, string y)
        {
            int day = int.Parse(d, CultureInfo.InvariantCulture);
            int month = int.Parse(m, CultureInfo.InvariantCulture);
            if (_monthFirst)
                (day, month) = (month, day);
            int year = int.Parse(y, CultureInfo.InvariantCulture);
            // Undoes an impossible order. For "25", "03", "2023" with _monthFirst set, the first
            // swap gives day 3 and month 25, and this swap restores day 25 and month 3.
            if (month > 12 && day <= 12)
                (day, month) = (month, day);
            return SafeDate(year, month, day);
        }

        private static DateTime ShiftBack(DateTime from, string unit, int n)
        {
            // n is clamped to 1..MaxRelativeDays. The day count is a fallback, capped at
            // MaxRelativeDays. Month and year shifts within their limits use calendar arithmetic
            // instead, which clamps to the month end. Any unit not listed is treated as years.
            n = Math.Clamp(n, 1, MaxRelativeDays);
            int days = unit switch
            {
                "gün" => n,
                "hafta" => n * 7,
                "ay" => Math.Min(n, 1177) * 31,
                _ => Math.Min(n, 100) * 366,
            };
            days = Math.Min(days, MaxRelativeDays);
            if (unit == "ay" && n <= 1200)
                return from.AddMonths(-n);
            if (unit == "yıl" && n <= 100)
                return from.AddYears(-n);
            return from.AddDays(-days);
        }

        private static DateTime ShiftForward(DateTime from, string unit, int n)
        {
            // Stepping past DateTime.MaxValue throws, and the catch returns the day before the
            // maximum.
            n = Math.Clamp(n, 1, MaxRelativeDays);
            try
            {
                return unit switch
                {
                    "gün" => from.AddDays(n),
                    "hafta" => from.AddDays(Math.Min(n, 5214) * 7),
                    "ay" => from.AddMonths(Math.Min(n, 1200)),
                    _ => from.AddYears(Math.Min(n, 100)),
                };
            }
            catch
            {
                return DateTime.MaxValue.AddDays(-1);
            }
        }

        private static string RangeClause(DateTime? startLocal, DateTime? endLocal)
        {
            // A missing bound becomes "*", which leaves that side of the range open.
            // DateTime.ToUniversalTime treats an Unspecified value as local time.
            string start = startLocal.HasValue
                ? startLocal.Value.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)
                : "*";
            string end = endLocal.HasValue
                ? endLocal.Value.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)
                : "*";
            return $"{FldDate}:[{start} TO {end}]";
        }

        private static (DateTime Start, DateTime End) CurrentPeriod(string unit, DateTime now)
        {
            if (unit == "hafta")
            {
                // DayOfWeek numbers Sunday as 0, so this maps Monday to 0 and Sunday to 6, and
                // Sunday counts as the end of a Monday-based week.
                int sinceMonday = ((int)now.DayOfWeek + 6) % 7;
                // Current periods end at now, not at the end of the calendar period.
                return (now.Date.AddDays(-sinceMonday), now);
            }
            if (unit == "ay")
                return (new DateTime(now.Year, now.Month, 1), now);
            return (new DateTime(now.Year, 1, 1), now);
        }

        private static (DateTime Start, DateTime End) PreviousPeriod(string unit, DateTime now)
        {
            if (unit == "hafta")
            {
                int sinceMonday = ((int)now.DayOfWeek + 6) % 7;
                DateTime weekStart = now.Date.AddDays(-sinceMonday);
                // Previous periods end one second before the current period starts, so the two
                // ranges do not overlap.
                return (weekStart.AddDays(-7), weekStart.AddSeconds(-1));
            }
            if (unit == "ay")
            {
                DateTime monthStart = new DateTime(now.Year, now.Month, 1);
                return (monthStart.AddMonths(-1), monthStart.AddSeconds(-1));
            }
            DateTime yearStart = new DateTime(now.Year, 1, 1);
            return (yearStart.AddYears(-1), yearStart.AddSeconds(-1));
        }

        /// <summary>
        /// Any unit not listed, including "year" or "years", maps to "yıl".
        /// </summary>
        private static string EnUnitToTr(string u) => u switch
        {
            "day" or "days" => "gün",
            "week" or "weeks" => "hafta",
            "month" or "months" => "ay",
            _ => "yıl",
        };

        /// <summary>
        /// An unrecognized name falls back to Sunday.
        /// </summary>
        private static DayOfWeek EnDayOfWeek(string d) => d switch
        {
            "monday" => DayOfWeek.Monday,
            "tuesday" => DayOfWeek.Tuesday,
            "wednesday" => DayOfWeek.Wednesday,
            "thursday" => DayOfWeek.Thursday,
            "friday" => DayOfWeek.Friday,
            "saturday" => DayOfWeek.Saturday,
            _ => DayOfWeek.Sunday,
        };

        private static DateTime ThisWeekDay(DayOfWeek target, DateTime now)
        {
            int sinceMonday = ((int)now.DayOfWeek + 6) % 7;
            DateTime weekStart = now.Date.AddDays(-sinceMonday);
            // Can return a day after now. For example, on a Tuesday a Friday target gives the
            // Friday of the same week.
            return weekStart.AddDays(((int)target + 6) % 7);
        }

        private static DateTime LastOccurrence(DayOfWeek target, DateTime now)
        {
            // diff is 0 to 6, so the result is always 1 to 7 days back. On a Wednesday a Monday
            // target gives (1 - 3 + 7) % 7 = 5, and 5 - 7 = -2 gives two days ago. The same
            // weekday gives exactly one week ago.
            int diff = ((int)target - (int)now.DayOfWeek + 7) % 7;
            return now.Date.AddDays(diff - 7);
        }
    }
}
