using System;
using Whisper.net;

namespace Odak.Asr.Pipeline;

/// <summary>
/// Language identification by a Whisper model: one encoder pass over the samples, best of the
/// candidate languages. Used for the main model and for the dedicated Kurmancî model.
/// </summary>
internal sealed class WhisperLanguageDetector : IAsrLanguageDetector, IDisposable
{
	private readonly WhisperProcessor _processor;
	private readonly object _sync = new();

	public WhisperLanguageDetector(WhisperFactory factory)
	{
		_processor = factory.CreateBuilder().WithLanguage("auto").Build();
	}

	public (string Language, float Probability) Detect(float[] samples, string[] candidates)
	{
		// The processor holds one model state, so detections run one at a time.
		lock (_sync)
		{
			var (language, probability) = _processor.DetectLanguageWithProbability(samples, candidates);
			return (language, probability);
		}
	}

	public void Dispose() => _processor.Dispose();
}
