/*
 * Exposes HTTP endpoints to list duty records, show who is on duty now, and add, update or delete
 * records that each hold a user, a time range and an optional facility. Reads and writes are
 * limited by the set of allowed facility ids from `_kapsam.IzinliTesislerAsync`; a null set means
 * no facility limit. Each write first runs `DogrulaAsync` for input errors (400), then
 * `TesisEngeliAsync` for scope (403), saves through `_db`, and finally records the change with
 * `_islemLog`.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Nöbet çizelgesi. Personel seçimi + tarih aralığı. Tesis kapsamı olan
/// kullanıcı yalnızca kendi tesislerinin nöbetlerini yazar; tesissiz (merkez)
/// nöbetleri yalnızca merkez yönetir.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("tickets.view", "alerts.view", "agents.view")]
public sealed class NobetController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _islemLog;
    private readonly NobetServisi _nobet;

    public NobetController(MerkezKontrolDbContext db, KapsamServisi kapsam, IslemLogServisi islemLog,
        NobetServisi nobet)
    {
        _db = db;
        _kapsam = kapsam;
        _islemLog = islemLog;
        _nobet = nobet;
    }

    /// <summary>
    /// Falls back to an empty string when the identity has no name; this value drives the scope
    /// lookup and is stored as `CreatedBy`.
    /// </summary>
    private string Kullanici => User.Identity?.Name ?? "";

    /// Liste: varsayılan olarak yakın geçmiş + önümüzdeki dönem.
    [HttpGet]
    public async Task<IActionResult> Listele([FromQuery] int gun = 60)
    {
        // Out-of-range values are pulled back into 1..365, e.g. 1000 becomes 365 and 0 becomes 1;
        // the window always starts 7 days in the past.
        gun = Math.Clamp(gun, 1, 365);
        var baslangic = DateTimeOffset.UtcNow.AddDays(-7);
        var bitis = DateTimeOffset.UtcNow.AddDays(gun);

        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        // Overlap test: a record is kept if any part of it falls inside the window, so a shift
        // that started 10 days ago and ends tomorrow is included.
        var sorgu = _db.NobetKayitlari
            .AsNoTracking()
            .Where(n => n.EndAt >= baslangic && n.StartAt <= bitis);
        // A null set means the user has no facility limit, so no filter is added.
        if (izinli is not null)
        {
            // Merkez (tesissiz) kayıtlar ve kendi tesislerine ait olanlar.
            sorgu = sorgu.Where(n => n.FacilityId == null || izinli.Contains(n.FacilityId.Value));
        }

        var kayitlar = await sorgu.OrderBy(n => n.StartAt).ToListAsync(HttpContext.RequestAborted);
        // All facility names are loaded once so rows can be labelled in memory; an unknown id
        // yields an empty name.
        var tesisAdlari = await _db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);
        // Users are loaded once and matched to each record in memory below, ignoring case.
        var kullanicilar = await _db.AppUsers.AsNoTracking()
            .Select(u => new { u.Username, u.DisplayName, u.Email, u.Phone })
            .ToListAsync(HttpContext.RequestAborted);
        // One shared timestamp keeps the `SuAn` flag consistent across all rows of the response.
        var simdi = DateTimeOffset.UtcNow;

        return Ok(kayitlar.Select(n =>
        {
            // When no user matches, the name falls back to the stored username, contact fields
            // become empty, and `BildirimGidemez` becomes true.
            var k = kullanicilar.FirstOrDefault(x =>
                string.Equals(x.Username, n.Username, StringComparison.OrdinalIgnoreCase));
            return new
            {
                n.Id,
                n.Username,
                AdSoyad = k?.DisplayName ?? n.Username,
                Eposta = k?.Email ?? "",
                Telefon = k?.Phone ?? "",
                n.StartAt,
                n.EndAt,
                n.FacilityId,
                TesisAdi = n.FacilityId.HasValue ? tesisAdlari.GetValueOrDefault(n.FacilityId.Value, "") : "",
                n.Note,
                n.CreatedBy,
                SuAn = n.StartAt <= simdi && n.EndAt >= simdi,
                BildirimGidemez = string.IsNullOrWhiteSpace(k?.Email) && string.IsNullOrWhiteSpace(k?.Phone),
            };
        }));
    }

    /// Şu an nöbette olan kişiler.
    [HttpGet("su-an")]
    public async Task<IActionResult> SuAn()
    {
        // Yalnızca o an nöbette olanların isim/e-posta/telefon bilgisini döner.
        var nobetciler = await _nobet.SuAnNobettekilerAsync(null, HttpContext.RequestAborted);
        // Applies the same rule as `Listele`: records with no facility plus those in the caller's
        // allowed set.
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        if (izinli is not null)
        {
            // Tesis yöneticisi merkez nöbetçilerini ve kendi tesislerinin nöbetçilerini görür.
            nobetciler = nobetciler.Where(n => n.FacilityId is null || izinli.Contains(n.FacilityId.Value)).ToList();
        }

        // Unlike `Listele`, a record with no facility is labelled "Merkez" here instead of an
        // empty string.
        var tesisAdlari = await _db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);
        return Ok(nobetciler.Select(n => new
        {
            n.Username,
            AdSoyad = n.DisplayName,
            n.Email,
            n.Telefon,
            TesisAdi = n.FacilityId.HasValue ? tesisAdlari.GetValueOrDefault(n.FacilityId.Value, "") : "Merkez",
        }));
    }

    /// <summary>
    /// Request body shared by `Ekle` and `Guncelle`; a null `FacilityId` marks a central record.
    /// </summary>
    public record NobetIstek(string Username, DateTimeOffset StartAt, DateTimeOffset EndAt, int? FacilityId, string? Note);

    [HttpPost]
    [RequirePermission("tickets.manage", "alerts.manage")]
    public async Task<IActionResult> Ekle([FromBody] NobetIstek istek)
    {
        // Validation runs before the scope check, so a malformed request gets 400 even when the
        // facility would also be refused.
        if (await DogrulaAsync(istek) is { } hata)
        {
            return BadRequest(new { mesaj = hata });
        }

        if (await TesisEngeliAsync(istek.FacilityId) is { } engel)
        {
            return StatusCode(403, new { mesaj = engel });
        }

        // The username is trimmed so it matches the trimmed value that `DogrulaAsync` checked; a
        // missing note is stored as an empty string.
        var kayit = new NobetEntity
        {
            Username = istek.Username.Trim(),
            StartAt = istek.StartAt,
            EndAt = istek.EndAt,
            FacilityId = istek.FacilityId,
            Note = istek.Note?.Trim() ?? "",
            CreatedAt = DateTimeOffset.UtcNow,
            CreatedBy = Kullanici,
        };
        _db.NobetKayitlari.Add(kayit);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);

        await _islemLog.YazAsync(
            "nobet.ekle", "Kullanıcı", null, kayit.Username,
            $"{kayit.StartAt:dd.MM.yyyy HH:mm} - {kayit.EndAt:dd.MM.yyyy HH:mm}",
            null,
            JsonSerializer.Serialize(new { kayit.Username, kayit.StartAt, kayit.EndAt, kayit.FacilityId }),
            "ok", null, null, HttpContext.RequestAborted);
        // The id is read only after `SaveChangesAsync`, so it is the value the database produced.
        return Ok(new { id = kayit.Id });
    }

    [HttpPut("{id:int}")]
    [RequirePermission("tickets.manage", "alerts.manage")]
    public async Task<IActionResult> Guncelle(int id, [FromBody] NobetIstek istek)
    {
        // Loaded with tracking so the property changes below are written by `SaveChangesAsync`.
        var kayit = await _db.NobetKayitlari.FirstOrDefaultAsync(n => n.Id == id, HttpContext.RequestAborted);
        if (kayit is null)
        {
            return NotFound();
        }

        // Hem önceki hem istenen tesis yetki kapsamı içinde olmalı; aksi halde
        // scheduler yetkisi başkasının kaydını silip istediği tesise taşıyabilirdi.
        if (await DogrulaAsync(istek) is { } hata)
        {
            return BadRequest(new { mesaj = hata });
        }

        // The `??` only runs the second check when the stored facility passes, so both the current
        // and the requested facility must be in scope.
        var engel = await TesisEngeliAsync(kayit.FacilityId) ?? await TesisEngeliAsync(istek.FacilityId);
        if (engel is not null)
        {
            return StatusCode(403, new { mesaj = engel });
        }

        // The before-state is captured prior to any assignment so the log can show old and new
        // values.
        var oncesi = JsonSerializer.Serialize(new { kayit.Username, kayit.StartAt, kayit.EndAt, kayit.FacilityId });
        kayit.Username = istek.Username.Trim();
        kayit.StartAt = istek.StartAt;
        kayit.EndAt = istek.EndAt;
        kayit.FacilityId = istek.FacilityId;
        kayit.Note = istek.Note?.Trim() ?? "";
        await _db.SaveChangesAsync(HttpContext.RequestAborted);

        await _islemLog.YazAsync(
            "nobet.guncelle", "Kullanıcı", null, kayit.Username,
            null, oncesi,
            JsonSerializer.Serialize(new { kayit.Username, kayit.StartAt, kayit.EndAt, kayit.FacilityId }),
            "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    [HttpDelete("{id:int}")]
    [RequirePermission("tickets.manage", "alerts.manage")]
    public async Task<IActionResult> Sil(int id)
    {
        var kayit = await _db.NobetKayitlari.FirstOrDefaultAsync(n => n.Id == id, HttpContext.RequestAborted);
        if (kayit is null)
        {
            return NotFound();
        }

        // Deletion is checked against the stored facility, since no request body is sent.
        if (await TesisEngeliAsync(kayit.FacilityId) is { } engel)
        {
            return StatusCode(403, new { mesaj = engel });
        }

        _db.NobetKayitlari.Remove(kayit);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);

        // The record JSON goes in the same argument position used for the before-state in
        // `Guncelle`, and the after-state is null.
        await _islemLog.YazAsync(
            "nobet.sil", "Kullanıcı", null, kayit.Username,
            null,
            JsonSerializer.Serialize(new { kayit.Username, kayit.StartAt, kayit.EndAt, kayit.FacilityId }),
            null, "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when all pass; the checks run in order and
    /// stop at the first failure.
    /// </summary>
    private async Task<string?> DogrulaAsync(NobetIstek istek)
    {
        if (string.IsNullOrWhiteSpace(istek.Username))
        {
            return "Nöbetçi seçilmedi.";
        }

        if (istek.EndAt <= istek.StartAt)
        {
            return "Bitiş zamanı başlangıçtan sonra olmalı.";
        }

        // The limit is inclusive: exactly 31 days passes, while 1 Jan 00:00 to 1 Feb 00:01 is
        // about 31.0007 days and is rejected.
        if ((istek.EndAt - istek.StartAt).TotalDays > 31)
        {
            return "Tek nöbet kaydı en fazla 31 gün olabilir.";
        }

        // Serbest metin değil; mevcut ve aktif bir kullanıcı adı zorunlu.
        var mevcut = await _db.AppUsers.AnyAsync(u => u.Username == istek.Username.Trim() && u.IsActive,
            HttpContext.RequestAborted);
        return mevcut ? null : "Kullanıcı bulunamadı ya da pasif.";
    }

    /// <summary>
    /// Returns null when the change is allowed, otherwise a message for the 403 response. Users
    /// with a facility limit can see central records in the lists but cannot write them.
    /// </summary>
    private async Task<string?> TesisEngeliAsync(int? tesisId)
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        if (izinli is null)
        {
            return null;
        }

        if (!tesisId.HasValue)
        {
            return "Merkez nöbetini yalnızca merkez yönetir. Kendi tesisinizi seçin.";
        }

        return izinli.Contains(tesisId.Value) ? null : "Bu tesis erişim kapsamınızda değil.";
    }
}
