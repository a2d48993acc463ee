/*
 * Returns scan log rows to an authorized caller after a permission check, filtered by scan type
 * and a local-time day range, newest first and paged. One filtered query feeds both the total
 * count and the page, so the count matches the filters.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class ScanLogController(MerkezKontrolDbContext db, PermissionService permissions) : ControllerBase
{
    /// <summary>Tarama loglarını filtreli olarak döner</summary>
    [HttpGet]
    public async Task<IActionResult> GetLogs(
        [FromQuery] string? type = null,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        // Callers without scanlogs.view, or with no identity name, get 403 before any query runs.
        if (!await HasPerm("scanlogs.view"))
            return Forbid();

        var query = db.ScanLogs.AsQueryable();

        if (!string.IsNullOrEmpty(type))
            query = query.Where(l => l.ScanType == type);

        // Gün sınırları sunucunun yerel saat dilimine göre hesaplanır.
        var localZone = TimeZoneInfo.Local;
        if (from.HasValue)
        {
            // The time part is dropped, so the lower bound is midnight of that day at the server's
            // local UTC offset for that date.
            var fromLocal = DateTime.SpecifyKind(from.Value.Date, DateTimeKind.Unspecified);
            var fromOffset = new DateTimeOffset(fromLocal, localZone.GetUtcOffset(fromLocal));
            query = query.Where(l => l.StartedAt >= fromOffset);
        }
        if (to.HasValue)
        {
            // The bound is the next day's midnight and exclusive, so any time on the to day still
            // includes that whole day.
            var toLocal = DateTime.SpecifyKind(to.Value.Date.AddDays(1), DateTimeKind.Unspecified);
            var toOffset = new DateTimeOffset(toLocal, localZone.GetUtcOffset(toLocal));
            query = query.Where(l => l.StartedAt < toOffset);
        }

        var total = await query.CountAsync();
        var items = await query
            .OrderByDescending(l => l.StartedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(l => new
            {
                l.Id,
                l.ScanType,
                l.GroupName,
                l.Status,
                l.Message,
                l.DevicesFound,
                l.DurationMs,
                l.StartedAt,
                l.CompletedAt
            })
            .ToListAsync();

        return Ok(new { totalCount = total, page, pageSize, logs = items });
    }

    private async Task<bool> HasPerm(string permission)
    {
        var username = User.Identity?.Name;
        return username != null && await permissions.HasPermissionAsync(username, permission);
    }
}
