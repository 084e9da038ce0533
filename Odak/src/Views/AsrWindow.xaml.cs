using Microsoft.Extensions.DependencyInjection;
using Odak.Localization;
using Odak.UI;
using Odak.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Odak.Views
{
    /// <summary>
    /// Konuşmadan metne penceresi. Metin düzenleyici bir RichTextBox'tır: görünüm modeli
    /// Editor*Requested olaylarıyla metni değiştirir, ekler ve dikte sırasında geçici metni
    /// gösterir; kullanıcının düzenlemeleri <see cref="AsrViewModel.OnEditorTextChanged"/> ile
    /// geri bildirilir. Geçici (interim) metin ayrı, gri bir Run'dır ve bildirilen metne girmez.
    /// </summary>
    public partial class AsrWindow : Window
    {
        /// <summary>Held down, this key dictates; released, it stops.</summary>
        private const Key PushToTalkKey = Key.F9;

        private Run _interimRun;

        public AsrWindow()
        {
            InitializeComponent();
            if (App.ServiceProvider != null)
            {
                try
                {
                    DataContext = App.ServiceProvider.GetRequiredService<AsrViewModel>();
                }
                catch (Exception ex) { ThemedMessageBox.Show(Loc.F("Common_ViewModelLoadFailed", ex.Message), Loc.T("Common_CriticalError"), MessageBoxButton.OK, MessageBoxImage.Error); }
            }
            else ThemedMessageBox.Show(Loc.T("Common_ServicesStartupFailed"), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Information);
            Odak.Configuration.WindowLayoutStore.Restore(this, "AsrWindow", LayoutSplits());

            // Undone in AsrWindow_Closed; both lists must be kept in step.
            if (DataContext is AsrViewModel vm)
            {
                vm.EditorReplaceRequested += ReplaceText;
                vm.EditorAppendRequested += AppendText;
                vm.EditorInterimRequested += ShowInterim;
                vm.EditorCommitRequested += CommitInterim;
                vm.PropertyChanged += Vm_PropertyChanged;
            }
            Loaded += (_, _) => Vm?.PrimeEngineInBackground();
            Closed += AsrWindow_Closed;
        }

        private AsrViewModel Vm => DataContext as AsrViewModel;

        private Odak.Configuration.WindowLayoutStore.Split[] LayoutSplits() => new[]
        {
            new Odak.Configuration.WindowLayoutStore.Split("columns", LeftColumn, RightColumn),
        };

        // --- Düzenleyici ---

        private static Paragraph Line(string text)
        {
            var paragraph = new Paragraph(new Run(text));
            // File header lines ("■ name") stand out the way the Word export sets them.
            if (AsrViewModel.IsFileHeaderLine(text)) paragraph.FontWeight = FontWeights.Bold;
            return paragraph;
        }

        private static string[] Lines(string text) =>
            (text ?? string.Empty).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

        private void ReplaceText(string text)
        {
            _interimRun = null;
            Editor.Document.Blocks.Clear();
            foreach (var line in Lines(text)) Editor.Document.Blocks.Add(Line(line));
        }

        /// <summary>
        /// Appends below what is there. A trailing line break ends the text rather than opening an
        /// empty line, and an empty document's single blank paragraph is filled instead of kept.
        /// </summary>
        private void AppendText(string text)
        {
            var lines = Lines(text).ToList();
            if (lines.Count > 1 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
            var blocks = Editor.Document.Blocks;
            if (blocks.Count == 1 && blocks.FirstBlock is Paragraph only && only.Inlines.Count == 0) blocks.Clear();
            foreach (var line in lines) blocks.Add(Line(line));
            Editor.ScrollToEnd();
        }

        /// <summary>Shows dictation's running guess at the caret, grey and italic, in place of the previous one.</summary>
        private void ShowInterim(string text)
        {
            if (_interimRun == null || _interimRun.Parent == null)
            {
                _interimRun = new Run(string.Empty, Editor.CaretPosition.GetInsertionPosition(LogicalDirection.Forward)) { FontStyle = FontStyles.Italic };
                _interimRun.SetResourceReference(TextElement.ForegroundProperty, "GrayTextColor");
            }
            _interimRun.Text = " " + text;
        }

        /// <summary>
        /// Replaces the interim text with the final one, in normal type where the interim stood (at
        /// the caret when there was none). An empty text only removes the interim.
        /// </summary>
        private void CommitInterim(string text)
        {
            TextPointer at = Editor.CaretPosition;
            if (_interimRun != null && _interimRun.Parent is Paragraph paragraph)
            {
                at = _interimRun.ElementStart;
                paragraph.Inlines.Remove(_interimRun);
            }
            _interimRun = null;
            if (string.IsNullOrEmpty(text)) return;
            var inserted = new Run(text, at.GetInsertionPosition(LogicalDirection.Forward));
            var previous = new TextRange(Editor.Document.ContentStart, inserted.ElementStart).Text;
            if (previous.Length > 0 && !char.IsWhiteSpace(previous[^1])) inserted.Text = " " + text;
            Editor.CaretPosition = inserted.ElementEnd;
        }

        /// <summary>The document's text without the interim run, paragraphs joined by line breaks.</summary>
        private string EditorText()
        {
            var lines = Editor.Document.Blocks.Select(block =>
            {
                if (block is not Paragraph paragraph) return new TextRange(block.ContentStart, block.ContentEnd).Text;
                return string.Concat(paragraph.Inlines.Select(inline => inline == _interimRun ? string.Empty
                    : inline is LineBreak ? Environment.NewLine
                    : new TextRange(inline.ContentStart, inline.ContentEnd).Text));
            });
            return string.Join(Environment.NewLine, lines);
        }

        private void Editor_TextChanged(object sender, TextChangedEventArgs e)
        {
            Vm?.OnEditorTextChanged(EditorText());
        }

        // --- Ortam önizlemesi ---

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(AsrViewModel.IsMediaActive) || Vm == null) return;
            if (Vm.IsMediaActive && Vm.SelectedMediaItem != null)
            {
                Player.Source = new Uri(Vm.SelectedMediaItem.FilePath);
                Player.Play();
            }
            else
            {
                Player.Stop();
                Player.Source = null;
            }
        }

        // --- Klavye, bırakma, menüler ---

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != PushToTalkKey) return;
            e.Handled = true;
            // Key repeat while held must not start dictation again.
            if (!e.IsRepeat) Vm?.BeginPushToTalk();
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != PushToTalkKey) return;
            e.Handled = true;
            Vm?.EndPushToTalk();
        }

        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            bool allow = Vm != null && !Vm.IsProcessing;
            e.Effects = allow ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_PreviewDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // Handled before the busy check, so a drop refused during processing does not reach
            // the editor as text.
            e.Handled = true;
            if (Vm == null || Vm.IsProcessing) return;
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
                _ = Vm.LoadDroppedFilesAsync(paths);
        }

        private void DropButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b) DropMenu.Open(b);
        }

        private void AsrWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                Odak.Configuration.WindowLayoutStore.Save(this, "AsrWindow", LayoutSplits());
            }
            catch { }

            Player.Stop();
            if (DataContext is AsrViewModel vm)
            {
                vm.EditorReplaceRequested -= ReplaceText;
                vm.EditorAppendRequested -= AppendText;
                vm.EditorInterimRequested -= ShowInterim;
                vm.EditorCommitRequested -= CommitInterim;
                vm.PropertyChanged -= Vm_PropertyChanged;
                vm.Cleanup();
            }
        }
    }
}
