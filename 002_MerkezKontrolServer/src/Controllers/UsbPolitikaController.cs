/*
 * Serves USB storage policy over HTTP. Agents pull their effective policy through an anonymous
 * endpoint behind the agent-secret attribute, and report whether it was applied in the same
 * request. Operators list, inspect, save and delete rules, and grant or end time-limited
 * permissions. A rule's target is set by its key: a non-empty AgentId means one machine,
 * FacilityId 0 with no agent means all facilities, and any other FacilityId means one facility.
 * KapsamServisi supplies the caller's allowed facility set, and null means unrestricted. Each
 * write saves, then calls DuyurAsync, then writes an audit record.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>USB depolama politikası. Ajan yolu ([AllowAnonymous]) ajan anahtarının ardına kapatılır;
/// yönetim kapsama sınırlanır ve her değişiklik denetim günlüğüne yazılır.</summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("usb.view")]
public sealed class UsbPolitikaController : ControllerBase
{
    /// <summary>
    /// The same DbContext is also passed into the policy service's PolitikaAsync and
    /// MakineDurumlariAsync calls.
    /// </summary>
    private readonly MerkezKontrolDbContext _db;
    private readonly UsbPolitikaServisi _politika;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _log;

    public UsbPolitikaController(MerkezKontrolDbContext db, UsbPolitikaServisi politika,
        KapsamServisi kapsam, IslemLogServisi log)
    {
        _db = db;
        _politika = politika;
        _kapsam = kapsam;
        _log = log;
    }

    /// <summary>Ajanın politika çekme ucu; uygulama sonucu ve hata da bu istekle bildirilir.</summary>
    [AllowAnonymous]
    [RequireAgentSecret]
    [HttpGet("agent-policy")]
    public async Task<IActionResult> AgentPolicy([FromQuery] string agentId, [FromQuery] string? applied,
        [FromQuery] string? error)
    {
        // Rejects empty, whitespace-only or over-128-character ids before the service is touched.
        if (string.IsNullOrWhiteSpace(agentId) || agentId.Length > 128)
        {
            return BadRequest();
        }

        // Errors over 300 characters are cut to their first 300. A null error stays null, because
        // `null > 300` is false and the original value is passed on.
        _politika.DurumBildir(agentId, applied, error?.Length > 300 ? error[..300] : error);

        var payload = await _politika.PolitikaAsync(_db, agentId, HttpContext.RequestAborted);
        return Ok(payload);
    }

    /// <summary>Kural listesi — kapsama sınırlı; makineye özel kurallar anlık USB durumuyla.</summary>
    [HttpGet]
    public async Task<IActionResult> Listele()
    {
        // A null result means the caller has no facility restriction. Otherwise only rules tied to
        // these facility ids are listed.
        var izinli = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var kurallar = await _db.UsbPolitikalari.AsNoTracking().ToListAsync(HttpContext.RequestAborted);
        var tesisler = await _db.Facilities.AsNoTracking()
            .ToDictionaryAsync(f => f.Id, f => f.Name, HttpContext.RequestAborted);
        // The case-insensitive comparer lets a rule's AgentId match an agent row whose id differs
        // only in letter case.
        var ajanlar = await _db.Agents.AsNoTracking()
            .Select(a => new { a.AgentId, a.MachineName, a.FacilityId })
            .ToDictionaryAsync(a => a.AgentId, a => a, StringComparer.OrdinalIgnoreCase, HttpContext.RequestAborted);

        var sonuc = new List<object>();
        foreach (var kural in kurallar)
        {
            // Classifies each rule by its target key: a machine rule if AgentId is set, an
            // all-facilities rule if FacilityId is 0, otherwise a facility rule.
            if (kural.AgentId.Length > 0)
            {
                // Machine rules whose agent row no longer exists are left out of the list.
                if (!ajanlar.TryGetValue(kural.AgentId, out var ajan))
                {
                    continue;
                }
                // Restricted callers see a machine rule only when its agent has a facility inside
                // their set. Agents with no facility are hidden from them.
                if (izinli != null && (!ajan.FacilityId.HasValue || !izinli.Contains(ajan.FacilityId.Value)))
                {
                    continue;
                }
                sonuc.Add(new
                {
                    kural.Id,
                    Tur = "makine",
                    kural.AgentId,
                    MakineAdi = ajan.MachineName,
                    TesisAdi = ajan.FacilityId.HasValue ? tesisler.GetValueOrDefault(ajan.FacilityId.Value, "") : "",
                    kural.Mod,
                    ModAdi = UsbPolitikaModlari.Etiket(kural.Mod),
                    kural.CdDahil,
                    kural.TelefonDahil,
                    kural.Note,
                    kural.UpdatedAt,
                    kural.UpdatedBy,
                    kural.CreatedBy,
                    Durum = _politika.Durum(kural.AgentId)
                });
            }
            else if (kural.FacilityId == 0)
            {
                // The all-facilities rule is listed only for unrestricted callers.
                if (izinli == null)
                {
                    sonuc.Add(new
                    {
                        kural.Id,
                        Tur = "merkez",
                        AgentId = "",
                        MakineAdi = "",
                        TesisAdi = "(tüm tesisler)",
                        kural.Mod,
                        ModAdi = UsbPolitikaModlari.Etiket(kural.Mod),
                        kural.CdDahil,
                        kural.TelefonDahil,
                        kural.Note,
                        kural.UpdatedAt,
                        kural.UpdatedBy,
                        kural.CreatedBy,
                        Durum = (UsbPolitikaServisi.UsbDurum?)null
                    });
                }
            }
            else if (izinli == null || izinli.Contains(kural.FacilityId))
            {
                // If the facility row is missing, the name falls back to its id; for example,
                // FacilityId 7 shows as "#7". Durum is null for non-machine rules, since only
                // machine rules get a live status.
                sonuc.Add(new
                {
                    kural.Id,
                    Tur = "tesis",
                    AgentId = "",
                    MakineAdi = "",
                    TesisAdi = tesisler.GetValueOrDefault(kural.FacilityId, $"#{kural.FacilityId}"),
                    kural.Mod,
                    ModAdi = UsbPolitikaModlari.Etiket(kural.Mod),
                    kural.CdDahil,
                    kural.TelefonDahil,
                    kural.Note,
                    kural.UpdatedAt,
                    kural.UpdatedBy,
                    kural.CreatedBy,
                    Durum = (UsbPolitikaServisi.UsbDurum?)null
                });
            }
        }

        return Ok(sonuc);
    }

    /// <summary>Bir kuralın kapsadığı makinelerin durumları ve duruma göre sayıları.</summary>
    [HttpGet("{id:int}/durum")]
    public async Task<IActionResult> KuralDurumu(int id)
    {
        // Reports, for one rule, the machines it covers, each with its status, plus a count per
        // status.
        var kural = await _db.UsbPolitikalari.AsNoTracking()
            .FirstOrDefaultAsync(k => k.Id == id, HttpContext.RequestAborted);
        if (kural == null)
        {
            return NotFound();
        }
        var izinli = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);

        var sorgu = _db.Agents.AsNoTracking().AsQueryable();
        // Picks the covered agents by the same target key: one agent, one facility's agents, or
        // every agent. Restricted callers asking about the all-facilities rule get 403.
        if (kural.AgentId.Length > 0)
        {
            sorgu = sorgu.Where(a => a.AgentId == kural.AgentId);
        }
        else if (kural.FacilityId != 0)
        {
            sorgu = sorgu.Where(a => a.FacilityId == kural.FacilityId);
        }
        else if (izinli != null)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "Bu kural erişim kapsamınızda değil." });
        }
        // The scope filter also narrows machine and facility rules. A rule outside the caller's
        // scope therefore yields an empty result, not a 403.
        if (izinli != null)
        {
            sorgu = sorgu.Where(a => a.FacilityId != null && izinli.Contains(a.FacilityId.Value));
        }

        var ajanIdleri = await sorgu.Select(a => a.AgentId).ToListAsync(HttpContext.RequestAborted);
        // With no covered machines, zero counts are returned without calling the service.
        if (ajanIdleri.Count == 0)
        {
            return Ok(new { Toplam = 0, Ozet = new Dictionary<string, int>(), Makineler = Array.Empty<object>() });
        }

        var durumlar = await _politika.MakineDurumlariAsync(_db, ajanIdleri, HttpContext.RequestAborted);
        // Counts machines per status value; for example, statuses A, A, B give {A: 2, B: 1}.
        var sayilar = durumlar.GroupBy(d => d.Durum).ToDictionary(g => g.Key, g => g.Count());
        return Ok(new { Toplam = durumlar.Count, Ozet = sayilar, Makineler = durumlar });
    }

    /// <summary>Son <paramref name="gun"/> günün USB takma kayıtları, ajanın engel bildirimindeki cihaz sınıflarına göre.</summary>
    [HttpGet("onizleme")]
    public async Task<IActionResult> Onizleme([FromQuery] int gun = 90)
    {
        // The day count is clamped to 1..3650, so 0 becomes 1 and 10000 becomes 3650. The response
        // still echoes the requested value.
        var esik = DateTime.UtcNow.AddDays(-Math.Clamp(gun, 1, 3650));
        // Only "Connected" events are read. Records are grouped into four categories, each flagged
        // as affected or not: DiskDrive/Floppy and WPD are affected, CDROM is not, and anything
        // else falls to the unaffected "other" group. "CD" is matched case-sensitively, so a
        // class-less device named "Office Phone" lands in the phone group, but "usb cd" does not
        // become CDROM. Each group reports distinct device ids, its event count and up to three
        // distinct non-empty names. Groups are ordered affected first, then by event count.
        var kayitlar = await _db.UsbDeviceLogs.AsNoTracking().Where(l => l.CreatedAt >= esik && l.EventType == "Connected")
            .Select(l => new { l.DeviceId, l.DeviceName, l.DeviceType }).ToListAsync(HttpContext.RequestAborted);
        // Sınıfı olmayan (eski ajan) kayıtlar cihaz adına bakılarak sınıflandırılır.
        static string Sinif(string tur, string ad) => tur.Length > 0 ? tur
            : ad.Contains("Phone", StringComparison.OrdinalIgnoreCase) || ad.Contains("MTP", StringComparison.OrdinalIgnoreCase) ? "WPD"
            : ad.Contains("CD", StringComparison.Ordinal) || ad.Contains("DVD", StringComparison.OrdinalIgnoreCase) ? "CDROM"
            : ad.Contains("Disk", StringComparison.OrdinalIgnoreCase) || ad.Contains("Storage", StringComparison.OrdinalIgnoreCase) ? "DiskDrive" : "";
        // Etkilenme, yeni kural formunun varsayılanlarıyla (telefon dahil, CD hariç) ajanın engel bildirimi gibi.
        var gruplar = kayitlar.GroupBy(k => Sinif(k.DeviceType, k.DeviceName) switch
            {
                "DiskDrive" or "Floppy" => ("USB bellek / harici disk", true),
                "WPD" => ("Telefon / tablet", true),
                "CDROM" => ("CD / DVD", false),
                _ => ("Diğer (klavye, fare, yazıcı, e-imza...)", false)
            })
            .Select(g => new
            {
                Kategori = g.Key.Item1, Etkilenir = g.Key.Item2,
                FarkliCihaz = g.Select(k => k.DeviceId).Distinct().Count(), Olay = g.Count(),
                Ornekler = g.Select(k => k.DeviceName).Where(a => a.Length > 0).Distinct().Take(3).ToList()
            }).OrderByDescending(g => g.Etkilenir).ThenByDescending(g => g.Olay).ToList();
        // SinifsizKayit counts the events with an empty DeviceType, which were classified by
        // device name.
        return Ok(new { Gun = gun, ToplamOlay = kayitlar.Count, SinifsizKayit = kayitlar.Count(k => k.DeviceType.Length == 0), Gruplar = gruplar });
    }

    /// <summary>Çağıranın kapsamının sınırsız olup olmadığı.</summary>
    [HttpGet("kapsam")]
    public async Task<IActionResult> Kapsam()
    {
        // Tells the client whether the caller's scope is unrestricted.
        var sinirsiz = await _kapsam.SinirsizMiAsync(User.Identity?.Name, HttpContext.RequestAborted);
        return Ok(new { Sinirsiz = sinirsiz });
    }

    /// <summary>Kural ekler ya da aynı hedefteki kuralı günceller.</summary>
    [HttpPost]
    [RequirePermission("usb.manage")]
    public async Task<IActionResult> Kaydet([FromBody] PolitikaIstek istek)
    {
        // The mode is validated before any scope or existence check.
        if (!UsbPolitikaModlari.Gecerli(istek.Mod))
        {
            return BadRequest(new { error = "Geçersiz mod." });
        }

        // The scope check runs on the raw request values. YazmaEngeliAsync trims the agent id
        // itself.
        var engel = await YazmaEngeliAsync(istek.FacilityId, istek.AgentId);
        if (engel != null)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { error = engel });
        }

        var agentId = (istek.AgentId ?? "").Trim();
        // A machine rule always stores FacilityId 0. A request carrying both AgentId and
        // FacilityId 5 therefore becomes a machine rule.
        var tesisId = agentId.Length > 0 ? 0 : istek.FacilityId;
        if (agentId.Length > 0)
        {
            // The target must exist. A missing agent or facility returns 404 before anything is
            // written.
            var varMi = await _db.Agents.AsNoTracking().AnyAsync(a => a.AgentId == agentId, HttpContext.RequestAborted);
            if (!varMi)
            {
                return NotFound(new { error = "Bilgisayar bulunamadı." });
            }
        }
        else if (tesisId != 0)
        {
            var varMi = await _db.Facilities.AsNoTracking().AnyAsync(f => f.Id == tesisId, HttpContext.RequestAborted);
            if (!varMi)
            {
                return NotFound(new { error = "Tesis bulunamadı." });
            }
        }

        // Upserts on the (AgentId, FacilityId) pair, so each target has at most one rule. The
        // query is tracked, so the property changes below are saved.
        var mevcut = await _db.UsbPolitikalari
            .FirstOrDefaultAsync(k => k.AgentId == agentId && k.FacilityId == tesisId, HttpContext.RequestAborted);
        // The previous summary is taken before the fields are overwritten, so the audit record
        // shows the before and after values.
        var oncekiOzet = mevcut == null ? "(yok)" : Ozetle(mevcut);
        if (mevcut == null)
        {
            // CreatedBy and CreatedAt are set only for new rules. Updates keep the original
            // creator.
            mevcut = new UsbPolitikaEntity
            {
                FacilityId = tesisId,
                AgentId = agentId,
                CreatedBy = User.Identity?.Name ?? "",
                CreatedAt = DateTimeOffset.UtcNow
            };
            _db.UsbPolitikalari.Add(mevcut);
        }
        mevcut.Mod = istek.Mod;
        mevcut.CdDahil = istek.CdDahil;
        mevcut.TelefonDahil = istek.TelefonDahil;
        mevcut.Note = (istek.Note ?? "").Trim();
        mevcut.UpdatedAt = DateTimeOffset.UtcNow;
        mevcut.UpdatedBy = User.Identity?.Name ?? "";
        // Save runs first, then DuyurAsync, then the audit write. If the save throws, neither of
        // the later steps runs.
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        await _politika.DuyurAsync(HttpContext.RequestAborted);

        // The agent id goes into the log only for machine rules. Hedef names the target either
        // way.
        await _log.YazAsync("usb.politika", "Kural", agentId.Length > 0 ? agentId : null, Hedef(mevcut),
            "USB depolama politikası ayarlandı", oncekiOzet, Ozetle(mevcut), "ok", null, null,
            HttpContext.RequestAborted);
        // The Id is read after SaveChangesAsync, so a new rule returns its database-assigned id.
        return Ok(new { mevcut.Id });
    }

    [HttpDelete("{id:int}")]
    [RequirePermission("usb.manage")]
    public async Task<IActionResult> Sil(int id)
    {
        // Loaded tracked so that Remove can delete it.
        var kural = await _db.UsbPolitikalari.FirstOrDefaultAsync(k => k.Id == id, HttpContext.RequestAborted);
        if (kural == null)
        {
            return NotFound();
        }

        // The scope check uses the stored rule's target. Only unrestricted callers can delete the
        // all-facilities rule.
        var engel = await YazmaEngeliAsync(kural.FacilityId, kural.AgentId);
        if (engel != null)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { error = engel });
        }

        _db.UsbPolitikalari.Remove(kural);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        await _politika.DuyurAsync(HttpContext.RequestAborted);

        // The removed entity still holds its values in memory, so it supplies the log target and
        // the before summary.
        await _log.YazAsync("usb.politika.sil", "Kural", kural.AgentId.Length > 0 ? kural.AgentId : null, Hedef(kural),
            "USB depolama politikası kaldırıldı", Ozetle(kural), "(yok)", "ok", null, null,
            HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>Bir bilgisayara süreli (5–480 dakika) USB izni verir.</summary>
    [HttpPost("gecici-izin")]
    [RequirePermission("usb.manage")]
    public async Task<IActionResult> GeciciIzin([FromBody] IzinIstek istek)
    {
        // The agent id is trimmed before the empty check, so whitespace alone counts as not
        // selected.
        var agentId = (istek.AgentId ?? "").Trim();
        if (agentId.Length == 0)
        {
            return BadRequest(new { error = "Bilgisayar seçilmedi." });
        }
        // Minutes are clamped to 5..480; for example, 0 becomes 5 and 1000 becomes 480.
        var dakika = Math.Clamp(istek.Dakika, 5, 480);

        var ajan = await _db.Agents.AsNoTracking()
            .Where(a => a.AgentId == agentId)
            .Select(a => new { a.MachineName, a.FacilityId })
            .FirstOrDefaultAsync(HttpContext.RequestAborted);
        if (ajan == null)
        {
            return NotFound(new { error = "Bilgisayar bulunamadı." });
        }

        // FacilityId 0 is passed, but with a non-empty agent id only the agent branch of the scope
        // check runs.
        var engel = await YazmaEngeliAsync(0, agentId);
        if (engel != null)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { error = engel });
        }

        // The machine name and facility are copied from the agent at grant time. The list endpoint
        // later filters on this stored facility.
        var izin = new UsbGeciciIzinEntity
        {
            AgentId = agentId,
            MachineName = ajan.MachineName,
            FacilityId = ajan.FacilityId,
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(dakika),
            Reason = (istek.Reason ?? "").Trim(),
            CreatedBy = User.Identity?.Name ?? "",
            CreatedAt = DateTimeOffset.UtcNow
        };
        _db.UsbGeciciIzinler.Add(izin);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        await _politika.DuyurAsync(HttpContext.RequestAborted);

        // The expiry is logged in round-trip "O" format.
        await _log.YazAsync("usb.gecici-izin", "Kural", agentId, ajan.MachineName,
            $"USB {dakika} dakika açıldı — gerekçe: " + (izin.Reason.Length > 0 ? izin.Reason : "(yazılmadı)"),
            null, $"Bitiş: {izin.ExpiresAt:O}", "ok", null, null, HttpContext.RequestAborted);
        return Ok(new { izin.Id, izin.ExpiresAt });
    }

    /// <summary>Süresi dolmamış geçici izinler — kapsama sınırlı.</summary>
    [HttpGet("gecici-izinler")]
    public async Task<IActionResult> GeciciIzinler()
    {
        // Lists only permissions whose ExpiresAt is still after the current UTC time, soonest
        // expiry first.
        var izinli = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var simdi = DateTimeOffset.UtcNow;

        var sorgu = _db.UsbGeciciIzinler.AsNoTracking().Where(i => i.ExpiresAt > simdi);
        if (izinli != null)
        {
            // Restricted callers see only permissions whose stored facility is in their set.
            // Permissions with a null facility are hidden from them.
            sorgu = sorgu.Where(i => i.FacilityId != null && izinli.Contains(i.FacilityId.Value));
        }

        var liste = await sorgu
            .OrderBy(i => i.ExpiresAt)
            .Select(i => new { i.Id, i.AgentId, i.MachineName, i.ExpiresAt, i.Reason, i.CreatedBy })
            .ToListAsync(HttpContext.RequestAborted);
        return Ok(liste);
    }

    [HttpDelete("gecici-izin/{id:int}")]
    [RequirePermission("usb.manage")]
    public async Task<IActionResult> IzniBitir(int id)
    {
        // Loaded tracked so that Remove can delete it.
        var izin = await _db.UsbGeciciIzinler.FirstOrDefaultAsync(i => i.Id == id, HttpContext.RequestAborted);
        if (izin == null)
        {
            return NotFound();
        }

        // This scope check reads the agent's current facility from Agents, not the facility stored
        // on the permission.
        var engel = await YazmaEngeliAsync(0, izin.AgentId);
        if (engel != null)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { error = engel });
        }

        _db.UsbGeciciIzinler.Remove(izin);
        await _db.SaveChangesAsync(HttpContext.RequestAborted);
        await _politika.DuyurAsync(HttpContext.RequestAborted);

        await _log.YazAsync("usb.gecici-izin.bitir", "Kural", izin.AgentId, izin.MachineName,
            "USB geçici izni erken bitirildi", null, null, "ok", null, null, HttpContext.RequestAborted);
        return Ok();
    }

    /// <summary>Çağıranın bu hedefe yazma yetkisi yoksa nedenini, varsa null döner.</summary>
    private async Task<string?> YazmaEngeliAsync(int facilityId, string? agentId)
    {
        // Rules: unrestricted callers are always allowed. Otherwise, a machine target needs the
        // agent's facility in scope, the all-facilities target is refused, and a facility target
        // must be in scope.
        var izinli = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        if (izinli == null)
        {
            return null;
        }

        var aId = (agentId ?? "").Trim();
        if (aId.Length > 0)
        {
            // The projection is a nullable facility id. An unknown agent and an agent with no
            // facility both come back null, and both are refused.
            var tesis = await _db.Agents.AsNoTracking()
                .Where(a => a.AgentId == aId)
                .Select(a => a.FacilityId)
                .FirstOrDefaultAsync(HttpContext.RequestAborted);
            if (!tesis.HasValue || !izinli.Contains(tesis.Value))
            {
                return "Bu bilgisayar erişim kapsamınızda değil.";
            }
            return null;
        }

        if (facilityId == 0)
        {
            return "Tüm tesisleri kapsayan kuralı yalnızca merkez yöneticisi değiştirebilir.";
        }
        if (!izinli.Contains(facilityId))
        {
            return "Bu tesis erişim kapsamınızda değil.";
        }
        return null;
    }

    /// <summary>
    /// Builds the audit target text; for example, an agent id gives that id, facility 4 gives
    /// "tesis:4", and 0 gives "(tüm tesisler)".
    /// </summary>
    private static string Hedef(UsbPolitikaEntity k)
    {
        if (k.AgentId.Length > 0)
        {
            return k.AgentId;
        }
        return k.FacilityId != 0 ? $"tesis:{k.FacilityId}" : "(tüm tesisler)";
    }

    /// <summary>
    /// Produces text such as "label (CD:hariç, telefon:dahil)". It is used for the before and after
    /// values in the audit log.
    /// </summary>
    private static string Ozetle(UsbPolitikaEntity k)
    {
        return $"{UsbPolitikaModlari.Etiket(k.Mod)} (CD:{(k.CdDahil ? "dahil" : "hariç")}, " +
               $"telefon:{(k.TelefonDahil ? "dahil" : "hariç")})";
    }

    /// <summary>
    /// Fields missing from the JSON body keep these defaults: mode "serbest", phones included, CD
    /// excluded, FacilityId 0.
    /// </summary>
    public sealed class PolitikaIstek
    {
        public int FacilityId { get; set; }
        public bool CdDahil { get; set; }
        public string AgentId { get; set; } = "";
        public string Mod { get; set; } = "serbest";
        public bool TelefonDahil { get; set; } = true;
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// A missing Dakika defaults to 30. GeciciIzin then clamps it to 5..480.
    /// </summary>
    public sealed class IzinIstek
    {
        public string AgentId { get; set; } = "";
        public int Dakika { get; set; } = 30;
        public string Reason { get; set; } = "";
    }
}
