namespace Odak.Asr.Pipeline;

/// <summary>
/// Spoken-language identification on 16 kHz mono samples, restricted to the given candidate
/// codes. Language is null when nothing could be read.
/// </summary>
internal interface IAsrLanguageDetector
{
	(string Language, float Probability) Detect(float[] samples, string[] candidates);
}
