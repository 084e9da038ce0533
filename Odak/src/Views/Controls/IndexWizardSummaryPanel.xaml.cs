/*
 * Code-behind for a user control that loads its XAML content and exposes one bindable property,
 * ProgressActions. The property can hold any object, such as buttons supplied by the host view.
 */
using System.Windows;
using System.Windows.Controls;

namespace Odak.Views.Controls;

public partial class IndexWizardSummaryPanel : UserControl
{
    /// <summary>
    /// Registered as a plain object with a null default, so any content or nothing can be bound to
    /// it.
    /// </summary>
    public static readonly DependencyProperty ProgressActionsProperty = DependencyProperty.Register(
        nameof(ProgressActions), typeof(object), typeof(IndexWizardSummaryPanel), new PropertyMetadata(null));

    public IndexWizardSummaryPanel()
    {
        InitializeComponent();
    }

    public object ProgressActions
    {
        get => GetValue(ProgressActionsProperty);
        set => SetValue(ProgressActionsProperty, value);
    }
}
