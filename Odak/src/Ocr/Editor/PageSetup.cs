using System;
using System.Globalization;
using System.Windows;
using Odak.Localization;

namespace Odak.Ocr.Editor;

/// <summary>Page orientation: Auto follows the source page's own shape.</summary>
public enum PageOrientationMode
{
    Auto,
    Portrait,
    Landscape
}

/// <summary>Margin presets: Auto keeps the margins taken from the page itself.</summary>
public enum MarginPreset
{
    Auto,
    Narrow,
    Normal,
    Wide
}

/// <summary>Paper sizes offered in the page setup menu.</summary>
public enum PaperKind
{
    A4,
    A3,
    A5,
    Letter,
    Legal
}

/// <summary>
/// Paper size, orientation and margins of the editor pages. A record, so the menus replace it with
/// a modified copy (<c>with</c>) and equal setups compare equal.
/// </summary>
public sealed record PageSetup
{
    public static readonly PageSetup Default = new();

    public PageOrientationMode Orientation { get; init; } = PageOrientationMode.Auto;
    public MarginPreset Margins { get; init; } = MarginPreset.Auto;
    public PaperKind Paper { get; init; } = PaperKind.A4;

    /// <summary>True when a margin preset was chosen, so the page uses it instead of its own margins.</summary>
    public bool HasExplicitMargins => Margins != MarginPreset.Auto;

    /// <summary>Landscape for the given source orientation: Auto keeps the source's.</summary>
    public bool ResolveLandscape(bool sourceLandscape) => Orientation switch
    {
        PageOrientationMode.Portrait => false,
        PageOrientationMode.Landscape => true,
        _ => sourceLandscape
    };

    /// <summary>Paper size in pixels at the given DPI (96 = editor units); landscape swaps the sides.</summary>
    public (double Width, double Height) Size(bool landscape, double dpi = 96)
    {
        var (w, h) = PaperMillimetres(Paper);
        double width = w / 25.4 * dpi, height = h / 25.4 * dpi;
        return landscape ? (height, width) : (width, height);
    }

    /// <summary>Margins in pixels at the given DPI; Auto gives the editor's default 25 mm on every side.</summary>
    public Thickness Margin(double dpi = 96)
    {
        var (l, t, r, b) = MarginMillimetres(Margins);
        double k = dpi / 25.4;
        return new Thickness(l * k, t * k, r * k, b * k);
    }

    /// <summary>Left, top, right and bottom margins of a preset in millimetres.</summary>
    private static (double Left, double Top, double Right, double Bottom) MarginMillimetres(MarginPreset preset) => preset switch
    {
        MarginPreset.Narrow => (12.7, 12.7, 12.7, 12.7),
        MarginPreset.Wide => (50.8, 25.4, 50.8, 25.4),
        _ => (25, 25, 25, 25)
    };

    private static (double Width, double Height) PaperMillimetres(PaperKind kind) => kind switch
    {
        PaperKind.A3 => (297, 420),
        PaperKind.A5 => (148, 210),
        PaperKind.Letter => (215.9, 279.4),
        PaperKind.Legal => (215.9, 355.6),
        _ => (210, 297)
    };

    /// <summary>The menu's second line for a margin preset, e.g. "Top 2.5 cm, Bottom 2.5 cm, Left 2.5 cm, Right 2.5 cm".</summary>
    public static string MarginDetail(MarginPreset preset)
    {
        if (preset == MarginPreset.Auto) return Loc.T("Ocr_MarginAutoDetail");
        var (l, t, r, b) = MarginMillimetres(preset);
        return Loc.F("Ocr_MarginDetailFormat", Cm(t), Cm(b), Cm(l), Cm(r));
    }

    public static string PaperName(PaperKind kind) => kind.ToString();

    /// <summary>The paper's size, e.g. "21 × 29.7 cm".</summary>
    public static string PaperDetail(PaperKind kind)
    {
        var (w, h) = PaperMillimetres(kind);
        return $"{Cm(w)} × {Cm(h)} cm";
    }

    private static string Cm(double mm) => (mm / 10).ToString("0.##", CultureInfo.CurrentCulture);
}
