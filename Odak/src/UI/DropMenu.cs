using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Odak.UI;

/// <summary>Drop-down menus of toolbar buttons: the button's own ContextMenu, opened under it.</summary>
public static class DropMenu
{
    /// <summary>Opens the button's ContextMenu below the button; nothing happens without one.</summary>
    public static void Open(Button button)
    {
        var menu = button.ContextMenu;
        if (menu == null) return;
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }
}
