/*
 * Serves session log queries and a stale-login cleanup over an HTTP API, with each action opening
 * its own short-lived database context from the injected factory. The listing and active-session
 * reads join log rows to agents by AgentId to keep only the caller's permitted facilities when the
 * scope service returns a list. A null list means no facility restriction. Cleanup runs only for
 * callers with a null list and writes Logout rows for day-old logins that have no later logout.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("sessions.view")]
public sealed class SessionLogController : ControllerBase
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;

    public SessionLogController(IDbContextFactory<MerkezKontrolDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    [HttpGet]
    public async Task<IActionResult> GetLogs(
        [FromQuery] string? agentId,
        [FromQuery] string? username,
        [FromQuery] string? machine,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromServices] KapsamServisi? kapsam = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // The listing only reads, so tracking is skipped; each filter below is composed onto this
        // query and runs in the database.
        var query = db.SessionLogs.AsNoTracking().AsQueryable();

        if (!string.IsNullOrEmpty(agentId))
            query = query.Where(l => l.AgentId == agentId);

        // Global Kapsam Filtreleme: Yalnızca yetkili tesisler
        var tesisler = kapsam != null ? await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted) : null;
        // A null list (or no scope service) leaves every log visible. An empty list matches no
        // agent and yields no rows. Logs whose agent has no FacilityId are dropped whenever the
        // list is applied.
        if (tesisler != null)
        {
            query = query.Where(l => db.Agents.Any(a => a.AgentId == l.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId!.Value)));
        }

        if (!string.IsNullOrEmpty(username))
            query = query.Where(l => l.Username.Contains(username));
        if (!string.IsNullOrEmpty(machine))
            query = query.Where(l => l.MachineName.Contains(machine) || db.Agents.Any(a => a.AgentId == l.AgentId && a.IpAddress.Contains(machine)));

        // The count is taken before paging, so totalCount covers all matching rows, not just the
        // page.
        var total = await query.CountAsync();
        var logs = await query
            .OrderByDescending(l => l.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return Ok(new { totalCount = total, page, pageSize, logs });
    }

    [HttpGet("active")]
    public async Task<IActionResult> GetActiveSessions([FromServices] KapsamServisi kapsam)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);

        var query = db.SessionLogs.AsNoTracking().Where(l => l.EventType == "Login");

        if (tesisler != null)
        {
            query = query.Where(l => db.Agents.Any(a => a.AgentId == l.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId!.Value)));
        }

        // Only Login rows are read, so each agent and machine pair yields its newest login.
        var latestLogins = await query
            .GroupBy(l => new { l.AgentId, l.MachineName })
            .Select(g => new { g.Key.AgentId, g.Key.MachineName, LastLogin = g.OrderByDescending(x => x.CreatedAt).First() })
            .ToListAsync();

        // The projection and ordering run in memory on the list already fetched.
        var activeSessions = latestLogins
            .Select(l => new { l.AgentId, l.MachineName, l.LastLogin.Username, LoginTime = l.LastLogin.CreatedAt })
            .OrderByDescending(x => x.LoginTime);

        return Ok(activeSessions);
    }

    [HttpPost("cleanup-stale")]
    [RequirePermission("sessions.drop", "sessions.rules.manage")]
    public async Task<IActionResult> CleanupStaleSessions([FromServices] KapsamServisi kapsam)
    {
        var izinliTesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // A non-null list marks a facility-limited caller, who is refused with 403.
        if (izinliTesisler != null)
            return StatusCode(403, new ApiResponse<string>("Bu işlem yalnızca sınırsız yetkili bir yönetici tarafından yapılabilir."));

        await using var db = await _dbFactory.CreateDbContextAsync();

        // These rows are tracked, and the cutoff is 24 hours before the current UTC time.
        var staleLogins = await db.SessionLogs
            .Where(l => l.EventType == "Login" && l.CreatedAt < DateTime.UtcNow.AddHours(-24))
            .ToListAsync();

        foreach (var login in staleLogins)
        {
            // A Logout or ManualLogout by the same agent and user after this login counts as
            // closing it. This check issues one query per stale login.
            var hasLogout = await db.SessionLogs
                .AnyAsync(l => l.AgentId == login.AgentId
                              && l.Username == login.Username
                              && (l.EventType == "Logout" || l.EventType == "ManualLogout")
                              && l.CreatedAt > login.CreatedAt);
            if (!hasLogout)
            {
                db.SessionLogs.Add(new SessionLogEntity
                {
                    AgentId = login.AgentId,
                    MachineName = login.MachineName,
                    Username = login.Username,
                    EventType = "Logout",
                    CreatedAt = DateTime.UtcNow
                });
            }
        }
        // Added entries are counted before saving, because SaveChanges moves them to Unchanged.
        var count = db.ChangeTracker.Entries().Count(e => e.State == EntityState.Added);
        await db.SaveChangesAsync();
        return Ok(new { data = count });
    }
}
