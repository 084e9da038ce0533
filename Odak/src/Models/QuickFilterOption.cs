/*
 * A checkable filter entry with a key, display text and count, bindable through
 * INotifyPropertyChanged and able to report changes to one registered callback.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Odak.Models
{
    public class QuickFilterOption : INotifyPropertyChanged
    {
        public string Key { get; init; } = string.Empty;
        public string Display { get; init; } = string.Empty;
        public int Count { get; init; }

        private bool _isChecked = true;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting the current value again does nothing, so neither the notification nor
                // the callback fires.
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged();
                _onChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Updates the check state and notifies bindings but skips the change callback, unlike the
        /// IsChecked setter.
        /// </summary>
        public void SetIsCheckedSilent(bool value)
        {
            if (_isChecked == value) return;
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }

        private System.Action<QuickFilterOption>? _onChanged;
        public void SetOnChanged(System.Action<QuickFilterOption> onChanged) => _onChanged = onChanged;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
