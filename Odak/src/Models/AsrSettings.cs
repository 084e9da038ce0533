using Newtonsoft.Json;

namespace Odak.Models;

/// <summary>
/// Speech-to-text settings. Like <see cref="OcrSettings"/>, they are cloned through a JSON round
/// trip, so every property meant to survive Clone needs a public getter and setter.
/// </summary>
public class AsrSettings
{
    /// <summary>Duration limits offered in minutes; 0 means no limit.</summary>
    public static IReadOnlyList<int> DurationLimitOptions { get; } = new[] { 1, 5, 10, 15, 30, 60, 120, 0 };

    // --- Temel Ayarlar ---
    public bool IsEnabled { get; set; } = false;
    public List<string> Extensions { get; set; } = new();

    // --- Motor ---
    public bool UseGpu { get; set; } = false;
    /// <summary>Empty means the engine's default model.</summary>
    public string ModelPath { get; set; } = string.Empty;
    public bool WordTimestamps { get; set; } = false;

    /// <summary>
    /// Null or blank input falls back to "auto", like OCR's language.
    /// </summary>
    public string Language { get => _language; set => _language = string.IsNullOrWhiteSpace(value) ? "auto" : value.Trim(); }
    private string _language = "auto";

    // --- Sınırlar ---
    /// <summary>Longest stretch of each file that is transcribed; 0 or negative means no limit.</summary>
    public int MaxDurationMinutes { get; set; } = 0;

    /// <summary>
    /// <see cref="MaxDurationMinutes"/> in seconds (0 = no limit). Not serialised, so the stored
    /// settings and their comparisons only hold the minutes.
    /// </summary>
    [JsonIgnore]
    public int MaxDurationSeconds => MaxDurationMinutes > 0 ? MaxDurationMinutes * 60 : 0;

    // ─── Default Settings ───

    /// <summary>Speech window preset: no duration limit.</summary>
    public static AsrSettings CreateDefault() => new AsrSettings
    {
        Language = "auto",
        MaxDurationMinutes = 0,
    };

    /// <summary>
    /// Index preset: off until the user turns it on; an empty extension list stands for every
    /// supported media type.
    /// </summary>
    public static AsrSettings CreateDefaultForIndex() => new AsrSettings
    {
        IsEnabled = false,
        Extensions = new List<string>(),
        Language = "auto",
        MaxDurationMinutes = 0,
    };

    // ─── Clone ───

    public AsrSettings Clone() => JsonConvert.DeserializeObject<AsrSettings>(JsonConvert.SerializeObject(this))
        ?? CreateDefaultForIndex();
}
