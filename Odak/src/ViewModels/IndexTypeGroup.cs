/*
 * Groups file-type option items under one three-state master switch. The constructor copies the
 * items into a list and subscribes to each item's change events, so a single item's IsKept change
 * re-raises the group's IsKept. Setting IsKept pushes one value to every item while the _bulk flag
 * mutes those relays, then raises one notification and runs the supplied callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Odak.Localization;

namespace Odak.ViewModels;

/// <summary>
/// 索引设置窗口左列的一个文件类型分组（如 Word/Excel/PDF/音视频）。
/// 视图据此生成总开关（全选/全不选的三态）及其下的类型复选框列。
/// </summary>
public sealed class IndexTypeGroup : INotifyPropertyChanged
{
    private readonly Action _changed;
    private bool _bulk;

    public IndexTypeGroup(string name, IEnumerable<IndexOptionItem> items, Action changed)
    {
        Name = name;
        _changed = changed;
        Items = items.ToList();
        foreach (var i in Items)
            i.PropertyChanged += OnItemChanged;
    }

    /// <summary>分组名。</summary>
    public string Name { get; }

    /// <summary>该组的文件类型条目（复选框）。</summary>
    public IReadOnlyList<IndexOptionItem> Items { get; }

    /// <summary>该组条目数与数量合计。</summary>
    public string SummaryText =>
        $"{Loc.F("IndexSettings_GroupCountFormat", Items.Count.ToString("N0", Loc.Instance.Culture), Items.Sum(i => i.Count).ToString("N0", Loc.Instance.Culture))}";

    /// <summary>总开关三态：true=全选 / false=全不选 / null=部分选中。</summary>
    public bool? IsKept
    {
        get
        {
            // With 3 items and 1 kept the count matches neither 3 nor 0, giving null (partial); an
            // empty group yields true because 0 equals Count.
            var keepCount = Items.Count(i => i.IsKept);
            if (keepCount == Items.Count) return true;
            if (keepCount == 0) return false;
            return null;
        }
        set
        {
            var keep = value != false;      // null 或 true 都视为"全建"
            // The finally block clears _bulk even if SetSilently throws, so later single-item
            // edits still notify.
            _bulk = true;
            try
            {
                foreach (var i in Items) i.SetSilently(keep);
            }
            finally { _bulk = false; }
            OnPropertyChanged();
            // Runs once per bulk set, not once per item.
            _changed();
        }
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_bulk || e.PropertyName != nameof(IndexOptionItem.IsKept)) return;
        OnPropertyChanged(nameof(IsKept));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
