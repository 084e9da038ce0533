using System.Collections.Generic;

namespace Odak.Asr.Pipeline;

/// <summary>
/// Result of the language pass: the dominant language, every language kept for the recording
/// (dominant first), the dominant share of the weighted probe score and a short log line.
/// </summary>
internal sealed class AsrLanguagePlan
{
	public string Dominant { get; init; } = string.Empty;
	public float Confidence { get; init; }
	public List<string> Languages { get; init; } = [];
	public string Summary { get; init; } = string.Empty;
}
