/*
 * Serves the application-blocking API. Agents pull their policy and push block events with an
 * agent secret, while signed-in staff list, create, change and delete block rules and machine
 * groups, each limited to the facilities their scope allows. Scope comes from KapsamServisi: a
 * null facility set means unlimited, and records with no facility can be changed only by unlimited
 * users. Every write follows the same order: validate input, check scope on both the requested
 * values and the stored ones, save, call DuyurAsync where it applies, and then write an audit
 * entry holding before and after summaries.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// The class-level RequirePermission("appblock.view") covers the read endpoints. Each write
/// endpoint also carries appblock.manage, and the two agent endpoints swap the user login for
/// AllowAnonymous plus RequireAgentSecret.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("appblock.view")]
public sealed class UygulamaEngelController : ControllerBase
{
    /// <summary>
    /// All four dependencies are injected per request. Helpers such as KuralDurumuAsync and
    /// PolitikaAsync receive _db explicitly rather than holding their own context.
    /// </summary>
    private readonly MerkezKontrolDbContext _db;
    private readonly UygulamaEngelServisi _servis;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _log;

    public UygulamaEngelController(MerkezKontrolDbContext db, UygulamaEngelServisi servis, KapsamServisi kapsam, IslemLogServisi log)
    {
        _db = db;
        _servis = servis;
        _kapsam = kapsam;
        _log = log;
    }

    /// <summary>
    /// Tying every query to RequestAborted means database work stops when the caller disconnects,
    /// and a cancelled save throws instead of returning a result.
    /// </summary>
    private CancellationToken Ct => HttpContext.RequestAborted;
    /// <summary>
    /// This falls back to an empty string when the identity has no name. The value is used both for
    /// scope lookups and for the CreatedBy/UpdatedBy/audit fields.
    /// </summary>
    private string Kullanici => User.Identity?.Name ?? "";

    // ---- Ajan uçları (ajan anahtarıyla; kullanıcı çerezi YOK) ----

    /// <summary>Ajan tam politikayı çeker; uygulanan durumu ve varsa hatayı bildirir.</summary>
    [AllowAnonymous]
    [RequireAgentSecret]
    [HttpGet("agent-policy")]
    public async Task<IActionResult> AgentPolicy([FromQuery] string agentId, [FromQuery] string? applied, [FromQuery] string? error)
    {
        // AgentId is the only required input; an empty value, or one over 128 characters, is
        // rejected before any state is touched.
        if (string.IsNullOrWhiteSpace(agentId) || agentId.Length > 128)
        {
            return BadRequest();
        }

        // The applied state is reported before the policy is built, so this call records what the
        // agent has in effect right now. The error text is cut to 300 characters; a 500-character
        // error is stored as its first 300.
        _servis.DurumBildir(agentId, applied, error is { Length: > 300 } ? error[..300] : error);
        var payload = await _servis.PolitikaAsync(_db, agentId, Ct);
        return Ok(payload);
    }

    /// <summary>Ajan engelleme olaylarını yollar; gelecekteki ya da 30 günden eski zamanlar şimdiye çekilir.</summary>
    [AllowAnonymous]
    [RequireAgentSecret]
    [HttpPost("agent-olay")]
    public async Task<IActionResult> AgentOlay([FromBody] UygulamaEngelOlayPaketi? paket)
    {
        // This rejects a missing body, or an AgentId that is blank or longer than 64 characters,
        // before any database access.
        if (paket is null || string.IsNullOrWhiteSpace(paket.AgentId) || paket.AgentId.Length > 64)
        {
            return BadRequest();
        }

        // Machine name and facility are copied from the agent row into each event. Events
        // therefore keep the values the agent had at the time they arrived, and unknown agents get
        // a 404.
        var ajan = await _db.Agents.AsNoTracking()
            .Where(a => a.AgentId == paket.AgentId)
            .Select(a => new { a.MachineName, a.FacilityId })
            .FirstOrDefaultAsync(Ct);
        if (ajan is null)
        {
            return NotFound();
        }

        var simdi = DateTimeOffset.UtcNow;
        // At most 100 events per packet are stored; any beyond that are silently dropped rather
        // than rejected.
        foreach (var olay in paket.Olaylar.Take(100))
        {
            // Events whose program name is blank after trimming are skipped, because the program
            // is the event's key field.
            var program = Kirp(olay.Program, 200);
            if (program.Length == 0)
            {
                continue;
            }

            // The timestamp is clamped to the last 30 days. If now is day 100, an event stamped
            // day 101 or day 60 is stored as day 100, while one stamped day 80 keeps its time.
            var zaman = olay.Zaman > simdi || olay.Zaman < simdi.AddDays(-30) ? simdi : olay.Zaman;
            // Yontem is narrowed to two values: "sonlandirildi" stays as it is, and anything else,
            // including null, becomes "engellendi".
            _db.UygulamaEngelOlaylari.Add(new UygulamaEngelOlayEntity
            {
                AgentId = paket.AgentId,
                MachineName = ajan.MachineName,
                FacilityId = ajan.FacilityId,
                Kullanici = Kirp(olay.Kullanici, 128),
                Program = program,
                Yontem = olay.Yontem == "sonlandirildi" ? "sonlandirildi" : "engellendi",
                CreatedAt = zaman,
            });
        }

        // All accepted events are written in a single SaveChanges. An empty or fully skipped
        // packet still returns 200.
        await _db.SaveChangesAsync(Ct);
        return Ok();
    }

    /// <summary>
    /// This trims a string and caps its length, treating null as empty. For example, Kirp("  abcdef
    /// ", 3) gives "abc" and Kirp(null, 3) gives "". It is used for agent input and for free-text
    /// fields on rules and groups.
    /// </summary>
    private static string Kirp(string s, int n)
    {
        s = (s ?? "").Trim();
        return s.Length <= n ? s : s[..n];
    }

    // ---- Tesisçi uçları ----

    /// <summary>Kullanıcının tesis kapsamı sınırsız mı (izinliTesisler=null)?</summary>
    [HttpGet("kapsam")]
    public async Task<IActionResult> Kapsam()
    {
        // The UI uses this flag to decide whether facility-less ("all facilities") records can be
        // offered to the user.
        return Ok(new { sinirsiz = await _kapsam.SinirsizMiAsync(Kullanici, Ct) });
    }

    [HttpGet]
    public async Task<IActionResult> Listele()
    {
        // A null izinli means unlimited scope; otherwise only rules whose facility is in the set
        // are kept.
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, Ct);
        var liste = await _db.UygulamaEngelKurallari.AsNoTracking()
            .OrderBy(k => k.Ad)
            .ToListAsync(Ct);
        if (izinli is not null)
        {
            // Filtering happens in memory after loading all rules. Rules with no facility are
            // hidden from limited users, matching the rule that only unlimited users may edit
            // them.
            liste = liste.Where(k => k.FacilityId is int f && izinli.Contains(f)).ToList();
        }

        // Facility and group names are loaded in full as id-to-name maps. Ids that no longer exist
        // are shown as "#id" further down instead of failing.
        var tesisler = await _db.Facilities.AsNoTracking().ToDictionaryAsync(f => f.Id, f => f.Name, Ct);
        var gruplar = await _db.UygulamaEngelGruplari.AsNoTracking().ToDictionaryAsync(g => g.Id, g => g.Ad, Ct);
        // This collects every agent id referenced by the visible rules, deduplicated
        // case-insensitively, so that machine names can be fetched in one query.
        var makineIdleri = liste.SelectMany(k => UygulamaEngelServisi.Makineler(k.HedefMakineler))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no referenced agents the query is skipped. Ids that match no agent keep the id
        // itself as their display name.
        var makineAdlari = makineIdleri.Count == 0
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : (await _db.Agents.AsNoTracking()
                .Where(a => makineIdleri.Contains(a.AgentId))
                .Select(a => new { a.AgentId, a.MachineName })
                .ToListAsync(Ct))
                .ToDictionary(a => a.AgentId, a => a.MachineName, StringComparer.OrdinalIgnoreCase);
        // Stored lists (newline-separated programs and packages, comma-separated group and machine
        // ids) are expanded back into arrays. Group ids are paired with names for both the target
        // and the excluded lists.
        return Ok(liste.Select(k => new
        {
            k.Id,
            k.Ad,
            k.Etkin,
            k.Tumu,
            k.FacilityId,
            tesisAdi = k.FacilityId is int f ? tesisler.GetValueOrDefault(f, $"#{f}") : "",
            programlar = UygulamaEngelKurallari.Bol(k.Programlar).ToList(),
            paketler = UygulamaEngelKurallari.Bol(k.Paketler).ToList(),
            hedefGruplar = UygulamaEngelServisi.Idler(k.HedefGruplar).ToList(),
            hedefGrupAdlari = UygulamaEngelServisi.Idler(k.HedefGruplar).Select(i => gruplar.GetValueOrDefault(i, $"#{i}")).ToList(),
            haricGruplar = UygulamaEngelServisi.Idler(k.HaricGruplar).ToList(),
            haricGrupAdlari = UygulamaEngelServisi.Idler(k.HaricGruplar).Select(i => gruplar.GetValueOrDefault(i, $"#{i}")).ToList(),
            hedefMakineler = UygulamaEngelServisi.Makineler(k.HedefMakineler)
                .Select(id => new { agentId = id, ad = makineAdlari.GetValueOrDefault(id, id) }).ToList(),
            k.Mesaj,
            k.CreatedAt,
            k.CreatedBy,
            k.UpdatedAt,
            k.UpdatedBy,
        }));
    }

    /// <summary>
    /// This reports per-machine application state for one rule, plus a count for each state.
    /// </summary>
    [HttpGet("{id:int}/durum")]
    public async Task<IActionResult> Durum(int id)
    {
        var kural = await _db.UygulamaEngelKurallari.AsNoTracking().FirstOrDefaultAsync(k => k.Id == id, Ct);
        if (kural is null)
        {
            return NotFound();
        }

        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, Ct);
        // A limited user may not see the status of a rule that has no facility or belongs to a
        // facility outside their set; this returns 403, not 404.
        if (izinli is not null && (kural.FacilityId is not int fid || !izinli.Contains(fid)))
        {
            return StatusCode(403, new { message = "Bu kural erişim kapsamınızda değil." });
        }

        // izinli is passed on so the machine list can be narrowed to the caller's scope. The
        // totals below are computed from that returned list, not from all targets.
        var makineler = await _servis.KuralDurumuAsync(_db, kural, izinli, Ct);
        return Ok(new
        {
            toplam = makineler.Count,
            ozet = makineler.GroupBy(m => m.Durum).ToDictionary(g => g.Key, g => g.Count()),
            makineler,
        });
    }

    [HttpGet("olaylar")]
    public async Task<IActionResult> Olaylar([FromQuery] int gun = 7, [FromQuery] string? ara = null, [FromQuery] int sayfa = 1, [FromQuery] int boyut = 50)
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, Ct);
        // The look-back window is clamped to 1–90 days: gun=0 becomes 1 and gun=365 becomes 90.
        var baslangic = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(gun, 1, 90));
        var sorgu = _db.UygulamaEngelOlaylari.AsNoTracking().Where(o => o.CreatedAt >= baslangic);
        if (izinli is not null)
        {
            // Limited users see only events stamped with a facility in their set; events with a
            // null FacilityId are excluded for them.
            sorgu = sorgu.Where(o => o.FacilityId != null && izinli.Contains(o.FacilityId.Value));
        }
        if (!string.IsNullOrWhiteSpace(ara))
        {
            // The search text matches either the program name or the machine name.
            sorgu = sorgu.Where(o => o.Program.Contains(ara) || o.MachineName.Contains(ara));
        }
        // The total is counted on the filtered query before paging, so it reflects every match and
        // not just the current page.
        var toplam = await sorgu.CountAsync(Ct);
        // Newest events come first. The page number is raised to at least 1, and the offset is
        // (page−1)×size: page 3 with size 50 skips 100 rows and takes 50.
        var liste = await sorgu.OrderByDescending(o => o.CreatedAt)
            .Skip((Math.Max(sayfa, 1) - 1) * boyut).Take(boyut)
            .Select(o => new { o.Id, o.AgentId, o.MachineName, o.Kullanici, o.Program, o.Yontem, o.CreatedAt })
            .ToListAsync(Ct);
        return Ok(new SayfaliSonuc<object>(toplam, sayfa, boyut, liste.Cast<object>().ToList()));
    }

    // ---- Makine grupları ----

    [HttpGet("gruplar")]
    public async Task<IActionResult> Gruplar()
    {
        // Groups are filtered like rules: limited users see only groups with a facility in their
        // set.
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, Ct);
        var liste = await _db.UygulamaEngelGruplari.AsNoTracking().OrderBy(g => g.Ad).ToListAsync(Ct);
        if (izinli is not null)
        {
            liste = liste.Where(g => g.FacilityId != null && izinli.Contains(g.FacilityId.Value)).ToList();
        }

        var grupIdleri = liste.Select(g => g.Id).ToList();
        // Members are joined to agents, so membership rows whose agent no longer exists are
        // dropped from the result.
        var uyeSorgu = from m in _db.UygulamaEngelGrupUyeleri.AsNoTracking()
                       join a in _db.Agents.AsNoTracking() on m.AgentId equals a.AgentId
                       where grupIdleri.Contains(m.GrupId)
                       select new { m.GrupId, a.AgentId, a.MachineName, a.IpAddress, a.FacilityId };
        if (izinli is not null)
        {
            // For limited users, members sitting in other facilities are also hidden. The uye
            // count below therefore counts only visible members.
            uyeSorgu = uyeSorgu.Where(x => x.FacilityId != null && izinli.Contains(x.FacilityId.Value));
        }

        var uyeler = await uyeSorgu.ToListAsync(Ct);
        var tesisler = await _db.Facilities.AsNoTracking().ToDictionaryAsync(f => f.Id, f => f.Name, Ct);
        // Each group's members are picked out of one combined list loaded up front, rather than
        // with a query per group.
        return Ok(liste.Select(g => new
        {
            g.Id,
            g.Ad,
            g.Aciklama,
            g.FacilityId,
            tesisAdi = g.FacilityId is int f ? tesisler.GetValueOrDefault(f, $"#{f}") : "",
            uye = uyeler.Count(u => u.GrupId == g.Id),
            uyeler = uyeler.Where(u => u.GrupId == g.Id).OrderBy(u => u.MachineName, StringComparer.OrdinalIgnoreCase)
                .Select(u => new { u.AgentId, Ad = u.MachineName, Ip = u.IpAddress }).ToList(),
            g.CreatedAt,
            g.CreatedBy,
            g.UpdatedAt,
            g.UpdatedBy,
        }));
    }

    /// <summary>Yeni grup; body'de tesis yoksa ve kullanıcının kapsamı daralıysa 403.</summary>
    [HttpPost("gruplar")]
    [RequirePermission("appblock.manage")]
    public Task<IActionResult> GrupEkle([FromBody] GrupIstek istek)
        => GrupKaydetAsync(null, istek);

    /// <summary>
    /// Create and update share GrupKaydetAsync. A null id means create.
    /// </summary>
    [HttpPut("gruplar/{id:int}")]
    [RequirePermission("appblock.manage")]
    public Task<IActionResult> GrupGuncelle(int id, [FromBody] GrupIstek istek)
        => GrupKaydetAsync(id, istek);

    /// <summary>
    /// Validation runs in this order: name present and at most 128 characters, facility exists,
    /// target facility in scope, name unique within that facility, then (on update) the existing
    /// group is in scope and, when the facility changes, every member belongs to the new one.
    /// </summary>
    private async Task<IActionResult> GrupKaydetAsync(int? id, GrupIstek istek)
    {
        var ad = (istek.Ad ?? "").Trim();
        if (ad.Length == 0)
        {
            return BadRequest(new { message = "Grup adı yazılmalı." });
        }

        if (ad.Length > 128)
        {
            return BadRequest(new { message = "Grup adı en fazla 128 karakter olabilir." });
        }

        // An unknown facility id gives 404. A null facility is allowed here and means a
        // cross-facility group, which the next check limits to unlimited users.
        if (istek.FacilityId is int fid && !await _db.Facilities.AsNoTracking().AnyAsync(f => f.Id == fid, Ct))
        {
            return NotFound(new { message = "Tesis bulunamadı." });
        }

        var hedefHata = await TesisEngeliAsync(istek.FacilityId, "Tesisler arası grubu");
        if (hedefHata is not null)
        {
            return StatusCode(403, new { message = hedefHata });
        }

        // Aynı tesisin içinde aynı ad iki kez olmasın.
        if (await _db.UygulamaEngelGruplari.AsNoTracking().AnyAsync(g => g.Ad == ad && g.FacilityId == istek.FacilityId && g.Id != (id ?? 0), Ct))
        {
            return BadRequest(new { message = "Bu adda bir grup zaten var." });
        }

        UygulamaEngelGrupEntity? grup;
        string once;
        if (id is int gid)
        {
            grup = await _db.UygulamaEngelGruplari.FirstOrDefaultAsync(g => g.Id == gid, Ct);
            if (grup is null)
            {
                return NotFound();
            }

            // Grubun mevcut tesisi de kullanıcının kapsamında olmalı.
            var mevcutHata = await TesisEngeliAsync(grup.FacilityId, "Tesisler arası grubu");
            if (mevcutHata is not null)
            {
                return StatusCode(403, new { message = mevcutHata });
            }

            // The before-summary is captured ahead of the assignments below overwriting the
            // entity.
            once = $"{grup.Ad}; tesis: {(grup.FacilityId?.ToString() ?? "tümü")}";
            // Moving a group to a different facility is blocked while any member agent sits in
            // another facility. Moving it to no facility (null) skips this check.
            if (istek.FacilityId is int yeniTesis && grup.FacilityId != yeniTesis)
            {
                // Tesis değişince gruptaki tüm bilgisayarlar yeni tesise ait olmalı; değilse önce üyeler çıkarılsın.
                var oburTesiste = await (from m in _db.UygulamaEngelGrupUyeleri
                                         join a in _db.Agents on m.AgentId equals a.AgentId
                                         where m.GrupId == gid && a.FacilityId != yeniTesis
                                         select m.Id).CountAsync(Ct);
                if (oburTesiste > 0)
                {
                    return BadRequest(new { message = $"Grupta seçilen tesise ait olmayan {oburTesiste} bilgisayar var; önce onları gruptan çıkarın." });
                }
            }
        }
        else
        {
            // The new entity is added to the context before the shared assignments, so one
            // SaveChanges inserts it.
            grup = new UygulamaEngelGrupEntity { CreatedAt = DateTimeOffset.UtcNow, CreatedBy = Kullanici };
            _db.UygulamaEngelGruplari.Add(grup);
            once = "(yok)";
        }

        grup.Ad = ad;
        grup.Aciklama = Kirp(istek.Aciklama, 512);
        // FacilityId is always overwritten with the request value, so an update that omits it
        // turns the group into a cross-facility one, subject to the scope checks above.
        grup.FacilityId = istek.FacilityId;
        grup.UpdatedAt = DateTimeOffset.UtcNow;
        grup.UpdatedBy = Kullanici;
        await _db.SaveChangesAsync(Ct);
        await _log.YazAsync(id is null ? "uygulamaengel.grup-ekle" : "uygulamaengel.grup-guncelle", "Kural", null, grup.Ad,
            id is null ? "Uygulama engelleme grubu eklendi" : "Uygulama engelleme grubu güncellendi",
            once, $"{grup.Ad}; tesis: {(grup.FacilityId?.ToString() ?? "tümü")}", "ok", null, null, Ct);
        // DuyurAsync runs only on update. A freshly created group has no members and is not yet
        // referenced by any rule.
        if (id is not null)
        {
            await _servis.DuyurAsync(Ct);
        }
        return Ok(new { id = grup.Id });
    }

    /// <summary>Grubu siler; grubu hedef ya da hariç olarak kullanan kurallardan grup çıkarılır.</summary>
    [HttpDelete("gruplar/{id:int}")]
    [RequirePermission("appblock.manage")]
    public async Task<IActionResult> GrupSil(int id)
    {
        var grup = await _db.UygulamaEngelGruplari.FirstOrDefaultAsync(g => g.Id == id, Ct);
        if (grup is null)
        {
            return NotFound();
        }

        // Deleting requires the group's facility to be in scope; a facility-less group can be
        // deleted only by an unlimited user.
        var sahiplikHata = await TesisEngeliAsync(grup.FacilityId, "Tesisler arası grubu");
        if (sahiplikHata is not null)
        {
            return StatusCode(403, new { message = sahiplikHata });
        }

        var etkilenen = new List<string>();
        // Every rule is loaded and tracked so the group id can be removed from its target and
        // excluded lists. Those changes are saved together with the deletion below.
        foreach (var kural in await _db.UygulamaEngelKurallari.ToListAsync(Ct))
        {
            var hedefGruplar = UygulamaEngelServisi.Idler(kural.HedefGruplar);
            var haricGruplar = UygulamaEngelServisi.Idler(kural.HaricGruplar);
            // The non-short-circuit | makes sure both lists lose the id. For a rule with targets
            // "3,5" and exclusions "5", deleting group 5 leaves targets "3" and exclusions "".
            if (!(hedefGruplar.Remove(id) | haricGruplar.Remove(id)))
            {
                continue;
            }

            kural.HedefGruplar = string.Join(",", hedefGruplar);
            kural.HaricGruplar = string.Join(",", haricGruplar);
            kural.UpdatedAt = DateTimeOffset.UtcNow;
            kural.UpdatedBy = Kullanici;
            etkilenen.Add(kural.Ad);
        }

        // The member count is read before the rows are removed, for the audit text.
        var uyeSayisi = await _db.UygulamaEngelGrupUyeleri.CountAsync(m => m.GrupId == id, Ct);
        // Membership rows are removed together with the group in the same SaveChanges.
        _db.UygulamaEngelGrupUyeleri.RemoveRange(_db.UygulamaEngelGrupUyeleri.Where(m => m.GrupId == id));
        _db.UygulamaEngelGruplari.Remove(grup);
        await _db.SaveChangesAsync(Ct);
        await _servis.DuyurAsync(Ct);
        await _log.YazAsync("uygulamaengel.grup-sil", "Kural", null, grup.Ad,
            "Uygulama engelleme grubu silindi",
            $"{grup.Ad}; {uyeSayisi} bilgisayar; kurallar: {(etkilenen.Count > 0 ? string.Join(", ", etkilenen) : "-")}",
            "(yok)", "ok", null, null, Ct);
        return Ok(new { etkilenenKurallar = etkilenen });
    }

    /// <summary>Üyeleri tam kümeyle değiştirir (PUT = istenen liste); tesisi olmayan grup herkesi, tesisli grup yalnız o tesisin bilgisayarlarını kabul eder.</summary>
    [HttpPut("gruplar/{id:int}/uyeler")]
    [RequirePermission("appblock.manage")]
    public async Task<IActionResult> GrupUyeleri(int id, [FromBody] List<string> agentIds)
    {
        // The group is read without tracking because only its facility and name are needed; the
        // membership rows are changed on their own.
        var grup = await _db.UygulamaEngelGruplari.AsNoTracking().FirstOrDefaultAsync(g => g.Id == id, Ct);
        if (grup is null)
        {
            return NotFound();
        }

        var sahiplikHata = await TesisEngeliAsync(grup.FacilityId, "Tesisler arası grubu");
        if (sahiplikHata is not null)
        {
            return StatusCode(403, new { message = sahiplikHata });
        }

        // The requested list is trimmed, stripped of blanks and deduplicated case-insensitively. A
        // null body counts as empty, which removes every in-scope member.
        var istenen = (agentIds ?? []).Select(a => (a ?? "").Trim()).Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The 5000 limit applies to the deduplicated request, not to the final group size, which
        // can also include untouched out-of-scope members.
        if (istenen.Count > 5000)
        {
            return BadRequest(new { message = "Bir grupta en fazla 5000 bilgisayar olabilir." });
        }

        var bulunanAjanlar = istenen.Count == 0
            ? []
            : await _db.Agents.AsNoTracking().Where(a => istenen.Contains(a.AgentId)).Select(a => new { a.AgentId, a.FacilityId }).ToListAsync(Ct);
        // If any requested id matches no agent, the counts differ and nothing is changed.
        if (bulunanAjanlar.Count != istenen.Count)
        {
            return NotFound(new { message = "Seçilen bilgisayarlardan biri bulunamadı." });
        }

        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, Ct);
        // Every requested agent must be in a facility within the caller's scope; an agent with no
        // facility fails this for limited users.
        if (izinli is not null && bulunanAjanlar.Any(a => a.FacilityId is not int f || !izinli.Contains(f)))
        {
            return StatusCode(403, new { message = "Seçilen bilgisayarlardan biri erişim kapsamınızda değil." });
        }

        // A facility-bound group accepts only agents of that facility. A facility-less group
        // accepts any agent.
        if (grup.FacilityId is int gt && bulunanAjanlar.Any(a => a.FacilityId != gt))
        {
            return BadRequest(new { message = "Bu grup bir tesise bağlı; yalnızca o tesisin bilgisayarları eklenebilir." });
        }

        var mevcut = await _db.UygulamaEngelGrupUyeleri.Where(m => m.GrupId == id).ToListAsync(Ct);
        // Kapsam dışındaki tesislerde kalan mevcut üyelere dokunulmaz.
        if (izinli is not null)
        {
            var mevcutAjanlar = await _db.Agents.AsNoTracking()
                .Where(a => mevcut.Select(m => m.AgentId).Contains(a.AgentId))
                .Select(a => new { a.AgentId, a.FacilityId })
                .ToDictionaryAsync(a => a.AgentId, a => a.FacilityId, StringComparer.OrdinalIgnoreCase, Ct);
            // For limited users, existing members outside their scope are dropped from mevcut.
            // This means they are neither removed nor counted, and the PUT only replaces the
            // in-scope part of the membership.
            mevcut = mevcut.Where(m => mevcutAjanlar.GetValueOrDefault(m.AgentId) is int f && izinli.Contains(f)).ToList();
        }

        // The diff is case-insensitive. With current {A, B} and requested {b, C}, A is removed, C
        // is added and B is kept.
        var cikarilan = mevcut.Where(m => !istenen.Contains(m.AgentId, StringComparer.OrdinalIgnoreCase)).ToList();
        var eklenen = istenen.Where(a => !mevcut.Any(m => m.AgentId.Equals(a, StringComparison.OrdinalIgnoreCase))).ToList();
        _db.UygulamaEngelGrupUyeleri.RemoveRange(cikarilan);
        foreach (var a in eklenen)
        {
            _db.UygulamaEngelGrupUyeleri.Add(new UygulamaEngelGrupUyeEntity { GrupId = id, AgentId = a });
        }

        await _db.SaveChangesAsync(Ct);
        // DuyurAsync is called even when nothing changed. The audit entry is written only when
        // something was actually added or removed.
        await _servis.DuyurAsync(Ct);
        if (eklenen.Count > 0 || cikarilan.Count > 0)
        {
            await _log.YazAsync("uygulamaengel.grup-uyeleri", "Kural", null, grup.Ad,
                "Uygulama engelleme grubunun bilgisayarları değişti",
                $"{mevcut.Count} bilgisayar", $"+{eklenen.Count} eklendi, -{cikarilan.Count} çıkarıldı", "ok", null, null, Ct);
        }
        return Ok(new { eklenen = eklenen.Count, cikarilan = cikarilan.Count });
    }

    // ---- Kurallar ----

    [HttpPost]
    [RequirePermission("appblock.manage")]
    public Task<IActionResult> Ekle([FromBody] KuralIstek istek)
        => KaydetAsync(null, istek);

    /// <summary>
    /// Create and update share KaydetAsync. A null id means create.
    /// </summary>
    [HttpPut("{id:int}")]
    [RequirePermission("appblock.manage")]
    public Task<IActionResult> Guncelle(int id, [FromBody] KuralIstek istek)
        => KaydetAsync(id, istek);

    /// <summary>
    /// Input is validated and normalized first. Then group existence and scope are checked, the
    /// requested facility and machines are scope-checked, and on update the stored facility and
    /// machines are scope-checked as well. Only after all of that is the entity written, announced
    /// with DuyurAsync and audited.
    /// </summary>
    private async Task<IActionResult> KaydetAsync(int? id, KuralIstek istek)
    {
        var ad = (istek.Ad ?? "").Trim();
        if (ad.Length == 0)
        {
            return BadRequest(new { message = "Kural adı yazılmalı." });
        }

        if (ad.Length > 128)
        {
            return BadRequest(new { message = "Kural adı en fazla 128 karakter olabilir." });
        }

        var programlar = new List<string>();
        // Each program entry must pass RedSebebi; the first rejected entry returns its reason as a
        // 400, and nothing is saved.
        foreach (var ham in UygulamaEngelKurallari.Bol(istek.Programlar))
        {
            var neden = UygulamaEngelKurallari.RedSebebi(ham);
            if (neden is not null)
            {
                return BadRequest(new { message = neden });
            }

            // Deduplication works on the normalized form, so two inputs that normalize to the same
            // text keep one entry.
            var norm = UygulamaEngelKurallari.Normalize(ham);
            if (!programlar.Contains(norm))
            {
                programlar.Add(norm);
            }
        }

        var paketler = new List<string>();
        // Store packages follow the same rule with their own rejection and normalization
        // functions.
        foreach (var ham in UygulamaEngelKurallari.Bol(istek.Paketler))
        {
            var neden = UygulamaEngelKurallari.PaketRedSebebi(ham);
            if (neden is not null)
            {
                return BadRequest(new { message = neden });
            }

            var norm = UygulamaEngelKurallari.PaketNormalize(ham);
            if (!paketler.Contains(norm))
            {
                paketler.Add(norm);
            }
        }

        // A rule must block at least one program or package. The 200 limits are checked after
        // deduplication.
        if (programlar.Count == 0 && paketler.Count == 0)
        {
            return BadRequest(new { message = "En az bir program (örn. winword.exe) ya da Store uygulaması yazılmalı." });
        }

        if (programlar.Count > 200 || paketler.Count > 200)
        {
            return BadRequest(new { message = "Bir kuralda en fazla 200 program ve 200 Store uygulaması olabilir." });
        }

        var makineler = (istek.HedefMakineler ?? [])
            .Select(m => (m ?? "").Trim())
            .Where(m => m.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Non-positive group ids are dropped. Excluded groups do not count as a target in the
        // check below.
        var gruplar = (istek.HedefGruplar ?? []).Where(g => g > 0).Distinct().ToList();
        var haricGruplar = (istek.HaricGruplar ?? []).Where(g => g > 0).Distinct().ToList();
        // Without Tumu, at least one target group or machine is required.
        if (!istek.Tumu && gruplar.Count == 0 && makineler.Count == 0)
        {
            return BadRequest(new { message = "Hedef seçilmedi: tüm bilgisayarlar, bir grup ya da bilgisayar seçin." });
        }

        if (istek.FacilityId is int fid && !await _db.Facilities.AsNoTracking().AnyAsync(f => f.Id == fid, Ct))
        {
            return NotFound(new { message = "Tesis bulunamadı." });
        }

        // Target and excluded groups are checked together. A count mismatch after Distinct means
        // at least one id does not exist.
        var tumGruplar = gruplar.Concat(haricGruplar).Distinct().ToList();
        if (tumGruplar.Count > 0)
        {
            var gruplarBilgi = await _db.UygulamaEngelGruplari.AsNoTracking().Where(g => tumGruplar.Contains(g.Id)).Select(g => new { g.Id, g.FacilityId }).ToListAsync(Ct);
            if (gruplarBilgi.Count != tumGruplar.Count)
            {
                return NotFound(new { message = "Seçilen gruplardan biri bulunamadı." });
            }

            var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, Ct);
            // Limited users may reference only groups whose facility is in their set;
            // facility-less groups fail this check for them.
            if (izinli is not null && gruplarBilgi.Any(g => g.FacilityId is not int f || !izinli.Contains(f)))
            {
                return StatusCode(403, new { message = "Seçilen gruplardan biri erişim kapsamınızda değil." });
            }

            // For a facility-bound rule, any group bound to a different facility is refused.
            // Facility-less groups pass this check.
            if (istek.FacilityId is int kt && gruplarBilgi.Any(g => g.FacilityId is int gf && gf != kt))
            {
                return BadRequest(new { message = "Seçilen gruplardan biri başka bir tesise ait; bu kuralda etkisiz kalırdı." });
            }
        }

        // This checks the requested facility and target machines against scope.
        var hataNeden = await YazmaEngeliAsync(istek.FacilityId, makineler);
        if (hataNeden is not null)
        {
            return StatusCode(403, new { message = hataNeden });
        }

        string once;
        UygulamaEngelKuralEntity kural;
        if (id is int kid)
        {
            var mevcut = await _db.UygulamaEngelKurallari.FirstOrDefaultAsync(k => k.Id == kid, Ct);
            if (mevcut is null)
            {
                return NotFound();
            }

            // On update the stored facility and machines must also be in scope, so a limited user
            // cannot edit a rule that reaches outside their facilities.
            hataNeden = await YazmaEngeliAsync(mevcut.FacilityId, UygulamaEngelServisi.Makineler(mevcut.HedefMakineler).ToList());
            if (hataNeden is not null)
            {
                return StatusCode(403, new { message = hataNeden });
            }

            // The before-summary is taken ahead of the assignments overwriting the tracked entity.
            once = Ozetle(mevcut);
            kural = mevcut;
        }
        else
        {
            once = "(yok)";
            kural = new UygulamaEngelKuralEntity { CreatedAt = DateTimeOffset.UtcNow, CreatedBy = Kullanici };
            _db.UygulamaEngelKurallari.Add(kural);
        }

        kural.Ad = ad;
        kural.Etkin = istek.Etkin;
        // Programs and packages are stored newline-separated, while group and machine ids are
        // stored comma-separated. These are the formats that Bol, Idler and Makineler parse back.
        kural.Programlar = string.Join("\n", programlar);
        kural.Paketler = string.Join("\n", paketler);
        kural.Tumu = istek.Tumu;
        kural.FacilityId = istek.FacilityId;
        kural.HedefGruplar = string.Join(",", gruplar);
        kural.HedefMakineler = string.Join(",", makineler);
        kural.HaricGruplar = string.Join(",", haricGruplar);
        // The message shown with the block is trimmed and capped at 300 characters.
        kural.Mesaj = Kirp(istek.Mesaj, 300);
        kural.UpdatedAt = DateTimeOffset.UtcNow;
        kural.UpdatedBy = Kullanici;
        await _db.SaveChangesAsync(Ct);
        await _servis.DuyurAsync(Ct);
        await _log.YazAsync(id is null ? "uygulamaengel.ekle" : "uygulamaengel.guncelle", "Kural", null, kural.Ad,
            id is null ? "Uygulama engelleme kuralı eklendi" : "Uygulama engelleme kuralı güncellendi",
            once, Ozetle(kural), "ok", null, null, Ct);
        return Ok(new { id = kural.Id });
    }

    [HttpPost("{id:int}/toggle")]
    [RequirePermission("appblock.manage")]
    public async Task<IActionResult> AcKapat(int id)
    {
        var kural = await _db.UygulamaEngelKurallari.FirstOrDefaultAsync(k => k.Id == id, Ct);
        if (kural is null)
        {
            return NotFound();
        }

        // Toggling needs the same scope as editing: the rule's facility and all of its target
        // machines.
        var hata = await YazmaEngeliAsync(kural.FacilityId, UygulamaEngelServisi.Makineler(kural.HedefMakineler).ToList());
        if (hata is not null)
        {
            return StatusCode(403, new { message = hata });
        }

        // The flag is flipped, not set. Two quick calls return the rule to its first state, and
        // the audit values follow the new state.
        kural.Etkin = !kural.Etkin;
        kural.UpdatedAt = DateTimeOffset.UtcNow;
        kural.UpdatedBy = Kullanici;
        await _db.SaveChangesAsync(Ct);
        await _servis.DuyurAsync(Ct);
        await _log.YazAsync("uygulamaengel.ackapat", "Kural", null, kural.Ad,
            kural.Etkin ? "Uygulama engelleme kuralı açıldı" : "Uygulama engelleme kuralı kapatıldı",
            kural.Etkin ? "kapalı" : "açık", kural.Etkin ? "açık" : "kapalı", "ok", null, null, Ct);
        return Ok(new { etkin = kural.Etkin });
    }

    [HttpDelete("{id:int}")]
    [RequirePermission("appblock.manage")]
    public async Task<IActionResult> Sil(int id)
    {
        var kural = await _db.UygulamaEngelKurallari.FirstOrDefaultAsync(k => k.Id == id, Ct);
        if (kural is null)
        {
            return NotFound();
        }

        // Deleting needs the same scope check as editing.
        var hata = await YazmaEngeliAsync(kural.FacilityId, UygulamaEngelServisi.Makineler(kural.HedefMakineler).ToList());
        if (hata is not null)
        {
            return StatusCode(403, new { message = hata });
        }

        // After Remove the entity stays in memory, so its name and summary are still available for
        // the audit entry.
        _db.UygulamaEngelKurallari.Remove(kural);
        await _db.SaveChangesAsync(Ct);
        await _servis.DuyurAsync(Ct);
        await _log.YazAsync("uygulamaengel.sil", "Kural", null, kural.Ad,
            "Uygulama engelleme kuralı silindi", Ozetle(kural), "(yok)", "ok", null, null, Ct);
        return Ok();
    }

    // Kapsamı sınırlı kullanıcı yalnızca kendi tesislerindeki kayıtları değiştirebilir; tesissiz kayıt yalnızca sınırsız kullanıcıya (izinliTesisler=null) açık.
    private async Task<string?> TesisEngeliAsync(int? facilityId, string neyi)
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, Ct);
        if (izinli is null)
        {
            return null;
        }

        if (facilityId is not int fid)
        {
            return $"{neyi} yalnızca merkez yöneticisi düzenleyebilir; bir tesis seçin.";
        }

        return izinli.Contains(fid) ? null : "Bu tesis erişim kapsamınızda değil.";
    }

    /// <summary>Kural ekleme/güncelleme: kuralın tesisi de hedef makineler de kullanıcının kapsamı içinde olmalı.</summary>
    private async Task<string?> YazmaEngeliAsync(int? facilityId, List<string> makineler)
    {
        var tesisHata = await TesisEngeliAsync(facilityId, "Tüm tesisleri kapsayan kuralı");
        if (tesisHata is not null)
        {
            return tesisHata;
        }

        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, Ct);
        if (izinli is null || makineler.Count == 0)
        {
            return null;
        }

        var makineTesisleri = await _db.Agents.AsNoTracking()
            .Where(a => makineler.Contains(a.AgentId))
            .Select(a => a.FacilityId)
            .ToListAsync(Ct);
        // A machine id with no agent row shortens the result list, so unknown machines are refused
        // the same way as out-of-scope ones.
        if (makineTesisleri.Count != makineler.Count || makineTesisleri.Any(f => f is null || !izinli.Contains(f.Value)))
        {
            return "Seçilen bilgisayarlardan biri erişim kapsamınızda değil.";
        }

        return null;
    }

    /// <summary>
    /// Builds the one-line audit summary. Example: "açık; programlar: a.exe; store: -; hedef:
    /// gruplar: 3, bilgisayar: 2; hariç: -; tesis: 7". When Tumu is set, the group and machine part
    /// is replaced by "tüm bilgisayarlar".
    /// </summary>
    private static string Ozetle(UygulamaEngelKuralEntity k)
    {
        var hedef = k.Tumu ? "tüm bilgisayarlar" : $"gruplar: {(k.HedefGruplar.Length > 0 ? k.HedefGruplar : "-")}, " +
            $"bilgisayar: {UygulamaEngelServisi.Makineler(k.HedefMakineler).Count}";
        var paketler = UygulamaEngelKurallari.Bol(k.Paketler).ToList();
        return $"{(k.Etkin ? "açık" : "kapalı")}; programlar: {string.Join(", ", UygulamaEngelKurallari.Bol(k.Programlar))}; " +
            $"store: {(paketler.Count > 0 ? string.Join(", ", paketler) : "-")}; " +
            $"hedef: {hedef}; hariç: {(k.HaricGruplar.Length > 0 ? k.HaricGruplar : "-")}; " +
            $"tesis: {(k.FacilityId?.ToString() ?? "tümü")}";
    }

    /// <summary>Makine grubu ekleme/güncelleme isteği.</summary>
    public sealed class GrupIstek
    {
        /// <summary>
        /// Ad is required; Aciklama is trimmed and cut to 512 characters on save. A null FacilityId
        /// makes the group cross-facility, which only unlimited users may save.
        /// </summary>
        public string Ad { get; set; } = "";
        public string Aciklama { get; set; } = "";
        public int? FacilityId { get; set; }
    }

    /// <summary>
    /// This is the body for rule create and update. Programlar and Paketler are raw text split by
    /// Bol, while the target and excluded lists are deduplicated on save.
    /// </summary>
    public sealed class KuralIstek
    {
        public string Ad { get; set; } = "";
        /// <summary>
        /// The true default means a body that omits Etkin saves an enabled rule.
        /// </summary>
        public bool Etkin { get; set; } = true;
        public string Programlar { get; set; } = "";
        public string Paketler { get; set; } = "";
        public bool Tumu { get; set; }
        /// <summary>
        /// A null FacilityId makes the rule apply across facilities, which only unlimited users may
        /// save.
        /// </summary>
        public int? FacilityId { get; set; }
        public List<int> HedefGruplar { get; set; } = [];
        public List<string> HedefMakineler { get; set; } = [];
        public List<int> HaricGruplar { get; set; } = [];
        public string Mesaj { get; set; } = "";
    }
}
