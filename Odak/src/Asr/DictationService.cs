/*
 * Records microphone audio as 16-bit mono PCM at the model's sample rate and turns each 100 ms
 * block into floats. Feed runs each block through a small speech state machine whose fields are
 * guarded by _sync. Utterances go out through the unbounded single-reader channel that Start
 * returns. Stopping the recording makes the stopped handler send the last buffered audio as a
 * final utterance and then complete the channel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Channels;
using NAudio.Wave;
using Odak.Asr.Pipeline;

namespace Odak.Asr
{
    /// <summary>
    /// Microphone dictation: records 16 kHz mono from Windows' default input (WinMM through NAudio)
    /// and cuts the sound into utterances. While someone speaks an interim utterance (everything
    /// so far) goes out each second; a pause, the length limit or <see cref="Stop"/> sends the
    /// final one. In push-to-talk mode the whole time the key is held is one utterance.
    /// </summary>
    public sealed class DictationService : IDisposable
    {
        /// <summary>
        /// An interim utterance carries everything heard since the utterance began. A final one
        /// closes it, and the next utterance starts empty.
        /// </summary>
        public sealed class Utterance
        {
            public bool IsFinal { get; init; }
            /// <summary>
            /// Each utterance gets its own copy of the buffer, so later blocks never change samples
            /// already sent.
            /// </summary>
            public float[] Samples { get; init; } = Array.Empty<float>();
        }

        /// <summary>
        /// At 16 kHz, one 100 ms buffer holds 1600 samples.
        /// </summary>
        private const int BufferMilliseconds = 100;

        /// <summary>A block this loud (RMS) is speech.</summary>
        private const float SpeechLevel = 0.015f;

        /// <summary>Below this peak for the first seconds, the microphone is taken as muted or dead.</summary>
        private const float SignalLevel = 0.002f;
        private const int NoSignalMilliseconds = 3000;

        /// <summary>
        /// 700 ms of quiet blocks end an utterance and every 1000 ms of audio sends an interim.
        /// 25000 ms caps an utterance at 25000 × 16 = 400000 samples.
        /// </summary>
        private const int PauseMilliseconds = 700;
        private const int InterimMilliseconds = 1000;
        private const int MaxUtteranceMilliseconds = 25000;

        public static bool HasMicrophone
        {
            get
            {
                try
                {
                    // Any failure while counting devices is treated as no microphone.
                    return WaveInEvent.DeviceCount > 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        public event Action<float> LevelChanged;
        public event Action NoSignal;

        private readonly object _sync = new();
        private WaveInEvent _waveIn;
        /// <summary>
        /// The channel is unbounded, so writes from the capture callback never wait for the reader.
        /// </summary>
        private readonly Channel<Utterance> _channel = Channel.CreateUnbounded<Utterance>(new UnboundedChannelOptions { SingleReader = true });
        private readonly List<float> _current = new();
        private bool _pushToTalk;
        private bool _inSpeech;
        private int _silentMs;
        private int _sinceInterimMs;
        private int _elapsedMs;
        private bool _heardSignal;
        private bool _noSignalRaised;

        public ChannelReader<Utterance> Start(bool pushToTalk)
        {
            _pushToTalk = pushToTalk;
            _waveIn = new WaveInEvent
            {
                WaveFormat = new WaveFormat(AsrSignal.SampleRate, 16, 1),
                BufferMilliseconds = BufferMilliseconds,
            };
            // Samples arrive as 16-bit integers, two bytes each. Dividing by 32768 maps them into
            // -1..1, so 16384 becomes 0.5.
            _waveIn.DataAvailable += (_, e) =>
            {
                var block = new float[e.BytesRecorded / 2];
                for (int i = 0; i < block.Length; i++)
                {
                    block[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
                }
                Feed(block);
            };
            // Sends whatever is buffered as the final utterance, then completes the channel,
            // passing on the recording error if there was one.
            _waveIn.RecordingStopped += (_, e) =>
            {
                Flush();
                _channel.Writer.TryComplete(e.Exception);
            };
            _waveIn.StartRecording();
            return _channel.Reader;
        }

        /// <summary>Stops recording; what was said so far still comes out as the final utterance.</summary>
        public void Stop()
        {
            try
            {
                // When stopping throws, the catch does the stopped handler's work directly: it
                // flushes and completes the channel.
                _waveIn?.StopRecording();
            }
            catch
            {
                Flush();
                _channel.Writer.TryComplete();
            }
        }

        internal void Feed(float[] block)
        {
            float peak = 0;
            double energy = 0;
            foreach (float s in block)
            {
                peak = Math.Max(peak, Math.Abs(s));
                energy += s * s;
            }
            float rms = block.Length > 0 ? (float)Math.Sqrt(energy / block.Length) : 0;
            // Duration comes from the sample count, truncated: 1600 samples give 100 ms.
            int ms = block.Length * 1000 / AsrSignal.SampleRate;
            // The meter shows RMS scaled so normal speech fills most of it.
            LevelChanged?.Invoke(Math.Min(1f, rms * 5));

            lock (_sync)
            {
                _elapsedMs += ms;
                _heardSignal |= peak >= SignalLevel;
                // Raised at most once, and only if no block so far has reached the 0.002 peak. The
                // event is invoked while _sync is held.
                if (!_heardSignal && !_noSignalRaised && _elapsedMs >= NoSignalMilliseconds)
                {
                    _noSignalRaised = true;
                    NoSignal?.Invoke();
                }

                bool speech = rms >= SpeechLevel;
                // Outside push-to-talk, quiet blocks before speech are dropped. Once speech
                // starts, quiet blocks are kept, so pauses inside an utterance stay in it.
                if (!_pushToTalk && !_inSpeech && !speech)
                {
                    return;
                }
                _inSpeech = true;
                _current.AddRange(block);
                // Any speech block resets the silence count, so a pause ends the utterance only
                // after 700 ms of consecutive quiet blocks, for example seven 100 ms blocks.
                _silentMs = speech ? 0 : _silentMs + ms;
                _sinceInterimMs += ms;

                // In push-to-talk mode neither a pause nor the length limit ends the utterance. It
                // keeps growing and sending interims until Flush runs.
                if (!_pushToTalk && (_silentMs >= PauseMilliseconds || _current.Count >= MaxUtteranceMilliseconds * (AsrSignal.SampleRate / 1000)))
                {
                    Emit();
                }
                else if (_sinceInterimMs >= InterimMilliseconds)
                {
                    _sinceInterimMs = 0;
                    _channel.Writer.TryWrite(new Utterance { IsFinal = false, Samples = _current.ToArray() });
                }
            }
        }

        private void Flush()
        {
            lock (_sync)
            {
                if (_current.Count > 0)
                {
                    Emit();
                }
            }
        }

        /// <summary>
        /// Called with _sync held. It clears the utterance state but keeps the elapsed time and the
        /// signal flags, so NoSignal is not raised again.
        /// </summary>
        private void Emit()
        {
            _channel.Writer.TryWrite(new Utterance { IsFinal = true, Samples = _current.ToArray() });
            _current.Clear();
            _inSpeech = false;
            _silentMs = 0;
            _sinceInterimMs = 0;
        }

        public void Dispose()
        {
            // Errors while disposing the device are ignored. Completing the channel afterwards
            // still ends the reader's loop.
            try
            {
                _waveIn?.Dispose();
            }
            catch
            {
            }
            _waveIn = null;
            _channel.Writer.TryComplete();
        }
    }
}
