/*
 * Binds the result-column settings window to a SettingsViewModel and lets columns be reordered by
 * dragging. Columns can be dragged within the shown list, or between the shown and available
 * lists. Mouse-down records the item under the cursor. Mouse-move starts DoDragDrop once the
 * system drag threshold is passed. The list handlers then accept or reject the dragged
 * ResultColumnChoice and pass it to DropToShown or DropToAvailable. While the cursor is over the
 * shown list, an InsertionAdorner marks where the column would land. The window closes when the
 * view model raises RequestClose, and every close unsubscribes from it and calls RevertPreview.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Odak.ViewModels;
using Odak.UI;

namespace Odak.Views
{
    /// <summary>
    /// Result-column settings window.
    /// </summary>
    public partial class ViewSettingsWindow : Window
    {
        public ViewSettingsWindow(SettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.RequestClose += OnRequestClose;
        }

        private void OnRequestClose() => Close();

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // This runs on every close, whether it came from RequestClose or from the window
            // frame.
            if (DataContext is SettingsViewModel vm)
            {
                vm.RequestClose -= OnRequestClose;
                vm.RevertPreview();
            }
        }

        private SettingsViewModel? Vm => DataContext as SettingsViewModel;

        // ---- Drag and drop (the column list is pure drag-and-drop, no arrow buttons) ----

        private Point _dragStart;
        private ResultColumnChoice? _dragItem;
        private InsertionAdorner? _adorner;

        private void ColumnList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The position is taken relative to the window root, matching the one read in
            // PreviewMouseMove. _dragItem is null when the press is not on an item, which blocks
            // any drag.
            _dragStart = e.GetPosition(null);
            _dragItem = FindItem(e.OriginalSource as DependencyObject)?.DataContext as ResultColumnChoice;
        }

        private void ColumnList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed || sender is not ListBox list)
                return;
            // Nothing starts until the pointer moves past the system's minimum drag distance on
            // either axis.
            var delta = e.GetPosition(null) - _dragStart;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            // Hold the item before DoDragDrop: it blocks on a modal message pump, and the per-item DragLeave
            // (the cursor moves off the source item as soon as it starts moving) clears _dragItem mid-drag
            var item = _dragItem;
            _dragItem = null;
            DragDrop.DoDragDrop(list, new DataObject(typeof(ResultColumnChoice), item), DragDropEffects.Move);
            // DoDragDrop has returned, so any leftover insertion line is cleared, whatever the
            // outcome.
            RemoveAdorner();
        }

        private void ShownList_DragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(ResultColumnChoice)))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.Effects = DragDropEffects.Move;
            // DragOver fires repeatedly. ShowAdorner skips rebuilding the line when the target and
            // side have not changed.
            var (target, after) = GetDropTarget(ShownList, e);
            ShowAdorner(target, after);
            e.Handled = true;
        }

        private void ShownList_DragLeave(object sender, DragEventArgs e) => RemoveAdorner();

        private void ShownList_Drop(object sender, DragEventArgs e)
        {
            RemoveAdorner();
            if (e.Data.GetData(typeof(ResultColumnChoice)) is not ResultColumnChoice column)
                return;
            var (target, after) = GetDropTarget(ShownList, e);
            // With 5 items, a drop on the lower half of item 2 gives index 3, and a drop on its
            // upper half gives 2. When there is no target container, the column is appended at
            // Count.
            int insertIndex = target == null ? ShownList.Items.Count : ShownList.ItemContainerGenerator.IndexFromContainer(target) + (after ? 1 : 0);
            Vm?.DropToShown(column, insertIndex);
            e.Handled = true;
        }

        private void AvailableList_DragOver(object sender, DragEventArgs e)
        {
            // FileName is grid-only and never appears in the menu
            bool ok = e.Data.GetData(typeof(ResultColumnChoice)) is ResultColumnChoice column
                && column.Key != ResultColumnChoice.FileNameKey
                && (Vm?.ShownColumns.Any(s => s.Key == column.Key) ?? false);
            // Only a column that is currently shown can be dragged back to the available list.
            e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void AvailableList_Drop(object sender, DragEventArgs e)
        {
            // The column is not rechecked here; this handler relies on the effect set in DragOver.
            if (e.Data.GetData(typeof(ResultColumnChoice)) is ResultColumnChoice column)
                Vm?.DropToAvailable(column);
            e.Handled = true;
        }

        /// <summary>
        /// The item the drop lands on and whether it should be inserted after it. Anywhere inside the
        /// list area counts; the nearest item gets the blue insertion line.
        /// </summary>
        private static (ListBoxItem? target, bool after) GetDropTarget(ListBox list, DragEventArgs e)
        {
            // A drop on the list background, outside any item, is treated as after the last item.
            // A null target only results when there is no last container, for example in an empty
            // list.
            var hit = FindItem(e.OriginalSource as DependencyObject);
            if (hit == null)
                return (list.Items.Count > 0
                    ? list.ItemContainerGenerator.ContainerFromIndex(list.Items.Count - 1) as ListBoxItem
                    : null, true);
            bool after = e.GetPosition(hit).Y > hit.ActualHeight / 2;
            return (hit, after);
        }

        private static ListBoxItem? FindItem(DependencyObject? d)
        {
            // Walks up to the nearest ListBoxItem. Visuals go through the visual tree, and other
            // elements, such as text content, go through the logical tree, because
            // VisualTreeHelper only accepts visuals. Returns null if no item is found.
            while (d != null && d is not ListBoxItem)
                d = d is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            return d as ListBoxItem;
        }

        private void ShowAdorner(ListBoxItem? container, bool after)
        {
            if (container == null) { RemoveAdorner(); return; }
            // Keeps the existing line when it already marks the same item and side, so it is not
            // rebuilt on every DragOver.
            if (_adorner?.AdornedElement == container && _adorner.After == after) return;
            RemoveAdorner();
            var layer = AdornerLayer.GetAdornerLayer(container);
            // Without an adorner layer above the item, no line is drawn.
            if (layer == null) return;
            // DodgerBlue is used when the BrandBlueBrush resource is not found.
            var brush = TryFindResource("BrandBlueBrush") as Brush ?? Brushes.DodgerBlue;
            _adorner = new InsertionAdorner(container, after, brush);
            layer.Add(_adorner);
        }

        private void RemoveAdorner()
        {
            if (_adorner == null) return;
            // The layer is looked up again, and a missing layer is tolerated.
            AdornerLayer.GetAdornerLayer(_adorner.AdornedElement)?.Remove(_adorner);
            _adorner = null;
        }

        /// <summary>Horizontal blue line above the item (or below it when placed after).</summary>
        private sealed class InsertionAdorner : Adorner
        {
            private readonly Pen _pen;

            public InsertionAdorner(UIElement adorned, bool after, Brush brush) : base(adorned)
            {
                After = after;
                // The line takes no hit tests, so it cannot capture drag events meant for the item
                // beneath it.
                IsHitTestVisible = false;
                _pen = new Pen(brush, 2);
                // The pen is frozen because it never changes after creation.
                _pen.Freeze();
            }

            public bool After { get; }

            protected override void OnRender(DrawingContext drawingContext)
            {
                var size = AdornedElement.RenderSize;
                // The 2-pixel line is centred 1 pixel inside the top or bottom edge and inset 4
                // pixels on each side.
                double y = After ? size.Height - 1 : 1;
                drawingContext.DrawLine(_pen, new Point(4, y), new Point(size.Width - 4, y));
            }
        }
    }
}
