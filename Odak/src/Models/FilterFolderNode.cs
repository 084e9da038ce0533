/*
 * A lazily loaded folder tree with tri-state checkboxes for choosing folders to leave out. Setting
 * a node pushes the value down to its loaded children, and each parent is then re-derived from its
 * children. Folders that are not yet expanded carry one dummy child so the tree shows an expander.
 * Initialize applies a saved list of excluded paths and loads only the branches leading to them,
 * and CollectExcluded reads back the topmost unchecked folders.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace Odak.Models;

public class FilterFolderNode : INotifyPropertyChanged
{
    private bool _isExpanded;
    private bool _childrenLoaded;

    public FilterFolderNode? Parent { get; init; }
    public string FullPath { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool IsDummy { get; init; }

    private bool? _isChecked = true;
    public bool? IsChecked
    {
        get => _isChecked;
        set => SetChecked(value, applyToChildren: true, notifyParent: true);
    }

    /// <summary>
    /// applyToChildren cascades only definite values downward. notifyParent is off during downward
    /// cascades, so ancestors are recomputed once from the node that changed rather than once per
    /// descendant.
    /// </summary>
    private void SetChecked(bool? value, bool applyToChildren, bool notifyParent)
    {
        if (_isChecked == value) return;
        _isChecked = value;
        OnPropertyChanged(nameof(IsChecked));

        if (applyToChildren && value.HasValue)
        {
            foreach (var child in Children.Where(x => !x.IsDummy))
                child.SetChecked(value, applyToChildren: true, notifyParent: false);
        }

        if (notifyParent)
            Parent?.RecomputeFromChildren();
    }

    private void RecomputeFromChildren()
    {
        var items = Children.Where(c => !c.IsDummy).ToList();
        if (items.Count == 0) return;

        bool allChecked = items.All(c => c.IsChecked == true);
        bool anyChecked = items.Any(c => c.IsChecked == true || c.IsChecked == null);

        // Example: children true, true give true; false, false give false; true, false or any null
        // child gives null. The result then propagates further up.
        bool? next = allChecked ? true : (!anyChecked ? false : null);
        SetChecked(next, applyToChildren: false, notifyParent: true);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
            if (value)
                LoadChildren();
        }
    }

    private void LoadChildren()
    {
        if (_childrenLoaded) return;
        _childrenLoaded = true;
        // Clearing removes the dummy placeholder that ProbeChildren added.
        Children.Clear();

        // An unreadable folder leaves the node with no children, and _childrenLoaded stays set, so
        // loading is not retried.
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(FullPath).OrderBy(d => d))
            {
                var child = new FilterFolderNode
                {
                    FullPath = dir,
                    Name = Path.GetFileName(dir),
                    Parent = this,
                };
                // New children inherit an unchecked parent; under a checked parent they keep the
                // default true.
                if (_isChecked == false)
                    child.SetChecked(false, applyToChildren: true, notifyParent: false);
                child.ProbeChildren();
                Children.Add(child);
            }
        }
        catch { }
    }

    public void ProbeChildren()
    {
        try
        {
            // The dummy only signals that subfolders exist; it has no path and is skipped by all
            // checkbox logic.
            if (Directory.EnumerateDirectories(FullPath).Any())
                Children.Add(new FilterFolderNode { IsDummy = true, Name = "..." });
        }
        catch { }
    }

    public void Initialize(IReadOnlyList<string> excludedPrefixes)
    {
        foreach (var prefix in excludedPrefixes)
        {
            if (string.IsNullOrWhiteSpace(prefix)) continue;

            string excludedNorm;
            try
            {
                // Paths are compared after full-path normalization and trimming of trailing
                // separators, ignoring case, so "C:\a\" matches "C:\a".
                excludedNorm = Path.GetFullPath(prefix).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch { continue; }

            string selfNorm;
            try
            {
                selfNorm = Path.GetFullPath(FullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch { continue; }

            if (string.Equals(selfNorm, excludedNorm, StringComparison.OrdinalIgnoreCase))
            {
                SetChecked(false, applyToChildren: true, notifyParent: false);
                // A direct match unchecks the whole subtree and stops looking at further prefixes.
                return;
            }

            // When an excluded path lies deeper in this branch, the children are loaded and
            // initialized recursively, and this node's state is then re-derived from them.
            if (excludedNorm.StartsWith(selfNorm + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                if (!_childrenLoaded) LoadChildren();
                foreach (var child in Children.Where(x => !x.IsDummy))
                    child.Initialize(excludedPrefixes);

                RecomputeFromChildren();
            }
        }
    }

    public void AutoExpandToSelection()
    {
        // Fully checked or fully unchecked branches stay collapsed; only mixed nodes are expanded,
        // children first.
        if (_isChecked is true or false) return;

        foreach (var child in Children.Where(x => !x.IsDummy))
            child.AutoExpandToSelection();

        if (!_isExpanded)
            IsExpanded = true;
    }

    public void CollectExcluded(List<string> output)
    {
        // Only the topmost node of an unchecked run is reported, because excluding it covers its
        // descendants; a root has no parent and so qualifies.
        if (_isChecked == false && Parent?.IsChecked != false)
        {
            output.Add(FullPath);
            return;
        }
        foreach (var child in Children.Where(x => !x.IsDummy))
            child.CollectExcluded(output);
    }

    public ObservableCollection<FilterFolderNode> Children { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
