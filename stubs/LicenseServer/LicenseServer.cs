// STAND-IN, NOT THE REAL LICENCE SERVER.
// Odak's licence server belongs to its maker and is not part of this project; the code names no
// address for it. This in-process stand-in takes its place so that LicenseKeyService builds and
// runs: it contacts nothing and REFUSES every activation and every check. With it, no key is ever
// accepted and the app always runs in Trial.

using Odak.Localization;

namespace Odak.License;

/// <summary>Answer of the licence server to an activation or a check.</summary>
/// <param name="Accepted">True only when the server grants (or confirms) the licence.</param>
/// <param name="Edition">"pro" or "standart" when accepted; null otherwise.</param>
/// <param name="Message">Text to show the user.</param>
public sealed record LicenseServerReply(bool Accepted, string? Edition, string Message);

/// <summary>
/// Stand-in for the licence server: refuses everything.
/// </summary>
public static class LicenseServer
{
    /// <summary>Asks the server to activate <paramref name="key"/> on this machine. Always refused.</summary>
    public static Task<LicenseServerReply> ActivateAsync(string key, string hardwareId, CancellationToken token = default)
        => Task.FromResult(Refused());

    /// <summary>Asks whether an activated key is still valid (not revoked). Always refused.</summary>
    public static Task<LicenseServerReply> CheckAsync(string key, string hardwareId, CancellationToken token = default)
        => Task.FromResult(Refused());

    private static LicenseServerReply Refused() => new(false, null, Loc.T("License_ServerRefused"));
}
