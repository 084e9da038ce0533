using System;
using System.Collections.Generic;
using Odak.Common;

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

        public string StartTimestamp => TimeFormat.Short(TimeSpan.FromSeconds(Start));
        public string EndTimestamp => TimeFormat.Short(TimeSpan.FromSeconds(End));
    }

    /// <summary>Result of <see cref="AsrService.TranscribeRangeAsync"/>: the segments and the media's whole length in seconds.</summary>
    public class AsrRangeResult
    {
        public List<AsrSegment> Segments { get; init; } = new();
        public double TotalSeconds { get; init; }
    }
}
