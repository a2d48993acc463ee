/*
 * Serves three read-only portal endpoints over `_db`: recent remote sessions, dashboard counts and
 * a paged self-update history. Each one first asks `KapsamServisi` for the caller's permitted
 * facility ids. A null result means no facility restriction. Otherwise a row is kept only when an
 * agent in a permitted facility matches it. Queries are built as `IQueryable` and run on the
 * database only at the awaited `ToListAsync` or `CountAsync` calls.
 */
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>Agent listesi + log okuma endpoint'leri.</summary>
public sealed partial class AgentsController : ControllerBase
{
    /// <summary>Son remote oturumlar — portal'ın "Son oturumlar" listesi.</summary>
    [HttpGet("sessions")]
    public async Task<IActionResult> GetSessions([FromServices] KapsamServisi? kapsam, [FromQuery] int count = 50)
    {
        // `kapsam` is optional here: when no service is supplied, `tesisler` stays null and every
        // session is eligible.
        var tesisler = kapsam is null ? null : await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var q = _db.RemoteSessions.AsQueryable();
        if (tesisler is not null)
            q = q.Where(r => _db.Agents.Any(a => a.AgentId == r.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));
        // Newest sessions come first, and at most `count` rows are returned.
        var rows = await q.OrderByDescending(s => s.StartedAt).Take(count).ToListAsync();
        return Ok(rows);
    }

    // === Multi-Site Stats Endpoints ===

    /// <summary>Portal dashboard KPI widget'ları için özet istatistikler.</summary>
    [HttpGet("stats")]
    public async Task<IActionResult> GetStats([FromServices] KapsamServisi kapsam)
    {
        // Unlike `GetSessions`, this endpoint requires the scope service, so filtering is decided
        // solely by what it returns.
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var agents = _db.Agents.AsQueryable();
        var sessions = _db.RemoteSessions.AsQueryable();
        var deployLogs = _db.DeploymentLogs.AsQueryable();
        if (tesisler is not null)
        {
            agents = agents.Where(a => a.FacilityId != null && tesisler.Contains(a.FacilityId.Value));
            sessions = sessions.Where(r => _db.Agents.Any(a => a.AgentId == r.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));
            // Deployment logs have no agent id, so they are tied to a facility by matching the
            // agent's `MachineName` against `TargetHost`.
            deployLogs = deployLogs.Where(d => _db.Agents.Any(a => a.MachineName == d.TargetHost && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));
        }

        // Each count is a separate query against the already-filtered sources, so all figures
        // share the same facility scope.
        var totalAgents = await agents.CountAsync();
        var onlineAgents = await agents.CountAsync(a => a.Status == 1);
        var totalDeployments = await deployLogs.CountAsync();
        var successfulDeployments = await deployLogs.CountAsync(d => d.Success);
        var totalSessions = await sessions.CountAsync();

        // The offline and failed figures are derived rather than queried. For example, 10 agents
        // with 7 at `Status` 1 yields 3 offline, and any deployment not marked `Success` counts as
        // failed.
        return Ok(new
        {
            totalAgents,
            onlineAgents,
            offlineAgents = totalAgents - onlineAgents,
            totalDeployments,
            successfulDeployments,
            failedDeployments = totalDeployments - successfulDeployments,
            totalSessions,
        });
    }

    /// <summary>Self-update geçmişi listesi — agent filtresi (id=) opsiyonel.</summary>
    [HttpGet("updater")]
    public async Task<IActionResult> GetUpdaterHistory(
        [FromServices] KapsamServisi kapsam,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromQuery] string? agentId = null,
        [FromQuery] string? search = null,
        [FromQuery] string? status = null)
    {
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);

        // Dönüş şekli istemci tarafı (HelpdeskAgent.App onaylamada id lazım)
        // anonim tip yerine doğrudan element alanlarını taşır:
        //   { id, agentId, applicationName, status, errorMessage,
        //     oldVersion, newVersion, performedAt }
        var q = _db.AgentUpdateLogs.AsQueryable();
        // Multi-tenant: agents tablosundan target tesis geldiği için join gerek
        if (tesisler is not null)
            q = q.Where(l => _db.Agents.Any(a => a.AgentId == l.AgentId && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));
        // The exact agent id filter stacks on top of the facility filter, so an agent outside the
        // caller's scope still yields nothing.
        if (!string.IsNullOrEmpty(agentId)) q = q.Where(l => l.AgentId == agentId);
        if (!string.IsNullOrEmpty(search))
        {
            // A row matches when the search text occurs in any one of the five columns.
            q = q.Where(l =>
                l.AgentId.Contains(search) ||
                l.MachineName.Contains(search) ||
                l.Message.Contains(search) ||
                l.OldVersion.Contains(search) ||
                l.NewVersion.Contains(search));
        }
        // Only the exact strings "success" and "failed" narrow the result; any other value leaves
        // the query unfiltered.
        if (!string.IsNullOrEmpty(status))
        {
            // "success" / "failed" kısayolları
            q = status switch
            {
                "success" => q.Where(l => l.Status == "Success"),
                "failed"  => q.Where(l => l.Status == "Failed"),
                _         => q,
            };
        }

        // The total is counted before paging, so it reflects every matching row rather than just
        // the current page.
        var total = await q.CountAsync();
        // Pages are 1-based: page 3 with `pageSize` 50 skips 100 rows and takes the next 50.
        var rows = await q
            .OrderByDescending(l => l.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(l => new
            {
                id = l.Id,
                agentId = l.AgentId,
                // DB'deki snake/camel karışık kolon adlarını UI'ın bilfiili
                // beklediği camelCase'e kanalla.
                applicationName = l.MachineName,
                status = l.Status,
                errorMessage = l.Message,
                oldVersion = l.OldVersion,
                newVersion = l.NewVersion,
                performedAt = l.CreatedAt,
            })
            .ToListAsync();
        // The requested `page` and `pageSize` are echoed back so the client can compute the page
        // count from `total`.
        return Ok(new { total, page, pageSize, rows });
    }
}
