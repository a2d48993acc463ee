/*
 * Serves per-agent component identity records (kunye) over HTTP: list by agent, substring search
 * on KunyeNo, list all, insert-or-update, and delete. Every action limits rows to agents whose
 * facility is in the caller's permitted facility set from KapsamServisi, and a null set means no
 * restriction. Reads need agents.view, and writes also need agents.kunye. All data goes through
 * the injected MerkezKontrolDbContext.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MerkezKontrol.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize, RequirePermission("agents.view")]
public sealed class ComponentKunyeController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;

    public ComponentKunyeController(MerkezKontrolDbContext db) => _db = db;

    /// <summary>
    /// Returns true at once when KapsamServisi returns a null set. Otherwise it returns true only
    /// if an agent with this id exists and its FacilityId is in the set, so unknown agents and
    /// agents with no facility count as out of scope.
    /// </summary>
    private async Task<bool> AgentKapsamdaMiAsync(string agentId)
    {
        var kapsam = HttpContext.RequestServices.GetRequiredService<KapsamServisi>();
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        if (tesisler is null) return true;
        return await _db.Agents.AnyAsync(a => a.AgentId == agentId &&
                                              a.FacilityId != null && tesisler.Contains(a.FacilityId!.Value));
    }

    [HttpGet("{agentId}")]
    public async Task<IActionResult> GetByAgent(string agentId)
    {
        // An out-of-scope agent gets an empty list, the same response as an agent with no records.
        if (!await AgentKapsamdaMiAsync(agentId))
            return Ok(Array.Empty<ComponentKunyeEntity>());
        var list = await _db.ComponentKunyes.Where(c => c.AgentId == agentId).ToListAsync();
        return Ok(list);
    }

    [HttpGet("search/{kunyeNo}")]
    public async Task<IActionResult> SearchByKunye(string kunyeNo, [FromServices] KapsamServisi kapsam)
    {
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // Contains is a substring match, so "12" matches "A-123".
        var query = _db.ComponentKunyes.Where(c => c.KunyeNo.Contains(kunyeNo));
        // The scope rule from AgentKapsamdaMiAsync is applied as a correlated subquery, so the
        // database filters the rows instead of loading them all first.
        if (tesisler is not null)
            query = query.Where(c => _db.Agents.Any(a => a.AgentId == c.AgentId &&
                                                         a.FacilityId != null && tesisler.Contains(a.FacilityId!.Value)));
        var list = await query.ToListAsync();
        return Ok(list);
    }

    [HttpGet("all")]
    public async Task<IActionResult> GetAll([FromServices] KapsamServisi kapsam)
    {
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var query = _db.ComponentKunyes.AsQueryable();
        if (tesisler is not null)
            query = query.Where(c => _db.Agents.Any(a => a.AgentId == c.AgentId &&
                                                         a.FacilityId != null && tesisler.Contains(a.FacilityId!.Value)));
        var list = await query.ToListAsync();
        return Ok(list);
    }

    [HttpPost]
    [RequirePermission("agents.kunye")]
    public async Task<IActionResult> Upsert([FromBody] ComponentKunyeDto dto)
    {
        if (!await AgentKapsamdaMiAsync(dto.AgentId))
            return Forbid();

        // A record is identified by the triple of agent, component type and identifier. A matching
        // row is updated in place; otherwise a new row is added.
        var existing = await _db.ComponentKunyes
            .FirstOrDefaultAsync(c => c.AgentId == dto.AgentId
                                      && c.ComponentType == dto.ComponentType
                                      && c.ComponentIdentifier == dto.ComponentIdentifier);

        if (existing is not null)
        {
            // KunyeNo is trimmed and a null becomes an empty string. Notes is overwritten as sent,
            // including with null.
            existing.KunyeNo = dto.KunyeNo?.Trim() ?? "";
            existing.Notes = dto.Notes;
            existing.UpdatedAt = DateTimeOffset.UtcNow;
        }
        else
        {
            _db.ComponentKunyes.Add(new ComponentKunyeEntity
            {
                AgentId = dto.AgentId,
                ComponentType = dto.ComponentType,
                ComponentIdentifier = dto.ComponentIdentifier,
                KunyeNo = dto.KunyeNo?.Trim() ?? "",
                Notes = dto.Notes,
                UpdatedAt = DateTimeOffset.UtcNow,
            });
        }

        await _db.SaveChangesAsync();
        return Ok();
    }

    [HttpDelete("{id}")]
    [RequirePermission("agents.kunye")]
    public async Task<IActionResult> Delete(int id)
    {
        var entity = await _db.ComponentKunyes.FindAsync(id);
        if (entity is null) return NotFound();
        // An out-of-scope record returns NotFound, the same as a missing id, so the caller cannot
        // tell whether it exists.
        if (!await AgentKapsamdaMiAsync(entity.AgentId)) return NotFound();
        _db.ComponentKunyes.Remove(entity);
        await _db.SaveChangesAsync();
        return Ok();
    }
}

/// <summary>
/// Request body for Upsert. The three key fields default to an empty string when omitted.
/// </summary>
public sealed class ComponentKunyeDto
{
    public string AgentId { get; set; } = "";
    public string ComponentType { get; set; } = "";
    public string ComponentIdentifier { get; set; } = "";
    public string KunyeNo { get; set; }
    public string? Notes { get; set; }
}
