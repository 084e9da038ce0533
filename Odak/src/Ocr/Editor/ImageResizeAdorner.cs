/*
 * Puts a dashed resize frame with eight draggable handles over an element. When a drag starts, the
 * element's size, its owner window and the window-to-element scale are recorded. Each drag step
 * then recomputes Width and Height from the mouse offset since that start. When the drag ends, the
 * callback gets the old and new size, but only if they differ. Resize depends on the state
 * BeginResize sets, so each drag must begin with DragStarted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Odak.Ocr.Editor;
/// <summary>Place sonrası görsele sekiz tutamaçla bizim tarafımızdan çizilmiş boyutlandırma çerçevesi
/// koyar; sürükleme bitince tamamlanma geri çağrısı eski ve yeni boyutla çağrılır.</summary>
public sealed class ImageResizeAdorner : Adorner
{
    private const double HandleSize = 9;
    /// <summary>
    /// Lower bound for width and height while resizing, and also the floor for the maximum width.
    /// </summary>
    private const double MinSize = 16;

    /// <summary>Tutamacın görünüş şablonu — bir kez kurulur ve tüm tutamaçlarda paylaşılır.</summary>
    private static readonly ControlTemplate HandleTemplate = CreateHandleTemplate();
    /// <summary>Çerçevenin kesikli kenar kalemi — çizimde her seferinde yenisi üretilmesin
    /// diye hazır ve dondurulmuş.</summary>
    private static readonly Pen FramePen = CreateFramePen();

    private static ControlTemplate CreateHandleTemplate()
    {
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        border.SetValue(System.Windows.Controls.Border.BackgroundProperty, System.Windows.Media.Brushes.White);
        border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, System.Windows.Media.Brushes.DodgerBlue);
        border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
        var template = new ControlTemplate(typeof(Thumb));
        template.VisualTree = border;
        // Sealing makes the template read-only, so one instance can serve every handle.
        template.Seal();
        return template;
    }

    private static Pen CreateFramePen()
    {
        var pen = new Pen(System.Windows.Media.Brushes.DodgerBlue, 1) { DashStyle = DashStyles.Dash };
        // A frozen pen is immutable and needs no change tracking, so one instance serves every
        // OnRender call.
        pen.Freeze();
        return pen;
    }
    private readonly FrameworkElement _element;
    private readonly double _maxWidth;
    private readonly Action<Size, Size> _completed;
    private readonly VisualCollection _visuals;
    /// <summary>
    /// Handles go clockwise from the top-left: 0 top-left, 1 top, 2 top-right, 3 right, 4
    /// bottom-right, 5 bottom, 6 bottom-left, 7 left. This order matches the centres in
    /// ArrangeOverride and the cursor list in the constructor.
    /// </summary>
    private readonly Thumb[] _handles = new Thumb[8];
    /// <summary>
    /// Size at drag start; every drag step computes from this same base, and DragCompleted compares
    /// against it.
    /// </summary>
    private Size _start;

    /// <summary>Pencere koordinatını eleman birimine çeviren ölçek (1,0 = bire bir).</summary>
    private double _scale = 1;
    private Point _origin;

    /// <summary>Sürükleme sırasında farenin okunduğu pencere; elemanın ölçeği bu pencereye göre
    /// hesaplanır.</summary>
    private IInputElement? _reference;

    public ImageResizeAdorner(FrameworkElement element, double maxWidth, Action<Size, Size> completed)
        : base(element)
    {
        _element = element;
        // Raising maxWidth to at least MinSize keeps Math.Clamp's minimum no greater than its
        // maximum, which Math.Clamp requires.
        _maxWidth = Math.Max(MinSize, maxWidth);
        _completed = completed;
        // Keeping the thumbs in this collection as visual children is what lets them render and
        // take input.
        _visuals = new VisualCollection(this);

        Cursor[] cursors =
        [
            Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE,
            Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE
        ];
        for (int i = 0; i < 8; i++)
        {
            // A for-loop variable is shared by all iterations, so each lambda needs its own copy
            // of the index.
            int index = i;
            var thumb = new Thumb { Width = HandleSize, Height = HandleSize, Cursor = cursors[i], Template = HandleTemplate };
            thumb.DragStarted += (_, _) => BeginResize();
            thumb.DragDelta += (_, _) => Resize(index);
            thumb.DragCompleted += (_, _) =>
            {
                var final = CurrentSize();
                // A click without movement, or a drag with no owner window, leaves the size
                // unchanged, so the callback does not fire.
                if (final != _start) _completed(_start, final);
            };
            _handles[i] = thumb;
            _visuals.Add(thumb);
        }
    }

    /// <summary>
    /// An unset (NaN) or non-positive explicit size falls back to the laid-out actual size.
    /// </summary>
    private static double Dim(double set, double actual) => double.IsNaN(set) || set <= 0 ? actual : set;

    private Size CurrentSize() => new(Dim(_element.Width, _element.ActualWidth), Dim(_element.Height, _element.ActualHeight));

    private void BeginResize()
    {
        _start = new Size(Dim(_element.Width, _element.ActualWidth), Dim(_element.Height, _element.ActualHeight));
        var reference = Window.GetWindow(_element);
        _reference = reference;
        if (reference == null) return;
        // Fare pencereye göre okunur; dönüşüm de aynı pencereye göre kurulur.
        _origin = Mouse.GetPosition(reference);
        // The scale is the window length of a 100-unit element vector divided by 100, so any zoom
        // between element and window is included. For example, if (100,0) lands 150 units from the
        // origin, the scale is 1.5, and a 30-pixel mouse move becomes 20 element units.
        var transform = _element.TransformToAncestor(reference);
        var p0 = transform.Transform(new Point(0, 0));
        var p1 = transform.Transform(new Point(100, 0));
        var scale = (p1 - p0).Length / 100d;
        // Near-zero scales are replaced by 1 so Resize never divides by almost zero.
        _scale = scale > 0.001 ? scale : 1;
    }

    private void Resize(int index)
    {
        if (_reference == null) return;
        var position = Mouse.GetPosition(_reference);
        var dx = (position.X - _origin.X) / _scale;
        var dy = (position.Y - _origin.Y) / _scale;
        // The sign is +1 for right or bottom edges, where moving right or down grows the size. It
        // is -1 for left or top edges, where moving left or up grows it, and 0 when the handle
        // does not touch that axis.
        int right = index is 2 or 3 or 4 ? 1 : index is 0 or 6 or 7 ? -1 : 0;
        int bottom = index is 4 or 5 or 6 ? 1 : index is 0 or 1 or 2 ? -1 : 0;
        double width = _start.Width;
        double height = _start.Height;

        // Corner handles keep the starting aspect ratio, and whichever drag direction implies the
        // larger width change wins. Example: 200x100 (ratio 2) dragged bottom-right by dx 40 and
        // dy 10 gives byWidth 240 and byHeight 220, so the result is 240x120.
        if (right != 0 && bottom != 0)
        {
            var ratio = _start.Height > 0 ? _start.Width / _start.Height : 1;
            var byWidth = _start.Width + right * dx;
            var byHeight = (_start.Height + bottom * dy) * ratio;
            width = Math.Abs(byWidth - _start.Width) >= Math.Abs(byHeight - _start.Width) ? byWidth : byHeight;
            width = Math.Clamp(width, MinSize, _maxWidth);
            height = Math.Max(MinSize, width / ratio);
        }
        else
        {
            // Edge handles change one dimension, and only the width is capped by the maximum.
            if (right != 0) width = Math.Clamp(_start.Width + right * dx, MinSize, _maxWidth);
            if (bottom != 0) height = Math.Max(MinSize, _start.Height + bottom * dy);
        }

        _element.Width = width;
        _element.Height = height;
        InvalidateArrange();
        InvalidateVisual();
    }

    protected override int VisualChildrenCount => _visuals.Count;

    protected override Visual GetVisualChild(int index) => _visuals[index];

    protected override Size ArrangeOverride(Size finalSize)
    {
        var actual = AdornedElement.RenderSize;
        double w = actual.Width;
        double h = actual.Height;
        double half = HandleSize / 2;
        Point[] centers =
        [
            new(0, 0), new(w / 2, 0), new(w, 0), new(w, h / 2), new(w, h), new(w / 2, h), new(0, h), new(0, h / 2)
        ];
        for (int i = 0; i < 8; i++)
            _handles[i].Arrange(new Rect(centers[i].X - half, centers[i].Y - half, HandleSize, HandleSize));
        return finalSize;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Çerçeve çizgisi hazır sabit kalemle çizilir.
        dc.DrawRectangle(null, FramePen, new Rect(AdornedElement.RenderSize));
    }

}
