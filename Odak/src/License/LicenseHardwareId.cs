using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Odak.License;

/// <summary>
/// Richiede Windows 10.
/// </summary>
[SupportedOSPlatform("windows10.0.10240.0")]
public static partial class LicenseHardwareId
{
    public const char Separator = '|';

    /// <summary>
    /// Componenti Odak per la stampa d'attivazione (0‑4): Motherboard, Disco, MachineGuid, CPU, MAC.
    /// </summary>
    public static string GenerateComponents()
    {
        // Each non-empty identifier becomes the first 16 hex chars of its SHA-256; an empty or
        // whitespace one becomes "?", so the output always has five fields joined by '|'.
        var parts = new[]
        {
            GetBiosSerial(),
            GetDiskSerial(),
            GetMachineGuid(),
            GetCpuId(),
            GetMacAddress()
        }.Select(v => string.IsNullOrWhiteSpace(v) ? "?" : HexHash(v)[..16]);

        return string.Join(Separator, parts);
    }

    public static string GenerateForDisplay() => GenerateComponents();

    /// <summary>
    /// Verifica che almeno <paramref name="required"/> componenti su 5 coincidano
    /// col valore salvato. I componenti '?' non vengono contati.
    /// </summary>
    public static bool Match(string storedComponents, int required = 3)
    {
        if (string.IsNullOrWhiteSpace(storedComponents)) return false;

        var stored = storedComponents.Split(Separator);
        // Any field count other than five rejects the stored value outright, whatever its
        // contents.
        if (stored.Length != 5) return false;

        var current = GenerateComponents().Split(Separator);
        if (current.Length != 5) return false;

        int ok = 0;
        for (int i = 0; i < 5; i++)
        {
            // A "?" on either side neither matches nor fails, so a machine with two unreadable
            // parts can still reach the default three of five only if all three readable parts
            // match.
            if (stored[i] == "?" || current[i] == "?") continue;
            if (string.Equals(stored[i], current[i], StringComparison.OrdinalIgnoreCase))
                ok++;
        }

        return ok >= required;
    }

    private static string GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static string GetMacAddress()
    {
        try
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                         && !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
                         && !n.Description.Contains("VMware", StringComparison.OrdinalIgnoreCase)
                         && !n.Description.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(n => n.Speed)
                .FirstOrDefault();

            if (nic != null)
            {
                var mac = nic.GetPhysicalAddress().ToString();
                // An all-zero physical address counts as unreadable, so it turns into "?" instead
                // of a hash shared by many machines.
                return mac == "000000000000" ? "" : mac;
            }
        }
        catch
        {
        }

        return "";
    }

    // ── Quota key (MachineGuid + CPU only) ────────────────────────── //

    /// <summary>
    /// 32 byte derivati da MachineGuid + CPU ID.
    /// Chiave per cifrare/decifrare contatori di avvio, training e quota modelli.
    /// Non usa MAC né nome macchina → lo status resta leggibile da qualsiasi utente Windows.
    /// Se entrambi sono "?" usa una stringa fissa di fallback (chiave comune).
    /// </summary>
    public static byte[] GetQuotaKey()
    {
        try
        {
            var parts = GenerateComponents().Split(Separator);
            // Index 2 is the MachineGuid hash, not the motherboard; indexes 2 and 3 must stay in
            // this order in GenerateComponents or existing counters stop decrypting.
            var mb  = parts.Length > 2 ? parts[2] : "?";   // MachineGuid hash (16 hex)
            var cpu = parts.Length > 3 ? parts[3] : "?";   // CPU hash (16 hex)

            // Se entrambi "?" → fallback comune a tutte le macchine
            string composite = (mb == "?" && cpu == "?")
                ? "Odak.Quota.fallback"
                : $"{mb}|{cpu}";

            // The "v1" prefix is part of the key; changing it makes every stored counter
            // unreadable.
            return SHA256.HashData(Encoding.UTF8.GetBytes($"Odak.Quota.v1|{composite}"));
        }
        catch
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes("Odak.Quota.v1|fallback"));
        }
    }

    private static string HexHash(string input)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
}
