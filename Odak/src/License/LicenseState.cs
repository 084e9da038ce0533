namespace Odak.License;

/// <summary>
/// Chiave di licenza + cache dello stato di revoca.
/// </summary>
public sealed class LicenseState
{
    /// <summary>
    /// Defaults to empty rather than null, so callers can test it without a null check.
    /// </summary>
    public string Key { get; set; } = "";

    /// <summary>Edizione concessa dal server: "pro" o "standart".</summary>
    public string? Edition { get; set; }

    /// <summary>
    /// Componenti hardware (LicenseHardwareId.GenerateComponents) al momento dell'attivazione.
    /// </summary>
    public string HardwareId { get; set; } = "";

    /// <summary>
    /// Ultimo stato di revoca noto.
    /// </summary>
    public bool Revoked { get; set; }

    /// <summary>Quando Revoked è stato controllato. Null = mai controllato.</summary>
    public DateTime? LastCheckUtc { get; set; }
}
