using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Odak.Asr.Pipeline;

/// <summary>
/// Per-chunk language identification. One model language can't serve a recording that switches
/// between languages chunk by chunk, so this pass decides who speaks each chunk. It surveys a few
/// probes across the recording, settles the dominant language, verifies the rest the same way, and
/// keeps others only when the evidence supports them. Kurmancî sits behind <see cref="Kurmanji"/>:
/// the model says Turkish for it, so a dedicated detector tells it apart.
/// </summary>
internal sealed partial class AsrLanguageResolver
{
	public const string Kurmanji = "ku";
	/// <summary>
	/// This is the code the dedicated model reports for Kurmancî, which differs from the code the
	/// plan uses.
	/// </summary>
	public const string KurmanjiWhisperCode = "kn";

	private const float PreferredBoost = 2.5f;
	private const float PreferredCheckBelow = 0.8f;
	private const float StrongProbability = 0.6f;
	private const float SingleStrongProbability = 0.7f;
	private const float ConfidentChunkProbability = 0.5f;
	private const double MinSpeechForOwnLanguage = 2.5;

	/// <summary>
	/// Share of majority language probes that must read as Kurmancî before the whole recording is
	/// treated as one. Weighted by speech seconds, not probe count, since one misread long interview
	/// question can land several Turkish gates and outweigh several correct short probes.
	/// </summary>
	private const double KurmanjiMajority = 0.6;

	/// <summary>
	/// A probe counts as Kurmancî when the dedicated model scores it at least this high.
	/// </summary>
	private const float KurmanjiMinProbability = 0.25f;

	private readonly IAsrLanguageDetector _main;
	private readonly Func<IAsrLanguageDetector> _kurmanji;
	private readonly string[] _preferred;
	private readonly Func<AsrChunk, float[]> _samples;
	private readonly Action<string> _log;
	private readonly Action<double> _progress;
	private IAsrLanguageDetector _kurmanjiDetector;
	private bool _kurmanjiResolved;

	/// <summary>
	/// Below this, too short to commit to a language: no head start, and no switching on a guess.
	/// </summary>
	private const double SparseMinSpeechSeconds = 6;
	private const double SparseWordsPerSecond = 0.4;
	private const float SparseRetryProbability = 0.7f;
	private const double TextGuessMinScore = 0.25;
	private const int TextGuessMinWords = 8;
	private const float TextConfirmProbability = 0.4f;
	private const double LongSpanSeconds = 12;
	private const double LongSpanWordsPerSecond = 0.8;

	/// <summary>
	/// Below this, a detection is a guess and shows on the way out as latin under CJK, kanji under
	/// tr, or Korean slipped into a latin language: amplified noise mistaken for whatever writing
	/// system the model knows least.
	/// </summary>
	private const float MinSpeechConfidence = 0.75f;

	public AsrLanguageResolver(
		IAsrLanguageDetector main,
		Func<IAsrLanguageDetector> kurmanji,
		IEnumerable<string> preferredLanguages,
		Func<AsrChunk, float[]> samples,
		Action<string> log = null,
		Action<double> progress = null)
	{
		_main = main;
		_kurmanji = kurmanji;
		// Blank entries and duplicates are dropped. An empty result falls back to Turkish and then
		// English, so _preferred[0] always exists.
		_preferred = preferredLanguages
			.Where(l => !string.IsNullOrWhiteSpace(l))
			.Distinct()
			.ToArray();
		if (_preferred.Length == 0)
		{
			_preferred = ["tr", "en"];
		}
		_samples = samples;
		_log = log;
		_progress = progress;
	}

	public bool AllowLanguageSwitch { get; init; } = true;

	public AsrLanguagePlan Resolve(IReadOnlyList<AsrChunk> chunks, CancellationToken token)
	{
		// Samples cached by an earlier call that ended early belong to another chunk list.
		_sampleCache.Clear();
		if (chunks.Count == 0)
		{
			// With no chunks there is nothing to probe, so the first preferred language is
			// reported alone.
			return new AsrLanguagePlan { Dominant = _preferred[0], Languages = [_preferred[0]] };
		}

		var targets = SelectProbes(chunks);
		var probes = new List<Probe>();
		int done = 0, targetCount = targets.Count;
		foreach (var chunk in targets)
		{
			token.ThrowIfCancellationRequested();
			var hit = DetectMain(chunk, SaneCandidates);
			// Probing fills the first half of the progress range. The +1 keeps it below 0.5 until
			// the assignment pass takes over.
			_progress?.Invoke(++done / (double)(targetCount + 1) * 0.5);
			if (hit.Language is null)
			{
				continue;
			}
			probes.Add(new Probe
			{
				Chunk = chunk,
				Language = hit.Language,
				Probability = hit.Probability,
				Weight = Math.Min(chunk.SpeechSeconds, 28) / 28.0,
			});
		}

		if (probes.Count == 0)
		{
			// When every probe failed, all chunks get the first preferred language with zero
			// confidence.
			AssignAll(chunks, _preferred[0], 0);
			return new AsrLanguagePlan { Dominant = _preferred[0], Languages = [_preferred[0]], Summary = "örnek yok" };
		}

		CheckKurmanji(probes, token);
		var scores = new Dictionary<string, double>(StringComparer.Ordinal);
		foreach (var probe in probes)
		{
			string key = probe.KurmanjiHit ? Kurmanji : probe.Language;
			// A Kurmancî hit counts at full weight, because the main model's probability for it
			// belongs to the misread language.
			double add = probe.Weight * (probe.KurmanjiHit ? 1.0 : probe.Probability);
			scores[key] = scores.TryGetValue(key, out var current) ? current + add : add;
		}

		// Ties on score go to the earlier preferred language. Languages outside the preferred list
		// sort last.
		var dominant = scores.OrderByDescending(kv => kv.Value)
			.ThenBy(kv =>
			{
				int i = Array.IndexOf(_preferred, kv.Key);
				return i < 0 ? int.MaxValue : i;
			})
			.First().Key;
		double total = scores.Values.Sum();
		// This is the dominant language's share of the total weighted score. Scores of 3.0 out of
		// 4.0 give 0.75.
		float confidence = total > 0 ? (float)(scores[dominant] / total) : 0f;

		var present = new List<string> { dominant };
		foreach (var other in scores.Keys.Where(k => k != dominant).OrderByDescending(k => scores[k]))
		{
			token.ThrowIfCancellationRequested();
			string displayed = other;
			// Only strong probes of this language count as evidence. Two of them verify it
			// outright.
			var own = probes.Where(p => (p.KurmanjiHit ? Kurmanji : p.Language) == displayed
				&& (p.KurmanjiHit || p.Probability >= StrongProbability)).ToList();

			bool verified = own.Count >= 2;
			if (!verified && own.Count == 1 && (own[0].KurmanjiHit || own[0].Probability >= SingleStrongProbability))
			{
				// A single strong probe counts only once a neighbouring chunk agrees with it.
				verified = ConfirmByNeighbours(chunks, own[0].Chunk, displayed, probes, token);
			}
			if (verified)
			{
				present.Add(other);
			}
		}

		string summary = string.Join(", ", probes.Select(p =>
			$"{p.Chunk.Start:0}s={(p.KurmanjiHit ? Kurmanji : p.Language)}:{p.Probability:0.00}"));

		if (present.Count == 1)
		{
			AssignAll(chunks, dominant, confidence);
		}
		else
		{
			AssignMixed(chunks, present, probes, token);
			// Report the language most speech actually ended up in, not the highest raw score:
			// Kurmancî reads as Turkish, so on a Turkish-Kurmancî dialog the weighting can land
			// either way and "primary" wants to follow the speech.
			present = chunks.GroupBy(c => c.Language).OrderByDescending(g => g.Sum(c => c.SpeechSeconds)).Select(g => g.Key).ToList();
			dominant = present[0];
		}
		_progress?.Invoke(1);
		// The cache is keyed by chunk index, so it is cleared before another call can bring a
		// different chunk list with the same indices.
		_sampleCache.Clear();
		return new AsrLanguagePlan { Dominant = dominant, Confidence = confidence, Languages = present, Summary = summary };
	}

	private static List<AsrChunk> SelectProbes(IReadOnlyList<AsrChunk> chunks)
	{
		// Roughly one probe per 45 s of speech, kept between 1 and 10: 200 s of speech gives
		// ceil(4.44) = 5 probes, 1000 s caps at 10.
		int target = Math.Clamp((int)Math.Ceiling(chunks.Sum(c => c.SpeechSeconds) / 45), 1, 10);
		if (chunks.Count >= 2)
		{
			// One probe cannot catch a dialog, so at least two are taken when there are two chunks.
			target = Math.Max(target, 2);
		}
		target = Math.Min(target, chunks.Count);
		double maxSpeech = chunks.Max(c => c.SpeechSeconds);
		// A chunk is eligible with at least 6 s of speech, or half the longest chunk's speech when
		// that is shorter. With a 4 s maximum, chunks of 2 s and up qualify.
		var eligible = chunks.Where(c => c.SpeechSeconds >= Math.Min(6, maxSpeech * 0.5)).ToList();
		// Too few eligible chunks for the target would leave some parts empty, so every chunk is
		// considered instead.
		if (eligible.Count < target)
		{
			eligible = chunks.ToList();
		}

		var picked = new List<AsrChunk>();
		for (int part = 0; part < target; part++)
		{
			// Eligible chunks are cut into target-many equal runs and the most speech-heavy chunk
			// of each run is taken. With 10 eligible chunks and 3 parts the runs are [0,3), [3,6)
			// and [6,10).
			int from = (int)Math.Floor(part * (double)eligible.Count / target);
			int to = (int)Math.Floor((part + 1) * (double)eligible.Count / target);
			// Take at least one chunk, so a part whose floored bounds coincide still yields a
			// candidate. The Contains check then drops the repeat.
			var candidate = eligible.Skip(from).Take(Math.Max(1, to - from))
				.OrderByDescending(c => c.SpeechSeconds).First();
			if (!picked.Contains(candidate))
			{
				picked.Add(candidate);
			}
		}
		return picked.OrderBy(c => c.Start).ToList();
	}

	private readonly Dictionary<int, float[]> _sampleCache = [];

	private float[] SamplesOf(AsrChunk c)
	{
		if (_sampleCache.TryGetValue(c.Index, out var cached)) return cached;
		var prepared = AsrSignal.PrepareForModel(_samples(c));
		// Only up to 24 prepared sample arrays are kept, which bounds memory. Later chunks are
		// prepared again each time they are asked for.
		if (_sampleCache.Count < 24) _sampleCache[c.Index] = prepared;
		return prepared;
	}

	private (string Language, float Probability) DetectMain(AsrChunk c, string[] candidates)
		=> DetectMain(c, SamplesOf(c), candidates);

	private IAsrLanguageDetector KurmanjiDetector()
	{
		// The factory runs once. A failure or null result is remembered, so Kurmancî checks stay
		// off for the rest of this resolver's life.
		if (_kurmanjiResolved) return _kurmanjiDetector;
		_kurmanjiResolved = true;
		try { _kurmanjiDetector = _kurmanji?.Invoke(); }
		catch (Exception error) { _log?.Invoke("Kurmancî dedektörü yüklenemedi: " + error.Message); _kurmanjiDetector = null; }
		return _kurmanjiDetector;
	}

	private bool IsKurmanji(AsrChunk c)
	{
		var dedicated = KurmanjiDetector();
		if (dedicated is null) return false;
		var prepared = SamplesOf(c);
		// Shorter prepared audio is never sent to the dedicated detector and never reads as
		// Kurmancî.
		if (prepared.Length < 48000) return false;
		var (lang, probability) = dedicated.Detect(prepared, KurmanjiCandidates);
		bool hit = lang == KurmanjiWhisperCode && probability >= KurmanjiMinProbability;
		_log?.Invoke($"Kurmancî kontrolü: {c.Start:0}s {lang}:{probability:0.00}{(hit ? " ✓" : "")}");
		return hit;
	}

	private void CheckKurmanji(List<Probe> probes, CancellationToken token)
	{
		if (_kurmanji is null) return;
		var checkable = probes.Where(p => KurmanjiConfusable.Contains(p.Language)).ToList();
		if (checkable.Count == 0) return;
		foreach (var probe in checkable)
		{
			token.ThrowIfCancellationRequested();
			probe.KurmanjiHit = IsKurmanji(probe.Chunk);
		}
		double total = checkable.Sum(p => p.Weight);
		double hits = checkable.Where(p => p.KurmanjiHit).Sum(p => p.Weight);
		int hitCount = checkable.Count(p => p.KurmanjiHit);
		// A single hit among several probes is too little to reassign everything over; a weighted
		// majority with at least two hits (or the only probe) assigns Kurmancî.
		bool assign = total > 0 && hits / total >= KurmanjiMajority && (hitCount >= 2 || checkable.Count == 1);
		// Two or more hits keep their flags once they make up a fair share of the speech.
		bool guessed = hitCount >= 2 && total > 0 && hits / total >= TextGuessMinScore;
		if (!assign && !guessed)
		{
			// Without either condition every flag is cleared, so no Kurmancî evidence survives
			// into scoring.
			foreach (var probe in checkable) probe.KurmanjiHit = false;
		}
	}

	private bool ConfirmByNeighbours(
		IReadOnlyList<AsrChunk> chunks, AsrChunk at, string language,
		List<Probe> probes, CancellationToken token)
	{
		int index = -1;
		for (int i = 0; i < chunks.Count; i++)
		{
			// The match is by reference, so the chunk must be the same instance as the one in the
			// list.
			if (ReferenceEquals(chunks[i], at))
			{
				index = i;
				break;
			}
		}
		if (index < 0)
		{
			return false;
		}
		foreach (int near in new[] { index - 1, index + 1 })
		{
			if (near < 0 || near >= chunks.Count)
			{
				continue;
			}
			var neighbour = chunks[near];
			// Neighbours with under 3 s of speech are skipped, as are neighbours that were already
			// probed, because their reading is already in the scores.
			if (neighbour.SpeechSeconds < 3)
			{
				continue;
			}
			token.ThrowIfCancellationRequested();
			if (probes.Any(p => ReferenceEquals(p.Chunk, neighbour)))
			{
				continue;
			}
			if (language == Kurmanji)
			{
				// A Kurmancî neighbour reads as a confusable language first and then passes the
				// dedicated check.
				string main = DetectMain(neighbour, SaneCandidates).Language;
				if (main is not null && KurmanjiConfusable.Contains(main) && IsKurmanji(neighbour))
				{
					return true;
				}
				continue;
			}
			var (neighbourLanguage, neighbourProbability) = DetectMain(neighbour, SaneCandidates);
			if (neighbourLanguage == language && neighbourProbability >= ConfidentChunkProbability)
			{
				return true;
			}
		}
		_log?.Invoke($"aykırı dil elendi: {at.Start:0}s {language}");
		return false;
	}

	/// <summary>
	/// Drops long segments that carry too few words for their length when the chunk's speech
	/// confidence is low: held notes and noise the model transcribed anyway.
	/// </summary>
	public List<AsrRawSegment> FilterNonSpeech(AsrChunk chunk, List<AsrRawSegment> segs, float[] preparedSamples)
	{
		if (!segs.Any(Unspoken))
		{
			return segs;
		}

		// The confidence is computed once per chunk and reused on later calls. It is only needed
		// when some segment looks unspoken.
		chunk.SpeechConfidence ??= _main.Detect(preparedSamples, SaneCandidates).Item2;
		float confidence = chunk.SpeechConfidence.Value;
		if (confidence >= MinSpeechConfidence)
		{
			return segs;
		}

		var kept = segs.Where(s => !Unspoken(s)).ToList();
		_log?.Invoke($"konuşma dışı uydurma elendi: {chunk.Start:0}s güven {confidence:0.00}, {segs.Count - kept.Count} segment");
		return kept;
	}

	internal static bool Unspoken(AsrRawSegment s)
	{
		double span = s.End - s.Start;
		// A segment counts as unspoken when it lasts at least 12 s and holds fewer than 0.8 words
		// per second. A 20 s segment with under 16 words qualifies.
		return span >= LongSpanSeconds
			&& AsrTextLanguage.CountWords(AsrTextCleaner.CleanText(s.Text)) < LongSpanWordsPerSecond * span;
	}

	private static void AssignAll(IReadOnlyList<AsrChunk> chunks, string lang, float p)
	{
		foreach (var c in chunks)
		{
			c.Language = lang;
			c.LanguageProbability = p;
			c.LanguageConfident = true;
		}
	}

	private void AssignMixed(IReadOnlyList<AsrChunk> chunks, List<string> present, List<Probe> probes, CancellationToken token)
	{
		bool kurmanjiPresent = present.Contains(Kurmanji);
		var others = present.Where(l => l != Kurmanji).ToArray();
		// When Kurmancî is the only present language, chunks are first read as Turkish, and only
		// the dedicated check turns them into Kurmancî.
		if (kurmanjiPresent && others.Length == 0)
		{
			others = ["tr"];
		}

		int done = 0;
		foreach (var c in chunks)
		{
			token.ThrowIfCancellationRequested();
			_progress?.Invoke(0.5 + 0.5 * (++done / (double)chunks.Count));
			var probe = probes.FirstOrDefault(p => ReferenceEquals(p.Chunk, c));
			if (probe is not null && present.Contains(probe.KurmanjiHit ? Kurmanji : probe.Language))
			{
				// A probe's own reading stands for its chunk.
				if (probe.KurmanjiHit)
				{
					c.Language = Kurmanji;
					c.LanguageProbability = 1;
				}
				else
				{
					c.Language = probe.Language;
					c.LanguageProbability = probe.Probability;
				}
				// An empty language is never confident, whatever its probability.
				c.LanguageConfident = c.Language.Length > 0 && c.LanguageProbability >= ConfidentChunkProbability;
				continue;
			}
			// Chunks with under 2.5 s of speech get no language of their own and are filled from
			// neighbours below.
			if (c.SpeechSeconds < MinSpeechForOwnLanguage)
			{
				c.Language = string.Empty;
				c.LanguageProbability = 0;
				c.LanguageConfident = false;
				continue;
			}
			// A single remaining language is assigned without running the model.
			if (others.Length >= 2)
			{
				(string Language, float Probability) detected = _main.Detect(SamplesOf(c), others);
				// A null detection falls back to the first remaining language, and its probability
				// is used as it stands.
				c.Language = detected.Language ?? others[0];
				c.LanguageProbability = detected.Probability;
			}
			else
			{
				c.Language = others[0];
				c.LanguageProbability = 1;
			}
			// A confusable reading that passes the dedicated check is Kurmancî.
			if (kurmanjiPresent && KurmanjiConfusable.Contains(c.Language) && IsKurmanji(c))
			{
				c.Language = Kurmanji;
				c.LanguageProbability = 1;
			}
			c.LanguageConfident = c.Language.Length > 0 && c.LanguageProbability >= ConfidentChunkProbability;
		}

		// Unconfident chunks take the nearest confident language, looking back first. If none
		// exists, an empty language falls back to the first present language. Chunks that already
		// have a language keep it.
		for (int i = 0; i < chunks.Count; i++)
		{
			var c = chunks[i];
			if (c.LanguageConfident) continue;
			string fill = null;
			for (int back = i - 1; back >= 0 && fill is null; back--)
				if (chunks[back].LanguageConfident) fill = chunks[back].Language;
			for (int ahead = i + 1; ahead < chunks.Count && fill is null; ahead++)
				if (chunks[ahead].LanguageConfident) fill = chunks[ahead].Language;
			if (fill is not null)
			{
				c.Language = fill;
			}
			else if (c.Language.Length == 0)
			{
				c.Language = present[0];
			}
		}
	}

	public static readonly string[] SaneCandidates =
	[
		"tr", "en", "ar", "fa", "az", "de", "fr", "ru", "es", "it", "pt", "nl", "el", "bg", "ro", "uk",
		"pl", "cs", "sk", "hu", "sv", "no", "da", "fi", "et", "lv", "lt", "sl", "sr", "hr", "bs", "sq",
		"mk", "ca", "ka", "hy", "he", "ur", "hi", "bn", "pa", "ps", "uz", "kk", "ky", "tk", "tg", "mn",
		"zh", "ja", "ko", "vi", "th", "id", "ms", "tl", "sw", "so",
	];

	private static readonly HashSet<string> KurmanjiConfusable = new(StringComparer.Ordinal)
	{
		"tr", "az", "fa", "ar", "ur", "ps", "tg", "uz", "tk", "he",
	};

	private static readonly string[] KurmanjiCandidates =
	[
		"kn", "tr", "en", "ar", "fa", "az", "de", "fr", "ru", "es", "it",
	];

	private sealed class Probe
	{
		public required AsrChunk Chunk;
		public float Probability;
		public double Weight;
		public bool KurmanjiHit;
		public string Language = string.Empty;
	}
}
