/*
 * Offers a fixed set of output formats and turns a format plus a quality choice into a Windows
 * encoding profile, which a file is then transcoded with. Each entry in Formats holds its key,
 * display-name key and profile factory. Find looks an entry up by key. ConvertAsync prepares the
 * transcode, runs it and reports its progress, and removes the output if anything fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Odak.Asr
{
    public enum MediaQuality
    {
        High,
        Medium,
        Low,
    }

    /// <summary>An output format of the "save as" menu: its key, display name key and file extension.</summary>
    public sealed class MediaFormat
    {
        public required string Key { get; init; }
        public required string NameKey { get; init; }
        public required string Extension { get; init; }
        public bool IsVideo { get; init; }

        /// <summary>Lossless formats have no quality to choose.</summary>
        public bool Lossless { get; init; }

        /// <summary>
        /// Builds the encoding profile for a quality. The lossless entries ignore the argument and
        /// always use High.
        /// </summary>
        internal Func<MediaQuality, MediaEncodingProfile> Profile { get; init; }
    }

    /// <summary>
    /// Converts media to another format with the transcoder Windows provides (Media Foundation
    /// through Windows.Media.Transcoding), so nothing has to be installed beside the program.
    /// </summary>
    public static class MediaConverter
    {
        /// <summary>
        /// There are seven entries. Keys must stay unique, because Find returns the first match.
        /// </summary>
        public static IReadOnlyList<MediaFormat> Formats { get; } = new[]
        {
            new MediaFormat { Key = "mp3", NameKey = "Media_FormatMp3", Extension = ".mp3", Profile = q => MediaEncodingProfile.CreateMp3(Audio(q)) },
            new MediaFormat { Key = "m4a", NameKey = "Media_FormatM4a", Extension = ".m4a", Profile = q => MediaEncodingProfile.CreateM4a(Audio(q)) },
            new MediaFormat { Key = "wma", NameKey = "Media_FormatWma", Extension = ".wma", Profile = q => MediaEncodingProfile.CreateWma(Audio(q)) },
            new MediaFormat { Key = "wav", NameKey = "Media_FormatWav", Extension = ".wav", Lossless = true, Profile = _ => MediaEncodingProfile.CreateWav(AudioEncodingQuality.High) },
            new MediaFormat { Key = "flac", NameKey = "Media_FormatFlac", Extension = ".flac", Lossless = true, Profile = _ => MediaEncodingProfile.CreateFlac(AudioEncodingQuality.High) },
            new MediaFormat { Key = "mp4", NameKey = "Media_FormatMp4", Extension = ".mp4", IsVideo = true, Profile = q => MediaEncodingProfile.CreateMp4(Video(q)) },
            new MediaFormat { Key = "wmv", NameKey = "Media_FormatWmv", Extension = ".wmv", IsVideo = true, Profile = q => MediaEncodingProfile.CreateWmv(Video(q)) },
        };

        /// <summary>
        /// The match ignores case, so "MP3" finds the mp3 entry. A null or unknown key gives null.
        /// </summary>
        public static MediaFormat Find(string key) =>
            key == null ? null : Formats.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Anything other than High or Low, including an undefined enum value, falls back to
        /// Medium.
        /// </summary>
        private static AudioEncodingQuality Audio(MediaQuality q) => q switch
        {
            MediaQuality.High => AudioEncodingQuality.High,
            MediaQuality.Low => AudioEncodingQuality.Low,
            _ => AudioEncodingQuality.Medium,
        };

        /// <summary>
        /// For video, quality picks a resolution preset: 1080p for High, VGA for Low and 720p
        /// otherwise.
        /// </summary>
        private static VideoEncodingQuality Video(MediaQuality q) => q switch
        {
            MediaQuality.High => VideoEncodingQuality.HD1080p,
            MediaQuality.Low => VideoEncodingQuality.Vga,
            _ => VideoEncodingQuality.HD720p,
        };

        /// <summary>
        /// Converts <paramref name="source"/> into <paramref name="destination"/>, reporting a
        /// fraction 0..1. A cancelled or failed conversion leaves no output file behind.
        /// </summary>
        public static async Task ConvertAsync(string source, string destination, MediaFormat format, MediaQuality quality,
            IProgress<double> progress, CancellationToken token)
        {
            var input = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(source));
            string fullDestination = Path.GetFullPath(destination);
            var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(fullDestination));
            // ReplaceExisting overwrites any file already at the destination before transcoding
            // starts. Because the output is created before the try, a failure up to here leaves
            // nothing to delete.
            var output = await folder.CreateFileAsync(Path.GetFileName(fullDestination), CreationCollisionOption.ReplaceExisting);
            try
            {
                var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
                var prepared = await transcoder.PrepareFileTranscodeAsync(input, output, format.Profile(quality));
                // Preparation reports an unusable input or profile through CanTranscode, and its
                // failure reason becomes the exception message.
                if (!prepared.CanTranscode)
                {
                    throw new InvalidOperationException(prepared.FailureReason.ToString());
                }
                // The transcoder reports percent, and dividing by 100 and clamping gives the 0..1
                // fraction, so 45 becomes 0.45.
                var percent = new Progress<double>(p => progress?.Report(Math.Clamp(p / 100.0, 0, 1)));
                // Cancelling the token cancels the transcode, and the resulting exception lands in
                // the catch below.
                await prepared.TranscodeAsync().AsTask(token, percent);
            }
            catch
            {
                // Deleting the partial output is best effort: any error it raises is swallowed, so
                // the original exception is the one rethrown.
                try
                {
                    await output.DeleteAsync();
                }
                catch
                {
                }
                throw;
            }
        }
    }
}
