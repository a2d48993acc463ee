/*
 * Serves the shared script library over HTTP, with the permission check applied to every action.
 * Anyone with that permission can list scripts, but adding, updating and deleting pass through
 * DuzenlemeEngeliAsync first. That check allows edits only when KapsamServisi returns a null
 * facility list for the caller. Writes then follow a fixed order: the edit gate, then Dogrula's
 * normalization and checks, then the row lookup and the name-uniqueness query, and finally
 * SaveChangesAsync.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
[RequirePermission("agents.command")]   // okuma/çalıştırma: operatörlere açık
public sealed class BetikController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly KapsamServisi          _kapsam;
    public BetikController(MerkezKontrolDbContext db, KapsamServisi kapsam) { _db = db; _kapsam = kapsam; }

    public sealed record BetikDto(int Id, string Ad, string Aciklama, string Tur, string Icerik,
                                  bool Hizli, string Guncelleyen, DateTimeOffset Guncelleme);
    /// <summary>
    /// A null Icerik is sent to the client as an empty string, so the DTO's content is never null.
    /// </summary>
    private static BetikDto Dto(BetikEntity b) => new(
        b.Id, b.Ad, b.Aciklama, b.Tur, b.Icerik ?? "", b.Hizli, b.Guncelleyen, b.Guncelleme);

    [HttpGet]
    public async Task<IActionResult> Listele()
    {
        var ct = HttpContext.RequestAborted;
        var liste = await _db.Betikler.AsNoTracking().OrderBy(b => b.Ad).ToListAsync(ct);
        // This uses the same null test as DuzenlemeEngeliAsync, so the flag tells the client in
        // advance whether edit requests would get a 403.
        var duzenleyebilir = (await _kapsam.IzinliTesislerAsync(User.Identity?.Name, ct)) is null;
        return Ok(new { duzenleyebilir, betikler = liste.Select(Dto) });
    }

    // DÜZENLEME (ekle / güncelle / sil) YALNIZCA MERKEZ kullanıcıya — burası bütün tesislerde
    // çalıştırılan ortak kütüphanesi, bir yerdeki düzenleme diğerlerindeki herkesi etkiler.
    private async Task<IActionResult?> DuzenlemeEngeliAsync()
    {
        // Only a null result means the caller has no facility limit. Any non-null list, whatever
        // it holds, blocks editing.
        var izinli = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        return izinli is null ? null
            : StatusCode(403, new { hata = "Betik kütüphanesini yalnızca merkez (tesis sınırı olmayan) kullanıcılar düzenleyebilir: buradaki betikler bütün tesislerde çalıştırılır." });
    }

    public sealed class BetikIstek { public string? Ad { get; set; } public string? Aciklama { get; set; } public string? Tur { get; set; } public string? Icerik { get; set; } public bool Hizli { get; set; } }

    /// <summary>
    /// Returns null on success, otherwise a user-facing error message. The four outputs are
    /// assigned before any check runs, so they are always set. Only the returned message tells
    /// callers whether to use them.
    /// </summary>
    private static string? Dogrula(BetikIstek i, out string ad, out string aciklama, out string tur, out string icerik)
    {
        ad = (i.Ad ?? "").Trim(); aciklama = (i.Aciklama ?? "").Trim();
        // An over-long description is cut to 255 characters without an error, unlike the name and
        // content, which are rejected.
        if (aciklama.Length > 255) aciklama = aciklama[..255];
        // A missing type defaults to PowerShell, and case is folded. For example, " CMD " becomes
        // "cmd" and then passes the type check.
        tur = (i.Tur ?? "powershell").Trim().ToLowerInvariant();
        icerik = (i.Icerik ?? "").Replace("\r\n", "\n").Trim();
        if (ad.Length is < 2 or > 80) return "Betik adı 2-80 karakter olmalı.";
        if (tur is not ("powershell" or "cmd")) return "Tür PowerShell ya da CMD olmalı.";
        if (icerik.Length == 0) return "Betik içeriği boş olamaz.";
        if (icerik.Length > 20_000) return "Betik en fazla 20.000 karakter olabilir.";
        // CMD'de satır sonu komut ayırıcı DEĞİL paramdır (`echo a⏎b` → yalnız "echo a"); betik gövdesi
        // tek satır olmalı — sessizce kırık çalışmasın, denemede sebebini söyleyelim.
        if (tur == "cmd" && icerik.Contains('\n'))
            return "CMD betiği tek satır olmalı (birden çok komut için & kullanın ya da PowerShell seçin).";
        if (icerik.Any(c => char.IsControl(c) && c != '\n' && c != '\t')) return "Betikte geçersiz (denetim) karakteri var.";
        return null;
    }

    [HttpPost]
    public async Task<IActionResult> Ekle([FromBody] BetikIstek istek)
    {
        if (await DuzenlemeEngeliAsync() is { } engel) return engel;
        var hata = Dogrula(istek, out var ad, out var aciklama, out var tur, out var icerik);
        if (hata is not null) return BadRequest(new { hata });
        var ct = HttpContext.RequestAborted;
        // Names must be unique. This is checked with a separate query before the insert.
        if (await _db.Betikler.AnyAsync(b => b.Ad == ad, ct))
            return BadRequest(new { hata = "Bu adla bir betik zaten var." });
        // On creation, the creator and the last editor are the same user. Anonymous callers are
        // stored as an empty string.
        var kullanici = User.Identity?.Name ?? "";
        var e = new BetikEntity { Ad = ad, Aciklama = aciklama, Tur = tur, Icerik = icerik, Hizli = istek.Hizli,
            Olusturan = kullanici, Guncelleyen = kullanici, Guncelleme = DateTimeOffset.UtcNow };
        _db.Betikler.Add(e);
        await _db.SaveChangesAsync(ct);
        return Ok(Dto(e));
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Guncelle(int id, [FromBody] BetikIstek istek)
    {
        if (await DuzenlemeEngeliAsync() is { } engel) return engel;
        var hata = Dogrula(istek, out var ad, out var aciklama, out var tur, out var icerik);
        if (hata is not null) return BadRequest(new { hata });
        var ct = HttpContext.RequestAborted;
        // The entity is loaded with tracking, so the property assignments below are saved by
        // SaveChangesAsync.
        var e = await _db.Betikler.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (e is null) return NotFound(new { hata = "Betik bulunamadı." });
        // The row's own id is excluded, so saving a script under its unchanged name is not treated
        // as a duplicate.
        if (await _db.Betikler.AnyAsync(b => b.Ad == ad && b.Id != id, ct))
            return BadRequest(new { hata = "Bu adla bir betik zaten var." });
        // Olusturan is left as it is, so only the last-editor fields record this change.
        e.Ad = ad; e.Aciklama = aciklama; e.Tur = tur; e.Icerik = icerik; e.Hizli = istek.Hizli;
        e.Guncelleyen = User.Identity?.Name ?? ""; e.Guncelleme = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        return Ok(Dto(e));
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Sil(int id)
    {
        // A delete takes no body, so there is nothing to validate; only the edit gate and the
        // existence check apply.
        if (await DuzenlemeEngeliAsync() is { } engel) return engel;
        var ct = HttpContext.RequestAborted;
        var e = await _db.Betikler.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (e is null) return NotFound(new { hata = "Betik bulunamadı." });
        _db.Betikler.Remove(e);
        await _db.SaveChangesAsync(ct);
        return Ok(new { tamam = true });
    }
}
