/*
 * Shows the settings view model and closes when it raises RequestClose. The handler is removed on
 * Closed, so a view model that stays alive keeps no reference to the closed window.
 */
using System.Windows;
using Odak.ViewModels;

namespace Odak.Views
{
    /// <summary>Ayarlar penceresi: dil, tema, otomatik güncelleme, arka plan bildirimi, günlük.</summary>
    public partial class SettingsWindow : Window
    {
        private readonly SettingsViewModel _vm;

        public SettingsWindow(SettingsViewModel viewModel)
        {
            InitializeComponent();
            _vm = viewModel;
            DataContext = viewModel;
            viewModel.RequestClose += Close;
            Closed += (_, _) => _vm.RequestClose -= Close;
        }
    }
}
