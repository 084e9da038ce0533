/*
 * Drives AutoUpdateService and UpdateService directly inside a temporary folder. One test checks
 * which indexes a round turns into automatic update jobs and what each job copies from its index.
 * The other checks that a manifest whose version or entry path climbs out of the staging folder is
 * refused with nothing written.
 */
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using Odak.Configuration;
using Odak.Indexing;
using Odak.Models;
using Odak.Updates;

namespace Odak.Tests;

/// <summary>
/// Automatic update below its timer and the licence check (both go through App): the round's
/// index jobs, and UpdateService refusing a manifest that would write outside its staging folder.
/// </summary>
public sealed class AutoUpdateTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary root, so the emptiness check below sees only what this
    /// test wrote.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("odak-auto-").FullName;

    /// <summary>
    /// Cleanup errors are ignored, so a locked file cannot fail a test that passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

    /// <summary>
    /// Staging sits two levels under the root, so any staging folder that got created would show up
    /// in the root.
    /// </summary>
    private UpdateService NewUpdateService(UserSettingsService settings) =>
        new(settings) { StagingRoot = Path.Combine(_root, "staging", "root") };

    [Fact]
    public void A_round_queues_an_automatic_update_for_each_index_with_auto_update_on()
    {
        var settings = new UserSettingsService(Path.Combine(_root, "settings"));
        var indexes = new IndexSettingsService(NullLogger<IndexSettingsService>.Instance);
        // Clearing leaves the two indexes added here as the only ones, whatever the service held
        // when it was built.
        indexes.Indexes.Clear();
        var on = new IndexDefinition { Name = "on", IndexPath = Path.Combine(_root, "on"), SourcePaths = { Path.Combine(_root, "docs") }, Extensions = { ".pdf" } };
        on.OcrSettings.IsEnabled = true;
        // AutoUpdate = false must keep this index out of the round.
        var off = new IndexDefinition { Name = "off", IndexPath = Path.Combine(_root, "off"), AutoUpdate = false };
        indexes.AddIndex(on);
        indexes.AddIndex(off);
        var jobs = new IndexingJobService(new IndexingTests.StubIndexService(), indexes, NullLogger<IndexingJobService>.Instance);

        new AutoUpdateService(NewUpdateService(settings), settings, jobs, indexes).EnqueueIndexUpdates();

        // Only the "on" index yields a job. The job carries that index's name, path, sources,
        // extensions and OCR switch, and points at the same definition object.
        var job = Assert.Single(jobs.Jobs);
        Assert.Equal((IndexingJobKind.Update, true, "on", on.IndexPath), (job.Kind, job.IsAutomatic, job.IndexName, job.IndexPath));
        Assert.Same(on, job.TargetIndex);
        Assert.Equal(on.SourcePaths, job.SourcePaths);
        Assert.Equal(new[] { ".pdf" }, job.Extensions);
        Assert.True(job.OcrSettings.IsEnabled);
    }

    [Theory]
    [InlineData("2.0", "..\\..\\x.dll")]
    [InlineData("../../x", "x.dll")]
    public async Task An_entry_or_version_leaving_the_staging_folder_refuses_the_update_before_anything_is_written(string version, string path)
    {
        var settings = new UserSettingsService(Path.Combine(_root, "settings"));
        var service = NewUpdateService(settings);
        // Either the version or the entry path holds two parent steps, which would resolve outside
        // the staging root.
        var manifest = new UpdateManifest { Version = version, Common = { new UpdateOperation { Action = "ADD", Path = path, NewSha256 = "AA" } } };

        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(manifest, "pro", "tr", 1, CancellationToken.None));
        // Even the settings folder must be absent, so nothing at all under the root may have been
        // created before the refusal.
        Assert.Empty(Directory.GetFileSystemEntries(_root));
    }
}
