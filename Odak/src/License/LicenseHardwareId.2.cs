using System.Management;

namespace Odak.License;

public static partial class LicenseHardwareId
{
    // Each reader returns "" when the value can't be read (no WMI, no access, empty field);
    // GenerateComponents turns that into "?".

    /// <summary>Numero di serie del BIOS (Win32_BIOS).</summary>
    private static string GetBiosSerial() => ReadWmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");

    /// <summary>Numero di serie del primo disco fisico (Win32_DiskDrive, Index 0).</summary>
    private static string GetDiskSerial() => ReadWmi("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = 0", "SerialNumber");

    /// <summary>ProcessorId della prima CPU (Win32_Processor).</summary>
    private static string GetCpuId() => ReadWmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");

    private static string ReadWmi(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using (item)
                {
                    var value = item[property]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(value)) return value;
                }
            }
        }
        catch
        {
        }

        return "";
    }
}
