/*
 * Code-behind for a WPF window that hosts a paged OCR result editor and its formatting toolbar.
 * The constructor resolves the view model and OCR service from the app's service provider,
 * restores the saved layout, fills the font pickers, then builds a DocumentEditor and links it
 * both ways to the view model: editor text flows to the view model, while the view model pushes
 * page replacements and page setups into the editor and pulls its page editors back. Toolbar
 * clicks turn button Tag strings into editor commands, and editor format events update the toolbar
 * under a guard flag so those updates are not applied back as edits. On close, the layout is
 * saved, the editor is stopped and synced, every view-model subscription is removed, and the OCR
 * service is shut down on a background thread unless indexing is running.
 */
using Microsoft.Extensions.DependencyInjection;
using Odak.Localization;
using Odak.Ocr;
using Odak.Ocr.Editor;
using Odak.UI;
using Odak.ViewModels;
using Odak.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Odak.Views
{
    public partial class OcrWindow : Window
    {
        public OcrWindow()
        {
            InitializeComponent();
            // Without a service provider DataContext stays unset, so Vm is null, the view-model
            // wiring below is skipped and the editor runs alone.
            if (App.ServiceProvider != null)
            {
                try
                {
                    DataContext = App.ServiceProvider.GetRequiredService<OcrViewModel>();
                    // The view model is resolved before the service is initialized, so if only
                    // Initialize throws, DataContext is already set and the wiring below still
                    // happens.
                    App.ServiceProvider.GetRequiredService<OcrService>().Initialize();
                }
                catch (System.Exception ex) { ThemedMessageBox.Show(Loc.F("Common_ViewModelLoadFailed", ex.Message), Loc.T("Common_CriticalError"), MessageBoxButton.OK, MessageBoxImage.Error); }
            }
            else ThemedMessageBox.Show(Loc.T("Common_ServicesStartupFailed"), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Information);
            // The key "OcrWindow" and the splits from LayoutSplits must match the Save call in
            // OcrWindow_Closed, or the saved layout is never found again.
            Odak.Configuration.WindowLayoutStore.Restore(this, "OcrWindow", LayoutSplits());

            // Family names are de-duplicated case-insensitively and sorted by the current culture;
            // OnFormatChanged can only select a family that appears in this list.
            FontFamilyBox.ItemsSource = Fonts.SystemFontFamilies
                .Select(f => f.Source)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            FontSizeBox.ItemsSource = FontSizes;

            // The text callback forwards every edit to the view model, and the search-text
            // supplier is read on demand, so the editor always sees the current search string;
            // both tolerate a missing view model.
            _editor = new Odak.Ocr.Editor.DocumentEditor(
                PaperScroll,
                PagesPanel,
                text => Vm?.OnEditorTextChanged(text),
                () => Vm?.ResultSearchText ?? string.Empty);
            // A zoom factor of 1.25 is shown as "125%".
            _editor.ZoomChanged += z => ResultZoomText.Text = $"{System.Math.Round(z * 100)}%";
            _editor.FormatChanged += OnFormatChanged;
            _editor.StateChanged += UpdateUndoButtons;
            _images = new Odak.Ocr.Editor.EditorImageTools(_editor);

            if (DataContext is OcrViewModel vm)
            {
                // These hooks are the only link between view model and editor, and
                // OcrWindow_Closed removes each of them again.
                vm.EditorPagesReplaceRequested += _editor.ReplacePages;
                vm.EditorPagesProvider = _editor.GetPageEditors;
                vm.PropertyChanged += Vm_PropertyChanged;
                // The default is set before the PageSetupChanged handler is attached, and the
                // explicit ApplyPageSetup call afterwards makes the editor start with that same
                // setup.
                vm.PageSetup = Odak.Ocr.Editor.PageSetup.Default;
                vm.PageSetupChanged += _editor.ApplyPageSetup;
                _editor.ApplyPageSetup(vm.PageSetup);
            }
            // Starting from an empty page list gives the editor its initial state even without a
            // view model, and the undo buttons then reflect that state.
            _editor.ReplacePages(System.Array.Empty<Odak.Models.OcrEditorPage>());
            UpdateUndoButtons();
            Closed += OcrWindow_Closed;
        }

        private OcrViewModel Vm => DataContext as OcrViewModel;

        private readonly Odak.Ocr.Editor.DocumentEditor _editor;
        private readonly Odak.Ocr.Editor.EditorImageTools _images;
        /// <summary>
        /// True only while OnFormatChanged writes editor state into the toolbar, so the selection
        /// handlers ignore those programmatic changes instead of reapplying them to the text.
        /// </summary>
        private bool _syncingFormat;
        /// <summary>
        /// Colour used by the text-colour apply button; it starts as dark red and is replaced
        /// whenever a colour is picked from the menu.
        /// </summary>
        private System.Windows.Media.Brush _foreBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x00, 0x00));
        private System.Windows.Media.Brush _highlightBrush = System.Windows.Media.Brushes.Yellow;
        /// <summary>
        /// Point sizes offered in the size box; the array holds doubles so
        /// FontSizeBox_SelectionChanged can match the selected item as double.
        /// </summary>
        private static readonly double[] FontSizes = { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 };

        /// <summary>
        /// One split named "columns" between the left and right columns; the same set is used both
        /// to restore and to save the layout.
        /// </summary>
        private Odak.Configuration.WindowLayoutStore.Split[] LayoutSplits() => new[]
        {
            new Odak.Configuration.WindowLayoutStore.Split("columns", LeftColumn, RightColumn),
        };

        private void ResultZoomIn_Click(object sender, RoutedEventArgs e) => _editor.ZoomIn();
        private void ResultZoomOut_Click(object sender, RoutedEventArgs e) => _editor.ZoomOut();
        private void ResultZoomReset_Click(object sender, RoutedEventArgs e) => _editor.ResetZoom();

        private void UpdateUndoButtons()
        {
            UndoButton.IsEnabled = _editor.CanUndo;
            RedoButton.IsEnabled = _editor.CanRedo;
        }

        /// <summary>
        /// Each toolbar button carries its action in its Tag; unknown tags and senders without a
        /// string Tag do nothing. Undo and Redo use the editor's own history, the rest go through
        /// WPF editing commands.
        /// </summary>
        private void EditorCommand_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement el || el.Tag is not string tag) return;
            switch (tag)
            {
                case "Undo": _editor.Undo(); return;
                case "Redo": _editor.Redo(); return;
                case "Bold": _editor.Execute(System.Windows.Documents.EditingCommands.ToggleBold); return;
                case "Italic": _editor.Execute(System.Windows.Documents.EditingCommands.ToggleItalic); return;
                case "Underline": _editor.Execute(System.Windows.Documents.EditingCommands.ToggleUnderline); return;
                case "AlignLeft": _editor.Execute(System.Windows.Documents.EditingCommands.AlignLeft); return;
                case "AlignCenter": _editor.Execute(System.Windows.Documents.EditingCommands.AlignCenter); return;
                case "AlignRight": _editor.Execute(System.Windows.Documents.EditingCommands.AlignRight); return;
                case "AlignJustify": _editor.Execute(System.Windows.Documents.EditingCommands.AlignJustify); return;
                case "Bullets": _editor.Execute(System.Windows.Documents.EditingCommands.ToggleBullets); return;
                case "Numbering": _editor.Execute(System.Windows.Documents.EditingCommands.ToggleNumbering); return;
                case "IndentInc": _editor.Execute(System.Windows.Documents.EditingCommands.IncreaseIndentation); return;
                case "IndentDec": _editor.Execute(System.Windows.Documents.EditingCommands.DecreaseIndentation); return;
            }
        }

        private void ColorApply_Click(object sender, RoutedEventArgs e)
        {
            // A Tag of "Back" means highlight colour; any other string applies the text colour.
            if (sender is not Button b || b.Tag is not string tag) return;
            bool highlight = tag == "Back";
            _editor.ApplyColor(highlight, highlight ? _highlightBrush : _foreBrush);
        }

        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string tag) return;
            bool highlight = tag == "Back";
            // The menu callback only records the chosen brush and repaints the swatch bar under
            // the button; later clicks on the apply button use it.
            var menu = _editor.CreateColorMenu(highlight, brush =>
            {
                if (highlight) { _highlightBrush = brush; HighlightColorBar.Background = brush; }
                else { _foreBrush = brush; ForeColorBar.Background = brush; }
            });
            menu.PlacementTarget = btn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void FontFamilyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingFormat || FontFamilyBox.SelectedItem is not string family) return;
            _editor.ApplyFontFamily(family);
        }

        private void FontSizeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingFormat || FontSizeBox.SelectedItem is not double size) return;
            _editor.ApplyFontSize(size);
        }

        private void FontSizeBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter is consumed even when the text does not parse; non-numeric input simply
            // changes nothing.
            if (e.Key != System.Windows.Input.Key.Enter) return;
            e.Handled = true;
            // Commas become dots before an invariant parse, so "10,5" and "10.5" both give 10.5,
            // which also accepts what OnFormatChanged shows under a culture using a decimal comma.
            string? text = (FontSizeBox.Text ?? string.Empty).Trim().Replace(',', '.');
            if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var size))
                _editor.ApplyFontSize(size);
        }

        private void OnFormatChanged(Odak.Ocr.Editor.EditorFormatState s)
        {
            _syncingFormat = true;
            try
            {
                // A null family (for example a mixed selection) or one not in the list clears the
                // selection rather than showing a wrong name.
                FontFamilyBox.SelectedItem = s.FontFamily != null && FontFamilyBox.Items.Contains(s.FontFamily) ? s.FontFamily : null;
                // With "0.#" a size of 10.5 shows as "10.5" or "10,5" depending on culture, 12
                // shows as "12", and a null size empties the box.
                FontSizeBox.Text = s.FontSizePt?.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                BoldToggle.IsChecked = s.Bold;
                ItalicToggle.IsChecked = s.Italic;
                UnderlineToggle.IsChecked = s.Underline;
                // At most one alignment toggle ends up checked; none is checked when the alignment
                // matches none of the four cases.
                AlignLeftToggle.IsChecked = s.Align == TextAlignment.Left;
                AlignCenterToggle.IsChecked = s.Align == TextAlignment.Center;
                AlignRightToggle.IsChecked = s.Align == TextAlignment.Right;
                AlignJustifyToggle.IsChecked = s.Align == TextAlignment.Justify;
            }
            finally { _syncingFormat = false; }
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only search text changes matter here; the editor reads the new text through the
            // supplier given in the constructor when the scheduled highlight runs.
            if (e.PropertyName == nameof(OcrViewModel.ResultSearchText)) _editor.ScheduleSearchHighlight();
        }

        private void Window_PreviewDragOver(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
            // File drops show the copy cursor only when a view model exists and is not already
            // processing.
            bool allow = Vm != null && !Vm.IsProcessing;
            e.Effects = allow ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_PreviewDrop(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
            // The drop is marked handled even when it is refused, so no inner control acts on it;
            // empty path arrays are ignored.
            e.Handled = true;
            if (Vm == null || Vm.IsProcessing) return;
            if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths && paths.Length > 0)
                Vm.LoadDroppedFilesAsync(paths);
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b) Odak.UI.DropMenu.Open(b);
        }

        // --- Sayfa kurulum düğmeleri ----

        private void OrientationButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || Vm == null) return;
            // The view model is captured once so every menu action targets the same instance. Each
            // action replaces the whole PageSetup record with a copy differing in one property,
            // and that assignment is how the new setup reaches the view model.
            var vm = Vm;
            var items = new[] { PageOrientationMode.Auto, PageOrientationMode.Portrait, PageOrientationMode.Landscape }
                .Select(m => (OcrViewModel.OrientationName(m), string.Empty, vm.PageSetup.Orientation == m,
                    (System.Action)(() => { vm.PageSetup = vm.PageSetup with { Orientation = m }; })));
            OpenSetupMenu(btn, items);
        }

        private void MarginsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || Vm == null) return;
            var vm = Vm;
            var items = new[] { MarginPreset.Auto, MarginPreset.Narrow, MarginPreset.Normal, MarginPreset.Wide }
                .Select(m => (OcrViewModel.MarginName(m), PageSetup.MarginDetail(m), vm.PageSetup.Margins == m,
                    (System.Action)(() => { vm.PageSetup = vm.PageSetup with { Margins = m }; })));
            OpenSetupMenu(btn, items);
        }

        private void PaperSizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || Vm == null) return;
            var vm = Vm;
            // Every value declared in PaperKind becomes a menu entry, in declaration order.
            var items = Enum.GetValues<PaperKind>()
                .Select(k => (PageSetup.PaperName(k), PageSetup.PaperDetail(k), vm.PageSetup.Paper == k,
                    (System.Action)(() => { vm.PageSetup = vm.PageSetup with { Paper = k }; })));
            OpenSetupMenu(btn, items);
        }

        /// <summary>
        /// A new menu is built on every open and replaces the button's previous ContextMenu, so the
        /// check marks always come from the current page setup.
        /// </summary>
        private void OpenSetupMenu(Button btn, IEnumerable<(string Name, string Detail, bool Checked, System.Action Apply)> items)
        {
            var menu = new ContextMenu();
            if (TryFindResource("DropMenuStyle") is Style style) menu.Style = style;
            foreach (var (name, detail, isChecked, apply) in items)
            {
                var content = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 2, 0, 2) };
                content.Children.Add(new System.Windows.Controls.TextBlock { Text = name, FontWeight = FontWeights.SemiBold });
                // Entries with an empty detail, such as the orientation entries, show only their
                // bold name.
                if (detail.Length > 0)
                {
                    var d = new System.Windows.Controls.TextBlock { Text = detail, FontSize = 11, Margin = new Thickness(0, 1, 0, 0) };
                    // A resource reference rather than a fixed brush lets the detail colour follow
                    // theme changes.
                    d.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "GrayTextColor");
                    content.Children.Add(d);
                }
                var item = new System.Windows.Controls.MenuItem { Header = content, IsCheckable = true, IsChecked = isChecked, MinWidth = 210 };
                item.Click += (_, _) => apply();
                menu.Items.Add(item);
            }
            btn.ContextMenu = menu;
            Odak.UI.DropMenu.Open(btn);
        }

        private async void OcrWindow_Closed(object? sender, System.EventArgs e)
        {
            try
            {
                // Any failure while saving the layout is ignored, so the rest of the teardown
                // still runs.
                Odak.Configuration.WindowLayoutStore.Save(this, "OcrWindow", LayoutSplits());
            }
            catch { }

            // The editor is stopped and synced while the view model hooks are still attached; only
            // after that are they removed and Cleanup called.
            _editor.Stop();
            if (DataContext is OcrViewModel vm)
            {
                _editor.Sync();
                vm.EditorPagesReplaceRequested -= _editor.ReplacePages;
                vm.EditorPagesProvider = null;
                vm.PropertyChanged -= Vm_PropertyChanged;
                vm.PageSetupChanged -= _editor.ApplyPageSetup;
                vm.Cleanup();
            }

            // Arka plan indeksleme çalışırken OCR işlem süreçlerini kapatma.
            if (App.IsIndexingOperationRunning) return;

            try
            {
                // Shutdown runs on a thread-pool thread so the UI thread is not blocked, and any
                // exception is logged as a warning instead of escaping this async void handler.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    App.ServiceProvider?.GetRequiredService<OcrService>().Shutdown();
                });
            }
            catch (System.Exception ex) { Serilog.Log.Warning(ex, "OCR motoru kapatılırken hata."); }
        }

        /// <summary>
        /// Depth-first search returning the root itself if it is a ScrollViewer, otherwise the
        /// first one found in child order, or null when there is none.
        /// </summary>
        private static ScrollViewer FindScrollViewer(System.Windows.DependencyObject root)
        {
            if (root is ScrollViewer sv) return sv;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var nested = FindScrollViewer(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
                if (nested != null) return nested;
            }
            return null;
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Without Ctrl the wheel scrolls normally; Ctrl+wheel zooms and keeps the point under
            // the cursor fixed.
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != System.Windows.Input.ModifierKeys.Control)
                return;
            // Handled is set before the view model check, so Ctrl+wheel never scrolls even when
            // there is nothing to zoom.
            e.Handled = true;

            if (DataContext is not Odak.ViewModels.OcrViewModel vm) return;

            var sv = sender is System.Windows.DependencyObject dependencyObject ? FindScrollViewer(dependencyObject) : null;
            var pos = sv == null ? new System.Windows.Point() : e.GetPosition(sv);
            // The cursor position is stored as a fraction of the content size: with extent 2000,
            // offset 500 and pointer X 100 the fraction is 0.3.
            double oldRelX = sv != null && sv.ExtentWidth > 0 ? (sv.HorizontalOffset + pos.X) / sv.ExtentWidth : 0;
            double oldRelY = sv != null && sv.ExtentHeight > 0 ? (sv.VerticalOffset + pos.Y) / sv.ExtentHeight : 0;

            if (e.Delta > 0) vm.ZoomInCommand.Execute(null);
            else vm.ZoomOutCommand.Execute(null);

            if (sv != null)
            {
                // UpdateLayout makes the extent reflect the new zoom before the offsets are
                // computed from it.
                sv.UpdateLayout();
                // Continuing the example, a new extent of 2400 gives offset 0.3 × 2400 − 100 =
                // 620, bringing the same content back under the pointer; offsets are clamped at
                // zero.
                sv.ScrollToHorizontalOffset(System.Math.Max(0, oldRelX * sv.ExtentWidth - pos.X));
                sv.ScrollToVerticalOffset(System.Math.Max(0, oldRelY * sv.ExtentHeight - pos.Y));
            }
        }
    }
}
