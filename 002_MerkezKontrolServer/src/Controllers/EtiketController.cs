/*
 * Produces label data for computers: QR codes that point at the panel page of an agent. Qr checks
 * that one agent exists and returns its code as a PNG file. Toplu validates the requested id list
 * and narrows it to facilities the caller may see, using KapsamServisi. It then adds facility
 * names from a lookup held in memory and embeds each QR code as a data URI. Both endpoints build
 * the link through PanelAdresi, which reads configuration or falls back to the current request,
 * and render it through QrUret.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using QRCoder;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;

namespace MerkezKontrol.Server.Controllers;

// Fiş etiket basımı — bilgisayara yapışacak etiket: isim + künye + tesis adı + panel QR kodu.
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("agents.view")]
public sealed class EtiketController(
    MerkezKontrolDbContext db, KapsamServisi kapsam, Microsoft.Extensions.Configuration.IConfiguration config) : ControllerBase
{
    /// <summary>
    /// Authenticated user name, or empty when there is none; used as the key for the facility-scope
    /// lookup.
    /// </summary>
    private string Kullanici => User.Identity?.Name ?? "";

    // Tek bilgisayar için etiket — QR kodu PNG olarak
    [HttpGet("qr/{agentId}")]
    public async Task<IActionResult> Qr(string agentId, [FromQuery] int boyut = 6)
    {
        // Only existence matters here; the projection keeps the query to one column.
        var ajan = await db.Agents.AsNoTracking().Where(a => a.AgentId == agentId)
            .Select(a => new { a.MachineName }).FirstOrDefaultAsync(HttpContext.RequestAborted);
        if (ajan == null) return NotFound();

        var adres = PanelAdresi(agentId);
        // The module size is kept within 2–20 pixels, so a request for 50 renders at 20.
        var png = QrUret(adres, Math.Clamp(boyut, 2, 20));
        return File(png, "image/png");
    }

    // Toplu etiket — seçilen bilgisayarların etiket verisi
    [HttpPost("toplu")]
    public async Task<IActionResult> Toplu([FromBody] List<string> agentIds)
    {
        // A null or empty body is rejected before any database work.
        if (agentIds == null || agentIds.Count == 0)
            return BadRequest(new { error = "Bilgisayar seçilmedi." });
        if (agentIds.Count > 200)
            return BadRequest(new { error = "Tek seferde en fazla 200 etiket üretilebilir." });

        // A null result leaves the query unfiltered; otherwise agents with no facility or one
        // outside the list are dropped.
        var izinli = await kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        var query = db.Agents.AsNoTracking().Where(a => agentIds.Contains(a.AgentId));
        if (izinli != null)
            query = query.Where(a => a.FacilityId != null && izinli.Contains(a.FacilityId.Value));

        var ajanlar = await query
            .Select(a => new { a.AgentId, a.MachineName, a.KunyeNo, a.IpAddress, a.FacilityId })
            .ToListAsync(HttpContext.RequestAborted);

        // All facilities are loaded once into a dictionary instead of being looked up once per
        // agent.
        var tesisAdlari = await db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);

        var satirlar = ajanlar.Select(a => new
        {
            a.AgentId,
            a.MachineName,
            KunyeNo = string.IsNullOrWhiteSpace(a.KunyeNo) ? "" : a.KunyeNo,
            a.IpAddress,
            FacilityName = a.FacilityId.HasValue && tesisAdlari.TryGetValue(a.FacilityId.Value, out var ad) ? ad : "",
            QrBase64 = "data:image/png;base64," + Convert.ToBase64String(QrUret(PanelAdresi(a.AgentId), 5))
        }).ToList();

        return Ok(new
        {
            items = satirlar,
            izinli = agentIds.Count - satirlar.Count
        });
    }

    // Panel URL'i — önce Panel:Url / Deployment:PanelUrl konfigürasyonu, yoksa isteğin kendi adı
    private string PanelAdresi(string agentId)
    {
        // Panel:Url takes precedence over Deployment:PanelUrl; the trailing slash is trimmed so
        // the appended path does not get a double slash.
        var taban = (config["Panel:Url"] ?? config["Deployment:PanelUrl"] ?? "").TrimEnd('/');
        if (string.IsNullOrWhiteSpace(taban))
            taban = $"{Request.Scheme}://{Request.Host}";
        // The agent id is escaped, so "a b/c" becomes "a%20b%2Fc" and cannot change the path.
        return taban + "/agent/" + Uri.EscapeDataString(agentId);
    }

    private static byte[] QrUret(string icerik, int pikselBasinaModul)
    {
        // Generator, code data and renderer are all disposed; GetGraphic returns PNG bytes with
        // each module drawn as the given number of pixels, at error-correction level Q.
        using var uretici = new QRCodeGenerator();
        using var qr = uretici.CreateQrCode(icerik, QRCodeGenerator.ECCLevel.Q);
        using var png = new PngByteQRCode(qr);
        return png.GetGraphic(pikselBasinaModul);
    }
}
