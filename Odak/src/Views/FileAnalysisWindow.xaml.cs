/*
 * Code-behind for a file analysis window that creates its own FileAnalysisViewModel and redraws a
 * proportional storage bar each time the view model reports a new result. Duplicate-grid sorting
 * is taken over here so the view model does the ordering, a row double-click opens that file, and
 * a folder dropped onto the window starts from that folder when the view model is idle. Window
 * layout is restored at construction and saved after closing, and closing cancels the view model's
 * work.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Odak.Configuration;
using Odak.FileAnalysis;
using Odak.Models;
using Odak.UI;
using Odak.ViewModels;

namespace Odak.Views;

public partial class FileAnalysisWindow : Window
{
    private readonly FileAnalysisViewModel _vm;

    public FileAnalysisWindow()
    {
        InitializeComponent();
        WindowLayoutStore.Restore(this, nameof(FileAnalysisWindow));

        _vm = new FileAnalysisViewModel();
        DataContext = _vm;
        // A new result invalidates both the bar segments and any sort arrows left on the duplicate
        // columns.
        _vm.ResultChanged += (_, _) =>
        {
            RebuildStorageBar();
            // yeni analiz = yeni veri; eski sütun sıralama işaretleri artık yanıltıcı
            foreach (var col in DuplicatesGrid.Columns)
            {
                col.SortDirection = null;
            }
        };

        // Cancelling on Closing stops the analysis before the window goes away.
        Closing += (_, _) => _vm.Cancel();
        Closed += (_, _) =>
        {
            // Failures while saving the layout are swallowed so they cannot disturb closing.
            try { WindowLayoutStore.Save(this, nameof(FileAnalysisWindow)); } catch { }
        };
    }

    /// <summary>
    /// Builds one star-sized column per category, so each segment's width is its share of the
    /// total: sizes 300 and 100 become 300* and 100*, giving 75% and 25%.
    /// </summary>
    private void RebuildStorageBar()
    {
        StorageBar.Children.Clear();
        StorageBar.ColumnDefinitions.Clear();

        // Zero-size categories are dropped first so the rounded ends and gaps below fall on
        // visible segments only.
        var nonEmpty = _vm.Categories.Where(c => c.Size > 0).ToList();
        for (int i = 0; i < nonEmpty.Count; i++)
        {
            var cat = nonEmpty[i];
            StorageBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cat.Size, GridUnitType.Star) });

            // Corners go top-left, top-right, bottom-right, bottom-left: the first segment rounds
            // its left side and the last its right side, so a single category rounds all four.
            // Every segment but the last gets a 2-unit gap on its right.
            var border = new Border
            {
                Background = cat.Accent ?? System.Windows.Media.Brushes.Gray,
                CornerRadius = new CornerRadius(i == 0 ? 5 : 0, i == nonEmpty.Count - 1 ? 5 : 0, i == nonEmpty.Count - 1 ? 5 : 0, i == 0 ? 5 : 0),
                Margin = new Thickness(0, 0, i == nonEmpty.Count - 1 ? 0 : 2, 0),
                ToolTip = $"{cat.Title}: {cat.Count:N0} · {FileAnalysisExportService.FormatSize(cat.Size)} (%{cat.SharePercent:0.#})"
            };
            Grid.SetColumn(border, i);
            StorageBar.Children.Add(border);
        }
    }

    // dışa aktar butonu sol tıkta açılır menüyü gösterir
    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            DropMenu.Open(btn);
        }
    }

    /// <summary>
    /// The clicked header carries its category in DataContext and the sort key in Tag; clicks
    /// missing either are ignored.
    /// </summary>
    private void ExtensionSortHeader_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe &&
            fe.DataContext is CategoryStat cat &&
            fe.Tag is string sortKey)
        {
            cat.ToggleSort(sortKey);
        }
    }

    private void DuplicatesGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Marking the event handled suppresses the DataGrid's own sorting, so only the order
        // produced by the view model is shown.
        e.Handled = true;
        var column = e.Column;
        if (string.IsNullOrEmpty(column.SortMemberPath)) return;

        // Ascending flips to descending; descending or unsorted becomes ascending.
        var direction = column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        // tek sütun sıralama — diğer sütunların başlık işaretleri de temizlensin
        foreach (var col in DuplicatesGrid.Columns)
        {
            if (!ReferenceEquals(col, column))
            {
                col.SortDirection = null;
            }
        }

        _vm.SortDuplicates(column.SortMemberPath, direction == ListSortDirection.Descending);
        column.SortDirection = direction;
    }

    // satıra çift tık dosyayı açar; tek tık seçim için serbest kalır
    private void DuplicatesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        if (source == null) return;

        // Walks up from the clicked element to its row; double-clicks on headers or empty space
        // find no AnalyzedFile and are left unhandled.
        var row = FindParent<DataGridRow>(source);
        if (row?.Item is not AnalyzedFile file) return;

        if (_vm.OpenFileCommand.CanExecute(file))
        {
            _vm.OpenFileCommand.Execute(file);
        }
        e.Handled = true;
    }

    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Link is offered only when the view model is idle and the drag carries an existing
        // folder; otherwise the drop is refused.
        e.Effects = !_vm.IsBusy && TryGetDroppedFolder(e) != null ? DragDropEffects.Link : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_PreviewDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (_vm.IsBusy) return;

        var folder = TryGetDroppedFolder(e);
        if (folder == null) return;

        _vm.SetFolder(folder);
    }

    /// <summary>
    /// Returns null unless the first dropped path is an existing directory, so dropped files are
    /// rejected.
    /// </summary>
    private static string? TryGetDroppedFolder(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return null;

        // yalnız klasör alınır; çoklu bırakmada ilki.
        var first = paths[0];
        return Directory.Exists(first) ? first : null;
    }

    /// <summary>
    /// Checks the starting element itself first, then climbs the visual tree for Visual and
    /// Visual3D nodes and the logical tree for others such as text content elements; returns null
    /// at the root.
    /// </summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = child;
        while (parent != null)
        {
            if (parent is T target)
            {
                return target;
            }
            parent = parent is Visual || parent is Visual3D
                ? VisualTreeHelper.GetParent(parent)
                : LogicalTreeHelper.GetParent(parent);
        }
        return null;
    }
}
