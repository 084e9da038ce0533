/*
 * Checks the shared helpers inside temporary folders: ETA smoothing, the crash quarantine that
 * survives restarts, atomic file replacement, expanding dropped folders into supported files, and
 * the round trip of saved user settings.
 */
using Odak.Common;
using Odak.Configuration;

namespace Odak.Tests;

/// <summary>Odak.Common and the user settings, as the indexing, ASR and start-up code use them.</summary>
public class CommonTests : IDisposable
{
    /// <summary>
    /// Each instance works in its own temporary folder, which is removed afterwards with errors
    /// ignored.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("odak-common-").FullName;

    public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

    [Fact]
    public void EtaSmoother_BlendsEstimatesAndForgetsThemOnANewKey()
    {
        // A weight of 0.5 blends new and previous estimates equally.
        var eta = new EtaSmoother(0.5);
        // The first estimate for a key is taken as it is.
        Assert.Equal(100, eta.FromEstimate("update", 100)!.Value.TotalSeconds, 0);
        // Half of the new estimate, half of the previous one (less the few ms that passed).
        Assert.InRange(eta.FromEstimate("update", 50)!.Value.TotalSeconds, 74, 75);
        // No estimate: the last value keeps counting down instead of vanishing.
        Assert.NotNull(eta.FromEstimate("update", null));
        // A new key starts afresh: 10 s, not a blend with the update countdown.
        Assert.Equal(10, eta.FromEstimate("cluster", 10)!.Value.TotalSeconds, 0);
    }

    [Fact]
    public async Task CrashGuard_QuarantinesTheFileThatWasInProcessWhenTheRunEnded()
    {
        var log = new List<string>();
        // The first start finds no unfinished file on record, so nothing is quarantined yet.
        CrashGuard.Initialize(_root, log.Add);
        string crashed = CrashGuard.MakeKey(@"C:\veri\bozuk.pdf", 638000000000000000, 1234);
        string finished = CrashGuard.MakeKey(@"C:\veri\iyi.pdf", 638000000000000000, 99);

        using (await CrashGuard.EnterAsync(finished, CancellationToken.None)) { }
        await CrashGuard.EnterAsync(crashed, CancellationToken.None); // never disposed: the "crash"
        // Within the same run an unfinished entry is not quarantined; that happens only at the
        // next Initialize.
        Assert.False(CrashGuard.IsQuarantined(crashed));

        CrashGuard.Initialize(_root, log.Add); // the next start
        Assert.True(CrashGuard.IsQuarantined(crashed));
        // The finished entry's scope was disposed, so it is not suspected.
        Assert.False(CrashGuard.IsQuarantined(finished));
        // A changed file (other size) gets a new key and is read normally again.
        Assert.False(CrashGuard.IsQuarantined(CrashGuard.MakeKey(@"C:\veri\bozuk.pdf", 638000000000000000, 1235)));
        // That start logged one line, for the one quarantined file.
        Assert.Single(log);

        CrashGuard.Initialize(_root, log.Add); // the quarantine is kept on disk
        Assert.True(CrashGuard.IsQuarantined(crashed));
    }

    [Fact]
    public void AtomicFile_ReplacesTheFileAndLeavesNoTempBehind()
    {
        // The subfolder does not exist yet, so the write must create it.
        string path = Path.Combine(_root, "sub", "manifest.json");
        AtomicFile.WriteAllText(path, "eski");
        AtomicFile.WriteAllText(path, "yeni");
        Assert.Equal("yeni", File.ReadAllText(path));
        // Only manifest.json remains, so no temporary file from the replacement is left behind.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void DropFileHelper_ExpandsFoldersToTheSupportedFiles()
    {
        Directory.CreateDirectory(Path.Combine(_root, "alt"));
        // An upper-case extension in a subfolder, a supported file at the top level and an
        // unsupported .txt.
        string a = Path.Combine(_root, "kayit.mp3"), b = Path.Combine(_root, "alt", "toplanti.WAV");
        foreach (var f in new[] { a, b, Path.Combine(_root, "not.txt") }) File.WriteAllText(f, "x");
        // The set is case-insensitive, which lets toplanti.WAV match.
        var asr = new HashSet<string>(FileTypeHelper.AsrSupportedExtensions, StringComparer.OrdinalIgnoreCase);

        // a is reached twice, inside the folder and directly, but must appear once. The .txt is
        // dropped and the subfolder is searched.
        var files = DropFileHelper.Expand(new[] { _root, a }, asr);

        // Both sides are sorted, so the order Expand returns is not tested.
        Assert.Equal(new[] { b, a }.OrderBy(x => x), files.OrderBy(x => x));
    }

    [Fact]
    public void UserSettingsService_SavedSettingsComeBackOnTheNextStart()
    {
        var first = new UserSettingsService(_root);
        // A fresh folder starts with the background notice shown.
        Assert.True(first.Settings.ShowBackgroundIndexingNotice);
        first.Settings.Language = "en";
        first.Settings.Theme = AppTheme.Dark;
        first.Settings.ShowBackgroundIndexingNotice = false;
        // MaxDurationMinutes of 10 is read back as MaxDurationSeconds 600, which is 10 × 60.
        first.Settings.LastUsedAsrWindowSettings = new Odak.Models.AsrSettings { Language = "tr", MaxDurationMinutes = 10 };
        first.SaveSettings();

        var next = new UserSettingsService(_root);
        Assert.Equal("en", next.Settings.Language);
        Assert.Equal(AppTheme.Dark, next.Settings.Theme);
        Assert.False(next.Settings.ShowBackgroundIndexingNotice);
        Assert.Equal(600, next.Settings.LastUsedAsrWindowSettings!.MaxDurationSeconds);
    }
}
