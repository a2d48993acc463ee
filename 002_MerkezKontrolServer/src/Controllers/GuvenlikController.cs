/*
 * Serves read-only security views over agents: update status, disk health taken from stored
 * hardware inventory JSON, and BitLocker recovery keys with a per-agent summary. Each action first
 * asks the scope service for the user's allowed facility ids. When that result is not null, agents
 * are restricted to those facilities, and agents with no facility are excluded. Results are built
 * in memory by matching the agent list with per-agent rows and a facility id-to-name dictionary.
 * Only the key-viewing action writes an audit entry and a warning log.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Controllers;

// MK-MODUL-10 Adim 3: guvenlik ek modulu API'sinin sunucu tarafi.
// Guncelleme yonetimi + disk sagligi + BitLocker kurtarma anahtarlari.

[ApiController]
[Route("api/[controller]")]
[Authorize]
public sealed class GuvenlikController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _islemLog;
    private readonly ILogger<GuvenlikController> _log;

    public GuvenlikController(MerkezKontrolDbContext db, KapsamServisi kapsam,
        IslemLogServisi islemLog, ILogger<GuvenlikController> log)
    {
        _db = db; _kapsam = kapsam; _islemLog = islemLog; _log = log;
    }

    /// <summary>
    /// Name of the authenticated user, or an empty string when the identity has no name; it feeds
    /// the scope lookup and the warning log.
    /// </summary>
    private string Kullanici => User.Identity?.Name ?? "";

    // -- Guncelleme yonetimi — durum gorunumu ---------------------------
    // Ajanlarin guncelleme durumunu rol/tesis kapsamina gore sunar.
    [HttpGet("guncelleme-durumlari")]
    [RequirePermission("agents.view")]
    public async Task<IActionResult> GuncellemeDurumlari()
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        var ajanlar = _db.Agents.AsNoTracking().AsQueryable();
        // A null scope leaves the query unfiltered; otherwise an agent passes only with a non-null
        // FacilityId that is in the allowed set.
        if (izinli is not null)
            ajanlar = ajanlar.Where(a => a.FacilityId != null
                                         && izinli.Contains(a.FacilityId.Value));

        // The agent list is materialized first so its ids can drive the status query; EF Core
        // turns Contains over the in-memory id list into a set filter.
        var liste = await ajanlar
            .Select(a => new { a.AgentId, a.MachineName, a.FacilityId, a.LastSeen, a.Status })
            .ToListAsync(HttpContext.RequestAborted);
        var ajanIdler = liste.Select(a => a.AgentId).ToList();

        // Keyed by AgentId, so ToDictionaryAsync throws if two status rows share an agent id; each
        // agent must have at most one row.
        var durumlar = await _db.GuncellemeDurumlari
            .AsNoTracking()
            .Where(g => ajanIdler.Contains(g.AgentId))
            .ToDictionaryAsync(g => g.AgentId, HttpContext.RequestAborted);

        // All facilities are loaded, not only those in scope; a facility id with no match yields
        // an empty name.
        var tesisAdlari = await _db.Facilities
            .AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name,
                HttpContext.RequestAborted);

        // Sorted descending by critical count, then by pending count, with null treated as -1.
        // Critical counts 3, 0 and null come out as 3, 0, null, so unscanned agents follow agents
        // that report zero. Cevrimici is true for any status other than 0.
        var sonuc = liste.Select(a =>
        {
            // An agent never scanned has no row, so g stays null. Its scan fields then come out
            // null, and its action fields fall back to empty strings, zero or false.
            durumlar.TryGetValue(a.AgentId, out var g);
            return new
            {
                a.AgentId,
                a.MachineName,
                a.LastSeen,
                Cevrimici = a.Status != 0,
                TesisAdi = a.FacilityId is null
                    ? "" : tesisAdlari.GetValueOrDefault(a.FacilityId.Value, ""),

                // ---- Tarama bilgileri -------------------------------
                Tarandi = g?.ScannedAt,
                Bekleyen = g?.PendingCount,
                Kritik = g?.CriticalCount,
                // ---- Aksiyon ozeti (MK-MODUL-10 Adim 4) --------------
                SonEylem = g?.LastAction ?? "",
                SonEylemZamani = g?.LastActionAt,
                SonEylemKullanici = g?.LastActionBy ?? "",
                SonSonuc = g?.LastResult ?? "",
                Kurulan = g?.InstalledCount ?? 0,
                YenidenBaslatmaGerekli = g?.RebootRequired ?? false,
                Basliklar = Basliklar(g?.TitlesJson),
            };
        })
        .OrderByDescending(x => x.Kritik ?? -1)
        .ThenByDescending(x => x.Bekleyen ?? -1);

        return Ok(sonuc);
    }

    /// <summary>
    /// Case-insensitive property matching, shared by title-list parsing and hardware inventory
    /// parsing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonAyar = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Turns the stored title JSON into a string list. Null input, blank input, "[]", a JSON null
    /// or malformed JSON all give an empty list, so one bad row does not fail the whole response.
    /// </summary>
    private static List<string> Basliklar(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || json == "[]") return new();
        try { return JsonSerializer.Deserialize<List<string>>(json, JsonAyar) ?? new(); }
        catch { return new(); }
    }

    // -- Disk sagligi - HARDWARE ENVANTERINDEN ------------------------
    // Donanim envanterindeki Guvenlik.DiskSagliklari okunur. Ozel tarama YOK.
    [HttpGet("disk-sagligi")]
    [RequirePermission("agents.view")]
    public async Task<IActionResult> DiskSagligi([FromQuery] bool yalnizRiskli = true)
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        // Inner join, so agents without a stored inventory are left out, as are inventories whose
        // agent row is missing; the scope filter is applied on the joined rows.
        var sorgu = _db.HardwareInventories.AsNoTracking()
            .Join(_db.Agents.AsNoTracking(),
                  h => h.AgentId, a => a.AgentId,
                  (h, a) => new
                  {
                      h.AgentId,
                      h.InventoryJson,
                      a.MachineName,
                      a.FacilityId,
                      a.LastSeen,
                  });
        if (izinli is not null)
            sorgu = sorgu.Where(x => x.FacilityId != null
                                     && izinli.Contains(x.FacilityId.Value));

        var envanterler = await sorgu.ToListAsync(HttpContext.RequestAborted);
        var tesisAdlari = await _db.Facilities
            .AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name,
                HttpContext.RequestAborted);

        // One entry per disk, so a machine with several disks appears several times.
        var d = new List<object>();
        foreach (var x in envanterler)
        {
            HardwareInventory? hw;
            try
            {
                hw = JsonSerializer.Deserialize<HardwareInventory>(
                    x.InventoryJson, JsonAyar);
            }
            catch
            {
                // Bozuk envanter tek ajanı etkiler — yayılmaz.
                continue;
            }
            // A JSON null inventory or a missing security section yields no disks, so that agent
            // adds nothing.
            var diskler = hw?.Guvenlik?.DiskSagliklari
                          ?? new List<DiskSagligi>();

            foreach (var ds in diskler)
            {
                // A disk is risky when failure is predicted, or when its status text is non-blank
                // and neither OK nor Healthy in any letter case. A health percentage that is
                // present and below 90 also counts. Example: status "ok", 95 percent and no
                // prediction is not risky, while status "Warning" or 85 percent is. A blank status
                // alone never flags a disk.
                var riskli = ds.ArizaOngorusu
                    || (!string.IsNullOrWhiteSpace(ds.Durum)
                        && !ds.Durum.Equals("OK",
                               StringComparison.OrdinalIgnoreCase)
                        && !ds.Durum.Equals("Healthy",
                               StringComparison.OrdinalIgnoreCase))
                    || (ds.SaglikYuzdesi.HasValue && ds.SaglikYuzdesi < 90);
                // With the default yalnizRiskli=true only risky disks are returned; false returns
                // every disk, each still carrying its flag as hardwareUyari.
                if (yalnizRiskli && !riskli) continue;

                d.Add(new
                {
                    agentId = x.AgentId,
                    machineName = x.MachineName,
                    lastSeen = x.LastSeen,
                    TesisAdi = x.FacilityId is null
                        ? "" : tesisAdlari.GetValueOrDefault(x.FacilityId.Value, ""),

                    model = ds.Model,
                    seriNo = ds.SeriNo,
                    durum = ds.Durum,
                    arizaOngorusu = ds.ArizaOngorusu,
                    saglikYuzdesi = ds.SaglikYuzdesi,

                    hardwareUyari = riskli,
                });
            }
        }

        return Ok(d);
    }

    // -- BitLocker kurtarma anahtarlari -------------------------------
    // Sadece goruntuleme; goruntulemenin kendisi de loglanir.
    [HttpGet("bitlocker/{agentId}")]
    [RequirePermission("bitlocker.keys")]
    public async Task<IActionResult> BitLocker(string agentId)
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        var ajan = await _db.Agents.AsNoTracking()
            .Where(a => a.AgentId == agentId)
            .Select(a => new { a.MachineName, a.FacilityId })
            .FirstOrDefaultAsync(HttpContext.RequestAborted);
        if (ajan is null) return NotFound();
        // An agent outside the caller's scope gets the same NotFound as a missing id, so the
        // response does not reveal that the agent exists. When a scope applies, an agent without a
        // facility is treated the same way.
        if (izinli is not null
            && (ajan.FacilityId is null || !izinli.Contains(ajan.FacilityId.Value)))
            return NotFound();

        // Keys are listed in drive order.
        var anahtarlar = await _db.BitLockerAnahtarlari.AsNoTracking()
            .Where(b => b.AgentId == agentId)
            .OrderBy(b => b.Surucu)
            .ToListAsync(HttpContext.RequestAborted);

        // The audit entry is written after the keys are read and before they are returned, even
        // when the agent has zero keys; the count goes into the details.
        await _islemLog.YazAsync(
            eylem: "bitlocker.anahtar.goruntule",
            kume: "Bilgisayar", hedefAjanId: agentId,
            hedefAd: ajan.MachineName,
            ayrinti: $"{anahtarlar.Count} kurtarma anahtarı görüntülendi",
            sonuc: "ok", ct: HttpContext.RequestAborted);

        _log.LogWarning("[BITLOCKER] Kurtarma anahtari goruntulendi: Makine={Makine} Kullanici={Kullanici}",
            ajan.MachineName, Kullanici);

        // The stored AnahtarSifreli value is returned unchanged under the field anahtar.
        return Ok(anahtarlar.Select(b => new
        {
            surucu = b.Surucu,
            anahtarId = b.AnahtarId,
            anahtar = b.AnahtarSifreli,
            updatedAt = b.UpdatedAt,
        }));
    }

    // -- BitLocker özet (makine listesi için) -------------------------
    [HttpGet("bitlocker-ozet")]
    [RequirePermission("agents.view")]
    public async Task<IActionResult> BitLockerOzet()
    {
        var izinli = await _kapsam.IzinliTesislerAsync(Kullanici, HttpContext.RequestAborted);
        var ajanSorgu = _db.Agents.AsNoTracking().AsQueryable();
        if (izinli is not null)
            ajanSorgu = ajanSorgu.Where(a => a.FacilityId != null
                                             && izinli.Contains(a.FacilityId.Value));

        var ajanlar = await ajanSorgu
            .Select(a => new { a.AgentId, a.MachineName, a.FacilityId })
            .ToListAsync(HttpContext.RequestAborted);
        var ajanIdler = ajanlar.Select(a => a.AgentId).ToList();

        // Counts keys per agent in one grouped query; agents with no keys get no entry here.
        var sayilar = await _db.BitLockerAnahtarlari.AsNoTracking()
            .Where(b => ajanIdler.Contains(b.AgentId))
            .GroupBy(b => b.AgentId)
            .Select(g => new { AgentId = g.Key, Sayi = g.Count() })
            .ToDictionaryAsync(x => x.AgentId, x => x.Sayi,
                HttpContext.RequestAborted);

        var tesisAdlari = await _db.Facilities
            .AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name,
                HttpContext.RequestAborted);

        // GetValueOrDefault gives 0 for agents without keys, so ascending order lists those
        // machines first, then sorts by machine name.
        var sonuc = ajanlar.Select(a => new
        {
            a.AgentId,
            a.MachineName,
            TesisAdi = a.FacilityId is null
                ? "" : tesisAdlari.GetValueOrDefault(a.FacilityId.Value, ""),
            anahtarSayisi = sayilar.GetValueOrDefault(a.AgentId)
        })
        .OrderBy(x => x.anahtarSayisi)
        .ThenBy(x => x.MachineName);

        return Ok(sonuc);
    }
}
