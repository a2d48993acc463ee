/*
 * Accepts a ticket sent from an agent machine and stores it once the request fields, the agent
 * record, the facility check, the phone number and a per-machine rate limit have all passed. Each
 * failed check returns early, so nothing is written until every check succeeds. The saved ticket
 * is then logged and passed to the notification helper, and its number is returned.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class TalepController : ControllerBase
{
    /// <summary>Ajan üzerinden gelen talep.</summary>
    [HttpPost("ajandan")]
    [AllowAnonymous]
    [RequirePermission]
    [RequireAgentSecret]
    public async Task<IActionResult> AjandanAsync([FromBody] AjanTalepIstek istek)
    {
        if (string.IsNullOrWhiteSpace(istek.AgentId))
            return BadRequest(new { Hata = "Ajan kimliği gerekli." });
        if (string.IsNullOrWhiteSpace(istek.Title))
            return BadRequest(new { Hata = "Konu boş olamaz." });

        // Projects only the two fields copied onto the ticket; an unknown AgentId gives null and a
        // 404.
        var ajan = await _db.Agents.AsNoTracking()
            .Where(a => a.AgentId == istek.AgentId)
            .Select(a => new { a.MachineName, a.FacilityId })
            .FirstOrDefaultAsync(HttpContext.RequestAborted);
        if (ajan is null) return NotFound(new { Hata = "Bilgisayar kaydı bulunamadı." });

        // Talebe kapalıysa reddet.
        var kapaliMesaj = await TalepKapaliMiAsync(ajan.FacilityId);
        // A non-null message means tickets are closed for this facility, and that message is sent
        // back as the error.
        if (kapaliMesaj is not null) return BadRequest(new { Hata = kapaliMesaj });

        // Cep telefonu zorunlu
        if (!TelefonGecerliMi(istek.RequesterPhone))
            return BadRequest(new { Hata = "Cep telefonu zorunludur (en az 10 rakam)." });

        // Basit hız sınırı: aynı bilgisayardan son 10 dk'da en fazla 3 talep (sel koruması)
        var sinir = DateTimeOffset.UtcNow.AddMinutes(-10);
        // Counts this agent's tickets from the last ten minutes. With tickets at minutes 0, 2 and
        // 5, a request at minute 9 sees 3 and gets 429; at minute 11 the first has aged out, the
        // count is 2, and it passes.
        var sonSayi = await _db.Talepler.CountAsync(t => t.AgentId == istek.AgentId && t.CreatedAt >= sinir,
            HttpContext.RequestAborted);
        if (sonSayi >= 3)
            return StatusCode(429, new { Hata = "Bu bilgisayardan çok sayıda talep açıldı. Lütfen biraz sonra tekrar deneyin." });

        // Machine and facility come from the agent record, not the request body.
        var t = new TalepEntity
        {
            Title = Kirp(istek.Title, 200),
            Description = Kirp(istek.Description ?? "", 4000),
            Category = Gecerli(istek.Category, Kategoriler, "Diğer"),
            Priority = "Normal",
            Status = "Yeni",
            Requester = Kirp(istek.Requester ?? "", 150),
            RequesterPhone = Kirp(istek.RequesterPhone ?? "", 50),
            RequesterEmail = Kirp(istek.RequesterEmail ?? "", 200),
            AgentId = istek.AgentId,
            MachineName = ajan.MachineName,
            FacilityId = ajan.FacilityId,
            CreatedBy = "(kullanıcı)"
        };
        t.No = await YeniNoAsync();
        _db.Talepler.Add(t);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        // Logging and notification follow a successful save, so they refer to a stored ticket.
        await _islemLog.YazAsync("talep.ac", "Talep", t.AgentId, $"{t.No} - {t.Title}",
            $"Kullanıcı bilgisayarından açıldı ({t.Requester})", null, null, "ok", "(kullanıcı)", null,
            HttpContext.RequestAborted);
        await BildirAsync(t, "Yeni talep (kullanıcıdan)");
        return Ok(new { t.No, Mesaj = "Talebiniz alındı." });
    }
}
