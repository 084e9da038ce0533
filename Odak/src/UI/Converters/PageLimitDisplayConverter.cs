/*
 * Turns a page limit into display text for binding. An int of 0 shows the localized all-pages
 * text, and any other int is formatted into the pages pattern. Non-int values fall back to their
 * ToString, and null falls back to empty; conversion back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Odak.Localization;

namespace Odak.UI.Converters
{
    /// <summary>
    /// "Strony: wszystkie" / "Strony: 5" w zakładce Indeksowanie (kafelek i ExpanderIndeksujace).
    /// </summary>
    public sealed class PageLimitDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int pages)
            {
                return pages == 0
                    ? Loc.T("IndexUpdate_AllPages")
                    : Loc.F("IndexUpdate_PagesFormat", pages);
            }

            return value?.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
