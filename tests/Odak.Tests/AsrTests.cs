/*
 * Exercises the speech-recognition pipeline with synthetic tones in place of the Whisper model.
 * ToneDetector turns a tone's pitch into a language reading, Recording builds tone-and-silence
 * signals, and the Resolver helper splits them into chunks and puts a language resolver over them.
 * The resolver tests check per-chunk languages, the plan summary and the Kurmanji path. The
 * remaining tests cover signal levelling, splitting, text cleaning, WAV decoding and the
 * transcription service's missing-model error.
 */
using NAudio.Wave;
using Odak.Asr;
using Odak.Asr.Pipeline;

namespace Odak.Tests;

public class AsrTests
{
    /// <summary>
    /// Every synthetic signal and sample count here uses the pipeline's own sample rate, so
    /// Recording's seconds and the detector's pitch arithmetic agree with AsrSignal.
    /// </summary>
    private const int Rate = AsrSignal.SampleRate;

    /// <summary>
    /// Stands in for the Whisper model: the tone's frequency says the language (its zero
    /// crossings give the pitch), and a language outside the candidates reads as the first
    /// candidate with what is left of the probability.
    /// </summary>
    private sealed class ToneDetector(Dictionary<int, (string Language, float Probability)> byPitch) : IAsrLanguageDetector
    {
        /// <summary>
        /// Counts Detect calls, so a test can check how often the model would have run.
        /// </summary>
        public int Calls;

        public (string Language, float Probability) Detect(float[] samples, string[] candidates)
        {
            Calls++;
            // Only samples above 1e-3 in magnitude count as sounding, so the half-second silences
            // Recording adds do not lengthen the time the crossings are divided by.
            int crossings = 0, sounding = samples.Count(s => Math.Abs(s) > 1e-3);
            for (int i = 1; i < samples.Length; i++)
                if ((samples[i - 1] < 0) != (samples[i] < 0)) crossings++;
            // A sine of f Hz changes sign twice per cycle, so crossings / 2 / sounding seconds
            // gives f. Rounding to the nearest 100 absorbs the few extra crossings at tone edges;
            // for example, 25 s of 200 Hz gives about 10,000 crossings, and 10,000 / 2 / 25 = 200.
            int pitch = (int)Math.Round(crossings / 2.0 / (sounding / (double)Rate) / 100) * 100;
            // A pitch missing from the map throws KeyNotFoundException, so each test's tones must
            // use a pitch its detector lists.
            var (language, probability) = byPitch[pitch];
            // Outside the candidates, the reading falls to the first candidate with (1 − p) / 2.
            // An 800 Hz tone read as az at 0.5 becomes the first candidate at 0.25, and 600 Hz de
            // at 0.75 gives 0.125.
            return candidates.Contains(language) ? (language, probability) : (candidates[0], (1 - probability) / 2);
        }
    }

    /// <summary>
    /// Fails the test if the resolver ever calls the model.
    /// </summary>
    private sealed class ThrowingDetector : IAsrLanguageDetector
    {
        public (string Language, float Probability) Detect(float[] samples, string[] candidates) =>
            throw new InvalidOperationException("the model must not run");
    }

    /// <summary>
    /// Pitch to (language, probability). tr and en are strong readings, while de and az lie outside
    /// the default tr/en candidates and have lower probabilities.
    /// </summary>
    private static readonly Dictionary<int, (string, float)> Pitches = new()
    {
        [200] = ("tr", 0.9f),
        [400] = ("en", 0.9f),
        [600] = ("de", 0.75f),
        [800] = ("az", 0.5f),
    };

    /// <summary>Tones of the given pitch and length, each followed by half a second of silence.</summary>
    private static float[] Recording(params (int Hz, double Seconds)[] parts)
    {
        var samples = new List<float>();
        foreach (var (hz, seconds) in parts)
        {
            // Each part is seconds × rate samples of a 0.3-amplitude sine; the 0.3 rad phase keeps
            // the first sample off zero.
            int n = (int)(seconds * Rate);
            for (int i = 0; i < n; i++) samples.Add(0.3f * (float)Math.Sin(2 * Math.PI * hz * i / Rate + 0.3));
            // Rate / 2 zeros add the half-second pause after every part, which gives Split a place
            // to cut; six 25 s parts make 6 × 25.5 = 153 s.
            samples.AddRange(new float[Rate / 2]);
        }
        return samples.ToArray();
    }

    /// <summary>
    /// Splits the recording with AsrSignal.Split and builds a resolver over those chunks. The slice
    /// delegate hands the detector each chunk's own samples, preferred defaults to tr then en, and
    /// with no Kurmanji factory a null goes through the null-forgiving operator.
    /// </summary>
    private static (AsrLanguageResolver Resolver, List<AsrChunk> Chunks) Resolver(float[] samples, IAsrLanguageDetector main,
        Func<IAsrLanguageDetector>? kurmanji = null, bool allowSwitch = true, params string[] preferred)
    {
        var chunks = AsrSignal.Split(samples);
        var resolver = new AsrLanguageResolver(main, kurmanji!, preferred.Length > 0 ? preferred : ["tr", "en"],
            c => AsrSignal.Slice(samples, c)) { AllowLanguageSwitch = allowSwitch };
        return (resolver, chunks);
    }

    [Fact]
    public void Resolve_GivesEachChunkOfATurkishEnglishDialogItsLanguage()
    {
        // Three 25 s tones at the Turkish pitch, then three at the English one. Each pause lets
        // Split give one chunk per tone, which the six-chunk assertion checks.
        var samples = Recording((200, 25), (200, 25), (200, 25), (400, 25), (400, 25), (400, 25));
        var (resolver, chunks) = Resolver(samples, new ToneDetector(Pitches));

        var plan = resolver.Resolve(chunks, CancellationToken.None);

        Assert.Equal(6, chunks.Count);
        Assert.Equal(["tr", "en"], plan.Languages);
        Assert.Equal(["tr", "tr", "tr", "en", "en", "en"], chunks.Select(c => c.Language));
    }

    [Fact]
    public void Resolve_DropsALoneOutsideLanguageItsNeighbourDoesNotConfirm()
    {
        // A single 600 Hz chunk sits between Turkish ones. The test expects it to be relabelled
        // Turkish and German to stay out of the plan's languages.
        var samples = Recording((200, 25), (200, 25), (200, 25), (600, 25), (200, 25), (200, 25));
        var (resolver, chunks) = Resolver(samples, new ToneDetector(Pitches));

        var plan = resolver.Resolve(chunks, CancellationToken.None);

        Assert.Equal(["tr"], plan.Languages);
        Assert.All(chunks, c => Assert.Equal("tr", c.Language));
    }

    [Theory]
    // A long chunk read weakly as an outside language goes to the boosted preferred language.
    [InlineData(25, "tr:0.25")]
    // A short one gets no head start and no switch on a guess: no probe, first preferred language.
    [InlineData(4, "örnek yok")]
    public void Resolve_WeakOutsideReading(double seconds, string summary)
    {
        // One 800 Hz tone is read as az at 0.5. With az outside the tr/en candidates, that becomes
        // tr at (1 − 0.5) / 2 = 0.25, the figure the 25 s case expects in the summary.
        var (resolver, chunks) = Resolver(Recording((800, seconds)), new ToneDetector(Pitches));

        var plan = resolver.Resolve(chunks, CancellationToken.None);

        // In both cases the dominant language must be the first preferred one.
        Assert.Equal("tr", plan.Dominant);
        Assert.Contains(summary, plan.Summary);
    }

    [Fact]
    public void Resolve_TurnsTurkishReadingsToKurmanjiWhenTheDedicatedModelHearsIt()
    {
        var samples = Recording((200, 25), (200, 25), (200, 25));
        // The dedicated model hears every 200 Hz chunk as the Kurmanji Whisper code at 0.5. The
        // plan must then report the separate Kurmanji constant rather than that code.
        var kurmanji = new ToneDetector(new() { [200] = (AsrLanguageResolver.KurmanjiWhisperCode, 0.5f) });
        var (resolver, chunks) = Resolver(samples, new ToneDetector(Pitches), () => kurmanji);

        var plan = resolver.Resolve(chunks, CancellationToken.None);

        Assert.Equal(AsrLanguageResolver.Kurmanji, plan.Dominant);
        Assert.All(chunks, c => Assert.Equal(AsrLanguageResolver.Kurmanji, c.Language));
    }

    [Fact]
    public void Resolve_KurmanjiModelThatFailsToLoadIsTriedOnceAndLeavesTurkish()
    {
        int loads = 0;
        var samples = Recording((200, 25), (200, 25), (200, 25));
        // The factory throws on every call and counts the calls; one call for three Turkish chunks
        // shows a failed load is not retried per chunk.
        var (resolver, chunks) = Resolver(samples, new ToneDetector(Pitches), () => { loads++; throw new FileNotFoundException(); });

        var plan = resolver.Resolve(chunks, CancellationToken.None);

        Assert.Equal("tr", plan.Dominant);
        Assert.Equal(1, loads);
    }

    [Fact]
    public void Resolve_OneChosenLanguageNeverRunsTheModel()
    {
        // English alone, with switching off: any call to ThrowingDetector fails the test, and even
        // the 200 Hz Turkish tone must come out as en.
        var (resolver, chunks) = Resolver(Recording((400, 25), (200, 25)), new ThrowingDetector(), allowSwitch: false, preferred: "en");

        var plan = resolver.Resolve(chunks, CancellationToken.None);

        Assert.Equal(["en"], plan.Languages);
        Assert.All(chunks, c => Assert.Equal("en", c.Language));
    }

    [Fact]
    public void FilterNonSpeech_DropsLongWordlessSegmentsOnlyWhenSpeechIsUnsure()
    {
        // A long, tagged, low-probability segment followed by a short confident one, both inside
        // one 23 s chunk.
        var segments = new List<AsrRawSegment>
        {
            new(0, 20, "[Müzik] la la", 0.4f, "tr"),
            new(20, 23, "bu bir deneme", 0.9f, "tr"),
        };
        // The two detectors differ only in how sure they are of the 800 Hz tone.
        var unsure = new ToneDetector(new() { [800] = ("tr", 0.5f) });
        var sure = new ToneDetector(new() { [800] = ("tr", 0.9f) });
        // Two seconds of 800 Hz, levelled the way model input is.
        var samples = AsrSignal.PrepareForModel(Recording((800, 2)));

        var chunk = new AsrChunk { Start = 0, End = 23, SpeechSeconds = 23 };
        var kept = Resolver(samples, unsure).Resolver.FilterNonSpeech(chunk, segments, samples);
        // A second resolver with the same detector runs over the same chunk object. Because Calls
        // must stay 1, the first verdict has to be reused rather than the detector being run
        // again.
        Resolver(samples, unsure).Resolver.FilterNonSpeech(chunk, segments, samples);
        // A fresh chunk with the sure detector: nothing is dropped, as the two-segment count
        // checks.
        var keptSure = Resolver(samples, sure).Resolver.FilterNonSpeech(new AsrChunk { End = 23, SpeechSeconds = 23 }, segments, samples);

        Assert.Equal(["bu bir deneme"], kept.Select(s => s.Text));
        Assert.Equal(1, unsure.Calls);
        Assert.Equal(2, keptSure.Count);
    }

    [Fact]
    public void Recheck_SwitchesOnConfirmedTextAndRetriesSparseText()
    {
        var samples = Recording((400, 25));
        var (resolver, chunks) = Resolver(samples, new ToneDetector(Pitches));
        var chunk = chunks[0];
        // The chunk is forced to a weak Turkish reading while its tone is English.
        chunk.Language = "tr";
        chunk.LanguageProbability = 0.5f;

        // A long English text switches the chunk outright.
        Assert.Equal("en", resolver.Recheck(chunk, "and then we went to the house, it is where they have the dog"));
        // Too little text to judge, so the detector is asked again and hears the 400 Hz tone as
        // en.
        Assert.Equal("en", resolver.Recheck(chunk, "hmm"));
        chunk.LanguageProbability = 0.9f;
        // With a strong 0.9 reading, sparse text makes no switch and Recheck returns null.
        Assert.Null(resolver.Recheck(chunk, "hmm"));
    }

    [Fact]
    public void PrepareForModel_RemovesOffsetAndLevelsWithinTheGainLimit()
    {
        // quiet carries a 0.2 offset under a 0.1 sine; faint is a 0.001 sine with no offset.
        float[] quiet = Enumerable.Range(0, Rate).Select(i => 0.2f + 0.1f * (float)Math.Sin(i / 5.0)).ToArray();
        float[] faint = Enumerable.Range(0, Rate).Select(i => 0.001f * (float)Math.Sin(i / 5.0)).ToArray();

        var levelled = AsrSignal.PrepareForModel(quiet);
        var capped = AsrSignal.PrepareForModel(faint);

        // Once the offset is gone, the 0.1 peak is raised to about 0.9, a gain of 9. The faint
        // signal stops near 0.02, so its gain is held near 20 instead of the 900 it would need.
        Assert.InRange(levelled.Average(), -0.01, 0.01);
        Assert.InRange(levelled.Max(Math.Abs), 0.89, 0.91);
        Assert.InRange(capped.Max(Math.Abs), 0.019, 0.021);
        // All-zero input stays all zeros, since there is no level to scale.
        Assert.All(AsrSignal.PrepareForModel(new float[100]), s => Assert.Equal(0f, s));
    }

    [Fact]
    public void Split_CutsAtThePauseAfterTwentySecondsAndNeverPastTwentyEight()
    {
        // 23 s of tone, a pause, then 40 s with no pause. The first cut must fall in that pause,
        // and the unbroken 40 s must still be cut into chunks of no more than 28 s.
        var samples = Recording((200, 23), (200, 40));

        var chunks = AsrSignal.Split(samples);

        Assert.InRange(chunks[0].End, 23, 23.5);
        // The first chunk's speech time is about its 23 s of tone, without most of the trailing
        // silence.
        Assert.InRange(chunks[0].SpeechSeconds, 22.5, 23.1);
        Assert.All(chunks, c => Assert.True(c.End - c.Start <= 28.01));
        // The last chunk ends at the recording's length to three decimals, so no tail is lost.
        Assert.Equal(samples.Length / (double)Rate, chunks[^1].End, 3);
    }

    [Fact]
    public void TextRules_CleanTagsAndLoopsAndCountSpacelessScripts()
    {
        // Bracket tags, the looped repeats of a word, the music sign and the double space are all
        // removed.
        Assert.Equal("merhaba dünya", AsrTextCleaner.CleanText("[Müzik] merhaba merhaba merhaba merhaba merhaba  dünya ♪"));
        // Each of the three CJK characters counts as a word, plus "text": 3 + 1 = 4.
        Assert.Equal(4, AsrTextLanguage.CountWords("日本語 text."));
        // Text made only of tags cleans to nothing, so it has no words.
        Assert.Equal(0, AsrTextLanguage.CountWords(AsrTextCleaner.CleanText("(alkış) [BLANK_AUDIO]")));
    }

    /// <summary>Two seconds of 44.1 kHz stereo: a 300 Hz tone, the right channel inverted at half level.</summary>
    private static string StereoWav()
    {
        string path = Path.Combine(Path.GetTempPath(), $"asr_{Guid.NewGuid():N}.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 2));
        for (int i = 0; i < 44100 * 2; i++)
        {
            // Left channel at 0.4, right at −0.2. The 0.08–0.12 peak the decode test expects
            // matches averaging them: (0.4 − 0.2) / 2 = 0.1.
            float s = 0.4f * (float)Math.Sin(2 * Math.PI * 300 * i / 44100);
            writer.WriteSample(s);
            writer.WriteSample(-s * 0.5f);
        }
        // The caller deletes the file.
        return path;
    }

    [Fact]
    public void Audio_DecodesWavTo16kMonoWithinTheLimit()
    {
        string path = StereoWav();
        try
        {
            // A 0-to-0 range decodes the whole file; 0-to-1 decodes one second, as the length
            // assertions show.
            var all = AsrAudio.Decode(path, 0, 0, CancellationToken.None);
            var first = AsrAudio.Decode(path, 0, 1, CancellationToken.None);

            Assert.Equal(2.0, AsrAudio.GetDuration(path), 2);
            // Two seconds at the pipeline rate, with a small margin.
            Assert.InRange(all.Length, 31900, 32100);
            Assert.Equal(Rate, first.Length);
            Assert.InRange(all.Max(), 0.08, 0.12);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task TranscribeRange_ReportsAMissingModel()
    {
        string path = StereoWav();
        string model = Path.Combine(Path.GetTempPath(), $"missing_{Guid.NewGuid():N}.bin");
        var settings = new Odak.Models.AsrSettings { ModelPath = model };
        try
        {
            var service = new AsrService();
            // The model path does not exist. The call must throw FileNotFoundException naming that
            // path, and must not create the file.
            var missing = await Assert.ThrowsAsync<FileNotFoundException>(() =>
                service.TranscribeRangeAsync(path, settings, 0, 0, CancellationToken.None, null!, null!, TimeSpan.FromMinutes(1)));

            Assert.Equal(model, missing.FileName);
            Assert.False(File.Exists(model));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
