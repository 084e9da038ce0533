using Odak.Localization;

namespace Odak.Tests;

/// <summary>Loc's language is process-wide, so this runs apart from the parallel tests.</summary>
[CollectionDefinition("Loc language", DisableParallelization = true)]
public class LocLanguageCollection { }

/// <summary>Loc over the shipped string tables: fallback and language switch.</summary>
[Collection("Loc language")]
public class LocalizationTests
{
    [Fact]
    public void UnknownKeyShowsItselfAndLanguageSwitchChangesTextAndFormat()
    {
        try
        {
            Assert.Equal("No_Such_Key", Loc.T("No_Such_Key"));

            Loc.Instance.SetLanguage("en");
            string cancelEn = Loc.T("Common_Cancel");
            string doneEn = Loc.F("IndexingJob_UpdateCompletedFormat", 1200, 3, 0);

            Loc.Instance.SetLanguage("tr");
            Assert.NotEqual(cancelEn, Loc.T("Common_Cancel"));
            string doneTr = Loc.F("IndexingJob_UpdateCompletedFormat", 1200, 3, 0);

            // The args land in the text, and numbers follow the active culture.
            Assert.NotEqual(doneEn, doneTr);
            Assert.Contains("1,200", doneEn);
            Assert.Contains("1.200", doneTr);
            Assert.Contains("3", doneTr);
        }
        finally
        {
            Loc.Instance.SetLanguage("tr");
        }
    }
}
