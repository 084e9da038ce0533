using System.ComponentModel;
using Odak.Ocr.Editor;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Odak.ViewModels;

/// <summary>
/// Represents a single page in the OCR Editor timeline.
/// </summary>
public class OcrPageItemViewModel : INotifyPropertyChanged
{
    private BitmapSource? _image;
    private string _pageText = string.Empty;
    private int _pageNumber;
    private int _rotation;
    private PageSetup _setup = PageSetup.Default;

    /// <summary>Visual page number (1-based) displayed in the thumbnail.</summary>
    public int PageNumber { get => _pageNumber; set { _pageNumber = value; OnPropertyChanged(); } }

    /// <summary>Zero-based index within the source file (e.g. for multi-page PDFs).</summary>
    public int PageIndexInFile { get; set; }

    /// <summary>Rendered image of the page.</summary>
    public BitmapSource? Image
    {
        get => _image;
        // A new image can change the pixel size and flip SourceIsLandscape. Without an image, 0 x
        // 0 is used.
        set { _image = value; OnPropertyChanged(); RaisePaperChanged(); }
    }

    /// <summary>Per-page paper setup (size, orientation, margins). Drives the editable
    /// paper size and margin guide.</summary>
    public PageSetup Setup
    {
        get => _setup;
        set
        {
            // A null setup falls back to the default, so _setup is never null for the derived
            // properties.
            if (value == null) value = PageSetup.Default;
            // An equal setup raises no notifications.
            if (_setup.Equals(value)) return;
            _setup = value;
            OnPropertyChanged();
            RaisePaperChanged();
        }
    }

    /// <summary>True when the image on canvas is landscape at the current rotation
    /// (ignoring the Setup orientation).</summary>
    public bool SourceIsLandscape =>
        A4Layout.IsLandscape(_image?.PixelWidth ?? 0, _image?.PixelHeight ?? 0, _rotation);

    /// <summary>Effective landscape flag — follows the Page-layout orientation
    /// (falls back to the image's natural orientation when that is left to auto).</summary>
    public bool IsLandscape => _setup.ResolveLandscape(SourceIsLandscape);

    /// <summary>Paper width in device-independent pixels (1mm = 96/25.4 px).</summary>
    public double PaperWidth => _setup.Size(IsLandscape, 96).Width;

    /// <summary>Paper height in device-independent pixels.</summary>
    public double PaperHeight => _setup.Size(IsLandscape, 96).Height;

    /// <summary>Margin inset of the image inside the paper, in device-independent pixels.</summary>
    public System.Windows.Thickness ImageMargin => _setup.Margin(96);

    /// <summary>True when the user has typed explicit margins (shows a guide outline).</summary>
    public bool HasMarginGuide => _setup.HasExplicitMargins;

    /// <summary>
    /// Every derived paper property depends on the image size, rotation and setup. Any setter
    /// changing one of those must call this, and any new derived property must be added here.
    /// </summary>
    private void RaisePaperChanged()
    {
        OnPropertyChanged(nameof(SourceIsLandscape));
        OnPropertyChanged(nameof(IsLandscape));
        OnPropertyChanged(nameof(PaperWidth));
        OnPropertyChanged(nameof(PaperHeight));
        OnPropertyChanged(nameof(ImageMargin));
        OnPropertyChanged(nameof(HasMarginGuide));
    }

    /// <summary>Recognized text on this page.</summary>
    public string PageText { get => _pageText; set { _pageText = value; OnPropertyChanged(); } }

    /// <summary>Source file name (for display), so the user can see which file each page came from.</summary>
    public string SourceFileName { get; set; } = string.Empty;

    /// <summary>The path this page was loaded from (for revisiting the source file during review).</summary>
    public string SourceFilePath { get; set; } = string.Empty;

    /// <summary>Current rotation in degrees applied to the page image, normalised to 0..359.</summary>
    public int Rotation
    {
        get => _rotation;
        // C# % keeps the dividend's sign, so adding 360 before the second % folds negatives into
        // range: -90 gives -90 + 360 = 270, and 450 gives 90. The intermediate stays within
        // -359..719, so it cannot overflow.
        set { _rotation = ((value % 360) + 360) % 360; OnPropertyChanged(); RaisePaperChanged(); }
    }

    public OcrPageItemViewModel(int pageNumber, string fileName)
    {
        PageNumber = pageNumber;
        SourceFileName = fileName;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name.
    /// </summary>
    protected void OnPropertyChanged(
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
