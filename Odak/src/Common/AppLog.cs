using System.Globalization;
using Serilog;
using Serilog.Core;

namespace Odak.Common;

/// <summary>
/// Uygulama günlüğü (system.log). Denetim kayıtları "Odak.Audit" kaynağıyla yazılır; App bu kaynağı
/// ayrıntılı günlük kapalıyken de Information düzeyinde geçirir.
/// </summary>
public static class AppLog
{
    private const string AuditSource = "Odak.Audit";

    public static void Audit(string template, params object?[] args)
        => Log.ForContext(Constants.SourceContextPropertyName, AuditSource).Information(template, args);

    public static void Error(Exception ex, string template, params object?[] args)
        => Log.Error(ex, template, args);

    /// <summary>Günlük için süre metni, ör. "1 sa 02 dk 03 sn", "4 dk 05 sn", "2,5 sn".</summary>
    public static string Duration(TimeSpan time)
    {
        if (time < TimeSpan.Zero) time = TimeSpan.Zero;
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        if (time.TotalHours >= 1)
            return string.Format(tr, "{0} sa {1:00} dk {2:00} sn", (int)time.TotalHours, time.Minutes, time.Seconds);
        if (time.TotalMinutes >= 1)
            return string.Format(tr, "{0} dk {1:00} sn", time.Minutes, time.Seconds);
        return string.Format(tr, "{0:0.0} sn", time.TotalSeconds);
    }
}
