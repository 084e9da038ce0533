/*
 * Turns date and size phrases in a search query into range clauses, working on the English side
 * and on shared Turkish or language-neutral size patterns. ExtractEnglishDate and ExtractSize each
 * try a fixed sequence of regexes, and the first pattern that matches and yields a usable value
 * wins. Consume or ConsumeSize then swaps the matched words in the text for a space-padded
 * GapMarker and sets the caller's transformed flag, so each call handles at most one phrase.
 * Consume also stores the normalised phrase in the shared _lastDatePhrase field. Number-word
 * parsers, byte conversion and a few holder types support this work.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Odak.Search;

/// <summary>
/// Offline, local translator for natural-language search queries.
/// Recognised date and size phrases are removed from the query text and returned as
/// range clauses. English and Turkish are both supported.
/// </summary>
public static partial class SearchQueryRewriter
{
    /// <summary>
    /// Compare, Equals and GetHashCode all run both strings through Fold first, so strings that
    /// fold alike compare equal and also hash alike, which hashed collections need.
    /// </summary>
    private sealed class FoldComparer : StringComparer
    {
        public override int Compare(string? x, string? y) => string.CompareOrdinal(Fold(x), Fold(y));
        public override bool Equals(string? x, string? y) => string.Equals(Fold(x), Fold(y), StringComparison.Ordinal);
        public override int GetHashCode(string? obj) => Fold(obj).GetHashCode(StringComparison.Ordinal);
    }

    /// <summary>
    /// Patterns are tried in a fixed order, and the first that matches and produces a valid date is
    /// consumed. A pattern that matches but gives no valid date falls through to the next one. The
    /// method returns null when nothing applies and leaves the text untouched.
    /// </summary>
    private static string? ExtractEnglishDate(ref string text, ref bool transformed, DateTime now)
    {
        var m = EnBetweenYearsRegex.Match(text);
        if (m.Success)
        {
            var a = int.Parse(m.Groups[1].Value);
            var b = int.Parse(m.Groups[2].Value);
            // Swapping the years lets reversed input such as "between 2020 and 2018" give the same
            // range.
            if (a > b) (a, b) = (b, a);
            var s = SafeDate(a, 1, 1);
            // The end is one second before the following New Year. For example, 2018 and 2020 give
            // 2018-01-01 00:00:00 to 2020-12-31 23:59:59.
            var e = SafeDate(b + 1, 1, 1);
            if (s.HasValue && e.HasValue) return Consume(ref text, m, ref transformed, s, e.Value.AddSeconds(-1));
        }

        m = EnRelativeDateRegex.Match(text);
        if (m.Success)
        {
            // When group 2 matched, the date was written with words and goes through DayMonthYear.
            // Otherwise groups 5, 6 and 7 are read as year, month and day.
            var d = m.Groups[2].Success
                ? DayMonthYear(m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value)
                : SafeDate(int.Parse(m.Groups[5].Value), int.Parse(m.Groups[6].Value), int.Parse(m.Groups[7].Value));
            if (d.HasValue)
            {
                var kw = m.Groups[1].Value;
                // "before" and "prior…" exclude the named day. For 2024-03-10 the open-start range
                // ends at 2024-03-09 23:59:59.
                if (kw == "before" || kw.StartsWith("prior", StringComparison.Ordinal))
                    return Consume(ref text, m, ref transformed, null, d.Value.Date.AddSeconds(-1));
                // "until" and "till" include the named day, so the range ends at 2024-03-10
                // 23:59:59.
                if (kw is "until" or "till") return Consume(ref text, m, ref transformed, null, d.Value.Date.AddDays(1).AddSeconds(-1));
                if (kw == "after") return Consume(ref text, m, ref transformed, d.Value.Date.AddDays(1), null);
                return Consume(ref text, m, ref transformed, d.Value.Date, null);
            }
        }

        m = EnRelativeYearRegex.Match(text);
        if (m.Success)
        {
            // This applies the same keyword rules as above, but on year boundaries. For example,
            // "after 2020" starts at 2021-01-01.
            var y = SafeDate(int.Parse(m.Groups[2].Value), 1, 1);
            if (y.HasValue)
            {
                var kw = m.Groups[1].Value;
                if (kw == "before" || kw.StartsWith("prior", StringComparison.Ordinal))
                    return Consume(ref text, m, ref transformed, null, y.Value.AddSeconds(-1));
                if (kw is "until" or "till") return Consume(ref text, m, ref transformed, null, y.Value.AddYears(1).AddSeconds(-1));
                if (kw == "after") return Consume(ref text, m, ref transformed, y.Value.AddYears(1), null);
                return Consume(ref text, m, ref transformed, y.Value, null);
            }
        }

        m = EnDayMonthRegex.Match(text);
        if (m.Success)
        {
            // The day number may come before or after the month word, so the value is taken from
            // whichever group matched.
            var dayDigit = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[4].Value;
            var monthToken = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            if (EnMonths.TryGetValue(monthToken, out var mm))
            {
                var dd = int.Parse(dayDigit);
                var hasYear = m.Groups[5].Success;
                var year = hasYear ? int.Parse(m.Groups[5].Value) : now.Year;
                var d = SafeDate(year, mm, dd);
                // A date with no year that lies after today is taken from last year. With now =
                // 2024-03-05, "12 december" becomes 2023-12-12. If that year has no such day, the
                // pattern falls through.
                if (d.HasValue && !hasYear && d.Value.Date > now.Date) d = SafeDate(year - 1, mm, dd);
                if (d.HasValue)
                    return Consume(ref text, m, ref transformed, d.Value.Date, d.Value.Date.AddDays(1).AddSeconds(-1));
            }
        }

        m = EnMonthYearRegex.Match(text);
        if (m.Success && EnMonths.TryGetValue(m.Groups[1].Value, out var monthNumber))
        {
            // A month with a year covers the whole month. For example, March 2023 gives 2023-03-01
            // to 2023-03-31 23:59:59.
            var d = SafeDate(int.Parse(m.Groups[2].Value), monthNumber, 1);
            if (d.HasValue)
                return Consume(ref text, m, ref transformed, d.Value, d.Value.AddMonths(1).AddSeconds(-1));
        }

        m = EnInYearRegex.Match(text);
        if (m.Success)
        {
            var y = SafeDate(int.Parse(m.Groups[1].Value), 1, 1);
            if (y.HasValue) return Consume(ref text, m, ref transformed, y.Value, y.Value.AddYears(1).AddSeconds(-1));
        }

        m = EnAgoRegex.Match(text);
        if (m.Success)
        {
            // Unknown count words count as 1. The unit is converted to its Turkish name because
            // ShiftBack and the period helpers take Turkish unit keys. The range runs from the
            // shifted time up to now.
            var n = ParseEnglishNumber(m.Groups[1].Value);
            return Consume(ref text, m, ref transformed, ShiftBack(now, EnUnitToTr(m.Groups[2].Value), n), now);
        }

        m = EnLastPeriodRegex.Match(text);
        if (m.Success)
        {
            var bare = m.Groups[1].Success;
            var prevWord = m.Groups[2].Value;
            var hasDigit = m.Groups[3].Success;
            var unit = EnUnitToTr(m.Groups[4].Value);
            // "last/previous/prior week" with no number means the previous calendar period, and
            // for days that is all of yesterday. The bare form, or any form with a count, is a
            // rolling window back from now.
            if (!bare && !hasDigit &&
                (prevWord is "last" or "previous" or "prior"))
            {
                if (unit == "gün") return Consume(ref text, m, ref transformed, now.Date.AddDays(-1), now.Date.AddSeconds(-1));
                var p = PreviousPeriod(unit, now);
                return Consume(ref text, m, ref transformed, p.Start, p.End);
            }

            // As an example, "last 3 days" becomes ShiftBack(now, "gün", 3) through now.
            var n = hasDigit ? ParseEnglishNumber(m.Groups[3].Value) : 1;
            return Consume(ref text, m, ref transformed, ShiftBack(now, unit, n), now);
        }

        m = EnThisPeriodRegex.Match(text);
        if (m.Success)
        {
            var p = CurrentPeriod(EnUnitToTr(m.Groups[1].Value), now);
            return Consume(ref text, m, ref transformed, p.Start, p.End);
        }

        m = EnDayRegex.Match(text);
        if (m.Success)
        {
            var kw = m.Groups[1].Value;
            // A keyword containing "before" covers the whole day two days ago, and "yesterday"
            // covers the whole previous day. Anything else runs from today's midnight up to now.
            if (kw.Contains("before"))
                return Consume(ref text, m, ref transformed, now.Date.AddDays(-2), now.Date.AddDays(-1).AddSeconds(-1));
            if (kw == "yesterday")
                return Consume(ref text, m, ref transformed, now.Date.AddDays(-1), now.Date.AddSeconds(-1));
            return Consume(ref text, m, ref transformed, now.Date, now);
        }

        m = EnDayNameRegex.Match(text);
        if (m.Success)
        {
            var dow = EnDayOfWeek(m.Groups[2].Value);
            // "last" picks LastOccurrence and every other prefix picks ThisWeekDay. Either way the
            // range is that single whole day.
            var d = m.Groups[1].Value == "last" ? LastOccurrence(dow, now) : ThisWeekDay(dow, now);
            return Consume(ref text, m, ref transformed, d.Date, d.Date.AddDays(1).AddSeconds(-1));
        }

        m = EnMonthOnlyRegex.Match(text);
        if (m.Success && EnMonths.TryGetValue(m.Groups[2].Value, out var mo))
        {
            var kw = m.Groups[1].Value;
            var y = now.Year;
            // "since" and "from" give an open-ended start. A month later than the current one
            // belongs to last year, so in March, "since may" starts on May 1 of the previous year.
            if (kw is "since" or "from")
            {
                if (mo > now.Month) y--;
                var d = SafeDate(y, mo, 1);
                if (d.HasValue) return Consume(ref text, m, ref transformed, d.Value, null);
            }
            else
            {
                // Other keywords cover the whole month. "last" also moves the current month back a
                // year, so in March "last march" is last year's March.
                if (mo > now.Month || (kw == "last" && mo >= now.Month)) y--;
                var d = SafeDate(y, mo, 1);
                if (d.HasValue) return Consume(ref text, m, ref transformed, d.Value, d.Value.AddMonths(1).AddSeconds(-1));
            }
        }

        m = EnRecentRegex.Match(text);
        // This gives a rolling 30-day window ending now.
        if (m.Success) return Consume(ref text, m, ref transformed, now.AddDays(-30), now);

        m = EnOldRegex.Match(text);
        if (m.Success)
        {
            // Only an upper bound is set. With now = 2024-06-01, "old" ends at 2023-06-01 and a
            // "very…" form ends at 2021-06-01.
            var extra = m.Groups[1].Value.StartsWith("very", StringComparison.Ordinal) ? 3 : 1;
            return Consume(ref text, m, ref transformed, null, now.AddYears(-extra));
        }

        return null;
    }

    /// <summary>
    /// The matched phrase is stored in _lastDatePhrase with whitespace runs collapsed to single
    /// spaces. The marker is padded with spaces so the words on either side do not run together.
    /// </summary>
    private static string Consume(ref string text, Match m, ref bool transformed, DateTime? startLocal, DateTime? endLocal)
    {
        _lastDatePhrase = Regex.Replace(m.Value.Trim(), "\\s+", " ");
        text = text.Remove(m.Index, m.Length).Insert(m.Index, " " + GapMarker + " ");
        transformed = true;
        return RangeClause(startLocal, endLocal);
    }

    /// <summary>
    /// A comma is accepted as the decimal separator, so "1,5" parses as 1.5. Unparseable input
    /// gives 0, which UnitToBytes turns into 0, and callers then skip the pattern.
    /// </summary>
    private static double ParseDecimal(string s) =>
        double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    // ==== size ===============================================================

    private static string ConsumeSize(ref string text, Match m, ref bool transformed, string clause)
    {
        // This is the size counterpart of Consume. The clause comes in already built, and no
        // phrase is recorded.
        text = text.Remove(m.Index, m.Length).Insert(m.Index, " " + GapMarker + " ");
        transformed = true;
        return clause;
    }

    /// <summary>
    /// English-only patterns are tried first, and only when en is true. The shared patterns below
    /// run in every case. A match whose byte value comes out as 0 is skipped so the next pattern
    /// can try.
    /// </summary>
    private static string? ExtractSize(ref string text, ref bool transformed, bool en)
    {
        Match m;
        if (en)
        {
            m = EnSizeBetweenRegex.Match(text);
            if (m.Success)
            {
                var toU = m.Groups[4].Value.ToLowerInvariant();
                // If the first number has no unit, it borrows the second one. So "between 1 and 2
                // gb" gives [1073741824 TO 2147483648].
                var firstU = m.Groups[2].Success ? m.Groups[2].Value.ToLowerInvariant() : toU;
                var a = UnitToBytes(ParseDecimal(m.Groups[1].Value), firstU);
                var b = UnitToBytes(ParseDecimal(m.Groups[3].Value), toU);
                if (a > 0 && b > 0)
                {
                    if (a > b) (a, b) = (b, a);
                    return ConsumeSize(ref text, m, ref transformed, $"{FldSize}:[{a} TO {b}]");
                }
            }

            m = EnSizeAtRegex.Match(text);
            if (m.Success)
            {
                var b = UnitToBytes(ParseDecimal(m.Groups[2].Value), m.Groups[3].Value.ToLowerInvariant());
                if (b > 0)
                {
                    // "least" sets a lower bound, and any other word sets an upper bound.
                    var min = m.Groups[1].Value == "least";
                    return ConsumeSize(ref text, m, ref transformed,
                        min ? $"{FldSize}:[{b} TO *]" : $"{FldSize}:[* TO {b}]");
                }
            }

            m = EnSizeCompareRegex.Match(text);
            if (m.Success)
            {
                var b = UnitToBytes(ParseDecimal(m.Groups[2].Value), m.Groups[3].Value.ToLowerInvariant());
                if (b > 0)
                    return ConsumeSize(ref text, m, ref transformed,
                        IsGreaterWord(m.Groups[1].Value.ToLowerInvariant()) ? $"{FldSize}:[{b} TO *]" : $"{FldSize}:[* TO {b}]");
            }

            m = EnSizeAfterRegex.Match(text);
            if (m.Success)
            {
                var b = UnitToBytes(ParseDecimal(m.Groups[1].Value), m.Groups[2].Value.ToLowerInvariant());
                if (b > 0)
                    return ConsumeSize(ref text, m, ref transformed,
                        IsGreaterWord(m.Groups[3].Value.ToLowerInvariant()) ? $"{FldSize}:[{b} TO *]" : $"{FldSize}:[* TO {b}]");
            }

            m = EnVagueSizeRegex.Match(text);
            if (m.Success)
            {
                var small = m.Groups[1].Success;
                var kind = m.Groups[2].Value.ToLowerInvariant();
                // "empty" means exactly 0 bytes. "large", "big" and "huge" set a lower bound of 10
                // MB (10485760), raised to 100 MB (104857600) when group 1 matched or the word is
                // "huge". Every other word sets an upper bound of 100 KB (102400), cut to 10 KB
                // (10240) when group 1 matched or the word is "tiny".
                var clause = kind switch
                {
                    "empty" => $"{FldSize}:[0 TO 0]",
                    "large" or "big" or "huge" => $"{FldSize}:[{(small || kind == "huge" ? 100L : 10L) * 1024 * 1024} TO *]",
                    _ => $"{FldSize}:[* TO {(small || kind == "tiny" ? 10L : 100L) * 1024}]"
                };
                return ConsumeSize(ref text, m, ref transformed, clause);
            }
        }

        m = SizeRangeRegex.Match(text);
        if (m.Success)
        {
            var a = UnitToBytes(ParseDecimal(m.Groups[1].Value), m.Groups[2].Value.ToLowerInvariant());
            var b = UnitToBytes(ParseDecimal(m.Groups[3].Value), m.Groups[4].Value.ToLowerInvariant());
            if (a > 0 && b > 0)
            {
                if (a > b) (a, b) = (b, a);
                return ConsumeSize(ref text, m, ref transformed, $"{FldSize}:[{a} TO {b}]");
            }
        }

        m = SizeAtLeastMostRegex.Match(text);
        if (m.Success)
        {
            var b = UnitToBytes(ParseDecimal(m.Groups[2].Value), m.Groups[3].Value.ToLowerInvariant());
            if (b > 0)
            {
                // Only "az" in group 1 gives a lower bound, and every other word gives an upper
                // bound.
                var min = m.Groups[1].Value == "az";
                return ConsumeSize(ref text, m, ref transformed,
                    min ? $"{FldSize}:[{b} TO *]" : $"{FldSize}:[* TO {b}]");
            }
        }

        m = SizeCompareRegex.Match(text);
        if (m.Success)
        {
            var b = UnitToBytes(ParseDecimal(m.Groups[1].Value), m.Groups[2].Value.ToLowerInvariant());
            if (b > 0)
                return ConsumeSize(ref text, m, ref transformed,
                    IsGreaterWord(m.Groups[3].Value.ToLowerInvariant()) ? $"{FldSize}:[{b} TO *]" : $"{FldSize}:[* TO {b}]");
        }

        m = VagueSizeRegex.Match(text);
        if (m.Success)
        {
            var small = m.Groups[1].Success;
            var kind = m.Groups[2].Value;
            // The thresholds match the English branch. boş/bos mean 0 bytes, and the büyük/ağır
            // spellings set a 10 MB floor, or 100 MB when group 1 matched. Every other word sets a
            // 100 KB ceiling, or 10 KB when group 1 matched.
            var clause = kind switch
            {
                "boş" or "bos" => $"{FldSize}:[0 TO 0]",
                "büyük" or "buyuk" or "ağır" or "agir" => $"{FldSize}:[{(!small ? 10L : 100L) * 1024 * 1024} TO *]",
                _ => $"{FldSize}:[* TO {(!small ? 100L : 10L) * 1024}]"
            };
            return ConsumeSize(ref text, m, ref transformed, clause);
        }

        m = SizeRegex.Match(text);
        if (m.Success)
        {
            var b = UnitToBytes(ParseDecimal(m.Groups[1].Value), m.Groups[2].Value.ToLowerInvariant());
            // A bare size with a unit is read as "at least" that size.
            if (b > 0) return ConsumeSize(ref text, m, ref transformed, $"{FldSize}:[{b} TO *]");
        }

        return null;
    }

    /// <summary>
    /// Only the unit's first letter matters, and it selects a binary multiplier, so "1.5 mb" gives
    /// 1572864 with fractions truncated. A non-positive, NaN or infinite size gives 0. So does any
    /// other first letter, or a total at or above half of long.MaxValue.
    /// </summary>
    private static long UnitToBytes(double size, string unit)
    {
        if (size <= 0 || double.IsNaN(size) || double.IsInfinity(size) || string.IsNullOrEmpty(unit)) return 0;
        var factor = unit[0] switch { 'k' => 1024d, 'm' => 1024d * 1024, 'g' => 1024d * 1024 * 1024, 't' => 1024d * 1024 * 1024 * 1024, _ => 0 };
        var total = size * factor;
        return total is <= 0 or >= long.MaxValue / 2 ? 0 : (long)total;
    }

    // -- number words ---------------------------------------------------------
    private static int ParseEnglishNumber(string input)
    {
        // The result is never below 1. Blank input, zero or negative digits, and words not in
        // EnNumberWords all give 1. Whitespace is collapsed before the lookup.
        if (string.IsNullOrWhiteSpace(input)) return 1;
        var normalized = Regex.Replace(input.Trim(), "\\s+", " ");
        if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            return n > 0 ? n : 1;
        return EnNumberWords.TryGetValue(normalized, out var word) ? word : 1;
    }

    /// <summary>
    /// The method returns -1 when the input is blank, has an unknown token, or gives a total that
    /// is not a positive int. The "kaç"/"kac" forms return 3. Plain digits are returned exactly as
    /// parsed, with no clamping.
    /// </summary>
    private static int ParseTurkishNumber(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return -1;
        if (input.Contains("kaç") || input.Contains("kac")) return 3;
        if (int.TryParse(input.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var digits))
            return digits;

        long total = 0, current = 0;
        foreach (var tok in input.ToLower(Tr).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            if (TrUnits.TryGetValue(tok, out var u)) current += u;
            else if (TrTens.TryGetValue(tok, out var t)) current += t;
            else if (TrScales.TryGetValue(tok, out var sc))
            {
                // A scale of 1000 or more closes a group: current (or 1 if nothing came before it)
                // times the scale is added to total. A smaller scale multiplies current instead.
                // For example, a unit worth 2, then 100, then 1000 gives current 2, then 200, then
                // total 200000.
                if (sc >= 1000) { if (current == 0) current = 1; total += current * sc; current = 0; }
                else { if (current == 0) current = 1; current *= sc; }
            }
            else return -1;

        var value = total + current;
        return value is <= 0 or > int.MaxValue ? -1 : (int)value;
    }

    /// <summary>
    /// The unit is matched by prefix into four canonical units. Anything not starting with gün/gun,
    /// hafta or ay falls back to "yıl".
    /// </summary>
    private static string TrimUnit(string u) =>
        u.StartsWith("gün") || u.StartsWith("gun") ? "gün"
        : u.StartsWith("hafta") ? "hafta"
        : u.StartsWith("ay") ? "ay"
        : "yıl";

    /// <summary>
    /// Every property is init-only, so a result cannot change after it is built. The strings
    /// default to empty rather than null.
    /// </summary>
    public sealed class RewriteResult
    {
        public string Query { get; init; } = string.Empty;
        public bool HasStructure { get; init; }
        public string Description { get; init; } = string.Empty;
        public string HighlightText { get; init; } = string.Empty;
    }

    private sealed class Clause
    {
        public string? Field;
        public string Term = "";
        public int Mode;
        /// <summary>
        /// Pos starts at -1, while every other member starts at its field default.
        /// </summary>
        public int Pos = -1;
        public bool Fuzzy, Quoted, En;
        public string? Display;
    }

    private sealed class ExtGroup
    {
        /// <summary>
        /// Exts and Label start out empty rather than null.
        /// </summary>
        public string[] Exts = Array.Empty<string>();
        public string Label = string.Empty;
        public bool Specific, Negated;
    }
}
