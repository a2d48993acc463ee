/*
 * Serves the ticket desk's read-only views: a filtered list, a knowledge base of resolved tickets,
 * and similar-ticket suggestions for the new-ticket form. Every query starts from
 * KapsamdakilerAsync, so a user only ever sees tickets from facilities they are allowed to see.
 * Cozumler and Benzer then narrow that to resolved tickets through Cozulmusler. Facility names
 * come from one dictionary loaded per request and are resolved for each row by TesisAdi.
 */
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class TalepController : ControllerBase
{
    /// <summary>Talep masası listesi: kapsamdaki talepler, süzgeçlerle, en yeni önce.</summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] int count = 200, [FromQuery] bool acikOlanlar = false,
        [FromQuery] string? durum = null, [FromQuery] string? oncelik = null, [FromQuery] int? tesisId = null,
        [FromQuery] string? ustlenen = null)
    {
        // The scoped, untracked query is built first and each optional filter below is added to
        // it, so all filters combine with AND.
        var q = await KapsamdakilerAsync();
        if (acikOlanlar) q = q.Where(t => t.Status == "Yeni" || t.Status == "İşlemde" || t.Status == "Beklemede");
        if (!string.IsNullOrEmpty(durum)) q = q.Where(t => t.Status == durum);
        if (!string.IsNullOrEmpty(oncelik)) q = q.Where(t => t.Priority == oncelik);
        if (tesisId.HasValue) q = q.Where(t => t.FacilityId == tesisId.Value);
        // Unlike durum and oncelik, this checks only for null, so an empty ustlenen still filters
        // to tickets whose AssignedTo equals the empty string.
        if (ustlenen != null) q = q.Where(t => t.AssignedTo == ustlenen);
        // count is clamped before Take, so 0 becomes 1 and 5000 becomes 1000. NotSayisi is a
        // per-row subquery that counts only notes that are not system notes.
        var liste = await q.OrderByDescending(t => t.CreatedAt).Take(Math.Clamp(count, 1, 1000))
            .Select(t => new { T = t, NotSayisi = _db.TalepNotlari.Count(n => n.TalepId == t.Id && !n.IsSystem) })
            .ToListAsync(HttpContext.RequestAborted);
        var tesisAdlari = await TesisAdlariAsync();
        var simdi = DateTimeOffset.UtcNow;
        // GecenSaat counts hours from creation to closing, or to now while the ticket is open, and
        // the int cast truncates: 26.7 hours gives 26.
        return Ok(liste.Select(x => new
        {
            x.T.Id, x.T.No, x.T.FacilityId, TesisAdi = TesisAdi(tesisAdlari, x.T.FacilityId), x.T.AgentId, x.T.MachineName,
            x.T.Title, x.T.Category, x.T.Priority, x.T.Status, x.T.Requester, x.T.RequesterPhone, x.T.RequesterEmail,
            x.T.AssignedTo, x.T.CreatedBy, x.T.CreatedAt, x.T.ClosedAt, x.NotSayisi,
            GecenSaat = (int)((x.T.ClosedAt ?? simdi) - x.T.CreatedAt).TotalHours,
        }));
    }

    /// <summary>Bilgi bankası: çözümü yazılmış kapanmış talepler; aranan her kelime başlık, açıklama ya da çözümde geçer.</summary>
    [HttpGet("cozumler")]
    public async Task<IActionResult> Cozumler([FromQuery] string? ara = null, [FromQuery] string? kategori = null)
    {
        var q = Cozulmusler(await KapsamdakilerAsync());
        if (!string.IsNullOrWhiteSpace(kategori)) q = q.Where(t => t.Category == kategori);
        // Every matching resolved ticket is loaded newest-closed first, because the word search
        // below runs in memory.
        var liste = await q.OrderByDescending(t => t.ClosedAt).ToListAsync(HttpContext.RequestAborted);
        var tesisAdlari = await TesisAdlariAsync();
        // Take(200) runs after the text match, so up to 200 matching tickets are returned, not a
        // match over only the first 200.
        return Ok(liste.Where(t => AramaMetni.Eslesir(ara, t.Title, t.Description, t.Resolution)).Take(200).Select(t => new
        {
            t.Id, t.No, t.Title, t.Category, t.Priority, t.MachineName, t.Resolution, t.AssignedTo, t.ClosedAt,
            TesisAdi = TesisAdi(tesisAdlari, t.FacilityId),
        }));
    }

    /// <summary>Yeni talep formu için benzer çözülmüş talepler: başlıkta ortak kelime; aynı makine önce.</summary>
    [HttpGet("benzer")]
    public async Task<IActionResult> Benzer([FromQuery] string? baslik = null, [FromQuery] string? agentId = null, [FromQuery] string? kategori = null)
    {
        // Words shorter than three characters are dropped; if none remain, the endpoint returns an
        // empty array without querying.
        var kelimeler = AramaMetni.Normalle(baslik).Split(' ').Where(k => k.Length >= 3).ToList();
        if (kelimeler.Count == 0) return Ok(Array.Empty<object>());
        // Only the 1000 most recently closed resolved tickets are scored.
        var liste = await Cozulmusler(await KapsamdakilerAsync()).OrderByDescending(t => t.ClosedAt).Take(1000)
            .ToListAsync(HttpContext.RequestAborted);
        // Puan is how many of the query words appear in the normalized title, so with words
        // "yazici" and "baski" a title containing only "yazici" scores 1. Results are ordered same
        // machine first, then score, then category match, and capped at 10.
        return Ok(liste.Select(t => new { T = t, Puan = kelimeler.Count(k => AramaMetni.Normalle(t.Title).Contains(k)) })
            .Where(x => x.Puan > 0)
            .Select(x => new
            {
                x.T.Id, x.T.No, x.T.Title, x.T.Category, x.T.MachineName, x.T.Resolution, x.T.AssignedTo, x.T.ClosedAt, x.Puan,
                AyniMakine = !string.IsNullOrEmpty(agentId) && x.T.AgentId == agentId,
            })
            .OrderByDescending(x => x.AyniMakine).ThenByDescending(x => x.Puan).ThenByDescending(x => x.Category == kategori)
            .Take(10));
    }

    /// <summary>Makine ayrıntısındaki "Talepler" sekmesi: list?agentId= ile aynı.</summary>
    [HttpGet("agent/{agentId}")]
    public Task<IActionResult> AjanTalepleri(string agentId) => Liste(agentId);

    /// <summary>
    /// izinli being null means no facility restriction. Otherwise only tickets with a facility in
    /// the allowed set pass, and tickets without a facility are excluded.
    /// </summary>
    private async Task<IQueryable<TalepEntity>> KapsamdakilerAsync()
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        return _db.Talepler.AsNoTracking()
            .Where(t => izinli == null || (t.FacilityId != null && izinli.Contains(t.FacilityId.Value)));
    }

    /// <summary>
    /// Resolved means status "Çözüldü" or "Kapandı" together with a non-empty Resolution.
    /// </summary>
    private static IQueryable<TalepEntity> Cozulmusler(IQueryable<TalepEntity> q) =>
        q.Where(t => (t.Status == "Çözüldü" || t.Status == "Kapandı") && t.Resolution != "");

    /// <summary>
    /// Loads every facility's id and name in a single query.
    /// </summary>
    private Task<Dictionary<int, string>> TesisAdlariAsync() =>
        _db.Facilities.AsNoTracking().ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);

    /// <summary>
    /// Returns an empty name when the ticket has no facility or the id is not in the dictionary.
    /// </summary>
    private static string TesisAdi(Dictionary<int, string> adlar, int? tesisId) =>
        tesisId.HasValue ? adlar.GetValueOrDefault(tesisId.Value, "") : "";
}
