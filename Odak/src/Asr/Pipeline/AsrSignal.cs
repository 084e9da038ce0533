using System;
using System.Collections.Generic;

namespace Odak.Asr.Pipeline;

/// <summary>
/// Signal work on 16 kHz mono samples: cutting a recording into chunks at pauses, and levelling a
/// chunk before it goes to the model.
/// </summary>
internal static class AsrSignal
{
	public const int SampleRate = 16000;

	/// <summary>30 ms frames for the energy measure.</summary>
	private const int FrameSamples = 480;
	private const double FrameSeconds = FrameSamples / (double)SampleRate;

	/// <summary>Chunks are cut in a pause once they reach this length, and at the latest at the maximum.</summary>
	private const double ChunkMinSeconds = 20;
	private const double ChunkMaxSeconds = 28;

	/// <summary>A pause must last this long (10 frames) to end a chunk early.</summary>
	private const int PauseFrames = 10;

	/// <summary>Frames under this level never count as speech, however quiet the recording is.</summary>
	private const float MinSpeechRms = 0.004f;

	/// <summary>Levelling stops at this peak, and never amplifies more than MaxGain.</summary>
	private const float TargetPeak = 0.9f;
	private const float MaxGain = 20f;

	/// <summary>
	/// Removes the DC offset and raises (or lowers) the level so the peak sits at
	/// <see cref="TargetPeak"/>, by at most <see cref="MaxGain"/>. Quiet speech reads better that
	/// way; silence stays silence. The input is not changed.
	/// </summary>
	public static float[] PrepareForModel(float[] samples)
	{
		var prepared = new float[samples.Length];
		if (samples.Length == 0) return prepared;

		double sum = 0;
		foreach (float s in samples) sum += s;
		float mean = (float)(sum / samples.Length);

		float peak = 0;
		for (int i = 0; i < samples.Length; i++)
		{
			prepared[i] = samples[i] - mean;
			peak = Math.Max(peak, Math.Abs(prepared[i]));
		}
		if (peak < 1e-6f) return prepared;

		float gain = Math.Min(TargetPeak / peak, MaxGain);
		for (int i = 0; i < prepared.Length; i++)
		{
			prepared[i] = Math.Clamp(prepared[i] * gain, -1f, 1f);
		}
		return prepared;
	}

	/// <summary>
	/// Cuts the samples into chunks of at most <see cref="ChunkMaxSeconds"/>: after
	/// <see cref="ChunkMinSeconds"/> a chunk ends at the first pause, otherwise at its quietest
	/// frame before the maximum. Speech is a frame above <see cref="MinSpeechRms"/> and the
	/// recording's own noise level.
	/// </summary>
	public static List<AsrChunk> Split(float[] samples)
	{
		var chunks = new List<AsrChunk>();
		int frames = samples.Length / FrameSamples + (samples.Length % FrameSamples > 0 ? 1 : 0);
		if (frames == 0) return chunks;

		var rms = new float[frames];
		for (int f = 0; f < frames; f++)
		{
			int from = f * FrameSamples, to = Math.Min(samples.Length, from + FrameSamples);
			double energy = 0;
			for (int i = from; i < to; i++) energy += samples[i] * samples[i];
			rms[f] = (float)Math.Sqrt(energy / (to - from));
		}
		var sorted = (float[])rms.Clone();
		Array.Sort(sorted);
		// 2.5 times the noise floor (10th percentile), but never above half the median level, so
		// a recording with hardly any pause still reads as speech.
		float threshold = Math.Max(MinSpeechRms, Math.Min(sorted[frames / 10] * 2.5f, sorted[frames / 2] * 0.5f));

		int minFrames = (int)(ChunkMinSeconds / FrameSeconds), maxFrames = (int)(ChunkMaxSeconds / FrameSeconds);
		int start = 0;
		while (start < frames)
		{
			int end = Math.Min(frames, start + maxFrames);
			if (end < frames)
			{
				int cut = -1, quiet = 0;
				for (int f = start + minFrames; f < end && cut < 0; f++)
				{
					quiet = rms[f] < threshold ? quiet + 1 : 0;
					if (quiet >= PauseFrames) cut = f + 1 - PauseFrames / 2;
				}
				if (cut < 0)
				{
					cut = start + minFrames;
					for (int f = start + minFrames; f < end; f++)
					{
						if (rms[f] < rms[cut]) cut = f;
					}
				}
				end = Math.Max(cut, start + 1);
			}
			int speech = 0;
			for (int f = start; f < end; f++)
			{
				if (rms[f] >= threshold) speech++;
			}
			chunks.Add(new AsrChunk
			{
				Index = chunks.Count,
				Start = start * FrameSeconds,
				End = Math.Min(end * FrameSamples, samples.Length) / (double)SampleRate,
				SpeechSeconds = speech * FrameSeconds,
			});
			start = end;
		}
		return chunks;
	}

	/// <summary>The chunk's own samples.</summary>
	public static float[] Slice(float[] samples, AsrChunk chunk)
	{
		int from = Math.Clamp((int)Math.Round(chunk.Start * SampleRate), 0, samples.Length);
		int to = Math.Clamp((int)Math.Round(chunk.End * SampleRate), from, samples.Length);
		return samples[from..to];
	}
}
