namespace Odak.Asr.Pipeline;

/// <summary>
/// One piece of a recording, cut at a pause and at most about 28 s long so the model sees it in
/// one window. The language pass fills in the language fields; the transcription reads them.
/// </summary>
internal sealed class AsrChunk
{
	public int Index { get; init; }

	/// <summary>Start and end in seconds from the start of the decoded audio.</summary>
	public double Start { get; init; }
	public double End { get; init; }

	/// <summary>Seconds of the chunk that carry speech, by signal energy.</summary>
	public double SpeechSeconds { get; init; }

	public string Language { get; set; } = string.Empty;
	public float LanguageProbability { get; set; }
	public bool LanguageConfident { get; set; }

	/// <summary>The main model's probability for its best language, computed once when needed.</summary>
	public float? SpeechConfidence { get; set; }
}
