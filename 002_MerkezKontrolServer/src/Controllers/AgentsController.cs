/*
 * Serves the HTTP endpoints for managed computers ("agents"). It reads their stored status,
 * inventory JSON, remote-session history and update logs, and it edits monitoring, maintenance and
 * asset fields. It also hands the agent executable and its version to callers that pass the
 * agent-secret check. Several list endpoints first ask KapsamServisi which agent IDs, or which
 * facility IDs, the current user may see: a null answer applies no filter, and a list narrows the
 * query with Contains. Writes are saved through the EF Core context before IslemLogServisi records
 * the audit entry. The all-inventories endpoint keeps inventory rows in the memory cache for ten
 * minutes, keyed by agent ID.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System.DirectoryServices.AccountManagement;

namespace MerkezKontrol.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("agents.view")]
public sealed partial class AgentsController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly IConfiguration _config;
    private readonly AdUserSyncService _adUserSync;

    public AgentsController(MerkezKontrolDbContext db, IConfiguration config, AdUserSyncService adUserSync)
    {
        _db = db;
        _config = config;
        _adUserSync = adUserSync;
    }

    /// <summary>
    /// Bilgisayarın kritik izlemede olup olmadığını açar/kapatır.
    /// Kapatılınca düşme bildirimi sıfırlanır.
    /// </summary>
    [HttpPut("{agentId}/kritik-izleme")]
    [RequirePermission("agents.manage")]
    public async Task<IActionResult> KritikIzlemeAyarla(string agentId, [FromBody] KritikIzlemeIstek istek)
    {
        // The request-abort token is passed to both the lookup and the save, so a client
        // disconnect cancels the work.
        var agent = await _db.Agents.FirstOrDefaultAsync(x => x.AgentId == agentId, HttpContext.RequestAborted);
        if (agent == null) return NotFound(new { message = "Bilgisayar bulunamadı." });
        agent.KritikIzleme = istek.Acik;
        if (!istek.Acik) agent.KritikDusmeBildirimi = null;
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        // The response echoes the stored flag, so the caller sees the value that was actually
        // persisted.
        return Ok(new { acik = agent.KritikIzleme });
    }

    [HttpGet("{agentId}/heartbeat")]
    public async Task<IActionResult> GetHeartbeat(string agentId)
    {
        // FindAsync looks the agent up by its key and may return an instance the context already
        // tracks, with no database round trip.
        var agent = await _db.Agents.FindAsync(agentId);
        if (agent == null) return NotFound();

        // The entity stores Status as an int, and it is cast back to AgentStatus here so the
        // response keeps the shared heartbeat shape.
        return Ok(new AgentHeartbeat
        {
            AgentId = agent.AgentId,
            MachineName = agent.MachineName,
            DomainName = agent.DomainName,
            IpAddress = agent.IpAddress,
            MacAddress = agent.MacAddress,
            OsVersion = agent.OsVersion,
            ActiveUser = agent.ActiveUser,
            CpuUsage = agent.CpuUsage,
            MemoryUsageMb = agent.MemoryUsageMb,
            TotalMemoryMb = agent.TotalMemoryMb,
            DiskFreeBytes = agent.DiskFreeBytes,
            DiskTotalBytes = agent.DiskTotalBytes,
            MonitorCount = agent.MonitorCount,
            Status = (AgentStatus)agent.Status,
            LastSeen = agent.LastSeen,
            AgentVersion = agent.AgentVersion
        });
    }

    [HttpGet("user-display-names")]
    public async Task<IActionResult> GetUserDisplayNames()
    {
        // Keys are lower-cased usernames, so callers must lower their own key before looking one
        // up. Users with an empty DisplayName are left out. Two usernames that differ only by case
        // would produce a duplicate key, and ToDictionaryAsync throws on that.
        var dict = await _db.AdUserCache
            .Where(u => u.DisplayName != "")
            .ToDictionaryAsync(u => u.Username.ToLower(), u => u.DisplayName);
        return Ok(dict);
    }

    [HttpGet("{agentId}")]
    public async Task<IActionResult> Get(string agentId)
    {
        var agent = await _db.Agents.FindAsync(agentId);
        // Returns the full entity as stored, not a mapped model.
        return agent is not null ? Ok(agent) : NotFound();
    }

    /// <summary>
    /// Uzak masaüstü oturumları — kim, hangi bilgisayara ne zaman bağlandı.
    /// </summary>
    [HttpGet("remote-sessions")]
    public async Task<IActionResult> GetRemoteSessions([FromQuery] int count = 100, [FromServices] KapsamServisi kapsam = null)
    {
        // The scope service is optional here. When it is absent, or when it returns null, every
        // session is visible. Allowed IDs are compared ignoring case.
        var agentIds = kapsam is null ? null : await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var agentIdsSet = agentIds is not null ? new HashSet<string>(agentIds, StringComparer.OrdinalIgnoreCase) : null;

        var query = _db.RemoteSessions.OrderByDescending(s => s.StartedAt);
        // Sessions are sorted newest first and then scoped in memory, so count is applied after
        // the scope filter. With count=100 and 3 visible sessions, all 3 are returned.
        var sessions = await query.ToListAsync();

        if (agentIdsSet is not null)
            sessions = sessions.Where(s => agentIdsSet.Contains(s.AgentId)).ToList();

        return Ok(sessions.Take(count).ToList());
    }

    /// <summary>
    /// Bilgisayar künyeleri — künye/garanti bilgisi.
    /// </summary>
    [HttpGet("kunye-map")]
    public async Task<IActionResult> GetKunyeMap([FromServices] KapsamServisi kapsam)
    {
        var izinli = await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // A null allow-list means no restriction. Otherwise only listed agent IDs are kept.
        var scoped = izinli is null ? _db.Agents : _db.Agents.Where(a => izinli.Contains(a.AgentId));
        // Online here means any stored status other than Offline. It does not come from a live
        // connection, unlike all-inventories.
        var agents = await scoped
            .Select(a => new
            {
                a.AgentId,
                a.MachineName,
                a.IpAddress,
                a.MacAddress,
                a.AgentVersion,
                a.DomainName,
                IsOnline = a.Status != (int)AgentStatus.Offline,
                a.LastSeen,
                a.IsMaintenance,
                a.KunyeNo,
                a.PurchaseDate,
                a.WarrantyEnd,
                a.Supplier
            })
            .ToListAsync();
        return Ok(agents);
    }

    /// <summary>
    /// Toplu bilgisayar adres defteri
    /// </summary>
    [HttpGet("adres-defteri")]
    public async Task<IActionResult> GetAdresDefteri([FromServices] KapsamServisi kapsam)
    {
        var izinli = await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var scoped = izinli is null ? _db.Agents : _db.Agents.Where(a => izinli.Contains(a.AgentId));
        // Same projection as kunye-map without the asset fields, wrapped in a bilgisayarlar
        // object.
        var bilgisayarlar = await scoped
            .Select(a => new
            {
                a.AgentId,
                a.MachineName,
                a.IpAddress,
                a.MacAddress,
                a.AgentVersion,
                a.DomainName,
                IsOnline = a.Status != (int)AgentStatus.Offline,
                a.LastSeen,
                a.IsMaintenance
            })
            .ToListAsync();
        return Ok(new { bilgisayarlar });
    }

    /// <summary>
    /// Bilgisayar künyesinin güncellenmesi
    /// </summary>
    [HttpPut("{agentId}/kunye")]
    [RequirePermission("agents.kunye")]
    public async Task<IActionResult> UpdateKunye(string agentId, [FromBody] KunyeUpdateDto dto, [FromServices] IslemLogServisi islemLog)
    {
        var agent = await _db.Agents.FindAsync(agentId);
        if (agent == null) return NotFound();

        // The "before" text is captured before any field changes, so the audit entry can show
        // before and after. Null dates format as empty text.
        var oncesi = $"Künye={agent.KunyeNo} Alım={agent.PurchaseDate:dd.MM.yyyy} " +
                     $"Garanti={agent.WarrantyEnd:dd.MM.yyyy} Tedarikçi={agent.Supplier}";

        // KunyeNo is always overwritten, even with null. The dates and supplier change only when
        // the request supplies them, and the supplier is trimmed.
        agent.KunyeNo = dto.KunyeNo;
        if (dto.PurchaseDate.HasValue) agent.PurchaseDate = dto.PurchaseDate;
        if (dto.WarrantyEnd.HasValue) agent.WarrantyEnd = dto.WarrantyEnd;
        if (dto.Supplier != null) agent.Supplier = dto.Supplier.Trim();
        // Temizle is applied last, so it wins over values in the same request. A request with a
        // PurchaseDate and Temizle=true ends with PurchaseDate null.
        if (dto.Temizle)
        {
            agent.PurchaseDate = null;
            agent.WarrantyEnd = null;
            agent.Supplier = "";
        }
        // The change is saved before the audit write, so a failure while logging does not undo it.
        await _db.SaveChangesAsync();

        await islemLog.YazAsync("bilgisayar.kunye", "Bilgisayar", agentId, agent.MachineName,
            "Künye/demirbaş bilgisi güncellendi", oncesi,
            $"Künye={agent.KunyeNo} Alım={agent.PurchaseDate:dd.MM.yyyy} " +
            $"Garanti={agent.WarrantyEnd:dd.MM.yyyy} Tedarikçi={agent.Supplier}",
            "ok", null, null, HttpContext.RequestAborted);

        return Ok();
    }

    /// <summary>
    /// Bilgisayarı bakım moduna alma/çıkarma.
    /// </summary>
    [HttpPut("{agentId}/maintenance")]
    [RequirePermission("agents.manage")]
    public async Task<IActionResult> ToggleMaintenance(string agentId, [FromServices] IslemLogServisi islemLog)
    {
        var agent = await _db.Agents.FindAsync(agentId);
        if (agent is null) return NotFound();
        // No body is read: each call flips the current state.
        agent.IsMaintenance = !agent.IsMaintenance;
        await _db.SaveChangesAsync();

        await islemLog.YazAsync("bilgisayar.bakim-modu", "Bilgisayar", agentId, agent.MachineName,
            agent.IsMaintenance ? "Bakım moduna alındı" : "Bakım modundan çıkarıldı",
            (!agent.IsMaintenance).ToString(), agent.IsMaintenance.ToString(),
            "ok", null, null, HttpContext.RequestAborted);

        return Ok(new { isMaintenance = agent.IsMaintenance });
    }

    /// <summary>
    /// Toplu bakım modu ayarlama — birden fazla bilgisayar aynı anda.
    /// </summary>
    [HttpPut("maintenance/bulk")]
    [RequirePermission("agents.manage")]
    public async Task<IActionResult> BulkMaintenance([FromBody] BulkMaintenanceDto dto, [FromServices] IslemLogServisi islemLog)
    {
        // IDs that match no agent are skipped without error. The response count and the logged ID
        // list cover only the agents that were found.
        var agents = await _db.Agents
            .Where(a => dto.AgentIds.Contains(a.AgentId))
            .ToListAsync();

        foreach (var a in agents)
            a.IsMaintenance = dto.Enable;
        await _db.SaveChangesAsync();

        await islemLog.TopluYazAsync("bilgisayar.bakim-modu", "Bilgisayar",
            agents.Select(a => a.AgentId).ToList(),
            dto.Enable ? "Bakım moduna alındı" : "Bakım modundan çıkarıldı",
            "ok", null, HttpContext.RequestAborted);

        return Ok(new { updated = agents.Count });
    }

    [HttpGet("inventory-users")]
    public async Task<IActionResult> GetInventoryUsers([FromServices] KapsamServisi kapsam)
    {
        var izinli = await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var scoped = izinli is null ? _db.Agents : _db.Agents.Where(a => izinli.Contains(a.AgentId));
        // Ajan kimliği → oturum açmış kullanıcı (envanterde kullanıcı boşsa panel bununla doldurur).
        var envanter = await scoped.Where(a => a.ActiveUser != "")
            .ToDictionaryAsync(a => a.AgentId, a => a.ActiveUser, HttpContext.RequestAborted);
        return Ok(envanter);
    }

    [HttpGet("all-inventories")]
    public async Task<IActionResult> GetAllInventories(
        [FromServices] AgentSessionManager sessions,
        [FromServices] Microsoft.Extensions.Caching.Memory.IMemoryCache cache,
        [FromServices] KapsamServisi kapsam)
    {
        var activeIds = await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // Inactive agents never appear, even when they are in the user's allow-list.
        var query = _db.Agents.Where(a => a.IsActive);
        if (activeIds is not null) query = query.Where(a => activeIds.Contains(a.AgentId));
        var ajanlar = await query.AsNoTracking().ToDictionaryAsync(a => a.AgentId);
        var activeAgents = ajanlar.Keys.ToList();

        // Returns an empty object early, which skips the facility and inventory queries.
        if (activeAgents.Count == 0) return Ok(new Dictionary<string, object>());

        // Facility names are loaded once and used to resolve each agent's FacilityId. An unknown
        // or null id gives an empty name.
        var tesisAdlari = await _db.Facilities.AsNoTracking().ToDictionaryAsync(f => f.Id, f => f.Name);
        // Panelin rapor satırı: makine bilgileri + ham envanter (Reports InventoryData).
        object Satir(MerkezKontrol.Server.Data.Entities.HardwareInventoryEntity inv)
        {
            // Only IDs taken from ajanlar reach this point, so the indexer finds a row. Online
            // state comes from a live session connection rather than the stored Status.
            // InventoryJson is parsed on every call, and malformed JSON throws, failing the whole
            // request.
            var a = ajanlar[inv.AgentId];
            return new
            {
                a.AgentId, a.MachineName, a.IpAddress, a.ActiveUser,
                IsOnline = sessions.GetConnectionId(a.AgentId) is not null,
                inv.CollectedAt, a.AgentVersion,
                Inventory = System.Text.Json.JsonDocument.Parse(inv.InventoryJson).RootElement,
                KunyeNo = a.KunyeNo ?? "", a.ComputerDescription,
                TesisAdi = a.FacilityId is int fid ? tesisAdlari.GetValueOrDefault(fid, "") : "",
                a.PurchaseDate, a.WarrantyEnd, a.Supplier
            };
        }

        var result = new Dictionary<string, object>();
        var uncachedAgents = new List<string>();

        foreach (var id in activeAgents)
        {
            // On a cache hit the database is skipped. Misses are collected so they can be fetched
            // in one query.
            if (cache.TryGetValue(id, out var cachedEntity))
            {
                result[id] = Satir((MerkezKontrol.Server.Data.Entities.HardwareInventoryEntity)cachedEntity!);
            }
            else
            {
                uncachedAgents.Add(id);
            }
        }

        if (uncachedAgents.Count > 0)
        {
            // Agents with no inventory row get no entry in the result. The response can therefore
            // have fewer keys than there are active agents.
            var dbInvs = await _db.Set<MerkezKontrol.Server.Data.Entities.HardwareInventoryEntity>()
                .Where(h => uncachedAgents.Contains(h.AgentId))
                .AsNoTracking()
                .ToListAsync();

            foreach (var inv in dbInvs)
            {
                result[inv.AgentId] = Satir(inv);
                // The raw entity is cached rather than the built row, so agent fields and online
                // state are recomputed on each call. Inventory data may be up to ten minutes old.
                cache.Set(inv.AgentId, inv, System.TimeSpan.FromMinutes(10));
            }
        }

        return Ok(result);
    }

    [HttpGet("{agentId}/inventory")]
    public async Task<IActionResult> GetInventory(string agentId)
    {
        var inv = await _db.HardwareInventories
            .FirstOrDefaultAsync(h => h.AgentId == agentId);
        if (inv == null) return NotFound();

        // The stored JSON is returned as-is, without parsing.
        return Content(inv.InventoryJson, "application/json");
    }

    /// <summary>
    /// Verilen gün sayısı içinde yeni görülen yazılımlar.
    /// </summary>
    [HttpGet("yazilim-degisiklikleri")]
    [RequirePermission("software.view")]
    public async Task<IActionResult> YazilimDegisiklikleri(
        [FromServices] KapsamServisi kapsam,
        [FromQuery] int gun = 30,
        [FromQuery] string? ara = null,
        [FromQuery] int limit = 300)
    {
        // Values below 1 are raised to 1: gun=0 or gun=-5 both cover the last single day.
        var sinir = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, gun));
        var izinli = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var q = _db.YazilimDegisiklikleri.AsNoTracking().Where(d => d.CreatedAt >= sinir);
        // When facilities are restricted, changes with no FacilityId are excluded.
        if (izinli is not null) q = q.Where(d => d.FacilityId != null && izinli.Contains(d.FacilityId.Value));
        if (!string.IsNullOrWhiteSpace(ara)) q = q.Where(d => d.YazilimAdi.Contains(ara) || d.MachineName.Contains(ara));
        // The limit is clamped to 1..5000, so limit=0 returns at most one row and limit=10000
        // returns at most 5000.
        return Ok(await q.OrderByDescending(d => d.CreatedAt).Take(Math.Clamp(limit, 1, 5000))
            .Select(d => new { d.AgentId, d.MachineName, d.YazilimAdi, d.Surum, d.Islem, d.CreatedAt })
            .ToListAsync(HttpContext.RequestAborted));
    }

    [HttpGet("{agentId}/installed-software-details")]
    public async Task<IActionResult> GetInstalledSoftwareDetails(string agentId)
    {
        var inv = await _db.HardwareInventories
            .FirstOrDefaultAsync(h => h.AgentId == agentId);

        // A missing inventory gives an empty list rather than 404, unlike the inventory endpoint.
        if (inv == null) return Ok(new List<InstalledSoftwareInfo>());

        try
        {
            var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var data = System.Text.Json.JsonSerializer.Deserialize<MerkezKontrol.Shared.Models.HardwareInventory>(inv.InventoryJson, options);
            return Ok(data?.InstalledSoftware ?? new List<InstalledSoftwareInfo>());
        }
        catch
        {
            // Any deserialization error, such as malformed JSON, is reported as an empty list.
            return Ok(new List<InstalledSoftwareInfo>());
        }
    }

    /// <summary>Bilgisayardaki kullanıcı oturumları</summary>
    [HttpGet("{agentId}/user-sessions")]
    public async Task<IActionResult> GetUserSessions(string agentId)
    {
        var inv = await _db.HardwareInventories
            .FirstOrDefaultAsync(h => h.AgentId == agentId);
        // As with installed software, a missing inventory, a missing section or unreadable JSON
        // all produce an empty array.
        if (inv == null) return Ok(Array.Empty<object>());

        try
        {
            var data = System.Text.Json.JsonSerializer.Deserialize<MerkezKontrol.Shared.Models.HardwareInventory>(
                inv.InventoryJson,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return Ok(data?.UserSessions ?? new List<UserSessionInfo>());
        }
        catch { return Ok(Array.Empty<object>()); }
    }

    /// <summary>Bilgisayarda kayıtlı kullanıcı profilleri</summary>
    [HttpGet("{agentId}/user-profiles")]
    public async Task<IActionResult> GetUserProfiles(string agentId)
    {
        var inv = await _db.HardwareInventories
            .FirstOrDefaultAsync(h => h.AgentId == agentId);
        // Same fallbacks as the user-sessions endpoint, applied to the profiles section.
        if (inv == null) return Ok(Array.Empty<object>());

        try
        {
            var data = System.Text.Json.JsonSerializer.Deserialize<MerkezKontrol.Shared.Models.HardwareInventory>(
                inv.InventoryJson,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return Ok(data?.UserProfiles ?? new List<UserProfileInfo>());
        }
        catch { return Ok(Array.Empty<object>()); }
    }

    [AllowAnonymous]
    [RequireAgentSecret]
    [HttpGet("agent-download")]
    public async Task<IActionResult> DownloadAgent([FromQuery] string? arch = null, CancellationToken ct = default)
    {
        // Waits up to 30 seconds for a download slot and answers 503 if none frees up. Canceling
        // ct ends the wait with an exception.
        var acquired = await _downloadThrottle.WaitAsync(TimeSpan.FromSeconds(30), ct);
        if (!acquired)
            return StatusCode(503, "Sunucu yoğun, lütfen tekrar deneyin");

        try
        {
            var baseDir = Path.Combine(AppContext.BaseDirectory, "AgentInstaller");
            var exePath = Path.Combine(baseDir, "MerkezKontrol.Agent.exe");
            // An x86 request falls back to the default executable when the x86 file is missing.
            if (string.Equals(arch, "x86", StringComparison.OrdinalIgnoreCase))
            {
                var x86Path = Path.Combine(baseDir, "MerkezKontrol.Agent.x86.exe");
                if (System.IO.File.Exists(x86Path)) exePath = x86Path;
            }

            if (!System.IO.File.Exists(exePath))
                return NotFound();

            // The File result disposes this stream after sending it. The large buffer and async
            // I/O suit streaming a big executable.
            var stream = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
            // The slot is held until the body has been sent, not only until the result is built:
            // OnCompleted releases it, so the finally below no longer does.
            Response.OnCompleted(() => { _downloadThrottle.Release(); return Task.CompletedTask; });
            // Ownership of the slot passes to the OnCompleted callback. Clearing the flag stops
            // the finally block from releasing the slot a second time.
            acquired = false;
            // Range processing lets clients resume partial downloads. The suggested file name is
            // the same for both architectures.
            return File(stream, "application/octet-stream", "MerkezKontrol.Agent.exe", enableRangeProcessing: true);
        }
        finally
        {
            // Runs only when the method leaves before the handoff, such as on the NotFound path or
            // an exception.
            if (acquired) _downloadThrottle.Release();
        }
    }

    [AllowAnonymous]
    [RequireAgentSecret]
    [HttpGet("latest-version")]
    public async Task<IActionResult> GetLatestVersion()
    {
        var exePath = Path.Combine(AppContext.BaseDirectory, "AgentInstaller", "MerkezKontrol.Agent.exe");
        if (!System.IO.File.Exists(exePath)) return NotFound("Agent EXE bulunamadı");

        var surum = SurumDenetimServisi.DosyaSurumu(exePath);
        var baseUrl = await GetServerUrl();
        // Agents are pointed back at the download endpoint on the server's own base address.
        var downloadUrl = $"{baseUrl}/api/Agents/agent-download";

        var intervalSetting = await _db.AppSettings.FirstOrDefaultAsync(s => s.Key == "AgentAutoUpdateIntervalHours");
        int intervalHours = 24;
        // An unparseable value, or a value of zero or less, keeps the default. A stored "0" or
        // "abc" gives 24 hours.
        if (intervalSetting != null && int.TryParse(intervalSetting.Value, out int h) && h > 0)
            intervalHours = h;

        return Ok(new { version = surum ?? "0.0.0.0", downloadUrl, updateIntervalHours = intervalHours });
    }

    [RequirePermission("agents.view")]
    [HttpGet("update-logs")]
    public async Task<IActionResult> GetUpdateLogs(
        [FromQuery] string? agentId = null,
        [FromQuery] string? status = null,
        [FromQuery] string? search = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromServices] KapsamServisi kapsam = null)
    {
        var query = _db.AgentUpdateLogs.AsQueryable();

        // A missing scope service, or a null answer from it, leaves the logs unfiltered by agent.
        var agentIds = kapsam is null ? null : await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        if (agentIds is not null)
            query = query.Where(l => agentIds.Contains(l.AgentId));

        if (!string.IsNullOrEmpty(agentId))
            query = query.Where(l => l.AgentId == agentId);
        if (!string.IsNullOrEmpty(status))
            query = query.Where(l => l.Status == status);
        if (!string.IsNullOrEmpty(search))
            query = query.Where(l => l.MachineName.Contains(search) || l.AgentId.Contains(search));

        // The total is counted after every filter but before paging, so the client can work out
        // the page count.
        var total = await query.CountAsync();
        var items = await query
            .OrderByDescending(l => l.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return Ok(new { totalCount = total, page, pageSize, logs = items });
    }
}
