/*
 * Runs a background loop that, once per local day within a 30-minute window after a configured
 * time, sends shutdown commands over the SignalR hub to online agents. It also serves the UI with
 * settings, reports and per-agent modes. Settings are AutoShutdown* key/value rows in AppSettings,
 * and per-agent modes are rows in AutoShutdownExclusions. The report, mode-list and shutdown paths
 * reread both through fresh DbContexts, so saved changes apply on the next call. EvaluateExclusion
 * is the shared rule for all three paths, and ExecuteShutdownsAsync writes one AutoShutdownLogs
 * row per processed agent.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Ayarlanan saatte (isteğe bağlı yalnızca hafta içi) çevrimiçi bilgisayarlara kapatma komutu gönderir.
/// Oturumu açık kullanıcı varsa uyarı/ertele parametreleriyle, yoksa doğrudan kapatma gönderilir.
/// Listede hariç tutulanlar, bakım modundakiler ve (ayara göre) sunucular atlanır.
/// </summary>
public sealed class AutoShutdownService : BackgroundService
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly AgentSessionManager _sessions;
    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly ILogger<AutoShutdownService> _logger;
    /// <summary>
    /// Local date of the last scheduled run, held only in memory. MinValue means no run yet, and a
    /// restart inside the window on the same day lets the schedule run again.
    /// </summary>
    private DateTime _lastRunDate = DateTime.MinValue;

    public AutoShutdownService(IDbContextFactory<MerkezKontrolDbContext> dbFactory, AgentSessionManager sessions, IHubContext<MeshBridgeHub> hub, ILogger<AutoShutdownService> logger)
    {
        _dbFactory = dbFactory;
        _sessions = sessions;
        _hub = hub;
        _logger = logger;
    }

    /// <summary>
    /// Plain settings object filled by GetConfigAsync; the initializers mirror the defaults used
    /// there when a key is missing.
    /// </summary>
    public sealed class AutoShutdownConfig
    {
        /// <summary>Özellik anahtarı — false iken zamanlama asla çalışmaz.</summary>
        public bool FeatureEnabled { get; set; }
        /// <summary>Zamanlamayı devreye al/kapat.</summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// Parsed with TimeSpan.TryParse in CheckScheduleAsync; a value that does not parse means
        /// the schedule never fires.
        /// </summary>
        public string Time { get; set; } = "20:00";
        public bool WeekdaysOnly { get; set; } = true;
        public int WarningMinutes { get; set; } = 5;
        public int PostponeMinutes { get; set; } = 15;
        public int MaxPostpones { get; set; } = 3;
        public bool ExcludeServers { get; set; } = true;
    }

    public async Task<AutoShutdownConfig> GetConfigAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Loads every setting whose key starts with AutoShutdown in one query; the keys are then
        // looked up exactly in the resulting dictionary.
        var map = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("AutoShutdown"))
            .ToDictionaryAsync(s => s.Key, s => s.Value);

        // A missing key and an empty value both fall back to the default.
        string Get(string k, string d) => map.TryGetValue(k, out var v) && !string.IsNullOrEmpty(v) ? v : d;
        // bool.TryParse ignores case, so both "true" and "True" are read correctly. Any
        // unparseable text, such as "yes", gives the default.
        bool GetB(string k, bool d) => bool.TryParse(Get(k, d.ToString()), out var v) ? v : d;
        // Non-numeric or overflowing text returns the default; negative numbers pass through
        // unchanged.
        int GetI(string k, int d) => int.TryParse(Get(k, d.ToString()), out var v) ? v : d;

        return new AutoShutdownConfig
        {
            FeatureEnabled = GetB("AutoShutdownEnabled", false),
            Enabled = GetB("AutoShutdownScheduleActive", false),
            Time = Get("AutoShutdownTime", "20:00"),
            WeekdaysOnly = GetB("AutoShutdownWeekdaysOnly", true),
            WarningMinutes = GetI("AutoShutdownWarningMinutes", 5),
            PostponeMinutes = GetI("AutoShutdownPostponeMinutes", 15),
            MaxPostpones = GetI("AutoShutdownMaxPostpones", 3),
            ExcludeServers = GetB("AutoShutdownExcludeServers", true),
        };
    }

    /// <summary>
    /// Upserts each setting on one context and commits once at the end. The feature switch key
    /// AutoShutdownEnabled is not written here, so it keeps whatever value is stored.
    /// </summary>
    public async Task SaveConfigAsync(AutoShutdownConfig cfg)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        async Task Set(string key, string value)
        {
            // Queries the database for the row; each key is set only once per call, so a row added
            // earlier in this context is never looked up again.
            var e = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == key);
            if (e == null)
                db.AppSettings.Add(new AppSettingEntity { Key = key, Value = value, UpdatedAt = DateTimeOffset.UtcNow });
            else
            {
                e.Value = value;
                e.UpdatedAt = DateTimeOffset.UtcNow;
            }
        }
        // Booleans are stored in lowercase, for example "true", which GetB reads back through
        // bool.TryParse.
        await Set("AutoShutdownScheduleActive", cfg.Enabled.ToString().ToLowerInvariant());
        // The time is stored exactly as given, with no format check.
        await Set("AutoShutdownTime", cfg.Time);
        await Set("AutoShutdownWeekdaysOnly", cfg.WeekdaysOnly.ToString().ToLowerInvariant());
        await Set("AutoShutdownWarningMinutes", cfg.WarningMinutes.ToString());
        await Set("AutoShutdownPostponeMinutes", cfg.PostponeMinutes.ToString());
        await Set("AutoShutdownMaxPostpones", cfg.MaxPostpones.ToString());
        await Set("AutoShutdownExcludeServers", cfg.ExcludeServers.ToString().ToLowerInvariant());
        await db.SaveChangesAsync();
    }

    // ============== RAPOR + MOD YÖNETİMİ (UI için) ==============

    public sealed class ReportItem
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string ActiveUser { get; set; } = "";
        public string OsVersion { get; set; } = "";
        public bool IsServer { get; set; }
        public bool HasUser { get; set; }
        public bool IsExcluded { get; set; }
        /// <summary>DB'deki mod kaydı; kayıt yoksa "".</summary>
        public string Mode { get; set; } = "";
        public string ExcludeReason { get; set; } = "";
        public DateTimeOffset LastSeen { get; set; }
    }

    public sealed class AgentStateItem
    {
        public string AgentId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string OsVersion { get; set; } = "";
        public bool IsServer { get; set; }
        public bool IsOnline { get; set; }
        public bool IsExcluded { get; set; }
        public string ExcludeReason { get; set; } = "";
        /// <summary>DB'deki mod kaydı; kayıt yoksa "".</summary>
        public string Mode { get; set; } = "";
        public List<string> Tags { get; set; } = new();
        public string Ou { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>Tüm agent'lar + otomatik kapatma durumu/etiketleri/OU — mod seçimi için.</summary>
    public async Task<List<AgentStateItem>> GetAllAgentsWithStateAsync()
    {
        // Each helper opens its own DbContext, so these reads are separate queries rather than one
        // snapshot.
        var cfg = await GetConfigAsync();
        var overrides = await GetOverridesAsync();
        var maintenanceIds = await GetMaintenanceAgentIdsAsync();
        var agents = await _sessions.GetAllIncludingOfflineAsync(); // çevrimdışılar da (sonradan açılacak)

        Dictionary<string, List<string>> tagMap = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> agentOu = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> nameOu = new(StringComparer.OrdinalIgnoreCase);
        // Tags and OU are optional. Any failure here, including opening the context, leaves the
        // maps empty or partly filled, and the list is still built.
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var pairs = await db.AgentTagAssignments.AsNoTracking()
                .Join(db.AgentTags.AsNoTracking(), asg => asg.TagId, t => t.Id, (asg, t) => new { asg.AgentId, t.Name })
                .ToListAsync();
            foreach (var p in pairs)
            {
                // Groups tag names per agent, so an agent with several tags gets several entries.
                if (!tagMap.TryGetValue(p.AgentId, out var l)) { l = new List<string>(); tagMap[p.AgentId] = l; }
                l.Add(p.Name);
            }

            var discovered = await db.DiscoveredComputers.AsNoTracking()
                .Where(d => d.OuPath != "" && d.OuPath != null)
                .Select(d => new { d.AgentId, d.Name, d.OuPath })
                .ToListAsync();
            // When several discovered rows share an AgentId or a Name, the last one read
            // overwrites the earlier ones.
            foreach (var d in discovered)
            {
                if (!string.IsNullOrEmpty(d.AgentId)) agentOu[d.AgentId] = d.OuPath!;
                if (!string.IsNullOrEmpty(d.Name)) nameOu[d.Name] = d.OuPath!;
            }
        }
        catch { /* etiket/OU okunamadıysa liste etiketsiz ama çalışır */ }

        var list = new List<AgentStateItem>();
        foreach (var a in agents)
        {
            bool isServer = IsServer(a.OsVersion);
            var (excluded, reason) = EvaluateExclusion(a.AgentId, isServer, cfg, overrides, maintenanceIds);
            string? mode;
            overrides.TryGetValue(a.AgentId, out mode);
            // The OU is looked up by AgentId first, then by machine name, with "" as the fallback.
            // For example, an agent with no id match but a discovered row of the same name takes
            // that row's OU.
            var ou = agentOu.TryGetValue(a.AgentId, out var byId) ? byId
                : (nameOu.TryGetValue(a.MachineName, out var byName) ? byName : "");
            list.Add(new AgentStateItem
            {
                AgentId = a.AgentId,
                MachineName = a.MachineName,
                OsVersion = a.OsVersion,
                IsServer = isServer,
                IsOnline = a.Status != MerkezKontrol.Shared.Models.AgentStatus.Offline,
                IsExcluded = excluded,
                ExcludeReason = reason,
                Mode = mode ?? "",
                Tags = tagMap.TryGetValue(a.AgentId, out var t) ? t : new List<string>(),
                Ou = ou,
                Description = a.ComputerDescription ?? "",
            });
        }
        return list.OrderBy(x => x.MachineName).ToList();
    }

    /// <summary>
    /// The order of checks matters. An include mode wins even for a server in maintenance, and
    /// exclude always excludes. Any other mode text falls through to the maintenance check, then
    /// the server check. ProcessAgentAsync compares the reason against "Sunucu", so changing that
    /// text changes its result code.
    /// </summary>
    private static (bool excluded, string reason) EvaluateExclusion(string agentId, bool isServer, AutoShutdownConfig cfg,
        Dictionary<string, string> overrides, HashSet<string> maintenanceIds)
    {
        if (overrides.TryGetValue(agentId, out var ov))
        {
            if (ov == "include") return (false, "");
            if (ov == "exclude") return (true, "Listede hariç");
        }
        if (maintenanceIds.Contains(agentId)) return (true, "Bakım modu");
        if (cfg.ExcludeServers && isServer) return (true, "Sunucu");
        return (false, "");
    }

    /// <summary>
    /// Seçili bilgisayarları belirtilen modda işaretle. "none" → kayıt kaldırılır (varsayılana döner).
    /// </summary>
    public async Task SetModeAsync(List<string> agentIds, string mode, IReadOnlyDictionary<string, string>? names, string? user)
    {
        // A null or empty list does nothing and opens no context.
        if (agentIds == null || agentIds.Count == 0) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Distinct removes repeated ids using default string equality.
        foreach (var id in agentIds.Distinct())
        {
            var row = await db.AutoShutdownExclusions.FirstOrDefaultAsync(x => x.AgentId == id);
            // "none" deletes the row, so the agent returns to the default rule; if there is no
            // row, nothing happens.
            if (mode == "none")
            {
                if (row != null) db.AutoShutdownExclusions.Remove(row);
                continue;
            }
            // Any mode text is stored as given, but EvaluateExclusion acts only on include and
            // exclude. A new row takes its machine name from names when present, otherwise "".
            if (row == null)
                db.AutoShutdownExclusions.Add(new AutoShutdownExclusionEntity
                {
                    AgentId = id,
                    MachineName = names != null && names.TryGetValue(id, out var n) ? n : "",
                    Mode = mode,
                    CreatedBy = user,
                    CreatedAt = DateTime.UtcNow,
                });
            else
            {
                // An existing row keeps its MachineName and CreatedAt; only the mode and the user
                // change.
                row.Mode = mode;
                row.CreatedBy = user;
            }
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Çevrimiçi bilgisayarların özeti — admin önce bunu görür, sonra "Şimdi Kapat" der.
    /// Hariç bırakılanlar sebepleriyle raporlanır.
    /// </summary>
    public async Task<List<ReportItem>> BuildReportAsync()
    {
        var cfg = await GetConfigAsync();
        var overrides = await GetOverridesAsync();
        var maintenanceIds = await GetMaintenanceAgentIdsAsync();

        // Uses the same not-Offline filter as ExecuteShutdownsAsync, so the report lists the
        // agents that a run would consider.
        var agents = _sessions.GetAll()
            .Where(a => a.Status != MerkezKontrol.Shared.Models.AgentStatus.Offline)
            .ToList();
        var list = new List<ReportItem>();
        foreach (var a in agents)
        {
            bool isServer = IsServer(a.OsVersion);
            bool hasUser = IsRealUser(a.ActiveUser);
            var (excluded, reason) = EvaluateExclusion(a.AgentId, isServer, cfg, overrides, maintenanceIds);
            overrides.TryGetValue(a.AgentId, out var mode);

            list.Add(new ReportItem
            {
                AgentId = a.AgentId,
                MachineName = a.MachineName,
                ActiveUser = hasUser ? a.ActiveUser : "",
                OsVersion = a.OsVersion,
                IsServer = isServer,
                HasUser = hasUser,
                IsExcluded = excluded,
                Mode = mode ?? "",
                ExcludeReason = reason,
                LastSeen = a.LastSeen,
            });
        }
        // false sorts before true, so agents that would be shut down come first, each group
        // ordered by machine name.
        return list.OrderBy(x => x.IsExcluded).ThenBy(x => x.MachineName).ToList();
    }

    /// <summary>
    /// AutoShutdownExclusion tablosundaki mod kayıtları (AgentId → Mode).
    /// "exclude" (her koşulda hariç) | "include" (varsayılanlara rağmen dahil). Boş mod "exclude" sayılır.
    /// </summary>
    private async Task<Dictionary<string, string>> GetOverridesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var rows = await db.AutoShutdownExclusions.AsNoTracking()
            .Select(x => new { x.AgentId, x.Mode })
            .ToListAsync();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
            map[r.AgentId] = string.IsNullOrEmpty(r.Mode) ? "exclude" : r.Mode;
        return map;
    }

    /// <summary>Bakım modundaki ajanlar — otomatik kapatmada kapatılmaz.</summary>
    private async Task<HashSet<string>> GetMaintenanceAgentIdsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var ids = await db.Agents.AsNoTracking()
            .Where(a => a.IsMaintenance)
            .Select(a => a.AgentId)
            .ToListAsync();
        // Ids are matched ignoring case, like the overrides map.
        return new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any OS text containing "server" in any case counts as a server; a null or empty value never
    /// does.
    /// </summary>
    private static bool IsServer(string osVersion)
        => !string.IsNullOrEmpty(osVersion) && osVersion.Contains("server", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Null, blank, "-" and SYSTEM (in any case) all mean nobody is logged on. Such agents get the
    /// immediate shutdown instead of the warning payload.
    /// </summary>
    private static bool IsRealUser(string? u) => !string.IsNullOrWhiteSpace(u) && u != "-" && !u.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// trigger is only written to the log rows, for example "scheduled" from CheckScheduleAsync. A
    /// null or empty agentIds covers all online agents under the exclusion rule; a non-empty list
    /// restricts the run to those ids and pushes them past the rule.
    /// </summary>
    public async Task<int> ExecuteShutdownsAsync(string trigger, List<string>? agentIds = null)
    {
        var cfg = await GetConfigAsync();
        var overrides = await GetOverridesAsync();
        var maintenanceIds = await GetMaintenanceAgentIdsAsync();
        // Verilen liste varsa SADECE onları dikkate al (admin önce raporu görüp seçiyor).
        HashSet<string>? selected = agentIds != null && agentIds.Count > 0
            ? new HashSet<string>(agentIds, StringComparer.OrdinalIgnoreCase)
            : null;
        // Selected ids that are offline are dropped here and get no log row.
        var onlineAgents = _sessions.GetAll()
            .Where(a => a.Status != MerkezKontrol.Shared.Models.AgentStatus.Offline)
            .Where(a => selected == null || selected.Contains(a.AgentId))
            .ToList();

        // A single context collects the log rows, which are saved together after every agent has
        // been processed.
        await using var db = await _dbFactory.CreateDbContextAsync();
        int sent = 0;

        foreach (var a in onlineAgents)
        {
            // Agents are processed one at a time, in the order the session list returns them.
            var result = await ProcessAgentAsync(a, cfg, overrides, maintenanceIds, forceSelected: selected != null);

            // Every processed agent gets a log row, including those with Excluded, Server, Offline
            // and Error results.
            db.AutoShutdownLogs.Add(new AutoShutdownLogEntity
            {
                AgentId = a.AgentId,
                MachineName = a.MachineName,
                ActiveUser = IsRealUser(a.ActiveUser) ? a.ActiveUser : "",
                Result = result,
                Trigger = trigger,
                CreatedAt = DateTime.UtcNow,
            });

            // Only the two send results count. For example, 10 online agents with 2 excluded and 1
            // error return 7.
            if (result == "ShutdownSent" || result == "ImmediateShutdown") sent++;
        }

        await db.SaveChangesAsync();
        _logger.LogInformation("Otomatik kapatma ({Trigger}): {Sent} bilgisayara komut gönderildi", trigger, sent);
        return sent;
    }

    /// <summary>
    /// Returns one of Server, Excluded, Offline, ShutdownSent, ImmediateShutdown or Error;
    /// ExecuteShutdownsAsync logs this string and counts from it.
    /// </summary>
    private async Task<string> ProcessAgentAsync(MerkezKontrol.Shared.Models.AgentHeartbeat a, AutoShutdownConfig cfg,
        Dictionary<string, string> overrides, HashSet<string> maintenanceIds, bool forceSelected)
    {
        // Admin elle seçim yaptıysa bu seçime her zaman uyulur —
        // override/bakım/sunucu filtreleri bu seçimi bloklamaz.
        if (!forceSelected)
        {
            var (excluded, reason) = EvaluateExclusion(a.AgentId, IsServer(a.OsVersion), cfg, overrides, maintenanceIds);
            if (excluded)
                return reason == "Sunucu" ? "Server" : "Excluded";
        }

        // The heartbeat may still show the agent as online when no connection id is found; that
        // case is recorded as Offline and nothing is sent.
        var connId = _sessions.GetConnectionId(a.AgentId);
        if (connId == null) return "Offline";

        try
        {
            if (IsRealUser(a.ActiveUser))
            {
                // The fields are warning minutes, postpone minutes and maximum postpones, joined
                // by colons in that order. With the defaults this is "autoshutdown:5:15:3".
                var payload = $"autoshutdown:{cfg.WarningMinutes}:{cfg.PostponeMinutes}:{cfg.MaxPostpones}";
                await _hub.Clients.Client(connId).SendAsync("SystemCommand", payload);
                return "ShutdownSent";
            }
            // With no real user logged on, the plain shutdown command is sent with no warning.
            await _hub.Clients.Client(connId).SendAsync("SystemCommand", "shutdown");
            return "ImmediateShutdown";
        }
        catch (Exception ex)
        {
            // A send failure is logged and returned as Error, and the caller moves on to the next
            // agent.
            _logger.LogWarning(ex, "Kapatma komutu gönderilemedi: {Machine}", a.MachineName);
            return "Error";
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Waits 60 seconds before the first check; cancellation during this wait ends the service.
        try { await Task.Delay(TimeSpan.FromSeconds(60), ct); } catch { return; }

        while (!ct.IsCancellationRequested)
        {
            // Errors in one check are logged and swallowed, so the loop keeps polling.
            try { await CheckScheduleAsync(); }
            catch (Exception ex) { _logger.LogWarning(ex, "Otomatik kapatma zamanlama kontrolü hatası"); }

            // Polls every 30 seconds, giving about 60 checks within each 30-minute window.
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task CheckScheduleAsync()
    {
        var cfg = await GetConfigAsync();
        // Önce özellik anahtarı: kapalıyken zamanlama hiç çalışmaz.
        if (!cfg.FeatureEnabled || !cfg.Enabled) return;

        // Uses the server's local clock, both for the time of day and for the once-per-day guard.
        var now = DateTime.Now;
        // Once a run has started today, every later check skips.
        if (_lastRunDate.Date == now.Date) return;
        if (cfg.WeekdaysOnly && (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday)) return;

        // A time that does not parse disables the schedule, and nothing is logged.
        if (!TimeSpan.TryParse(cfg.Time, out var scheduled)) return;
        var t = now.TimeOfDay;
        // With Time 20:00, a check from 20:00 up to but not including 20:30 triggers the run. The
        // window does not wrap past midnight, so 23:50 only covers the time up to the end of that
        // day.
        if (t >= scheduled && t < scheduled.Add(TimeSpan.FromMinutes(30)))
        {
            // The date is recorded before sending, so a run that throws is not retried the same
            // day.
            _lastRunDate = now.Date;
            _logger.LogInformation("Otomatik kapatma zamanı geldi ({Time}), çalıştırılıyor", cfg.Time);
            await ExecuteShutdownsAsync("scheduled");
        }
    }

}
