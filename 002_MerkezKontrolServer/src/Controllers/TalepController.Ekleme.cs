/*
 * Creates a helpdesk ticket from a POST body. It checks the title and phone, then builds an entity
 * with trimmed text, and category and priority fall back to defaults when the value is not valid.
 * It may fill the machine name and facility from the referenced agent, then checks the facility
 * against the caller's allowed facilities and whether tickets are closed there. Only after those
 * checks does it assign a number, save, log and notify. The facility must be final before the
 * scope and closed checks run.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Talep / çağrı takibi (Helpdesk).
/// </summary>
public sealed partial class TalepController : ControllerBase
{
    [HttpPost]
    [RequirePermission("tickets.manage")]
    public async Task<IActionResult> Ekle([FromBody] TalepIstek istek)
    {
        if (string.IsNullOrWhiteSpace(istek.Title)) return BadRequest(new { Hata = "Talep başlığı boş olamaz." });
        if (!TelefonGecerliMi(istek.RequesterPhone))
            return BadRequest(new { Hata = "Cep telefonu zorunludur (en az 10 rakam)." });
        var talep = new TalepEntity
        {
            Title = istek.Title.Trim(),
            Description = (istek.Description ?? "").Trim(),
            Category = Gecerli(istek.Category, Kategoriler, "Diğer"),
            Priority = Gecerli(istek.Priority, Oncelikler, "Normal"),
            Status = "Yeni",
            Requester = (istek.Requester ?? "").Trim(),
            RequesterPhone = (istek.RequesterPhone ?? "").Trim(),
            RequesterEmail = (istek.RequesterEmail ?? "").Trim(),
            AssignedTo = (istek.AssignedTo ?? "").Trim(),
            AgentId = (istek.AgentId ?? "").Trim(),
            MachineName = (istek.MachineName ?? "").Trim(),
            FacilityId = istek.FacilityId,
            CreatedBy = Kullanici,
        };
        // Açanın masaüstü ajanı varsa: makine adı boşsa ajanınkini kullan; ajanın tesisi varsa o
        // hedef alınır. Talep eden çalışan fiziksel olarak o ajanın bulunduğu makinede.
        if (!string.IsNullOrWhiteSpace(talep.AgentId))
        {
            var ajanInfo = await _db.Agents.AsNoTracking()
                .Where(a => a.AgentId == talep.AgentId)
                .Select(a => new { a.MachineName, a.FacilityId })
                .FirstOrDefaultAsync(HttpContext.RequestAborted);
            if (ajanInfo != null)
            {
                if (string.IsNullOrWhiteSpace(talep.MachineName)) talep.MachineName = ajanInfo.MachineName;
                // A non-null agent facility overrides any facility sent in the request; a null one
                // keeps the request's value.
                talep.FacilityId = ajanInfo.FacilityId ?? talep.FacilityId;
            }
        }
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        // A null list skips the facility restriction entirely.
        if (izinli != null)
        {
            // A caller limited to one facility who sent none gets that one, e.g. allowed [7] sets
            // FacilityId to 7.
            if (!talep.FacilityId.HasValue && izinli.Count == 1) talep.FacilityId = izinli[0];
            // A ticket still without a facility fails this check too, so restricted callers must
            // end up with an allowed facility.
            if (talep.FacilityId is not int fid || !izinli.Contains(fid))
                return StatusCode(403, new { Hata = "Yalnızca kendi tesisinize talep açabilirsiniz." });
        }
        var kapaliDurum = await TalepKapaliMiAsync(talep.FacilityId);
        // A non-null result is the rejection message returned to the caller.
        if (kapaliDurum != null) return BadRequest(new { Hata = kapaliDurum });
        talep.No = await YeniNoAsync();
        _db.Talepler.Add(talep);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        // A blank agent id is logged as null rather than as an empty string.
        await _islemLog.YazAsync("talep.ac", "Talep", string.IsNullOrWhiteSpace(talep.AgentId) ? null : talep.AgentId,
            $"{talep.No} - {talep.Title}", $"{talep.Category} / {talep.Priority}"
            + (string.IsNullOrWhiteSpace(talep.Requester) ? "" : $" / talep eden: {talep.Requester}"),
            null, null, "ok", null, null, HttpContext.RequestAborted);
        await BildirAsync(talep, "Yeni talep");
        return Ok(new { talep.Id, talep.No });
    }
}
