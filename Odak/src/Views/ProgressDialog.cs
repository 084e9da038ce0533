using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Odak.Localization;

namespace Odak.Views;

/// <summary>
/// Uzun bir işlem sürerken sahibinin üstünde duran, iptal edilebilir ilerleme penceresi.
/// İçeriği verilen nesnenin <c>StatusMessage</c>, <c>ProgressValue</c>, <c>ProgressPercentage</c>
/// ve <c>RemainingTime</c> özelliklerine bağlanır. İptal düğmesi ya da pencerenin kapatılması
/// verilen iptal eylemini çağırır; <see cref="Close"/> işlem bitince pencereyi kapatır.
/// </summary>
public sealed class ProgressDialog
{
    private readonly Window _window;
    private readonly Action _cancel;
    private bool _closing;

    public ProgressDialog(Window? owner, string title, object dataContext, Action cancel)
    {
        _cancel = cancel;

        TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        status.SetBinding(TextBlock.TextProperty, new Binding("StatusMessage"));
        status.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");

        ProgressBar bar = new() { Height = 16, Minimum = 0, Maximum = 100 };
        bar.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new Binding("ProgressValue") { Mode = BindingMode.OneWay });

        TextBlock percentage = new() { Margin = new Thickness(0, 6, 0, 0) };
        percentage.SetBinding(TextBlock.TextProperty, new Binding("ProgressPercentage"));
        percentage.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        TextBlock remaining = new() { Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        remaining.SetBinding(TextBlock.TextProperty, new Binding("RemainingTime"));
        remaining.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        Grid figures = new();
        figures.Children.Add(percentage);
        figures.Children.Add(remaining);

        Button cancelButton = new()
        {
            Content = Loc.T("Common_Cancel"),
            IsCancel = true,
            MinWidth = 80,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        cancelButton.Click += (_, _) =>
        {
            cancelButton.IsEnabled = false;
            _cancel?.Invoke();
        };

        StackPanel contentPanel = new() { Margin = new Thickness(20) };
        contentPanel.Children.Add(status);
        contentPanel.Children.Add(bar);
        contentPanel.Children.Add(figures);
        contentPanel.Children.Add(cancelButton);

        _window = DialogWindow.Create(owner, title, contentPanel, 440);
        _window.DataContext = dataContext;
        // Closing by the title bar while the work runs counts as cancel; the window stays until
        // the caller closes it when the work has stopped.
        _window.Closing += (_, e) =>
        {
            if (_closing) return;
            e.Cancel = true;
            cancelButton.IsEnabled = false;
            _cancel?.Invoke();
        };
    }

    /// <summary>Shows the window without blocking; the caller goes on with the work.</summary>
    public void Show()
    {
        // Disabling the owner makes the dialog modal in effect while the caller awaits its work.
        if (_window.Owner != null) _window.Owner.IsEnabled = false;
        _window.Show();
    }

    public void Close()
    {
        _closing = true;
        if (_window.Owner != null) _window.Owner.IsEnabled = true;
        _window.Close();
    }
}
