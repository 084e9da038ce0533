using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Odak.Localization
{
    /// <summary>
    /// The app's strings in Turkish and English. The tables ship inside the assembly
    /// (Localization/Strings.tr.json, Strings.en.json); a key missing from the active language falls
    /// back to Turkish, and a key with no text at all comes back as the key itself.
    /// </summary>
    public sealed class Loc
    {
        private static readonly Dictionary<string, string> Turkish = LoadTable("tr");
        private static readonly Dictionary<string, string> English = LoadTable("en");

        // Declared after the tables: static fields initialise in text order, and the constructor reads Turkish.
        public static Loc Instance { get; } = new Loc();

        private Dictionary<string, string> _active = Turkish;

        public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("tr-TR");

        public string Language { get; private set; } = "tr";

        private Loc() { }

        /// <summary>Switches to "en" or, for anything else, Turkish.</summary>
        public void SetLanguage(string? language)
        {
            bool en = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase);
            Language = en ? "en" : "tr";
            _active = en ? English : Turkish;
            Culture = CultureInfo.GetCultureInfo(en ? "en-US" : "tr-TR");
            CultureInfo.DefaultThreadCurrentUICulture = Culture;
            CultureInfo.CurrentUICulture = Culture;
        }

        public static string T(string key)
        {
            if (string.IsNullOrEmpty(key)) return key ?? "";
            if (Instance._active.TryGetValue(key, out var text) || Turkish.TryGetValue(key, out text)) return text;
            return key;
        }

        public static string F(string key, params object[] args)
        {
            string format = T(key);
            try { return string.Format(Instance.Culture, format, args); }
            catch (FormatException) { return format; }
        }

        private static Dictionary<string, string> LoadTable(string language)
        {
            using Stream? s = typeof(Loc).Assembly.GetManifestResourceStream($"Odak.Localization.Strings.{language}.json");
            if (s == null) return new Dictionary<string, string>();
            using var reader = new StreamReader(s);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd()) ?? new Dictionary<string, string>();
        }
    }
}
