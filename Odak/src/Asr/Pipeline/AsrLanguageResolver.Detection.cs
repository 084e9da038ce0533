using System;
using System.Linq;

namespace Odak.Asr.Pipeline;

internal sealed partial class AsrLanguageResolver
{
	/// <summary>
	/// The main model's reading of one chunk. With switching off the recording keeps to the
	/// preferred languages (a single one is taken without running the model). A preferred reading
	/// stands as it is. A chunk with too little speech gets no head start and no switch on a
	/// guess: an outside language below <see cref="SparseRetryProbability"/> reads as nothing. A
	/// longer chunk read as an outside language below <see cref="PreferredCheckBelow"/> is read
	/// again among the preferred languages, and the best of those wins when its probability,
	/// boosted by <see cref="PreferredBoost"/>, reaches the outside one.
	/// </summary>
	private (string Language, float Probability) DetectMain(AsrChunk c, float[] samples, string[] candidates)
	{
		if (!AllowLanguageSwitch)
		{
			if (_preferred.Length == 1) return (_preferred[0], 1f);
			candidates = _preferred;
		}

		var (language, probability) = _main.Detect(samples, candidates);
		if (language is null) return (null, 0f);
		if (!AllowLanguageSwitch || _preferred.Contains(language)) return (language, probability);

		if (c.SpeechSeconds < SparseMinSpeechSeconds)
		{
			return probability >= SparseRetryProbability ? (language, probability) : (null, 0f);
		}
		if (probability < PreferredCheckBelow)
		{
			var (preferred, preferredProbability) = _main.Detect(samples, _preferred);
			if (preferred is not null && preferredProbability * PreferredBoost >= probability)
			{
				return (preferred, preferredProbability);
			}
		}
		return (language, probability);
	}

	/// <summary>
	/// Checks a chunk's language against the text it produced and returns the language to
	/// transcribe it again in, or null to keep it. A text of at least
	/// <see cref="TextGuessMinWords"/> words that reads as another language with a score of at
	/// least <see cref="TextGuessMinScore"/> switches when the model gives that language at least
	/// <see cref="TextConfirmProbability"/> (Kurmancî through the dedicated check). A text with
	/// fewer than <see cref="SparseWordsPerSecond"/> words per second of speech, from a chunk read
	/// below <see cref="SparseRetryProbability"/>, is retried in the next preferred language.
	/// </summary>
	public string Recheck(AsrChunk chunk, string text)
	{
		if (!AllowLanguageSwitch || chunk.SpeechSeconds <= 0) return null;
		string clean = AsrTextCleaner.CleanText(text);
		int words = AsrTextLanguage.CountWords(clean);

		if (words >= TextGuessMinWords)
		{
			var (guess, score) = AsrTextLanguage.Guess(clean);
			if (guess is null || guess == chunk.Language || score < TextGuessMinScore) return null;
			bool confirmed;
			if (guess == Kurmanji)
			{
				confirmed = KurmanjiConfusable.Contains(chunk.Language) && IsKurmanji(chunk);
			}
			else
			{
				string[] pair = chunk.Language == Kurmanji ? [guess, "tr"] : [guess, chunk.Language];
				var (language, probability) = _main.Detect(SamplesOf(chunk), pair);
				confirmed = language == guess && probability >= TextConfirmProbability;
			}
			_log?.Invoke($"metin dili {guess}:{score:0.00} ({chunk.Start:0}s {chunk.Language}){(confirmed ? " ✓" : "")}");
			return confirmed ? guess : null;
		}

		if (words < SparseWordsPerSecond * chunk.SpeechSeconds && chunk.LanguageProbability < SparseRetryProbability)
		{
			return _preferred.FirstOrDefault(l => l != chunk.Language);
		}
		return null;
	}
}
