/*
 * Serves read-only monitoring data for one agent: a timeline of online/offline changes over a day
 * window, and its critical-monitoring flags with the configured check interval. A private helper
 * resolves a MAC address to an agent and tests it against the caller's allowed agent list. All
 * queries go through the shared `_db` context.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.SignalR;
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class AgentsController : ControllerBase
{
    /// <summary>
    /// Clamping the window keeps `days` within 1 to 90, so a request with days=0 reads one day and
    /// days=365 reads ninety.
    /// </summary>
    [HttpGet("{agentId}/status-history")]
    public async Task<IActionResult> GetStatusHistory([FromRoute] string agentId, [FromQuery] int days = 7)
    {
        if (days < 1) days = 1;
        if (days > 90) days = 90;
        var since = DateTimeOffset.UtcNow.AddDays(-days);

        var kayitlar = await _db.AgentStatusLogs
            .Where(l => l.AgentId == agentId && l.Timestamp >= since)
            .OrderBy(l => l.Timestamp)
            .Select(l => new { l.IsOnline, l.Timestamp, l.Reason })
            .ToListAsync();

        // Aralik basindaki durumu belirlemek icin ondan onceki son kayit
        var onceki = await _db.AgentStatusLogs
            .Where(l => l.AgentId == agentId && l.Timestamp < since)
            .OrderByDescending(l => l.Timestamp)
            .Select(l => new { l.IsOnline, l.Timestamp, l.Reason })
            .FirstOrDefaultAsync();

        var events = new List<object>();
        // The last change before the window is re-stamped at `since`, so the timeline opens with
        // the state in effect at the window start; without such a record it starts at the first
        // change inside the window.
        if (onceki != null)
            events.Add(new { onceki.IsOnline, Timestamp = since, onceki.Reason });
        events.AddRange(kayitlar.Select(l => new { l.IsOnline, l.Timestamp, l.Reason }));
        return Ok(new { agentId, since, events });
    }

    // Mevcut izleme + dusme-bildirimi durumu
    [HttpGet("{agentId}/kritik-izleme")]
    public async Task<IActionResult> GetKritikIzleme([FromRoute] string agentId)
    {
        var agent = await _db.Agents.AsNoTracking()
            .Where(x => x.AgentId == agentId)
            .Select(x => new { x.KritikIzleme, x.KritikDusmeBildirimi })
            .FirstOrDefaultAsync(HttpContext.RequestAborted);
        if (agent is null)
            return NotFound(new { message = "Bilgisayar bulunamadı." });

        var ayar = await _db.AppSettings.AsNoTracking()
            .Where(s => s.Key == "KritikIzlemeDakika")
            .Select(s => s.Value)
            .FirstOrDefaultAsync(HttpContext.RequestAborted);
        // A missing or non-numeric setting gives 5 minutes; a stored 1 becomes 2 and 500 becomes
        // 240.
        var dakika = int.TryParse(ayar, out var d) ? Math.Clamp(d, 2, 240) : 5;
        return Ok(new { acik = agent.KritikIzleme, agent.KritikDusmeBildirimi, dakika });
    }

    // Hedefin cagiranin kapsaminda oldugunu dogrula (IzinliAjanlar null => tum ajanlar izinli).
    private async Task<bool> KapsamdaMi(KapsamServisi kapsam, string? macAddress)
    {
        var izinli = await kapsam.IzinliAjanlarAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // Null means no restriction and returns before the MAC check, so an unrestricted caller
        // passes even with an empty MAC.
        if (izinli == null) return true;
        if (string.IsNullOrWhiteSpace(macAddress)) return false;
        var aranan = MacNormalize(macAddress);
        var ag = await _db.Agents.AsNoTracking()
            .Where(a => a.MacAddress != "")
            .Select(a => new { a.AgentId, a.MacAddress })
            .ToListAsync(HttpContext.RequestAborted);
        // Every agent with a MAC is loaded and normalized in memory; the first match wins if two
        // normalize alike, and an unknown MAC yields false.
        var agentId = ag.FirstOrDefault(a => MacNormalize(a.MacAddress) == aranan)?.AgentId;
        return agentId != null && izinli.Contains(agentId);
    }
}
