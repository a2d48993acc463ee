/*
 * Serves the support ticket HTTP API: reading one ticket with its notes, a status summary, and
 * updating, annotating and deleting tickets. Every ticket action first asks KapsamServisi for the
 * caller's allowed facilities, where null means unrestricted, and refuses tickets outside that
 * set. Mutations save through the EF context, then write an audit entry via IslemLogServisi with
 * before and after snapshots from Ozetle. A status change also adds a system note in the same save
 * and triggers BildirAsync and TalepSahibineBildirAsync. Viewing needs tickets.view on the class,
 * and changes also need tickets.manage.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Destek talebi (ticket) API'leri.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("tickets.view")]
public sealed partial class TalepController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _islemLog;
    private readonly TesisBildirimServisi _tesisBildirim;
    private readonly EmailService _eposta;
    private readonly NobetServisi _nobet;
    private readonly SmsServisi _sms;
    private Microsoft.Extensions.Logging.ILogger<TalepController> _log;
    public TalepController(MerkezKontrolDbContext db, KapsamServisi kapsam, IslemLogServisi islemLog, TesisBildirimServisi tesisBildirim, EmailService eposta, NobetServisi nobet, SmsServisi sms, Microsoft.Extensions.Logging.ILogger<TalepController> log)
    {
        _db = db;
        _kapsam = kapsam;
        _islemLog = islemLog;
        _tesisBildirim = tesisBildirim;
        _eposta = eposta;
        _nobet = nobet;
        _sms = sms;
        _log = log;
    }
    /// <summary>
    /// Falls back to an empty string when the identity has no name, so audit fields and the
    /// AssignedTo comparison never receive null.
    /// </summary>
    private string Kullanici => User.Identity?.Name ?? "";
    // ===================== Listeleme / detay ======================
    [HttpGet("{id:int}")]
    public async Task<IActionResult> Getir(int id)
    {
        // Read-only load; the scope check runs after the lookup, so an unknown id gets 404 while
        // an out-of-scope ticket gets 403.
        var talep = await _db.Talepler.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, HttpContext.RequestAborted);
        if (talep is null) return NotFound();
        if (await ErisemezMiAsync(talep)) return StatusCode(403, new { message = "Bu talep erişim kapsamınızda değil." });

        // Notes come back oldest first, including system notes written on status changes.
        var notlar = await _db.TalepNotlari.AsNoTracking().Where(n => n.TalepId == id).OrderBy(n => n.CreatedAt)
            .ToListAsync(HttpContext.RequestAborted);
        // The name is empty both when the ticket has no facility and when no facility row matches
        // the id.
        var tesisAdi = talep.FacilityId == null ? "" :
            await _db.Facilities.AsNoTracking().Where(f => f.Id == talep.FacilityId).Select(f => f.Name).FirstOrDefaultAsync(HttpContext.RequestAborted) ?? "";

        return Ok(new
        {
            talep.Id,
            talep.No,
            talep.FacilityId,
            facilityName = tesisAdi,
            talep.AgentId,
            talep.MachineName,
            talep.Title,
            talep.Description,
            talep.Category,
            talep.Priority,
            talep.Status,
            talep.Requester,
            talep.RequesterPhone,
            talep.RequesterEmail,
            talep.AssignedTo,
            talep.CreatedAt,
            talep.CreatedBy,
            talep.UpdatedAt,
            talep.UpdatedBy,
            talep.ClosedAt,
            talep.Resolution,
            notlar = notlar.Select(n => new { n.Id, n.CreatedAt, n.CreatedBy, n.Note, n.IsSystem })
        });
    }

    [HttpGet("summary")]
    public async Task<IActionResult> Ozet()
    {
        // Each count below runs as its own database query against this same scoped base query.
        IQueryable<TalepEntity> q = _db.Talepler.AsNoTracking();
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        // For restricted users, tickets with no facility are left out of the summary, matching
        // ErisemezMiAsync.
        if (izinli != null) q = q.Where(t => t.FacilityId != null && izinli.Contains(t.FacilityId.Value));
        // "Last day" means a rolling 24 hours before now in UTC, not a calendar day.
        var dun = DateTimeOffset.UtcNow.AddDays(-1);
        var acik = await q.CountAsync(t => t.Status == "Yeni", HttpContext.RequestAborted);
        var islemde = await q.CountAsync(t => t.Status == "İşlemde", HttpContext.RequestAborted);
        var beklemede = await q.CountAsync(t => t.Status == "Beklemede", HttpContext.RequestAborted);
        // Counts tickets assigned to the caller that are neither closed nor resolved, whatever
        // their other status.
        var benim = await q.CountAsync(t => t.AssignedTo == Kullanici && t.Status != "Kapandı" && t.Status != "Çözüldü", HttpContext.RequestAborted);
        var kapanan = await q.CountAsync(t => t.ClosedAt != null && t.ClosedAt >= dun, HttpContext.RequestAborted);
        return Ok(new { yeni = acik, islemde, beklemede, bende = benim, sonGunKapanan = kapanan });
    }
    /// <summary>
    /// Kapatma kontrolü: önce sistem geneli (AppSettings TalepSistemiAcik), sonra talebin
    /// bağlı olduğu tesisin kendi "Destek talebi" seçeneği (TalepAcik). Kapalıysa açıklama döner.
    /// </summary>
    private async Task<string?> TalepKapaliMiAsync(int? tesisId)
    {
        // 1) Sistem genelinde kapalı mı
        var sistemGenel = await _db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "TalepSistemiAcik", HttpContext.RequestAborted);
        // Only the exact text false, in any letter case, switches the system off; a missing
        // setting or any other value leaves it open.
        if (sistemGenel != null && sistemGenel.Value.Equals("false", StringComparison.OrdinalIgnoreCase))
            return "Destek talebi sistemi kapalı.";

        // 2) Talebin bağlı olduğu tesisin kendi talep ayarı
        if (tesisId == null) return null;
        var talepAcik = await _db.Facilities.AsNoTracking().Where(f => f.Id == tesisId.Value).Select(f => f.TalepAcik).FirstOrDefaultAsync(HttpContext.RequestAborted);
        // Returns a message only when the facility's flag is explicitly false; null means tickets
        // are allowed.
        return talepAcik == false ? "Bu tesiste destek talebi kapalıdır." : null;
    }
    /// <summary>
    /// Telefon numarasında en az 10 rakam bulunup bulunmadığını denetler.
    /// </summary>
    private static bool TelefonGecerliMi(string? telefon)
    {
        // Counts digits anywhere in the text, so "(555) 123 45 67" passes with 10 digits, while
        // spaces and symbols are ignored.
        return (telefon ?? "").Count(char.IsDigit) >= 10;
    }
    private static string Kirp(string? deger, int uzunluk)
    {
        var d = deger ?? "";
        // Cuts before trimming, so leading spaces count toward the limit: "  abc" with length 4
        // becomes "  ab", then "ab".
        return d.Length <= uzunluk ? d.Trim() : d[..uzunluk].Trim();
    }

    [HttpPut("{id:int}")]
    [RequirePermission("tickets.manage")]
    public async Task<IActionResult> Guncelle(int id, [FromBody] GuncelleIstek istek)
    {
        // Loaded with tracking so the property edits below are saved by SaveChangesAsync.
        var talep = await _db.Talepler.FirstOrDefaultAsync(t => t.Id == id, HttpContext.RequestAborted);
        if (talep is null) return NotFound();
        if (await ErisemezMiAsync(talep)) return StatusCode(403, new { message = "Bu talep erişim kapsamınızda değil." });

        // The snapshot and old status are captured before any edit so the audit entry and
        // status-change check compare against the stored state.
        var oncesi = Ozetle(talep);
        var eskiDurum = talep.Status;
        // A null field leaves the value unchanged, a blank title is ignored, and other strings are
        // trimmed and stored even if empty.
        if (!string.IsNullOrWhiteSpace(istek.Title)) talep.Title = istek.Title.Trim();
        if (istek.Description != null) talep.Description = istek.Description.Trim();
        // Values outside the allowed list are dropped silently and the current value is kept, with
        // no 400 returned.
        if (istek.Category != null) talep.Category = Gecerli(istek.Category, Kategoriler, talep.Category);
        if (istek.Priority != null) talep.Priority = Gecerli(istek.Priority, Oncelikler, talep.Priority);
        if (istek.AssignedTo != null) talep.AssignedTo = istek.AssignedTo.Trim();
        if (istek.Resolution != null) talep.Resolution = istek.Resolution.Trim();
        if (istek.Requester != null) talep.Requester = istek.Requester.Trim();
        if (istek.RequesterPhone != null) talep.RequesterPhone = istek.RequesterPhone.Trim();
        if (istek.RequesterEmail != null) talep.RequesterEmail = istek.RequesterEmail.Trim();
        // Moving a ticket needs the target facility to be in the caller's scope; the current
        // facility was already checked above.
        if (istek.FacilityId is not null && istek.FacilityId != talep.FacilityId)
        {
            var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
            if (izinli != null && !izinli.Contains(istek.FacilityId.Value))
                return StatusCode(403, new { message = "Bu tesise talep taşıyamazsınız." });
            talep.FacilityId = istek.FacilityId;
        }
        if (!string.IsNullOrWhiteSpace(istek.Status))
        {
            talep.Status = Gecerli(istek.Status, Durumlar, talep.Status);
            // Keeps the first closing time when moving between resolved and closed, sets now on
            // the first close, and clears it on reopening.
            talep.ClosedAt = talep.Status is "Kapandı" or "Çözüldü" ? talep.ClosedAt ?? DateTimeOffset.UtcNow : null;
        }
        talep.UpdatedAt = DateTimeOffset.UtcNow;
        talep.UpdatedBy = Kullanici;
        // The system note is added before the save, so the ticket and its note are written
        // together.
        if (eskiDurum != talep.Status)
            _db.TalepNotlari.Add(new TalepNotEntity { TalepId = talep.Id, CreatedBy = Kullanici, Note = $"Durum değişti: {eskiDurum} -> {talep.Status}", IsSystem = true });
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        await _islemLog.YazAsync("talep.guncelle", "Talep", string.IsNullOrWhiteSpace(talep.AgentId) ? null : talep.AgentId, $"{talep.No} - {talep.Title}",
            eskiDurum != talep.Status ? $"Durum: {eskiDurum} -> {talep.Status}" : "Talep güncellendi", oncesi, Ozetle(talep), "ok", null, null, HttpContext.RequestAborted);
        // Closing notifications run only on an actual transition into resolved or closed, not when
        // saving an already closed ticket.
        if (eskiDurum != talep.Status && talep.Status is "Çözüldü" or "Kapandı")
            await BildirAsync(talep, "Talep kapandı");
        // Talep sahibine bildir
        if (eskiDurum != talep.Status)
            await TalepSahibineBildirAsync(talep, eskiDurum);
        return Ok();
    }
    [HttpPost("{id:int}/notes")]
    [RequirePermission("tickets.manage")]
    public async Task<IActionResult> NotEkle(int id, [FromBody] NotIstek istek)
    {
        // Rejected before any database access, so an empty note gives 400 even for an unknown id.
        if (string.IsNullOrWhiteSpace(istek.Note)) return BadRequest(new { message = "Not boş olamaz." });
        var talep = await _db.Talepler.FirstOrDefaultAsync(t => t.Id == id, HttpContext.RequestAborted);
        if (talep is null) return NotFound();
        if (await ErisemezMiAsync(talep)) return StatusCode(403, new { message = "Bu talep erişim kapsamınızda değil." });
        // The note is a user note because IsSystem keeps its default; the ticket's update stamp is
        // moved so it shows recent activity.
        _db.TalepNotlari.Add(new TalepNotEntity { TalepId = id, CreatedBy = Kullanici, Note = istek.Note.Trim() });
        talep.UpdatedAt = DateTimeOffset.UtcNow;
        talep.UpdatedBy = Kullanici;
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        await _islemLog.YazAsync("talep.not", "Talep", string.IsNullOrWhiteSpace(talep.AgentId) ? null : talep.AgentId, $"{talep.No} - {talep.Title}", "Talebe not eklendi", null, istek.Note.Trim(), "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }
    [HttpDelete("{id:int}")]
    [RequirePermission("tickets.manage")]
    public async Task<IActionResult> Sil(int id)
    {
        var talep = await _db.Talepler.FirstOrDefaultAsync(t => t.Id == id, HttpContext.RequestAborted);
        if (talep is null) return NotFound();
        if (await ErisemezMiAsync(talep)) return StatusCode(403, new { message = "Bu talep erişim kapsamınızda değil." });
        // Notes are queued for removal with the ticket and deleted in the same save.
        _db.TalepNotlari.RemoveRange(_db.TalepNotlari.Where(n => n.TalepId == id));
        _db.Talepler.Remove(talep);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        // The entity is still in memory after removal, so its number, title and snapshot can be
        // logged once the delete is saved.
        await _islemLog.YazAsync("talep.sil", "Talep", null, $"{talep.No} - {talep.Title}", "Talep silindi", Ozetle(talep), null, "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }
    // ============================ Yardımcılar ============================
    private async Task<bool> ErisemezMiAsync(TalepEntity talep)
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        // A null scope grants access to every ticket, including ones with no facility.
        if (izinli is null) return false; // sınırsız
        // Restricted users cannot reach tickets without a facility.
        return talep.FacilityId is null || !izinli.Contains(talep.FacilityId.Value);
    }
    /// <summary>YYYY-NNNNN biçiminde, bu yıla özel sıradaki talep numarası.</summary>
    private async Task<string> YeniNoAsync()
    {
        var yil = DateTime.UtcNow.Year;
        var onek = $"{yil}-";
        // Takes the highest number with this year's prefix; zero padding to five digits makes
        // string order match numeric order.
        var son = await _db.Talepler.AsNoTracking().Where(t => t.No.StartsWith(onek))
            .OrderByDescending(t => t.No).Select(t => t.No).FirstOrDefaultAsync(HttpContext.RequestAborted);
        var sira = 1;
        // If the suffix after the prefix is "00042" the next number is 43, formatted as "00043";
        // when none exist or parsing fails, numbering restarts at 00001.
        if (son != null && int.TryParse(son[onek.Length..], out var numara)) sira = numara + 1;
        return $"{onek}{sira:D5}";
    }
    /// <summary>
    /// Comparison is exact and case-sensitive: Gecerli("x", list, "a") returns "a" unless "x" is in
    /// the list.
    /// </summary>
    private static string Gecerli(string? deger, string[] izinli, string varsayilan)
        => deger != null && izinli.Contains(deger) ? deger : varsayilan;

}
