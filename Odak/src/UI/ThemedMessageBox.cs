/*
 * Shows message boxes as themed WPF dialogs, with the same overloads as MessageBox.Show. Every
 * overload funnels into the six-argument Show. That method falls back to the native MessageBox
 * when no application is running, when the dispatcher is shutting down, or when building the
 * dialog throws. It also marshals calls onto the UI thread. ShowThemed picks an owner, builds the
 * window from theme resource keys and localized button labels, and runs it modally. Its result
 * variable starts at the close result, and a button click or Escape overwrites it.
 */
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MediaBrushes = System.Windows.Media.Brushes;
using Odak.Localization;

namespace Odak.UI;

public static class ThemedMessageBox
{
    public static MessageBoxResult Show(string text) => Show(null, text, string.Empty);
    public static MessageBoxResult Show(string text, string caption) => Show(null, text, caption);
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button) => Show(null, text, caption, button);
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) =>
        Show(null, text, caption, button, icon);
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) =>
        Show(null, text, caption, button, icon, defaultResult);

    public static MessageBoxResult Show(Window? owner, string text) => Show(owner, text, string.Empty);
    public static MessageBoxResult Show(Window? owner, string text, string caption) => Show(owner, text, caption, MessageBoxButton.OK);
    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button) => Show(owner, text, caption, button, MessageBoxImage.None);
    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon) =>
        Show(owner, text, caption, button, icon, MessageBoxResult.None);

    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
    {
        var app = Application.Current;
        // Without a live Application or dispatcher, a WPF window cannot be shown, so the native
        // box is used instead.
        if (app == null || app.Dispatcher.HasShutdownStarted)
        {
            return Native(owner, text, caption, button, icon, defaultResult);
        }

        if (!app.Dispatcher.CheckAccess())
        {
            // Invoke blocks the calling thread until the dialog closes on the UI thread, then
            // hands back its result.
            return app.Dispatcher.Invoke(() => Show(owner, text, caption, button, icon, defaultResult));
        }

        // Nulls are replaced with empty strings for the themed path only; the native fallback
        // receives the original arguments.
        try
        {
            return ShowThemed(owner, text ?? string.Empty, caption ?? string.Empty, button, icon, defaultResult);
        }
        catch
        {
            return Native(owner, text, caption, button, icon, defaultResult);
        }
    }

    private static MessageBoxResult Native(Window? owner, string? text, string? caption,
        MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) =>
        owner == null
            ? MessageBox.Show(text, caption, button, icon, defaultResult)
            : MessageBox.Show(owner, text, caption, button, icon, defaultResult);

    /// <summary>
    /// A dark theme is recognized only by a merged dictionary whose Source path contains
    /// "DarkTheme", compared case-insensitively. A theme dictionary without a Source counts as
    /// light.
    /// </summary>
    private static bool IsDarkTheme() =>
        Application.Current.Resources.MergedDictionaries.Any(d =>
            d.Source != null && d.Source.OriginalString.Contains("DarkTheme", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Order of preference: the given owner, the active window, MainWindow, then the last window in
    /// the application's list. A window counts only if it is loaded and visible. With none of
    /// these, the dialog is unowned.
    /// </summary>
    private static Window? ResolveOwner(Window? owner)
    {
        if (IsUsable(owner))
        {
            return owner;
        }

        var windows = Application.Current.Windows.OfType<Window>().ToList();
        return windows.FirstOrDefault(w => w.IsActive && IsUsable(w))
               ?? (IsUsable(Application.Current.MainWindow) ? Application.Current.MainWindow : null)
               ?? windows.LastOrDefault(IsUsable);
    }

    /// <summary>
    /// An owner must already be shown; assigning a window that was never shown as Owner throws in
    /// WPF.
    /// </summary>
    internal static bool IsUsable(Window? w) => w != null && w.IsLoaded && w.IsVisible;

    private static MessageBoxResult ShowThemed(Window? owner, string text, string caption,
        MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
    {
        owner = ResolveOwner(owner);
        // Closing through the title-bar button keeps this initial value, so it matches what Escape
        // returns.
        var result = CloseResult(button);

        // With no owner, the dialog appears in the taskbar and centers on the screen. Its width is
        // sized to content but clamped between 380 and 560.
        var window = new Window
        {
            Title = caption.Length > 0 ? caption : "Odak",
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner == null,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            MinWidth = 380,
            MaxWidth = 560,
            UseLayoutRounding = true,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13
        };
        if (owner != null)
        {
            window.Owner = owner;
        }
        // Resource references rather than copied brushes let the colors follow a theme swap while
        // the dialog is open.
        window.SetResourceReference(Control.BackgroundProperty, "WindowBackgroundColor");
        window.SetResourceReference(Control.ForegroundProperty, "TextColor");

        var dark = IsDarkTheme();
        // The dark flag is read once, before showing. The title bar can only be styled once the
        // window has a native handle, which SourceInitialized guarantees.
        window.SourceInitialized += (_, _) => TitleBarHelper.Apply(window, dark);

        // Column 0 is auto-sized for the badge and column 1 takes the rest for the message.
        // Without a badge, column 0 collapses to zero width.
        var root = new Grid { Margin = new Thickness(22, 20, 24, 20) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var badge = CreateBadge(icon);
        if (badge != null)
        {
            root.Children.Add(badge);
        }

        // A read-only, borderless TextBox lets users select and copy the text. MaxHeight with an
        // automatic scrollbar keeps long messages from stretching the dialog.
        var message = new TextBox
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = MediaBrushes.Transparent,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Cursor = System.Windows.Input.Cursors.Arrow,
            FontSize = 13
        };
        message.SetResourceReference(Control.ForegroundProperty, "TextColor");
        message.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextColor");
        Grid.SetColumn(message, 1);
        root.Children.Add(message);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        Button? defaultButton = null;
        // Each Click handler stores its own button's result before closing, so the dialog returns
        // whichever button was pressed.
        foreach (var (res, key) in ButtonsFor(button))
        {
            var b = new Button { Content = Loc.T(key), Margin = new Thickness(8, 0, 0, 0) };
            switch (res)
            {
                case MessageBoxResult.OK:
                case MessageBoxResult.Yes:
                    ButtonIcon.ApplyConfirm(b);
                    break;
                case MessageBoxResult.No:
                    ButtonIcon.ApplyDismiss(b);
                    break;
                default:
                    ButtonIcon.ApplyAction(b, "CloseGlyph", "BadgeGrayBrush");
                    break;
            }
            var captured = res;
            b.Click += (_, _) =>
            {
                result = captured;
                window.Close();
            };
            buttons.Children.Add(b);

            // The button matching defaultResult becomes the default. With None, the first button
            // does, for example OK in OKCancel. If defaultResult matches no button, such as Cancel
            // with YesNo, no button is default.
            if (res == defaultResult || (defaultButton == null && defaultResult == MessageBoxResult.None))
            {
                defaultButton = b;
            }
        }

        if (defaultButton != null)
        {
            defaultButton.IsDefault = true;
            // Focus is deferred to Loaded because the button is not yet in a live visual tree
            // here.
            defaultButton.Loaded += (_, _) => defaultButton.Focus();
        }

        var footer = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = buttons
        };
        footer.SetResourceReference(Border.BackgroundProperty, "ControlBackgroundColor");
        footer.SetResourceReference(Border.BorderBrushProperty, "BorderColor");

        // The footer is added first and docked to the bottom; LastChildFill makes the grid take
        // the remaining space.
        var outer = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(footer, Dock.Bottom);
        outer.Children.Add(footer);
        outer.Children.Add(root);
        window.Content = outer;

        // Escape returns the same value as closing the window: OK for OK, No for YesNo, and Cancel
        // otherwise. Ctrl+C without a selection copies the caption, a blank line and the text.
        // With a selection, the TextBox's own copy runs instead. Clipboard errors are ignored.
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                result = CloseResult(button);
                window.Close();
                e.Handled = true;
            }
            else if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0 &&
                     message.SelectionLength == 0)
            {
                try { Clipboard.SetText($"{caption}{Environment.NewLine}{Environment.NewLine}{text}"); } catch { }
                e.Handled = true;
            }
        };

        PlaySound(icon);
        // ShowDialog blocks until a button, Escape or the close button ends the dialog, and only
        // then is result read.
        window.ShowDialog();
        return result;
    }

    /// <summary>
    /// The mapping is OK to OK, YesNo to No, and every other button set to Cancel.
    /// </summary>
    private static MessageBoxResult CloseResult(MessageBoxButton button) => button switch
    {
        MessageBoxButton.OK => MessageBoxResult.OK,
        MessageBoxButton.YesNo => MessageBoxResult.No,
        _ => MessageBoxResult.Cancel
    };

    /// <summary>
    /// Labels are localization keys resolved through Loc.T. MessageBoxButton.OK and any unlisted
    /// value get a single OK button.
    /// </summary>
    private static IEnumerable<(MessageBoxResult Result, string LocKey)> ButtonsFor(MessageBoxButton button)
    {
        switch (button)
        {
            case MessageBoxButton.OKCancel:
                yield return (MessageBoxResult.OK, "Common_OK");
                yield return (MessageBoxResult.Cancel, "Common_Cancel");
                break;
            case MessageBoxButton.YesNo:
                yield return (MessageBoxResult.Yes, "Common_Yes");
                yield return (MessageBoxResult.No, "Common_No");
                break;
            case MessageBoxButton.YesNoCancel:
                yield return (MessageBoxResult.Yes, "Common_Yes");
                yield return (MessageBoxResult.No, "Common_No");
                yield return (MessageBoxResult.Cancel, "Common_Cancel");
                break;
            default:
                yield return (MessageBoxResult.OK, "Common_OK");
                break;
        }
    }

    private static FrameworkElement? CreateBadge(MessageBoxImage icon)
    {
        // Each icon gives a gradient start color, an end color and a glyph code point in the Segoe
        // MDL2 Assets font. Aliases such as Hand, Stop or Asterisk share enum values with the
        // listed members, so they match too.
        var spec = icon switch
        {
            MessageBoxImage.Error => ("#FF6B6B", "#D12C2C", "\uE711"),
            MessageBoxImage.Warning => ("#FFB547", "#E07B00", "\uE7BA"),
            MessageBoxImage.Question => ("#7C8BFF", "#3A44D6", "\uE9CE"),
            MessageBoxImage.Information => ("#3D9BFF", "#0B4FD6", "\uE946"),
            _ => (null, null, null)
        };
        if (spec.Item1 == null)
        {
            return null;
        }

        var (from, to, glyph) = spec;
        var grad = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(from!)!,
            (Color)ColorConverter.ConvertFromString(to!)!, 45);
        // The frozen brush is read-only and needs no change tracking.
        grad.Freeze();

        return new Border
        {
            Width = 40, Height = 40,
            CornerRadius = new CornerRadius(11),
            Background = grad,
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 18,
                Foreground = MediaBrushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    /// <summary>
    /// Each icon plays its matching system sound, and None plays nothing. Failures are swallowed so
    /// a sound problem never stops the dialog.
    /// </summary>
    private static void PlaySound(MessageBoxImage icon)
    {
        try
        {
            switch (icon)
            {
                case MessageBoxImage.Error: SystemSounds.Hand.Play(); break;
                case MessageBoxImage.Warning: SystemSounds.Exclamation.Play(); break;
                case MessageBoxImage.Question: SystemSounds.Question.Play(); break;
                case MessageBoxImage.Information: SystemSounds.Asterisk.Play(); break;
            }
        }
        catch { }
    }
}
