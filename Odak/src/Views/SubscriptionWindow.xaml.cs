/*
 * Shows the license state and lets the user enter and activate a license key.
 * SubscriptionViewModel reads the current license state once, when it is constructed, and the
 * window binds to it. The key is typed into four four-character boxes. Text that is pasted or
 * typed in them is filtered, split across the boxes and moved between them by the window's
 * handlers. Activate_Click joins the boxes, calls LicenseKeyService.ActivateAsync and, on success,
 * rebuilds the view model and tries to restart the application.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Odak.ViewModels;
using Odak.UI;
using Odak.Localization;
using Odak.License;

namespace Odak.Views
{
    /// <summary>
    /// Snapshot of the license state taken at construction. It is replaced, not updated, after a
    /// successful activation.
    /// </summary>
    public class SubscriptionViewModel
    {
        public bool IsLicensed { get; }
        public string Edition { get; }
        public string MaskedKey { get; }

        public SubscriptionViewModel()
        {
            // Any state other than trial mode counts as licensed.
            IsLicensed = !App.CurrentLimits.IsTrialMode;
            var edition = LicenseKeyService.ActiveEdition;
            // Only the edition strings "pro" and "standart" get a localized label. Any other
            // value, including null, shows "-".
            Edition = edition == "pro" ? Loc.T("Subscription_EditionPro")
                : edition == "standart" ? Loc.T("Subscription_EditionStandard") : "-";
            var key = LicenseKeyService.ActiveKey;
            // "-" is shown when no key is active. Otherwise the key is passed through
            // LicenseKeyService.Mask before display.
            MaskedKey = key != null ? LicenseKeyService.Mask(key) : "-";
        }
    }

    /// <summary>
    /// Subscription management window: shows the current license, trial status and an offer to activate your own license key.
    /// </summary>
    public partial class SubscriptionWindow : Window
    {
        private readonly TextBox[] _boxes;
        /// <summary>
        /// Set while Distribute writes into the boxes, so that KeyBox_TextChanged does not move
        /// focus in the middle of a paste.
        /// </summary>
        private bool _distributing;

        public SubscriptionWindow()
        {
            InitializeComponent();
            DataContext = new SubscriptionViewModel();
            _boxes = new[] { Key1, Key2, Key3, Key4 };
            foreach (var box in _boxes)
            {
                box.TextChanged += KeyBox_TextChanged;
                box.PreviewKeyDown += KeyBox_PreviewKeyDown;
                box.PreviewTextInput += KeyBox_PreviewTextInput;
                DataObject.AddPastingHandler(box, KeyBox_Pasting);
            }

            // The first box is focused only when the app is not licensed, since only then is a key
            // expected.
            Loaded += (_, _) =>
            {
                if (DataContext is SubscriptionViewModel vm && !vm.IsLicensed)
                    Key1.Focus();
            };
        }

        /// <summary>Only alphanumeric characters are typed (suppresses the system's beep).</summary>
        private void KeyBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
            => e.Handled = !e.Text.All(char.IsLetterOrDigit);

        /// <summary>Pasted text is stripped of its separators and distributed into the boxes.</summary>
        private void KeyBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text pastes fall through to the default handling.
            if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText)) return;
            var norm = LicenseKeyService.Normalize(e.DataObject.GetData(DataFormats.UnicodeText) as string);
            // The default paste is cancelled so the box never receives the raw text with its
            // separators.
            e.CancelCommand();
            Distribute(norm, Array.IndexOf(_boxes, (TextBox)sender));
        }

        /// <summary>
        /// Fills the boxes from startBox onward in four-character chunks and clears any box past
        /// the end of the text. For example, pasting "AB" into Key2 sets Key2 to "AB", empties Key3
        /// and Key4, and leaves the caret in Key2 at position 2.
        /// </summary>
        private void Distribute(string norm, int startBox)
        {
            // If the key is longer than one box, it is treated as a whole key, so a 16-character
            // paste into Key3 fills Key1 through Key4.
            if (norm.Length > 4) startBox = 0; // a full key pasted into any box, e.g. Key1
            _distributing = true;
            for (var b = startBox; b < _boxes.Length; b++)
            {
                var offset = (b - startBox) * 4;
                _boxes[b].Text = offset < norm.Length
                    ? norm.Substring(offset, Math.Min(4, norm.Length - offset)) : "";
            }
            _distributing = false;
            HideMessage();
            // Focus goes to the box after the last full chunk, capped at the last box. Pasting
            // "ABCD" into Key2 gives 1 + 4/4 = 2, which is Key3.
            var focus = Math.Min(_boxes.Length - 1, startBox + norm.Length / 4);
            // When the text reaches the end of the fourth box, for example 16 characters from box
            // 0, the key is complete and the activate button takes focus instead.
            if (startBox + norm.Length >= _boxes.Length * 4 && norm.Length > 0)
                ActivateButton.Focus();
            else
            {
                _boxes[focus].Focus();
                _boxes[focus].CaretIndex = _boxes[focus].Text.Length;
            }
        }

        private void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_distributing) return; // Distribute handles focus and the message itself
            HideMessage();
            if (sender is not TextBox box) return;
            var idx = Array.IndexOf(_boxes, box);
            // The cursor moves to the next box only when this box is full and the caret is at its
            // end. SelectAll makes the next keystroke replace that box's existing text.
            if (box.Text.Length == 4 && box.CaretIndex == 4 && idx < _boxes.Length - 1)
            {
                _boxes[idx + 1].Focus();
                _boxes[idx + 1].SelectAll();
            }
        }

        private void KeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox box) return;
            var idx = Array.IndexOf(_boxes, box);
            // Backspace on an empty box jumps to the previous one
            if (e.Key == Key.Back && box.Text.Length == 0 && idx > 0)
            {
                _boxes[idx - 1].Focus();
                _boxes[idx - 1].CaretIndex = _boxes[idx - 1].Text.Length;
                e.Handled = true;
                return;
            }
            // Pressing Enter while typing triggers activation directly
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Activate_Click(ActivateButton, new RoutedEventArgs());
            }
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Ignores a second call while an activation is running, for example Enter pressed
            // again during the await.
            if (!ActivateButton.IsEnabled) return;
            var key = string.Concat(_boxes.Select(b => b.Text));
            // Requires 16 characters after normalization, which is four full boxes.
            if (LicenseKeyService.Normalize(key).Length < 16)
            {
                ShowMessage(Loc.T("Subscription_EnterKeyMessage"), true);
                return;
            }

            // The button stays disabled until ActivateAsync returns.
            ActivateButton.IsEnabled = false;
            ShowMessage(Loc.T("Subscription_Activating"), false);
            var (ok, message) = await LicenseKeyService.ActivateAsync(key);
            if (ok)
            {
                HideMessage();
                DataContext = new SubscriptionViewModel(); // refresh the masked key, edition and cached state
                ThemedMessageBox.Show(this, Loc.T("License_RestartingForActivation"), Loc.T("Subscription_BrandTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // If the restart starts, the method returns with the button still disabled. The
                // success box below is only shown when the restart did not happen.
                if (App.RestartApplication())
                    return;
                ThemedMessageBox.Show(this, Loc.T("Subscription_ActivationSuccess"),
                    Loc.T("Subscription_BrandTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else ShowMessage(message, true);
            // Reached after a failure or after a restart that did not happen, so another attempt
            // can be made.
            ActivateButton.IsEnabled = true;
        }

        private void ShowMessage(string text, bool isError)
        {
            ActivateMessage.Text = text;
            // Errors use a fixed red. Other messages use the GrayTextColor resource, which
            // FindResource must be able to resolve.
            ActivateMessage.Foreground = isError
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(201, 90, 78)) // red
                : (System.Windows.Media.Brush)FindResource("GrayTextColor");
            ActivateMessage.Visibility = Visibility.Visible;
        }

        /// <summary>Clears the message while typing, when full-key eligibility may change.</summary>
        private void HideMessage()
        {
            // The null check lets this run even when the named message element is not present.
            if (ActivateMessage != null) ActivateMessage.Visibility = Visibility.Collapsed;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
