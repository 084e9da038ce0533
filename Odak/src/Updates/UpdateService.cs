using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using Odak.Configuration;
using Serilog;

namespace Odak.Updates;

/// <summary>
/// Güncelleme sunucusuyla (adres kullanıcı ayarıdır) OdakUpdater arasındaki bağlantı: yeni sürümün
/// manifest.json, manifest.sig ve dosyalarını bir hazırlık klasörüne indirir, apply.json'ı yazar
/// ve güncelleyiciyi o klasörle başlatır. İmzayı güncelleyici doğrular.
/// </summary>
public class UpdateService
{
    private const string UpdaterExe = "OdakUpdater.exe";
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly UserSettingsService _settingsService;

    /// <summary>Hazırlık klasörlerinin kökü.</summary>
    public string StagingRoot { get; init; } = Path.Combine(Path.GetTempPath(), "OdakUpdate");

    public UpdateService(UserSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Sunucudaki manifest kurulu sürümden yeniyse onu, değilse (ya da adres boşsa) null döner.
    /// </summary>
    public async Task<UpdateManifest?> CheckForUpdateAsync(Version currentVersion, CancellationToken token)
    {
        var baseUrl = _settingsService.Settings.UpdateServerUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
            return null;

        var json = await s_http.GetStringAsync(FileUrl(baseUrl, "manifest.json"), token).ConfigureAwait(false);
        var manifest = JsonConvert.DeserializeObject<UpdateManifest>(json);
        if (manifest == null || !Version.TryParse(manifest.Version, out var version))
            return null;
        return version > currentVersion ? manifest : null;
    }

    /// <summary>
    /// Yeni bir hazırlık klasörüne manifest.json ve manifest.sig'i (sunucudaki baytlarıyla) ve bu
    /// sürümün (ortak + edisyona özel) eklenen/değişen dosyalarını indirir, sonra apply.json'ı
    /// yazar. <paramref name="appEdition"/> uygulamanın yazımıyla ("pro" ya da "standart").
    /// </summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, string appEdition, string language, int pid, CancellationToken token)
    {
        var baseUrl = _settingsService.Settings.UpdateServerUrl;
        var staging = Path.Combine(StagingRoot, manifest.Version + "_" + DateTime.UtcNow.Ticks);
        var edition = ToUpdaterEdition(appEdition);
        var ops = manifest.Common.Concat(edition == "standard" ? manifest.Standard : manifest.Pro)
            .Where(o => o.Action == "ADD" || o.Action == "CHANGE").ToList();

        // Güncelleyicideki gibi: klasörünün dışına çıkan bir sürüm adı ya da kayıt, hiçbir şey
        // yazılmadan bütün güncellemeyi reddettirir.
        var invalid = ops.FirstOrDefault(o => !IsInside(staging, StagedPath(staging, o.Path)));
        if (!IsInside(StagingRoot, staging) || invalid != null)
            throw new InvalidDataException("Güvenlik: geçersiz güncelleme kaydı: " + (invalid?.Path ?? manifest.Version));
        Directory.CreateDirectory(staging);

        await DownloadFileAsync(baseUrl, "manifest.json", staging, token).ConfigureAwait(false);
        await DownloadFileAsync(baseUrl, "manifest.sig", staging, token).ConfigureAwait(false);

        foreach (var op in ops)
            await DownloadFileAsync(baseUrl, op.Path, staging, token).ConfigureAwait(false);

        var plan = new { Pid = pid, Edition = edition, Language = language };
        File.WriteAllText(Path.Combine(staging, "apply.json"), JsonConvert.SerializeObject(plan));
        return staging;
    }

    /// <summary>
    /// Bu sürümün bir hazırlık klasörü varsa true. Güncelleyici klasörü yalnızca başarıda siler;
    /// kalan klasör reddedilmiş ya da yarım kalmış bir denemedir.
    /// </summary>
    public bool HasStagingFolder(UpdateManifest manifest) =>
        Directory.Exists(StagingRoot) && Directory.EnumerateDirectories(StagingRoot, manifest.Version + "_*").Any();

    /// <summary>Güncelleyici Standart sürümü "standard" diye tanır; uygulama "standart" der.</summary>
    public static string ToUpdaterEdition(string appEdition) =>
        string.Equals(appEdition, "standart", StringComparison.OrdinalIgnoreCase) ? "standard" : "pro";

    /// <summary>
    /// Kurulum klasöründeki OdakUpdater'ı hazırlık klasörüyle yönetici olarak başlatır; başlatılamazsa
    /// false döner.
    /// </summary>
    public bool StartUpdater(string staging)
    {
        try
        {
            var exe = Path.Combine(AppContext.BaseDirectory, UpdaterExe);
            if (!File.Exists(exe)) return false;
            Process.Start(new ProcessStartInfo(exe, "\"" + staging + "\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            });
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Güncelleyici başlatılamadı.");
            return false;
        }
    }

    private static async Task DownloadFileAsync(string baseUrl, string relativePath, string staging, CancellationToken token)
    {
        var rel = relativePath.Replace('\\', '/');
        var target = StagedPath(staging, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var response = await s_http.GetAsync(FileUrl(baseUrl, rel), token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(target);
        await response.Content.CopyToAsync(file, token).ConfigureAwait(false);
    }

    private static string StagedPath(string staging, string relativePath) =>
        Path.Combine(staging, relativePath.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));

    /// <summary>OdakUpdater'daki kural (Program.IsInside): tam yol kökün altında mı.</summary>
    private static bool IsInside(string root, string target)
    {
        // The trailing separator keeps a sibling such as C:\App2 from counting as inside C:\App.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(target).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static string FileUrl(string baseUrl, string relativePath) =>
        baseUrl.TrimEnd('/') + "/" + string.Join("/", relativePath.Split('/').Select(Uri.EscapeDataString));
}

/// <summary>Güncelleyicinin okuduğu manifest (OdakUpdater'daki biçim).</summary>
public class UpdateManifest
{
    public string Version { get; set; } = "";
    public List<UpdateOperation> Common { get; set; } = new();
    public List<UpdateOperation> Pro { get; set; } = new();
    public List<UpdateOperation> Standard { get; set; } = new();
}

public class UpdateOperation
{
    public string Action { get; set; } = "";
    public string Path { get; set; } = "";
    public string NewSha256 { get; set; } = "";
}
