/*
 * Data carriers for reporting progress of long-running work and search stages.
 */
namespace Odak.Models
{
    public class ProgressReportModel
    {
        public int Current { get; set; }
        public int Total { get; set; } = 1;
        public string Message { get; set; } = string.Empty;
        public string CurrentFile { get; set; } = string.Empty;
        public bool IsIndeterminate { get; set; }
        public double FilesPerSecond { get; set; }
        public double EstimatedSecondsRemaining { get; set; }
        public double ProcessedMb { get; set; }
        /// <summary>
        /// Returns 0 when Total is zero or negative instead of dividing; 3 of 12 gives 25.
        /// </summary>
        public double PercentComplete => Total <= 0 ? 0 : (double)Current / Total * 100.0;
    }

    public sealed record SearchProgressInfo(string Stage, string Detail, double Fraction);
}
