/*
 * Serves USB device logs over HTTP to callers holding the "usb.view" permission, as a paged list
 * and as a per-machine summary. Each action opens its own short-lived DbContext from the factory
 * and builds a read-only query. The query is then narrowed to the facilities that KapsamServisi
 * allows the current user. When that call returns null, the query stays unfiltered.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// USB cihaz log sorgulama — Admin panelinden filtrelenebilir.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("usb.view")]
public sealed class UsbDeviceController : ControllerBase
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;

    public UsbDeviceController(IDbContextFactory<MerkezKontrolDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    [HttpGet("logs")]
    public async Task<IActionResult> GetLogs(
        [FromQuery] string? agentId,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromServices] KapsamServisi? kapsam = null)
    {
        // Disposed at the end of the action, so each request gets its own context.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var q = db.UsbDeviceLogs.AsNoTracking().AsQueryable();

        if (!string.IsNullOrEmpty(agentId))
            q = q.Where(l => l.AgentId == agentId);

        // When no KapsamServisi is resolved, no facility filter is applied.
        if (kapsam is not null)
        {
            var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
            // When a list is returned, logs are dropped if their agent has no Agent row, no
            // FacilityId, or a facility outside the list.
            if (tesisler is not null)
                q = q.Where(l => db.Agents.Any(a => a.AgentId == l.AgentId
                    && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));
        }

        // Counted after filtering but before paging, so the total covers every matching row.
        var total = await q.CountAsync();
        // Newest first. For example, page 3 with pageSize 50 skips 100 rows and returns rows
        // 101–150.
        var items = await q
            .OrderByDescending(l => l.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return Ok(new { total, page, pageSize, items });
    }

    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary([FromServices] KapsamServisi kapsam)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var q = db.UsbDeviceLogs.AsNoTracking().AsQueryable();

        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        if (tesisler is not null)
            q = q.Where(l => db.Agents.Any(a => a.AgentId == l.AgentId
                && a.FacilityId != null && tesisler.Contains(a.FacilityId.Value)));

        // Grouping is by the AgentId and MachineName pair, so one agent seen under two machine
        // names yields two rows. UniqueDevices counts distinct DeviceId values per group.
        var summary = await q
            .GroupBy(l => new { l.AgentId, l.MachineName })
            .Select(g => new
            {
                g.Key.AgentId,
                g.Key.MachineName,
                TotalEvents = g.Count(),
                LastEvent = g.Max(x => x.CreatedAt),
                UniqueDevices = g.Select(x => x.DeviceId).Distinct().Count()
            })
            .OrderByDescending(x => x.LastEvent)
            .ToListAsync();

        return Ok(summary);
    }
}
