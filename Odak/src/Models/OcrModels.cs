/*
 * Holds one recognized OCR text line and the OCR configuration. OcrSettings normalizes values in
 * its setters and offers three presets, the OCR preset being derived from the index preset. It
 * validates into a list of localized messages and copies itself through a JSON round trip.
 */
using System;
using Newtonsoft.Json;
namespace Odak.Models
{
    public class OcrLine
    {
        public string Text { get; set; } = string.Empty;
        public double Score { get; set; }
        public int PageNumber { get; set; }
        /// <summary>
        /// Box starts as an empty list of integer lists, so it is never null on a fresh line.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Generic.List<int>> Box { get; set; } = new System.Collections.Generic.List<System.Collections.Generic.List<int>>();
    }
public class OcrSettings
{
    // --- Temel Ayarlar ---
    public bool IsEnabled { get; set; } = false;
    public bool IndexContent { get; set; } = true;
    public bool ArchiveContentEnabled { get; set; } = true;
    public System.Collections.Generic.List<string> ArchiveExtensions { get; set; } = new();
    
    // --- Dosya Uzantıları ---
    public System.Collections.Generic.List<string> Extensions { get; set; } = new();

    // --- Performans & Sınırlar ---
    private int _pdfRenderDpi = 300;
    /// <summary>
    /// Clamped to 72..1200 on every set: 50 becomes 72 and 2000 becomes 1200.
    /// </summary>
    public int PdfRenderDpi { get => _pdfRenderDpi; set => _pdfRenderDpi = Math.Clamp(value, 72, 1200); }
    
    private int _maxPageLimit = 10;
    /// <summary>
    /// Negative values are stored as 0; 0 itself is what the index and OCR presets use.
    /// </summary>
    public int MaxPageLimit { get => _maxPageLimit; set => _maxPageLimit = Math.Max(0, value); }

    public string ModelSize { get; set; } = "tiny"; 
    
    /// <summary>
    /// Blank or whitespace input falls back to "auto"; other input is trimmed, so " tr " is stored
    /// as "tr".
    /// </summary>
    public string Language { get => _language; set => _language = string.IsNullOrWhiteSpace(value) ? "auto" : value.Trim(); } 
    private string _language = "auto";

    // --- RapidOCR Gelişmiş Ayarlar ---
    public bool UseDocOrientation { get; set; } = true;
    public bool KeepLayout { get; set; } = true;
    public bool UseLayoutModel { get; set; } = true;
    public bool UseTextLineOrientation { get; set; } = true;
    
    private double _recScoreThresh = 0.5;
    /// <summary>
    /// Clamped to 0.0..1.0, so 1.5 is stored as 1.0.
    /// </summary>
    public double RecScoreThresh { get => _recScoreThresh; set => _recScoreThresh = Math.Clamp(value, 0.0, 1.0); }

    // ─── Validation ───

    /// <summary>
    /// Returns whether the settings are valid and collects the error messages.
    /// </summary>
    public bool Validate(out System.Collections.Generic.List<string> errors)
    {
        // A fresh list is created on each call, so the caller always receives a non-null list,
        // empty when nothing was added.
        errors = new System.Collections.Generic.List<string>();

        if (this.PdfRenderDpi < 72)
            errors.Add(Localization.Loc.F("Validation_OcrDpiTooLowFormat", this.PdfRenderDpi));
        if (string.IsNullOrWhiteSpace(this.Language))
            errors.Add(Localization.Loc.T("Validation_OcrLanguageEmpty"));
        if (this.RecScoreThresh < 0.0 || this.RecScoreThresh > 1.0)
            errors.Add(Localization.Loc.F("Validation_OcrScoreRangeFormat", this.RecScoreThresh));

        return errors.Count == 0;
    }

    // ─── Default Settings for Indexing ───

    public static OcrSettings CreateDefaultForIndex()
    {
        // Extensions is set explicitly here, while ArchiveExtensions, the archive flags and
        // UseLayoutModel keep their property defaults.
        return new OcrSettings
        {
            IsEnabled = false,
            IndexContent = true,
            Extensions = new System.Collections.Generic.List<string> { ".pdf", ".jpeg", ".jpg", ".jfif", ".tiff", ".tif" },
            PdfRenderDpi = 300,
            MaxPageLimit = 0,
            Language = "auto",
            ModelSize = "tiny",
            UseDocOrientation = true,
            KeepLayout = true,
            UseTextLineOrientation = true,
            RecScoreThresh = 0.5
        };
    }

    // ─── Default Settings for OCR ───

    public static OcrSettings CreateDefaultForOcr()
    {
        // Starts from the index preset and overrides only model size, language and page limit, so
        // every other value matches CreateDefaultForIndex.
        var settings = CreateDefaultForIndex();
        settings.ModelSize = "small";
        settings.Language  = "tr";         // Force Turkish
        settings.MaxPageLimit = 0;
        return settings;
    }

    /// <summary>
    /// Preset for large archives: "tiny" model, 200 DPI, first 3 pages per PDF.
    /// </summary>
    public static OcrSettings CreateForLargeDataSet()
    {
        // Extensions and ArchiveExtensions are not set, so both stay as empty lists.
        return new OcrSettings
        {
            IsEnabled              = true,
            PdfRenderDpi           = 200,
            MaxPageLimit           = 3,      // First 3 pages per PDF
            Language               = "auto",
            ModelSize              = "tiny",
            UseDocOrientation      = false,
            KeepLayout             = true,
            UseTextLineOrientation = false,
            RecScoreThresh         = 0.5,
        };
    }

    // ─── Clone ───

    public OcrSettings Clone() => Newtonsoft.Json.JsonConvert.DeserializeObject<OcrSettings>(Newtonsoft.Json.JsonConvert.SerializeObject(this))
        ?? CreateDefaultForIndex();

    /// <summary>
    /// Shows the enabled state as a Turkish on/off word, followed by the model size and DPI.
    /// </summary>
    public override string ToString() => $"{(IsEnabled ? "Açık" : "Kapalı")} (Model: {ModelSize}, DPI: {PdfRenderDpi})";
}
}
