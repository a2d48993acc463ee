/*
 * Serves a paged, filterable read-only view of the e-mail send log, plus the list of mail types
 * that actually appear in it. GetLogs stacks optional filters onto one EF Core query and
 * normalises the paging values. It then makes two database calls: a count of the filtered set and
 * a fetch of one page, newest first, projected to the listed columns. GetMailTypes separately
 * reads the distinct non-empty types for the filter dropdown.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Security;

namespace MerkezKontrol.Server.Controllers;

// E-posta gönderim günlüğü
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("settings.view")]
public sealed class EmailLogController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;

    public EmailLogController(MerkezKontrolDbContext db)
    {
        _db = db;
    }

    [HttpGet]
    public async Task<IActionResult> GetLogs(
        [FromQuery] string? recipient,
        [FromQuery] string? mailType,
        [FromQuery] bool? isSuccess,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        // Starts from every log row; each supplied filter below narrows it further, so filters
        // combine with AND.
        var query = _db.EmailLogs.AsQueryable();

        if (!string.IsNullOrWhiteSpace(recipient))
            query = query.Where(e => e.Recipient.Contains(recipient));
        if (!string.IsNullOrWhiteSpace(mailType))
            query = query.Where(e => e.MailType == mailType);
        if (isSuccess.HasValue)
            query = query.Where(e => e.IsSuccess == isSuccess.Value);
        if (from.HasValue)
            query = query.Where(e => e.SentAt >= from.Value);
        // The upper bound is inclusive; a date-only value binds as midnight, so later entries from
        // that same day fall outside.
        if (to.HasValue)
            query = query.Where(e => e.SentAt <= to.Value);

        // For example, pageSize 500 becomes 200 and 0 becomes 1; page has no upper limit, so a
        // page past the end returns an empty list with the same totalCount.
        pageSize = Math.Clamp(pageSize, 1, 200);
        if (page < 1) page = 1;

        // Counted before Skip/Take so totalCount is the whole filtered total; both calls cancel if
        // the client disconnects.
        var total = await query.CountAsync(HttpContext.RequestAborted);
        // Page 3 with size 50 skips 100 rows and returns rows 101–150 in newest-first order.
        var items = await query.OrderByDescending(e => e.SentAt)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(e => new
            {
                e.Id, e.Recipient, e.Subject, e.MailType, e.IsSuccess, e.ErrorMessage, e.SentAt
            }).ToListAsync(HttpContext.RequestAborted);

        // Echoes page and pageSize after normalisation, not as sent.
        return Ok(new { logs = items, totalCount = total, page, pageSize });
    }

    // Filtre dropdown'u için — sadece log'u olan mail tipleri
    [HttpGet("types")]
    public async Task<IActionResult> GetMailTypes()
    {
        // Empty types are excluded; the rest are de-duplicated and sorted by the database.
        var types = await _db.EmailLogs.Where(e => e.MailType != "")
            .Select(e => e.MailType).Distinct().OrderBy(t => t).ToListAsync();
        return Ok(types);
    }
}
