using System.Windows;
using Microsoft.Win32;
using Odak.Configuration;

namespace Odak.UI;

/// <summary>
/// Uygulama temasını uygular: açık renkler App.xaml'dadır, koyu tema için Themes/DarkTheme.xaml
/// onların üzerine eklenir (ThemedMessageBox koyu temayı bu sözlüğün adından anlar).
/// </summary>
public class ThemeService
{
    private const string DarkThemeSource = "/Odak;component/src/Themes/DarkTheme.xaml";
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private readonly UserSettingsService _settingsService;

    public ThemeService(UserSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>Ayarlardaki temayı tüm uygulamaya ve açık pencerelerin başlık çubuklarına uygular.</summary>
    public void ApplyTheme()
    {
        var theme = _settingsService.Settings.Theme;
        bool dark = Resolve(theme) == AppTheme.Dark;
        var merged = Application.Current.Resources.MergedDictionaries;
        var current = merged.FirstOrDefault(d =>
            d.Source != null && d.Source.OriginalString.Contains("DarkTheme", StringComparison.OrdinalIgnoreCase));

        if (dark && current == null)
            merged.Add(new ResourceDictionary { Source = new Uri(DarkThemeSource, UriKind.Relative) });
        else if (!dark && current != null)
            merged.Remove(current);

        TitleBarHelper.ApplyToAll(theme);
    }

    /// <summary>
    /// System, Windows'un uygulama teması ayarına (AppsUseLightTheme) göre Light ya da Dark olur;
    /// ayar okunamazsa Light.
    /// </summary>
    public static AppTheme Resolve(AppTheme theme)
    {
        if (theme != AppTheme.System)
            return theme;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0 ? AppTheme.Dark : AppTheme.Light;
        }
        catch
        {
            return AppTheme.Light;
        }
    }
}
