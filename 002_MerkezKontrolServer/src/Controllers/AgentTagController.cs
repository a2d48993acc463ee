/*
 * Serves authenticated REST endpoints for creating, editing and deleting agent tags and for
 * reading and replacing which tags are assigned to which agents. Every action first calls
 * HasAnyPerm, which accepts either a tag permission or the matching agent permission. A tag is
 * visible to the caller when its CreatedBy is empty or equals the caller's name, a filter applied
 * inline in queries and through CanAccessTag. Agent-level results pass through
 * KapsamServisi.IzinliAjanlarAsync: a null result applies no agent filter, otherwise only listed
 * agent ids are kept.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MerkezKontrol.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class AgentTagController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly PermissionService _permissions;

    public AgentTagController(MerkezKontrolDbContext db, PermissionService permissions)
    {
        _db = db;
        _permissions = permissions;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // The AgentCount subquery counts every assignment of the tag, including agents that
        // IzinliAjanlarAsync would exclude.
        if (!await HasAnyPerm("tags.view", "agents.view")) return Forbid();
        var username = User.Identity?.Name ?? "";

        var tags = await _db.AgentTags
            .Where(t => t.CreatedBy == "" || t.CreatedBy == username)
            .OrderBy(t => t.Name)
            .Select(t => new
            {
                t.Id,
                t.Name,
                t.Color,
                t.CreatedBy,
                AgentCount = _db.AgentTagAssignments.Count(a => a.TagId == t.Id)
            })
            .ToListAsync();
        return Ok(tags);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] TagRequest req)
    {
        if (!await HasAnyPerm("tags.manage", "agents.manage"))
            return Forbid();

        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { error = "Etiket adı boş olamaz." });

        // Whitespace-only names were rejected above, so Trim always leaves at least one character;
        // a null Color falls back to the fixed hex value, and the creator's name makes the tag
        // visible only to them.
        var tag = new AgentTagEntity
        {
            Name = req.Name.Trim(),
            Color = req.Color ?? "#3b82f6",
            CreatedBy = User.Identity?.Name ?? ""
        };
        _db.AgentTags.Add(tag);
        await _db.SaveChangesAsync();
        return Ok(new { tag.Id, tag.Name, tag.Color });
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Update(int id, [FromBody] TagRequest req)
    {
        if (!await HasAnyPerm("tags.manage", "agents.manage")) return Forbid();

        var tag = await _db.AgentTags.FindAsync(id);
        if (tag == null) return NotFound();
        // A tag owned by another user yields Forbid rather than NotFound.
        if (!CanAccessTag(tag)) return Forbid();

        // Partial update: a blank name or a null color keeps the stored value, but an empty color
        // string is written as is.
        if (!string.IsNullOrWhiteSpace(req.Name)) tag.Name = req.Name.Trim();
        if (req.Color != null) tag.Color = req.Color;
        await _db.SaveChangesAsync();
        return Ok();
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(int id)
    {
        if (!await HasAnyPerm("tags.manage", "agents.manage")) return Forbid();

        var tag = await _db.AgentTags.FindAsync(id);
        if (tag == null) return NotFound();
        if (!CanAccessTag(tag)) return Forbid();

        // İlişkili atamaları da sil
        _db.AgentTagAssignments.RemoveRange(
            _db.AgentTagAssignments.Where(a => a.TagId == id));
        // Assignment and tag removals are staged together and saved by the single SaveChangesAsync
        // call below.
        _db.AgentTags.Remove(tag);
        await _db.SaveChangesAsync();
        return Ok();
    }

    [HttpGet("agent/{agentId}")]
    public async Task<IActionResult> GetAgentTags(string agentId)
    {
        if (!await HasAnyPerm("tags.view", "agents.view")) return Forbid();
        // Rejects agents outside the caller's IzinliAjanlarAsync set before any assignment is
        // read.
        if (!await IsAgentInScope(agentId)) return Forbid();

        var tagIds = await _db.AgentTagAssignments
            .Where(a => a.AgentId == agentId)
            .Select(a => a.TagId)
            .ToListAsync();
        return Ok(tagIds);
    }

    [HttpPost("agent/{agentId}")]
    public async Task<IActionResult> SetAgentTags(string agentId, [FromBody] List<int> tagIds)
    {
        if (!await HasAnyPerm("tags.manage", "agents.manage")) return Forbid();
        if (!await IsAgentInScope(agentId)) return Forbid();
        var username = User.Identity?.Name ?? "";

        // Only tags visible to the caller may be removed from or added to the agent; assignments
        // of other users' tags stay untouched.
        var userTagIds = await _db.AgentTags
            .Where(t => t.CreatedBy == "" || t.CreatedBy == username)
            .Select(t => t.Id)
            .ToListAsync();

        // Mevcut atamaları kaldır
        _db.AgentTagAssignments.RemoveRange(
            _db.AgentTagAssignments.Where(a => a.AgentId == agentId && userTagIds.Contains(a.TagId)));

        // Example: the agent holds tags 1 (caller's) and 5 (another user's) and the body is [1, 2,
        // 1, 9] with 9 not visible; assignment 1 is removed, 1 and 2 are added, 5 remains and 9 is
        // ignored.
        foreach (var tagId in tagIds.Distinct().Where(userTagIds.Contains))
        {
            _db.AgentTagAssignments.Add(new AgentTagAssignmentEntity
            {
                AgentId = agentId,
                TagId = tagId
            });
        }
        // Removals and inserts are persisted in one save, so the agent's tag set is replaced in a
        // single step.
        await _db.SaveChangesAsync();
        return Ok();
    }

    [HttpGet("by-tag/{tagId}")]
    public async Task<IActionResult> GetAgentsByTag(int tagId, [FromServices] KapsamServisi kapsam)
    {
        if (!await HasAnyPerm("tags.view", "agents.view")) return Forbid();

        // The tag id is not checked against CreatedBy here; only the agent list is narrowed by
        // scope below.
        var agentIds = await _db.AgentTagAssignments
            .Where(a => a.TagId == tagId)
            .Select(a => a.AgentId)
            .ToListAsync();

        var izinli = await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // Null means no agent restriction, so all assignment rows are returned.
        if (izinli != null)
            agentIds = agentIds.Where(izinli.Contains).ToList();

        return Ok(agentIds);
    }

    [HttpGet("all-assignments")]
    public async Task<IActionResult> GetAllAssignments()
    {
        if (!await HasAnyPerm("tags.view", "agents.view")) return Forbid();
        var username = User.Identity?.Name ?? "";

        var userTagIds = await _db.AgentTags
            .Where(t => t.CreatedBy == "" || t.CreatedBy == username)
            .Select(t => t.Id)
            .ToListAsync();

        // Restricting to the caller's visible tags first keeps other users' private tag
        // assignments out of the result.
        var assignments = await _db.AgentTagAssignments
            .Where(a => userTagIds.Contains(a.TagId))
            .Select(a => new { a.AgentId, a.TagId })
            .ToListAsync();

        var kapsam = HttpContext.RequestServices.GetRequiredService<KapsamServisi>();
        var izinli = await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        if (izinli != null)
            assignments = assignments.Where(a => izinli.Contains(a.AgentId)).ToList();
        return Ok(assignments);
    }

    private bool CanAccessTag(AgentTagEntity tag)
    {
        var username = User.Identity?.Name ?? "";
        // An empty CreatedBy marks a tag every user may see and change.
        return tag.CreatedBy == "" || tag.CreatedBy == username;
    }

    private async Task<bool> IsAgentInScope(string agentId)
    {
        var kapsam = HttpContext.RequestServices.GetRequiredService<KapsamServisi>();
        var izinli = await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // A null set from IzinliAjanlarAsync counts as unrestricted, so every agent id passes.
        return izinli == null || izinli.Contains(agentId);
    }

    /// <summary>
    /// Checks permissions in order and stops at the first granted one; a request without an
    /// identity name always fails, so the empty-name fallbacks elsewhere are never reached with a
    /// missing name.
    /// </summary>
    private async Task<bool> HasAnyPerm(params string[] permissions)
    {
        var username = User.Identity?.Name;
        if (username == null) return false;
        foreach (var perm in permissions)
        {
            if (await _permissions.HasPermissionAsync(username, perm))
                return true;
        }
        return false;
    }
}
