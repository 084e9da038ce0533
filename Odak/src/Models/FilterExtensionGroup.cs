/*
 * Shows a named set of extension items as one tri-state checkbox. Reading the state sums up the
 * items' exclusion flags, writing it pushes one flag to every item, and items call
 * RecomputeGroupState so the binding refreshes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Odak.Models;

public class FilterExtensionGroup : INotifyPropertyChanged
{
    public string GroupName { get; init; } = string.Empty;
    public ObservableCollection<FilterExtensionItem> Extensions { get; } = new();

    public bool? IsAllIncluded
    {
        get
        {
            // An empty group reads as fully included; true means none are excluded, false means
            // all are excluded, and null means a mix.
            if (Extensions.Count == 0) return true;
            var excluded = Extensions.Count(e => e.IsExcluded);
            if (excluded == 0) return true;
            if (excluded == Extensions.Count) return false;
            return null;
        }
        set
        {
            // A null (indeterminate) assignment is treated as include-all.
            var shouldInclude = value ?? true;
            foreach (var ext in Extensions)
                ext.IsExcluded = !shouldInclude;
            OnPropertyChanged();
        }
    }

    public void RecomputeGroupState()
    {
        OnPropertyChanged(nameof(IsAllIncluded));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
