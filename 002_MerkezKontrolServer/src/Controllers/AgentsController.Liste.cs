/*
 * Serves the agent list: every session, offline ones included, is narrowed to what the calling
 * user may see, then filled in with database details. Those details come from two lookup tables
 * loaded once per request.
 */
using Microsoft.AspNetCore.Mvc;
using MerkezKontrol.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class AgentsController : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> Get([FromServices] AgentSessionManager sessions, [FromServices] KapsamServisi kapsam)
    {
        // OFFLINE olanlar da listede
        var liste = await sessions.GetAllIncludingOfflineAsync();
        // Scope filtre
        liste = await kapsam.SuzAsync(User.Identity?.Name, liste, a => a.AgentId, HttpContext.RequestAborted);
        // Facility names are loaded into an id-to-name map so each agent's lookup needs no further
        // query.
        var tesisMap = await _db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);
        var meta = await _db.Agents.AsNoTracking()
            .Select(a => new { a.AgentId, a.FacilityId, a.KunyeNo, a.AcilisZamani, a.KritikIzleme })
            .ToDictionaryAsync(a => a.AgentId, a => a, HttpContext.RequestAborted);
        foreach (var a in liste)
        {
            // Agents with no database row keep their session values unchanged.
            if (meta.TryGetValue(a.AgentId, out var m))
            {
                a.KunyeNo = m.KunyeNo ?? "";
                a.KritikIzleme = m.KritikIzleme;
                // A session's own opening time wins; the stored one only fills a null.
                a.AcilisZamani ??= m.AcilisZamani;
                if (m.FacilityId is int fid && tesisMap.TryGetValue(fid, out var tn)) a.TesisAdi = tn;
            }
        }
        return Ok(liste);
    }
}
