using Microsoft.Win32;

namespace Odak.Common;

/// <summary>Windows açılışında başlatma (HKCU\...\Run), tepside ve "/tray" bağımsız değişkeniyle.</summary>
public static class StartupHelper
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Odak";

    public static void SetStartup(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key == null) return;
            if (enabled)
            {
                var exePath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exePath)) return;
                key.SetValue(ValueName, $"\"{exePath}\" /tray");
            }
            else if (key.GetValue(ValueName) != null)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Windows başlangıç kaydı güncellenemedi.");
        }
    }
}
