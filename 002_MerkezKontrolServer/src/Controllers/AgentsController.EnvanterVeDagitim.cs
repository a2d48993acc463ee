/*
 * Serves read-only endpoints for hardware inventory and deployment logs. Each endpoint is narrowed
 * by the facility list that the scope service returns for the current user, and a null list means
 * no facility filter. The list endpoint joins stored inventory rows with agent records, live
 * session heartbeats and facility names, and caches the parsed inventory JSON. The single-agent
 * endpoint returns the newest raw inventory row. The log endpoint returns recent deployments made
 * by the caller or aimed at hosts in allowed facilities.
 */
using MerkezKontrol.Server.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Memory;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class AgentsController : ControllerBase
{
    [HttpGet("inventories")]
    public async Task<IActionResult> Envanter([FromServices] KapsamServisi kapsam, [FromServices] AgentSessionManager sessions, [FromServices] Microsoft.Extensions.Caching.Memory.IMemoryCache cache)
    {
        // A null result leaves both queries unfiltered. Any non-null list, even an empty one,
        // keeps only agents whose FacilityId is in it, so an empty list yields no rows.
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var q = _db.HardwareInventories.AsQueryable();
        var agentQuery = _db.Agents.AsQueryable();
        if (tesisler != null)
        {
            // Inventory rows without a matching agent record in an allowed facility are dropped.
            q = q.Where(h => _db.Agents.Any(a => a.AgentId == h.AgentId && a.FacilityId != null && tesisler!.Contains(a.FacilityId!.Value)));
            agentQuery = agentQuery.Where(a => a.FacilityId != null && tesisler!.Contains(a.FacilityId!.Value));
        }
        // Every matching row is loaded with no per-agent grouping or ordering, so each stored row
        // becomes its own entry.
        var latest = await q.ToListAsync();

        var agents = await agentQuery.ToListAsync();

        // Heartbeat lookup ignores case, while the agent match below compares ids exactly.
        var heartbeats = sessions.GetAll().ToDictionary(a => a.AgentId, StringComparer.OrdinalIgnoreCase);
        // Facilities.Name istemcideki karşılığıyla senkron kalmak için artık inventory'deki string alandan değil
        // Agents.FacilityId -> Facilities.Name çözümlemesinden türetiliyor.
        var tesisDict = await _db.Facilities.AsNoTracking().ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);

        var list = new List<object>();
        var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        foreach (var inv in latest)
        {
            var a = agents.FirstOrDefault(x => x.AgentId == inv.AgentId);
            // The empty catch skips a row whose JSON fails to parse or whose projection throws, so
            // one bad row does not fail the whole response.
            try
            {
                // The key includes the collection ticks, so a newer inventory for the same agent
                // gets a new entry instead of a stale parsed copy. Only non-null results are
                // cached, for ten minutes.
                var cacheKey = $"inv_{inv.AgentId}_{inv.CollectedAt.Ticks}";
                if (!cache.TryGetValue(cacheKey, out Shared.Models.HardwareInventory? dev))
                {
                    dev = System.Text.Json.JsonSerializer.Deserialize<Shared.Models.HardwareInventory>(inv.InventoryJson, opts);
                    if (dev != null) cache.Set(cacheKey, dev, TimeSpan.FromMinutes(10));
                }
                if (dev == null) continue;
                var hb = heartbeats.GetValueOrDefault(inv.AgentId);
                // The active user falls back from heartbeat, to agent record, to the inventory
                // JSON, each step taken only while IsEmptyUser reports the value empty.
                var activeUser = hb?.ActiveUser ?? "";
                if (IsEmptyUser(activeUser)) activeUser = a?.ActiveUser ?? "";
                if (IsEmptyUser(activeUser)) activeUser = ExtractUserFromJson(inv.InventoryJson);

                // Most fields prefer live heartbeat values, then the agent record, then an empty
                // string. IsOnline requires a live session whose status is not Offline.
                list.Add(new
                {
                    AgentId = inv.AgentId,
                    MachineName = hb?.MachineName ?? a?.MachineName ?? "",
                    IpAddress = hb?.IpAddress ?? a?.IpAddress ?? "",
                    ActiveUser = activeUser,
                    AgentVersion = hb?.AgentVersion ?? a?.AgentVersion ?? "",
                    KunyeNo = a?.KunyeNo ?? "",
                    ComputerDescription = hb?.ComputerDescription ?? a?.ComputerDescription ?? "",
                    IsOnline = hb != null && hb.Status != Shared.Models.AgentStatus.Offline,
                    LastSeen = inv.CollectedAt,
                    FacilityName = a?.FacilityId is { } fid ? tesisDict.GetValueOrDefault(fid, "") : "",
                    PurchaseDate = a?.PurchaseDate,
                    WarrantyEnd = a?.WarrantyEnd,
                    Supplier = a?.Supplier ?? "",
                    Inventory = dev
                });
            }
            catch { }
        }
        return Ok(list);
    }

    [HttpGet("inventories/{agentId}")]
    public async Task<IActionResult> Envanter(string agentId)
    {
        var kapsam = HttpContext.RequestServices.GetRequiredService<KapsamServisi>();
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var q = _db.HardwareInventories.Where(h => h.AgentId == agentId);
        if (tesisler != null)
            q = q.Where(h => _db.Agents.Any(a => a.AgentId == h.AgentId && a.FacilityId != null && tesisler!.Contains(a.FacilityId!.Value)));
        var inv = await q
            .OrderByDescending(h => h.CollectedAt)
            .FirstOrDefaultAsync();
        // NotFound also covers an agent that exists but lies outside the caller's facilities.
        if (inv == null) return NotFound();
        return Ok(inv);
    }

    [HttpGet("deployment-logs")]
    public async Task<IActionResult> DagitimLoglari([FromServices] KapsamServisi kapsam, [FromQuery] int count = 100)
    {
        var tesisler = kapsam == null ? null : await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var kullanici = User.Identity?.Name ?? "";
        var q = _db.DeploymentLogs.AsQueryable();
        // The caller's own deployments always pass. Others match when TargetHost equals the
        // MachineName of an agent in an allowed facility.
        if (tesisler != null) q = q.Where(d => d.DeployedBy == kullanici || _db.Agents.Any(a => a.MachineName == d.TargetHost && a.FacilityId != null && tesisler!.Contains(a.FacilityId.Value)));
        // Out-of-range counts are pulled into bounds, e.g. 0 becomes 1 and 5000 becomes 1000.
        count = Math.Clamp(count, 1, 1000);
        var kayitlar = await q.OrderByDescending(d => d.DeployedAt)
            .Take(count)
            .ToListAsync();
        return Ok(kayitlar);
    }
}
