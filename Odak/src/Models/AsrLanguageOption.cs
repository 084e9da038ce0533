using System.Globalization;
using Odak.Localization;

namespace Odak.Models;

/// <summary>
/// A language offered for OCR or speech recognition: its code as the engines take it ("auto",
/// "tr", "en", ...) and the name shown for it.
/// </summary>
public sealed class AsrLanguageOption
{
    public string Code { get; }

    /// <summary>Read on every call, so the "auto" entry follows the interface language.</summary>
    public string Name => NameOf(Code);

    private AsrLanguageOption(string code) => Code = code;

    /// <summary>OCR reads Latin script only.</summary>
    public static IReadOnlyList<AsrLanguageOption> OcrLanguages { get; } =
        new[] { "auto", "tr", "en" }.Select(c => new AsrLanguageOption(c)).ToList();

    public static IReadOnlyList<AsrLanguageOption> AsrLanguages { get; } =
        new[] { "auto", "tr", "en", "ku", "ar", "fa", "az", "de", "fr", "ru", "es", "it" }
            .Select(c => new AsrLanguageOption(c)).ToList();

    /// <summary>
    /// Display name of a language code: "auto" is localised, Kurmancî has its own name (the
    /// speech pipeline reports it as "ku"), other codes show their native name, and an unknown or
    /// empty code is shown as it is.
    /// </summary>
    public static string NameOf(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return string.Empty;
        if (string.Equals(code, "auto", StringComparison.OrdinalIgnoreCase)) return Loc.T("Language_Auto");
        if (string.Equals(code, "ku", StringComparison.OrdinalIgnoreCase)) return "Kurmancî";
        try
        {
            var name = CultureInfo.GetCultureInfo(code).NativeName;
            return name.Length > 0 ? char.ToUpper(name[0], CultureInfo.InvariantCulture) + name[1..] : code;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }

    public override string ToString() => Name;
}
