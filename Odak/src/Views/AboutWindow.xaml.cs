/*
 * Fills the about window's version, edition and licence lines once, at construction, from the
 * assembly and the app's state.
 */
using System.Windows;
using Odak.License;
using Odak.Localization;

namespace Odak.Views
{
    /// <summary>Sürüm, edisyon ve lisans durumu.</summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            // A missing assembly version is shown as "?".
            VersionText.Text = Loc.F("About_VersionFormat", typeof(App).Assembly.GetName().Version?.ToString() ?? "?");
            EditionText.Text = Loc.F("About_EditionFormat",
                App.IsStandardEdition ? Loc.T("Subscription_EditionStandard") : Loc.T("Subscription_EditionPro"));
            // Trial mode shows the shared trial header; otherwise the active key is shown masked,
            // or "-" when there is none.
            LicenceText.Text = App.CurrentLimits.IsTrialMode
                ? App.TrialHeaderText
                : Loc.F("About_LicensedFormat", LicenseKeyService.ActiveKey is { } key ? LicenseKeyService.Mask(key) : "-");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
