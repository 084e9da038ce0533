/*
 * Exercises the Lucene-backed index engine and the job queue without the app shell. A part is
 * written directly through the engine's private BuildLuceneDocument, found by reflection, beside a
 * manifest saved with ShardManifestStore. It is then searched, summarized, reduced, rolled back
 * and leased through the service's public methods. Each test gets its own temporary root, with src
 * and idx beneath it, which Dispose deletes. BuildIndexAsync runs the real text extraction over
 * generated .txt, .docx, .pdf and zip sources, so the search assertions depend on extraction and
 * the analyzer together. StubIndexService stands in for the engine where only the job service is
 * tested, and TaskCompletionSources pace and observe it.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lucene.Net.Index;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging.Abstractions;
using Odak.Indexing;
using Odak.Indexing.Extraction;
using Odak.Indexing.Sharding;
using Odak.Models;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using LuceneDocument = Lucene.Net.Documents.Document;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using PdfPoint = UglyToad.PdfPig.Core.PdfPoint;

namespace Odak.Tests;

/// <summary>
/// The engine's build and update paths name App (the trial checks), which cannot run here; these
/// tests write a part with the engine's own document builder and text extraction and then go
/// through its search, overview, reduction, abort and lease entry points.
/// </summary>
public sealed class IndexingTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("odak-idx-").FullName;
    private string Src => Path.Combine(_root, "src");
    private string Idx => Path.Combine(_root, "idx");

    public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

    /// <summary>
    /// All three other dependencies are passed as null!. The cancelled-creation test builds its own
    /// service with real OCR and ASR services.
    /// </summary>
    internal static LuceneIndexService NewService() => new(NullLogger<LuceneIndexService>.Instance, null!, null!, null!);

    /// <summary>
    /// The method is found by name as a private static member. If it is renamed, this field is null
    /// and the first Invoke throws.
    /// </summary>
    private static readonly MethodInfo BuildDocument = typeof(LuceneIndexService)
        .GetMethod("BuildLuceneDocument", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>Saves the manifest and writes its part 1 as published, with the engine's own document builder.</summary>
    internal static void WritePart(string idx, ShardManifest manifest, IEnumerable<(string Key, string Ext, long Ticks, long Size, string Text)> files)
    {
        ShardManifestStore.Save(idx, manifest);
        // The index is written with the engine's own TurkishAnalyzer. The search test's upper-case
        // HAZİNE query is expected to match the lower-case text written with it.
        using var analyzer = new LuceneIndexService.TurkishAnalyzer(LuceneVersion.LUCENE_48, true);
        // The part directory comes from ShardLayout, so the service opens the part exactly where
        // this method wrote it.
        using var dir = Lucene.Net.Store.FSDirectory.Open(ShardLayout.PartVersionDir(idx, 1, 1));
        // Disposing the writer when the method returns commits the added documents; nothing
        // commits them explicitly.
        using var writer = new IndexWriter(dir, new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer));
        foreach (var f in files)
            writer.AddDocument((LuceneDocument)BuildDocument.Invoke(null, new object[] { f.Key, f.Ext, f.Ticks, f.Size, f.Text })!);
    }

    /// <summary>A text file, a .docx, a one-page PDF and a zip with a text entry.</summary>
    private void MakeSourceFiles()
    {
        Directory.CreateDirectory(Path.Combine(Src, "alt"));
        File.WriteAllText(Path.Combine(Src, "notlar.txt"), "kırmızı elma sepeti");
        using (var doc = WordprocessingDocument.Create(Path.Combine(Src, "rapor.docx"), DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Müşteri sözleşmesi imzalandı")))));
        }
        var pdf = new PdfDocumentBuilder();
        var font = pdf.AddStandard14Font(Standard14Font.Helvetica);
        pdf.AddPage(PageSize.A4).AddText("Invoice total amount", 12, new PdfPoint(40, 700), font);
        File.WriteAllBytes(Path.Combine(Src, "alt", "fatura.pdf"), pdf.Build());
        using var zip = ZipFile.Open(Path.Combine(Src, "arsiv.zip"), ZipArchiveMode.Create);
        // The entry writer is disposed first so its text is flushed. Disposing the archive when
        // the method ends then writes the finished zip.
        using (var w = new StreamWriter(zip.CreateEntry("ic.txt").Open())) w.Write("gizli hazine haritası");
    }

    /// <summary>Writes one published part holding every source file (and the zip's entries) and its manifest.</summary>
    private async Task BuildIndexAsync()
    {
        MakeSourceFiles();
        // The zip itself gets no key. Only its entry is added, as archive path plus "||" plus
        // entry name, which makes four keys in all.
        var keys = Directory.EnumerateFiles(Src, "*", SearchOption.AllDirectories).Where(p => !p.EndsWith(".zip")).ToList();
        keys.Add(Path.Combine(Src, "arsiv.zip") + "||ic.txt");
        var files = new List<(string, string, long, long, string)>();
        foreach (var key in keys)
        {
            // For the archive entry, the part before "||" is the zip path, so the entry records
            // the zip's write time and length.
            var file = new FileInfo(key.Split("||")[0]);
            // For "arsiv.zip||ic.txt" this gives ".txt", which is the entry's type, not the
            // archive's.
            var ext = Path.GetExtension(key).ToLowerInvariant();
            var (text, _) = await FileProcessor.ExtractTextWithTypeAsync(key, ext, new OcrSettings(), null, 1, 1, CancellationToken.None);
            files.Add((key, ext, file.LastWriteTimeUtc.Ticks, file.Length, text));
        }
        // Four keys under a target of 100 plan a single part, which is why every document goes
        // into part 1.
        WritePart(Idx, new ShardManifest
        {
            SourcePaths = new List<string> { Src },
            Extensions = new List<string> { ".txt", ".docx", ".pdf", ".zip" },
            Shards = ShardPlanner.BuildPlan(keys, 100),
        }, files);
    }

    private static async Task<List<string>> Find(LuceneIndexService svc, string idx, string query, SearchMatchMode mode = SearchMatchMode.Flexible)
    {
        // The helper fails on any search error and returns only file names. For the zip entry,
        // GetFileName yields "arsiv.zip||ic.txt", because the last directory separator comes
        // before "arsiv".
        var response = await svc.SearchAsync(query, new[] { idx }, 100, mode);
        Assert.Null(response.ErrorMessage);
        return response.Results.Select(r => Path.GetFileName(r.Path)).ToList();
    }

    [Fact]
    public async Task Files_of_each_kind_are_found_by_content_name_type_and_folder()
    {
        await BuildIndexAsync();
        var svc = NewService();

        Assert.Contains("rapor.docx", await Find(svc, Idx, "sözleşme"));
        Assert.Contains("fatura.pdf", await Find(svc, Idx, "invoice"));
        Assert.Contains("arsiv.zip||ic.txt", await Find(svc, Idx, "HAZİNE"));
        Assert.Equal(new[] { "notlar.txt" }, await Find(svc, Idx, "elma sepeti", SearchMatchMode.Exact));
        Assert.Empty(await Find(svc, Idx, "elma ext:pdf"));
        Assert.Equal(new[] { "notlar.txt" }, await Find(svc, Idx, "elma ext:txt"));
        // The text of fatura.pdf never contains "fatura", so excluding it here shows that the
        // exclusion term also matches file names.
        Assert.Equal(new[] { "notlar.txt" }, await Find(svc, Idx, "(elma OR invoice) -fatura", SearchMatchMode.Exact));

        // A folder whose name matches comes after the file-name hits, marked as a folder.
        var folders = (await svc.SearchAsync("alt", new[] { Idx }, 100, SearchMatchMode.Exact)).Results.Where(r => r.IsFolder).ToList();
        // Exactly one folder result is expected: the "alt" subfolder that holds the PDF.
        Assert.Equal(Path.Combine(Src, "alt"), Assert.Single(folders).Path);

        // The preview reads the stored body; a path not in the index says so.
        Assert.Contains("kırmızı elma", await svc.GetContentByPathAsync(Idx, Path.Combine(Src, "notlar.txt")));
        // A missing path returns this localized message rather than null or an exception.
        Assert.Equal(Odak.Localization.Loc.T("Lucene_ContentNotInIndex"), await svc.GetContentByPathAsync(Idx, Path.Combine(Src, "yok.txt")));
    }

    [Fact]
    public async Task Results_beyond_the_first_batch_arrive_through_the_callback()
    {
        Directory.CreateDirectory(Src);
        var keys = Enumerable.Range(0, 230).Select(i => Path.Combine(Src, $"belge{i:D3}.txt")).ToList();
        // With a target of 1000, all 230 keys fall into one part, and every document shares the
        // single term searched for below.
        WritePart(Idx, new ShardManifest { SourcePaths = new() { Src }, Extensions = new() { ".txt" }, Shards = ShardPlanner.BuildPlan(keys, 1000) },
            keys.Select(key => (key, ".txt", 1L, 1L, "ortak kelime")));

        // TrySetResult keeps the first batch count and ignores any later calls.
        var more = new TaskCompletionSource<int>();
        var response = await NewService().SearchAsync("ortak", new[] { Idx }, 1000, SearchMatchMode.Exact,
            batch => more.TrySetResult(batch.Count));
        // TotalHits covers all matches, while the first response carries 200 of them; the
        // remaining 30 arrive through the callback.
        Assert.Equal(230, response.TotalHits);
        Assert.Equal(200, response.Results.Count);
        // WaitAsync bounds the wait, so a callback that never fires fails the test instead of
        // hanging it.
        Assert.Equal(30, await more.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Overview_counts_records_and_a_reduction_removes_a_dropped_type()
    {
        await BuildIndexAsync();
        var svc = NewService();

        var overview = await svc.GetIndexOverviewAsync(Idx, CancellationToken.None);
        Assert.True(overview.IsSharded);
        Assert.Null(overview.Blocker);
        // File counts split records into three plain files and one archive entry, and the entry is
        // counted under its container's type, .zip.
        Assert.Equal(3, overview.FileCount);
        Assert.Equal(1, overview.ArchiveEntryCount);
        Assert.Equal(1, overview.ArchiveEntriesByType[".zip"]);
        // Folder counts include subfolders. Src counts notlar.txt, rapor.docx, the zip entry and
        // alt/fatura.pdf for 4, while alt counts only the PDF.
        Assert.Equal(4, overview.FolderCounts[Src]);
        Assert.Equal(1, overview.FolderCounts[Path.Combine(Src, "alt")]);

        // Excluding alt and dropping .pdf both remove only fatura.pdf, so exactly one record is
        // expected to go.
        var plan = new IndexReductionPlan
        {
            SourcePaths = new() { Src },
            ExcludedPaths = new() { Path.Combine(Src, "alt") },
            Extensions = new() { ".txt", ".docx", ".zip" },
            OcrSettings = overview.OcrSettings,
            AsrSettings = overview.AsrSettings,
        };
        // Progress is passed as null!; the reduction path exercised here is expected not to report
        // through it.
        var result = await svc.ApplyIndexReductionAsync(Idx, plan, null!, CancellationToken.None);

        Assert.Equal(1, result.DeletedRecords);
        Assert.Equal(1, result.PartsProcessed);
        // After a completed reduction, no pending reduction remains for this index.
        Assert.False(svc.HasPendingReduction(Idx));
        Assert.Empty(await Find(svc, Idx, "invoice"));
        Assert.Contains("rapor.docx", await Find(svc, Idx, "sözleşme"));
        var stored = svc.GetIndexMetadata(Idx)!;
        Assert.Equal(new[] { Path.Combine(Src, "alt") }, stored.ExcludedPaths);
        Assert.DoesNotContain(".pdf", stored.Extensions);

        // A plan may only narrow the index: a new type is refused before anything is written.
        plan.Extensions.Add(".xlsx");
        // .xlsx was never among the index's types, so the plan widens the index and is rejected
        // with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.ApplyIndexReductionAsync(Idx, plan, null!, CancellationToken.None));
    }

    [Fact]
    public async Task A_settings_revision_is_rolled_back_only_while_every_part_keeps_its_old_copy()
    {
        await BuildIndexAsync();
        var svc = NewService();
        // A freshly written index has no revision in progress, so there is nothing to abort.
        Assert.Equal(UpdateAbortResult.NothingToAbort, svc.AbortDistributedUpdate(Idx, dryRun: true));

        // Revision 2 changed only an OCR parameter; part 1 is published but still at revision 1.
        var manifest = ShardManifestStore.Load(Idx);
        // The pre-revision OCR settings are kept as the revision base; the abort later restores
        // from it.
        manifest.RevisionBaseOcrSettings = manifest.OcrSettings.Clone();
        manifest.OcrSettings.RecScoreThresh = 0.9;
        manifest.SettingsRevision = 2;
        ShardManifestStore.Save(Idx, manifest);
        // Part 1 still carries revision 1 while the manifest now says 2, so it is the one pending
        // part.
        Assert.Single(ShardLayout.FindPendingParts(Idx, manifest));

        // A dry run reports whether an abort would succeed and changes nothing, so the same
        // manifest can be tested again.
        Assert.Equal(UpdateAbortResult.Aborted, svc.AbortDistributedUpdate(Idx, dryRun: true));
        manifest.RevisionExtensionsChanged = true;
        ShardManifestStore.Save(Idx, manifest);
        // Once the revision also changed the extensions, it can no longer be rolled back.
        Assert.Equal(UpdateAbortResult.NotAbortable, svc.AbortDistributedUpdate(Idx, dryRun: true));

        manifest.RevisionExtensionsChanged = false;
        ShardManifestStore.Save(Idx, manifest);
        using (var busy = ShardLeaseManager.TryAcquire(Idx, "plan", "plan", null))
            Assert.Equal(UpdateAbortResult.Busy, svc.AbortDistributedUpdate(Idx, dryRun: false));

        Assert.Equal(UpdateAbortResult.Aborted, svc.AbortDistributedUpdate(Idx, dryRun: false));
        var restored = ShardManifestStore.Load(Idx);
        // The threshold returns to 0.5, the value the revision base held before 0.9 was set.
        Assert.Equal(0.5, restored.OcrSettings.RecScoreThresh);
        // The abort moves the revision forward to 3 instead of back to 1, and records 2 as the
        // aborted revision.
        Assert.Equal(3, restored.SettingsRevision);
        Assert.Equal(2, restored.LastAbortedRevision);
        Assert.Empty(ShardLayout.FindPendingParts(Idx, restored));
    }

    [Fact]
    public void A_leased_pending_part_is_not_offered_until_its_lease_is_released()
    {
        var keys = new[] { @"C:\a\1.txt", @"C:\b\2.txt", @"C:\c\3.txt", @"C:\d\4.txt" };
        var manifest = new ShardManifest { SourcePaths = new() { @"C:\" }, Shards = ShardPlanner.BuildPlan(keys, 2) };
        ShardManifestStore.Save(Idx, manifest);
        // Four keys under a target of 2 give two parts. Neither has been written, so both are
        // pending.
        Assert.Equal(2, ShardLayout.FindPendingParts(Idx, manifest).Count);

        // This lease stays held until the end of the test.
        using var one = ShardLeaseManager.TryAcquire(Idx, ShardLayout.PartName(1), "build", null)!;
        // The second lease is released by hand later, so its effect can be checked before and
        // after.
        var two = ShardLeaseManager.TryAcquire(Idx, ShardLayout.PartName(2), "build", null)!;
        // A part that is already leased cannot be leased again; the second attempt returns null.
        Assert.Null(ShardLeaseManager.TryAcquire(Idx, ShardLayout.PartName(2), "build", null));
        Assert.All(ShardLeaseManager.GetActiveLeases(Idx, null), l => Assert.Equal("build", l.Kind));
        // Both parts are leased, so no part is available.
        Assert.False(ShardLeaseManager.HasAvailablePart(Idx));

        two.Dispose();
        // Releasing part 2 makes it available again and leaves one active lease.
        Assert.True(ShardLeaseManager.HasAvailablePart(Idx));
        Assert.Single(ShardLeaseManager.GetActiveLeases(Idx, null));
        // A plan lease holds every part back, since the manifest may be rewritten under it.
        using var plan = ShardLeaseManager.TryAcquire(Idx, ShardLeaseManager.PlanLeaseName, "plan", null)!;
        // Part 2 is free, but the plan lease still leaves no part available.
        Assert.False(ShardLeaseManager.HasAvailablePart(Idx));
    }

    /// <summary>Creation fails as busy; an update hands the job it was given to <see cref="Updated"/>.</summary>
    internal sealed class StubIndexService : IIndexService
    {
        public readonly TaskCompletionSource<IndexingJob> Updated = new();
        /// <summary>Holds a creation until the test has enqueued what it needs beside the running job.</summary>
        public readonly TaskCompletionSource CreationMayFail = new();
        public StoredIndexMetadata? GetIndexMetadata(string indexPath) => null;
        public async Task<int> CreateIndex(string indexPath, IReadOnlyList<string> sourcePaths, OcrSettings ocrSettings, AsrSettings asrSettings,
            IEnumerable<string> extensions, CancellationToken token, IProgress<ProgressReportModel> progress, bool resume = false,
            IReadOnlyList<string>? excludedPaths = null)
        {
            // The creation waits here until the test releases it, then fails as busy.
            await CreationMayFail.Task;
            throw new IndexBusyException("meşgul");
        }
        public Task<UpdateResult> IncrementalUpdate(IndexingJob job, CancellationToken token, IProgress<ProgressReportModel>? progress)
        {
            // The stub records the job it was given and reports an empty successful update.
            Updated.TrySetResult(job);
            return Task.FromResult(new UpdateResult());
        }
        public Task<IndexOverview> GetIndexOverviewAsync(string indexPath, CancellationToken token) => throw new NotSupportedException();
        public Task<IndexReductionResult> ApplyIndexReductionAsync(string indexPath, IndexReductionPlan plan, IProgress<ProgressReportModel> progress, CancellationToken token) => throw new NotSupportedException();
    }

    private static IndexingJobService NewJobService(IIndexService index) =>
        new(index, new IndexSettingsService(NullLogger<IndexSettingsService>.Instance), NullLogger<IndexingJobService>.Instance);

    /// <summary>
    /// The event handler is attached synchronously, before the first await. Calling this before
    /// Enqueue therefore catches even a job that finishes at once.
    /// </summary>
    private static async Task<IndexingJob> FinishedAsync(IndexingJobService jobs)
    {
        var finished = new TaskCompletionSource<IndexingJob>();
        jobs.JobFinished += j => finished.TrySetResult(j);
        return await finished.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A_failed_job_records_its_start_and_error_for_the_window()
    {
        var stub = new StubIndexService();
        var jobs = NewJobService(stub);
        var finished = FinishedAsync(jobs);

        var job = jobs.Enqueue(new IndexingJob { Kind = IndexingJobKind.Create, IndexName = "a", IndexPath = Idx });
        // A second creation for the same path, written with a trailing separator, returns the job
        // already queued instead of a new one.
        Assert.Same(job, jobs.Enqueue(new IndexingJob { Kind = IndexingJobKind.Create, IndexName = "b", IndexPath = Idx + Path.DirectorySeparatorChar, IsAutomatic = true }));
        // The creation is released only after the duplicate enqueue, so the first job is still
        // unfinished when the duplicate arrives.
        stub.CreationMayFail.SetResult();

        var done = await finished;
        Assert.Equal(IndexingJobState.Failed, done.State);
        Assert.Equal("meşgul", done.ErrorMessage);
        // The start time is recorded even though the job failed.
        Assert.NotNull(done.StartedAt);
        Assert.False(jobs.HasPendingWork);
    }

    /// <summary>
    /// The engine's update names App past the edition check, and the job service's save after it
    /// names WPF, so the user's settings are followed to the engine's door and the newer-build
    /// refusal through the real engine.
    /// </summary>
    [Fact]
    public async Task An_update_reaches_the_engine_with_the_windows_extensions_and_a_newer_builds_index_fails_it()
    {
        var stub = new StubIndexService();
        var stored = new IndexDefinition { IndexPath = Idx, Extensions = new() { ".txt" } };
        // The stored definition lists only .txt, while the job carries .txt and .pdf. The engine
        // should receive the job's list.
        NewJobService(stub).Enqueue(new IndexingJob { Kind = IndexingJobKind.Update, IndexName = "a", IndexPath = Idx, Extensions = new() { ".txt", ".pdf" }, TargetIndex = stored });
        Assert.Equal(new[] { ".txt", ".pdf" }, (await stub.Updated.Task.WaitAsync(TimeSpan.FromSeconds(10))).Extensions);

        // The index is written with AnalyzerVersion 5, and the real engine is expected to refuse
        // updating it with the newer-version message.
        ShardManifestStore.Save(Idx, new ShardManifest { AnalyzerVersion = 5, SourcePaths = new() { Src }, Shards = ShardPlanner.BuildPlan(new[] { Path.Combine(Src, "a.txt") }, 10) });
        // The real engine is passed with null dependencies; the update is expected to stop at the
        // version check.
        var jobs = NewJobService(NewService());
        var finished = FinishedAsync(jobs);
        jobs.Enqueue(new IndexingJob { Kind = IndexingJobKind.Update, IndexName = "a", IndexPath = Idx, TargetIndex = stored });
        var done = await finished;
        Assert.Equal(IndexingJobState.Failed, done.State);
        Assert.Equal(Odak.Localization.Loc.T("Shard_NewerVersion"), done.ErrorMessage);
    }

    /// <summary>The job service's Canceled branch cleans up through the UI dispatcher (WPF), so the engine's return is tested.</summary>
    [Fact]
    public async Task A_cancelled_creation_returns_instead_of_throwing()
    {
        MakeSourceFiles();
        var svc = new LuceneIndexService(NullLogger<LuceneIndexService>.Instance, null!,
            new Odak.Ocr.OcrService(NullLogger<Odak.Ocr.OcrService>.Instance), new Odak.Asr.AsrService());
        // The token is already cancelled when creation starts.
        var count = await svc.CreateIndex(Idx, new[] { Src }, new OcrSettings(), new AsrSettings(), new[] { ".txt" },
            new CancellationToken(true), new Progress<ProgressReportModel>());
        // Creation returns a count of 0 instead of throwing OperationCanceledException.
        Assert.Equal(0, count);
    }
}
