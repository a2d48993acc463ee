/*
 * Exposes endpoints to create, list and inspect bulk software-removal tasks, with every read and
 * write limited to the facilities the caller may access. Creating a task validates the request,
 * stores a task row and then one target row per found agent, writes an audit entry and calls the
 * removal service to dispatch. Listing and detail views read target rows filtered by the same
 * facility scope. A null scope from the scope service means no facility restriction.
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
/// Toplu yazılım kaldırma.
///
/// Akış:
///   1) POST { keyword, appName, agentIds[] } → görev oluşturulur, hedefler kuyruğa girer.
///   2) Görev 7 gün geçerlidir.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("software.view")]
public sealed class YazilimKaldirmaController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly YazilimKaldirmaServisi _servis;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _log;

    public YazilimKaldirmaController(
        MerkezKontrolDbContext db,
        YazilimKaldirmaServisi servis,
        KapsamServisi kapsam,
        IslemLogServisi log)
    {
        _db = db;
        _servis = servis;
        _kapsam = kapsam;
        _log = log;
    }

    /// <summary>Yeni toplu kaldırma görevi oluşturur. En az 3 karakter anahtar zorunlu (yanlış eşleşme riskli).</summary>
    public sealed class GorevIstek
    {
        /// <summary>
        /// Optional; copied onto the task as given, with no lookup or check here.
        /// </summary>
        public int? LisansId { get; set; }
        public string Keyword { get; set; } = "";
        public string AppName { get; set; } = "";
        public List<string> AgentIds { get; set; } = new();
    }

    [HttpPost]
    [RequirePermission("software.uninstall")]
    public async Task<IActionResult> Olustur([FromBody] GorevIstek istek)
    {
        // The keyword is trimmed before its length is checked, so "  ab  " is rejected as two
        // characters.
        var anahtar = (istek.Keyword ?? "").Trim();
        if (anahtar.Length < 3)
            return BadRequest(new { hata = "Eşleşme anahtarı en az 3 karakter olmalı." });
        if (istek.AgentIds == null || istek.AgentIds.Count == 0)
            return BadRequest(new { hata = "Bilgisayar seçilmedi." });
        if (istek.AgentIds.Count > 500)
            return BadRequest(new { hata = "Tek görevde en fazla 500 bilgisayar olabilir." });

        // Hedefleri DB'den çek — kapsam doğrulaması için tesis bilgisiyle.
        var izinli = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // Requested IDs that match no agent are skipped without error. A duplicated ID still
        // yields one row, because the query filters agents by membership in the list.
        var adaylar = await _db.Agents.AsNoTracking()
            .Where(a => istek.AgentIds.Contains(a.AgentId))
            .Select(a => new { a.AgentId, a.MachineName, a.FacilityId })
            .ToListAsync(HttpContext.RequestAborted);

        // This runs before the empty check, so with a scope set, one out-of-scope agent, or one
        // with no facility, rejects the whole request with 403.
        if (izinli != null && adaylar.Any(m => m.FacilityId is null || !izinli.Contains(m.FacilityId.Value)))
            return StatusCode(403, new { hata = "Seçilen bilgisayarlardan biri erişim kapsamınızda değil." });

        // Reached only when none of the requested IDs exist, for example a request listing three
        // unknown IDs.
        if (adaylar.Count == 0)
            return NotFound(new { hata = "Bilgisayar bulunamadı." });

        var gorev = new YazilimKaldirmaGoreviEntity
        {
            LisansId = istek.LisansId,
            Keyword = anahtar,
            AppName = string.IsNullOrWhiteSpace(istek.AppName) ? anahtar : istek.AppName.Trim(),
            CreatedBy = User.Identity?.Name ?? "",
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = DateTimeOffset.UtcNow.AddDays(7),
        };
        _db.YazilimKaldirmaGorevleri.Add(gorev);
        // Saved here so the database assigns gorev.Id before the target rows below reference it.
        await _db.SaveChangesAsync(HttpContext.RequestAborted);

        foreach (var m in adaylar)
        {
            _db.YazilimKaldirmaHedefleri.Add(new YazilimKaldirmaHedefiEntity
            {
                GorevId = gorev.Id,
                AgentId = m.AgentId,
                MachineName = m.MachineName,
                FacilityId = m.FacilityId,
            });
        }
        // If this save fails, the task row from the first save stays in place without targets.
        await _db.SaveChangesAsync(HttpContext.RequestAborted);

        // Audit — büyük toplu kaldırmaları kim, ne yaptı? Operasyonu sonradan izlemek gerek.
        await _log.YazAsync("yazilim.toplu-kaldir", "Yazılım", null, gorev.AppName,
            $"{adaylar.Count} bilgisayarda '{gorev.Keyword}' kaldırma görevi oluşturuldu",
            null,
            string.Join(", ", adaylar.Select(m => m.MachineName).Take(20)),
            "ok",
            null,
            null,
            HttpContext.RequestAborted);

        // After dispatch, targets no longer in "bekliyor" are counted as sent and returned beside
        // the total. For example, 10 targets with 4 still waiting gives hedef 10 and gonderilen 6.
        await _servis.DagitAsync(HttpContext.RequestAborted);
        var gonderilen = await _db.YazilimKaldirmaHedefleri.AsNoTracking()
            .CountAsync(h => h.GorevId == gorev.Id && h.Durum != "bekliyor", HttpContext.RequestAborted);
        return Ok(new { id = gorev.Id, hedef = adaylar.Count, gonderilen });
    }

    [HttpGet]
    public async Task<IActionResult> Listele([FromQuery] int gun = 30)
    {
        // Keeps the window between 1 and 365 days: 0 becomes 1 and 1000 becomes 365.
        gun = Math.Clamp(gun, 1, 365);
        var baslangic = DateTimeOffset.UtcNow.AddDays(-gun);
        var izinli = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);

        var q = _db.YazilimKaldirmaHedefleri.AsNoTracking();
        // Scope is applied to targets before the inner join. A task with no visible targets, or no
        // targets at all, does not appear.
        if (izinli != null) q = q.Where(h => h.FacilityId != null && izinli.Contains(h.FacilityId.Value));

        // Görev bazında özet — admin paneli listesinde "tamam / hata / bekliyor" sayısı lazım.
        var gorevler = await _db.YazilimKaldirmaGorevleri.AsNoTracking()
            .Where(g => g.CreatedAt >= baslangic)
            .Join(q, g => g.Id, h => h.GorevId,
                (g, h) => new { g.Id, g.AppName, g.Keyword, g.CreatedAt, g.CreatedBy, h.Durum })
            .ToListAsync(HttpContext.RequestAborted);

        // Counts are built in memory from one row per target. Targets with tamam, hata and
        // gonderildi give toplam 3, tamam 1, bekleyen 1 and sorunlu 1. A status outside these
        // lists counts only toward toplam.
        var liste = gorevler.GroupBy(x => new { x.Id, x.AppName, x.Keyword, x.CreatedAt, x.CreatedBy })
            .Select(g => new
            {
                id = g.Key.Id, appName = g.Key.AppName, keyword = g.Key.Keyword,
                createdAt = g.Key.CreatedAt, createdBy = g.Key.CreatedBy,
                toplam = g.Count(),
                tamam = g.Count(x => x.Durum == "tamam"),
                bekleyen = g.Count(x => x.Durum == "bekliyor" || x.Durum == "gonderildi"),
                sorunlu = g.Count(x => x.Durum == "hata" || x.Durum == "bulunamadi" || x.Durum == "zaman_asimi")
            })
            .OrderByDescending(g => g.createdAt)
            .ToList();
        return Ok(liste);
    }

    /// <summary>
    /// An unknown id, or a task whose targets are all out of scope, returns an empty array with 200
    /// rather than 404.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> Ayrinti(int id)
    {
        var izinli = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var q = _db.YazilimKaldirmaHedefleri.AsNoTracking().Where(h => h.GorevId == id);
        if (izinli != null) q = q.Where(h => h.FacilityId != null && izinli.Contains(h.FacilityId.Value));
        // Ordering by the boolean puts false first, so unfinished targets are listed before
        // completed ones, each group sorted by machine name.
        var hedefler = await q.OrderBy(h => h.Durum == "tamam").ThenBy(h => h.MachineName)
            .Select(h => new { h.AgentId, h.MachineName, h.Durum, h.Mesaj, h.UpdatedAt })
            .ToListAsync(HttpContext.RequestAborted);
        // The readable label is added in memory, because the database query cannot run
        // KaldirmaDurumlari.Etiket.
        return Ok(hedefler.Select(h => new
        {
            agentId = h.AgentId,
            machineName = h.MachineName,
            durum = h.Durum,
            durumEtiket = KaldirmaDurumlari.Etiket(h.Durum),
            mesaj = h.Mesaj,
            updatedAt = h.UpdatedAt
        }));
    }
}
