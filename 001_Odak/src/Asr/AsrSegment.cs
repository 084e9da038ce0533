using System;
using System.Collections.Generic;

namespace Odak.Asr
{
    /// <summary>
    /// One transcribed piece of speech: its text, the language it was transcribed in and its
    /// place in the media in seconds. The timestamps read "mm:ss", or "h:mm:ss" from an hour on.
    /// </summary>
    public class AsrSegment
    {
        public string Text { get; set; } = string.Empty;
        public string Language { get; set; } = string.Empty;
        public double Start { get; set; }
        public double End { get; set; }

        public string StartTimestamp => Timestamp(Start);
        public string EndTimestamp => Timestamp(End);

        private static string Timestamp(double seconds)
        {
            var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";
        }
    }

    /// <summary>Result of <see cref="AsrService.TranscribeRangeAsync"/>: the segments and the media's whole length in seconds.</summary>
    public class AsrRangeResult
    {
        public List<AsrSegment> Segments { get; init; } = new();
        public double TotalSeconds { get; init; }
    }
}
