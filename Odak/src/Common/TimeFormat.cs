using System.Globalization;

namespace Odak.Common;

public static class TimeFormat
{
    /// <summary>
    /// Kısa süre metni: bir saatin altında "mm:ss", üstünde "s:mm:ss" (ör. 05:07, 1:02:03).
    /// Negatif süreler 00:00 olarak gösterilir.
    /// </summary>
    public static string Short(TimeSpan time)
    {
        if (time < TimeSpan.Zero) time = TimeSpan.Zero;
        int hours = (int)time.TotalHours;
        return hours > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, time.Minutes, time.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", time.Minutes, time.Seconds);
    }
}
