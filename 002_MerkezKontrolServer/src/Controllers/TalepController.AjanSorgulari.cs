/*
 * Two read-only endpoints for an agent's requests: one lists its most recent requests, and one
 * checks whether its facility currently accepts new requests. Both queries read without change
 * tracking and stop if the client aborts.
 */
using MerkezKontrol.Server.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class TalepController : ControllerBase
{
    /// <summary>Verilen agent'ın son 100 talebi, createdAt azalan.</summary>
    [HttpGet("list")]
    public async Task<IActionResult> Liste([FromQuery] string? agentId = null)
    {
        // Sorting runs before Take, so the 100 rows kept are the newest ones.
        var liste = await _db.Talepler.AsNoTracking()
            .Where(t => t.AgentId == agentId)
            .OrderByDescending(t => t.CreatedAt).Take(100)
            .Select(t => new { t.Id, t.No, t.Title, t.Category, t.Priority, t.Status, t.AssignedTo, t.CreatedAt, t.ClosedAt, t.Resolution })
            .ToListAsync(HttpContext.RequestAborted);
        return Ok(liste);
    }

    /// <summary>
    /// Agent'ın bağlı olduğu tesis için talep açılabilir mi. Açılamıyorsa sebebi de döner.
    /// </summary>
    [HttpGet("kapaliMi/{agentId}")]
    public async Task<IActionResult> KapaliMi(string agentId)
    {
        var ajan = await _db.Agents.AsNoTracking()
            .Where(a => a.AgentId == agentId)
            .Select(a => new { a.FacilityId })
            .FirstOrDefaultAsync(HttpContext.RequestAborted);
        // An unknown agent id counts as allowed with an empty reason, not as not-found.
        if (ajan is null)
            return Ok(new { talepAcilabilir = true, sebep = "" });

        var sebep = await TalepKapaliMiAsync(ajan.FacilityId);
        // A null reason means requests are allowed; any returned text marks them closed and is
        // passed through as the reason.
        return Ok(new { talepAcilabilir = sebep == null, sebep = sebep ?? "" });
    }
}
