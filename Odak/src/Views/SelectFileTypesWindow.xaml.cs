using System.Windows;

namespace Odak.Views;

/// <summary>
/// Dosya türü seçimi; veri modeli <see cref="ViewModels.SelectFileTypesViewModel"/>. Yalnız
/// "Tamam" true döndürür, iptal seçimi değiştirmez.
/// </summary>
public partial class SelectFileTypesWindow : Window
{
    public SelectFileTypesWindow()
    {
        InitializeComponent();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
