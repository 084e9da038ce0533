using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using WinProcess = System.Diagnostics.Process;

/// <summary>
/// <para>Odak Güncelleyicisi.</para>
///
/// <para>Kurulum klasöründe yaşar; uygulama çıkınca güncelleme dosyalarını hazırlık klasöründen
/// kurulum klasörünün üzerine yazar ve uygulamayı yeniden açar. Başarısız olursa değişen dosyaları
/// geri alır. İmzasız/bozuk güncelleme hiç uygulanmaz; her çalışma günlüğe (%TEMP%\OdakUpdater.log) yazılır.</para>
/// </summary>
internal class Program
{
    // ── Güncelleme imzalama anahtarı (yayıncı açık anahtarı) ──
    private const string UpdatePublicKey = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA9VRvo3323v+fVjK/ZWo/kI0hMGQRzZIKhsO1F34fBKNTkXm2/WNM+1HBdx9xczMsemReVqvuddMVTLcF0z7HrDMPUxFlSJBMRa6tQXZpVONcE1lbkkhIReT4rlSMmcqkpjTO3Pwm1Crr3EOT5TmVIFUcLJFemWHd5TN/Cr5KWtifTVpped+h2Vfn/SsxV1/XwHktEILeQ5GcyHUJ7B79t/R4P4M45tOiTJ7dCsUSFQ7aKYcYVK4ee5x/JIAMhkAzjL6vpK8VlzZeh06CEuMfrjXgg3XmeOid74jqm8YW6SmMZ0TtRR5MDeqxMrmlpJc17tiwBEZCpdFZe32OfPD023QtKvDJjy/Y/icW8dTH3ql3rvca4U9cHLnlX1euOmvPF/Qn4Mc3CE0nlWAPylV9DuKLGTVbT5RH/bvYcdz4osHwoq0CvxOK/g5jHO6yBjW3hFvL/APDxIhHLDWWQlw5L+SykHYYzvMg1K6uwt7G8MesNVpGWEIfnLSJjg7zqsWxAgMBAAE=";

    /// <summary>
    /// Kullanıcıya gösterilen mesaj dili (uygulama planından gelir; "en" ise İngilizce, aksi halde Türkçe).
    /// </summary>
    private static string _lang = "";

    private const string AppExe = "Odak.exe";

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    private static int _copied; // günlükte kaç dosyanın güncellendiğini söylemek için

    private static int Main(string[] args)
    {
        // Sessiz çalışmada hatalar kimseye görünmediği için dosyaya yazılır.
        string errorLog = Path.Combine(Path.GetTempPath(), "OdakUpdater_error.txt");
        // Kurulum klasörü: bu aracın bulunduğu klasör.
        string installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        int code;
        try { code = Run(args, installDir, errorLog); }
        catch (Exception ex)
        {
            // Each failure writes the error file with WriteAllText, so only the latest message is
            // kept.
            try { File.WriteAllText(errorLog, ex.ToString()); } catch { }
            code = 99;
        }

        // Teşhis izi: sonuç kodu, yönetici miyiz, kaç dosya kopyalandı.
        try
        {
            // The line is appended for every run, success or failure.
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            string log = Path.Combine(Path.GetTempPath(), "OdakUpdater.log");
            File.AppendAllText(log,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  kod={code}  yonetici={admin}  kopyalanan={_copied}  kurulum={installDir}  stage={(args.Length > 0 ? args[0] : "-")}" + Environment.NewLine);
        }
        catch { }

        // Başarılı güncellemede kullanıcıya bilgi verilir; uygulama bu pencere kapandıktan sonra açılır.
        if (code == 0)
            MessageBoxW(IntPtr.Zero,
                _lang == "en" ? "Update completed." : "Güncelleme tamamlandı.",
                "Odak", 0x0040u | 0x40000u);

        // Uygulama kapanmadıysa (kod 3) ikinci bir örnek açılmaz.
        if (code != 3) StartApp(installDir);
        return code;
    }

    private static int Run(string[] args, string installDir, string errorLog)
    {
        // Exit codes: 1 no staging argument, 2 plan, manifest or signature missing, 3 app did not
        // exit, 4 bad signature, 5 invalid entry, 6 staged file missing, 7 older version, 98
        // rolled back, 99 unexpected exception.
        if (args.Length < 1) return 1;
        string staging = args[0];

        string planPath = Path.Combine(staging, "apply.json");
        string manifestPath = Path.Combine(staging, "manifest.json");
        string sigPath = Path.Combine(staging, "manifest.sig");
        if (!File.Exists(planPath) || !File.Exists(manifestPath) || !File.Exists(sigPath)) return 2;

        // Plan: hangi sürüm, hangi dil, hangi pid beklenecek.
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A plan without a pid yields 0; looking up that process throws and is treated as already
        // exited.
        ApplyPlan plan = JsonSerializer.Deserialize<ApplyPlan>(File.ReadAllText(planPath), opts)!;
        _lang = plan.Language ?? "";

        // 1 — Uygulama çıkana kadar bekle (en fazla 30 sn).
        try { if (!WinProcess.GetProcessById(plan.Pid).WaitForExit(30_000)) { File.WriteAllText(errorLog, "Uygulama 30 sn içinde kapanmadı, güncelleme iptal edildi."); return 3; } }
        catch { /* zaten çıkmış */ }
        // The pause gives handles of the exited process time to close before files are
        // overwritten.
        Thread.Sleep(700);   // dosya kilitleri serbest kalsın

        // 1.5 — Manifest imzası: SHA-256 RSA-PKCS1, yayıncı anahtarıyla.
        byte[] manifestBytes = File.ReadAllBytes(manifestPath);
        // The signature file holds Base64 text. Bad Base64, an import error or a mismatch all
        // yield false and code 4.
        if (!VerifyManifest(manifestBytes, File.ReadAllText(sigPath).Trim()))
        {
            File.WriteAllText(errorLog, "Güvenlik: güncelleme imzası geçersiz, güncelleme iptal edildi.");
            return 4;
        }

        string json;
        // The manifest is parsed from the same bytes that passed the signature check, not re-read
        // from disk.
        using (var sr = new StreamReader(new MemoryStream(manifestBytes), Encoding.UTF8))
            json = sr.ReadToEnd();
        UpdateManifest manifest = JsonSerializer.Deserialize<UpdateManifest>(json, opts)!;

        // Kurulu sürümden eski bir güncelleme uygulanmaz.
        if (!IsNotOlderThanInstalled(manifest.Version, installDir))
        {
            File.WriteAllText(errorLog, "Güvenlik: güncelleme sürümü kurulu sürümden eski, güncelleme iptal edildi.");
            return 7;
        }

        // 2 — Yapılacak işlemler: ortak + sürüme (Standart/Pro) özel.
        List<UpdateOperation> ops = new List<UpdateOperation>(manifest.Common);
        // Any edition other than "standard", including an empty one, gets the Pro list.
        ops.AddRange(string.Equals(plan.Edition, "standard", StringComparison.OrdinalIgnoreCase) ? manifest.Standard : manifest.Pro);

        // 2.5 Güvenlik: her ADD/CHANGE yolu kurulum ve hazırlık klasörünün içinde mi, hash'i var mı,
        // hazırlanan dosya mevcut mu? Değilse hiçbir dosyaya dokunulmadan çıkılır.
        var validatedOps = new List<(string src, string dst, string sha)>();
        foreach (var o in ops.Where(o => o.Action == "ADD" || o.Action == "CHANGE"))
        {
            string rel = o.Path.Replace('/', '\\');
            string src = Path.Combine(staging, rel);
            string dst = Path.Combine(installDir, rel);
            // Every entry is checked before any file is touched, so one bad entry aborts the whole
            // update with nothing changed.
            if (!IsInside(installDir, dst) || !IsInside(staging, src) || string.IsNullOrWhiteSpace(o.NewSha256))
            {
                File.WriteAllText(errorLog, "Güvenlik: geçersiz güncelleme kaydı: " + o.Path);
                return 5;
            }
            // A missing staged file is accepted only when the target already has the expected
            // hash, so a retry after a partly applied run can finish.
            if (!File.Exists(src))
            {
                // Hedef zaten istenen hash'te ise (önceki denemede uygulanmış) atla.
                if (File.Exists(dst) && Sha256OfFile(dst).Equals(o.NewSha256, StringComparison.OrdinalIgnoreCase))
                    continue;
                File.WriteAllText(errorLog, "Güncelleme dosyası eksik: " + o.Path);
                return 6;
            }
            validatedOps.Add((src, dst, o.NewSha256));
        }

        // 3 — Uygula: var olan her dosyanın yedeği .odakbak olarak alınır; başarısız olursa yedeklerden geri alınır.
        var applied = new List<(string dst, string bak, bool had)>();
        try
        {
            foreach (var (src, dst, sha) in validatedOps)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                bool had = File.Exists(dst);
                // An empty backup path marks a file that is new to the install; rollback deletes
                // it instead of restoring.
                string bak = had ? dst + ".odakbak" : "";
                if (had) File.Copy(dst, bak, true);
                // The entry is recorded before copying, so a failure inside CopyVerified still
                // gets this file rolled back.
                applied.Add((dst, bak, had));
                CopyVerified(src, dst, sha);
                // The count feeds only the log line, and it stays as it was even if a later file
                // triggers a rollback.
                _copied++;
            }
            // Backups are deleted only after every copy succeeded. A single failure keeps all of
            // them for the rollback above.
            foreach (var (_, bak, had) in applied) { if (had) { try { File.Delete(bak); } catch { } } }
        }
        catch (Exception ex)
        {
            // Rollback walks every recorded entry, including the one whose copy threw. Files that
            // existed before are restored from their .odakbak backup; files that did not exist are
            // deleted so no half-installed new file remains.
            foreach (var (dst, bak, had) in applied) { try { if (had) { File.Copy(bak, dst, true); File.Delete(bak); } else if (File.Exists(dst)) File.Delete(dst); } catch { } }
            File.WriteAllText(errorLog, "Güncelleme başarısız, eski sürüme geri dönüldü.\n\n" + ex);
            return 98;
        }

        // 4 — DELETE (kaldırılan dosyalar).
        foreach (var o in ops.Where(o => o.Action == "DELETE"))
        {
            string p = Path.Combine(installDir, o.Path.Replace('/', '\\'));
            if (!IsInside(installDir, p)) continue;
            try { if (Directory.Exists(p)) Directory.Delete(p, true); else if (File.Exists(p)) File.Delete(p); } catch { }
        }

        // 5 — Temizlik: artık ihtiyaç yok.
        try { Directory.Delete(staging, true); } catch { }
        return 0;
    }

    /// <summary>Manifest sürümü kurulu Odak.exe'nin sürümünden eski değilse true.</summary>
    private static bool IsNotOlderThanInstalled(string manifestVersion, string installDir)
    {
        // An unparsable or empty manifest version is treated as older, which gives code 7.
        if (!Version.TryParse(manifestVersion, out var manVer)) return false;
        try
        {
            var exe = Path.Combine(installDir, AppExe);
            // With no Odak.exe there is nothing to compare against, so the update proceeds.
            if (!File.Exists(exe)) return true;
            var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
            var cur = new Version(fv.FileMajorPart, fv.FileMinorPart, fv.FileBuildPart, fv.FilePrivatePart);
            return Normalize(manVer) >= cur;
        }
        catch { return true; }   // okunamazsa normal güncellemeye devam
    }

    // Eksik bileşenler (-1) 0 kabul edilir; aksi halde 2.2, kurulu 2.2.0.0'dan eski sayılırdı.
    private static Version Normalize(Version v) => new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Manifest JSON'unun yayıncı anahtarıyla imzalandığını doğrular.</summary>
    private static bool VerifyManifest(byte[] data, string signatureB64)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(UpdatePublicKey), out _);
            return rsa.VerifyData(data, Convert.FromBase64String(signatureB64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    private static string Sha256OfFile(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // ToHexString yields uppercase, so comparisons against manifest hashes ignore case.
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    private static bool IsInside(string root, string target)
    {
        // The trailing separator keeps a sibling such as C:\App2 from counting as inside C:\App.
        // Full paths resolve ".." segments before the prefix test.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(target).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Staging'deki dosyayı (aynı volümde tmp'ye kopyala->hash doğrula->|atomik MOVE|) dst'ye yerleştirir.
    /// Hedef dosya geçici olarak kilitli olabileceği için taşıma yeniden denenir.</summary>
    private static void CopyVerified(string src, string dst, string expectedSha)
    {
        // The temp file sits next to the target, on the same volume, so the final move replaces
        // the target in a single rename instead of a copy.
        string tmp = dst + ".odaknew";
        try
        {
            using (var srcFs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var dstFs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                byte[] buf = new byte[81920]; int n;
                while ((n = srcFs.Read(buf, 0, buf.Length)) > 0) { h.AppendData(buf, 0, n); dstFs.Write(buf, 0, n); }
                // The hash is computed over the bytes actually written, so a staged file changed
                // after the manifest was signed is rejected before it reaches dst.
                if (!Convert.ToHexString(h.GetHashAndReset()).Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Dosya doğrulanamadı: " + src);
            }
            MoveWithRetry(tmp, dst);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    private static void MoveWithRetry(string tmp, string dst, int attempts = 12)
    {
        for (int i = 0; i < attempts; i++)
        {
            // The catch filter lets the last attempt's exception propagate. With 12 attempts and
            // 500 ms pauses, a locked target is retried for about 5.5 seconds.
            try { File.Move(tmp, dst, true); return; }
            catch when (i < attempts - 1) { Thread.Sleep(500); }
        }
        File.Move(tmp, dst, true);   // son deneme
    }

    private static void StartApp(string installDir)
    {
        try
        {
            string exe = Path.Combine(installDir, AppExe);
            if (File.Exists(exe))
                // Explorer üzerinden: bu aracın yönetici haklarını devralmadan, düz kullanıcı izinleriyle açılsın.
                WinProcess.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                    Arguments = "\"" + exe + "\"",
                    UseShellExecute = false
                });
        }
        catch { }
    }
}

internal class ApplyPlan
{
    public int Pid { get; set; }
    public string Edition { get; set; } = "";
    public string Language { get; set; } = "";
}

internal class UpdateManifest
{
    public string Version { get; set; } = "";
    public List<UpdateOperation> Common { get; set; } = new();
    public List<UpdateOperation> Pro { get; set; } = new();
    public List<UpdateOperation> Standard { get; set; } = new();
}

internal class UpdateOperation
{
    public string Action { get; set; } = "";
    public string Path { get; set; } = "";
    public string NewSha256 { get; set; } = "";
}
