/*
 * Gives images embedded in a RichTextBox's flow document a selection with resize handles and an
 * image menu. The DocumentEditor announces each new box through EditorCreated. Attach then hooks
 * that box's preview mouse, key, context-menu and paste events. A click on an image stores the box
 * and image in _box and _image and puts an ImageResizeAdorner on the image's adorner layer.
 * Keyboard and menu actions act on that stored pair, and Deselect clears it when the box's
 * selection changes or the box unloads. Size, alignment and source changes go to the editor as
 * DelegateEditCommand do/undo pairs, while delete wraps its removal in one BeginChange/EndChange
 * block.
 */
namespace Odak.Ocr.Editor;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Odak.Localization;
using Odak.UI;

/// <summary>Resize handles, alignment, replace, delete and cut of the editor's embedded images.</summary>
public sealed class EditorImageTools
{
    /// <summary>
    /// Receives the undoable commands built here and raises EditorCreated, which Attach handles for
    /// each new box.
    /// </summary>
    private readonly DocumentEditor _editor;
    /// <summary>
    /// The current selection: this and _image are set together in Select and cleared together in
    /// Deselect, and both null means no image is selected.
    /// </summary>
    private RichTextBox? _box;
    private Image? _image;
    /// <summary>
    /// Stays null when the image has no adorner layer; the image still counts as selected then,
    /// just without handles.
    /// </summary>
    private ImageResizeAdorner? _adorner;
    private AdornerLayer? _layer;

    public EditorImageTools(DocumentEditor editor)
    {
        _editor = editor;
        _editor.EditorCreated += Attach;
    }

    private void Attach(RichTextBox rtb)
    {
        // Preview handlers only: the handles sit in input the moment an image is selected.
        rtb.PreviewMouseLeftButtonDown += OnMouseDown;
        rtb.PreviewMouseRightButtonDown += OnMouseDown;
        rtb.PreviewKeyDown += OnKeyDown;
        rtb.ContextMenuOpening += OnContextMenuOpening;
        // Selecting anywhere else (or losing the pane) drops the image handles.
        rtb.SelectionChanged += (_, _) => { if (ReferenceEquals(rtb, _box)) Deselect(); };
        rtb.Unloaded += (_, _) => { if (ReferenceEquals(rtb, _box)) Deselect(); };
        // Pastes that carry no text format are canceled.
        DataObject.AddPastingHandler(rtb, OnPasting);
    }

    /// <summary>
    /// Content elements such as InlineUIContainer have no visual parent, so the climb switches to
    /// logical parents there and can pass from the image up into the flow document.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject d)
    {
        return d is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);
    }

    /// <summary>
    /// True when the press landed on part of the resize adorner, so the handle keeps the event for
    /// its own drag.
    /// </summary>
    private static bool IsInAdorner(DependencyObject? d)
    {
        while (d != null)
        {
            if (d is ImageResizeAdorner) return true;
            d = ParentOf(d);
        }

        return false;
    }

    /// <summary>The embedded image under the pointer target, within this box.</summary>
    private static Image? FindImage(DependencyObject? d, RichTextBox rtb)
    {
        // Stops at the box so no image outside it is returned, and only images hosted directly in
        // an inline or block UI container count as embedded.
        while (d != null && !ReferenceEquals(d, rtb))
        {
            if (d is Image img && img.Parent is InlineUIContainer or BlockUIContainer) return img;
            d = ParentOf(d);
        }

        return null;
    }

    /// <summary>Writable column width: the page width less its padding.</summary>
    private static double ContentWidth(RichTextBox rtb)
    {
        FlowDocument doc = rtb.Document;
        // Example: with PageWidth unset (NaN), ActualWidth 800 and padding 50 on each side, the
        // result is 700; it never drops below 16.
        double pageWidth = double.IsNaN(doc.PageWidth) ? rtb.ActualWidth : doc.PageWidth;
        return Math.Max(16, pageWidth - doc.PagePadding.Left - doc.PagePadding.Right);
    }

    /// <summary>
    /// Uses the explicit size when set and the laid-out size otherwise, so an image without a Width
    /// still yields its rendered dimensions.
    /// </summary>
    private static Size SizeOf(Image img) => new(
        double.IsNaN(img.Width) ? img.ActualWidth : img.Width,
        double.IsNaN(img.Height) ? img.ActualHeight : img.Height);

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not RichTextBox rtb) return;
        DependencyObject? src = e.OriginalSource as DependencyObject;
        if (IsInAdorner(src)) return; // a handle
        Image? img = FindImage(src, rtb);
        if (img == null)
        {
            // A press on text or empty space clears any image selection and lets the box handle
            // the click normally.
            if (_image != null) Deselect();
            return;
        }

        Select(rtb, img);
        e.Handled = true; // keep the box from placing a caret inside the container
        // The right button selects first, then shows the image menu in place of the box's own.
        if (e.ChangedButton == MouseButton.Right) OpenMenu(rtb, img);
    }

    private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Keyboard menu key; mouse right‑clicks reach the menu through the preview above.
        if (_image == null || _box == null || sender != _box) return;
        // Marking it handled stops the box from opening its default text menu over the image one.
        e.Handled = true;
        OpenMenu(_box, _image);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (_image == null || sender != _box) return;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        switch (e.Key)
        {
            case Key.Delete:
            // Both keys remove the whole image rather than one character next to the caret.
            case Key.Back:
                DeleteSelected();
                e.Handled = true;
                break;
            case Key.Escape:
                Deselect(); // drop the handles; text editing continues in the box
                e.Handled = true;
                break;
            case Key.C when ctrl:
                Copy(_image);
                e.Handled = true;
                break;
            case Key.X when ctrl:
                // Copy runs before DeleteSelected because deleting clears _image.
                Copy(_image);
                DeleteSelected();
                e.Handled = true;
                break;
        }
    }

    private void Select(RichTextBox rtb, Image img)
    {
        // Reselecting the same image keeps its existing adorner instead of rebuilding it.
        if (ReferenceEquals(img, _image)) return;
        Deselect();
        _box = rtb;
        _image = img;
        _layer = AdornerLayer.GetAdornerLayer(img);
        if (_layer != null)
        {
            // The adorner gets the column width as its limit and reports each finished drag's
            // start and end sizes, which become a SizeCommand passed to the editor's Record.
            _adorner = new ImageResizeAdorner(img, ContentWidth(rtb),
                (from, to) => _editor.Record(SizeCommand(img, from, to)));
            _layer.Add(_adorner);
        }

        rtb.Focus(); // hit testing happens on the box; handles only visualize the selection
    }

    private void Deselect()
    {
        // The adorner is removed before the fields are cleared, since the layer reference is
        // needed to remove it.
        if (_adorner != null) _layer?.Remove(_adorner);
        _adorner = null;
        _layer = null;
        _image = null;
        _box = null;
    }

    /// <summary>
    /// Makes the handles follow the image after a size, margin or source change, including undo and
    /// redo.
    /// </summary>
    private void RefreshAdorner() => _adorner?.InvalidateArrange();

    /// <summary>Undoable Width/Height change.</summary>
    private IEditCommand SizeCommand(Image img, Size from, Size to)
        => new DelegateEditCommand(() => { img.Width = to.Width; img.Height = to.Height; RefreshAdorner(); },
                                   () => { img.Width = from.Width; img.Height = from.Height; RefreshAdorner(); });

    private void OpenMenu(RichTextBox rtb, Image img)
    {
        var menu = new ContextMenu { PlacementTarget = img };
        // Select makes this image the current one before DeleteSelected, which acts only on the
        // stored selection.
        AddItem(menu, "Ocr_MenuCut", () => { Copy(img); Select(rtb, img); DeleteSelected(); });
        AddItem(menu, "Ocr_MenuCopy", () => Copy(img));
        AddItem(menu, "Ocr_DeleteItem", () => { Select(rtb, img); DeleteSelected(); });
        menu.Items.Add(new Separator());
        AddItem(menu, "Ocr_ImgAlignLeft", () => Align(rtb, img, HorizontalAlignment.Left));
        AddItem(menu, "Ocr_ImgAlignCenter", () => Align(rtb, img, HorizontalAlignment.Center));
        AddItem(menu, "Ocr_ImgAlignRight", () => Align(rtb, img, HorizontalAlignment.Right));
        AddItem(menu, "Ocr_ImgResetSize", () => ResetSize(rtb, img));
        menu.Items.Add(new Separator());
        AddItem(menu, "Ocr_ImgReplace", () => Replace(rtb, img));
        menu.IsOpen = true;
    }

    private static void AddItem(ContextMenu menu, string key, System.Action action)
    {
        // Headers are looked up through Loc at open time, so the menu follows the current
        // language.
        var mi = new MenuItem { Header = Loc.T(key) };
        mi.Click += (_, _) => action();
        menu.Items.Add(mi);
    }

    private void DeleteSelected()
    {
        // Copied into locals because Deselect clears the fields the removal still needs.
        RichTextBox? rtb = _box;
        Image? img = _image;
        if (rtb == null || img == null) return;
        Deselect();

        // One user action, one Document.Changed, hence one undo stack mark.
        rtb.BeginChange();
        try
        {
            switch (img.Parent)
            {
                case InlineUIContainer c:
                    // Removing the container takes the image with it; when SiblingInlines or
                    // SiblingBlocks is null, nothing is removed.
                    c.SiblingInlines?.Remove(c);
                    break;
                case BlockUIContainer b:
                    b.SiblingBlocks?.Remove(b);
                    break;
            }

            // A document emptied by the removal gets a blank paragraph so the box keeps a block
            // the caret can enter.
            if (rtb.Document.Blocks.Count == 0) rtb.Document.Blocks.Add(new Paragraph());
        }
        finally
        {
            rtb.EndChange();
        }

        rtb.Focus();
    }

    /// <summary>Puts the image's bitmap on the clipboard; nothing happens when it has none.</summary>
    private static void Copy(Image img)
    {
        // Only bitmap sources can go on the clipboard; other image sources are skipped without a
        // message.
        if (img.Source is not BitmapSource src) return;
        try
        {
            Clipboard.SetImage(src);
        }
        catch
        {
            // The clipboard can refuse (locked by another process); copying was best effort.
        }
    }

    private void Align(RichTextBox rtb, Image img, HorizontalAlignment alignment)
    {
        switch (img.Parent)
        {
            // For a block image, alignment is set on the image itself; left and right margins are
            // zeroed so they do not shift it, and the old alignment and margin are kept for undo.
            case BlockUIContainer:
                HorizontalAlignment oldAlign = img.HorizontalAlignment;
                Thickness oldMargin = img.Margin;
                var newMargin = new Thickness(0, oldMargin.Top, 0, oldMargin.Bottom);
                _editor.Execute(new DelegateEditCommand(
                    () => { img.HorizontalAlignment = alignment; img.Margin = newMargin; RefreshAdorner(); },
                    () => { img.HorizontalAlignment = oldAlign; img.Margin = oldMargin; RefreshAdorner(); }));
                break;
            case InlineUIContainer inline:
                // For an inline image, alignment belongs to the paragraph, so the container is
                // selected as text and the standard alignment command is run. Handles are dropped
                // first because the text selection replaces the image selection.
                Deselect();
                rtb.Focus();
                rtb.Selection.Select(inline.ElementStart, inline.ElementEnd);
                _editor.Execute(alignment switch
                {
                    HorizontalAlignment.Center => EditingCommands.AlignCenter,
                    HorizontalAlignment.Right => EditingCommands.AlignRight,
                    _ => EditingCommands.AlignLeft,
                });
                break;
        }
    }

    /// <summary>Natural size, capped at the writable column width; height keeps aspect.</summary>
    private void ResetSize(RichTextBox rtb, Image img)
    {
        if (img.Source is not BitmapSource src) return;
        double w = ContentWidth(rtb), iw = src.Width, ih = src.Height;
        if (iw <= 0 || ih <= 0) return;
        // Example: a 1400×700 source in a 700‑wide column scales to 700×350; a source narrower
        // than the column keeps its natural size.
        if (iw > w) { ih *= w / iw; iw = w; }
        Size cur = SizeOf(img), target = new(iw, ih);
        // Returning when the size already matches keeps an empty step off the undo stack.
        if (cur == target) return;
        _editor.Execute(SizeCommand(img, cur, target));
    }

    private void Replace(RichTextBox rtb, Image img)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.T("Ocr_ImgInsertTitle"),
            Filter = Loc.T("Ocr_ImgFilter"),
        };
        if (dlg.ShowDialog() != true) return;
        // Passing false means a failed load shows an error message before returning null.
        BitmapSource? bmp = LoadFile(dlg.FileName, false);
        if (bmp == null || bmp.Width <= 0 || bmp.Height <= 0) return;
        // Keep the current width, rescale the height to the new source's aspect.
        double w = Math.Min(SizeOf(img).Width, ContentWidth(rtb));
        double h = w * bmp.Height / bmp.Width;
        SwapSource(img, bmp, new Size(w, h));
    }

    private void SwapSource(Image img, ImageSource newSource, Size newSize)
    {
        // Captures the current source and size so undo restores both together.
        ImageSource oldSource = img.Source;
        Size oldSize = SizeOf(img);
        _editor.Execute(new DelegateEditCommand(
            () => { img.Source = newSource; img.Width = newSize.Width; img.Height = newSize.Height; RefreshAdorner(); },
            () => { img.Source = oldSource; img.Width = oldSize.Width; img.Height = oldSize.Height; RefreshAdorner(); }));
    }

    /// <summary>Cancels pastes that carry neither XAML, RTF nor Unicode text.</summary>
    private static void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        IDataObject data = e.DataObject;
        // Any one of these formats lets the paste proceed; data with none of them, such as a bare
        // bitmap, is cancelled.
        if (data.GetDataPresent(DataFormats.XamlPackage) || data.GetDataPresent(DataFormats.Xaml) ||
            data.GetDataPresent(DataFormats.Rtf) || data.GetDataPresent(DataFormats.UnicodeText))
            return;
        e.CancelCommand();
    }

    /// <summary>Replace‑picture load; <paramref name="silent"/> suppresses the error message.</summary>
    private static BitmapSource? LoadFile(string path, bool silent)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // A null decode result is turned into an exception naming the file, so it takes the
            // same error path as an unreadable file.
            return OcrFlowBuilder.LoadDocumentImage(bytes)
                   ?? throw new InvalidDataException(Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            if (!silent)
                ThemedMessageBox.Show(Loc.F("Ocr_ImgLoadFailed", ex.Message), Loc.T("Common_Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }
}
