/*
 * Presents OCR results as a stack of zoomable pages, each page a rich-text editor with an overlay
 * layer for placed objects, inside one scroll viewer. Edits to text, formatting, page order and
 * frame pictures all end up as commands on one shared undo stack. Changes in a page editor are
 * recorded as commands that step that editor's own undo history. Page add, delete, move, split and
 * rotate go through helpers that leave the stack alone, so each command can call the same helpers
 * for both directions. Each change restarts two short timers: one pushes the whole plain text to
 * the host, the other repaints search matches.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Odak.Localization;
using Odak.Models;

namespace Odak.Ocr.Editor
{
    /// <summary>
    /// Keeps _pages and the panel's children in the same order; every insert, remove and move
    /// changes both lists together, so a list index is also a page number minus one.
    /// </summary>
    public sealed class DocumentEditor
    {
        /// <summary>Vertical gap under each page; also the size of the header buttons.</summary>
        private const double PageGap = 26;
        /// <summary>
        /// Icon font used for every header glyph through Glyph.
        /// </summary>
        private static readonly FontFamily GlyphFont = new("Segoe MDL2 Assets");
        /// <summary>
        /// Translucent yellow fill, alpha 110 of 255, painted over each search match; frozen so
        /// every adorner render can share the one brush.
        /// </summary>
        private static readonly Brush SearchFill = Frozen(Color.FromArgb(110, 255, 220, 0));
        /// <summary>Black, gray, dark red, red, orange, yellow, light green, green, light blue, blue, dark blue, purple.</summary>
        private static readonly uint[] Palette =
        {
            0x000000, 0x7F7F7F, 0xC00000, 0xFF0000, 0xFFC000, 0xFFFF00,
            0x92D050, 0x00B050, 0x00B0F0, 0x0070C0, 0x002060, 0x7030A0,
        };

        /// <summary>
        /// The one undo history for the whole document: page editor text changes, page operations,
        /// frame deletion and object layer edits are all pushed here.
        /// </summary>
        private readonly EditCommandStack _commands = new();
        private readonly ScrollViewer _scroll;
        private readonly StackPanel _panel;
        /// <summary>
        /// Receives the joined plain text from GetText, either right away from Sync or 300 ms after
        /// the last change.
        /// </summary>
        private readonly Action<string> _onTextChanged;
        /// <summary>
        /// Read again on each highlight pass, so the host's current search box text always wins.
        /// </summary>
        private readonly Func<string> _getQuery;
        /// <summary>
        /// Debounce for the text callback; RestartSync pushes its tick back on every change.
        /// </summary>
        private readonly DispatcherTimer _syncTimer;
        /// <summary>
        /// Debounce for search highlighting, restarted by ScheduleSearchHighlight.
        /// </summary>
        private readonly DispatcherTimer _searchTimer;
        private readonly List<PageView> _pages = [];
        /// <summary>
        /// One transform shared as the layout transform of every page stage, so SetZoom rescales
        /// all pages at once while the headers stay unscaled.
        /// </summary>
        private readonly ScaleTransform _zoomTransform = new(1, 1);
        private PageSetup _setup = PageSetup.Default;
        private double _zoom = 1;
        /// <summary>
        /// Set when FitWidth could not measure the viewport; the viewer's SizeChanged handler then
        /// tries the fit again.
        /// </summary>
        private bool _fitPending;
        /// <summary>
        /// True while Replay steps a page editor's own undo or redo, so the resulting text change
        /// is not recorded as a new command.
        /// </summary>
        private bool _replaying;
        /// <summary>
        /// True only after Ctrl+A on a document with more than one page; it makes Batch act on
        /// every page editor instead of only the active one.
        /// </summary>
        private bool _allSelected;
        /// <summary>
        /// Non-null only while Batch runs; text changes that happen during a batch are collected
        /// here instead of being pushed one by one.
        /// </summary>
        private List<IEditCommand> _batch;
        /// <summary>
        /// Page whose editor receives formatting commands; its paper border is drawn in the brand
        /// color by Renumber.
        /// </summary>
        private PageView _active;
        /// <summary>
        /// Page whose frame picture is selected, or null; at most one page holds that selection.
        /// </summary>
        private PageView _frameSelected;

        /// <summary>
        /// Carries the zoom factor after clamping and rounding in SetZoom.
        /// </summary>
        public event Action<double> ZoomChanged;
        public event Action<EditorFormatState> FormatChanged;
        /// <summary>
        /// Raised when the undo stack changes, the active page changes or a page view is removed,
        /// so the host can refresh its buttons.
        /// </summary>
        public event Action StateChanged;
        /// <summary>Raised after a page editor is created so the host can apply resource-based styling.</summary>
        public event Action<RichTextBox> EditorCreated;

        public bool CanUndo => _commands.CanUndo;
        public bool CanRedo => _commands.CanRedo;
        /// <summary>
        /// Null when there are no pages or the active page has just been removed.
        /// </summary>
        public RichTextBox ActiveEditor => _active?.Editor;

        /// <summary>
        /// Wires the host's scroll viewer and panel; it expects pages to be supplied later through
        /// ReplacePages.
        /// </summary>
        public DocumentEditor(ScrollViewer scroll, StackPanel panel, Action<string> onTextChanged, Func<string> getQuery)
        {
            _scroll = scroll;
            _panel = panel;
            _onTextChanged = onTextChanged;
            _getQuery = getQuery;
            _panel.HorizontalAlignment = HorizontalAlignment.Center;
            _panel.AllowDrop = true;
            // Registered with handledEventsToo set, so page drags are still seen when an editor
            // inside the panel has already marked the event handled.
            _panel.AddHandler(UIElement.PreviewDragOverEvent, new DragEventHandler(OnPanelDragOver), true);
            _panel.AddHandler(UIElement.PreviewDropEvent, new DragEventHandler(OnPanelDrop), true);
            _syncTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
            _syncTimer.Tick += (_, _) => { _syncTimer.Stop(); Sync(); };
            _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
            _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); ApplySearchHighlight(); };
            // Any push, undo or redo on the shared stack restarts the text sync and tells the host
            // the undo state may have changed.
            _commands.Changed += () => { RestartSync(); StateChanged?.Invoke(); };
            // Preview handlers on the viewer run before the page editors, so wheel scrolling and
            // the Ctrl shortcuts are decided here first.
            _scroll.PreviewMouseWheel += OnWheel;
            _scroll.PreviewKeyDown += OnPreviewKey;
            // First layout pass can run while the window is still closed (field is measured at
            // height 0), pinning zoom to its range floor until the next relayout. Re-fit once
            // the viewport gets a real width.
            _scroll.SizeChanged += (_, _) => { if (_fitPending) FitWidth(); };
            // Page headers track the horizontal scroll position (sticky).
            _scroll.ScrollChanged += (_, _) => UpdateHeaders();
        }

        /// <summary>
        /// Freezing makes the brush immutable, so static instances can be shared by every page and
        /// render without change tracking.
        /// </summary>
        private static Brush Frozen(Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Splits a packed color into its three bytes; for 0xFFC000 this gives red 0xFF, green 0xC0
        /// and blue 0x00, and the byte casts drop the higher bits.
        /// </summary>
        private static Brush FromRgb(uint rgb) =>
            Frozen(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

        /// <summary>
        /// A fresh list each call, so callers can keep it while pages are later added or moved.
        /// </summary>
        public IReadOnlyList<DocPage> Pages => _pages.Select(p => p.Page).ToList();

        public IReadOnlyList<(DocPage Page, RichTextBox Editor)> GetPageEditors() =>
            _pages.Select(p => (p.Page, p.Editor)).ToList();

        /// <summary>
        /// Drops every current view and builds one per OCR page, always leaving at least one blank
        /// page so _pages[0] exists for the active page. The undo stack is cleared because its
        /// commands captured the views that were just dropped.
        /// </summary>
        public void ReplacePages(IReadOnlyList<OcrEditorPage> pages)
        {
            ClearViews();
            foreach (var page in pages)
                InsertView(CreateView(OcrFlowBuilder.FromEditorPage(page, _setup)), _pages.Count);
            if (_pages.Count == 0) InsertView(CreateView(OcrFlowBuilder.CreateBlankPage(false, _setup)), 0);
            _active = _pages[0];
            Renumber();
            _commands.Clear();
            // Fits the widest page, or marks the fit as pending when the viewport has no width
            // yet.
            FitWidth();
            _scroll.ScrollToTop();
            _scroll.ScrollToLeftEnd();
            // Pushes the text right away instead of waiting for the debounce, so the host sees the
            // new content at once.
            Sync();
            ScheduleSearchHighlight();
        }

        public void Sync()
        {
            _onTextChanged(GetText());
        }

        /// <summary>
        /// Halts both debounce timers so no sync or highlight tick fires after the host stops using
        /// the editor.
        /// </summary>
        public void Stop()
        {
            _syncTimer.Stop();
            _searchTimer.Stop();
        }

        /// <summary>
        /// Joins the pages' text, each made of the flow text followed by any vertical text boxes,
        /// with trailing line breaks trimmed. Pages holding only whitespace are skipped, and the
        /// remaining pages are separated by one empty line; pages "A", "  ", "B" give A, a blank
        /// line, then B.
        /// </summary>
        public string GetText()
        {
            var sb = new StringBuilder();
            foreach (var view in _pages)
            {
                var doc = view.Page.Document;
                var body = new TextRange(doc.ContentStart, doc.ContentEnd).Text;
                var pageText = (body + VerticalText(doc)).TrimEnd('\r', '\n');
                if (pageText.Trim().Length == 0) continue;
                if (sb.Length > 0) sb.AppendLine().AppendLine();
                sb.Append(pageText);
            }
            return sb.ToString();
        }

        /// <summary>Vertical-text boxes live outside the flow; the panel text must still carry them.</summary>
        private static string VerticalText(FlowDocument doc)
        {
            var sb = new StringBuilder();
            CollectVerticalText(doc, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Recursive walk over the logical tree; a tagged vertical TextBlock is taken as a whole
        /// and not searched further. Each non-blank box adds a line break before its text and turns
        /// its bare newlines into the platform line break.
        /// </summary>
        private static void CollectVerticalText(DependencyObject node, StringBuilder sb)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(node))
            {
                if (child is TextBlock tb && Equals(tb.Tag, OcrFlowBuilder.VerticalTextTag))
                {
                    if (!string.IsNullOrWhiteSpace(tb.Text))
                        sb.Append(Environment.NewLine).Append(tb.Text.Replace("\n", Environment.NewLine));
                }
                else if (child is DependencyObject dep)
                {
                    CollectVerticalText(dep, sb);
                }
            }
        }

        /// <summary>
        /// Stopping before starting resets the interval, so a burst of edits syncs once, 300 ms
        /// after the last one.
        /// </summary>
        private void RestartSync()
        {
            _syncTimer.Stop();
            _syncTimer.Start();
        }

        public void Undo() => _commands.Undo();
        public void Redo() => _commands.Redo();

        /// <summary>Run an operation that does not go through the editor's own undo/redo stack
        /// (a whole-flow rebuild, a per-IOB ReplaceInlines mutation) and make it undoable.</summary>
        public void Execute(IEditCommand command) => _commands.Execute(command);

        /// <summary>Record an operation that has already been performed (e.g. by a dialog's own
        /// Preview path) so it becomes undoable without running it a second time.</summary>
        public void Record(IEditCommand command) => _commands.Push(command);

        /// <summary>
        /// Alignment and bold, italic and underline toggles are handled here so they can span all
        /// selected pages; any other editing command is run by each target editor inside a batch.
        /// Nothing happens without an active page.
        /// </summary>
        public void Execute(RoutedUICommand command)
        {
            var active = ActiveEditor;
            if (active == null) return;
            if (command == EditingCommands.AlignLeft) ApplyAlignment(TextAlignment.Left);
            else if (command == EditingCommands.AlignCenter) ApplyAlignment(TextAlignment.Center);
            else if (command == EditingCommands.AlignRight) ApplyAlignment(TextAlignment.Right);
            else if (command == EditingCommands.AlignJustify) ApplyAlignment(TextAlignment.Justify);
            else if (command == EditingCommands.ToggleBold)
                Toggle(TextElement.FontWeightProperty, FontWeights.Bold, FontWeights.Normal,
                    v => v is FontWeight w && w.ToOpenTypeWeight() >= 600);
            else if (command == EditingCommands.ToggleItalic)
                Toggle(TextElement.FontStyleProperty, FontStyles.Italic, FontStyles.Normal,
                    v => v is FontStyle s && s == FontStyles.Italic);
            else if (command == EditingCommands.ToggleUnderline)
                Toggle(Inline.TextDecorationsProperty, TextDecorations.Underline,
                    new TextDecorationCollection(),
                    v => v is TextDecorationCollection c && c.Any(x => x.Location == TextDecorationLocation.Underline));
            else
            {
                // Lists, indents and clipboard go through the editor's own commands. A batch
                // makes a multi-page selection one undo step.
                Batch(r =>
                {
                    // Checked per target editor, so a page where the command cannot run is skipped
                    // instead of failing the batch.
                    if (command.CanExecute(null, r)) command.Execute(null, r);
                });
            }
            // Gives keyboard focus back to the active page and refreshes the reported formatting
            // for the new selection.
            active.Focus();
            RaiseFormat();
        }

        public void ApplyFontFamily(string name)
        {
            // Blank names are ignored instead of creating an empty font family.
            if (string.IsNullOrWhiteSpace(name)) return;
            ApplyProperty(TextElement.FontFamilyProperty, new FontFamily(name));
        }

        public void ApplyFontSize(double pt)
        {
            // Point sizes outside 1 to 500 are ignored; the rest become device-independent pixels
            // at 96/72, so 12 pt is stored as 16 px.
            if (pt is < 1 or > 500) return;
            ApplyProperty(TextElement.FontSizeProperty, pt * 96.0 / 72.0);
        }

        private void ApplyProperty(DependencyProperty property, object value)
        {
            var active = ActiveEditor;
            if (active == null) return;
            // Applied inside Batch, so a change across several selected pages undoes as one step.
            Batch(r => r.Selection.ApplyPropertyValue(property, value));
            active.Focus();
            RaiseFormat();
        }

        /// <summary>
        /// Chooses one value from the active page's selection and applies it to every target. A
        /// mixed selection reports an unset value, isOn returns false, and the property is turned
        /// on. It relies on Execute having already checked that an active editor exists.
        /// </summary>
        private void Toggle(DependencyProperty property, object on, object off, Func<object, bool> isOn)
        {
            var active = ActiveEditor;
            // Weights of 600 and above count as bold, so a semibold selection toggles back to
            // normal.
            var value = isOn(active.Selection.GetPropertyValue(property)) ? off : on;
            Batch(r => r.Selection.ApplyPropertyValue(property, value));
        }

        /// <summary>
        /// Sets alignment only on paragraphs that touch the selection, and only where it differs,
        /// so unchanged paragraphs produce no text change and no undo record.
        /// </summary>
        private void ApplyAlignment(TextAlignment alignment)
        {
            Batch(r =>
            {
                var sel = r.Selection;
                foreach (var paragraph in Paragraphs(r.Document.Blocks))
                {
                    // With an empty selection the paragraph holding the caret is picked, ends
                    // included. Otherwise the test is a strict overlap, so a paragraph ending
                    // exactly at the selection start, or starting exactly at its end, is left
                    // alone.
                    var inside = sel.IsEmpty
                        ? paragraph.ContentStart.CompareTo(sel.Start) <= 0 && paragraph.ContentEnd.CompareTo(sel.Start) >= 0
                        : paragraph.ContentEnd.CompareTo(sel.Start) > 0 && paragraph.ContentStart.CompareTo(sel.End) < 0;
                    if (inside && paragraph.TextAlignment != alignment)
                        new TextRange(paragraph.ContentStart, paragraph.ContentEnd).ApplyPropertyValue(
                            Block.TextAlignmentProperty, alignment);
                }
            });
        }

        /// <summary>
        /// Flattens paragraphs found in sections, list items and table cells at any depth; other
        /// block kinds add none.
        /// </summary>
        private static IEnumerable<Paragraph> Paragraphs(IEnumerable<Block> blocks)
        {
            foreach (var block in blocks)
            {
                if (block is Paragraph p) yield return p;
                else if (block is Section section) foreach (var q in Paragraphs(section.Blocks)) yield return q;
                else if (block is List list) foreach (var q in Paragraphs(list.ListItems.SelectMany(i => i.Blocks))) yield return q;
                else if (block is Table table)
                    foreach (var q in Paragraphs(table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells).SelectMany(c => c.Blocks)))
                        yield return q;
            }
        }

        /// <summary>Runs <paramref name="action"/> so that every mutation becomes a single undo step.</summary>
        private void Batch(Action<RichTextBox> action)
        {
            var targets = new List<RichTextBox>();
            if (_allSelected)
                targets.AddRange(_pages.Select(p => p.Editor));
            if (targets.Count == 0)
            {
                var active = ActiveEditor;
                if (active != null) targets.Add(active);
            }
            var batch = new List<IEditCommand>();
            // Cleared in the finally below even when the action throws, so later single edits are
            // pushed straight to the stack again.
            _batch = batch;
            try
            {
                foreach (var editor in targets)
                {
                    editor.BeginChange();
                    try { action(editor); }
                    finally { editor.EndChange(); }
                }
            }
            finally { _batch = null; }
            // Push records without running again, since the edits are already done; a batch with
            // no changes records nothing, and several changes become one composite step.
            if (batch.Count == 1) _commands.Push(batch[0]);
            else if (batch.Count > 1) _commands.Push(new CompositeEditCommand(batch));
        }

        /// <summary>Ctrl+A selects the whole document, which spans every page view. WPF handles the
        /// focused page; the others are set by hand so the blue band covers the real selection.</summary>
        public void SelectAllPages()
        {
            if (_pages.Count == 0) return;
            foreach (var view in _pages)
                view.Editor.Selection.Select(view.Page.Document.ContentStart, view.Page.Document.ContentEnd);
            // With one page the normal editor selection is enough, so the multi-page mode and its
            // special handling are not entered.
            _allSelected = _pages.Count > 1;
            (ActiveEditor ?? _pages[0].Editor).Focus();
            RaiseFormat();
        }

        /// <summary>Collapses the multi-page selection, keeping only the view that triggered it.</summary>
        private void ClearSelectAll(PageView keep)
        {
            if (!_allSelected) return;
            _allSelected = false;
            foreach (var view in _pages)
            {
                if (ReferenceEquals(view, keep)) continue;
                var r = view.Editor.Selection;
                r.Select(r.Start, r.Start);
            }
        }

        /// <summary>Applies a text color or, with <paramref name="highlight"/>, a background color to the selection.</summary>
        public void ApplyColor(bool highlight, Brush brush)
        {
            ApplyProperty(highlight ? TextElement.BackgroundProperty : TextElement.ForegroundProperty, brush);
        }

        /// <summary>
        /// The first item resets the color: transparent for highlight, black for text. Below it,
        /// twelve swatches of 22 px plus 2 px margin on each side take 26 px each, so the 156 px
        /// wrap panel shows two rows of six. The optional callback gives the caller the brush that
        /// was applied.
        /// </summary>
        public ContextMenu CreateColorMenu(bool highlight, Action<Brush> picked = null)
        {
            var menu = new ContextMenu();
            var none = new MenuItem
            {
                Header = Loc.T(highlight ? "Ocr_ColorNone" : "Ocr_ColorAuto"),
            };
            none.Click += (_, _) =>
            {
                // Built-in brushes, so this choice is not taken from the palette.
                var brush = highlight ? Brushes.Transparent : Brushes.Black;
                ApplyColor(highlight, brush);
                picked?.Invoke(brush);
            };
            menu.Items.Add(none);
            var grid = new WrapPanel { Width = 156 };
            foreach (var rgb in Palette)
            {
                // A new frozen brush for each swatch, captured by that swatch's own click handler.
                var brush = FromRgb(rgb);
                var swatch = new Border
                {
                    Width = 22, Height = 22, Margin = new Thickness(2), CornerRadius = new CornerRadius(4),
                    Background = brush,
                    BorderBrush = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)), BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    ToolTip = $"#{rgb:X6}",
                };
                // Hover outline; leaving puts back the same translucent black border the swatch
                // was built with.
                swatch.MouseEnter += (_, _) => swatch.BorderBrush = Brushes.DodgerBlue;
                swatch.MouseLeave += (_, _) => swatch.BorderBrush = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
                swatch.MouseLeftButtonUp += (_, _) =>
                {
                    // The swatch closes the menu itself, because its item stays open when clicked.
                    menu.IsOpen = false;
                    ApplyColor(highlight, brush);
                    picked?.Invoke(brush);
                };
                grid.Children.Add(swatch);
            }
            menu.Items.Add(new MenuItem { Header = grid, StaysOpenOnClick = true });
            return menu;
        }

        /// <summary>
        /// Reports the active selection's formatting, or does nothing when no one is listening.
        /// Mixed values come back unset, which gives a null family, null size, null alignment or a
        /// false flag. Size is turned back into points and rounded to half a point: 14.67 px gives
        /// 11.0025 pt, which rounds to 11.
        /// </summary>
        private void RaiseFormat()
        {
            var editor = ActiveEditor;
            if (editor == null || FormatChanged == null) return;
            var sel = editor.Selection;
            var family = (sel.GetPropertyValue(TextElement.FontFamilyProperty) as FontFamily)?.Source;
            var size = sel.GetPropertyValue(TextElement.FontSizeProperty) is double d
                ? Math.Round(d * 72.0 / 96.0 * 2) / 2
                : (double?)null;
            var bold = sel.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight w && w.ToOpenTypeWeight() >= 600;
            var italic = sel.GetPropertyValue(TextElement.FontStyleProperty) is FontStyle s && s == FontStyles.Italic;
            var underline = sel.GetPropertyValue(Inline.TextDecorationsProperty) is TextDecorationCollection c &&
                            c.Any(x => x.Location == TextDecorationLocation.Underline);
            var alignment = sel.GetPropertyValue(Block.TextAlignmentProperty) is TextAlignment a ? a : (TextAlignment?)null;
            FormatChanged(new EditorFormatState(family, size, bold, italic, underline, alignment));
        }

        /// <summary>
        /// Fixed 0.1 steps; SetZoom clamps and rounds the result.
        /// </summary>
        public void ZoomIn() => SetZoom(_zoom + 0.1);
        public void ZoomOut() => SetZoom(_zoom - 0.1);
        /// <summary>
        /// Resetting means fitting the page width again, not going back to 100%.
        /// </summary>
        public void ResetZoom() => FitWidth();

        /// <summary>Ctrl+wheel zoom that keeps the point under the cursor fixed.</summary>
        private void ZoomAt(double value, Point viewportPoint)
        {
            var oldZoom = _zoom;
            var docX = (_scroll.HorizontalOffset + viewportPoint.X) / oldZoom;
            var docY = (_scroll.VerticalOffset + viewportPoint.Y) / oldZoom;
            SetZoom(value);
            if (Math.Abs(_zoom - oldZoom) < 0.0001) return;
            // Measures again so the viewer's extent already reflects the new scale before the
            // offsets are set.
            _scroll.UpdateLayout();
            _scroll.ScrollToHorizontalOffset(Math.Max(0, docX * _zoom - viewportPoint.X));
            _scroll.ScrollToVerticalOffset(Math.Max(0, docY * _zoom - viewportPoint.Y));
        }

        /// <summary>
        /// Clamps to 25%..400% and rounds to two decimals, so repeated 0.1 steps do not drift and
        /// 4.1 becomes 4.0. The event fires even when the value did not change.
        /// </summary>
        public void SetZoom(double value)
        {
            _zoom = Math.Round(Math.Clamp(value, 0.25, 4.0), 2);
            _zoomTransform.ScaleX = _zoom;
            _zoomTransform.ScaleY = _zoom;
            ZoomChanged?.Invoke(_zoom);
        }

        /// <summary>Fits the widest page into the viewport width with a small breathing margin.
        /// Heights are never considered.</summary>
        private void FitWidth()
        {
            var viewport = _scroll.ViewportWidth;
            if (viewport <= 0 || _pages.Count == 0)
            {
                _fitPending = true;
                return;
            }
            _fitPending = false;
            var widest = _pages.Max(p => p.Page.Width);
            const double MarginPx = 12;
            SetZoom(Math.Clamp((viewport - MarginPx) / (widest + 4), 0.25, 1.5));
        }

        /// <summary>
        /// Ctrl+wheel zooms around the cursor; otherwise the viewer scrolls 48 px per 120-unit
        /// notch, and marking the event handled keeps the page editors from using the wheel.
        /// </summary>
        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ZoomAt(_zoom + (e.Delta > 0 ? 0.1 : -0.1), e.GetPosition(_scroll));
                e.Handled = true;
                return;
            }
            _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset - e.Delta / 120.0 * 48);
            e.Handled = true;
        }

        /// <summary>
        /// Ctrl shortcuts taken at viewer level before any page editor sees them, so undo and redo
        /// always go through the shared stack and never through a single editor's own history.
        /// </summary>
        private void OnPreviewKey(object sender, KeyEventArgs e)
        {
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (!ctrl) return;
            switch (e.Key)
            {
                case Key.A when !shift:
                    SelectAllPages();
                    e.Handled = true;
                    break;
                // Only a multi-page selection is copied here, as the joined plain text; a
                // single-page copy falls through to the editor. Clipboard errors are ignored and
                // the key is still marked handled.
                case Key.C or Key.Insert when _allSelected && !shift:
                    try { Clipboard.SetText(GetText()); } catch { }
                    e.Handled = true;
                    break;
                // Must come before the plain Z case, because cases are tested in order and
                // Ctrl+Shift+Z would otherwise undo.
                case Key.Z when shift:
                case Key.Y:
                    Redo();
                    e.Handled = true;
                    break;
                case Key.Z:
                    Undo();
                    e.Handled = true;
                    break;
                case Key.OemPlus or Key.Add:
                    ZoomIn();
                    e.Handled = true;
                    break;
                case Key.OemMinus or Key.Subtract:
                    ZoomOut();
                    e.Handled = true;
                    break;
                case Key.D0 or Key.NumPad0:
                    ResetZoom();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Builds one page: a header row above a zoomed stage that stacks a shadow layer, the
        /// framed sheet (editor plus object layer) and a hidden dashed selection mark. It also
        /// wires the editor's focus, selection, text, key and mouse events to the editor's shared
        /// state.
        /// </summary>
        private PageView CreateView(DocPage page)
        {
            var view = new PageView
            {
                Page = page,
            };
            // RichTextBox assignment overrides the flow's page margins with its own padding; keep both
            // the content inset and the original drawing margins consistent.
            var pagePadding = page.Document.PagePadding;
            var editor = new RichTextBox
            {
                Document = page.Document,
            };
            editor.BorderThickness = new Thickness(0);
            editor.Padding = new Thickness(0);
            editor.Background = Brushes.White;
            editor.Foreground = Brushes.Black;
            editor.CaretBrush = Brushes.Black;
            editor.AcceptsReturn = true;
            editor.AcceptsTab = true;
            editor.IsDocumentEnabled = true;
            editor.UndoLimit = 200;
            editor.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            page.Document.PagePadding = pagePadding;
            RoutedEventHandler restorePadding = null;
            // Runs on each Loaded until the editor has visual children, then unhooks itself. It
            // puts back the padding only if the editor still shows this page's document, and
            // afterwards queues anchoring of the object layer to the laid-out flow.
            restorePadding = (_, _) =>
            {
                if (VisualTreeHelper.GetChildrenCount(editor) == 0) return;
                editor.Loaded -= restorePadding;
                if (ReferenceEquals(editor.Document, page.Document))
                    page.Document.PagePadding = pagePadding;
                editor.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    // Queued at Loaded priority so the flow has positions to anchor to; the layer
                    // is rebuilt only when anchoring reports a change.
                    if (PageObjectLayer.AnchorToFlow(page, editor))
                        view.Objects.Rebuild();
                }));
            };
            editor.Loaded += restorePadding;
            SpellCheck.SetIsEnabled(editor, false);
            // Bring-into-view requests for the whole editor with an empty rectangle are swallowed,
            // so the outer viewer does not jump to the page for them.
            editor.RequestBringIntoView += (_, e) =>
            {
                if (ReferenceEquals(e.TargetObject, editor) && e.TargetRect.IsEmpty)
                    e.Handled = true;
            };
            editor.GotKeyboardFocus += (_, _) => SetActive(view);
            // Keeps selections visible on pages without focus, which the multi-page selection
            // depends on.
            editor.IsInactiveSelectionHighlightEnabled = true;
            // A press inside a page collapses a multi-page selection to this page's own.
            editor.PreviewMouseDown += (_, _) => ClearSelectAll(view);
            editor.SelectionChanged += (_, _) =>
            {
                // Other pages' selection moves do not change the toolbar state.
                if (ReferenceEquals(_active, view)) RaiseFormat();
            };
            editor.TextChanged += (_, e) => OnEditorTextChanged(view, e);
            // Passing Execute and Record puts object layer edits on the same undo stack as text
            // edits.
            var objects = new PageObjectLayer(page, Execute, Record);
            // Selecting an object makes this page active, drops any frame selection and deselects
            // objects on the other pages, so one layer at most holds a selection.
            objects.Selected += layer =>
            {
                SetActive(view);
                SelectFrame(null);
                foreach (var other in _pages)
                    if (!ReferenceEquals(other.Objects, layer)) other.Objects.Deselect();
            };
            objects.FocusEditor += () => editor.Focus();
            view.Objects = objects;
            // Added before OnEditorKey; when the layer handles a key, the later handler without
            // handledEventsToo is not invoked.
            editor.PreviewKeyDown += (_, e) =>
            {
                if (objects.HandleKey(e)) e.Handled = true;
            };
            editor.PreviewMouseDown += (_, _) => objects.Deselect();
            editor.PreviewKeyDown += (_, e) => OnEditorKey(view, e);
            editor.PreviewMouseLeftButtonDown += (_, e) => OnFrameMouse(view, e);
            editor.PreviewMouseRightButtonDown += (_, e) => OnFrameMouse(view, e);
            // Search rectangles come from character positions, so a resize needs a repaint.
            editor.SizeChanged += (_, _) => view.Search?.InvalidateVisual();
            view.Editor = editor;
            // White shadowed backing under the frame in the same grid cell; the frame itself
            // carries the border that Renumber colors.
            var paper = new Border
            {
                Background = Brushes.White,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 10, ShadowDepth = 1, Direction = 270, Opacity = 0.16 },
            };
            var sheet = new Grid();
            sheet.Children.Add(editor);
            sheet.Children.Add(objects);
            var frame = new Border
            {
                Background = Brushes.White, BorderThickness = new Thickness(1),
                Child = sheet,
            };
            view.Paper = frame;
            // Dashed outline shown around a selected frame picture. It is placed by margins from
            // the stage's top-left in SelectFrame, and it is not hit-testable, so clicks reach the
            // editor under it.
            var frameMark = new Rectangle
            {
                StrokeThickness = 2, StrokeDashArray = [4, 3],
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed,
            };
            frameMark.SetResourceReference(Shape.StrokeProperty, "BrandBlueBrush");
            view.FrameMark = frameMark;
            // Sharing _zoomTransform here scales only the page, never the header in the row above.
            var stage = new Grid
            {
                LayoutTransform = _zoomTransform,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            stage.Children.Add(paper);
            stage.Children.Add(frame);
            stage.Children.Add(frameMark);
            Grid.SetRow(stage, 1);
            // Bottom margin PageGap spaces the pages in the panel.
            var outer = new Grid { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, PageGap) };
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            view.Header = CreateHeader(view);
            outer.Children.Add(view.Header);
            outer.Children.Add(stage);
            // A press anywhere in the page, header included, makes it active.
            outer.PreviewMouseLeftButtonDown += (_, _) => SetActive(view);
            view.Root = outer;
            // Width and minimum height come from the page; see ApplySize.
            ApplySize(view);
            // Raised last, once the editor is fully set up, so host styling is not overwritten by
            // the defaults above.
            EditorCreated?.Invoke(editor);
            return view;
        }

        /// <summary>
        /// Header with the page number, source file name and page buttons. Pressing the title area
        /// starts a drag carrying the PageView itself under PageDragFormat, which OnPanelDrop turns
        /// into a move. The returned border carries a TranslateTransform that UpdateHeaders moves
        /// to keep the header pinned.
        /// </summary>
        private FrameworkElement CreateHeader(PageView view)
        {
            var title = new TextBlock
            {
                FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center,
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
            view.Title = title;
            var source = new TextBlock
            {
                Text = view.Page.SourceFileName, FontSize = 11, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            source.SetResourceReference(TextBlock.ForegroundProperty, "GrayTextColor");
            // The rotate-left glyph is the rotate-right arrow mirrored.
            var flippedArrow = Glyph("\uE7AD");
            flippedArrow.RenderTransformOrigin = new Point(0.5, 0.5);
            flippedArrow.RenderTransform = new ScaleTransform(-1, 1);
            // Both buttons call the same portrait/landscape swap, so the arrow direction only
            // changes the icon.
            var rotateLeft = HeaderButton(flippedArrow, "Ocr_RotateLeftTip", () => RotatePage(view));
            var rotateRight = HeaderButton(Glyph("\uE7AD"), "Ocr_RotateRightTip", () => RotatePage(view));
            rotateRight.Margin = new Thickness(0, 0, 6, 0);
            view.Up = HeaderButton("\uE70E", "Ocr_PageMoveUpTip", () => MovePage(view, -1));
            view.Down = HeaderButton("\uE70D", "Ocr_PageMoveDownTip", () => MovePage(view, +1));
            view.Delete = HeaderButton("\uE711", "Ocr_PageDeleteTip", () => DeletePage(view));
            // Optional styles are looked up from the viewer's resources; without them the buttons
            // keep the default style.
            if (_scroll.TryFindResource("PageDeleteButtonStyle") is Style deleteStyle)
                view.Delete.Style = deleteStyle;
            view.Delete.Margin = new Thickness(4, 0, 0, 0);
            var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            tools.Children.Add(rotateLeft);
            tools.Children.Add(rotateRight);
            tools.Children.Add(view.Up);
            tools.Children.Add(view.Down);
            tools.Children.Add(HeaderButton("\uE710", "Ocr_PageAddTip", () => AddPageAfter(view)));
            tools.Children.Add(view.Delete);
            DockPanel.SetDock(tools, Dock.Right);
            var left = new DockPanel
            {
                LastChildFill = true, VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                Cursor = Cursors.SizeAll,
                ToolTip = Loc.T("Ocr_PageDragTip"),
            };
            DockPanel.SetDock(title, Dock.Left);
            left.Children.Add(title);
            left.Children.Add(source);
            left.MouseLeftButtonDown += (_, e) =>
            {
                SetActive(view);
                // DoDragDrop returns after the drop or cancel; the move itself is done by the
                // panel's drop handler.
                DragDrop.DoDragDrop(left, new DataObject(PageDragFormat, view), DragDropEffects.Move);
                e.Handled = true;
            };
            // Tools are added first and docked right, so the filling title area takes the
            // remaining width.
            var bar = new DockPanel { LastChildFill = true };
            bar.Children.Add(tools);
            bar.Children.Add(left);
            var frame = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = new TranslateTransform(),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 6),
                Child = bar,
            };
            frame.SetResourceReference(Border.BackgroundProperty, "TextBoxBackgroundColor");
            frame.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
            return frame;
        }

        private static TextBlock Glyph(string glyph) => new()
        {
            Text = glyph, FontFamily = GlyphFont, FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };

        private Button HeaderButton(string glyph, string tipKey, Action action)
        {
            var content = Glyph(glyph);
            content.FontSize = 10;
            return HeaderButton(content, tipKey, action);
        }

        /// <summary>
        /// Not focusable, so clicking a header button leaves keyboard focus in the page editor. Its
        /// size matches the page gap.
        /// </summary>
        private Button HeaderButton(TextBlock content, string tipKey, Action action)
        {
            var button = new Button
            {
                Content = content, Width = PageGap, Height = PageGap, Padding = new Thickness(0),
                Focusable = false,
                ToolTip = Loc.T(tipKey),
            };
            if (_scroll.TryFindResource("IconButtonStyle") is Style style)
                button.Style = style;
            button.Click += (_, _) => action();
            return button;
        }

        /// <summary>
        /// Minimum height instead of fixed height, so an editor whose text overflows grows taller
        /// than the page without scrolling.
        /// </summary>
        private static void ApplySize(PageView view)
        {
            var page = view.Page;
            view.Editor.Width = page.Width;
            view.Editor.MinHeight = page.Height;
        }

        /// <summary>
        /// No-op for the current page; otherwise recolors borders and reports the new page's
        /// formatting and state.
        /// </summary>
        private void SetActive(PageView view)
        {
            if (ReferenceEquals(_active, view)) return;
            _active = view;
            Renumber();
            RaiseFormat();
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Titles are numbered from 1. Move up is disabled on the first page, move down on the
        /// last, and delete while only one page remains. Only the active page gets the brand
        /// border.
        /// </summary>
        private void Renumber()
        {
            for (var i = 0; i < _pages.Count; i++)
            {
                var view = _pages[i];
                view.Title.Text = Loc.F("Ocr_EditorPageTitleFormat", i + 1);
                view.Up.IsEnabled = i > 0;
                view.Down.IsEnabled = i < _pages.Count - 1;
                view.Delete.IsEnabled = _pages.Count > 1;
                view.Paper.SetResourceReference(Border.BorderBrushProperty, ReferenceEquals(view, _active) ? "BrandBlueBrush" : "BorderColor");
            }
        }

        /// <summary>
        /// The caret goes to the end when arriving from the page below, and to the start otherwise.
        /// </summary>
        private void FocusPage(PageView view, bool atEnd)
        {
            SetActive(view);
            var doc = view.Page.Document;
            view.Editor.Focus();
            view.Editor.CaretPosition = atEnd ? doc.ContentEnd : doc.ContentStart;
            // Ensure the caret (not its page top) is visible after jumping, which is the case
            // when navigation arrives by the up arrow from the page below.
            _scroll.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // An empty caret rectangle, meaning no layout yet, falls back to showing the whole
                // page; otherwise the caret is shown with 40 px of room above and below.
                var rect = view.Editor.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
                if (rect.IsEmpty) view.Root.BringIntoView();
                else view.Editor.BringIntoView(new Rect(rect.X, rect.Y - 40, Math.Max(1, rect.Width), rect.Height + 80));
            }));
        }

        /// <summary>
        /// Only changes that open a new undo unit in the page editor become commands; typing merged
        /// into the same unit adds no command, so a typing run undoes as one step. Each command
        /// replays the editor's own undo or redo, which assumes the editor history stays in step
        /// with the shared stack.
        /// </summary>
        private void OnEditorTextChanged(PageView view, TextChangedEventArgs e)
        {
            if (!_replaying && e.UndoAction == UndoAction.Create)
            {
                var command = new DelegateEditCommand(
                    () => Replay(view, redo: true),
                    () => Replay(view, redo: false));
                if (_batch != null) _batch.Add(command);
                else _commands.Push(command);
            }
            // Every change, replays included, restarts the text sync and search highlight
            // debounces.
            RestartSync();
            ScheduleSearchHighlight();
        }

        /// <summary>Steps the editor's own undo/redo stack, then makes the page active and
        /// focused again.</summary>
        private void Replay(PageView view, bool redo)
        {
            _replaying = true;
            try
            {
                if (redo) view.Editor.Redo();
                else view.Editor.Undo();
            }
            finally { _replaying = false; }
            // A removed page's editor is still stepped, but it is not made active or focused.
            if (_pages.Contains(view))
            {
                SetActive(view);
                view.Editor.Focus();
            }
        }

        /// <summary>
        /// Checks run in order: a selected frame first (Delete or Backspace removes it, Escape
        /// deselects, any other non-modifier key drops the selection and goes on), then a
        /// multi-page selection, then Ctrl+Enter splitting, and finally Up/Down crossing into the
        /// neighbor page.
        /// </summary>
        private void OnEditorKey(PageView view, KeyEventArgs e)
        {
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (ReferenceEquals(_frameSelected, view))
            {
                if (e.Key is Key.Delete or Key.Back && !ctrl)
                {
                    DeleteFrame(view);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    SelectFrame(null);
                    e.Handled = true;
                    return;
                }
                // Any key other than a bare modifier takes the editor back.
                if (e.Key is not (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or
                    Key.LeftAlt or Key.RightAlt or Key.System))
                {
                    SelectFrame(null);
                }
            }
            if (_allSelected && !ctrl)
            {
                if (e.Key is Key.Delete or Key.Back)
                {
                    // Clears the selected text on every page as one undo step, then returns to a
                    // single-page selection.
                    Batch(r => r.Selection.Text = string.Empty);
                    ClearSelectAll(view);
                    e.Handled = true;
                    return;
                }
                // Any other non-modifier key collapses to this page before the editor acts on it,
                // so typing touches only one page.
                if (e.Key is not (Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.System))
                    ClearSelectAll(view);
            }
            if (e.Key == Key.Enter && ctrl && !shift)
            {
                SplitPage(view);
                e.Handled = true;
                return;
            }
            if (ctrl || shift || e.Key is not (Key.Up or Key.Down)) return;
            var movingDown = e.Key == Key.Down;
            // The out value counts the lines actually moved; zero means the caret is already on
            // the first or last line, so the arrow jumps to the neighbor page.
            view.Editor.CaretPosition.GetLineStartPosition(movingDown ? 1 : -1, out var moved);
            if (moved != 0) return;
            var neighbor = _pages.IndexOf(view) + (movingDown ? 1 : -1);
            if (neighbor < 0 || neighbor >= _pages.Count) return;
            // Going down lands at the next page's start; going up lands at the previous page's
            // end.
            FocusPage(_pages[neighbor], atEnd: !movingDown);
            e.Handled = true;
        }

        /// <summary>A click on a visible pixel of the page's frame picture selects it; a right-click
        /// also opens a menu to delete it.</summary>
        private void OnFrameMouse(PageView view, MouseButtonEventArgs e)
        {
            // A press on an Image element never counts as a frame hit.
            var hit = !(e.OriginalSource is System.Windows.Controls.Image) &&
                      HitsFrame(view, e.GetPosition(view.Editor));
            if (!hit)
            {
                // A miss clears any frame selection and lets the press through to the editor.
                if (_frameSelected != null) SelectFrame(null);
                return;
            }
            SetActive(view);
            SelectFrame(view);
            // A left-click hit selects the frame but is not marked handled, so the editor still
            // handles the press.
            if (e.ChangedButton != MouseButton.Right) return;
            e.Handled = true;
            view.Editor.Focus();
            var menu = new ContextMenu { PlacementTarget = view.Editor };
            var delete = new MenuItem { Header = Loc.T("Ocr_FrameDelete") };
            delete.Click += (_, _) => DeleteFrame(view);
            menu.Items.Add(delete);
            menu.Closed += (_, _) =>
            {
                // Move focus back unless the press already landed elsewhere.
                if (ReferenceEquals(_frameSelected, view)) view.Editor.Focus();
            };
            menu.IsOpen = true;
        }

        /// <summary>
        /// Maps a point in editor coordinates into the frame picture's alpha mask and looks in a
        /// square around it. Example: a 400 px wide frame with an 800 px mask gives scale 2; a
        /// point 10 px inside maps to column 20, tolerance round(3 × 2) = 6 covers columns 14..26,
        /// and any non-zero alpha there counts. The horizontal scale sets the tolerance for both
        /// axes.
        /// </summary>
        private static bool HitsFrame(PageView view, Point p)
        {
            var page = view.Page;
            var rect = page.FrameRect;
            if (!page.FrameFits || !rect.Contains(p) || !EnsureFrameMask(view)) return false;
            var scaleX = view.HitW / rect.Width;
            var scaleY = view.HitH / rect.Height;
            var cx = (int)((p.X - rect.X) * scaleX);
            var cy = (int)((p.Y - rect.Y) * scaleY);
            var tol = Math.Max(1, (int)Math.Round(3 * scaleX));
            for (var y = Math.Max(0, cy - tol); y <= Math.Min(view.HitH - 1, cy + tol); y++)
            for (var x = Math.Max(0, cx - tol); x <= Math.Min(view.HitW - 1, cx + tol); x++)
                if (view.HitAlpha[y * view.HitW + x] > 0) return true;
            return false;
        }

        /// <summary>Parses the PNG alpha once per image; non-transparent pixels count as hits.</summary>
        private static bool EnsureFrameMask(PageView view)
        {
            var page = view.Page;
            if (page.FrameRect.Width <= 0 || page.FrameRect.Height <= 0) return false;
            if (ReferenceEquals(view.HitSource, page.FramePng)) return view.HitAlpha != null;
            view.HitSource = page.FramePng;
            view.HitAlpha = null;
            var bmp = page.FramePng != null ? OcrFlowBuilder.LoadBitmap(page.FramePng) : null;
            if (bmp == null) return false;
            // Converting to Bgra32 puts alpha in the fourth byte of each pixel, whatever the
            // source format.
            var pixels = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
            int w = pixels.PixelWidth, h = pixels.PixelHeight;
            var raw = new byte[w * h * 4];
            pixels.CopyPixels(raw, w * 4, 0);
            var alpha = new byte[w * h];
            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var a = raw[(y * w + x) * 4 + 3];
                alpha[y * w + x] = a;
                if (a == 0) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            if (maxX < 0) return false;
            var rect = page.FrameRect;
            // Turns the opaque pixel bounds into page coordinates. A 400×300 frame at (50, 60)
            // with an 800×600 mask gives 0.5 px per pixel, so opaque columns 100..199 become x
            // 100, width 50.
            var bw = rect.Width / w;
            var bh = rect.Height / h;
            view.HitAlpha = alpha;
            view.HitW = w;
            view.HitH = h;
            view.HitBounds = new Rect(rect.X + minX * bw, rect.Y + minY * bh, (maxX - minX + 1) * bw, (maxY - minY + 1) * bh);
            return true;
        }

        /// <summary>
        /// Hides the previous mark and records the new page. The page stays recorded even when it
        /// has no mask; only the mark stays hidden then.
        /// </summary>
        private void SelectFrame(PageView view)
        {
            if (_frameSelected != null) _frameSelected.FrameMark.Visibility = Visibility.Collapsed;
            _frameSelected = view;
            if (view == null || !EnsureFrameMask(view)) return;
            var b = view.HitBounds;
            var mark = view.FrameMark;
            // The mark starts 2 px above and left of the opaque bounds and is 6 px larger, so it
            // ends 4 px beyond them on the right and bottom.
            mark.Margin = new Thickness(b.X - 2, b.Y - 2, 0, 0);
            mark.Width = b.Width + 6;
            mark.Height = b.Height + 6;
            mark.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Captures the current picture so undo can restore it; with no picture nothing is
        /// recorded. ApplyFrame draws the page again after each change.
        /// </summary>
        private void DeleteFrame(PageView view)
        {
            var page = view.Page;
            var before = page.FramePng;
            if (before == null) return;
            SelectFrame(null);
            _commands.Execute(new DelegateEditCommand(
                () => { page.FramePng = null; OcrFlowBuilder.ApplyFrame(page); },
                () => { page.FramePng = before; OcrFlowBuilder.ApplyFrame(page); }));
            view.Editor.Focus();
        }

        /// <summary>Inserts a view without touching the undo stack.</summary>
        private void InsertView(PageView view, int index)
        {
            // Clamped, so an index saved before other pages were removed still lands in range.
            index = Math.Clamp(index, 0, _pages.Count);
            _pages.Insert(index, view);
            _panel.Children.Insert(index, view.Root);
            Renumber();
            RestartSync();
            ScheduleSearchHighlight();
        }

        /// <summary>Removes a view without touching the undo stack; the matching Insert can undo it.</summary>
        private void RemoveView(PageView view)
        {
            // Clears the search adorner, frame selection and object selection first, so nothing
            // points at a page that has left the panel.
            var index = _pages.IndexOf(view);
            if (index < 0) return;
            DetachSearch(view);
            if (ReferenceEquals(_frameSelected, view)) SelectFrame(null);
            view.Objects.Deselect();
            _pages.RemoveAt(index);
            _panel.Children.Remove(view.Root);
            if (ReferenceEquals(_active, view))
            {
                _active = null;
                // Focus goes to the page that took the removed slot, or to the new last page;
                // removing index 2 of 3 focuses index 1.
                if (_pages.Count > 0) FocusPage(_pages[Math.Min(index, _pages.Count - 1)], atEnd: false);
            }
            Renumber();
            RestartSync();
            StateChanged?.Invoke();
        }

        /// <summary>Reorders a view without touching the undo stack; same view moved back undoes it.</summary>
        private void MoveViewTo(PageView view, int target)
        {
            var index = _pages.IndexOf(view);
            if (index < 0) return;
            // Detaching from the panel drops the adorner's place, so it is removed here and
            // rebuilt by the scheduled highlight pass.
            target = Math.Clamp(target, 0, _pages.Count - 1);
            if (target == index) return;
            DetachSearch(view);
            _pages.RemoveAt(index);
            _panel.Children.Remove(view.Root);
            _pages.Insert(target, view);
            _panel.Children.Insert(target, view.Root);
            Renumber();
            FocusPage(view, atEnd: false);
            RestartSync();
            ScheduleSearchHighlight();
        }

        /// <summary>
        /// The blank page copies the neighbor's size and base values. The view is built once,
        /// outside the command, so redo inserts the same view again and undo removes it. The index
        /// is fixed when the command is made.
        /// </summary>
        private void AddPageAfter(PageView reference)
        {
            var index = _pages.IndexOf(reference) + 1;
            var page = OcrFlowBuilder.CreateBlankPage(reference.Page.IsLandscape, _setup);
            page.Width = reference.Page.Width;
            page.Height = reference.Page.Height;
            CopyBase(reference.Page, page);
            var view = CreateView(page);
            _commands.Execute(new DelegateEditCommand(() =>
            {
                InsertView(view, index);
                FocusPage(view, atEnd: false);
            }, () => RemoveView(view)));
        }

        private void DeletePage(PageView view)
        {
            // The document never drops below one page. Undo puts back the same view, content
            // included, at its old index.
            if (_pages.Count <= 1) return;
            var index = _pages.IndexOf(view);
            if (index < 0) return;
            _commands.Execute(new DelegateEditCommand(() => RemoveView(view), () =>
            {
                InsertView(view, index);
                FocusPage(view, atEnd: false);
            }));
        }

        /// <summary>The orientation-neutral size is a property of the draft, not of the view that
        /// happens to be flipping or splitting; new pages inherit it from the page they come from.</summary>
        private static void CopyBase(DocPage from, DocPage to)
        {
            to.SourceLandscape = from.SourceLandscape;
            to.BaseWidth = from.BaseWidth;
            to.BaseHeight = from.BaseHeight;
            to.BasePadding = from.BasePadding;
        }

        /// <summary>Applies a new page layout to every existing page and to pages created later.</summary>
        public void ApplyPageSetup(PageSetup setup)
        {
            _setup = setup ?? PageSetup.Default;
            if (_pages.Count == 0) return;
            SelectFrame(null);
            foreach (var view in _pages)
            {
                var oldPadding = view.Page.Document.PagePadding;
                OcrFlowBuilder.ApplySetup(view.Page, _setup);
                var newPadding = view.Page.Document.PagePadding;
                view.Objects.Shift(newPadding.Left - oldPadding.Left, newPadding.Top - oldPadding.Top);
                // The frame rectangle may change with the setup, so the alpha mask and bounds are
                // parsed again on next use.
                view.HitSource = null;
                ApplySize(view);
            }
            FitWidth();
            RestartSync();
            ScheduleSearchHighlight();
        }

        /// <summary>Keeps every page header as wide as the viewport and pinned to its left edge
        /// while the pages scroll horizontally.</summary>
        private void UpdateHeaders()
        {
            var width = Math.Max(240, _scroll.ViewportWidth - 2);
            var margin = _scroll.Padding.Left + 1;
            foreach (var view in _pages)
            {
                var header = view.Header;
                if (header == null) continue;
                if (Math.Abs(header.Width - width) > 0.5 || double.IsNaN(header.Width)) header.Width = width;
                if (header.RenderTransform is not TranslateTransform t || !view.Root.IsVisible) continue;
                double pageX;
                try { pageX = view.Root.TranslatePoint(new Point(0, 0), _scroll).X; }
                catch (InvalidOperationException) { continue; } // not in the visual tree (yet)
                var target = margin - pageX;
                if (Math.Abs(t.X - target) > 0.5) t.X = target;
            }
        }

        /// <summary>Flips a page between portrait and landscape by swapping its size attributes.</summary>
        private void RotatePage(PageView view)
        {
            _commands.Execute(new DelegateEditCommand(() => SwapOrientation(view), () => SwapOrientation(view)));
        }

        private void SwapOrientation(PageView view)
        {
            // Page px scale differs per orientation; the recorded frame crop would render warped.
            if (ReferenceEquals(_frameSelected, view)) SelectFrame(null);
            var page = view.Page;
            // Read before the size swap and written back after, so the page keeps the padding it
            // had.
            var padding = page.Document.PagePadding;
            (page.Width, page.Height) = (page.Height, page.Width);
            page.Document.PagePadding = padding;
            OcrFlowBuilder.ApplyFrame(page);
            // Frame geometry changed, so the mask and its bounds are parsed again on next use.
            view.HitSource = null;
            ApplySize(view);
            FocusPage(view, atEnd: false);
            RestartSync();
            ScheduleSearchHighlight();
        }

        /// <summary>
        /// Positions are fixed when the command is made; moves past either end are ignored.
        /// </summary>
        private void MovePage(PageView view, int delta)
        {
            var from = _pages.IndexOf(view);
            var to = from + delta;
            if (from < 0 || to < 0 || to >= _pages.Count) return;
            _commands.Execute(new DelegateEditCommand(() => MoveViewTo(view, to), () => MoveViewTo(view, from)));
        }

        /// <summary>Ctrl+Enter: the current page is cut at the start of the selection and the
        /// remainder becomes a new page directly after it.</summary>
        private void SplitPage(PageView view)
        {
            var editor = view.Editor;
            var doc = view.Page.Document;
            var newPage = OcrFlowBuilder.CreateBlankPage(view.Page.IsLandscape, _setup);
            newPage.Width = view.Page.Width;
            newPage.Height = view.Page.Height;
            newPage.Document.PagePadding = doc.PagePadding; // content stays flush while both pages render unchanged
            CopyBase(view.Page, newPage);
            var clipped = new TextRange(editor.Selection.Start, doc.ContentEnd);
            if (!clipped.IsEmpty)
            {
                using (var stream = new MemoryStream())
                {
                    clipped.Save(stream, DataFormats.XamlPackage);
                    stream.Position = 0;
                    new TextRange(newPage.Document.ContentStart, newPage.Document.ContentEnd).Load(stream, DataFormats.XamlPackage);
                    editor.BeginChange();
                    try { clipped.Text = string.Empty; }
                    finally { editor.EndChange(); }
                }
            }
            var newView = CreateView(newPage);
            var index = _pages.IndexOf(view) + 1;
            _commands.Execute(new DelegateEditCommand(() =>
            {
                InsertView(newView, index);
                FocusPage(newView, atEnd: false);
            }, () =>
            {
                RemoveView(newView);
                FocusPage(view, atEnd: true);
            }));
        }

        /// <summary>
        /// Custom clipboard format; only header drags carry it, so other drops pass through to the
        /// editors.
        /// </summary>
        private const string PageDragFormat = "Odak.DocumentEditor.Page";

        /// <summary>Drop position decides the target slot; handled pages stop leaking to the flow
        /// host, which would otherwise start a text selection behind the drag adorner.</summary>
        private void OnPanelDragOver(object sender, DragEventArgs e)
        {
            // Other drag data, such as text, is left unhandled for the editors.
            if (!e.Data.GetDataPresent(PageDragFormat)) return;
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// The target is the first page whose vertical midpoint is below the drop point, or the
        /// end. The index is then reduced when moving down. With three pages, dragging page 0 onto
        /// the lower half of page 1 gives 2, reduced to 1.
        /// </summary>
        private void OnPanelDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(PageDragFormat) is not PageView view || !_pages.Contains(view)) return;
            e.Handled = true;
            var y = e.GetPosition(_panel).Y;
            var target = _pages.Count;
            for (var i = 0; i < _pages.Count; i++)
            {
                var root = _pages[i].Root;
                var top = root.TranslatePoint(new Point(0, 0), _panel).Y;
                if (y < top + root.ActualHeight / 2) { target = i; break; }
            }
            var from = _pages.IndexOf(view);
            if (target > from) target--; // the vacated slot shifts everything below it
            if (target == from) return;
            _commands.Execute(new DelegateEditCommand(
                () => MoveViewTo(view, target),
                () => MoveViewTo(view, from)));
        }

        /// <summary>
        /// Clears every view without recording anything; used only before rebuilding all pages.
        /// </summary>
        private void ClearViews()
        {
            // Removing a focused element would wedge keyboard focus inside the flow host.
            if (_panel.IsKeyboardFocusWithin)
            {
                Keyboard.ClearFocus();
                _scroll.Focus();
            }
            foreach (var view in _pages)
            {
                DetachSearch(view);
                view.Objects.Deselect();
            }
            _frameSelected = null;
            _panel.Children.Clear();
            _pages.Clear();
            _active = null;
        }

        public void ScheduleSearchHighlight()
        {
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        /// <summary>
        /// Uses the trimmed query. An adorner is created only for a page with matches and an
        /// adorner layer; pages that already have one get an empty list when the query clears, and
        /// the adorner stays attached.
        /// </summary>
        public void ApplySearchHighlight()
        {
            var query = (_getQuery() ?? string.Empty).Trim();
            foreach (var view in _pages)
            {
                var matches = query.Length == 0
                    ? new List<(TextPointer, TextPointer)>()
                    : FindMatches(view.Page.Document, query);
                if (view.Search == null)
                {
                    if (matches.Count == 0) continue;
                    var layer = AdornerLayer.GetAdornerLayer(view.Editor);
                    if (layer == null) continue;
                    view.Search = new SearchAdorner(view.Editor);
                    layer.Add(view.Search);
                }
                view.Search.SetMatches(matches);
            }
        }

        private static void DetachSearch(PageView view)
        {
            if (view.Search == null) return;
            AdornerLayer.GetAdornerLayer(view.Editor)?.Remove(view.Search);
            view.Search = null;
        }

        /// <summary>
        /// Scans each text run on its own, so a match must lie inside one run. The comparison
        /// ignores case under the current culture, and the search resumes after each match, so "aa"
        /// in "aaa" matches once.
        /// </summary>
        private static List<(TextPointer Start, TextPointer End)> FindMatches(FlowDocument doc, string query)
        {
            var result = new List<(TextPointer, TextPointer)>();
            var pos = doc.ContentStart;
            while (pos != null)
            {
                if (pos.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    var run = pos.GetTextInRun(LogicalDirection.Forward);
                    var i = 0;
                    while ((i = run.IndexOf(query, i, StringComparison.CurrentCultureIgnoreCase)) >= 0)
                    {
                        var start = pos.GetPositionAtOffset(i);
                        var end = pos.GetPositionAtOffset(i + query.Length);
                        if (start != null && end != null) result.Add((start, end));
                        i += query.Length;
                    }
                }
                // Jumps to the next context boundary, so each text run is read once.
                pos = pos.GetNextContextPosition(LogicalDirection.Forward);
            }
            return result;
        }

        /// <summary>Paints search highlights over a page's text.</summary>
        private sealed class SearchAdorner : Adorner
        {
            private readonly List<(TextPointer Start, TextPointer End)> _matches = [];

            public SearchAdorner(UIElement element) : base(element)
            {
                IsHitTestVisible = false;
            }

            /// <summary>
            /// Copies the list so later changes by the caller cannot change what is drawn.
            /// </summary>
            public void SetMatches(List<(TextPointer Start, TextPointer End)> matches)
            {
                _matches.Clear();
                _matches.AddRange(matches);
                InvalidateVisual();
            }

            /// <summary>
            /// Builds a rectangle for each character from its leading edge and the next position's
            /// trailing edge, and merges those on the same line (tops within 1 px). A line change
            /// draws the finished rectangle and starts a new one, so a match spread over several
            /// lines becomes one rectangle per line. Positions without layout are skipped.
            /// </summary>
            protected override void OnRender(DrawingContext dc)
            {
                foreach (var (start, end) in _matches)
                {
                    Rect? combined = null;
                    for (var pos = start; pos != null && pos.CompareTo(end) < 0; pos = pos.GetNextInsertionPosition(LogicalDirection.Forward))
                    {
                        var next = pos.GetNextInsertionPosition(LogicalDirection.Forward);
                        if (next == null) break;
                        var a = pos.GetCharacterRect(LogicalDirection.Forward);
                        var b = next.GetCharacterRect(LogicalDirection.Backward);
                        if (a.IsEmpty || b.IsEmpty) continue;
                        var seg = new Rect(new Point(a.Left, a.Top), new Point(Math.Max(a.Left, b.Left), a.Bottom));
                        if (combined is Rect r && Math.Abs(r.Top - seg.Top) < 1)
                            combined = Rect.Union(r, seg);
                        else
                        {
                            if (combined is Rect done) dc.DrawRectangle(SearchFill, null, done);
                            combined = seg;
                        }
                    }
                    if (combined is Rect last) dc.DrawRectangle(SearchFill, null, last);
                }
            }
        }

        /// <summary>
        /// Per-page UI parts and cached hit-test data; the Hit fields are filled by EnsureFrameMask
        /// and read by HitsFrame and SelectFrame.
        /// </summary>
        private sealed class PageView
        {
            public DocPage Page;
            public Grid Root;
            public TextBlock Title;
            public Button Up, Down, Delete;
            public Border Paper;
            public RichTextBox Editor;
            public PageObjectLayer Objects;
            public Rectangle FrameMark;
            public FrameworkElement Header;
            public SearchAdorner Search;
            public byte[] HitSource;   // PNG whose alpha was parsed
            public byte[] HitAlpha;    // row-major, stride HitW
            public int HitW, HitH;
            public Rect HitBounds;     // alpha area in page coords
        }
    }
}
