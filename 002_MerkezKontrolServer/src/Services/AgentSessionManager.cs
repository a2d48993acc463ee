/*
 * Keeps each agent's live state in memory from its heartbeats, mirrors that state to the database
 * in the background, records online/offline transitions, and tracks who is remotely viewing which
 * agent. RegisterAgentAsync runs on every heartbeat and stores the connection in two places: the
 * per-agent set of live connections and the agent's entry. It decides whether a new session
 * started, and on a new session or every 5 minutes it schedules a database upsert; only a new
 * session also gets a "boot" log. RemoveByConnectionAsync undoes this on disconnect. Read methods
 * pass heartbeats through DurumuTazele, so an agent that has viewers reports InSession.
 */
using System.Collections.Concurrent;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Agent oturum yönetimi — ajanın online/offline durumu ve remote session yönetimi.
/// </summary>
public sealed class AgentSessionManager
{
    private readonly IAgentRepository _repository;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AgentSessionManager> _logger;
    /// <summary>
    /// Keyed by AgentId; holds the latest heartbeat and the connection currently used to reach that
    /// agent.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentConnection> _agents = new();
    /// <summary>
    /// Keyed by AgentId; a session's Viewers list doubles as the lock object for every viewer
    /// operation below.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteSession> _remoteSessions = new();
    /// <summary>
    /// Time each agent's last upsert was scheduled, used for the 5-minute throttle.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastDbUpsert = new();

    /// <summary>Ajan başına agent-owned canlı SignalR bağlantı kümesi (ConnectionId'ler). Son bağlantı kopunca offline olunur.</summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _canliBaglantilar = new();

    /// <summary>Ajanların "bilerek kapanıyorum" bildirimi — offline log sebebi ayrımı için.</summary>
    private readonly ConcurrentDictionary<string, byte> _pendingSleepAgents = new();
    public AgentSessionManager(IAgentRepository repository, IServiceScopeFactory scopeFactory, ILogger<AgentSessionManager> logger)
    {
        _repository = repository;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Ajanın heartbeat'ini kaydeder; yeni bir bağlantıysa true döner.
    /// </summary>
    public async Task<bool> RegisterAgentAsync(string connectionId, AgentHeartbeat heartbeat)
    {
        // Agent-owned canlı bağlantı: bu ConnectionId'nin hangi ajana ait olduğunu her zaman kaydet
        var connections = _canliBaglantilar.GetOrAdd(heartbeat.AgentId, _ => new ConcurrentDictionary<string, byte>());
        // False when this ConnectionId was already recorded, so repeated heartbeats over the same
        // connection are not treated as a new session.
        var buBaglantiYeni = connections.TryAdd(connectionId, 0);

        // Set only inside the AddOrUpdate delegates below and read after the call returns.
        var isNewConnection = false;
        _agents.AddOrUpdate(heartbeat.AgentId,
            _ =>
            {
                // Add path: the first heartbeat since startup, or since the entry was dropped by
                // KaydiUnut or by duplicate cleanup.
                isNewConnection = true;
                return new AgentConnection
                {
                    ConnectionId = connectionId,
                    Heartbeat = heartbeat,
                };
            },
            (_, existing) =>
            {
                // Yeni bağlantı geldi (önceki kopmuş) veya farklı ConnectionId = yeni oturum demek
                if (existing.ConnectionId != connectionId && buBaglantiYeni
                    || existing.Heartbeat.Status == MerkezKontrol.Shared.Models.AgentStatus.Offline)
                {
                    isNewConnection = true;
                }

                // Aktif kullanıcı geçici olarak boş gelebiliyor; boş gelirse bellekteki son değeri koru.
                if (string.IsNullOrEmpty(heartbeat.ActiveUser) && !string.IsNullOrEmpty(existing.Heartbeat.ActiveUser))
                {
                    // Writes the kept value into the incoming heartbeat object, which then
                    // replaces the stored one.
                    heartbeat.ActiveUser = existing.Heartbeat.ActiveUser;
                }

                existing.ConnectionId = connectionId;
                // The whole heartbeat is replaced, so Status comes from the agent again and an
                // Offline mark set on disconnect is cleared here.
                existing.Heartbeat = heartbeat;
                return existing;
            });

        // DB upsert yalnızca yeni bağlantılarda veya 5 dakikada bir yapılıyor.
        var now = DateTimeOffset.UtcNow;
        // Example: an upsert at 10:00 means heartbeats at 10:03 skip it and the one at 10:05
        // writes (difference >= 5). A new connection always writes.
        var shouldUpsert = isNewConnection
            || !_lastDbUpsert.TryGetValue(heartbeat.AgentId, out var lastUpsert)
            || (now - lastUpsert).TotalMinutes >= 5;
        if (shouldUpsert)
        {
            // The timestamp is recorded when the write is scheduled, so if that write fails, the
            // next attempt waits for the following 5-minute window.
            _lastDbUpsert[heartbeat.AgentId] = now;
            // Fixes the value decided here for the background task.
            var capturedIsNew = isNewConnection;
            // Fire-and-forget: the heartbeat returns without waiting, and database errors are only
            // logged.
            _ = Task.Run(async () =>
            {
                await _dbSemaphore.WaitAsync();
                try
                {
                    if (capturedIsNew)
                    {
                        // Aynı cihazın yinelenen eski kayıtları temizlenir ve bellekten de düşürülür
                        var silinenler = await _repository.CleanupDuplicateAgentsAsync(heartbeat);
                        foreach (var sid in silinenler)
                        {
                            // The current agent's own id is skipped (ignoring case) so its live
                            // entry survives the cleanup.
                            if (!string.Equals(sid, heartbeat.AgentId, StringComparison.OrdinalIgnoreCase))
                            {
                                _agents.TryRemove(sid, out _);
                                _lastDbUpsert.TryRemove(sid, out _);
                            }
                        }
                    }

                    // Runs after cleanup, so the surviving record is the one that gets updated.
                    await _repository.UpsertAgentAsync(heartbeat);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Ajan veritabanına yazılamadı: {AgentId}", heartbeat.AgentId);
                }
                finally
                {
                    _dbSemaphore.Release();
                }
            });
        }

        // Yeni bağlantı — online log
        if (isNewConnection)
        {
            // The online log is a separate task through the same semaphore; LogStatusAsync already
            // catches its own errors.
            _ = Task.Run(async () =>
            {
                await _dbSemaphore.WaitAsync();
                try
                {
                    await LogStatusAsync(heartbeat.AgentId, isOnline: true, reason: "boot");
                }
                catch { }
                finally
                {
                    _dbSemaphore.Release();
                }
            });
        }

        return isNewConnection;
    }

    /// <summary>
    /// SignalR bağlantısı koptuğunda ilgili ajanı bulur; başka canlı bağlantısı yoksa offline yapar ve loglar.
    /// </summary>
    public async Task RemoveByConnectionAsync(string connectionId)
    {
        // Agent-owned canlı bağlantı kümelerinden sil
        foreach (var (_, baglantilar) in _canliBaglantilar)
            baglantilar.TryRemove(connectionId, out _);

        // Matches only an agent's current connection; closing a secondary connection ends here
        // after the set cleanup above.
        var pair = _agents.Values.FirstOrDefault(a => a.ConnectionId == connectionId);
        if (pair is null)
            return;

        // ÖNCE bu ajanın başka canlı bağlantısı var mı bak. Varsa offline DEĞİL.
        if (_canliBaglantilar.TryGetValue(pair.Heartbeat.AgentId, out var connections))
        {
            // Takes any remaining live connection; the key order of a ConcurrentDictionary is not
            // defined.
            var diger = connections.Keys.FirstOrDefault();
            if (diger is not null)
            {
                // Repoints the agent so GetConnectionId keeps returning a live connection and the
                // agent stays online.
                pair.ConnectionId = diger;
                _logger.LogInformation("[OTURUM] {AgentId}: bir baglanti kapandi, diger canli baglantiya gecildi", pair.Heartbeat.AgentId);
                return;
            }
        }

        var agentId = pair.Heartbeat.AgentId;
        // The entry is kept and only marked Offline, so lists still show the agent and its next
        // heartbeat counts as a new session.
        pair.Heartbeat.Status = MerkezKontrol.Shared.Models.AgentStatus.Offline;
        pair.Heartbeat.LastSeen = DateTimeOffset.UtcNow;

        // DB'de de offline yap
        try
        {
            // If this throws, the status log below is skipped and only the error is logged.
            await _repository.SetAgentOfflineAsync(agentId);
            // TryRemove consumes the sleep mark, so only one disconnect after NotifySleepAsync is
            // logged as "sleep".
            var reason = _pendingSleepAgents.TryRemove(agentId, out _) ? "sleep" : "disconnect";
            await LogStatusAsync(agentId, isOnline: false, reason);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ajan offline durumu yazılamadı: {AgentId}", agentId);
        }
    }

    /// <summary>Ajan uykuya gireceğini bildiriyor — bağlantı koptuğunda offline sebebi "sleep" yazılsın diye işaretler.</summary>
    public async Task NotifySleepAsync(string agentId)
    {
        // Only sets the mark; it stays until a disconnect consumes it, NotifyWakeAsync clears it,
        // or KaydiUnut runs.
        _pendingSleepAgents.TryAdd(agentId, 0);
    }

    /// <summary>Ajan makinenin kapandığını bildiriyor — offline kaydını hemen yazar.</summary>
    public async Task NotifyShutdownAsync(string agentId)
    {
        // Writes the log only; in-memory status and the sleep mark are unchanged, and the later
        // disconnect writes its own offline log.
        await LogStatusAsync(agentId, isOnline: false, reason: "shutdown");
    }

    /// <summary>Ajan uykudan uyandığını bildiriyor — bekleyen uyku işaretini kaldırır ve online kaydı yazar.</summary>
    public async Task NotifyWakeAsync(string agentId)
    {
        _pendingSleepAgents.TryRemove(agentId, out _);
        // Clears the sleep mark first so a later disconnect is logged as "disconnect".
        await LogStatusAsync(agentId, isOnline: true, reason: "wake");
    }

    /// <summary>Her acma kapama sebepli online/offline geçisini AgentStatusLogs a yazar. Yeni scope acar, çünkü cagiran Task.Run altinda calisiyor ve asil request scope i hemen dispose edilebilir.</summary>
    public async Task LogStatusAsync(string agentId, bool isOnline, string reason = "")
    {
        // One row per call; failures are logged as warnings and never reach the caller.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.AgentStatusLogs.Add(new AgentStatusLogEntity
            {
                AgentId = agentId,
                IsOnline = isOnline,
                Reason = reason,
                Timestamp = DateTimeOffset.UtcNow,
            });
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Status log yazılamadı: {AgentId}", agentId);
        }
    }

    /// <summary>Ajanı bellekteki tüm kayıtlardan çıkarır; bir sonraki heartbeat'inde yeniden kaydolur.</summary>
    public void KaydiUnut(string agentId)
    {
        // After this, the next heartbeat takes the add path in RegisterAgentAsync: new session,
        // duplicate cleanup, upsert and "boot" log.
        _agents.TryRemove(agentId, out _);
        _canliBaglantilar.TryRemove(agentId, out _);
        _lastDbUpsert.TryRemove(agentId, out _);
        _pendingSleepAgents.TryRemove(agentId, out _);
        // Viewers of this agent are dropped from memory without any notification from this method.
        _remoteSessions.TryRemove(agentId, out _);
    }

    /// <summary>
    /// Null for an Offline agent, so callers get no connection to send to.
    /// </summary>
    public string? GetConnectionId(string agentId)
        => _agents.TryGetValue(agentId, out var pair) && pair.Heartbeat.Status != MerkezKontrol.Shared.Models.AgentStatus.Offline ? pair.ConnectionId : null;

    public string? GetMachineName(string agentId)
        => _agents.TryGetValue(agentId, out var pair) ? pair.Heartbeat.MachineName : null;

    /// <summary>
    /// Linear scan; finds the agent only through its current connection, not through other live
    /// connections in its set.
    /// </summary>
    public string? GetAgentByConnectionId(string connectionId)
        => _agents.Values.FirstOrDefault(a => a.ConnectionId == connectionId)?.Heartbeat.AgentId;

    /// <summary>
    /// DurumuTazele changes the stored heartbeats, and the list holds those same objects.
    /// </summary>
    public List<AgentHeartbeat> GetAll()
        => _agents.Values.Select(a => DurumuTazele(a.Heartbeat)).OrderBy(h => h.MachineName).ToList();


    public List<AgentHeartbeat> GetOnline()
        => _agents.Values.Select(a => DurumuTazele(a.Heartbeat)).Where(h => h.Status != MerkezKontrol.Shared.Models.AgentStatus.Offline).OrderBy(h => h.MachineName).ToList();

    /// <summary>Bu ajanı şu anda görüntüleyen/kontrol eden biri var mı?</summary>
    public bool UzaktanIzleniyorMu(string agentId)
    {
        if (!_remoteSessions.TryGetValue(agentId, out var session)) return false;
        // Locks the same list the viewer methods lock, so the count is consistent with concurrent
        // adds and removes.
        lock (session.Viewers) return session.Viewers.Count > 0;
    }

    /// <summary>Canlı ajanın durumunu uzaktan izlenip izlenmediğine göre Online/UzaktanKontrol olarak günceller.</summary>
    public AgentHeartbeat DurumuTazele(AgentHeartbeat h)
    {
        if (h.Status == MerkezKontrol.Shared.Models.AgentStatus.Offline) return h;
        // Example: an Online agent with one viewer becomes InSession; once its last viewer leaves,
        // the next read sets it back to Online.
        h.Status = UzaktanIzleniyorMu(h.AgentId) ? MerkezKontrol.Shared.Models.AgentStatus.InSession : MerkezKontrol.Shared.Models.AgentStatus.Online;
        return h;
    }

    public async Task<List<AgentHeartbeat>> GetAllIncludingOfflineAsync()
    {
        List<AgentEntity> dbAgents;
        try
        {
            dbAgents = await _repository.GetAllAgentsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DB'den ajan listesi okunamadı, sadece in-memory liste dönülüyor");
            // On a database error, only in-memory agents are returned, with no offline ones.
            return GetAll();
        }

        var result = new List<AgentHeartbeat>();
        // Ids seen in the database, compared ignoring case, used to find agents that are only in
        // memory.
        var knownIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entity in dbAgents)
        {
            knownIds.Add(entity.AgentId);

            if (_agents.TryGetValue(entity.AgentId, out var pair))
            {
                // Online — in-memory bilgiyi kullan, DB'deki önceki ismi (varsa) ekrana basmak icin ekle
                pair.Heartbeat.PreviousMachineName = entity.PreviousMachineName ?? "";
                result.Add(DurumuTazele(pair.Heartbeat));
            }
            else
            {
                // Offline — DB bilgisini kullan
                result.Add(new AgentHeartbeat
                {
                    AgentId = entity.AgentId,
                    MachineName = entity.MachineName,
                    DomainName = entity.DomainName,
                    IpAddress = entity.IpAddress,
                    MacAddress = entity.MacAddress,
                    OsVersion = entity.OsVersion,
                    ActiveUser = entity.ActiveUser,
                    CpuUsage = entity.CpuUsage,
                    MemoryUsageMb = entity.MemoryUsageMb,
                    TotalMemoryMb = entity.TotalMemoryMb,
                    DiskFreeBytes = entity.DiskFreeBytes,
                    DiskTotalBytes = entity.DiskTotalBytes,
                    MonitorCount = entity.MonitorCount,
                    AgentVersion = entity.AgentVersion,
                    Status = MerkezKontrol.Shared.Models.AgentStatus.Offline,
                    LastSeen = entity.LastSeen,
                    PreviousMachineName = entity.PreviousMachineName ?? "",
                });
            }
        }

        // DB'de olmayan ama in-memory'de online olanlar
        foreach (var (agentId, pair) in _agents)
        {
            // Covers agents whose background upsert has not yet reached the database.
            if (!knownIds.Contains(agentId))
                result.Add(DurumuTazele(pair.Heartbeat));
        }

        return result.OrderBy(h => h.MachineName).ToList();
    }

    public AgentHeartbeat? Get(string agentId)
        => _agents.TryGetValue(agentId, out var pair) ? DurumuTazele(pair.Heartbeat) : null;

    /// <summary>
    /// Ajanin uzak oturumuna yeni bir izleyici ekler.
    /// dondurur: true = ilk izleyici (ajan yayin baslatmali),
    ///           false = izleyici zaten kayitli veya yayin zaten acik, yalnizca ekle.
    /// </summary>
    public bool RegisterRemoteSession(string agentId, string viewerConnectionId, int dbSessionId = 0, string kullanici = "", string gorunenAd = "", string ip = "")
    {
        // Creates an empty session on the agent's first viewer.
        var session = _remoteSessions.GetOrAdd(agentId, _ => new RemoteSession { AgentId = agentId });
        lock (session.Viewers)
        {
            // A duplicate viewer is not added again and returns false.
            if (session.Viewers.Any(v => v.ConnectionId == viewerConnectionId)) return false;
            session.Viewers.Add(new ViewerInfo { ConnectionId = viewerConnectionId, JoinedAt = DateTimeOffset.UtcNow, DbSessionId = dbSessionId, Kullanici = kullanici, GorunenAd = gorunenAd, Ip = ip });
            // Example: A joins → true (start streaming); B joins → false; A rejoins → false
            // through the duplicate check.
            return session.Viewers.Count == 1;
        }
    }

    /// <summary>
    /// Bir izleyiciyi cikarir. dondurur: true = son izleyiciydi (ajan yayin durdurmali).
    /// </summary>
    public bool RemoveRemoteViewer(string agentId, string viewerConnectionId)
    {
        // With no session there is nothing left to watch, so this reports true, as for a last
        // viewer.
        if (!_remoteSessions.TryGetValue(agentId, out var session))
            return true;

        lock (session.Viewers)
        {
            // Removes every entry for this connection.
            session.Viewers.RemoveAll(v => v.ConnectionId == viewerConnectionId);
            if (session.Viewers.Count == 0)
            {
                // The session is removed as soon as it is empty, so UzaktanIzleniyorMu and
                // GetRemotelyControlledAgentIds no longer report the agent.
                _remoteSessions.TryRemove(agentId, out _);
                return true;
            }
            return false;
        }
    }

    public void RemoveRemoteSession(string agentId)
    {
        // Drops the whole session and all its viewers at once, without taking the lock.
        _remoteSessions.TryRemove(agentId, out _);
    }

    /// <summary>
    /// Bir izleyici koptugunda onun tum oturumlarini temizler ve artik izleyicisi olmayan ajanlari dondurur.
    /// </summary>
    public List<string> RemoveRemoteSessionsByViewer(string viewerConnectionId)
    {
        var emptiedAgents = new List<string>();
        // A ConcurrentDictionary allows entries to be removed while it is being enumerated.
        foreach (var kvp in _remoteSessions)
        {
            lock (kvp.Value.Viewers)
            {
                kvp.Value.Viewers.RemoveAll(v => v.ConnectionId == viewerConnectionId);
                if (kvp.Value.Viewers.Count == 0)
                {
                    _remoteSessions.TryRemove(kvp.Key, out _);
                    emptiedAgents.Add(kvp.Key);
                }
            }
        }
        // These agents have no viewers left; callers can stop their streams.
        return emptiedAgents;
    }

    /// <summary>
    /// Every agent that has a session entry.
    /// </summary>
    public List<string> GetRemotelyControlledAgentIds() => _remoteSessions.Keys.ToList();

    /// <summary>Ajanin ekran karelerinin dagitilacagi izleyici hub baglantilarini dondurur.</summary>
    public List<string> GetViewerConnectionIds(string agentId)
    {
        if (!_remoteSessions.TryGetValue(agentId, out var session)) return new List<string>();
        // Copies the ids under the lock so callers can iterate without holding it.
        lock (session.Viewers) return session.Viewers.Select(v => v.ConnectionId).ToList();
    }

    /// <summary>Verilen hub baglantisinin bu ajanin izleyicisi olup olmadigini dogrular.</summary>
    public bool IzleyiciMi(string agentId, string viewerConnectionId)
    {
        if (!_remoteSessions.TryGetValue(agentId, out var session)) return false;
        lock (session.Viewers) return session.Viewers.Any(v => v.ConnectionId == viewerConnectionId);
    }

    public List<(string AgentId, ViewerInfo Viewer)> TumIzleyiciler()
    {
        var list = new List<(string, ViewerInfo)>();
        foreach (var kvp in _remoteSessions)
        {
            lock (kvp.Value.Viewers)
                foreach (var v in kvp.Value.Viewers)
                    list.Add((kvp.Key, new ViewerInfo { ConnectionId = v.ConnectionId, JoinedAt = v.JoinedAt, DbSessionId = v.DbSessionId, Kullanici = v.Kullanici, GorunenAd = v.GorunenAd, Ip = v.Ip }));
        }

        return list;
    }

    /// <summary>
    /// Returns the live object; changes to Viewers must lock that list like the methods above.
    /// </summary>
    public RemoteSession? GetRemoteSession(string agentId)
        => _remoteSessions.TryGetValue(agentId, out var s) ? s : null;

    public void SetRemoteSessionQuality(string agentId, int quality)
    {
        // Ignored when no session exists; a new session starts at 60.
        if (_remoteSessions.TryGetValue(agentId, out var session))
            session.Quality = quality;
    }

    public void SetRemoteSessionDbId(string agentId, string viewerConnectionId, int dbId)
    {
        // Hangi izleyicinin hangi DB oturum id'si belli olsun; ayrilinca dogru satirin bitis tarihi yazilsin
        if (!_remoteSessions.TryGetValue(agentId, out var session)) return;
        lock (session.Viewers)
        {
            var v = session.Viewers.FirstOrDefault(v => v.ConnectionId == viewerConnectionId);
            // Updates the first entry with this connection; an unknown viewer is ignored.
            if (v != null) v.DbSessionId = dbId;
        }
    }

    public int GetRemoteSessionDbId(string agentId, string viewerConnectionId)
    {
        if (!_remoteSessions.TryGetValue(agentId, out var session)) return 0;
        lock (session.Viewers)
            return session.Viewers.FirstOrDefault(v => v.ConnectionId == viewerConnectionId)?.DbSessionId ?? 0;
    }

    /// <summary>Bir izleyicinin tum acik oturumlarinin DB IDleri; disconnect = oturum otomatik bitti (kapatmadan cikti)</summary>
    public List<int> GetRemoteSessionDbIdsByViewer(string viewerConnectionId)
    {
        var ids = new List<int>();
        foreach (var session in _remoteSessions.Values)
        {
            lock (session.Viewers)
                ids.AddRange(session.Viewers.Where(v => v.ConnectionId == viewerConnectionId && v.DbSessionId > 0)
                    .Select(v => v.DbSessionId));
        }
        return ids;
    }

    // Eşzamanlı DB yazımlarını en fazla 10 ile sınırlar
    private static readonly SemaphoreSlim _dbSemaphore = new(10, 10);

    /// <summary>
    /// Mutable pair, changed inside AddOrUpdate and directly by RemoveByConnectionAsync.
    /// </summary>
    private sealed class AgentConnection
    {
        public string ConnectionId { get; set; } = string.Empty;
        public AgentHeartbeat Heartbeat { get; set; } = new();
    }

    public sealed class ViewerInfo
    {
        public string ConnectionId { get; set; } = "";
        public DateTimeOffset JoinedAt { get; set; }
        /// <summary>
        /// 0 until SetRemoteSessionDbId or RegisterRemoteSession supplies a database row id.
        /// </summary>
        public int DbSessionId { get; set; }

        public string Kullanici { get; set; } = "";
        public string GorunenAd { get; set; } = "";
        public string Ip { get; set; } = "";
    }

    public sealed class RemoteSession
    {
        public string AgentId { get; set; } = "";
        /// <summary>
        /// Default quality for a new session until SetRemoteSessionQuality changes it.
        /// </summary>
        public int Quality { get; set; } = 60;
        public List<ViewerInfo> Viewers { get; set; } = new();
    }
}
