/*
 * Holds the edits of the settings window. Scalar values are copied from UserSettings when the
 * model is built and written back only in Save. Result columns are written into the settings
 * object as soon as they move, so the results table can preview them. The column list from opening
 * time is kept so RevertPreview can restore it when the window closes without saving. Save clears
 * the preview flag, persists through UserSettingsService, applies the theme, sets startup and
 * raises RequestClose.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Odak.Common;
using Odak.Configuration;
using Odak.UI;

namespace Odak.ViewModels;

/// <summary>
/// Ayarlar ve görünüm ayarları (sonuç sütunları) pencerelerinin veri modeli. Değerler Kaydet'e
/// kadar burada tutulur; yalnızca sütunlar, tablo canlı önizlesin diye hemen ayara yazılır ve
/// kaydedilmeden kapatılırsa <see cref="RevertPreview"/> ile geri alınır.
/// </summary>
public sealed class SettingsViewModel : INotifyPropertyChanged
{
    private readonly UserSettingsService _settingsService;
    private readonly ThemeService _themeService;
    private readonly UserSettings _settings;
    /// <summary>
    /// Column keys at opening time; null means none were saved, which FromKeys turns into the
    /// defaults and RevertPreview restores as null.
    /// </summary>
    private readonly List<string>? _savedColumns;
    /// <summary>
    /// True once a column has moved since opening, the last save or the last revert.
    /// </summary>
    private bool _previewed;

    private string _language;
    private AppTheme _theme;
    private bool _enableVerboseLogging;
    private bool _autoUpdateEnabled;
    private bool _showBackgroundIndexingNotice;

    public SettingsViewModel(UserSettingsService settingsService, ThemeService themeService)
    {
        _settingsService = settingsService;
        _themeService = themeService;
        _settings = settingsService.Settings;

        _language = _settings.Language;
        _theme = _settings.Theme;
        _enableVerboseLogging = _settings.EnableVerboseLogging;
        _autoUpdateEnabled = _settings.AutoUpdateEnabled;
        _showBackgroundIndexingNotice = _settings.ShowBackgroundIndexingNotice;

        // ToList keeps a separate copy of the keys.
        _savedColumns = _settings.ResultColumns?.ToList();
        var shown = ResultColumnChoice.FromKeys(_savedColumns);
        ShownColumns = new ObservableCollection<ResultColumnChoice>(shown);
        // Every column that is not shown, in the order of ResultColumnChoice.All.
        AvailableColumns = new ObservableCollection<ResultColumnChoice>(ResultColumnChoice.All.Except(shown));

        SaveCommand = new RelayCommand(_ => Save());
        // Cancel only asks the window to close; it does not undo the column preview.
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke());
    }

    public event Action? RequestClose;

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public IReadOnlyList<KeyValuePair<string, string>> Languages { get; } = new[]
    {
        new KeyValuePair<string, string>("tr", "Türkçe"),
        new KeyValuePair<string, string>("en", "English"),
    };

    public IReadOnlyList<AppTheme> Themes { get; } = Enum.GetValues<AppTheme>();

    public string Language { get => _language; set { _language = value; OnPropertyChanged(); } }
    public AppTheme Theme { get => _theme; set { _theme = value; OnPropertyChanged(); } }
    public bool EnableVerboseLogging { get => _enableVerboseLogging; set { _enableVerboseLogging = value; OnPropertyChanged(); } }
    public bool AutoUpdateEnabled { get => _autoUpdateEnabled; set { _autoUpdateEnabled = value; OnPropertyChanged(); } }
    public bool ShowBackgroundIndexingNotice { get => _showBackgroundIndexingNotice; set { _showBackgroundIndexingNotice = value; OnPropertyChanged(); } }

    public ObservableCollection<ResultColumnChoice> ShownColumns { get; }
    public ObservableCollection<ResultColumnChoice> AvailableColumns { get; }

    /// <summary>Sütunu gösterilenler arasında <paramref name="index"/> konumuna taşır (listede zaten varsa yerini değiştirir).</summary>
    public void DropToShown(ResultColumnChoice column, int index)
    {
        int from = ShownColumns.IndexOf(column);
        if (from >= 0)
        {
            // The index was taken with the column still in the list.
            if (index > from) index--;
            // Example: in [A,B,C,D], dropping B at index 3 gives index 2; removing B leaves
            // [A,C,D], and inserting at 2 gives [A,C,B,D].
            ShownColumns.RemoveAt(from);
        }
        else
        {
            AvailableColumns.Remove(column);
        }
        // The clamp turns an out-of-range drop position into the first or last place.
        ShownColumns.Insert(Math.Clamp(index, 0, ShownColumns.Count), column);
        PreviewColumns();
    }

    public void DropToAvailable(ResultColumnChoice column)
    {
        // A column that is not shown is ignored, and the preview is left untouched.
        if (!ShownColumns.Remove(column)) return;
        AvailableColumns.Add(column);
        PreviewColumns();
    }

    /// <summary>Kaydedilmemiş sütun önizlemesini geri alır.</summary>
    public void RevertPreview()
    {
        if (!_previewed) return;
        _previewed = false;
        // Restores a fresh copy, so later previews never change the saved list and a later revert
        // still works.
        _settings.ResultColumns = _savedColumns?.ToList();
    }

    private void PreviewColumns()
    {
        _previewed = true;
        _settings.ResultColumns = ShownColumns.Select(c => c.Key).ToList();
    }

    private void Save()
    {
        _settings.Language = Language;
        _settings.Theme = Theme;
        _settings.EnableVerboseLogging = EnableVerboseLogging;
        _settings.AutoUpdateEnabled = AutoUpdateEnabled;
        _settings.ShowBackgroundIndexingNotice = ShowBackgroundIndexingNotice;
        // The columns are already in the settings through the preview; saving keeps them.
        _previewed = false;
        // Saved only after every field is assigned, so the columns already set by the preview are
        // saved with them.
        _settingsService.SaveSettings();

        _themeService.ApplyTheme();
        // Startup is turned on only when the user option and App.CurrentLimits.AutoUpdateAllowed
        // are both true.
        StartupHelper.SetStartup(AutoUpdateEnabled && App.CurrentLimits.AutoUpdateAllowed);
        RequestClose?.Invoke();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
