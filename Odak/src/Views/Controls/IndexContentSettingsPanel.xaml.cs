/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Odak.Views.Controls;

public partial class IndexContentSettingsPanel : UserControl
{
    public IndexContentSettingsPanel()
    {
        InitializeComponent();
    }
}
