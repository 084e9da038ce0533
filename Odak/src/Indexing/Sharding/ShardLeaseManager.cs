/*
 * File-based leases let processes, possibly on different machines sharing the index directory,
 * claim a part, the plan, an update or a watch. Each lease is a JSON file created with CreateNew,
 * so only one creator of a given file succeeds. The returned ShardLease rewrites the file every 30
 * seconds with an incremented heartbeat, first checking that the file still carries its token, and
 * on Dispose deletes it only if the token still matches. Other processes judge staleness in one of
 * two ways. For a lease from the same node, they check directly whether the recorded process (pid
 * plus start time) is alive. Otherwise they watch locally whether token, heartbeat and write time
 * stay unchanged for a period, which avoids comparing clocks across machines. A stale lease is
 * moved aside and deleted before a fresh create is attempted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Odak.Common;

namespace Odak.Indexing.Sharding;

    /// <summary>Kira dosyasının içeriği.</summary>
    public sealed class ShardLeaseInfo
    {
        /// <summary>Kiralanan parçanın numarası.</summary>
        public int ShardId { get; set; }
        /// <summary>Sahipliği eşleştirmek için benzersiz simge.</summary>
        public string Token { get; set; } = string.Empty;
        /// <summary>Kira türü.</summary>
        public string Kind { get; set; } = string.Empty;
        /// <summary>Kirayı alan bilgisayar.</summary>
        public string Machine { get; set; } = string.Empty;

        /// <summary>Kalıcı düğüm kimliği; bilgisayar adı tek başına tekil değildir.</summary>
        public string NodeId { get; set; } = string.Empty;
        /// <summary>Oturum açan kullanıcı.</summary>
        public string User { get; set; } = string.Empty;
        /// <summary>Kirayı alan sürecin kimliği.</summary>
        public int ProcessId { get; set; }
        /// <summary>Sürecin başlangıç zamanı izi. Pid tek başına yeniden kullanılabilir.</summary>
        public long ProcessStartTicks { get; set; }
        /// <summary>Nabız sayacı.</summary>
        public long Heartbeat { get; set; }
        /// <summary>Kira alınma zamanı.</summary>
        public DateTime AcquiredUtc { get; set; }
        /// <summary>Son nabız zamanı.</summary>
        public DateTime HeartbeatUtc { get; set; }

        /// <summary>İşlenen dosya sayısı.</summary>
        public int FilesDone { get; set; }
        /// <summary>Toplam dosya sayısı.</summary>
        public int FilesTotal { get; set; }
        /// <summary>Parça taramasının başlangıcından bu yana geçen süre.</summary>
        public double PartElapsedSeconds { get; set; }

        /// <summary>Kalan süre tahmini — -1: bilinmiyor.</summary>
        public double PartEtaSeconds { get; set; } = -1;

        /// <summary>Tamamlanan iş oranı — -1: bilinmiyor.</summary>
        public double WorkFraction { get; set; } = -1;
    }

    /// <summary>Alınmış bir kira; nabzı zamanlayıcıyla yazar, Dispose ile bırakılır.</summary>
    public sealed class ShardLease : IDisposable
    {
        /// <summary>
        /// Serializes timer beats, BeatNow, VerifyOwnership and the disposed flag, so a beat
        /// waiting on the lock sees the disposal and writes nothing.
        /// </summary>
        private readonly object _sync = new();

        private readonly ShardLeaseInfo _info;
        private readonly ILogger? _logger;
        private readonly Timer _timer;
        /// <summary>
        /// Once set, Beat returns immediately and a second Dispose does nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>Kira dosyasının yolu.</summary>
        public string Path { get; }

        /// <summary>Nabız yazılmadan hemen önce çalışır; kira bilgisini güncellemek için.</summary>
        public Action<ShardLeaseInfo>? BeforeBeat { get; set; }

        /// <summary>Nabzı hemen yazar.</summary>
        public void BeatNow() => Beat();

        /// <summary>Kira başkasına geçtiyse veya dosya kaybolduysa true.</summary>
        public bool IsLost { get; private set; }

        internal ShardLease(string path, ShardLeaseInfo info, ILogger? logger)
        {
            Path = path;
            _info = info;
            _logger = logger;
            // The first timer beat comes one interval after creation, because TryCreate has just
            // written the file. Timer callbacks can overlap, which the lock in Beat handles.
            _timer = new Timer(_ => Beat(), null, ShardLeaseManager.HeartbeatInterval, ShardLeaseManager.HeartbeatInterval);
        }

        private void Beat()
        {
            lock (_sync)
            {
                if (_disposed || IsLost) return;
                try
                {
                    // Sharing Read, Write and Delete lets others read, move or delete the lease
                    // while it is being beaten. A file moved away by a takeover makes Open throw
                    // FileNotFoundException, which marks the lease lost.
                    using var fs = new FileStream(Path, FileMode.Open, FileAccess.ReadWrite,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    var cur = ShardLeaseManager.ReadInfo(fs);
                    // An unreadable file or a different token means another process has replaced
                    // the lease. After IsLost is set, no further beats are written and
                    // VerifyOwnership returns false.
                    if (cur == null || cur.Token != _info.Token)
                    {
                        IsLost = true;
                        _logger?.LogWarning("Kira başka bir bilgisayara geçmiş: {Path}", Path);
                        return;
                    }
                    // The changing counter and write time are what other processes observe in
                    // IsStale. Exceptions from BeforeBeat are swallowed so a faulty callback
                    // cannot stop the heartbeat.
                    _info.Heartbeat++;
                    _info.HeartbeatUtc = DateTime.UtcNow;
                    try { BeforeBeat?.Invoke(_info); } catch { }
                    // The check and the write use the same open handle, so the token is verified
                    // on the exact file being rewritten.
                    ShardLeaseManager.WriteInfo(fs, _info);
                }
                catch (FileNotFoundException)
                {
                    IsLost = true;
                    _logger?.LogWarning("Kira dosyası kaybolmuş: {Path}", Path);
                }
                catch (Exception ex)
                {
                    // Other failures, such as a sharing violation, are only logged. The lease
                    // stays owned and the next tick retries, but while beats keep failing the file
                    // stops changing and other processes may eventually judge it stale.
                    _logger?.LogWarning(ex, "Kira nabzı yazılamadı: {Path}", Path);
                }
            }
        }

        /// <summary>Kira dosyası hâlâ bu kiranın simgesini taşıyor mu?</summary>
        public bool VerifyOwnership()
        {
            lock (_sync)
            {
                if (IsLost) return false;
                // ReadInfo retries up to three times and returns null when the file is gone, which
                // reads as not owned.
                var cur = ShardLeaseManager.ReadInfo(Path);
                return cur != null && cur.Token == _info.Token;
            }
        }

        /// <summary>Kirayı bırak ve dosyayı sil — yalnız sahibiysek.</summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
            }
            // The timer is disposed outside the lock. A beat that takes the lock afterwards sees
            // _disposed and returns.
            _timer.Dispose();
            try
            {
                // The file is deleted only while it still carries this lease's token, so a lease
                // taken over by another process is left in place. Errors are swallowed.
                if (VerifyOwnership()) File.Delete(Path);
            }
            catch { }
            // Dropping this process's observation means a later lease at the same path starts a
            // fresh staleness clock.
            ShardLeaseManager.RemoveObservation(Path);
        }
    }

    /// <summary>Parça / plan / güncelleme kiralarını alır, denetler.</summary>
    public static class ShardLeaseManager
    {
        /// <summary>Nabız aralığı.</summary>
        public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

        /// <summary>Nabız bu süre boyunca değişmezse kira bayat sayılır.</summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(15);

        /// <summary>Pano görünümü için daha kısa bayatlama süresi.</summary>
        public static readonly TimeSpan DisplayStaleAfter = TimeSpan.FromMinutes(3);

        /// <summary>Her kira dosyası için son görülen (simge, nabız, yazma zamanı) ve o durumun ilk görüldüğü an. Bayatlık, bilgisayarların saat farkından bağımsız olarak yerel gözlemle ölçülür.</summary>
        private static readonly ConcurrentDictionary<string, (string Token, long Beat, long WriteTicks, DateTime Seen)> _observations = new(StringComparer.OrdinalIgnoreCase);

        internal static void RemoveObservation(string path) => _observations.TryRemove(path, out _);

        /// <summary>Bu kurulumun kalıcı düğüm kimliği.</summary>
        public static string NodeId => _nodeId.Value;

        /// <summary>
        /// Stores a random 32-hex-character id under the common application data folder and reuses
        /// an existing file when its trimmed content has at least 16 characters. Any failure falls
        /// back to the machine name, which then serves as NodeId both in new leases and in
        /// IsSameNode.
        /// </summary>
        private static string LoadOrCreateNodeId()
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Odak");
                Directory.CreateDirectory(dir);
                var idFile = Path.Combine(dir, "node.id");
                if (File.Exists(idFile))
                {
                    var existing = File.ReadAllText(idFile).Trim();
                    if (existing.Length >= 16) return existing;
                }
                var id = Guid.NewGuid().ToString("N");
                File.WriteAllText(idFile, id);
                return id;
            }
            catch { return Environment.MachineName; }
        }

        /// <summary>
        /// Leases with an empty NodeId are matched by machine name, case-insensitively.
        /// </summary>
        private static bool IsSameNode(ShardLeaseInfo info)
            => info.NodeId.Length > 0
                ? string.Equals(info.NodeId, _nodeId.Value, StringComparison.Ordinal)
                // Kimlik taşımayan kira bilgisi bilgisayar adıyla karşılaştırılır.
                : string.Equals(info.Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

        private static readonly Lazy<string> _nodeId = new(LoadOrCreateNodeId);

        /// <summary>Geçerli sürecin kimliği (Pid + başlangıç zamanı izi). Bir kez hesaplanır.</summary>
        private static readonly Lazy<(int Pid, long StartTicks)> _self = new(() =>
        {
            // Start time is converted to UTC ticks the same way as in IsProcessAlive, so the two
            // values are comparable.
            using var p = Process.GetCurrentProcess();
            return (p.Id, p.StartTime.ToUniversalTime().Ticks);
        });

        /// <summary>Plan kira dosyası adı.</summary>
        public const string PlanLeaseName = "plan";

        /// <summary>Güncelleme kira dosyası adı.</summary>
        public const string UpdateLeaseName = "update";

        /// <summary>İzleme kira dosyası adı.</summary>
        public const string WatchLeaseName = "watch";

        /// <summary>Kira dosyasının yolu.</summary>
        public static string LeasePath(string indexPath, string name)
            => Path.Combine(ShardLayout.LeasesDir(indexPath), name + ".lease");

        /// <summary>Kirayı almaya çalışır. Aktif kira varsa null döner; bayat kira taşınıp silinerek devralınır.</summary>
        public static ShardLease? TryAcquire(string indexPath, string name, string kind, ILogger? logger)
        {
            Directory.CreateDirectory(ShardLayout.LeasesDir(indexPath));
            var path = LeasePath(indexPath, name);
            var info = NewInfo(kind);

            // The first attempt succeeds only if no lease file exists.
            if (TryCreate(path, info)) return new ShardLease(path, info, logger);

            // A live lease held by anyone, including another lease object in this same process,
            // makes the attempt fail with null.
            if (!IsStale(path)) return null;

            // The stale file is renamed to a unique name before deletion. FileNotFoundException
            // derives from IOException, so it is caught first: a vanished file means another taker
            // already moved it, while any other IOException abandons the attempt.
            var stale = path + ".stale-" + Guid.NewGuid().ToString("N");
            try { File.Move(path, stale); }
            catch (FileNotFoundException) { } // Başka biri zaten taşıdı.
            catch (IOException) { return null; } // Dosya kullanımda.
            try { File.Delete(stale); } catch { }
            // Clears the staleness record so the new lease at this path is observed from scratch.
            _observations.TryRemove(path, out _);
            AppLog.Audit("Yanıt vermeyen kira devralındı: {Path}", path);

            // A competing taker may create the file between the move and this create, in which
            // case this attempt returns null.
            if (!TryCreate(path, info)) return null;
            return new ShardLease(path, info, logger);
        }

        /// <summary>Kira dosyası var ve bayat değilse true.</summary>
        public static bool IsLeaseActive(string indexPath, string name)
        {
            var path = LeasePath(indexPath, name);
            return File.Exists(path) && !IsStale(path);
        }

        /// <summary>Bayat olmayan tüm kiraları döner; exceptPath hariç.</summary>
        public static List<ShardLeaseInfo> GetActiveLeases(string indexPath, string? exceptPath, TimeSpan? staleAfter = null)
        {
            var list = new List<ShardLeaseInfo>();
            var dir = ShardLayout.LeasesDir(indexPath);
            if (!Directory.Exists(dir)) return list;
            // A file that cannot be parsed but is not stale is still listed, as a placeholder
            // whose Machine is "?".
            foreach (var file in Directory.GetFiles(dir, "*.lease"))
            {
                // The match works when exceptPath is built the same way as LeasePath, because
                // GetFiles returns the directory as given joined with the file name.
                if (exceptPath != null && string.Equals(file, exceptPath, StringComparison.OrdinalIgnoreCase)) continue;
                // Callers may pass a shorter window, such as DisplayStaleAfter, for display
                // purposes.
                if (IsStale(file, staleAfter ?? StaleAfter)) continue;
                list.Add(ReadInfo(file) ?? new ShardLeaseInfo { Machine = "?" });
            }
            return list;
        }

        /// <summary>Plan kirası yoksa ve kirası boş ya da bayat olan bekleyen bir parça varsa true.</summary>
        public static bool HasAvailablePart(string indexPath)
        {
            if (!ShardManifestStore.TryLoad(indexPath, out var manifest, out _) || manifest == null) return false;
            // While the plan lease is active, no part is offered, whatever the part leases say.
            if (IsLeaseActive(indexPath, PlanLeaseName)) return false;

            var pending = ShardLayout.FindPendingParts(indexPath, manifest);
            foreach (var shard in manifest.Shards)
            {
                if (!pending.Contains(shard.Id)) continue;
                var lease = LeasePath(indexPath, ShardLayout.PartName(shard.Id));
                // A pending part is available when it has no lease file or its lease is stale.
                if (!File.Exists(lease) || IsStale(lease)) return true;
            }
            return false;
        }

        /// <summary>Kira varsayılan süreye göre bayat mı?</summary>
        public static bool IsStale(string path) => IsStale(path, StaleAfter);

        /// <summary>Kira bayat mı: aynı düğümde süreç ölmüşse hemen, değilse gözlem bu süre boyunca değişmemişse.</summary>
        public static bool IsStale(string path, TimeSpan staleAfter)
        {
            // Reading retries briefly, and a missing or unparsable file yields null, which skips
            // the same-node check.
            var info = ReadInfo(path);
            // Aynı düğümde sürecin yaşayıp yaşamadığı doğrudan denetlenir.
            if (info != null && IsSameNode(info))
            {
                var self = _self.Value;
                // A lease written by this very process is never stale.
                if (info.ProcessId == self.Pid && info.ProcessStartTicks == self.StartTicks) return false;
                // On the same node, a dead recorded process makes the lease stale at once. A live
                // one falls through to the observation check.
                if (!IsProcessAlive(info)) return true;
            }

            long writeTicks;
            // An unreadable write time is recorded as 0, which still takes part in the
            // unchanged-state comparison.
            try { writeTicks = File.GetLastWriteTimeUtc(path).Ticks; }
            catch { writeTicks = 0; }
            var token = info?.Token ?? string.Empty;
            var beat = info?.Heartbeat ?? -1L;
            var now = DateTime.UtcNow;
            // The first sighting records now. Any change in token, heartbeat or write time
            // restarts the clock, and an unchanged state keeps the original time. Example: first
            // seen at t with heartbeat 4, and still heartbeat 4 with the same write time at t+15
            // min, gives a difference of 15 min ≥ StaleAfter, so stale. A single first call is
            // therefore never stale unless staleAfter is zero or negative.
            var obs = _observations.AddOrUpdate(
                path,
                _ => (token, beat, writeTicks, now),
                (_, old) => old.Token == token && old.Beat == beat && old.WriteTicks == writeTicks
                    ? old
                    : (token, beat, writeTicks, now));
            return now - obs.Seen >= staleAfter;
        }

        internal static ShardLeaseInfo? ReadInfo(string path)
        {
            // Up to three attempts, 50 ms apart. A null parse, for example a file caught empty
            // mid-rewrite, is retried, while a missing file or directory returns null at once.
            for (var i = 0; i < 3; i++)
            {
                try
                {
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    var info = ReadInfo(fs);
                    if (info != null) return info;
                }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
                catch { }
                Thread.Sleep(50);
            }
            return null;
        }

        internal static ShardLeaseInfo? ReadInfo(FileStream fs)
        {
            try
            {
                // Rewinding lets Beat read and then rewrite through one stream. leaveOpen keeps
                // the stream usable after the reader is disposed.
                fs.Position = 0;
                using var r = new StreamReader(fs, Encoding.UTF8, false, 1024, leaveOpen: true);
                return JsonConvert.DeserializeObject<ShardLeaseInfo>(r.ReadToEnd());
            }
            catch { return null; }
        }

        internal static void WriteInfo(FileStream fs, ShardLeaseInfo info)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(info));
            fs.Position = 0;
            // Truncating ensures a shorter JSON leaves no trailing bytes of the previous content.
            // Flush(true) pushes the data through to disk.
            fs.SetLength(0);
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(true);
        }

        private static ShardLeaseInfo NewInfo(string kind)
        {
            var self = _self.Value;
            var now = DateTime.UtcNow;
            // Each acquisition gets a fresh GUID token, so two leases from the same process are
            // still told apart.
            return new ShardLeaseInfo
            {
                Token = Guid.NewGuid().ToString("N"),
                Kind = kind,
                Machine = Environment.MachineName,
                NodeId = _nodeId.Value,
                User = Environment.UserName,
                ProcessId = self.Pid,
                ProcessStartTicks = self.StartTicks,
                Heartbeat = 0,
                AcquiredUtc = now,
                HeartbeatUtc = now
            };
        }

        private static bool TryCreate(string path, ShardLeaseInfo info)
        {
            try
            {
                // CreateNew fails if the file exists. FileShare.Read lets others read the lease
                // while this handle is open.
                using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
                WriteInfo(fs, info);
                return true;
            }
            catch (IOException) when (File.Exists(path))
            {
                // Only an IOException with the file present counts as "already taken". Other
                // failures, such as a missing directory, propagate.
                return false;
            }
        }

        /// <summary>Kirayı yazan süreç hâlâ çalışıyor mu?</summary>
        private static bool IsProcessAlive(ShardLeaseInfo info)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that pid.
                using var p = Process.GetProcessById(info.ProcessId);
                // A pid reused by a different process has another start time and so counts as
                // dead. If the start time cannot be read, the process is assumed alive.
                try { return p.StartTime.ToUniversalTime().Ticks == info.ProcessStartTicks; }
                catch { return true; }
            }
            catch (ArgumentException) { return false; } // Süreç yok.
            catch { return true; }              // Erişilemiyor: yaşıyor sayılır.
        }
    }
