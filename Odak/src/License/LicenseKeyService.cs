using System.IO;
using Newtonsoft.Json;
using Odak.Configuration;
using Serilog;

namespace Odak.License;

/// <summary>
/// Attivazione della chiave di licenza e suo stato locale.
/// The state (<see cref="LicenseState"/>) is kept in the app data folder and counts only while the
/// server has not revoked it and it belongs to this machine (<see cref="LicenseHardwareId.Match"/>).
/// The stored state counts only once the licence server has confirmed it in this run
/// (<see cref="VerifyInBackgroundAsync"/>) or accepted an activation; a refusal revokes it. Until
/// then, and with no usable licence, <see cref="ActiveKey"/> and <see cref="ActiveEdition"/> are
/// null and the app runs in Trial.
/// </summary>
public static class LicenseKeyService
{
    private static string StatePath => Path.Combine(UserSettingsService.DefaultFolder, "license.json");

    private static readonly object _sync = new();
    private static LicenseState? _state;
    // Whether _state is an unrevoked licence of this machine; worked out once per load or
    // activation, because reading the hardware is slow.
    private static bool _active;

    /// <summary>Raised after an activation or when a check changes the licence; may fire on any thread.</summary>
    public static event Action? LicenseChanged;

    public static string? ActiveKey
    {
        get { lock (_sync) return _active ? _state!.Key : null; }
    }

    /// <summary>"pro", "standart" or null when no licence is active.</summary>
    public static string? ActiveEdition
    {
        get { lock (_sync) return _active ? _state!.Edition : null; }
    }

    /// <summary>Reads the stored state; an unreadable file counts as no licence.</summary>
    public static void Load()
    {
        LicenseState? state = null;
        try
        {
            if (File.Exists(StatePath))
                state = JsonConvert.DeserializeObject<LicenseState>(File.ReadAllText(StatePath));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Lisans durumu okunamadı.");
        }

        lock (_sync)
        {
            _state = state;
            _active = false;
        }
    }

    /// <summary>
    /// Asks the server whether the stored licence still stands. Confirmation makes it active, a
    /// refusal revokes it; either raises <see cref="LicenseChanged"/>. A server that can't be
    /// reached changes nothing, so the app stays in Trial.
    /// </summary>
    public static Task VerifyInBackgroundAsync() => Task.Run(async () =>
    {
        LicenseState? state;
        lock (_sync) state = _state;
        if (state == null || !IsUsable(state) || !LicenseHardwareId.Match(state.HardwareId)) return;

        try
        {
            var reply = await LicenseServer.CheckAsync(state.Key, state.HardwareId).ConfigureAwait(false);
            lock (_sync)
            {
                // An activation in the meantime replaced the state; this answer is about the old one.
                if (!ReferenceEquals(_state, state)) return;
                state.LastCheckUtc = DateTime.UtcNow;
                state.Revoked = !reply.Accepted;
                _active = reply.Accepted;
                Save(state);
            }
            if (!reply.Accepted)
                Log.Warning("Lisans sunucusu lisansı doğrulamadı: {Message}", reply.Message);
            LicenseChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Lisans doğrulanamadı.");
        }
    });

    /// <summary>
    /// Activates <paramref name="key"/> through the licence server for this machine. Returns
    /// whether it was accepted and the message to show.
    /// </summary>
    public static async Task<(bool, string)> ActivateAsync(string key)
    {
        var normalized = Normalize(key);
        string hardwareId;
        try { hardwareId = LicenseHardwareId.GenerateComponents(); }
        catch { hardwareId = ""; }

        LicenseServerReply reply;
        try
        {
            reply = await LicenseServer.ActivateAsync(normalized, hardwareId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Lisans sunucusuna ulaşılamadı.");
            return (false, ex.Message);
        }

        var state = new LicenseState
        {
            Key = normalized,
            Edition = reply.Edition,
            HardwareId = hardwareId,
            LastCheckUtc = DateTime.UtcNow,
        };
        if (!reply.Accepted || !IsUsable(state))
            return (false, reply.Message);

        lock (_sync)
        {
            _state = state;
            _active = true;
            Save(state);
        }
        LicenseChanged?.Invoke();
        return (true, reply.Message);
    }

    /// <summary>Upper-case letters and digits only: "abcd-efgh ijkl" gives "ABCDEFGHIJKL".</summary>
    public static string Normalize(string? key)
        => new string((key ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>Shows the first and last four characters only: "ABCD-****-****-MNOP".</summary>
    public static string Mask(string key)
    {
        var n = Normalize(key);
        return n.Length <= 8 ? new string('*', n.Length) : n[..4] + "-****-****-" + n[^4..];
    }

    private static bool IsUsable(LicenseState s)
        => s.Key.Length > 0 && !s.Revoked && s.Edition is "pro" or "standart";

    private static void Save(LicenseState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonConvert.SerializeObject(state, Formatting.Indented));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Lisans durumu kaydedilemedi.");
        }
    }
}
