/*
 * Turns date wording in a search query into a from/to window. ExtractDate tries a fixed sequence
 * of patterns against the text and returns whatever Consume returns for the first pattern that
 * yields a usable date; either bound may be null to leave that side open. The order matters:
 * explicit and ISO ranges come first, then the English parser when enabled, then anchored
 * relations, named months, quarters, weekdays, years, single dates, counted spans, hours, periods,
 * day words and vague wording. Most closed windows end one second before the next day, month or
 * year starts, so the upper bound is inclusive to the second.
 */
using System.Text.RegularExpressions;

namespace Odak.Search;

public static partial class SearchQueryRewriter
{
    /// <summary>
    /// The text and transformed arguments are passed by reference straight through to Consume and
    /// ExtractEnglishDate. The en flag chooses the month-first setting and turns on the English
    /// pass.
    /// </summary>
    private static string ExtractDate(ref string text, ref bool transformed, bool en)
    {
        // The clock is read once, so every branch resolves relative wording against the same local
        // instant.
        var now = DateTime.Now;
        // The shared _monthFirst field is assigned here, before any DayMonthYear call below runs.
        _monthFirst = UsesMonthFirst(en);

        // Groups 1–3 and 4–6 are two day/month/year triples. If either triple fails to give a
        // date, control falls through to the later patterns instead of returning.
        var match = ExplicitRangeRegex.Match(text);
        if (match.Success)
        {
            var first = DayMonthYear(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value);
            var second = DayMonthYear(match.Groups[4].Value, match.Groups[5].Value, match.Groups[6].Value);
            if (first is not null && second is not null)
            {
                var start = first.Value;
                var end = second.Value;
                // A reversed range is swapped rather than rejected. For example, 10 May to 1 May
                // becomes 1 May 00:00:00 to 10 May 23:59:59.
                if (start > end)
                {
                    (start, end) = (end, start);
                }
                // The end moves to the last second of the later day, so that whole day is
                // included.
                return Consume(ref text, match, ref transformed, start.Date, end.Date.AddDays(1).AddSeconds(-1));
            }
        }

        match = IsoRangeRegex.Match(text);
        if (match.Success)
        {
            // The ISO range groups are in year, month, day order. SafeDate returns null for an
            // impossible date, which skips this branch.
            var first = SafeDate(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value));
            var second = SafeDate(int.Parse(match.Groups[4].Value), int.Parse(match.Groups[5].Value), int.Parse(match.Groups[6].Value));
            if (first is not null && second is not null)
            {
                var start = first.Value;
                var end = second.Value;
                if (start > end)
                {
                    (start, end) = (end, start);
                }
                return Consume(ref text, match, ref transformed, start.Date, end.Date.AddDays(1).AddSeconds(-1));
            }
        }

        // The English parser only runs when en is set, and it runs before the Turkish relative
        // patterns. Any non-null result is returned as is.
        if (en)
        {
            var english = ExtractEnglishDate(ref text, ref transformed, now);
            if (english is not null)
            {
                return english;
            }
        }

        // Date + relation. Checked before the day-month-only and year-only forms
        // so the day component is not discarded.
        match = DateRelativeRegex.Match(text);
        if (match.Success)
        {
            // The anchor comes from the day/month/year form in groups 1–3 when group 1 matched.
            // Otherwise it comes from the ISO form in groups 4–6.
            var anchor = match.Groups[1].Success
                ? DayMonthYear(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value)
                : SafeDate(int.Parse(match.Groups[4].Value), int.Parse(match.Groups[5].Value), int.Parse(match.Groups[6].Value));
            if (anchor is not null)
            {
                var relation = match.Groups[7].Value;
                // A before-relation leaves the start open and ends one second before the anchor
                // day, so the anchor day itself is excluded. An exclusive after-relation starts
                // the next day. Any other relation starts at the anchor day.
                if (IsBeforeRelation(relation))
                {
                    return Consume(ref text, match, ref transformed, null, anchor.Value.Date.AddSeconds(-1));
                }
                if (IsAfterExclusiveRelation(relation))
                {
                    return Consume(ref text, match, ref transformed, anchor.Value.Date.AddDays(1), null);
                }
                return Consume(ref text, match, ref transformed, anchor.Value.Date, null);
            }
        }

        // Day-month + optional year + relation: the year and the relation ride along
        // with the day-month anchor.
        match = DayMonthRelativeRegex.Match(text);
        if (match.Success && Months.TryGetValue(match.Groups[2].Value, out var drMonth))
        {
            var drDay = int.Parse(match.Groups[1].Value);
            var drAnchored = match.Groups[3].Success;
            // Without an explicit year, the current year is used first.
            var drYear = drAnchored ? int.Parse(match.Groups[3].Value) : now.Year;

            var drValue = SafeDate(drYear, drMonth, drDay);
            // An unanchored date that lies after today is moved to the previous year. For example,
            // "15 April" read on 10 March means last year's 15 April.
            if (drValue is not null && !drAnchored && drValue.Value.Date > now.Date)
            {
                // This can give null, for example for 29 February when the previous year is not a
                // leap year. In that case the branch falls through.
                drValue = SafeDate(drYear - 1, drMonth, drDay);
            }

            if (drValue is not null)
            {
                var drRelation = match.Groups[4].Value;
                if (IsBeforeRelation(drRelation))
                {
                    // "kadar" is the only before-relation here that keeps the anchor day: the end
                    // is 23:59:59 of that day instead of the second before it.
                    if (drRelation == "kadar")
                    {
                        return Consume(ref text, match, ref transformed, null, drValue.Value.Date.AddDays(1).AddSeconds(-1));
                    }
                    return Consume(ref text, match, ref transformed, null, drValue.Value.Date.AddSeconds(-1));
                }
                if (IsAfterExclusiveRelation(drRelation))
                {
                    return Consume(ref text, match, ref transformed, drValue.Value.Date.AddDays(1), null);
                }
                return Consume(ref text, match, ref transformed, drValue.Value.Date, null);
            }
        }

        // Two named months: "between February and April" covers both months whole.
        match = MonthRangeRegex.Match(text);
        if (match.Success
            && Months.TryGetValue(match.Groups[1].Value, out var rangeStartMonth)
            && Months.TryGetValue(match.Groups[2].Value, out var rangeEndMonth))
        {
            // With no explicit year, an end month later than the current month is taken from last
            // year.
            var rangeYear = match.Groups[3].Success
                ? int.Parse(match.Groups[3].Value)
                : rangeEndMonth > now.Month ? now.Year - 1 : now.Year;
            // A start month later than the end month wraps back a year. For example, in June 2024,
            // November to February gives 1 Nov 2023 to 29 Feb 2024 23:59:59, covering both months
            // whole.
            var rangeStart = SafeDate(rangeStartMonth <= rangeEndMonth ? rangeYear : rangeYear - 1, rangeStartMonth, 1);
            var rangeEnd = SafeDate(rangeYear, rangeEndMonth, 1);
            if (rangeStart is not null && rangeEnd is not null)
            {
                return Consume(ref text, match, ref transformed, rangeStart.Value, rangeEnd.Value.AddMonths(1).AddSeconds(-1));
            }
        }

        match = MonthRelativeRegex.Match(text);
        if (match.Success && Months.TryGetValue(match.Groups[1].Value, out var monthNumber))
        {
            // The same rule applies as for month ranges: in March, a bare "April" means last
            // year's April.
            var year = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : (monthNumber > now.Month ? now.Year - 1 : now.Year);
            var value = SafeDate(year, monthNumber, 1);
            if (value is not null)
            {
                var monthRelation = match.Groups[3].Value;
                var monthStart = value.Value;
                // "kadar" is tested before IsBeforeRelation so that it includes the named month
                // whole, while the other before-relations stop at the month's first second.
                if (monthRelation == "kadar")
                {
                    return Consume(ref text, match, ref transformed, null, monthStart.AddMonths(1).AddSeconds(-1));
                }
                if (IsBeforeRelation(monthRelation))
                {
                    return Consume(ref text, match, ref transformed, null, monthStart.AddSeconds(-1));
                }
                if (IsAfterExclusiveRelation(monthRelation))
                {
                    return Consume(ref text, match, ref transformed, monthStart.AddMonths(1), null);
                }
                return Consume(ref text, match, ref transformed, monthStart, null);
            }
        }

        // Start of a period: resolved to the current period of that kind.
        match = PeriodStartRegex.Match(text);
        if (match.Success)
        {
            // The unit text is normalised by TrimUnit, and the window is the current period of
            // that kind returned by CurrentPeriod.
            var kind = TrimUnit(match.Groups[1].Value);
            var (from, to) = CurrentPeriod(kind, now);
            return Consume(ref text, match, ref transformed, from, to);
        }

        // Quarters. Without a year, a quarter that has not begun yet falls back to last year.
        match = QuarterRegex.Match(text);
        if (match.Success)
        {
            var quarterText = match.Groups[3].Value;
            // Any quarter word not listed falls into quarter 4.
            var quarter = quarterText switch
            {
                "ilk" or "birinci" or "1." => 1,
                "2." or "ikinci" => 2,
                "3." or "üçüncü" or "ucuncu" => 3,
                _ => 4,
            };
            // An explicit year wins. Otherwise, any modifier other than "bu" means last year, and
            // no modifier or "bu" means the current year.
            var quarterYear = match.Groups[2].Success
                ? int.Parse(match.Groups[2].Value)
                : match.Groups[1].Success && match.Groups[1].Value != "bu"
                    ? now.Year - 1
                    : now.Year;
            // The start month is (quarter − 1) × 3 + 1. For example, Q3 starts in July, and the
            // window runs from 1 July to 30 September 23:59:59.
            var quarterValue = SafeDate(quarterYear, ((quarter - 1) * 3) + 1, 1);
            // The roll-back to last year only happens with neither a modifier nor a year. With
            // "bu", a quarter that has not started yet stays in the current year.
            if (quarterValue is not null && !match.Groups[1].Success && !match.Groups[2].Success && quarterValue.Value > now)
            {
                quarterValue = SafeDate(quarterYear - 1, ((quarter - 1) * 3) + 1, 1);
            }

            if (quarterValue is not null)
            {
                return Consume(ref text, match, ref transformed, quarterValue.Value, quarterValue.Value.AddMonths(3).AddSeconds(-1));
            }
        }

        match = YesterdayTodayRegex.Match(text);
        if (match.Success)
        {
            // The window runs from the start of yesterday up to the current instant.
            return Consume(ref text, match, ref transformed, now.Date.AddDays(-1), now);
        }

        // A named weekday, resolved to a one-day window.
        match = DayNameRegex.Match(text);
        if (match.Success)
        {
            // The resolved weekday becomes a whole-day window, from midnight to 23:59:59.
            var day = ResolveDayName(match.Groups[1].Value, match.Groups[2].Value, now);
            return Consume(ref text, match, ref transformed, day.Date, day.Date.AddDays(1).AddSeconds(-1));
        }

        match = YearRelativeRegex.Match(text);
        if (match.Success)
        {
            var anchored = SafeDate(int.Parse(match.Groups[1].Value), 1, 1);
            if (anchored is not null)
            {
                var relation = match.Groups[2].Value;
                // Relations on a bare year follow the same three-way split as the day anchors,
                // using 1 January as the boundary.
                if (IsBeforeRelation(relation))
                {
                    return Consume(ref text, match, ref transformed, null, anchored.Value.AddSeconds(-1));
                }
                if (IsAfterExclusiveRelation(relation))
                {
                    return Consume(ref text, match, ref transformed, anchored.Value.AddYears(1), null);
                }
                return Consume(ref text, match, ref transformed, anchored.Value, null);
            }
        }

        match = BeforeYearRegex.Match(text);
        if (match.Success)
        {
            var year = SafeDate(int.Parse(match.Groups[1].Value), 1, 1);
            if (year is not null)
            {
                return Consume(ref text, match, ref transformed, null, year.Value.AddSeconds(-1));
            }
        }

        match = AfterYearRegex.Match(text);
        if (match.Success)
        {
            // The window starts on 1 January of the following year, so the named year itself is
            // excluded.
            var afterYear = SafeDate(int.Parse(match.Groups[1].Value) + 1, 1, 1);
            if (afterYear is not null)
            {
                return Consume(ref text, match, ref transformed, afterYear.Value, null);
            }
        }

        match = YearRangeRegex.Match(text);
        if (match.Success)
        {
            var first = int.Parse(match.Groups[1].Value);
            var second = int.Parse(match.Groups[2].Value);
            // Reversed years are swapped. For example, 2022–2020 gives 1 Jan 2020 to 31 Dec 2022
            // 23:59:59.
            if (first > second)
            {
                (first, second) = (second, first);
            }

            var startDate = SafeDate(first, 1, 1);
            // The end is taken from 1 January of the year after the later year. If SafeDate gives
            // null for that year, the branch falls through.
            var endDate = SafeDate(second + 1, 1, 1);
            if (startDate is not null && endDate is not null)
            {
                return Consume(ref text, match, ref transformed, startDate.Value, endDate.Value.AddSeconds(-1));
            }
        }

        // YearLocativeRegex is only tried when YearOnlyRegex fails; both put the year in group 1.
        match = YearOnlyRegex.Match(text);
        if (!match.Success)
        {
            match = YearLocativeRegex.Match(text);
        }
        if (match.Success)
        {
            var value = SafeDate(int.Parse(match.Groups[1].Value), 1, 1);
            if (value is not null)
            {
                return Consume(ref text, match, ref transformed, value.Value, value.Value.AddYears(1).AddSeconds(-1));
            }
        }

        match = DayMonthRegex.Match(text);
        if (match.Success && Months.TryGetValue(match.Groups[2].Value, out var month))
        {
            var day = int.Parse(match.Groups[1].Value);
            var anchored = match.Groups[3].Success;
            var year = anchored ? int.Parse(match.Groups[3].Value) : now.Year;
            var value = SafeDate(year, month, day);
            // As with the relative day/month form, an unanchored date in the future moves back one
            // year.
            if (value is not null && !anchored && value.Value.Date > now.Date)
            {
                value = SafeDate(year - 1, month, day);
            }

            if (value is not null)
            {
                return Consume(ref text, match, ref transformed, value.Value.Date, value.Value.Date.AddDays(1).AddSeconds(-1));
            }
        }

        match = MonthYearRegex.Match(text);
        if (match.Success)
        {
            int year;
            string monthName;
            // Two layouts are accepted: year then month name (groups 1 and 2), or month name then
            // year (groups 3 and 4).
            if (match.Groups[1].Success)
            {
                year = int.Parse(match.Groups[1].Value);
                monthName = match.Groups[2].Value;
            }
            else
            {
                monthName = match.Groups[3].Value;
                year = int.Parse(match.Groups[4].Value);
            }
            // A month name missing from Months falls back to January instead of skipping the
            // match.
            var m = Months.TryGetValue(monthName, out var v) ? v : 1;
            var value = SafeDate(year, m, 1);
            if (value is not null)
            {
                return Consume(ref text, match, ref transformed, value.Value, value.Value.AddMonths(1).AddSeconds(-1));
            }
        }

        match = MonthOnlyRegex.Match(text);
        if (match.Success && Months.TryGetValue(match.Groups[2].Value, out var namedMonth))
        {
            // Any modifier other than "bu" marks a reference to a past month.
            var explicitCurrent = match.Groups[1].Success && match.Groups[1].Value != "bu";
            var fullYear = now.Year;
            // A month later than the current one always rolls back a year. With a past modifier,
            // the current month rolls back too. For example, in May, a modifier plus May means
            // last May, while a bare May means this May's whole month.
            if (namedMonth > now.Month || (explicitCurrent && namedMonth >= now.Month))
            {
                fullYear--;
            }

            var value = SafeDate(fullYear, namedMonth, 1);
            if (value is not null)
            {
                return Consume(ref text, match, ref transformed, value.Value, value.Value.AddMonths(1).AddSeconds(-1));
            }
        }

        match = IsoDateRegex.Match(text);
        if (match.Success)
        {
            var value = SafeDate(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value));
            if (value is not null)
            {
                return Consume(ref text, match, ref transformed, value.Value.Date, value.Value.Date.AddDays(1).AddSeconds(-1));
            }
        }

        match = ExplicitDateRegex.Match(text);
        if (match.Success)
        {
            var value = DayMonthYear(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value);
            if (value is not null)
            {
                return Consume(ref text, match, ref transformed, value.Value.Date, value.Value.Date.AddDays(1).AddSeconds(-1));
            }
        }

        match = WithinRegex.Match(text);
        if (match.Success)
        {
            // "within 3 weeks" covers the three weeks leading up to now.
            var amount = ParseTurkishNumber(match.Groups[1].Value);
            // A count of zero or below is treated as one.
            if (amount <= 0)
            {
                amount = 1;
            }
            return Consume(ref text, match, ref transformed, ShiftBack(now, TrimUnit(match.Groups[2].Value), amount), now);
        }

        match = CountRangeRegex.Match(text);
        if (match.Success)
        {
            var rangeCount = ParseTurkishNumber(match.Groups[1].Value);
            if (rangeCount <= 0)
            {
                rangeCount = 1;
            }
            // The window runs from now shifted back by the count up to now, the same as the within
            // form.
            return Consume(ref text, match, ref transformed, ShiftBack(now, TrimUnit(match.Groups[2].Value), rangeCount), now);
        }

        match = AgoRegex.Match(text);
        if (match.Success)
        {
            var amount = ParseTurkishNumber(match.Groups[1].Value);
            if (amount <= 0)
            {
                amount = 1;
            }
            // The unit chooses the window around the shifted date: that whole day for days, seven
            // days from three days before to three days after for weeks, the whole calendar month
            // for months, and the whole calendar year otherwise.
            var unit = TrimUnit(match.Groups[2].Value);
            var target = ShiftBack(now, unit, amount);
            (DateTime From, DateTime To) window = unit switch
            {
                "gün" => (target.Date, target.Date.AddDays(1).AddSeconds(-1)),
                "hafta" => (target.Date.AddDays(-3), target.Date.AddDays(4).AddSeconds(-1)),
                "ay" => (new DateTime(target.Year, target.Month, 1), new DateTime(target.Year, target.Month, 1).AddMonths(1).AddSeconds(-1)),
                _ => (new DateTime(target.Year, 1, 1), new DateTime(target.Year, 1, 1).AddYears(1).AddSeconds(-1)),
            };

            (var from, var to) = window;
            // The window is clipped at the current instant, so a window around a recent date never
            // reaches into the future.
            if (to > now)
            {
                to = now;
            }
            return Consume(ref text, match, ref transformed, from, to);
        }

        match = HourRegex.Match(text);
        // The match is only used when group 1 or group 4 took part.
        if (match.Success && (match.Groups[1].Success || match.Groups[4].Success))
        {
            // Hour-level offsets compare clock time directly, never calendar components.
            var hourWord = match.Groups[2].Value;
            var halfAnHour = hourWord is "yarım" or "yarim";
            // "yarım" gives half a unit; any other word gives at least one unit.
            var hourAmount = halfAnHour ? 0.5 : Math.Max(1, ParseTurkishNumber(hourWord));
            // A unit word starting with "saat" counts hours, converted to minutes; anything else
            // is taken as minutes already.
            var minutes = match.Groups[3].Value.StartsWith("saat", StringComparison.Ordinal)
                ? hourAmount * 60
                : hourAmount;
            // The offset is capped at one week, 10,080 minutes.
            minutes = Math.Min(minutes, 7 * 24 * 60);
            return Consume(ref text, match, ref transformed, now.AddMinutes(-minutes), now);
        }

        match = FutureRegex.Match(text);
        if (match.Success)
        {
            var amount = ParseTurkishNumber(match.Groups[1].Value);
            if (amount <= 0)
            {
                amount = 1;
            }
            // The window runs forward from now by the count and unit.
            return Consume(ref text, match, ref transformed, now, ShiftForward(now, TrimUnit(match.Groups[2].Value), amount));
        }

        match = PeriodRegex.Match(text);
        if (match.Success)
        {
            // "bu" or a word starting with "içinde"/"icinde" selects the current period; any other
            // modifier selects the previous one.
            var isCurrent = match.Groups[1].Value == "bu" || match.Groups[1].Value.StartsWith("içinde", StringComparison.Ordinal) || match.Groups[1].Value.StartsWith("icinde", StringComparison.Ordinal);
            var unit = TrimUnit(match.Groups[2].Value);
            var (from, to) = isCurrent ? CurrentPeriod(unit, now) : PreviousPeriod(unit, now);
            return Consume(ref text, match, ref transformed, from, to);
        }

        match = DayRegex.Match(text);
        if (match.Success)
        {
            var word = match.Groups[1].Value;
            (DateTime From, DateTime To) range;
            // These StartsWith and Contains calls use the default comparison, not an ordinal one.
            // A word starting with "dün"/"dun" takes this branch before the other markers are
            // checked, and it gives all of yesterday.
            if (word.StartsWith("dün") || word.StartsWith("dun"))
            {
                range = (now.Date.AddDays(-1), now.Date.AddSeconds(-1));
            }
            else if (word.Contains("evvel") || word.Contains("önceki") || word.Contains("onceki"))
            {
                // This branch gives the whole day before yesterday.
                range = (now.Date.AddDays(-2), now.Date.AddDays(-1).AddSeconds(-1));
            }
            else
            {
                // Any other day word gives today, from midnight up to now.
                range = (now.Date, now);
            }
            return Consume(ref text, match, ref transformed, range.From, range.To);
        }

        match = VagueRecentRegex.Match(text);
        if (match.Success)
        {
            // Vague "recent" wording resolves to the trailing 30 days.
            return Consume(ref text, match, ref transformed, now.AddDays(-30), now);
        }

        match = VagueOldRegex.Match(text);
        if (match.Success)
        {
            // Vague "old" wording: older than three years, or one year for "eski".
            var years = match.Groups[1].Value.StartsWith("eski", StringComparison.Ordinal) ? 1 : 3;
            // The start is left open, and the end is now shifted back by that many years.
            return Consume(ref text, match, ref transformed, null, now.AddYears(-years));
        }

        // Null means no pattern gave a date; this method itself never calls Consume in that case.
        return null;
    }

    /// <summary>
    /// Any day name that is not listed maps to Sunday.
    /// </summary>
    private static DateTime ResolveDayName(string modifier, string dayName, DateTime now)
    {
        var target = dayName switch
        {
            "pazartesi" => DayOfWeek.Monday,
            "salı" or "sali" => DayOfWeek.Tuesday,
            "çarşamba" or "carsamba" => DayOfWeek.Wednesday,
            "perşembe" or "persembe" => DayOfWeek.Thursday,
            "cuma" => DayOfWeek.Friday,
            "cumartesi" => DayOfWeek.Saturday,
            _ => DayOfWeek.Sunday,
        };

        // "bu" gives this week's day, as ThisWeekDay returns it. The past modifiers use
        // LastOccurrence. Any other modifier, including an empty one, gives this week's day plus
        // seven days.
        return modifier switch
        {
            "bu" => ThisWeekDay(target, now),
            "geçen" or "gecen" or "geçtiğimiz" or "gectigimiz" => LastOccurrence(target, now),
            _ => ThisWeekDay(target, now).AddDays(7),
        };
    }
}
