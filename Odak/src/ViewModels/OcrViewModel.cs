/*
 * Runs the OCR window. Dropped paths are expanded to supported files, and each file is rendered
 * into page items appended to Pages. Each new page is then recognised in turn by OcrService, and
 * the results, kept per page item in _results, go to the editor through
 * EditorPagesReplaceRequested. Saving and exporting read the editor's pages back through
 * EditorPagesProvider, which the window must set before those commands are enabled, and write them
 * to a path picked in a save dialog. IsProcessing and a cancellation source allow one recognition
 * run at a time, and Cleanup cancels that run and detaches the status handler from the service.
 */
using Microsoft.Win32;
using Odak.Common;
using Odak.Indexing.Extraction;
using Odak.Localization;
using Odak.Models;
using Odak.Ocr;
using Odak.Ocr.Editor;
using Odak.Ocr.Layout;
using Odak.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Odak.ViewModels
{
    /// <summary>
    /// The OCR window: dropped images and PDFs become the page list, each page is recognised with
    /// its layout by <see cref="OcrService"/>, the results go to the editor, and the editor's pages
    /// are saved as a searchable PDF or exported as DOCX or text PDF.
    /// </summary>
    public class OcrViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Lower bound for ThumbnailWidth, which both zoom commands go through.
        /// </summary>
        private const double MinThumbnailWidth = 80;
        /// <summary>
        /// Upper bound: from the starting 180, six zoom-in steps of 1.25 give about 686, which is
        /// clamped to 600.
        /// </summary>
        private const double MaxThumbnailWidth = 600;

        /// <summary>
        /// Case-insensitive, so ".PDF" and ".pdf" both pass the filter given to
        /// DropFileHelper.Expand.
        /// </summary>
        private static readonly HashSet<string> OcrDropExtensions =
            new(FileTypeHelper.OcrSupportedExtensions, StringComparer.OrdinalIgnoreCase);

        private readonly OcrService _ocrService;
        private readonly OcrSettings _settings = OcrSettings.CreateDefaultForOcr();
        /// <summary>
        /// Pages whose recognition failed get no entry and so are left out of what the editor
        /// receives. Entries stay across drops, so each drop sends every earlier successful page
        /// again along with the new ones.
        /// </summary>
        private readonly Dictionary<OcrPageItemViewModel, OcrEditorPage> _results = new();
        /// <summary>
        /// Held in a field so Cleanup can unsubscribe the same delegate instance; a fresh lambda
        /// would not match it.
        /// </summary>
        private readonly Action<string> _statusHandler;
        /// <summary>
        /// Set only while LoadDroppedFilesAsync runs; Cleanup cancels the run through it.
        /// </summary>
        private CancellationTokenSource? _cts;
        private bool _isProcessing;
        private string _statusMessage = string.Empty;
        /// <summary>The last page or file failure of the running recognition, which ends it instead of "Done".</summary>
        private string? _failure;
        private string _resultSearchText = string.Empty;
        private string _editorText = string.Empty;
        private double _thumbnailWidth = 180;
        private PageSetup _pageSetup = PageSetup.Default;

        /// <summary>Raised with the recognised pages the editor is to show instead of its own.</summary>
        public event Action<IReadOnlyList<OcrEditorPage>>? EditorPagesReplaceRequested;

        /// <summary>Raised when the page setup changes, so the editor applies it.</summary>
        public event Action<PageSetup>? PageSetupChanged;

        /// <summary>Set by the window: the editor's pages with their editors, for saving and exporting.</summary>
        public Func<IReadOnlyList<(DocPage Page, RichTextBox Editor)>>? EditorPagesProvider { get; set; }

        /// <summary>The source pages, in order.</summary>
        public ObservableCollection<OcrPageItemViewModel> Pages { get; } = new();

        public ICommand ZoomInCommand { get; }
        public ICommand ZoomOutCommand { get; }
        /// <summary>Saves the editor's pages as a searchable PDF; the parameter is the <see cref="PdfQuality"/>.</summary>
        public ICommand SavePdfCommand { get; }
        public ICommand ExportDocxCommand { get; }
        public ICommand ExportTextPdfCommand { get; }

        public OcrViewModel(OcrService ocrService)
        {
            _ocrService = ocrService;
            // The service reports from worker threads; the status is set on the UI thread.
            _statusHandler = msg => Application.Current?.Dispatcher.InvokeAsync(() => StatusMessage = msg);
            _ocrService.StatusReported += _statusHandler;
            ZoomInCommand = new RelayCommand(_ => ThumbnailWidth *= 1.25);
            ZoomOutCommand = new RelayCommand(_ => ThumbnailWidth /= 1.25);
            // Any parameter that is not a PdfQuality, null included, falls back to Medium.
            SavePdfCommand = new RelayCommand(p => SavePdf(p is PdfQuality q ? q : PdfQuality.Medium), _ => CanSave);
            ExportDocxCommand = new RelayCommand(_ => ExportDocx(), _ => CanSave);
            ExportTextPdfCommand = new RelayCommand(_ => ExportTextPdf(), _ => CanSave);
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            // InvalidateRequerySuggested makes WPF re-check CanSave, so the save and export
            // buttons disable while recognition runs and enable again afterwards.
            private set { _isProcessing = value; OnPropertyChanged(); CommandManager.InvalidateRequerySuggested(); }
        }

        private bool CanSave => !IsProcessing && EditorPagesProvider != null;

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        /// <summary>The text searched for in the editor's pages.</summary>
        public string ResultSearchText
        {
            get => _resultSearchText;
            set
            {
                value ??= string.Empty;
                if (_resultSearchText == value) return;
                _resultSearchText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Width of the page thumbnails in the list (Ctrl+wheel zooms it).</summary>
        public double ThumbnailWidth
        {
            get => _thumbnailWidth;
            // Values outside 80–600 are stored clamped, and the change is raised even when the
            // clamped value is unchanged.
            set { _thumbnailWidth = Math.Clamp(value, MinThumbnailWidth, MaxThumbnailWidth); OnPropertyChanged(); }
        }

        /// <summary>Paper, orientation and margins of every page; the page list follows it and the
        /// editor through <see cref="PageSetupChanged"/>.</summary>
        public PageSetup PageSetup
        {
            get => _pageSetup;
            set
            {
                value ??= PageSetup.Default;
                // Setting the same setup again does not reassign every page or raise
                // PageSetupChanged a second time.
                if (_pageSetup.Equals(value)) return;
                _pageSetup = value;
                // Existing page items take the new setup here; pages added later take it in
                // AddPage.
                foreach (var page in Pages) page.Setup = value;
                OnPropertyChanged();
                PageSetupChanged?.Invoke(value);
            }
        }

        public static string OrientationName(PageOrientationMode mode) => mode switch
        {
            PageOrientationMode.Portrait => Loc.T("Ocr_OrientationPortrait"),
            PageOrientationMode.Landscape => Loc.T("Ocr_OrientationLandscape"),
            _ => Loc.T("Ocr_OrientationAuto")
        };

        public static string MarginName(MarginPreset preset) => preset switch
        {
            MarginPreset.Narrow => Loc.T("Ocr_MarginNarrow"),
            MarginPreset.Normal => Loc.T("Ocr_MarginNormal"),
            MarginPreset.Wide => Loc.T("Ocr_MarginWide"),
            _ => Loc.T("Ocr_MarginAuto")
        };

        /// <summary>The editor's text, kept for the text PDF export.</summary>
        public void OnEditorTextChanged(string text) => _editorText = text ?? string.Empty;

        /// <summary>Adds the dropped files' pages to the list, recognises them and hands every page
        /// recognised so far to the editor.</summary>
        public async Task LoadDroppedFilesAsync(string[] paths)
        {
            // A drop during a running recognition is ignored, not queued.
            if (IsProcessing) return;
            // Expanding the dropped paths into supported files runs on a worker thread, keeping
            // the UI responsive.
            var files = await Task.Run(() => DropFileHelper.Expand(paths, OcrDropExtensions));
            if (files.Count == 0)
            {
                StatusMessage = Loc.T("Common_DropNoSupportedFiles");
                return;
            }
            // A file already in the list is not added a second time.
            var known = new HashSet<string>(Pages.Select(p => p.SourceFilePath), StringComparer.OrdinalIgnoreCase);
            // known.Add returns false for a path already present, so this drops files already in
            // the list and also repeats within the same drop, compared case-insensitively.
            files = files.Where(known.Add).ToList();
            if (files.Count == 0) return;

            IsProcessing = true;
            // Reset for each run so a failure from an earlier run does not replace "Done".
            _failure = null;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            try
            {
                var added = new List<OcrPageItemViewModel>();
                // Files are loaded one after another; cancellation is checked only between files.
                foreach (var file in files)
                {
                    token.ThrowIfCancellationRequested();
                    added.AddRange(await LoadPagesAsync(file));
                }

                // Pages are recognised one at a time in list order; i + 1 and added.Count give
                // 1-based progress, e.g. 2 of 5.
                for (int i = 0; i < added.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    StatusMessage = Loc.F("OcrSvc_PageProgressFormat", i + 1, added.Count);
                    var item = added[i];
                    try
                    {
                        // Cancellation is rethrown to end the whole run; any other error is
                        // logged, kept in _failure, and the loop moves on to the next page.
                        _results[item] = await RecognizeAsync(item, token);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "OCR: sayfa tanınamadı ({File} s.{Page})", item.SourceFileName, item.PageIndexInFile + 1);
                        StatusMessage = _failure = Loc.F("Ocr_PageFailedFormat", item.PageNumber, ex.Message);
                    }
                }

                // Follows the order of Pages, not the order of recognition, and copies each result
                // with the item's PageNumber through a with-expression.
                EditorPagesReplaceRequested?.Invoke(Pages
                    .Where(_results.ContainsKey)
                    .Select(p => _results[p] with { PageNumber = p.PageNumber })
                    .ToList());
                // If any page or file failed, the last failure message stays as the final status
                // instead of "Done".
                StatusMessage = _failure ?? Loc.T("Common_Done");
            }
            catch (OperationCanceledException)
            {
                StatusMessage = Loc.T("Common_OperationCanceled");
            }
            finally
            {
                // Disposed and cleared here so Cleanup after the run finds null and has nothing to
                // cancel.
                _cts?.Dispose();
                _cts = null;
                IsProcessing = false;
            }
        }

        /// <summary>Renders a file's pages into the list: every page of a PDF or TIFF, or the image itself.</summary>
        private async Task<List<OcrPageItemViewModel>> LoadPagesAsync(string path)
        {
            var added = new List<OcrPageItemViewModel>();
            // Lowercased so the ".pdf" and ".tif" checks below do not depend on the file's casing.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string name = Path.GetFileName(path);
            int dpi = _settings.PdfRenderDpi;
            try
            {
                if (ext == ".pdf")
                {
                    // A null document means the PDF could not be opened; the failure is reported
                    // and no pages are added.
                    var pdf = await FileProcessor.LoadPdfDocumentAsync(path);
                    if (pdf == null)
                    {
                        StatusMessage = _failure = Loc.F("Ocr_LoadFailedFormat", name);
                        return added;
                    }
                    try
                    {
                        // Pages whose render returns null are skipped. A PNG that does not decode
                        // throws, the outer catch reports it, and pages added before it are still
                        // returned.
                        for (int i = 0; i < (int)pdf.PageCount; i++)
                        {
                            var png = await FileProcessor.RenderPdfPageToPngAsync(pdf, i, dpi);
                            if (png != null) added.Add(AddPage(OcrFlowBuilder.LoadBitmap(png) ?? throw new InvalidDataException(path), path, i));
                        }
                    }
                    finally
                    {
#pragma warning disable CA1416 // Validate platform compatibility
                        // In finally so the document is closed even when rendering or decoding
                        // throws.
                        FileProcessor.ClosePdfDocument(pdf);
#pragma warning restore CA1416
                    }
                }
                else
                {
                    // StartsWith matches both ".tif" and ".tiff"; a reported count below 1 still
                    // tries one page.
                    int count = ext.StartsWith(".tif") ? Math.Max(1, FileProcessor.GetTiffPageCount(path)) : 1;
                    for (int i = 0; i < count; i++)
                    {
                        var image = await FileProcessor.LoadImageOrPdfPageAsync(path, i, dpi, ext);
                        if (image != null) added.Add(AddPage(image, path, i));
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "OCR: dosya açılamadı {File}", path);
                StatusMessage = _failure = Loc.F("Ocr_LoadFailedFormat", name);
            }
            return added;
        }

        private OcrPageItemViewModel AddPage(BitmapSource image, string path, int indexInFile)
        {
            // The page number is the 1-based list position at the time of adding, e.g. the third
            // page added becomes 3.
            var item = new OcrPageItemViewModel(Pages.Count + 1, Path.GetFileName(path))
            {
                Image = image,
                PageIndexInFile = indexInFile,
                SourceFilePath = path,
                Setup = PageSetup,
            };
            Pages.Add(item);
            return item;
        }

        /// <summary>Recognises one page: with its layout when the layout model is there, else as
        /// plain text.</summary>
        private async Task<OcrEditorPage> RecognizeAsync(OcrPageItemViewModel item, CancellationToken token)
        {
            // AddPage always sets Image, so it is non-null for every listed item.
            var image = item.Image!;
            if (_ocrService.IsLayoutAvailable)
            {
                var layout = await _ocrService.ProcessBitmapSourceLayoutAsync(image, _settings, token);
                // In both branches PageText is filled on the item; here it is flattened from the
                // layout blocks, with a localised placeholder for images.
                item.PageText = OcrLayoutAssembler.ToPlainText(layout.Blocks, Loc.T("Ocr_ImagePlaceholder"));
                return new OcrEditorPage(item.PageNumber, layout, item.PageText, item.SourceFileName, item.SourceIsLandscape);
            }
            var lines = await _ocrService.ProcessBitmapSourceAsync(image, _settings, token);
            // Without the layout model the recognised lines are joined with newlines.
            item.PageText = string.Join(Environment.NewLine, lines.Select(l => l.Text));
            return new OcrEditorPage(item.PageNumber, null!, item.PageText, item.SourceFileName, item.SourceIsLandscape);
        }

        // --- Save / export ---

        private string DefaultName => Pages.FirstOrDefault() is { } first
            ? Path.GetFileNameWithoutExtension(first.SourceFileName)
            : $"OCR_{DateTime.Now:yyyyMMdd_HHmm}";

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled; the suggested name is
        /// DefaultName plus the extension.
        /// </summary>
        private string? AskPath(string titleKey, string filterKey, string ext)
        {
            var dialog = new SaveFileDialog
            {
                Title = Loc.T(titleKey),
                Filter = Loc.T(filterKey),
                FileName = DefaultName + ext,
            };
            // ShowDialog returns bool?, so both false and null count as cancelled.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private void SavePdf(PdfQuality quality)
        {
            // Read when the command runs; with no provider or no pages nothing happens and no
            // dialog is shown.
            var pages = EditorPagesProvider?.Invoke();
            if (pages == null || pages.Count == 0) return;
            var path = AskPath("Ocr_SavePdfTitle", "Ocr_PdfFilter", ".pdf");
            if (path == null) return;
            var options = new PdfSaveOptions { Quality = quality };
            // The PDF pages are built inside the Write callback, so a failure in building is
            // reported the same way as a failure in writing.
            Write(path, () => OcrExport.WritePdf(path, EditorExport.BuildPdfPages(pages, options), DefaultName, options));
        }

        private void ExportDocx()
        {
            var pages = EditorPagesProvider?.Invoke();
            if (pages == null || pages.Count == 0) return;
            var path = AskPath("Ocr_ExportDocxTitle", "Ocr_DocxFilter", ".docx");
            if (path == null) return;
            Write(path, () => EditorExport.WriteDocx(path, pages, DefaultName));
        }

        private void ExportTextPdf()
        {
            // Unlike the other exports, this writes the text last passed to OnEditorTextChanged
            // and does not read EditorPagesProvider.
            var path = AskPath("Ocr_ExportTextPdfTitle", "Ocr_PdfFilter", ".pdf");
            if (path == null) return;
            Write(path, () => OcrExport.WriteTextPdf(path, _editorText, DefaultName));
        }

        /// <summary>
        /// On success the status shows the saved file name; on failure the error is logged and
        /// shown in a message box, and nothing is rethrown.
        /// </summary>
        private void Write(string path, Action write)
        {
            try
            {
                write();
                StatusMessage = Loc.F("Ocr_SavedFormat", Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "OCR: kaydedilemedi {Path}", path);
                ThemedMessageBox.Show(Loc.F("Ocr_SaveFailedFormat", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Stops a running recognition when the window closes.</summary>
        public void Cleanup()
        {
            // Cancel can run after the finally of LoadDroppedFilesAsync has disposed the source,
            // so ObjectDisposedException is caught.
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
            // The service outlives this view model, so the handler must be removed here.
            _ocrService.StatusReported -= _statusHandler;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without an
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
