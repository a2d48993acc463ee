/*
 * Serves read-only, permission-gated queries over the operation log: a filtered, paged list, the
 * distinct values for its filter dropdowns, and the latest entries for one agent. Listele and
 * Suzgecler both ask KapsamServisi for the caller's allowed facility ids. A null answer leaves
 * rows unrestricted, and any set narrows them to those facilities plus the caller's own entries.
 * Every query reads without change tracking and stops with the request's abort token.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// İşlem Geçmişi (denetim) okuma API'si — yalnız audit.view.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("audit.view")]
public sealed class IslemLogController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly KapsamServisi _kapsam;

    public IslemLogController(MerkezKontrolDbContext db, KapsamServisi kapsam)
    {
        _db = db;
        _kapsam = kapsam;
    }

    public record SatirDto(
        long Id, DateTimeOffset CreatedAt, string Username, string Ip, string Action, string Category,
        string? TargetAgentId, string? TargetName, string? TesisAdi, string Detail, string? BeforeValue, string? AfterValue,
        string Result);

    /// <summary>Tarih/kullanıcı/kategori/eylem/bilgisayar/tesis/serbest arama filtreli sayfalı liste.</summary>
    [HttpGet]
    public async Task<IActionResult> Listele(
        [FromQuery] string? kullanici = null,
        [FromQuery] string? kume = null,
        [FromQuery] string? eylem = null,
        [FromQuery] string? agentId = null,
        [FromQuery] int? tesisId = null,
        [FromQuery] string? ara = null,
        [FromQuery] int gun = 30,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 100)
    {
        // The window is clamped to 1–365 days, so gun=0 looks back 1 day and gun=1000 looks back
        // 365 days.
        var sinir = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(gun, 1, 365));
        var q = _db.IslemLoglari.AsNoTracking().Where(l => l.CreatedAt >= sinir);

        // Tesis operatörü kapsamı: yalnız yönettiği tesislerdeki (+ kendi) kayıtlar.
        var izinliTesisler = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // Null means the caller has no scope limit. A non-null set restricts rows even when it is
        // empty, in which case only the caller's own rows remain.
        if (izinliTesisler is not null)
        {
            var ben = User.Identity?.Name ?? "";
            q = q.Where(l => (l.FacilityId != null && izinliTesisler.Contains(l.FacilityId.Value)) || l.Username == ben);
        }
        // Each optional filter is added only when supplied, and the filters combine with AND on
        // top of the date window and scope.
        if (!string.IsNullOrWhiteSpace(kullanici)) q = q.Where(l => l.Username == kullanici);
        if (!string.IsNullOrWhiteSpace(kume)) q = q.Where(l => l.Category == kume);
        if (!string.IsNullOrWhiteSpace(eylem)) q = q.Where(l => l.Action == eylem);
        if (!string.IsNullOrWhiteSpace(agentId)) q = q.Where(l => l.TargetAgentId == agentId);
        if (tesisId != null) q = q.Where(l => l.FacilityId == tesisId);
        // Free text matches either Detail or a non-null TargetName.
        if (!string.IsNullOrWhiteSpace(ara))
            q = q.Where(l => l.Detail.Contains(ara) || (l.TargetName != null && l.TargetName.Contains(ara)));

        // The count is taken before paging, so totalCount covers all filtered rows rather than
        // only the returned page.
        var toplam = await q.CountAsync(HttpContext.RequestAborted);
        // Newest first. For example, page=3 and pageSize=100 skip 200 rows and take 100. A page of
        // 1 or less skips nothing, and the taken size is clamped to 1–500.
        var satirlar = await q.OrderByDescending(l => l.CreatedAt)
            .Skip(Math.Max(0, (page - 1) * pageSize)).Take(Math.Clamp(pageSize, 1, 500))
            .ToListAsync(HttpContext.RequestAborted);

        // All facility names are loaded into an id-to-name map so each row's FacilityId can be
        // resolved in memory. A row with no facility, or an id not in the map, gets an empty name.
        var tesisAdlari = await _db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);

        var satirlarDto = satirlar.Select(l => new SatirDto(
            l.Id, l.CreatedAt, l.Username, l.Ip, l.Action, l.Category,
            l.TargetAgentId, l.TargetName,
            l.FacilityId.HasValue ? tesisAdlari.GetValueOrDefault(l.FacilityId.Value, "") : "",
            l.Detail, l.BeforeValue, l.AfterValue, l.Result)).ToList();
        // sayfa and boyut echo the page and pageSize values exactly as requested.
        return Ok(new { totalCount = toplam, sayfa = page, boyut = pageSize, items = satirlarDto });
    }

    /// <summary>Filtre açılır listeleri için benzersiz değerler (son 90 gün).</summary>
    [HttpGet("filters")]
    public async Task<IActionResult> Suzgecler()
    {
        // Uses a fixed 90-day window and the same scope narrowing as Listele, so dropdowns offer
        // only values the caller could see.
        var sinir = DateTimeOffset.UtcNow.AddDays(-90);
        var q = _db.IslemLoglari.AsNoTracking().Where(l => l.CreatedAt >= sinir);
        var izinliTesisler = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        if (izinliTesisler is not null)
        {
            var ben = User.Identity?.Name ?? "";
            q = q.Where(l => (l.FacilityId != null && izinliTesisler.Contains(l.FacilityId.Value)) || l.Username == ben);
        }
        // Three separate queries run over the same filtered set, each returning distinct values in
        // ascending order.
        var kategoriler = await q.Select(l => l.Category).Distinct().OrderBy(x => x).ToListAsync(HttpContext.RequestAborted);
        var eylemler = await q.Select(l => l.Action).Distinct().OrderBy(x => x).ToListAsync(HttpContext.RequestAborted);
        var kullanicilar = await q.Select(l => l.Username).Distinct().OrderBy(x => x).ToListAsync(HttpContext.RequestAborted);
        return Ok(new { kumeler = kategoriler, eylemler, kullanicilar });
    }

    /// <summary>Bir ajanın son işlemleri.</summary>
    [HttpGet("agent/{agentId}")]
    public async Task<IActionResult> AjanGecmisi(string agentId, [FromQuery] int count = 100)
    {
        // Returns at most count entries for the agent, newest first, with count clamped to 1–500.
        var satirlar = await _db.IslemLoglari.AsNoTracking()
            .Where(l => l.TargetAgentId == agentId)
            .OrderByDescending(l => l.CreatedAt).Take(Math.Clamp(count, 1, 500))
            .ToListAsync(HttpContext.RequestAborted);
        // The projection leaves out Ip, target names, facility and the before/after values.
        return Ok(satirlar.Select(l => new { l.Id, l.CreatedAt, l.Username, l.Action, l.Category, l.Detail, l.Result }));
    }
}
