/*
 * Help window whose only code closes it when its close button is clicked.
 */
using System.Windows;

namespace Odak.Views
{
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
