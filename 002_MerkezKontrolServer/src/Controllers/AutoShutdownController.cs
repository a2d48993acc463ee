/*
 * HTTP endpoints read or change automatic-shutdown settings, reports, per-agent modes and logs
 * through AutoShutdownService, and each one checks a per-user permission before doing anything
 * else. Agent lists and requested agent IDs are narrowed to the caller's scope by KapsamServisi
 * before they are returned or acted on. GetReport and GetAgents take that service as an injected
 * parameter, while the other paths resolve it optionally and skip filtering when it is not
 * registered. Logs are queried directly through a short-lived context from the factory.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MerkezKontrol.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public sealed class AutoShutdownController : ControllerBase
{
    private readonly AutoShutdownService _service;
    private readonly PermissionService _permissions;
    private readonly IDbContextFactory<Data.MerkezKontrolDbContext> _dbFactory;

    public AutoShutdownController(
        AutoShutdownService service,
        PermissionService permissions,
        IDbContextFactory<Data.MerkezKontrolDbContext> dbFactory)
    {
        _service = service;
        _permissions = permissions;
        _dbFactory = dbFactory;
    }

    [HttpGet("config")]
    public async Task<IActionResult> GetConfig()
    {
        if (!await HasPerm("autoshutdown.view")) return Forbid();
        var cfg = await _service.GetConfigAsync();
        return Ok(cfg);
    }

    [HttpPost("config")]
    public async Task<IActionResult> SaveConfig([FromBody] AutoShutdownService.AutoShutdownConfig cfg)
    {
        if (!await HasPerm("autoshutdown.manage")) return Forbid();
        await _service.SaveConfigAsync(cfg);
        return Ok(new { ok = true });
    }

    [HttpGet("report")]
    public async Task<IActionResult> GetReport([FromServices] KapsamServisi kapsam)
    {
        if (!await HasPerm("autoshutdown.view")) return Forbid();
        var liste = await _service.BuildReportAsync();
        liste = await kapsam.SuzAsync(User.Identity?.Name, liste, r => r.AgentId, HttpContext.RequestAborted);
        return Ok(liste);
    }

    [HttpPost("shutdown-now")]
    public async Task<IActionResult> ShutdownNow([FromBody] ShutdownNowDto dto)
    {
        if (!await HasPerm("autoshutdown.manage")) return Forbid();
        // A null body or null AgentIds passes null straight to the service, and only a supplied
        // list is scope-filtered.
        var agentIds = dto?.AgentIds;
        if (agentIds != null)
        {
            agentIds = await KapsamdakilerAsync(agentIds);
            // An empty supplied list, or one with no IDs in scope, is refused rather than sent on;
            // e.g. ["A","B"] with only agent "a" in scope becomes ["A"].
            if (agentIds.Count == 0) return Forbid();
        }
        int n = await _service.ExecuteShutdownsAsync("manual", agentIds);
        return Ok(new { sent = n, message = $"{n} bilgisayara kapatma komutu gönderildi." });
    }

    [HttpGet("agents")]
    public async Task<IActionResult> GetAgents([FromServices] KapsamServisi kapsam)
    {
        if (!await HasPerm("autoshutdown.view")) return Forbid();
        var liste = await _service.GetAllAgentsWithStateAsync();
        liste = await kapsam.SuzAsync(User.Identity?.Name, liste, a => a.AgentId, HttpContext.RequestAborted);
        return Ok(liste);
    }

    [HttpGet("agent-state/{agentId}")]
    public async Task<IActionResult> GetAgentState(string agentId)
    {
        if (!await HasPerm("autoshutdown.view")) return Forbid();
        var cfg = await _service.GetConfigAsync();
        var liste = await _service.GetAllAgentsWithStateAsync();
        var kapsam = Kapsam();
        if (kapsam != null)
            liste = await kapsam.SuzAsync(User.Identity?.Name, liste, a => a.AgentId, HttpContext.RequestAborted);
        // The match ignores case, and an unknown or out-of-scope ID still returns 200 with state
        // null.
        var item = liste.FirstOrDefault(x => string.Equals(x.AgentId, agentId, StringComparison.OrdinalIgnoreCase));
        return Ok(new { featureEnabled = cfg.FeatureEnabled, state = item });
    }

    [HttpPost("set-mode")]
    public async Task<IActionResult> SetMode([FromBody] SetModeDto dto)
    {
        if (!await HasPerm("autoshutdown.manage")) return Forbid();

        if (dto.AgentIds == null || dto.AgentIds.Count == 0)
            return BadRequest("AgentIds gerekli.");

        // The mode is lowercased before validation, so "Include" is accepted as "include", while a
        // null Mode becomes empty and is rejected.
        string mode = (dto.Mode ?? "").ToLowerInvariant();
        if (mode != "exclude" && mode != "include" && mode != "none")
            return BadRequest("Geçersiz mod.");

        // Agent MachineName listesi al
        var all = await _service.GetAllAgentsWithStateAsync();
        // The map covers every agent because it is built before scope filtering, and ToDictionary
        // throws if two agents share an ID that differs only by case.
        var machineMap = all.ToDictionary(a => a.AgentId, a => a.MachineName, StringComparer.OrdinalIgnoreCase);

        // This uses the same filtering as ShutdownNow, so requested IDs outside scope are silently
        // dropped.
        var agentIds = await KapsamdakilerAsync(dto.AgentIds);
        if (agentIds.Count == 0) return Forbid();

        await _service.SetModeAsync(agentIds, mode, machineMap, User.Identity?.Name ?? "");
        return Ok(new { ok = true });
    }

    [HttpGet("logs")]
    public async Task<IActionResult> GetLogs([FromQuery] int limit = 100, [FromServices] KapsamServisi? kapsam = null)
    {
        if (!await HasPerm("autoshutdown.view")) return Forbid();
        await using var db = await _dbFactory.CreateDbContextAsync();
        IQueryable<Data.Entities.AutoShutdownLogEntity> q = db.AutoShutdownLogs.AsNoTracking();
        var tesisler = kapsam == null ? null
            : await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // When kapsam is null or returns no facility set, logs stay unfiltered. Otherwise a log
        // survives only if its agent exists with a non-null FacilityId in the allowed set, so logs
        // of agents without a facility are hidden.
        if (tesisler != null)
            q = q.Where(l => db.Agents.Any(a => a.AgentId == l.AgentId
                && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));
        var list = await q.OrderByDescending(l => l.CreatedAt)
            .Take(Math.Clamp(limit, 1, 500))
            .ToListAsync();
        return Ok(list);
    }

    /// <summary>
    /// Resolves the service optionally and yields null when it is not registered, which callers
    /// treat as no scope restriction.
    /// </summary>
    private KapsamServisi? Kapsam() =>
        HttpContext.RequestServices.GetService(typeof(KapsamServisi)) as KapsamServisi;

    /// <summary>
    /// Keeps only the requested IDs that match a scoped agent ignoring case, preserving request
    /// order and duplicates. Without the service the list is returned unchanged.
    /// </summary>
    private async Task<List<string>> KapsamdakilerAsync(List<string> agentIds)
    {
        var kapsam = Kapsam();
        if (kapsam == null) return agentIds;
        var liste = await _service.GetAllAgentsWithStateAsync();
        liste = await kapsam.SuzAsync(User.Identity?.Name, liste, a => a.AgentId, HttpContext.RequestAborted);
        return agentIds
            .Where(id => liste.Any(a => string.Equals(a.AgentId, id, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Denies when the request carries no user name, without calling the permission service.
    /// </summary>
    private async Task<bool> HasPerm(string permission)
    {
        var u = User.Identity?.Name;
        return u is not null && await _permissions.HasPermissionAsync(u, permission);
    }

    public sealed class ShutdownNowDto
    {
        public List<string>? AgentIds { get; set; }
    }

    public sealed class SetModeDto
    {
        public List<string>? AgentIds { get; set; }
        public string? Mode { get; set; }
    }
}
