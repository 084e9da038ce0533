/*
 * One file extension's include or exclude toggle, with IsIncluded as its inverse view. Each real
 * change notifies both properties and asks the owning group to re-raise its tri-state.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Odak.Indexing.Extraction;

namespace Odak.Models;

public class FilterExtensionItem : INotifyPropertyChanged
{
    private bool _isExcluded;

    public string Extension { get; init; } = string.Empty;
    public string DisplayName => FileProcessor.ExtensionDisplayName(Extension);

    public FilterExtensionGroup? Group { get; set; }

    public bool IsExcluded
    {
        get => _isExcluded;
        set
        {
            // Returning early on an unchanged value keeps the change events and the group
            // recomputation from firing on assignments that change nothing, such as those from the
            // group setter.
            if (_isExcluded == value) return;
            _isExcluded = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsIncluded));
            Group?.RecomputeGroupState();
        }
    }

    public bool IsIncluded
    {
        get => !_isExcluded;
        set => IsExcluded = !value;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
