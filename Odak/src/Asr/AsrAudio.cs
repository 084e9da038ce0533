using System;
using System.IO;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Odak.Asr.Pipeline;

namespace Odak.Asr
{
    /// <summary>
    /// Reads media for the model: 16 kHz mono float samples, and the length. WAV files are read
    /// directly; every other audio or video file goes through Windows Media Foundation, which
    /// takes the audio track of a video.
    /// </summary>
    internal static class AsrAudio
    {
        private static WaveStream Open(string path)
        {
            if (string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase))
            {
                try { return new WaveFileReader(path); }
                // A WAV holding a codec the plain reader does not know goes to Media Foundation.
                catch (FormatException) { }
            }
            return new MediaFoundationReader(path);
        }

        public static double GetDuration(string path)
        {
            using var reader = Open(path);
            return reader.TotalTime.TotalSeconds;
        }

        /// <summary>
        /// Decodes from <paramref name="startSeconds"/> on, at most <paramref name="maxSeconds"/>
        /// (0 reads to the end). Channels are averaged, then resampled to 16 kHz.
        /// </summary>
        public static float[] Decode(string path, int startSeconds, int maxSeconds, CancellationToken token)
        {
            using var reader = Open(path);
            if (startSeconds > 0)
            {
                reader.CurrentTime = TimeSpan.FromSeconds(Math.Min(startSeconds, reader.TotalTime.TotalSeconds));
            }
            ISampleProvider source = reader.ToSampleProvider();
            if (source.WaveFormat.Channels > 1)
            {
                source = new MonoMix(source);
            }
            if (source.WaveFormat.SampleRate != AsrSignal.SampleRate)
            {
                source = new WdlResamplingSampleProvider(source, AsrSignal.SampleRate);
            }
            long limit = maxSeconds > 0 ? (long)maxSeconds * AsrSignal.SampleRate : long.MaxValue;
            var output = new float[Math.Min(limit, Math.Max(AsrSignal.SampleRate, (long)(reader.TotalTime.TotalSeconds * AsrSignal.SampleRate) + AsrSignal.SampleRate))];
            long count = 0;
            var buffer = new float[AsrSignal.SampleRate];
            int read;
            while (count < limit && (read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, limit - count))) > 0)
            {
                token.ThrowIfCancellationRequested();
                if (count + read > output.Length)
                {
                    Array.Resize(ref output, (int)Math.Min(limit, Math.Max(output.Length * 2L, count + read)));
                }
                Array.Copy(buffer, 0, output, count, read);
                count += read;
            }
            if (count != output.Length) Array.Resize(ref output, (int)count);
            return output;
        }

        /// <summary>Averages any number of channels into one.</summary>
        private sealed class MonoMix : ISampleProvider
        {
            private readonly ISampleProvider _source;
            private readonly int _channels;
            private float[] _buffer = Array.Empty<float>();

            public MonoMix(ISampleProvider source)
            {
                _source = source;
                _channels = source.WaveFormat.Channels;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
            }

            public WaveFormat WaveFormat { get; }

            public int Read(float[] buffer, int offset, int count)
            {
                int needed = count * _channels;
                if (_buffer.Length < needed) _buffer = new float[needed];
                int read = _source.Read(_buffer, 0, needed) / _channels;
                for (int i = 0; i < read; i++)
                {
                    float sum = 0;
                    for (int c = 0; c < _channels; c++) sum += _buffer[i * _channels + c];
                    buffer[offset + i] = sum / _channels;
                }
                return read;
            }
        }
    }
}
