using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Odak.Localization;
using Odak.Models;

namespace Odak.ViewModels;

/// <summary>키/형식 옵션 한 줄 / One key/type option row.</summary>
public sealed class IndexOptionItem : INotifyPropertyChanged
{
    private readonly Action _changed;
    private bool _isKept = true;
    private bool _isAvailable = true;

    /// <summary>항목 하나를 만든다 / Creates one.</summary>
    public IndexOptionItem(string key, string display, int count, Action changed)
    {
        Key = key;
        Display = display;
        Count = count;
        _changed = changed;
    }

    /// <summary>실제 키 값 / The real key value.</summary>
    public string Key { get; }

    /// <summary>표시용 텍스트 / Display text.</summary>
    public string Display { get; }

    /// <summary>파일 수 / File count.</summary>
    public int Count { get; }

    /// <summary>표시용 파일 수 문자열 / Formatted file count string.</summary>
    public string CountText => Count.ToString("N0", Loc.Instance.Culture);

    /// <summary>유지 여부 / Keep flag.</summary>
    public bool IsKept
    {
        get => _isKept;
        set
        {
            if (_isKept == value) return;
            _isKept = value;
            OnPropertyChanged();
            // Only a real change made through this setter reports back to the owner.
            _changed();
        }
    }

    // 폴더/경로 토글에서 자동으로 따라갈 때는 되물림 없이 표시만 바꾼다.
    // When following automatically (folder/path), change the display without re-writing back.
    internal void SetSilently(bool kept)
    {
        // There is no equality check and no callback. The display refreshes even when the value is
        // unchanged, and the owner is not told.
        _isKept = kept;
        OnPropertyChanged(nameof(IsKept));
    }

    /// <summary>현재 조건에서 쓸 수 있는지 / Whether it can be used with the current conditions.</summary>
    public bool IsAvailable
    {
        get => _isAvailable;
        set
        {
            // Availability never calls the change callback and leaves the keep flag untouched.
            if (_isAvailable == value) return;
            _isAvailable = value;
            OnPropertyChanged();
        }
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
