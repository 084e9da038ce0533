using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Odak.Configuration;
using Odak.Localization;
using Odak.UI;

namespace Odak.Views;

/// <summary>
/// İndeksleme işi sürerken pencere kapatılınca gösterilen, "Bir daha
/// gösterme" onay kutulu bilgilendirme.
/// </summary>
public static class BackgroundNoticeDialog
{
    /// <summary>
    /// Ayar açıksa bildirimi gösterir; kullanıcı "Bir daha gösterme"yi işaretlerse
    /// ayarı kapatıp kaydeder. <paramref name="owner"/> <c>null</c> olabilir; o zaman
    /// pencere ekran ortasında açılır.
    /// </summary>
    public static void ShowIfEnabled(Window? owner)
    {
        // With no service provider or no settings service the notice is skipped silently, and the
        // same happens when the user has already turned it off.
        UserSettingsService? settingsService = App.ServiceProvider?.GetService<UserSettingsService>();
        if (settingsService == null || !settingsService.Settings.ShowBackgroundIndexingNotice) return;

        if (Show(owner))
        {
            // The setting is only turned off and saved when the box was ticked, so closing without
            // ticking keeps the notice for next time.
            settingsService.Settings.ShowBackgroundIndexingNotice = false;
            settingsService.SaveSettings();
        }
    }

    /// <returns><c>true</c> ise "Bir daha bu uyarıyı gösterme" işaretli kapandı.</returns>
    private static bool Show(Window? owner)
    {
        TextBlock messageText = new()
        {
            Text = Loc.T("BackgroundNotice_Message"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        };
        messageText.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");

        CheckBox dontShowAgainCheckBox = new()
        {
            Content = Loc.T("BackgroundNotice_DontShowAgain"),
            Margin = new Thickness(0, 0, 0, 14),
        };
        dontShowAgainCheckBox.SetResourceReference(Control.ForegroundProperty, "TextColor");

        Button okButton = new()
        {
            Content = Loc.T("BackgroundNotice_Ok"),
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        ButtonIcon.ApplyConfirm(okButton);

        StackPanel contentPanel = new() { Margin = new Thickness(20) };
        contentPanel.Children.Add(messageText);
        contentPanel.Children.Add(dontShowAgainCheckBox);
        contentPanel.Children.Add(okButton);

        Window win = DialogWindow.Create(owner, Loc.T("BackgroundNotice_WindowTitle"), contentPanel, 420);
        okButton.Click += (_, _) => win.DialogResult = true;

        win.ShowDialog();
        // The result comes from the check box, not from DialogResult, so closing with the title
        // bar X still counts the tick.
        return dontShowAgainCheckBox.IsChecked == true;
    }
}
