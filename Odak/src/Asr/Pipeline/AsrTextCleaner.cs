using System.Text.RegularExpressions;

namespace Odak.Asr.Pipeline;

/// <summary>
/// Cleans model text: drops the bracketed sound tags and music signs the model writes for
/// non-speech ("[Müzik]", "(alkış)", "♪"), collapses a phrase the model repeats in a loop to one
/// copy, and normalises white space.
/// </summary>
internal static class AsrTextCleaner
{
	private static readonly Regex Tags = new(@"\[[^\]]*\]|\([^)]*\)|[♪♫]+|\*[^*]*\*", RegexOptions.Compiled);

	/// <summary>A word or short phrase (up to 4 words) said 3+ more times in a row.</summary>
	private static readonly Regex Loop = new(@"\b((?:\w+\W+){0,3}?\w+)(?:\W+\1\b){3,}", RegexOptions.Compiled | RegexOptions.IgnoreCase);

	private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

	public static string CleanText(string text)
	{
		if (string.IsNullOrWhiteSpace(text)) return string.Empty;
		string cleaned = Tags.Replace(text, " ");
		cleaned = Loop.Replace(cleaned, "$1");
		return Spaces.Replace(cleaned, " ").Trim();
	}
}
