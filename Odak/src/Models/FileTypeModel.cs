using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Odak.Models;

/// <summary>
/// Seçilebilir bir dosya türü (uzantı): dosya türü seçimi penceresindeki ve OCR / ASR / arşiv
/// listelerindeki onay kutuları.
/// </summary>
public class FileTypeModel : INotifyPropertyChanged
{
    private bool _isSelected;
    private Action? _onSelectedChanged;

    public string Extension { get; init; } = string.Empty;

    /// <summary>
    /// A real change is shown and then reported to the owner through the callback.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
            _onSelectedChanged?.Invoke();
        }
    }

    /// <summary>Sahibin seçim değişince çalışacak eylemi.</summary>
    public void SetOnSelectedChanged(Action onChanged) => _onSelectedChanged = onChanged;

    /// <summary>
    /// Toplu seçimde kullanılır: görünüm yenilenir, sahibe haber verilmez; sahip işi bitince
    /// listeyi kendisi bir kez okur.
    /// </summary>
    public void SetIsSelectedSilent(bool value)
    {
        if (_isSelected == value) return;
        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
