using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Odak.Localization;

namespace Odak.UI.Converters
{
    /// <summary>
    /// Konwertuje surowy tekst na FlowDocument z podświetlonymi trafieniami i podziałem na strony.
    /// Trafienia są ujęte w znaczniki \u0001 … \u0002, strony oddziela znak \f; same znaczniki
    /// nigdy nie trafiają do dokumentu.
    ///
    /// Wiersze są grupowane w akapity po ~<see cref="ParagraphChunkChars"/> znaków, a nagłówki
    /// czasu <c>[0:00 - 0:30]</c> na początku wiersza dostają czcionkę o stałej szerokości.
    /// </summary>
    public class TextToFlowDocumentHighlightConverter : IValueConverter
    {
        private const string HighlightTag = "HighlightMatch";
        public const string HighlightBrushKey = "PreviewHighlightBrush";
        public const string HighlightActiveBrushKey = "PreviewHighlightActiveBrush";
        public const string HighlightTextBrushKey = "PreviewHighlightTextBrush";
        private const string TimestampBrushKey = "PreviewTimestampBrush";

        private static readonly FontFamily BodyFont = new("Segoe UI Variable Text, Segoe UI");
        private static readonly FontFamily MonoFont = new("Cascadia Mono, Consolas");

        /// <summary>
        /// Matches a bracketed time or time range at the start of the searched span, plus one
        /// following whitespace character. For example, "[1:05:30 - 1:06:00] " gives group 1
        /// "1:05:30" and group 2 "1:06:00".
        /// </summary>
        private static readonly Regex TimestampRegex = new(
            @"^\[(\d{1,2}:\d{2}(?::\d{2})?)(?:\s*-\s*(\d{1,2}:\d{2}(?::\d{2})?))?\]\s?",
            RegexOptions.Compiled);

        // Najwyżej ile znaków pokazywać w podglądzie, żeby UI nie zamarzł przy dużych plikach.
        private const int MaxDisplayChars = 3_000_000;
        // Długość, po której przekroczeniu kolejny wiersz kończy bieżący akapit.
        private const int ParagraphChunkChars = 4_000;
        // Ile znaków przed pierwszym trafieniem zostawiamy przy przycinaniu — wystarczy, żeby
        // użytkownik widział kontekst pierwszego dopasowania.
        private const int ContextBeforeMatch = 20_000;
        /// <summary>Odstęp między akapitami i wokół separatorów stron w px.</summary>
        private const double ParagraphSpacing = 10;

        /// <summary>
        /// Keeps at most MaxDisplayChars characters, starting up to ContextBeforeMatch characters
        /// before the first hit marker, or at the start when there is no marker. An ellipsis line
        /// marks each cut end.
        /// </summary>
        private static string TrimForDisplay(string content)
        {
            if (content.Length <= MaxDisplayChars)
                return content;

            int match = content.IndexOf('\u0001');
            int start = match > ContextBeforeMatch ? match - ContextBeforeMatch : 0;
            // Example: 5,000,000 characters with the first marker at 100,000 gives start 80,000
            // and length 3,000,000. Both ellipses are added because 3,080,000 is below 5,000,000.
            int length = Math.Min(MaxDisplayChars, content.Length - start);
            string sample = content.Substring(start, length);
            return (start > 0 ? "…\n" : string.Empty)
                 + sample
                 + (start + length < content.Length ? "\n…" : string.Empty);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var doc = new FlowDocument
            {
                PagePadding = new Thickness(14, ParagraphSpacing, 14, ParagraphSpacing),
                FontFamily = BodyFont,
                FontSize = 14.5,
                LineHeight = 24,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextAlignment = TextAlignment.Left,
                Background = Brushes.Transparent
            };

            // Null, non-string or whitespace-only input still yields a document with one empty
            // paragraph.
            if (value is not string content || string.IsNullOrWhiteSpace(content))
            {
                doc.Blocks.Add(new Paragraph());
                return doc;
            }

            content = TrimForDisplay(content);

            // Normalizacja końców linii; pionowy tabulator traktujemy jak podział akapitu.
            content = content.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\x0B", "\n\n");

            var writer = new DocumentWriter(doc);

            if (content.IndexOf('\u0001') >= 0)
            {
                string[] parts = content.Split('\u0001', '\u0002');
                for (int i = 0; i < parts.Length; i++)
                    writer.Append(parts[i], highlight: i % 2 == 1);
            }
            else if (parameter is string highlightText && !string.IsNullOrWhiteSpace(highlightText))
            {
                // Brak znaczników trafień — podświetlamy wystąpienia tekstu podanego w parametrze.
                int lastIndex = 0;
                // Example: content "Abc abc" with parameter "abc" gives hit "Abc", plain " ", hit
                // "abc", keeping the content's own casing. lastIndex then equals the length, so no
                // trailing plain piece is written.
                while (lastIndex < content.Length)
                {
                    int index = content.IndexOf(highlightText, lastIndex, StringComparison.OrdinalIgnoreCase);
                    if (index < 0)
                    {
                        writer.Append(content.Substring(lastIndex), highlight: false);
                        break;
                    }
                    if (index > lastIndex)
                        writer.Append(content.Substring(lastIndex, index - lastIndex), highlight: false);
                    writer.Append(content.Substring(index, highlightText.Length), highlight: true);
                    lastIndex = index + highlightText.Length;
                }
            }
            else
            {
                writer.Append(content, highlight: false);
            }

            // Without this call the last open paragraph and the buffered text never reach the
            // document.
            writer.Flush();
            return doc;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();

        // Buduje dokument przyrostowo: zwykły tekst zbiera w buforze, a do akapitu dodaje go
        // jako jeden Run przy podświetleniu, nagłówku czasu lub końcu akapitu.
        private sealed class DocumentWriter
        {
            private readonly FlowDocument _doc;
            /// <summary>
            /// Counts characters in the open paragraph: buffered text, hit runs, timestamp runs
            /// with their two spaces, and newlines. It drives both the ParagraphChunkChars check
            /// and the 8000 cap.
            /// </summary>
            private int _paragraphLength;
            /// <summary>
            /// Holds plain text not yet turned into a Run. It is moved into the paragraph before
            /// any styled run is added, so text order is kept.
            /// </summary>
            private readonly StringBuilder _buf = new();
            private Paragraph _paragraph = new();
            /// <summary>
            /// Starts at 1 because the text before the first form feed is page 1, so the first
            /// divider shows 2.
            /// </summary>
            private int _page = 1;
            /// <summary>
            /// True at the start, after each newline, paragraph break and page divider. A leading
            /// bracket is checked for a timestamp only then.
            /// </summary>
            private bool _atLineStart = true;

            public DocumentWriter(FlowDocument doc) => _doc = doc;

            /// <summary>
            /// A hit goes in as one styled run even if it contains newlines or form feeds. Plain
            /// text is cut at each form feed: "a\fb" writes a, adds a page divider, then writes b.
            /// </summary>
            public void Append(string text, bool highlight)
            {
                if (text.Length == 0)
                    return;
                if (highlight)
                {
                    AddHighlight(text);
                    return;
                }

                int i = 0;
                while (i < text.Length)
                {
                    int formFeed = text.IndexOf('\f', i);
                    int end = formFeed < 0 ? text.Length : formFeed;
                    AppendBody(text, i, end);
                    if (formFeed < 0)
                        break;
                    PageBreak();
                    i = formFeed + 1;
                }
            }

            /// <summary>
            /// The final paragraph closes with zero bottom margin. An empty paragraph is added if
            /// no block was ever added.
            /// </summary>
            public void Flush()
            {
                Finish(0);
                if (_doc.Blocks.Count == 0)
                    _doc.Blocks.Add(new Paragraph());
            }

            private void AppendBody(string text, int start, int end)
            {
                int i = start;
                while (i < end)
                {
                    // Two or more newlines end the paragraph: "x\n\n\n\ny" writes x and skips all
                    // four newlines. It then closes x's paragraph with ParagraphSpacing below and
                    // starts y in a new one.
                    int paragraphBreak = text.IndexOf("\n\n", i, end - i, StringComparison.Ordinal);
                    int lineEnd = paragraphBreak < 0 ? end : paragraphBreak;
                    AppendLines(text, i, lineEnd);
                    if (paragraphBreak < 0)
                        break;

                    int next = paragraphBreak;
                    while (next < end && text[next] == '\n')
                        next++;
                    Finish(ParagraphSpacing);
                    _atLineStart = true;
                    i = next;
                }
            }

            /// <summary>
            /// EndLine is placed only between lines. A last piece without a newline therefore
            /// continues on the same line when the next Append arrives.
            /// </summary>
            private void AppendLines(string text, int start, int end)
            {
                int i = start;
                while (i < end)
                {
                    int nl = text.IndexOf('\n', i, end - i);
                    int lineEnd = nl < 0 ? end : nl;

                    if (_atLineStart && lineEnd > i && text[i] == '[')
                    {
                        Match m = TimestampRegex.Match(text, i, lineEnd - i);
                        // Only a match starting at the line's first character counts. The bracket
                        // text is then replaced by the formatted timestamp, and the rest of the
                        // line follows as plain text.
                        if (m.Success && m.Index == i)
                        {
                            AddTimestamp(m);
                            i += m.Length;
                        }
                    }

                    AddPlain(text, i, lineEnd);

                    if (nl < 0)
                        break;
                    EndLine();
                    i = nl + 1;
                }
            }

            // Bardzo długie wiersze dzielimy na akapity po najwyżej ~8000 znaków, tnąc
            // w miarę możliwości na spacji.
            private void AddPlain(string text, int start, int end)
            {
                // The 8000-char cap applies to the whole paragraph. Example: with _paragraphLength at 7,990
                // and 30 chars to add, room is 10. The cut falls after the last space among those
                // 10 characters, or after all 10 if there is no space.
                int i = start;
                while (i < end)
                {
                    int len = end - i;
                    // The 8000 cap is separate from ParagraphChunkChars, which only EndLine
                    // checks.
                    int room = 8000 - _paragraphLength;
                    if (len <= room)
                    {
                        _buf.Append(text, i, len);
                        _paragraphLength += len;
                        _atLineStart = false;
                        return;
                    }

                    // Room can already be zero or negative when hits or timestamps pushed _paragraphLength to
                    // 8000. A fresh paragraph resets it.
                    if (room <= 0)
                    {
                        Finish(0);
                        continue;
                    }

                    int cutEnd = i + room;
                    // The backward search covers exactly i through cutEnd - 1 and returns -1 when
                    // no space is there, which gives a hard cut of room characters. A found space
                    // stays at the end of the closed paragraph.
                    int space = text.LastIndexOf(' ', cutEnd - 1, room);
                    if (space < i)
                        space = cutEnd - 1;
                    _buf.Append(text, i, space + 1 - i);
                    _atLineStart = false;
                    Finish(0);
                    i = space + 1;
                }
            }

            /// <summary>
            /// A newline is added only when the paragraph already has content, so blank lines at
            /// its start add nothing. Example: 3,995 characters plus a 10-character line and its
            /// newline gives 4,006, so the paragraph closes here with zero margin.
            /// </summary>
            private void EndLine()
            {
                if (_buf.Length > 0 || _paragraph.Inlines.Count > 0)
                {
                    _buf.Append('\n');
                    _paragraphLength++;
                }
                _atLineStart = true;

                if (_paragraphLength >= ParagraphChunkChars)
                    Finish(0);
            }

            private void AddHighlight(string text)
            {
                // Buffered text goes in untrimmed, so newlines just before a hit stay as line
                // breaks.
                FlushBuffer(trimEnd: false);
                var run = new Run(text)
                {
                    FontWeight = FontWeights.SemiBold,
                    Tag = HighlightTag
                };
                // Resource references resolve the brushes by key through the element tree, so
                // replacing those resources recolors existing hits.
                run.SetResourceReference(TextElement.BackgroundProperty, HighlightBrushKey);
                run.SetResourceReference(TextElement.ForegroundProperty, HighlightTextBrushKey);
                _paragraph.Inlines.Add(run);
                _paragraphLength += text.Length;
                _atLineStart = false;
            }

            /// <summary>
            /// Example: "[0:00 - 0:30]" becomes "0:00 – 0:30" plus two spaces, adding 13 to the
            /// paragraph length.
            /// </summary>
            private void AddTimestamp(Match m)
            {
                FlushBuffer(trimEnd: false);
                string range = m.Groups[2].Success
                    ? $"{m.Groups[1].Value} – {m.Groups[2].Value}"
                    : m.Groups[1].Value;
                var run = new Run(range)
                {
                    FontFamily = MonoFont,
                    FontSize = 12
                };
                run.SetResourceReference(TextElement.ForegroundProperty, TimestampBrushKey);
                _paragraph.Inlines.Add(run);
                _paragraph.Inlines.Add(new Run("  "));
                _paragraphLength += range.Length + 2;
            }

            /// <summary>
            /// The open paragraph closes with ParagraphSpacing below. The divider then goes
            /// straight into the document, apart from the writer's new open paragraph.
            /// </summary>
            private void PageBreak()
            {
                Finish(ParagraphSpacing);

                _page++;

                // Separator strony: osobny akapit z numerem strony i cienką linią u góry.
                var divider = new Paragraph(new Run(Loc.F("Preview_PageDividerFormat", _page)))
                {
                    Margin = new Thickness(0, 14, 0, ParagraphSpacing),
                    Padding = new Thickness(0, 6, 0, 0),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold
                };
                divider.SetResourceReference(Block.BorderBrushProperty, "BorderColor");
                divider.SetResourceReference(TextElement.ForegroundProperty, "GrayTextColor");
                _doc.Blocks.Add(divider);
                _atLineStart = true;
            }

            /// <summary>
            /// With trimEnd, trailing newlines but not spaces are dropped, so a closed paragraph
            /// does not end in blank lines. An empty buffer adds no run.
            /// </summary>
            private void FlushBuffer(bool trimEnd)
            {
                if (trimEnd)
                {
                    int end = _buf.Length;
                    while (end > 0 && _buf[end - 1] == '\n')
                        end--;
                    _buf.Length = end;
                }

                if (_buf.Length == 0)
                    return;
                _paragraph.Inlines.Add(new Run(_buf.ToString()));
                _buf.Clear();
            }

            /// <summary>
            /// The open paragraph is added only when it has inlines, with spacing as its bottom
            /// margin: ParagraphSpacing at blank-line and page breaks, 0 for size splits. The
            /// paragraph and its count are reset either way.
            /// </summary>
            private void Finish(double spacing)
            {
                FlushBuffer(trimEnd: true);
                if (_paragraph.Inlines.Count > 0)
                {
                    _paragraph.Margin = new Thickness(0, 0, 0, spacing);
                    _doc.Blocks.Add(_paragraph);
                }
                _paragraph = new Paragraph();
                _paragraphLength = 0;
            }
        }
    }
}
