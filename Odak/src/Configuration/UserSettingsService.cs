using System.IO;
using Newtonsoft.Json;
using Odak.Common;
using Serilog;

namespace Odak.Configuration;

/// <summary>Kullanıcı ayarlarını veri klasöründeki settings.json dosyasında tutar.</summary>
public class UserSettingsService
{
    /// <summary>Uygulamanın veri klasörü (App.AppDataFolderPath ile aynı).</summary>
    public static readonly string DefaultFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Odak");

    private const string FileName = "settings.json";
    private readonly string _path;
    private readonly object _saveLock = new();

    public UserSettings Settings { get; }

    public UserSettingsService(string? folder = null)
    {
        _path = Path.Combine(folder ?? DefaultFolder, FileName);
        Settings = Load(_path);
    }

    public void SaveSettings()
    {
        lock (_saveLock)
        {
            try
            {
                AtomicFile.WriteAllText(_path, JsonConvert.SerializeObject(Settings, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Kullanıcı ayarları kaydedilemedi: {Path}", _path);
            }
        }
    }

    /// <summary>Dosya yoksa ya da okunamıyorsa varsayılan ayarlar kullanılır.</summary>
    private static UserSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonConvert.DeserializeObject<UserSettings>(File.ReadAllText(path)) ?? new UserSettings();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Kullanıcı ayarları okunamadı, varsayılanlar kullanılıyor: {Path}", path);
        }
        return new UserSettings();
    }
}
