/*
 * Builds a fixed-width modal form in code: a wrapped hint, a stack of labelled fields added by
 * AddCombo, and OK and Cancel buttons, all placed in a window made by DialogWindow.Create. Fields
 * must be added before Show, which blocks until the window closes and returns true only when OK
 * has set DialogResult; Cancel or the title bar gives false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Odak.Localization;

namespace Odak.Views;

/// <summary>
/// Küçük bir seçenek penceresi: başlık, açıklama ve eklenen alanlar; Tamam ile
/// <see cref="Show"/> <c>true</c> döner. Alanların değerleri çağıran tarafından,
/// döndürülen denetimlerden okunur.
/// </summary>
public sealed class FormDialog
{
    private readonly Window _window;
    /// <summary>
    /// Fields are appended in call order between the hint and the buttons, and the bottom margin
    /// keeps the last one clear of the buttons.
    /// </summary>
    private readonly StackPanel _fields = new() { Margin = new Thickness(0, 0, 0, 14) };

    public FormDialog(Window? owner, string title, string hint)
    {
        TextBlock hintText = new()
        {
            Text = hint,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        };
        hintText.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");

        // IsDefault lets Enter press OK, and IsCancel on the other button lets Escape close the
        // window with a false result.
        Button okButton = new() { Content = Loc.T("Common_OK"), IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        Button cancelButton = new() { Content = Loc.T("Common_Cancel"), IsCancel = true, MinWidth = 80 };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);

        StackPanel contentPanel = new() { Margin = new Thickness(20) };
        contentPanel.Children.Add(hintText);
        contentPanel.Children.Add(_fields);
        contentPanel.Children.Add(buttons);

        _window = DialogWindow.Create(owner, title, contentPanel, 420);
        // Setting DialogResult on a window opened with ShowDialog also closes it, so OK needs no
        // explicit Close.
        okButton.Click += (_, _) => _window.DialogResult = true;
    }

    /// <summary>
    /// Adds a labelled choice. The returned box's <see cref="System.Windows.Controls.Primitives.Selector.SelectedValue"/>
    /// is the chosen item's value.
    /// </summary>
    public ComboBox AddCombo<T>(string label, (T Value, string Text)[] items, T selected)
    {
        TextBlock labelText = new() { Text = label, Margin = new Thickness(0, 0, 0, 4) };
        labelText.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        // Each item becomes a pair with the value as Key and the text as Value, so the box shows
        // the text while SelectedValue yields the value; the selected argument is matched against
        // the Keys.
        ComboBox combo = new()
        {
            ItemsSource = items.Select(i => new KeyValuePair<T, string>(i.Value, i.Text)).ToList(),
            DisplayMemberPath = "Value",
            SelectedValuePath = "Key",
            SelectedValue = selected,
            Margin = new Thickness(0, 0, 0, 8),
        };
        _fields.Children.Add(labelText);
        _fields.Children.Add(combo);
        return combo;
    }

    public bool Show() => _window.ShowDialog() == true;
}
