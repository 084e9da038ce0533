namespace Odak.License;

/// <summary>
/// What the running licence allows. <see cref="Trial"/> applies whenever no licence is active;
/// a Standard licence gets <see cref="StandardFull"/> (no OCR/ASR in indexes), a Pro licence
/// <see cref="Full"/>. A limit of 0 means no limit.
/// </summary>
public sealed class LicenseLimits
{
    public bool IsTrialMode { get; init; }
    public bool AutoUpdateAllowed { get; init; }
    public bool OcrAllowedInIndex { get; init; }
    public bool AsrAllowedInIndex { get; init; }
    /// <summary>Files an index may hold (read in trial mode only).</summary>
    public int MaxIndexFiles { get; init; }
    /// <summary>Media files the speech window takes at once (read in trial mode only).</summary>
    public int AsrMaxFilesPerSession { get; init; }
    /// <summary>Seconds of each media file that the speech window transcribes (read in trial mode only).</summary>
    public int AsrMaxDurationSeconds { get; init; }
    /// <summary>Files one file analysis scans; 0 = no limit.</summary>
    public int FileAnalysisMaxFiles { get; init; }

    public static readonly LicenseLimits Trial = new()
    {
        IsTrialMode = true,
        AutoUpdateAllowed = false,
        OcrAllowedInIndex = true,
        AsrAllowedInIndex = true,
        MaxIndexFiles = 1000,
        AsrMaxFilesPerSession = 3,
        AsrMaxDurationSeconds = 60,
        FileAnalysisMaxFiles = 1000,
    };

    public static readonly LicenseLimits StandardFull = new()
    {
        IsTrialMode = false,
        AutoUpdateAllowed = true,
        OcrAllowedInIndex = false,
        AsrAllowedInIndex = false,
        MaxIndexFiles = int.MaxValue,
        AsrMaxFilesPerSession = int.MaxValue,
        AsrMaxDurationSeconds = 0,
        FileAnalysisMaxFiles = 0,
    };

    public static readonly LicenseLimits Full = new()
    {
        IsTrialMode = false,
        AutoUpdateAllowed = true,
        OcrAllowedInIndex = true,
        AsrAllowedInIndex = true,
        MaxIndexFiles = int.MaxValue,
        AsrMaxFilesPerSession = int.MaxValue,
        AsrMaxDurationSeconds = 0,
        FileAnalysisMaxFiles = 0,
    };
}
