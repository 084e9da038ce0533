/*
 * Code-behind for the index update window, whose DataContext is an IndexUpdateViewModel set by the
 * caller through ViewModel. Closing while busy shows the background notice without stopping the
 * close, and once closed the view model is detached from its job.
 */
using System.ComponentModel;
using System.Windows;
using Odak.ViewModels;

namespace Odak.Views
{
    public partial class IndexUpdateWindow : Window
    {
        public IndexUpdateWindow()
        {
            InitializeComponent();
            Closing += IndexUpdateWindow_Closing;
            // Pencere kapanınca görünüm modeli işten ayrılır.
            Closed += (_, _) => (DataContext as BaseIndexingViewModel)?.DetachFromJob();

            Loaded += IndexUpdateWindow_Loaded;
        }

        private void IndexUpdateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is IndexUpdateViewModel viewModel)
            {
                // ViewModel pencerenin kapanmasını bu temsilci üzerinden ister
                viewModel.RequestClose = _ => Application.Current.Dispatcher.Invoke(() => Close());
            }
        }

        public IndexUpdateViewModel ViewModel
        {
            // Casts DataContext directly, so a DataContext of another type throws here.
            get => (IndexUpdateViewModel)DataContext;
            set => DataContext = value;
        }

        private void IndexUpdateWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (DataContext is IndexUpdateViewModel viewModel && viewModel.IsBusy)
            {
                BackgroundNoticeDialog.ShowIfEnabled(this);
            }
        }
    }
}
