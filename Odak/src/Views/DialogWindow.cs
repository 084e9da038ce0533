using System.Windows;
using System.Windows.Controls;

namespace Odak.Views;

/// <summary>
/// Kod içinde kurulan küçük pencerelerin ortak çerçevesi: sabit boyut, yüksekliği içeriğe göre,
/// görev çubuğunda yok, sahibinin (yoksa ekranın) ortasında ve temanın arka planıyla.
/// </summary>
internal static class DialogWindow
{
    public static Window Create(Window? owner, string title, object content, double width)
    {
        Window win = new()
        {
            Title = title,
            Content = content,
            Width = width,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        // A hidden window cannot own a dialog, so the owner is only set when it is visible;
        // otherwise the window just centres on the screen.
        if (owner != null && owner.IsVisible)
        {
            win.Owner = owner;
        }
        win.SetResourceReference(Control.BackgroundProperty, "WindowBackgroundColor");
        return win;
    }
}
