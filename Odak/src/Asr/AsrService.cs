using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Odak.Asr.Pipeline;
using Odak.Common;
using Odak.Localization;
using Odak.Models;
using Serilog;
using Whisper.net;

[assembly: InternalsVisibleTo("Odak.Tests")]

namespace Odak.Asr
{
    /// <summary>
    /// Speech to text with Whisper (Whisper.net). One service serves the speech window, dictation
    /// and indexing: the model stays loaded between calls, and one transcription runs at a time.
    /// A recording is decoded to 16 kHz mono, cut into chunks at pauses, given a language per chunk
    /// (<see cref="AsrLanguageResolver"/>) and transcribed chunk by chunk.
    /// </summary>
    public class AsrService
    {
        /// <summary>Folder and file of the model when <see cref="AsrSettings.ModelPath"/> is empty, under the program folder.</summary>
        public const string ModelFolderName = "AsrModels";
        public const string DefaultModelFileName = "ggml-large-v3-turbo.bin";

        /// <summary>The dedicated Kurmancî model, optional, beside the main model.</summary>
        public const string KurmanjiModelFileName = "ggml-kurmanji.bin";

        /// <summary>Share of a file's progress given to the language pass.</summary>
        private const double LanguageShare = 0.1;

        /// <summary>Chunks with less speech than this are not transcribed.</summary>
        private const double MinChunkSpeechSeconds = 0.3;

        public event Action<string> StatusReported;
        public event Action<double> ProgressReported;

        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly object _sync = new();
        private Engine _engine;
        private Engine _kurmanji;
        private bool _kurmanjiMissing;
        private Prefetched _prefetched;

        private sealed class Engine : IDisposable
        {
            public required string Path { get; init; }
            public required bool UseGpu { get; init; }
            public required WhisperFactory Factory { get; init; }
            private WhisperLanguageDetector _detector;
            public WhisperLanguageDetector Detector => _detector ??= new WhisperLanguageDetector(Factory);

            public void Dispose()
            {
                _detector?.Dispose();
                Factory.Dispose();
            }
        }

        private sealed class Prefetched
        {
            public required string Path { get; init; }
            public required int MaxSeconds { get; init; }
            public required Task<float[]> Audio { get; init; }
        }

        public static string ResolveModelPath(AsrSettings settings) =>
            string.IsNullOrWhiteSpace(settings?.ModelPath)
                ? Path.Combine(AppContext.BaseDirectory, ModelFolderName, DefaultModelFileName)
                : settings.ModelPath;

        /// <summary>Loads the model ahead of the first transcription.</summary>
        public async Task WarmUpEngineAsync(AsrSettings settings)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await Task.Run(() => MainEngine(settings)).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Length of the media in seconds, or 0 when it cannot be read.</summary>
        public async Task<double> GetMediaDurationAsync(string path, CancellationToken token)
        {
            try
            {
                return await Task.Run(() => AsrAudio.GetDuration(path), token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning(ex, "ASR: süre okunamadı. {File}", path);
                return 0;
            }
        }

        /// <summary>
        /// Transcribes a file, at most <paramref name="maxSeconds"/> of it (0: all), reporting
        /// through <see cref="StatusReported"/> and <see cref="ProgressReported"/>.
        /// </summary>
        public async Task<List<AsrSegment>> TranscribeAsync(string path, AsrSettings settings, CancellationToken token, int maxSeconds)
        {
            StatusReported?.Invoke(Loc.T("Asr_StatusDecoding"));
            ProgressReported?.Invoke(0);
            float[] samples = await TakeAudio(path, maxSeconds, token).ConfigureAwait(false);
            return await TranscribeCoreAsync(samples, 0, settings, false,
                s => StatusReported?.Invoke(s), p => ProgressReported?.Invoke(p), token).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts decoding the next file while the current one transcribes. A later
        /// <see cref="TranscribeAsync"/> of the same file and limit takes the result.
        /// </summary>
        public void PrefetchAudio(string path, AsrSettings settings, int maxSeconds, CancellationToken token)
        {
            var audio = Task.Run(() => AsrAudio.Decode(path, 0, maxSeconds, token), token);
            // A prefetch nobody takes must not leave an unobserved exception behind.
            audio.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            lock (_sync)
            {
                _prefetched = new Prefetched { Path = path, MaxSeconds = maxSeconds, Audio = audio };
            }
        }

        public void DiscardPrefetched()
        {
            lock (_sync)
            {
                _prefetched = null;
            }
        }

        private Task<float[]> TakeAudio(string path, int maxSeconds, CancellationToken token)
        {
            lock (_sync)
            {
                var ready = _prefetched;
                _prefetched = null;
                if (ready != null && ready.MaxSeconds == maxSeconds
                    && string.Equals(ready.Path, path, StringComparison.OrdinalIgnoreCase) && !ready.Audio.IsCanceled)
                {
                    return ready.Audio;
                }
            }
            return Task.Run(() => AsrAudio.Decode(path, 0, maxSeconds, token), token);
        }

        /// <summary>
        /// Transcribes 16 kHz mono samples from the microphone. An interim pass skips the
        /// language re-check, since its text is replaced by the final pass anyway.
        /// </summary>
        public Task<List<AsrSegment>> TranscribeSamplesAsync(float[] samples, AsrSettings settings, CancellationToken token, bool interim)
            => TranscribeCoreAsync(samples, 0, settings, interim, null, null, token);

        /// <summary>
        /// Transcribes <paramref name="maxSeconds"/> (0: all) from <paramref name="startSeconds"/>
        /// on for indexing, reporting through the given progress objects only. Past
        /// <paramref name="timeout"/> it is cancelled (an <see cref="OperationCanceledException"/>
        /// while <paramref name="token"/> is not cancelled).
        /// </summary>
        public async Task<AsrRangeResult> TranscribeRangeAsync(string path, AsrSettings settings, int startSeconds, int maxSeconds,
            CancellationToken token, IProgress<string> status, IProgress<double> progress, TimeSpan timeout)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            if (timeout > TimeSpan.Zero)
            {
                cts.CancelAfter(timeout);
            }
            double total = await Task.Run(() => AsrAudio.GetDuration(path), cts.Token).ConfigureAwait(false);
            status?.Report(Loc.T("Asr_StatusDecoding"));
            float[] samples = await Task.Run(() => AsrAudio.Decode(path, startSeconds, maxSeconds, cts.Token), cts.Token).ConfigureAwait(false);
            var segments = await TranscribeCoreAsync(samples, startSeconds, settings, false,
                s => status?.Report(s), p => progress?.Report(p), cts.Token).ConfigureAwait(false);
            return new AsrRangeResult { Segments = segments, TotalSeconds = total };
        }

        /// <summary>
        /// Frees the loaded models. A transcription still running keeps them; the next call after
        /// it loads again.
        /// </summary>
        public void StopAllWorkers()
        {
            if (!_gate.Wait(0))
            {
                return;
            }
            try
            {
                UnloadEngines();
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task<List<AsrSegment>> TranscribeCoreAsync(float[] samples, double offsetSeconds, AsrSettings settings, bool interim,
            Action<string> status, Action<double> progress, CancellationToken token)
        {
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                return await Task.Run(() => RunAsync(samples, offsetSeconds, settings, interim, status, progress, token), token).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task<List<AsrSegment>> RunAsync(float[] samples, double offsetSeconds, AsrSettings settings, bool interim,
            Action<string> status, Action<double> progress, CancellationToken token)
        {
            var engine = MainEngine(settings, status);

            // "auto" prefers the interface language, then the other of Turkish and English, and
            // lets chunks switch; a chosen language holds for the whole recording.
            bool auto = string.IsNullOrWhiteSpace(settings.Language) || string.Equals(settings.Language, "auto", StringComparison.OrdinalIgnoreCase);
            string[] preferred = auto
                ? (Loc.Instance.Language == "en" ? new[] { "en", "tr" } : new[] { "tr", "en" })
                : new[] { settings.Language };
            Func<IAsrLanguageDetector> kurmanji = auto || settings.Language == AsrLanguageResolver.Kurmanji
                ? () => KurmanjiEngine(settings)?.Detector
                : null;

            var chunks = AsrSignal.Split(samples);
            status?.Invoke(Loc.T("Asr_StatusLanguage"));
            var resolver = new AsrLanguageResolver(engine.Detector, kurmanji, preferred,
                c => AsrSignal.Slice(samples, c),
                m => Log.Debug("ASR dil: {Message}", m),
                p => progress?.Invoke(p * LanguageShare))
            {
                AllowLanguageSwitch = auto,
            };
            var plan = resolver.Resolve(chunks, token);
            Log.Debug("ASR dil planı: {Dominant} ({Languages}) {Summary}", plan.Dominant, string.Join(",", plan.Languages), plan.Summary);

            var segments = new List<AsrSegment>();
            double total = Math.Max(1e-6, chunks.Sum(c => c.End - c.Start));
            double done = 0;
            status?.Invoke(Loc.T("Asr_StatusTranscribing"));
            foreach (var chunk in chunks)
            {
                token.ThrowIfCancellationRequested();
                double share = (chunk.End - chunk.Start) / total, before = done / total;
                done += chunk.End - chunk.Start;
                if (chunk.SpeechSeconds < MinChunkSpeechSeconds)
                {
                    continue;
                }
                var prepared = AsrSignal.PrepareForModel(AsrSignal.Slice(samples, chunk));
                Action<double> chunkProgress = p => progress?.Invoke(LanguageShare + (1 - LanguageShare) * (before + share * p));
                var raw = await TranscribeChunkAsync(engine, chunk, prepared, settings, chunkProgress, token).ConfigureAwait(false);
                if (!interim)
                {
                    string retry = resolver.Recheck(chunk, string.Join(" ", raw.Select(s => s.Text)));
                    if (retry != null)
                    {
                        Log.Debug("ASR: {Start}s {From} yerine {To} ile yeniden", chunk.Start, chunk.Language, retry);
                        chunk.Language = retry;
                        raw = await TranscribeChunkAsync(engine, chunk, prepared, settings, chunkProgress, token).ConfigureAwait(false);
                    }
                }
                raw = resolver.FilterNonSpeech(chunk, raw, prepared);
                foreach (var seg in raw)
                {
                    string text = AsrTextCleaner.CleanText(seg.Text);
                    if (text.Length == 0) continue;
                    segments.Add(new AsrSegment
                    {
                        Text = text,
                        Language = seg.Language,
                        Start = offsetSeconds + seg.Start,
                        End = offsetSeconds + seg.End,
                    });
                }
                progress?.Invoke(LanguageShare + (1 - LanguageShare) * done / total);
            }
            progress?.Invoke(1);
            return segments;
        }

        private async Task<List<AsrRawSegment>> TranscribeChunkAsync(Engine engine, AsrChunk chunk, float[] prepared, AsrSettings settings,
            Action<double> progress, CancellationToken token)
        {
            // Kurmancî goes to its own model under the code that model was trained with; without
            // that model it is transcribed as Turkish, the language the main model hears in it.
            var model = engine;
            string language = string.IsNullOrEmpty(chunk.Language) ? "auto" : chunk.Language;
            if (chunk.Language == AsrLanguageResolver.Kurmanji)
            {
                var kurmanji = KurmanjiEngine(settings);
                model = kurmanji ?? engine;
                language = kurmanji != null ? AsrLanguageResolver.KurmanjiWhisperCode : "tr";
            }
            var builder = model.Factory.CreateBuilder()
                .WithLanguage(language)
                .WithProbabilities()
                .WithProgressHandler(p => progress(p / 100.0));
            var result = new List<AsrRawSegment>();
            await using var processor = builder.Build();
            await foreach (var s in processor.ProcessAsync(prepared, token).ConfigureAwait(false))
            {
                result.Add(new AsrRawSegment(chunk.Start + s.Start.TotalSeconds, chunk.Start + s.End.TotalSeconds, s.Text, s.Probability,
                    chunk.Language.Length > 0 ? chunk.Language : s.Language));
            }
            return result;
        }

        private Engine MainEngine(AsrSettings settings, Action<string> status = null)
        {
            string path = ResolveModelPath(settings);
            lock (_sync)
            {
                if (_engine != null && _engine.UseGpu == settings.UseGpu && string.Equals(_engine.Path, path, StringComparison.OrdinalIgnoreCase))
                {
                    return _engine;
                }
                UnloadEngines();
                status?.Invoke(Loc.T("Asr_StatusLoadingModel"));
                _engine = Load(path, settings.UseGpu);
                return _engine;
            }
        }

        /// <summary>Frees the main and Kurmancî models; the next call loads them again.</summary>
        private void UnloadEngines()
        {
            _engine?.Dispose();
            _engine = null;
            _kurmanji?.Dispose();
            _kurmanji = null;
            _kurmanjiMissing = false;
        }

        /// <summary>The Kurmancî model beside the main one, or null when it is not installed.</summary>
        private Engine KurmanjiEngine(AsrSettings settings)
        {
            lock (_sync)
            {
                if (_kurmanji != null || _kurmanjiMissing) return _kurmanji;
                string path = Path.Combine(Path.GetDirectoryName(ResolveModelPath(settings)) ?? string.Empty, KurmanjiModelFileName);
                if (!File.Exists(path))
                {
                    _kurmanjiMissing = true;
                    return null;
                }
                _kurmanji = Load(path, settings.UseGpu);
                return _kurmanji;
            }
        }

        private static Engine Load(string path, bool useGpu)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(Loc.F("Asr_ModelMissingFormat", path), path);
            }
            Log.Information("ASR modeli yükleniyor: {Path} (GPU: {Gpu})", path, useGpu);
            var factory = WhisperFactory.FromPath(path, new WhisperFactoryOptions { UseGpu = useGpu });
            return new Engine { Path = path, UseGpu = useGpu, Factory = factory };
        }

        /// <summary>
        /// Takes a frame from about a tenth into the video (at most 5 s in) and writes it as a JPEG
        /// to the ASR temp folder. Null when the file has no picture or Windows cannot read it.
        /// </summary>
        public async Task<string> ExtractPreviewFrameAsync(string path)
        {
            try
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
                var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
                var composition = new Windows.Media.Editing.MediaComposition();
                composition.Clips.Add(clip);
                var at = TimeSpan.FromSeconds(Math.Min(5, clip.OriginalDuration.TotalSeconds / 10));
                using var image = await composition.GetThumbnailAsync(at, 0, 0, Windows.Media.Editing.VideoFramePrecision.NearestKeyFrame);
                Directory.CreateDirectory(TempFileCleanup.AsrTempFolder);
                string target = Path.Combine(TempFileCleanup.AsrTempFolder, "frame_" + Guid.NewGuid().ToString("N") + ".jpg");
                using (var output = File.Create(target))
                using (var input = image.AsStreamForRead())
                {
                    await input.CopyToAsync(output).ConfigureAwait(false);
                }
                return target;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ASR: önizleme karesi alınamadı. {File}", path);
                return null;
            }
        }
    }
}
