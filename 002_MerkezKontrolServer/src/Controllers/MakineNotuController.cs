/*
 * Serves per-machine notes over HTTP, and every endpoint needs an authenticated caller with
 * agents.view. Listing returns notes that are public or written by the caller, plus whether the
 * caller may add notes. Adding needs one of four action permissions and stores the note under the
 * caller's name. Deleting is allowed to the note's author or to holders of agents.manage.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>Makineye bağlı notlar. Herkese açık veya yalnız kendine özel.</summary>
[ApiController][Authorize][RequirePermission("agents.view")]
[Route("api/[controller]")]
public sealed class MakineNotuController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly PermissionService _yetki;
    public MakineNotuController(MerkezKontrolDbContext db, PermissionService yetki) { _db = db; _yetki = yetki; }
    /// <summary>
    /// Falls back to an empty string when the identity has no name, so permission checks and author
    /// comparisons still run with that value.
    /// </summary>
    private string Kullanici => User.Identity?.Name ?? "";

    /// <summary>
    /// Checks the four permissions in order and stops at the first one granted, so a caller with
    /// none costs four lookups.
    /// </summary>
    private async Task<bool> YazabilirMiAsync()
    {
        // Not yazmak için makine üzerinde bir işlem yetkisi şart.
        foreach (var c in new[] { "agents.manage", "agents.kunye", "agents.command", "agents.remote" })
            if (await _yetki.HasPermissionAsync(Kullanici, c)) return true;
        return false;
    }

    /// <summary>Makinenin notları: herkese açıklar + bana özel (kullanıcı başkasınınkini görmez).</summary>
    [HttpGet("{agentId}")]
    public async Task<IActionResult> Listele(string agentId)
    {
        var kisi = Kullanici;
        // Limit: en yeni 200.
        var notlar = await _db.MakineNotlari.AsNoTracking()
            .Where(n => n.AgentId == agentId && (n.HerkeseAcik || n.CreatedBy == kisi))
            .OrderByDescending(n => n.CreatedAt).Take(200).ToListAsync(HttpContext.RequestAborted);
        // Lets the client show or hide its add control; it does not change which notes are
        // returned.
        var yazabilir = await YazabilirMiAsync();
        return Ok(new
        {
            yazabilirMi = yazabilir,
            notlar = notlar.Select(n => new NotDto(n.Id, n.NotMetni ?? "", n.HerkeseAcik, n.CreatedBy, n.CreatedAt,
                Benim: string.Equals(n.CreatedBy, kisi, StringComparison.OrdinalIgnoreCase)))
        });
    }

    public record NotIstek(string NotMetni, bool HerkeseAcik);
    public record NotDto(int Id, string NotMetni, bool HerkeseAcik, string CreatedBy, DateTime CreatedAt, bool Benim);

    [HttpPost("{agentId}")]
    public async Task<IActionResult> Ekle(string agentId, [FromBody] NotIstek istek)
    {
        // Permission is checked before the body is validated, so an unauthorized caller gets 403
        // even for an empty note.
        if (!await YazabilirMiAsync()) return StatusCode(403, new ApiResponse<string>("Not eklemek için makine üzerinde işlem yetkisi gerekir."));
        var metin = (istek.NotMetni ?? "").Trim();
        if (metin.Length == 0) return BadRequest(new ApiResponse<string>("Not boş olamaz."));
        // Limits apply to the trimmed text: "  a  " is stored as "a", and whitespace-only input is
        // rejected as empty.
        if (metin.Length > 4000) return BadRequest(new ApiResponse<string>("Not çok uzun (en fazla 4000 karakter)."));
        if (!await _db.Agents.AnyAsync(a => a.AgentId == agentId, HttpContext.RequestAborted))
            return NotFound(new ApiResponse<string>("Bilgisayar bulunamadı."));
        var kayit = new MakineNotuEntity { AgentId = agentId, NotMetni = metin, HerkeseAcik = istek.HerkeseAcik, CreatedBy = Kullanici, CreatedAt = Saat.Simdi };
        _db.MakineNotlari.Add(kayit);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        // kayit.Id is read after SaveChangesAsync, when the database-generated key has been set.
        return Ok(new NotDto(kayit.Id, kayit.NotMetni ?? "", kayit.HerkeseAcik, kayit.CreatedBy, kayit.CreatedAt, true));
    }

    [HttpDelete("{agentId}/{id:int}")]
    public async Task<IActionResult> Sil(string agentId, int id)
    {
        // Matching both id and agentId means a note id sent under a different machine yields 404.
        var kayit = await _db.MakineNotlari.FirstOrDefaultAsync(n => n.Id == id && n.AgentId == agentId, HttpContext.RequestAborted);
        if (kayit == null) return NotFound();
        // Only when the caller is not the author is agents.manage looked up.
        if (!string.Equals(kayit.CreatedBy, Kullanici, StringComparison.OrdinalIgnoreCase)
            && !await _yetki.HasPermissionAsync(Kullanici, "agents.manage"))
            return StatusCode(403, new ApiResponse<string>("Yalnızca kendi notunuzu silebilirsiniz."));
        _db.MakineNotlari.Remove(kayit);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        return Ok();
    }
}
