/*
 * Scans a folder tree, totals file counts and sizes per category and per extension, and finds
 * files with identical content. AnalyzeAsync runs Analyze on the thread pool. Analyze's first
 * phase lets several long-running workers pull directories from a shared queue, and each worker
 * merges its file list under a lock when it exits. Duplicates are narrowed in stages: files
 * sharing a size, then size plus a head/tail SHA-256, then size plus a full-content SHA-256.
 * WaitReporting blocks on each phase and emits progress snapshots read from counters that the
 * workers update with Interlocked; cancellation makes Analyze return null.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Security.Cryptography;
using System.Threading;
using Odak.Models;

namespace Odak.FileAnalysis;

public sealed class FileAnalysisService
{
    /// <summary>
    /// Size of each head and tail window; files up to twice this (128KB) are read completely in
    /// partial mode, so their partial hash already equals a full-content hash.
    /// </summary>
    private const int PartialHashBytes = 64 * 1024;
    /// <summary>
    /// Full-mode chunk size; the pooled array may be larger than requested, but every read is
    /// capped at this length.
    /// </summary>
    private const int ReadBufferBytes = 1024 * 1024;
    /// <summary>
    /// Polling interval for WaitReporting, giving roughly five progress reports per second while a
    /// phase runs.
    /// </summary>
    private const int ReportIntervalMs = 200;

    /// <summary>
    /// Photo extensions accepted in addition to FileTypeHelper.IsImageExtension; the comparer is
    /// case-insensitive, although Analyze also lowercases extensions before calling Categorize.
    /// </summary>
    private static readonly HashSet<string> PhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp",
        ".heic", ".heif", ".avif", ".ico", ".svg", ".raw", ".cr2", ".cr3", ".nef", ".arw",
        ".dng", ".orf", ".rw2", ".raf", ".srw", ".pef", ".psd", ".jxl", ".emf", ".wmf"
    };

    /// <summary>
    /// Document extensions accepted in addition to FileTypeHelper.IsDocumentExtension, using the
    /// same case-insensitive matching.
    /// </summary>
    private static readonly HashSet<string> ExtraDocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xlsm", ".xlsb", ".docm", ".dotx", ".dot", ".pptm", ".ppsx", ".pps", ".potx", ".xps", ".oxps",
        ".htm", ".html", ".mht", ".mhtml", ".xml", ".json", ".log", ".msg", ".eml", ".one", ".pub",
        ".vsd", ".vsdx", ".tex", ".djvu", ".fb2", ".pages", ".numbers", ".key", ".hwp", ".wpd", ".wps"
    };

    /// <summary>
    /// The checks run in a fixed order and the first match wins, so an extension recognised as both
    /// video and image is categorised as Video.
    /// </summary>
    public static FileAnalysisCategory Categorize(string extension)
    {
        // Files without an extension arrive here as an empty string and fall into Other.
        if (string.IsNullOrEmpty(extension)) return FileAnalysisCategory.Other;

        if (Common.FileTypeHelper.IsVideoExtension(extension)) return FileAnalysisCategory.Video;
        if (PhotoExtensions.Contains(extension) || Common.FileTypeHelper.IsImageExtension(extension)) return FileAnalysisCategory.Photo;
        if (Common.FileTypeHelper.IsAudioExtension(extension)) return FileAnalysisCategory.Audio;
        if (Common.FileTypeHelper.IsDocumentExtension(extension) || ExtraDocumentExtensions.Contains(extension)) return FileAnalysisCategory.Document;

        return FileAnalysisCategory.Other;
    }

    /// <summary>
    /// The token is not passed to Task.Run, so Analyze always starts and observes cancellation
    /// itself, returning null instead of producing a canceled task.
    /// </summary>
    public Task<FileAnalysisResult?> AnalyzeAsync(
        string rootFolder,
        bool includeSubfolders,
        bool includeHidden,
        IProgress<FileAnalysisProgress>? progress,
        CancellationToken token,
        int maxFiles = int.MaxValue)
    {
        return Task.Run(() => Analyze(rootFolder, includeSubfolders, includeHidden, progress, token, maxFiles), CancellationToken.None);
    }

    private static FileAnalysisResult? Analyze(
        string rootFolder,
        bool includeSubfolders,
        bool includeHidden,
        IProgress<FileAnalysisProgress>? progress,
        CancellationToken token,
        int maxFiles)
    {
        // Measures the whole run; Duration is only recorded when the analysis completes.
        var sw = Stopwatch.StartNew();
        // Zero or a negative value means no limit, and FileLimit stores this effective value.
        if (maxFiles <= 0) maxFiles = int.MaxValue;

        var result = new FileAnalysisResult
        {
            RootFolder = rootFolder,
            AnalyzedAt = DateTime.Now,
            FileLimit = maxFiles
        };
        // Every category gets a stat object up front, so later indexer lookups never miss and
        // empty categories still appear with zero counts.
        foreach (FileAnalysisCategory category in Enum.GetValues(typeof(FileAnalysisCategory)))
            result.Categories[category] = new CategoryStat { Category = category };

        // Phase 1: pull-based, multi-threaded directory enumeration. Directories are queued and
        // several workers (or IO threads) enumerate in parallel; a directory-per-thread model leaves
        // workers idle on big folders and cannot exploit NAS latency hiding.
        const FileAttributes skipMask = FileAttributes.ReparsePoint | FileAttributes.Offline;
        // Reparse points and offline entries are always skipped, so enumeration never follows
        // links into other trees; hidden and system entries are skipped too unless includeHidden
        // is set.
        var attributesMask = includeHidden ? skipMask : skipMask | FileAttributes.Hidden | FileAttributes.System;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            // An unreadable folder throws, so the catch below counts it as inaccessible.
            IgnoreInaccessible = false,
            AttributesToSkip = attributesMask,
            ReturnSpecialDirectories = false,
            // Reads metadata for all entries of one directory inside a single FindNextFile call,
            // cutting per-file overhead dramatically on network shares
            BufferSize = 64 * 1024
        };

        var queue = new ConcurrentQueue<string>();
        queue.Enqueue(rootFolder);
        // Incremented before a directory is enqueued and decremented in a finally after it is
        // enumerated, so it reaches zero only when no worker can still add subfolders.
        int pendingDirs = 1; // directories queued or being enumerated
        int fileCount = 0;
        long byteCount = 0;
        int folderCount = 0;
        int inaccessible = 0;
        // Int flag (0 or 1) so it can be set with Interlocked and read with Volatile across
        // workers.
        int limitReached = 0;
        // Written by many threads without a lock; a reference write is atomic, so progress simply
        // shows some recently visited path.
        string currentPath = rootFolder;

        // Filled only in each worker's finally, under allLock.
        var all = new List<AnalyzedFile>();
        var allLock = new object();

        // One worker per core, clamped to 2..12: 4 cores give 4 workers, 32 cores give 12.
        int workers = Math.Clamp(Environment.ProcessorCount, 2, 12);
        var enumTasks = new Task[workers];
        for (int w = 0; w < workers; w++)
        {
            // LongRunning gives each worker a dedicated thread because workers block on IO and
            // sleep-poll instead of returning to the pool.
            enumTasks[w] = Task.Factory.StartNew(() =>
            {
                // A per-worker list avoids taking a lock for every file.
                var local = new List<AnalyzedFile>(4096);
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        // Once the limit is hit, every worker stops taking directories and
                        // anything still queued is abandoned.
                        if (Volatile.Read(ref limitReached) == 1) break;
                        if (!queue.TryDequeue(out var dir))
                        {
                            // An empty queue with pending directories means another worker may
                            // still enqueue subfolders, so this worker waits 1 ms and retries
                            // instead of exiting.
                            if (Volatile.Read(ref pendingDirs) == 0) break;
                            Thread.Sleep(1);
                            continue;
                        }

                        try
                        {
                            Interlocked.Increment(ref folderCount);
                            currentPath = dir;
                            // The transform copies each FileSystemEntry into an Entry while it is
                            // still valid, and directories are listed one level at a time because
                            // recursion is done through the queue.
                            var enumerator = new FileSystemEnumerable<Entry>(dir,
                                static (ref FileSystemEntry e) => new Entry(ref e), options);
                            // Enumeration is lazy, so an access error can surface mid-loop; files
                            // already added from a directory that fails part-way stay in the local
                            // list.
                            foreach (var entry in enumerator)
                            {
                                if (entry.IsDirectory)
                                {
                                    if (includeSubfolders)
                                    {
                                        Interlocked.Increment(ref pendingDirs);
                                        queue.Enqueue(entry.FullPath);
                                    }
                                    continue;
                                }

                                // Increment returns the new count, so with maxFiles = 1000 the
                                // call returning 1001 sets the flag and that file is dropped;
                                // other workers can push fileCount further past the limit, which
                                // is why progress clamps it and TotalFiles uses all.Count.
                                if (Interlocked.Increment(ref fileCount) > maxFiles)
                                {
                                    Interlocked.Exchange(ref limitReached, 1);
                                    break;
                                }

                                // Lowercased so extension statistics group ".JPG" with ".jpg".
                                string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                                local.Add(new AnalyzedFile
                                {
                                    FullPath = entry.FullPath,
                                    FileName = entry.Name,
                                    Directory = dir,
                                    Extension = ext,
                                    Size = entry.Length,
                                    Created = entry.Created,
                                    Modified = entry.Modified,
                                    Category = Categorize(ext)
                                });
                                // Feeds progress only; the final byte total is recomputed from the
                                // merged list.
                                Interlocked.Add(ref byteCount, entry.Length);
                            }
                        }
                        catch
                        {
                            // Any failure (access denied, folder removed) counts the directory as
                            // inaccessible; it was already counted in folderCount.
                            Interlocked.Increment(ref inaccessible);
                        }
                        finally
                        {
                            // Must run even on failure, or pendingDirs would never reach zero and
                            // idle workers would poll forever.
                            Interlocked.Decrement(ref pendingDirs);
                        }
                    }
                }
                finally
                {
                    // Merging in finally keeps the files a worker collected before it stopped for
                    // cancellation or the limit.
                    lock (allLock) all.AddRange(local);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        WaitReporting(Task.WhenAll(enumTasks), () =>
            progress?.Report(new FileAnalysisProgress
            {
                Phase = FileAnalysisPhase.Scan,
                FilesFound = Math.Min(Volatile.Read(ref fileCount), maxFiles),
                BytesFound = Interlocked.Read(ref byteCount),
                CurrentPath = currentPath
            }));

        if (token.IsCancellationRequested) return null;

        result.LimitReached = limitReached == 1;
        result.FolderCount = folderCount;
        result.InaccessibleCount = inaccessible;
        // Never exceeds maxFiles, because over-limit files are not added.
        result.TotalFiles = all.Count;

        var extStats = new Dictionary<FileAnalysisCategory, Dictionary<string, ExtensionStat>>();
        foreach (FileAnalysisCategory category in Enum.GetValues(typeof(FileAnalysisCategory)))
            extStats[category] = new Dictionary<string, ExtensionStat>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in all)
        {
            result.TotalBytes += file.Size;
            var cat = result.Categories[file.Category];
            cat.Count++;
            cat.Size += file.Size;

            var catExt = extStats[file.Category];
            if (!catExt.TryGetValue(file.Extension, out var es))
                catExt[file.Extension] = es = new ExtensionStat { Extension = file.Extension };
            es.Count++;
            es.Size += file.Size;
        }

        foreach (var kv in extStats)
        {
            var cat = result.Categories[kv.Key];
            // A category holding 250 MB of a 1000 MB total gets 25.0; a zero total yields 0
            // instead of dividing by zero.
            cat.SharePercent = result.TotalBytes > 0 ? cat.Size * 100.0 / result.TotalBytes : 0;
            // Extensions are listed largest total size first, with file count breaking ties.
            foreach (var es in kv.Value.Values.OrderByDescending(e => e.Size).ThenByDescending(e => e.Count))
                cat.Extensions.Add(es);
        }

        // Phase 2: duplicate detection. Partial hash (head + tail) first, then full hash only for
        // survivors.

        // Candidates: files whose size is shared by at least two files (size-0 files never qualify)
        var sizeCandidates = all
            .Where(f => f.Size > 0)
            .GroupBy(f => f.Size)
            .Where(g => g.Count() > 1)
            .SelectMany(g => g)
            .ToList();

        // Each candidate costs up to 128KB of partial reading, and larger files are also assumed
        // to need a full read: a 1 MB file counts 128KB + 1 MB. The estimate is corrected once the
        // partial phase has filtered the files.
        long partialWork = sizeCandidates.Sum(f => Math.Min(f.Size, PartialHashBytes * 2L));
        long fullWork = sizeCandidates.Where(f => f.Size > PartialHashBytes * 2L).Sum(f => f.Size);
        long totalWork = partialWork + fullWork;
        long doneWork = 0;
        int filesDone = 0;
        int filesTotal = sizeCandidates.Count;

        // Network roots get fewer concurrent readers: partial hashing uses 4 there and 4..16 by
        // core count locally, and full hashing uses 2 there and half the cores clamped to 2..6
        // locally (8 cores give 4).
        bool isNetwork = IsNetworkPath(rootFolder);
        var partialOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = isNetwork ? 4 : Math.Clamp(Environment.ProcessorCount, 4, 16)
        };
        var fullOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = isNetwork ? 2 : Math.Clamp(Environment.ProcessorCount / 2, 2, 6)
        };

        var partial = new ConcurrentDictionary<AnalyzedFile, string>();

        WaitReporting(Task.Run(() =>
        {
            Parallel.ForEach(sizeCandidates, partialOptions, (f, state) =>
            {
                if (token.IsCancellationRequested) { state.Stop(); return; }
                currentPath = f.FullPath;
                // A null hash (read error or cancellation) removes the file from duplicate
                // detection, but its work is still counted so the bar completes.
                string? h = TryHash(f.FullPath, f.Size, partialOnly: true, token, null);
                if (h != null) partial[f] = h;
                Interlocked.Add(ref doneWork, Math.Min(f.Size, (long)PartialHashBytes * 2));
                Interlocked.Increment(ref filesDone);
            });
        }), () =>
            progress?.Report(new FileAnalysisProgress
            {
                Phase = FileAnalysisPhase.Hash,
                FilesFound = all.Count,
                BytesFound = result.TotalBytes,
                DoneBytes = Interlocked.Read(ref doneWork),
                TotalBytes = Interlocked.Read(ref totalWork),
                Processed = Volatile.Read(ref filesDone),
                Total = Volatile.Read(ref filesTotal),
                CurrentPath = currentPath
            }));

        if (token.IsCancellationRequested) return null;

        // Files whose partial hash failed are excluded; groups key on size plus hash, so equal
        // hashes of different-sized files never match.
        var partialGroups = sizeCandidates
            .Where(partial.ContainsKey)
            .GroupBy(f => (f.Size, Hash: partial[f]))
            .Where(g => g.Count() > 1)
            .SelectMany(g => g)
            .ToList();

        // Only files above 128KB need a second read; taking the largest first starts the long
        // reads early instead of leaving them as a tail at the end.
        var needFull = partialGroups.Where(f => f.Size > PartialHashBytes * 2).OrderByDescending(f => f.Size).ToList();
        // Shrinks the estimate to the full reads actually needed, and each re-read file is counted
        // again as a processed item.
        Interlocked.Exchange(ref totalWork, partialWork + needFull.Sum(f => f.Size));
        Interlocked.Add(ref filesTotal, needFull.Count);

        var full = new ConcurrentDictionary<AnalyzedFile, string>();
        // Files <= 128KB were fully covered by the partial hash (head + tail overlap)
        foreach (var f in partialGroups.Where(f => f.Size <= PartialHashBytes * 2)) full[f] = partial[f];

        WaitReporting(Task.Run(() =>
        {
            // NoBuffering: files are handed out one at a time, largest first,
            // instead of being buffered in chunks per worker
            Parallel.ForEach(Partitioner.Create(needFull, EnumerablePartitionerOptions.NoBuffering), fullOptions, (f, state) =>
            {
                if (token.IsCancellationRequested) { state.Stop(); return; }
                currentPath = f.FullPath;
                // Local to this file; the read callback runs synchronously inside TryHash on the
                // same thread.
                long bytesRead = 0;
                string? h = TryHash(f.FullPath, f.Size, partialOnly: false, token, read =>
                {
                    bytesRead += read;
                    Interlocked.Add(ref doneWork, read);
                });
                // Settle the work total for this file so the bar doesn't stall
                if ((h != null || !token.IsCancellationRequested) && bytesRead < f.Size)
                    Interlocked.Add(ref doneWork, f.Size - bytesRead);
                // Files whose full hash failed are left out of the final groups.
                if (h != null) full[f] = h;
                Interlocked.Increment(ref filesDone);
            });
        }), () =>
            progress?.Report(new FileAnalysisProgress
            {
                Phase = FileAnalysisPhase.Hash,
                FilesFound = all.Count,
                BytesFound = result.TotalBytes,
                DoneBytes = Interlocked.Read(ref doneWork),
                TotalBytes = Interlocked.Read(ref totalWork),
                Processed = Volatile.Read(ref filesDone),
                Total = Volatile.Read(ref filesTotal),
                CurrentPath = currentPath
            }));

        if (token.IsCancellationRequested) return null;

        // Within a group, files are ordered by creation time and then by path, so the oldest copy
        // comes first; groups wasting the most bytes come first.
        var groups = partialGroups
            .Where(full.ContainsKey)
            .GroupBy(f => (f.Size, Hash: full[f]))
            .Where(g => g.Count() > 1)
            .Select(g => new DuplicateGroup
            {
                Hash = g.Key.Hash,
                FileSize = g.Key.Size,
                Files = g.OrderBy(f => f.Created).ThenBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase).ToList()
            })
            .OrderByDescending(g => g.WastedBytes)
            .ThenByDescending(g => g.Count)
            .ToList();

        // Groups are numbered from 1 in their final sorted order.
        int n = 1;
        foreach (var group in groups)
        {
            group.Number = n++;
            // The group is attributed to the first (oldest) file's category; one copy is treated
            // as the original, so a group of 3 adds 2 duplicates.
            var cat = result.Categories[group.Files[0].Category];
            cat.DuplicateCount += group.Count - 1;
            cat.DuplicateWastedBytes += group.WastedBytes;
            result.DuplicateGroups.Add(group);
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Runs a producer task while emitting progress (IProgress is marshalled, preserving event order).
    /// </summary>
    private static void WaitReporting(Task task, Action report)
    {
        while (true)
        {
            try
            {
                // Returns true once the task has finished; the loop then exits without reporting
                // and the single final report follows.
                if (task.Wait(ReportIntervalMs)) break;
            }
            catch (AggregateException)
            {
                break; // task faulted or canceled; rethrown below
            }
            // Reached only after a timed-out wait, so reports come every ReportIntervalMs while
            // the task runs.
            report();
        }
        report(); // final emit reflects the completed state
        task.GetAwaiter().GetResult(); // rethrow producer errors / OperationCanceledException
    }

    private static bool IsNetworkPath(string path)
    {
        try
        {
            // A UNC prefix means a network share without needing a drive lookup.
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) return true; // UNC
            string? root = Path.GetPathRoot(path);
            // Mapped drives are detected by drive type; any exception (invalid path, unavailable
            // drive) makes the path count as local.
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Partial mode: first 64KB + last 64KB (the whole file for small files).
    /// Full mode: complete file, streamed in 1MB chunks.
    /// Returns null on read failure or cancellation.
    /// </summary>
    private static string? TryHash(string path, long size, bool partialOnly, CancellationToken token, Action<int>? onRead)
    {
        try
        {
            // Sharing ReadWrite and Delete lets files held open by other programs still be read; a
            // buffer size of 1 disables FileStream's own buffering for full reads.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: partialOnly ? 4096 : 1, // sequential full reads: no internal buffer needed
                partialOnly ? FileOptions.RandomAccess : FileOptions.SequentialScan);
            // The digest is returned as an uppercase hex string from Convert.ToHexString.
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            if (partialOnly)
            {
                // The same buffer holds the head first and is then reused for the second read.
                var head = new byte[PartialHashBytes];
                int read = ReadFully(stream, head, head.Length);
                hasher.AppendData(head, 0, read);

                // For a 200KB file the tail read covers bytes 136KB–200KB with no overlap; for a
                // 100KB file the second read continues from offset 64KB and takes the remaining
                // 36KB, so the whole file is hashed in order.
                if (size > PartialHashBytes * 2L)
                {
                    stream.Seek(-PartialHashBytes, SeekOrigin.End);
                    read = ReadFully(stream, head, head.Length);
                    hasher.AppendData(head, 0, read);
                }
                else if (size > PartialHashBytes)
                {
                    // 64KB < size <= 128KB: both windows overlap; hash the entire file instead of head+tail
                    read = ReadFully(stream, head, head.Length);
                    hasher.AppendData(head, 0, read);
                }
                // <= 64KB: already hashed by head (which may be 0 bytes for empty files)
            }
            else
            {
                // Rented rather than allocated, so parallel full reads do not create a fresh 1MB
                // array per file.
                var buffer = ArrayPool<byte>.Shared.Rent(ReadBufferBytes);
                try
                {
                    int chunk;
                    // Reads until end of stream, so the hash follows the file's current length
                    // even if it differs from the size recorded during the scan.
                    while ((chunk = stream.Read(buffer, 0, ReadBufferBytes)) > 0)
                    {
                        // Checked after each chunk, so a large file stops within about 1MB of
                        // reading once cancellation is requested.
                        if (token.IsCancellationRequested) return null;
                        hasher.AppendData(buffer, 0, chunk);
                        onRead?.Invoke(chunk);
                    }
                }
                finally
                {
                    // Returned in finally so the pooled array is released even when returning null
                    // on cancellation.
                    ArrayPool<byte>.Shared.Return(buffer);
                }
            }

            return Convert.ToHexString(hasher.GetHashAndReset());
        }
        catch
        {
            // Any open, seek or read failure is reported as null instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Reads exactly up to count bytes, looping because Stream.Read may legally return partial
    /// reads (network shares, remote sources).
    /// </summary>
    private static int ReadFully(Stream s, byte[] buffer, int count)
    {
        int total = 0;
        while (total < count)
        {
            int read = s.Read(buffer, total, count - total);
            // A read of 0 means end of stream, so the returned count is below count only when the
            // file is shorter than requested.
            if (read <= 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Copies the needed values out of FileSystemEntry, which is a ref struct valid only inside the
    /// transform callback.
    /// </summary>
    private readonly struct Entry
    {
        public readonly bool IsDirectory;
        public readonly string FullPath;
        public readonly string Name;
        public readonly long Length;
        public readonly DateTime Created;
        public readonly DateTime Modified;

        public Entry(ref FileSystemEntry e)
        {
            IsDirectory = e.IsDirectory;
            FullPath = e.ToFullPath();
            Name = e.FileName.ToString();
            // Directories report 0 so no length is read for them.
            Length = e.IsDirectory ? 0 : e.Length;
            // Timestamps are stored in local time, which is the order used to pick the oldest copy
            // in a duplicate group.
            Created = e.CreationTimeUtc.LocalDateTime;
            Modified = e.LastWriteTimeUtc.LocalDateTime;
        }
    }
}
