/*
 * Serves the software license inventory: it lists licenses with usage counts, builds dashboard
 * totals, shows the machines for one license, and creates, updates and deletes license records.
 * Each endpoint first asks KapsamServisi for the caller's allowed facility IDs. A null result
 * means no restriction; otherwise license rows and machines are narrowed to those facilities. Read
 * endpoints load parsed hardware inventory through EnvanterAsync, which is cached per facility set
 * for five minutes in a static dictionary shared by all requests. Say and SonKullanim then match
 * each license's keywords against installed software names and usage dates. Write endpoints pass
 * TesisEngeliAsync, save, then record an audit entry through IslemLogServisi.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Yazılım lisans envanteri. Lisans kayıtları tesise göre filtrelenir;
/// makine/kullanım eşleşmesi aynı tesis kapsamıyla yapılır.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("licenses.view")]
public sealed class LisansController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _islemLog;

    public LisansController(MerkezKontrolDbContext db, KapsamServisi kapsam, IslemLogServisi islemLog)
    {
        _db = db;
        _kapsam = kapsam;
        _islemLog = islemLog;
    }

    /// <summary>
    /// The authenticated user's name, or an empty string when there is none; it is passed to the
    /// scope service and stamped into CreatedBy and UpdatedBy.
    /// </summary>
    private string Kullanici => User.Identity?.Name ?? "";

    /// <summary>Tüm lisansları, makine ve uyarı sayılarıyla listeler.</summary>
    [HttpGet]
    public async Task<IActionResult> Listele([FromQuery] int kullanilmamaGunu = 90)
    {
        // Bounds the unused threshold, so 0 becomes 7 and 1000 becomes 365.
        kullanilmamaGunu = Math.Clamp(kullanilmamaGunu, 7, 365);
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);

        IQueryable<YazilimLisansEntity> sorgu = _db.YazilimLisanslari.AsNoTracking();
        // A restricted caller still sees facility-less licenses alongside those of their allowed
        // facilities.
        if (izinli is not null)
            sorgu = sorgu.Where(l => l.FacilityId == null || izinli.Contains(l.FacilityId.Value));

        var lisanslar = await sorgu.OrderBy(l => l.Name).ToListAsync(HttpContext.RequestAborted);
        // All facility names are loaded without scoping, because they only label licenses that are
        // already filtered.
        var tesisAdlari = await _db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);
        // A single inventory snapshot serves every license; Say then scans it in memory once per
        // license.
        var envanter = await EnvanterAsync(izinli, HttpContext.RequestAborted);

        return Ok(lisanslar.Select(l =>
        {
            var (atanan, kullanilmayan, verisiz, ornekler) = Say(envanter, l, kullanilmamaGunu);
            // Fark goes negative when more machines match than are owned: with 10 owned and 12
            // matched, Fark is -2 and Asim is true. With OwnedCount 0, Asim stays false whatever
            // matches. SureBitiyor also covers licenses that have already expired, since any
            // expiry on or before 60 days from today's UTC date counts.
            return new
            {
                l.Id,
                l.Name,
                l.MatchKeyword,
                l.OwnedCount,
                l.FacilityId,
                TesisAdi = l.FacilityId.HasValue ? tesisAdlari.GetValueOrDefault(l.FacilityId.Value, "") : "",
                l.Supplier,
                l.PurchaseDate,
                l.ExpiryDate,
                l.Note,
                l.CreatedAt,
                l.CreatedBy,
                l.UpdatedAt,
                l.UpdatedBy,
                Kurulu = atanan,
                Kullanilmayan = kullanilmayan,
                KullanimBilinmeyen = verisiz,
                KullanilmamaGunu = kullanilmamaGunu,
                Fark = l.OwnedCount - atanan,
                Asim = l.OwnedCount > 0 && atanan > l.OwnedCount,
                SureBitiyor = l.ExpiryDate.HasValue
                                   && l.ExpiryDate.Value.Date <= DateTime.UtcNow.Date.AddDays(60),
                OrnekMakineler = ornekler,
            };
        }));
    }

    /// <summary>Panel için özet sayılar.</summary>
    [HttpGet("ozet")]
    public async Task<IActionResult> Ozet()
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        IQueryable<YazilimLisansEntity> sorgu = _db.YazilimLisanslari.AsNoTracking();
        if (izinli is not null)
            sorgu = sorgu.Where(l => l.FacilityId == null || izinli.Contains(l.FacilityId.Value));

        var lisanslar = await sorgu.ToListAsync(HttpContext.RequestAborted);
        var envanter = await EnvanterAsync(izinli, HttpContext.RequestAborted);

        var fazlaAtanmis = 0;
        var bosAdet = 0;
        var kullanilmayanKurulum = 0;
        foreach (var l in lisanslar)
        {
            // The summary always uses a fixed 90-day threshold, whatever threshold the list
            // endpoint was called with.
            var (atanan, kullanilmayan, _, _) = Say(envanter, l, 90);
            // Over-assignment and free seats exclude each other per license. Licenses with
            // OwnedCount 0 add to neither: with 5 owned and 3 matched, bosAdet grows by 2.
            if (l.OwnedCount > 0 && atanan > l.OwnedCount) fazlaAtanmis++;
            else if (l.OwnedCount > 0 && atanan < l.OwnedCount)
            {
                bosAdet += l.OwnedCount - atanan;
            }
            // Each license counts its own unused installs, so a machine that matches two licenses
            // adds to this total twice.
            kullanilmayanKurulum += kullanilmayan;
        }

        // SureBitiyor uses the same 60-day rule as Listele.
        return Ok(new
        {
            Toplam = lisanslar.Count,
            Asim = fazlaAtanmis,
            KullanilmayanLisans = bosAdet,
            AtilKurulum = kullanilmayanKurulum,
            SureBitiyor = lisanslar.Count(l => l.ExpiryDate.HasValue
                                                  && l.ExpiryDate.Value.Date <= DateTime.UtcNow.Date.AddDays(60)),
        });
    }

    /// <summary>Tek bir lisansın kurulu olduğu makineler.</summary>
    [HttpGet("{id:int}/makineler")]
    public async Task<IActionResult> Makineler(int id)
    {
        // The license is loaded before the scope check, so an unknown id gives 404 before any 403.
        // Facility-less licenses pass the scope check for every caller.
        var lisans = await _db.YazilimLisanslari.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == id, HttpContext.RequestAborted);
        if (lisans is null) return NotFound();

        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        if (izinli is not null && lisans.FacilityId is not null && !izinli.Contains(lisans.FacilityId.Value))
            return StatusCode(403, new { hata = "Bu lisans erişim kapsamınızda değil." });

        // Because the inventory is scoped, a shared license only lists machines inside the
        // caller's facilities.
        var envanter = await EnvanterAsync(izinli, HttpContext.RequestAborted);
        var kelimeler = Kelimeler(lisans);
        // This uses the same case-insensitive substring rule as Say, so the machines returned are
        // the ones Say counts as installed. A license with no usable keywords matches none.
        var eslesen = envanter.Where(m => m.Adlar.Any(ad => kelimeler.Any(k => ad.Contains(k, StringComparison.OrdinalIgnoreCase)))).ToList();

        var ajanIdler = eslesen.Select(m => m.AgentId).ToList();
        var kullanimHaritasi = eslesen.ToDictionary(
            m => m.AgentId,
            m => SonKullanim(m, kelimeler), StringComparer.OrdinalIgnoreCase);

        // Machine details are read again from Agents for the matched IDs only, sorted by machine
        // name.
        var makineler = await _db.Agents.AsNoTracking()
            .Where(a => ajanIdler.Contains(a.AgentId))
            .Select(a => new
            {
                a.AgentId,
                a.MachineName,
                a.FacilityId,
                a.LastSeen,
            })
            .OrderBy(a => a.MachineName)
            .ToListAsync(HttpContext.RequestAborted);

        var tesisAdlari = await _db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);

        // KullanilmayanGun truncates whole days since the last use, so 10.8 days becomes 10. It is
        // null when no usage entry matched the license.
        return Ok(makineler.Select(m => new
        {
            m.AgentId,
            m.MachineName,
            LastSeen = m.LastSeen,
            TesisAdi = m.FacilityId is not null ? tesisAdlari.GetValueOrDefault(m.FacilityId.Value, "") : "",
            SonKullanim = kullanimHaritasi.GetValueOrDefault(m.AgentId),
            KullanilmayanGun = kullanimHaritasi.GetValueOrDefault(m.AgentId) is { } s
                ? (int?)(DateTime.UtcNow - s).TotalDays : null,
        }));
    }

    /// <summary>Yeni lisans ekler.</summary>
    [HttpPost]
    [RequirePermission("licenses.manage")]
    public async Task<IActionResult> Ekle([FromBody] LisansIstek istek)
    {
        // The body is validated before the scope check here. Guncelle orders these two checks the
        // other way round.
        if (string.IsNullOrWhiteSpace(istek.Name))
            return BadRequest(new { hata = "Lisans adı zorunlu." });
        if (istek.OwnedCount < 0)
            return BadRequest(new { hata = "Lisans adedi negatif olamaz." });

        // A restricted caller cannot create a facility-less license and must name one of their own
        // facilities.
        var tesisEngeli = await TesisEngeliAsync(istek.FacilityId);
        if (tesisEngeli is not null) return StatusCode(403, new { hata = tesisEngeli });

        // Optional text is trimmed and null becomes an empty string. A blank MatchKeyword makes
        // Kelimeler fall back to the name.
        var kayit = new YazilimLisansEntity
        {
            Name = istek.Name.Trim(),
            MatchKeyword = istek.MatchKeyword?.Trim() ?? "",
            OwnedCount = istek.OwnedCount,
            FacilityId = istek.FacilityId,
            Supplier = istek.Supplier?.Trim() ?? "",
            PurchaseDate = istek.PurchaseDate,
            ExpiryDate = istek.ExpiryDate,
            Note = istek.Note?.Trim() ?? "",
            CreatedAt = DateTimeOffset.UtcNow,
            CreatedBy = Kullanici,
        };
        _db.YazilimLisanslari.Add(kayit);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        // The audit entry is written only after the save succeeds. The detail text lists the
        // effective keywords through the static Ozet helper, which is a separate overload from the
        // Ozet action.
        await _islemLog.YazAsync("lisans.ekle", "Yazılım", null, kayit.Name,
            $"{kayit.OwnedCount} adet, eşleşme: {Ozet(kayit)}",
            null, JsonSerializer.Serialize(new
            {
                kayit.Name,
                kayit.OwnedCount,
                kayit.MatchKeyword,
                kayit.FacilityId,
            }), "ok", null, null, HttpContext.RequestAborted);
        return Ok(new { kayit.Id });
    }

    /// <summary>Lisansı günceller.</summary>
    [HttpPut("{id:int}")]
    [RequirePermission("licenses.manage")]
    public async Task<IActionResult> Guncelle(int id, [FromBody] LisansIstek istek)
    {
        var kayit = await _db.YazilimLisanslari
            .FirstOrDefaultAsync(l => l.Id == id, HttpContext.RequestAborted);
        if (kayit is null) return NotFound();

        // Both the current facility and the requested one must be in scope, which blocks moving a
        // license out of or into a foreign facility. With ??, the second check runs only when the
        // first passes.
        var tesisEngeli = await TesisEngeliAsync(kayit.FacilityId) ?? await TesisEngeliAsync(istek.FacilityId);
        if (tesisEngeli is not null) return StatusCode(403, new { hata = tesisEngeli });

        if (string.IsNullOrWhiteSpace(istek.Name))
            return BadRequest(new { hata = "Lisans adı zorunlu." });
        if (istek.OwnedCount < 0)
            return BadRequest(new { hata = "Lisans adedi negatif olamaz." });

        // The before-state is captured before the tracked entity is changed, so the audit entry
        // can show both versions.
        var oncesi = JsonSerializer.Serialize(new
        {
            kayit.Name,
            kayit.OwnedCount,
            kayit.MatchKeyword,
            kayit.FacilityId,
            kayit.ExpiryDate,
        });

        kayit.Name = istek.Name.Trim();
        kayit.MatchKeyword = istek.MatchKeyword?.Trim() ?? "";
        kayit.OwnedCount = istek.OwnedCount;
        kayit.FacilityId = istek.FacilityId;
        kayit.Supplier = istek.Supplier?.Trim() ?? "";
        kayit.PurchaseDate = istek.PurchaseDate;
        kayit.ExpiryDate = istek.ExpiryDate;
        kayit.Note = istek.Note?.Trim() ?? "";
        kayit.UpdatedAt = DateTimeOffset.UtcNow;
        kayit.UpdatedBy = Kullanici;
        // The entity was loaded with tracking, so SaveChanges persists the property assignments
        // above.
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        await _islemLog.YazAsync("lisans.guncelle", "Yazılım", null, kayit.Name,
            null, oncesi, JsonSerializer.Serialize(new
            {
                kayit.Name,
                kayit.OwnedCount,
                kayit.MatchKeyword,
                kayit.FacilityId,
                kayit.ExpiryDate,
            }), "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>Lisansı siler.</summary>
    [HttpDelete("{id:int}")]
    [RequirePermission("licenses.manage")]
    public async Task<IActionResult> Sil(int id)
    {
        var kayit = await _db.YazilimLisanslari
            .FirstOrDefaultAsync(l => l.Id == id, HttpContext.RequestAborted);
        if (kayit is null) return NotFound();

        // Deleting needs the license's current facility to be in scope. A facility-less license
        // can only be deleted by an unrestricted caller.
        var tesisEngeli = await TesisEngeliAsync(kayit.FacilityId);
        if (tesisEngeli is not null) return StatusCode(403, new { hata = tesisEngeli });

        _db.YazilimLisanslari.Remove(kayit);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        // For a delete, only the before-state is logged and the after-state is null.
        await _islemLog.YazAsync("lisans.sil", "Yazılım", null, kayit.Name,
            null, JsonSerializer.Serialize(new
            {
                kayit.Name,
                kayit.OwnedCount,
                kayit.MatchKeyword,
                kayit.FacilityId,
            }), null, "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>
    /// Returns an error message, or null when allowed. Unrestricted callers may use any facility,
    /// including none. Restricted callers must name one of their allowed facilities.
    /// </summary>
    private async Task<string?> TesisEngeliAsync(int? tesisId)
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        if (izinli is null) return null;
        if (tesisId is null) return "Kurum geneli lisanslar yalnızca merkez tarafından yönetilir. Kendi tesisinizi seçin.";
        if (!izinli.Contains(tesisId.Value)) return "Bu tesis erişim kapsamınızda değil.";
        return null;
    }

    private static string[] Kelimeler(YazilimLisansEntity l)
    {
        // For example, MatchKeyword "Office, Word;xl" gives ["Office", "Word"]: entries are
        // trimmed and "xl" is dropped for being shorter than 3 characters. If nothing survives,
        // the license matches no machine.
        var kaynak = string.IsNullOrWhiteSpace(l.MatchKeyword) ? l.Name : l.MatchKeyword;
        return kaynak.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(k => k.Length >= 3).ToArray();
    }

    /// <summary>
    /// A readable keyword list for audit text, for example "Office, Word".
    /// </summary>
    private static string Ozet(YazilimLisansEntity l) => string.Join(", ", Kelimeler(l));

    /// <summary>
    /// Bir lisansa göre makine sayıları + örnek ad listesi. Dönüş: eşleşen makine,
    /// eşikten uzun süredir kullanılmayan, kullanım verisi olmayan, örnekler.
    /// </summary>
    private static (int atanan, int kullanilmayan, int verisiz, List<string> ornekler) Say(
        List<MakineBilgisi> envanter, YazilimLisansEntity lisans, int kullanilmamaGunu)
    {
        // With no keywords, the result is all zeros and an empty sample list, and no machine is
        // scanned.
        var kelimeler = Kelimeler(lisans);
        if (kelimeler.Length == 0) return (0, 0, 0, []);

        // A last use older than now minus the threshold counts as unused; with 90 days, a use 100
        // days ago is unused.
        var esik = DateTime.UtcNow.AddDays(-kullanilmamaGunu);
        var atanan = 0; var kullanilmayan = 0; var verisiz = 0;
        var ornekler = new List<string>();

        foreach (var m in envanter)
        {
            // Only the first matching installed name is taken, so each machine counts once per
            // license however many names match.
            var eslesen = m.Adlar.FirstOrDefault(ad => kelimeler.Any(k => ad.Contains(k, StringComparison.OrdinalIgnoreCase)));
            if (eslesen is null) continue;
            atanan++;
            // Collects at most three distinct matching software names as samples.
            if (ornekler.Count < 3 && !ornekler.Contains(eslesen)) ornekler.Add(eslesen);

            // Kullanım verisi olmayan makineler ayrı sayılır, kullanılmayan sayılmaz.
            if (m.Kullanim.Count == 0)
            {
                verisiz++;
                continue;
            }
            // If usage data exists but no entry relates to this license, the machine counts as
            // no-data. A use on or after the threshold counts in neither bucket.
            var sonKullanim = SonKullanim(m, kelimeler);
            if (sonKullanim is null) verisiz++;
            else if (sonKullanim < esik) kullanilmayan++;
        }

        return (atanan, kullanilmayan, verisiz, ornekler);
    }

    /// <summary>
    /// Returns the latest usage date among executables whose name contains a keyword or appears in
    /// the known list for these keywords, or null when none match.
    /// </summary>
    private static DateTime? SonKullanim(MakineBilgisi makine, string[] kelimeler)
    {
        DateTime? son = null;
        foreach (var (exe, tarih) in makine.Kullanim)
        {
            // Both tests ignore case. BilinenExeler is enumerated again for each usage entry.
            if (!kelimeler.Any(k => exe.Contains(k, StringComparison.OrdinalIgnoreCase))
                && !BilinenExeler(kelimeler).Contains(exe, StringComparer.OrdinalIgnoreCase)) continue;
            if (son is null || tarih > son) son = tarih;
        }
        return son;
    }

    /// <summary>
    /// Lisans kelimelerine karşılık gelen yaygın yürütülebilirler. Karşılaştırma
    /// büyük/küçük harf duyarsız yapılır.
    /// </summary>
    private static IEnumerable<string> BilinenExeler(string[] kelimeler)
    {
        // Lowercased substring tests let a keyword such as "Microsoft Office 2019" yield the
        // Office executables. Several keywords can yield the same name twice, which does not
        // affect Contains.
        foreach (var kelime in kelimeler)
        {
            var k = kelime.ToLowerInvariant();
            if (k.Contains("office") || k.Contains("word") || k.Contains("excel"))
            {
                yield return "winword.exe";
                yield return "excel.exe";
                yield return "powerpnt.exe";
                yield return "outlook.exe";
                yield return "msaccess.exe";
            }
            if (k.Contains("acrobat") || k.Contains("reader"))
            {
                yield return "acrobat.exe";
                yield return "acrord32.exe";
            }
            if (k.Contains("autocad")) yield return "acad.exe";
            if (k.Contains("photoshop")) yield return "photoshop.exe";
            if (k.Contains("netcad")) yield return "netcad.exe";
            if (k.Contains("sql server management")) yield return "ssms.exe";
            if (k.Contains("visual studio")) yield return "devenv.exe";
        }
    }

    // Aynı tesis kapsamı için envanter, tekrar tekrar okunmasın diye kısa süre önbellekte tutulur.
    private static readonly ConcurrentDictionary<string, (DateTime zaman, List<MakineBilgisi> veri)> _envanterOnbellek = new();
    private static readonly TimeSpan OnbellekSuresi = TimeSpan.FromMinutes(5);

    private async Task<List<MakineBilgisi>> EnvanterAsync(List<int>? izinli, CancellationToken ct)
    {
        // The sorted IDs make the key independent of order, so [5, 2] and [2, 5] both become
        // "2,5". Unrestricted callers share "*".
        var anahtar = izinli is null ? "*" : string.Join(",", izinli.OrderBy(i => i));
        // A fresh entry returns the same list instance to concurrent requests, and the code here
        // only reads it.
        if (_envanterOnbellek.TryGetValue(anahtar, out var onceki)
            && DateTime.UtcNow - onceki.zaman < OnbellekSuresi)
            return onceki.veri;

        // Envanter ve makine tesisleri tek JOIN'lı sorguyla okunur.
        var sorgu = _db.HardwareInventories.AsNoTracking()
            .Join(_db.Agents.AsNoTracking(), h => h.AgentId, a => a.AgentId, (h, a) => new { h.AgentId, h.InventoryJson, a.FacilityId });
        // Under restriction, agents without a facility are excluded from the inventory.
        if (izinli is not null)
            sorgu = sorgu.Where(x => x.FacilityId != null && izinli.Contains(x.FacilityId.Value));
        var kayitlar = await sorgu.ToListAsync(ct);

        var sonuc = new List<MakineBilgisi>(kayitlar.Count);
        foreach (var kayit in kayitlar)
        {
            try
            {
                // Property names match case-insensitively. Records without InstalledSoftware are
                // skipped, and any exception during parsing drops only that machine.
                var env = JsonSerializer.Deserialize<HardwareInventory>(kayit.InventoryJson, JsonAyar);
                if (env?.InstalledSoftware is null) continue;
                // Keeps the latest date per executable regardless of case: "EXCEL.EXE" on 1 March
                // and "excel.exe" on 5 March merge into one entry dated 5 March.
                var kullanim = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                foreach (var u in env.YazilimKullanimlari ?? [])
                {
                    if (string.IsNullOrWhiteSpace(u.Exe)) continue;
                    if (!kullanim.TryGetValue(u.Exe, out var oncekiTarih) || u.SonKullanim > oncekiTarih)
                        kullanim[u.Exe] = u.SonKullanim;
                }
                sonuc.Add(new MakineBilgisi
                {
                    AgentId = kayit.AgentId,
                    TesisId = kayit.FacilityId,
                    Adlar = env.InstalledSoftware.Select(s => s.Name ?? "").Where(n => n.Length > 0).ToArray(),
                    Kullanim = kullanim,
                });
            }
            catch { /* bozuk envanter atlanır */ }
        }

        // Pruning runs only when there are more than 50 keys and removes only expired entries, so
        // the count can stay above 50. Two requests that rebuild at once both write, and the later
        // write wins.
        _envanterOnbellek[anahtar] = (DateTime.UtcNow, sonuc);
        if (_envanterOnbellek.Count > 50)
        {
            foreach (var eski in _envanterOnbellek.Where(g => DateTime.UtcNow - g.Value.zaman > OnbellekSuresi).Select(g => g.Key).ToList())
                _envanterOnbellek.TryRemove(eski, out _);
        }
        return sonuc;
    }

    /// <summary>
    /// One options instance is shared by every deserialization call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonAyar = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The parsed per-machine view: non-empty installed software names and a case-insensitive map
    /// from executable to last use.
    /// </summary>
    private sealed class MakineBilgisi
    {
        public string AgentId { get; init; } = "";
        public int? TesisId { get; init; }
        public string[] Adlar { get; init; } = [];
        public Dictionary<string, DateTime> Kullanim { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Request body for both create and update. MatchKeyword is declared non-nullable, yet the
    /// handlers still treat null as empty.
    /// </summary>
    public record LisansIstek(
        string Name,
        string MatchKeyword,
        int OwnedCount,
        int? FacilityId,
        string? Supplier,
        DateTime? PurchaseDate,
        DateTime? ExpiryDate,
        string? Note);
}
