using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Odak.UI;

/// <summary>
/// Puts a small round badge with a glyph before a button's content. The glyph (a Segoe MDL2
/// Assets character) and the badge colour are resource keys, looked up as resource references so
/// a theme switch restyles the badge.
/// </summary>
public static class ButtonIcon
{
    /// <summary>OK / Yes.</summary>
    public static void ApplyConfirm(Button button) => ApplyAction(button, "CheckGlyph", "BadgeGreenBrush");

    /// <summary>No.</summary>
    public static void ApplyDismiss(Button button) => ApplyAction(button, "CloseGlyph", "BadgeRedBrush");

    public static void ApplyAction(Button button, string glyphKey, string brushKey)
    {
        var glyph = new TextBlock
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 9,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        glyph.SetResourceReference(TextBlock.TextProperty, glyphKey);

        var badge = new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = glyph
        };
        badge.SetResourceReference(Border.BackgroundProperty, brushKey);

        // The old content is taken off the button first, so an element can move into the panel.
        var content = button.Content;
        button.Content = null;
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(badge);
        panel.Children.Add(new ContentPresenter { Content = content, VerticalAlignment = VerticalAlignment.Center });
        button.Content = panel;
        button.Padding = new Thickness(10, 4, 12, 4);
    }
}
