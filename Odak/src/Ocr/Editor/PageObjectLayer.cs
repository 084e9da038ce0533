using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Odak.Models;

namespace Odak.Ocr.Editor;

/// <summary>
/// The layer over a page that draws its objects (<see cref="DocPage.Objects"/>) and lets the user
/// select, drag, nudge and delete them. Only the objects take mouse hits; the rest of the page
/// falls through to the editor below. Every change goes through the editor's undo stack.
/// </summary>
public sealed class PageObjectLayer : Canvas
{
    private readonly DocPage _page;
    private readonly Action<IEditCommand> _execute;
    private readonly Action<IEditCommand> _record;
    private readonly Rectangle _selectionMark;
    private PageObject? _selected;
    private Point _dragStart;
    private PageObjectState _dragFrom;
    private bool _dragging;

    /// <summary>Raised when an object of this layer is selected.</summary>
    public event Action<PageObjectLayer>? Selected;

    /// <summary>Raised when the keyboard should go back to the page's text.</summary>
    public event Action? FocusEditor;

    public PageObjectLayer(DocPage page, Action<IEditCommand> execute, Action<IEditCommand> record)
    {
        _page = page;
        _execute = execute;
        _record = record;
        // No background: empty parts of the layer let clicks through to the editor.
        Background = null;
        ClipToBounds = false;
        _selectionMark = new Rectangle
        {
            StrokeThickness = 1.5,
            StrokeDashArray = [4, 3],
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        _selectionMark.SetResourceReference(Shape.StrokeProperty, "BrandBlueBrush");
        Rebuild();
    }

    /// <summary>Draws the page's objects again, keeping the selection when its object remains.</summary>
    public void Rebuild()
    {
        Children.Clear();
        if (_selected != null && !_page.Objects.Contains(_selected)) _selected = null;
        foreach (var obj in _page.Objects)
        {
            var source = OcrFlowBuilder.LoadBitmap(obj.Png);
            if (source == null) continue;
            var image = new Image
            {
                Source = source,
                Stretch = Stretch.Fill,
                Width = Math.Max(1, obj.Width),
                Height = Math.Max(1, obj.Height),
                Cursor = Cursors.SizeAll,
                RenderTransformOrigin = new Point(0.5, 0.5),
                Tag = obj,
            };
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(obj.FlipX ? -1 : 1, obj.FlipY ? -1 : 1));
            transform.Children.Add(new RotateTransform(obj.Rotation));
            image.RenderTransform = transform;
            SetLeft(image, obj.X);
            SetTop(image, obj.Y);
            image.MouseLeftButtonDown += OnObjectMouseDown;
            image.MouseMove += OnObjectMouseMove;
            image.MouseLeftButtonUp += OnObjectMouseUp;
            Children.Add(image);
        }
        Children.Add(_selectionMark);
        UpdateSelectionMark();
    }

    public void Deselect()
    {
        if (_selected == null) return;
        _selected = null;
        UpdateSelectionMark();
    }

    /// <summary>Moves every object by the given offset, as when the page margins change. Not an
    /// undo step of its own: it follows the page setup.</summary>
    public void Shift(double dx, double dy)
    {
        if (dx == 0 && dy == 0) return;
        foreach (var obj in _page.Objects)
        {
            obj.X += dx;
            obj.Y += dy;
        }
        Rebuild();
    }

    /// <summary>Keys for the selected object: Delete/Back removes it, arrows nudge it (Shift for
    /// ten steps), Escape drops the selection. False when no object is selected or the key is
    /// not one of these.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        var obj = _selected;
        if (obj == null) return false;
        double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
        switch (e.Key)
        {
            case Key.Delete:
            case Key.Back:
                Delete(obj);
                return true;
            case Key.Escape:
                Deselect();
                FocusEditor?.Invoke();
                return true;
            case Key.Left: Move(obj, -step, 0); return true;
            case Key.Right: Move(obj, step, 0); return true;
            case Key.Up: Move(obj, 0, -step); return true;
            case Key.Down: Move(obj, 0, step); return true;
        }
        return false;
    }

    /// <summary>
    /// Moves the page's objects by how far the laid-out flow moved the text blocks they were
    /// placed against: each object follows the nearest anchor at or above its top. The anchors
    /// are used once and then dropped. True when an object moved.
    /// </summary>
    public static bool AnchorToFlow(DocPage page, RichTextBox editor)
    {
        if (page.FlowAnchors.Count == 0 || page.Objects.Count == 0) return false;
        var placed = new List<(double Top, double Delta)>();
        foreach (var anchor in page.FlowAnchors)
        {
            var rect = anchor.Block.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            if (rect.IsEmpty) continue;
            placed.Add((anchor.Top, rect.Top - anchor.Top));
        }
        page.FlowAnchors = new List<FlowAnchor>();
        if (placed.Count == 0) return false;
        bool moved = false;
        foreach (var obj in page.Objects)
        {
            var above = placed.Where(p => p.Top <= obj.Y + 0.5).ToList();
            var (_, delta) = above.Count > 0 ? above.MaxBy(p => p.Top) : placed.MinBy(p => p.Top);
            if (Math.Abs(delta) < 0.5) continue;
            obj.Y = Math.Max(0, obj.Y + delta);
            moved = true;
        }
        return moved;
    }

    private void OnObjectMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Image { Tag: PageObject obj } image) return;
        Select(obj);
        _dragStart = e.GetPosition(this);
        _dragFrom = obj.State;
        _dragging = true;
        image.CaptureMouse();
        e.Handled = true;
    }

    private void OnObjectMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || sender is not Image { Tag: PageObject obj } image) return;
        var p = e.GetPosition(this);
        obj.X = _dragFrom.X + p.X - _dragStart.X;
        obj.Y = _dragFrom.Y + p.Y - _dragStart.Y;
        SetLeft(image, obj.X);
        SetTop(image, obj.Y);
        UpdateSelectionMark();
    }

    private void OnObjectMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging || sender is not Image { Tag: PageObject obj } image) return;
        _dragging = false;
        image.ReleaseMouseCapture();
        e.Handled = true;
        var before = _dragFrom;
        var after = obj.State;
        // The drag has already moved the object, so the step is recorded, not run again.
        if (before == after) return;
        _record(new DelegateEditCommand(() => Apply(obj, after), () => Apply(obj, before)));
    }

    private void Select(PageObject obj)
    {
        _selected = obj;
        UpdateSelectionMark();
        Selected?.Invoke(this);
        // Keys reach the layer through its page editor (HandleKey), so the editor takes the focus.
        FocusEditor?.Invoke();
    }

    private void Move(PageObject obj, double dx, double dy)
    {
        var before = obj.State;
        var after = before with { X = before.X + dx, Y = before.Y + dy };
        _execute(new DelegateEditCommand(() => Apply(obj, after), () => Apply(obj, before)));
    }

    private void Delete(PageObject obj)
    {
        int index = _page.Objects.IndexOf(obj);
        if (index < 0) return;
        _execute(new DelegateEditCommand(() =>
        {
            _page.Objects.Remove(obj);
            _selected = null;
            Rebuild();
            FocusEditor?.Invoke();
        }, () =>
        {
            _page.Objects.Insert(Math.Min(index, _page.Objects.Count), obj);
            Rebuild();
        }));
    }

    private void Apply(PageObject obj, PageObjectState state)
    {
        obj.Apply(state);
        Rebuild();
    }

    private void UpdateSelectionMark()
    {
        var obj = _selected;
        if (obj == null)
        {
            _selectionMark.Visibility = Visibility.Collapsed;
            return;
        }
        var bounds = obj.Bounds;
        // The mark encloses the rotated object.
        var rotated = new RotateTransform(obj.Rotation, obj.Center.X, obj.Center.Y).TransformBounds(bounds);
        _selectionMark.Width = rotated.Width + 4;
        _selectionMark.Height = rotated.Height + 4;
        SetLeft(_selectionMark, rotated.X - 2);
        SetTop(_selectionMark, rotated.Y - 2);
        _selectionMark.Visibility = Visibility.Visible;
    }
}
