/*
 * Deletes an agent's stored record by id for callers holding either listed permission, after a
 * facility-scope check. After deletion it clears the live session entry, notifies the removal
 * service, broadcasts the removal over the bridge hub and writes an operation log entry.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Server.Security;
using Microsoft.AspNetCore.SignalR;

namespace MerkezKontrol.Server.Controllers;

/// <summary>Agent bilgisayar envanter ve uzak komut API'si.</summary>
public sealed partial class AgentsController : ControllerBase
{
    /// <summary>
    /// Bilgisayar kaydını tamamen sil. Ajan tekrar bağlanırsa yeni kayıt açar.
    /// </summary>
    [HttpDelete("{agentId}/record")]
    [Authorize]
    [RequirePermission("admin.full", "agents.delete")]
    public async Task<IActionResult> DeleteAgentRecord(
        string agentId,
        [FromServices] AgentSessionManager sessions,
        [FromServices] AjanKaldirmaServisi kaldirma,
        [FromServices] MerkezKontrol.Server.Services.IslemLogServisi islemLog)
    {
        // Önce bilgisayar adını al (log için).
        var info = await _db.Agents.AsNoTracking()
            .Where(a => a.AgentId == agentId)
            .Select(a => new { a.MachineName, a.FacilityId })
            .FirstOrDefaultAsync(HttpContext.RequestAborted);
        // The name is read before deletion because the row is gone afterwards; it is null when no
        // agent matches.
        string? machineName = info?.MachineName;

        var izinli = await HttpContext.RequestServices.GetRequiredService<KapsamServisi>()
            .IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // A null list means the caller is unrestricted. Otherwise an agent with no facility, or
        // one outside the allowed set, gets the same 404 as a missing agent.
        if (izinli != null && (info?.FacilityId == null || !izinli.Contains(info.FacilityId.Value)))
            return NotFound(new { error = "Agent bulunamadı." });

        var silinenAd = await DeleteAgentRecordInternalAsync(agentId);
        // A null result means nothing was deleted, so the cleanup steps below are skipped.
        if (silinenAd == null) return NotFound(new { error = "Agent bulunamadı." });
        // Canlı oturum kaydını da unut.
        sessions.KaydiUnut(agentId);

        kaldirma.Silindi(agentId, machineName);

        // BridgeHub diğer istemcilere "ajan silindi" yayınlasın — saha canlı güncellensin.
        try
        {
            // Broadcast failures are swallowed, so the deletion still succeeds and gets logged.
            await MeshBridgeHub.AjanSilindiYayinlaAsync(
                HttpContext.RequestServices.GetRequiredService<IHubContext<MeshBridgeHub>>(),
                HttpContext.RequestServices.GetRequiredService<KapsamServisi>(),
                agentId,
                info?.FacilityId,
                ct: HttpContext.RequestAborted);
        }
        catch { /* yayın hatası işlemi etkilemesin */ }

        // The target falls back to the agent id when no machine name was found.
        await islemLog.YazAsync(
            eylem: "bilgisayar.sil",
            kume: "Bilgisayar",
            hedefAd: machineName ?? agentId,
            ayrinti: $"Bilgisayar kaydı ve geçmişi silindi (ajan {agentId})",
            sonuc: "ok",
            ct: HttpContext.RequestAborted);

        // The message uses the name returned by the internal delete, not the name read earlier.
        return Ok(new { message = $"{silinenAd} başarıyla silindi." });
    }
}
