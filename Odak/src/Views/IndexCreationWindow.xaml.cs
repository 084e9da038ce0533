/*
 * Code-behind for the index creation window, whose DataContext is an IndexCreationViewModel
 * reached through ViewModel. Closing while busy shows the background notice, and once closed the
 * view model is detached from its job.
 */
using System.ComponentModel;
using System.Windows;
using Odak.ViewModels;

namespace Odak.Views
{
    public partial class IndexCreationWindow : Window
    {
        public IndexCreationWindow()
        {
            InitializeComponent();
            Closing += IndexCreationWindow_Closing;
            // Pencere kapanınca görünüm modeli işten ayrılır.
            Closed += (_, _) => (DataContext as BaseIndexingViewModel)?.DetachFromJob();

            Loaded += IndexCreationWindow_Loaded;
        }

        private void IndexCreationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is IndexCreationViewModel viewModel)
            {
                // ViewModel pencerenin kapanmasını bu temsilci üzerinden ister
                viewModel.RequestClose = _ => Application.Current.Dispatcher.Invoke(() =>
                {
                    try { Close(); } catch { }
                });
            }
        }

        public IndexCreationViewModel ViewModel
        {
            // Casts DataContext directly, so a DataContext of another type throws here.
            get => (IndexCreationViewModel)DataContext;
            set => DataContext = value;
        }

        private void IndexCreationWindow_Closing(object? sender, CancelEventArgs e)
        {
            // The close is not cancelled; a busy job continues and the user is only informed.
            if (DataContext is IndexCreationViewModel viewModel && viewModel.IsBusy)
            {
                BackgroundNoticeDialog.ShowIfEnabled(this);
            }
        }
    }
}
