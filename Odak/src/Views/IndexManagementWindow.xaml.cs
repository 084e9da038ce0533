/*
 * Code-behind for the index management window; after it closes, Cleanup runs on its
 * IndexManagementViewModel DataContext if there is one.
 */
using System.Windows;
using Odak.ViewModels;

namespace Odak.Views
{
    public partial class IndexManagementWindow : Window
    {
        public IndexManagementWindow()
        {
            InitializeComponent();
            // Pencere kapanınca görünüm modeli temizlenir.
            Closed += (_, _) => (DataContext as IndexManagementViewModel)?.Cleanup();
        }
    }
}
