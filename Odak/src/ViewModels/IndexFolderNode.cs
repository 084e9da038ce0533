using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Odak.Localization;
using Odak.Models;

namespace Odak.ViewModels;

/// <summary>파일 트리에 찍히는 폴더의 노드 / Node for a folder shown in the file tree.</summary>
public sealed class IndexFolderNode : INotifyPropertyChanged
{
    private readonly IndexOverview _overview;
    private readonly Action _changed;
    private bool _childrenLoaded;
    private bool _isExpanded;

    /// <summary>로드된 자식 폴더들 / Loaded child folders.</summary>
    public ObservableCollection<IndexFolderNode> Children { get; } = new();

    /// <summary>폴더 노드를 만든다 / Creates a folder node.</summary>
    public IndexFolderNode(IndexOverview overview, string path, IndexFolderNode? parent, Action changed)
    {
        _overview = overview;
        _changed = changed;
        FullPath = path;
        Parent = parent;
        // A path missing from the folder counts shows as zero files.
        Count = overview.FolderCounts.TryGetValue(path, out var c) ? c : 0;
        // Roots show their whole path; other nodes show only the last path segment.
        Name = parent is null ? path : Path.GetFileName(path);
        // 자식이 있으면 더미 하나를 넣어 펼침 화살표만 띄운다.
        // Add a dummy child so the node shows an expand arrow.
        if (HasChildFolders)
        {
            // EnsureChildren clears this dummy before adding the real child nodes.
            Children.Add(new IndexFolderNode("…"));
        }
    }

    // 펼쳤을 때 로드 중 표시용 자리 표시자 / Placeholder shown while children load.
    private IndexFolderNode(string placeholderName)
    {
        // An empty overview and a no-op callback leave no null fields. The empty FullPath is what
        // marks this node as a placeholder.
        _overview = new IndexOverview();
        _changed = () => { };
        FullPath = string.Empty;
        Name = placeholderName;
        _isKept = true;
    }

    /// <summary>자식 로드 전의 자리 표시자 노드인지 / Whether this is a pre-load placeholder.</summary>
    public bool IsPlaceholder => FullPath.Length == 0;

    /// <summary>전체 경로 / Full path.</summary>
    public string FullPath { get; }

    /// <summary>표시 이름 / Display name.</summary>
    public string Name { get; }

    /// <summary>파일 수 / File count.</summary>
    public int Count { get; }

    /// <summary>표시용 파일 수 문자열 / Formatted file count string.</summary>
    public string CountText =>
        FullPath.Length == 0 ? string.Empty : Count.ToString("N0", Loc.Instance.Culture);

    /// <summary>부모 노드(루트면 null) / Parent node (null for roots).</summary>
    public IndexFolderNode? Parent { get; }

    /// <summary>최상위 폴더 노드인지 / Whether this is a root node.</summary>
    public bool IsRoot => Parent is null && FullPath.Length > 0;

    /// <summary>하위 폴더가 있는지 / Whether it has child folders.</summary>
    public bool HasChildFolders => _overview.FolderChildren.TryGetValue(FullPath, out var kids) && kids.Count > 0;

    /// <summary>펼침 여부 / Expanded or not.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            // Children are built before the notification, so expanding replaces the dummy with
            // real nodes.
            if (value) EnsureChildren();
            OnPropertyChanged();
        }
    }

    /// <summary>자식 폴더 노드를 한 번 채운다 / Builds child folder nodes once.</summary>
    public void EnsureChildren()
    {
        // Loads only once. Placeholders have no path, so they never load.
        if (_childrenLoaded || FullPath.Length == 0) return;
        _childrenLoaded = true;
        Children.Clear();
        if (!_overview.FolderChildren.TryGetValue(FullPath, out var kids)) return;
        foreach (var child in kids)
            Children.Add(new IndexFolderNode(_overview, child, this, _changed) { _isKept = _isKept });
    }

    /// <summary>로드된 자식 노드 (가지치기용) / Loaded child nodes (for pruning).</summary>
    public IEnumerable<IndexFolderNode> LoadedChildren => _childrenLoaded ? Children : Enumerable.Empty<IndexFolderNode>();

    private bool _isKept = true;

    /// <summary>유지 여부 (자식 전파, 조상 보장) / Keep flag (propagates to descendants, ensures ancestors).</summary>
    public bool IsKept
    {
        get => _isKept;
        set
        {
            // Placeholders ignore toggles, and an unchanged value does not fire the change
            // callback.
            if (_isKept == value || FullPath.Length == 0) return;
            SetKeptRecursive(value);
            // 유지로 켜면 모든 상위 단계도 유지로 둔다(그 안으로 들어갈 수 있도록).
            // Keeping a node also keeps every step above it so it stays reachable.
            if (value)
            {
                // Ancestors are set through the field rather than the setter, so their other
                // subfolders are not switched back on. Dropping a node leaves ancestors as they
                // are.
                for (var p = Parent; p is not null; p = p.Parent)
                {
                    if (!p._isKept) { p._isKept = true; p.OnPropertyChanged(nameof(IsKept)); }
                }
            }
            // The callback fires once per toggle, after the whole cascade.
            _changed();
        }
    }

    // 이 폴더와 로드된 모든 하위 폴더를 같은 상태로 맞춘다 / Sets this folder and all loaded descendants.
    private void SetKeptRecursive(bool value)
    {
        _isKept = value;
        OnPropertyChanged(nameof(IsKept));
        // This reaches only loaded descendants. Unloaded ones take the state when EnsureChildren
        // builds them.
        foreach (var child in LoadedChildren) child.SetKeptRecursive(value);
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
