/*
 * Settings window that receives its view model from the caller, registers itself as that view
 * model's owner, loads data asynchronously once shown, refuses to close while the view model is
 * busy, and saves its layout after closing.
 */
using System.ComponentModel;
using System.Windows;
using Odak.Configuration;
using Odak.ViewModels;

namespace Odak.Views;

public partial class IndexSettingsWindow : Window
{
    private readonly IndexSettingsViewModel _vm;

    public IndexSettingsWindow(IndexSettingsViewModel vm)
    {
        InitializeComponent();
        WindowLayoutStore.Restore(this, nameof(IndexSettingsWindow));
        _vm = vm;
        _vm.Owner = this;
        DataContext = _vm;

        Loaded += async (_, _) => await _vm.LoadAsync();
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            // Failures while saving the layout are swallowed so they cannot disturb closing.
            try { WindowLayoutStore.Save(this, nameof(IndexSettingsWindow)); } catch { }
        };
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_vm.IsBusy)
        {
            e.Cancel = true; // çalışan bir işlem varken kapatılmaz
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
