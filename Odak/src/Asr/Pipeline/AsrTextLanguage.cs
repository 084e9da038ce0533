using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Odak.Asr.Pipeline;

/// <summary>
/// What the text itself says about its language: a word count that also works for writing
/// systems without spaces, and a guess from the writing system and from common words.
/// </summary>
internal static class AsrTextLanguage
{
	/// <summary>
	/// Counts words: runs of letters or digits between spaces, and each Han, Hiragana or Katakana
	/// character on its own, since those scripts put no spaces between words.
	/// </summary>
	public static int CountWords(string text)
	{
		if (string.IsNullOrEmpty(text)) return 0;
		int words = 0;
		bool inWord = false;
		foreach (char ch in text)
		{
			if (IsSpacelessScript(ch))
			{
				words++;
				inWord = false;
			}
			else if (char.IsLetterOrDigit(ch) || (inWord && (ch == '\'' || ch == '’' || ch == '-')))
			{
				if (!inWord) words++;
				inWord = true;
			}
			else
			{
				inWord = false;
			}
		}
		return words;
	}

	private static readonly (string Language, HashSet<string> Words)[] CommonWords =
	[
		("tr", new(StringComparer.Ordinal) { "ve", "bir", "bu", "da", "de", "için", "ile", "çok", "ama", "ne", "var", "yok", "gibi", "daha", "olarak", "şey", "ben", "sen", "biz", "mi", "mı", "değil", "kadar", "sonra", "şimdi" }),
		("ku", new(StringComparer.Ordinal) { "û", "ez", "tu", "em", "ew", "ji", "di", "li", "bi", "ku", "jî", "na", "ne", "çi", "min", "te", "wî", "wê", "me", "we", "vê", "wan", "heye", "tune", "pir", "hûn" }),
		("en", new(StringComparer.Ordinal) { "the", "and", "is", "are", "of", "to", "in", "that", "it", "you", "we", "this", "was", "for", "with", "not", "have", "be", "what", "they" }),
		("de", new(StringComparer.Ordinal) { "und", "der", "die", "das", "ist", "nicht", "ich", "wir", "sie", "ein", "eine", "mit", "auf", "für", "auch", "es", "zu", "den" }),
		("fr", new(StringComparer.Ordinal) { "et", "le", "la", "les", "est", "pas", "je", "nous", "vous", "une", "des", "que", "pour", "dans", "avec", "sur", "du" }),
	];

	/// <summary>
	/// Guesses the language of the text. A text mostly in a non-Latin writing system is that
	/// script's main language, scored by its share of letters; a Latin text is the language whose
	/// common words make the largest share of its words. Null when nothing matches.
	/// </summary>
	public static (string Language, double Score) Guess(string text)
	{
		if (string.IsNullOrWhiteSpace(text)) return (null, 0);
		var scripts = new Dictionary<string, int>(StringComparer.Ordinal);
		int letters = 0;
		foreach (char ch in text)
		{
			if (!char.IsLetter(ch)) continue;
			letters++;
			string script = ScriptLanguage(ch);
			if (script is not null) scripts[script] = scripts.TryGetValue(script, out int n) ? n + 1 : 1;
		}
		if (letters == 0) return (null, 0);
		// Japanese writes Han characters between its kana, so any kana makes the Han share Japanese.
		if (scripts.TryGetValue("ja", out int kana) && scripts.Remove("zh", out int han))
		{
			scripts["ja"] = kana + han;
		}
		if (scripts.Count > 0)
		{
			var top = scripts.OrderByDescending(kv => kv.Value).First();
			double share = top.Value / (double)letters;
			if (share >= 0.5) return (top.Key, share);
		}

		var words = text.ToLower(CultureInfo.InvariantCulture)
			.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
			.Select(w => w.Trim(',', '.', '!', '?', ';', ':', '"', '\'', '(', ')', '…', '-'))
			.Where(w => w.Length > 0)
			.ToList();
		if (words.Count == 0) return (null, 0);
		string best = null;
		double bestScore = 0;
		foreach (var (language, common) in CommonWords)
		{
			double score = words.Count(common.Contains) / (double)words.Count;
			if (score > bestScore)
			{
				best = language;
				bestScore = score;
			}
		}
		return (best, bestScore);
	}

	private static bool IsSpacelessScript(char ch) => ScriptLanguage(ch) is "ja" or "zh";

	private static string ScriptLanguage(char ch) => ch switch
	{
		>= '\u3040' and <= '\u30FF' => "ja",
		>= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' => "zh",
		>= '\uAC00' and <= '\uD7AF' or >= '\u1100' and <= '\u11FF' => "ko",
		>= '\u0600' and <= '\u06FF' => "ar",
		>= '\u0400' and <= '\u04FF' => "ru",
		>= '\u0370' and <= '\u03FF' => "el",
		>= '\u0590' and <= '\u05FF' => "he",
		>= '\u10A0' and <= '\u10FF' => "ka",
		>= '\u0530' and <= '\u058F' => "hy",
		>= '\u0E00' and <= '\u0E7F' => "th",
		>= '\u0900' and <= '\u097F' => "hi",
		_ => null,
	};
}
