using System.Diagnostics;
using System.IO;

namespace Odak.Common;

public static class ExplorerHelper
{
    /// <summary>Dosyayı seçili olarak Windows Gezgini'nde açar; yol bir klasörse klasörü açar.</summary>
    public static void ShowInFolder(string path)
    {
        var psi = Directory.Exists(path)
            ? new ProcessStartInfo("explorer.exe", $"\"{path}\"")
            : new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"");
        psi.UseShellExecute = true;
        Process.Start(psi);
    }
}
