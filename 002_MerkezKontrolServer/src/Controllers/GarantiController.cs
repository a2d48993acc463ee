/*
 * Serves a warranty panel for agent machines and limits every endpoint to the facilities the
 * signed-in user may see. The list and summary read agent rows, stored warranty records and
 * hardware inventory JSON, and merge them with one rule: a stored record's end date, maker and
 * serial win over the agent row's manual WarrantyEnd and over the identity parsed from inventory.
 * The two POST endpoints first check that the agent exists and is in scope. They then persist
 * through GarantiSorguServisi.KaydetAsync and write an audit entry with IslemLogServisi. Every
 * query is tied to the request-abort token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Server.Services.Garanti;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Garanti bitişi paneli: kapsamdaki makinelerin garanti bilgisini listeler, özetler,
/// elle tarih girişini kaydeder ve üreticinin garanti servisinden tek makine sorgular.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[RequirePermission("agents.view")]
public sealed class GarantiController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly KapsamServisi _kapsam;
    private readonly GarantiSorguServisi _servis;
    /// <summary>
    /// Order matters: Sorgula uses the first provider in this sequence whose Taniyor accepts the
    /// maker.
    /// </summary>
    private readonly IEnumerable<IGarantiSaglayici> _saglayicilar;
    private readonly IslemLogServisi _log;

    public GarantiController(
        MerkezKontrolDbContext db,
        KapsamServisi kapsam,
        GarantiSorguServisi servis,
        IEnumerable<IGarantiSaglayici> saglayicilar,
        IslemLogServisi log)
    {
        _db = db;
        _kapsam = kapsam;
        _servis = servis;
        _saglayicilar = saglayicilar;
        _log = log;
    }

    /// <summary>
    /// Cancels database and provider calls when the client disconnects.
    /// </summary>
    private CancellationToken Ct => HttpContext.RequestAborted;

    /// <summary>
    /// Returns null when the setting row is missing; the value is passed to
    /// GarantiSorguAdresleri.Bul as its third argument when building per-machine lookup links.
    /// </summary>
    private async Task<string?> AdresAyariAsync() => (await _db.AppSettings.AsNoTracking()
        .FirstOrDefaultAsync(s => s.Key == "GarantiSorguAdresleri", Ct))?.Value;

    [HttpGet]
    public async Task<IActionResult> Liste()
    {
        // A null result means no restriction; otherwise machines with no facility are dropped
        // along with those in other facilities.
        var izinli = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, Ct);
        var ajanlar = _db.Agents.AsNoTracking().AsQueryable();
        if (izinli != null) ajanlar = ajanlar.Where(a => a.FacilityId != null && izinli.Contains(a.FacilityId.Value));
        var aday = await ajanlar
            .Select(a => new { a.AgentId, a.MachineName, a.KunyeNo, a.FacilityId, a.WarrantyEnd })
            .ToListAsync(Ct);
        // Skips the remaining queries when the user's scope contains no machines.
        if (aday.Count == 0) return Ok(new List<GarantiBilgisi>());
        var idler = aday.Select(m => m.AgentId).ToList();

        // Keyed by AgentId, so at most one warranty record per agent is expected; a duplicate key
        // makes ToDictionaryAsync throw.
        var kayitlar = await _db.GarantiKayitlari.AsNoTracking()
            .Where(k => idler.Contains(k.AgentId))
            .ToDictionaryAsync(k => k.AgentId, k => k, Ct);

        // Loads every facility name, not only those in scope, for the lookup inside the loop.
        var tesisAdlari = await _db.Facilities.AsNoTracking()
            .Select(f => new { f.Id, f.Name })
            .ToDictionaryAsync(f => f.Id, f => f.Name, Ct);

        var envanterMetinleri = await _db.HardwareInventories.AsNoTracking()
            .Where(h => idler.Contains(h.AgentId))
            .Select(h => new { h.AgentId, h.InventoryJson })
            .ToListAsync(Ct);
        // Same one-row-per-agent expectation for inventories; machines without inventory get no
        // entry and fall back to the tuple default below.
        var kimlikler = envanterMetinleri.ToDictionary(e => e.AgentId,
            e => GarantiSorguServisi.KimlikCoz(e.InventoryJson));

        var ozel = await AdresAyariAsync();
        // Only providers that report ready count toward ApiVar, so a maker whose provider lacks
        // credentials shows no API option.
        var saglayicilar = new List<IGarantiSaglayici>();
        foreach (var s in _saglayicilar)
            if (await s.HazirMiAsync(Ct)) saglayicilar.Add(s);

        var bugun = Saat.Bugun;
        var liste = new List<GarantiBilgisi>(aday.Count);
        foreach (var a in aday)
        {
            // On a miss, kayit stays null and kimlik is a default tuple with null fields, hence
            // the ?? "" fallbacks.
            kayitlar.TryGetValue(a.AgentId, out var kayit);
            kimlikler.TryGetValue(a.AgentId, out var kimlik);
            // Kayıttaki üretici/seri varsa o kullanılır, yoksa envanterden çözülen değer.
            var uretici = !string.IsNullOrEmpty(kayit?.Uretici) ? kayit!.Uretici : kimlik.Uretici ?? "";
            var serino = !string.IsNullOrEmpty(kayit?.SeriNo) ? kayit!.SeriNo : kimlik.SeriNo ?? "";
            // The stored record's end date wins; the agent's manual date is used only when the
            // record has none.
            var bitis = kayit?.GarantiBitis ?? a.WarrantyEnd;
            var (sorguAdi, sorguAdresi) = GarantiSorguAdresleri.Bul(uretici, serino, ozel);
            // Kaynak falls back to "elle" when only the agent row carries a date. KalanGun counts
            // whole days from today: an end date 10 days ahead gives 10, and one 3 days past gives
            // -3.
            liste.Add(new GarantiBilgisi
            {
                AgentId = a.AgentId,
                MakineAdi = a.MachineName ?? "",
                KunyeNo = a.KunyeNo ?? "",
                TesisAdi = a.FacilityId is int fid && tesisAdlari.TryGetValue(fid, out var ad) ? ad : "",
                Uretici = uretici,
                SeriNo = serino,
                UrunAdi = kayit?.UrunAdi ?? "",
                Baslangic = kayit?.GarantiBaslangic,
                Bitis = bitis,
                Kaynak = kayit?.Kaynak ?? (a.WarrantyEnd != null ? "elle" : ""),
                Durum = kayit?.Durum ?? "",
                SonHata = kayit?.SonHata ?? "",
                SonSorgu = kayit?.SonSorgu,
                ApiVar = uretici.Length > 0 && saglayicilar.Any(s => s.Taniyor(uretici)),
                SorguAdi = sorguAdi,
                SorguAdresi = sorguAdresi,
                KalanGun = bitis is DateTime b ? (int)(b.Date - bugun).TotalDays : null,
            });
        }
        // Earliest expiry first; machines with no known end date sort last via DateTime.MaxValue,
        // with ties ordered by machine name.
        return Ok(liste.OrderBy(x => x.Bitis ?? DateTime.MaxValue).ThenBy(x => x.MakineAdi).ToList());
    }

    /// <summary>Garanti özeti: toplam, bilinen, bitmiş ve 60 gün içinde bitecek makine sayıları,
    /// otomatik sorgu ayarları ve hazır/anahtar bekleyen sağlayıcılar.</summary>
    [HttpGet("ozet")]
    public async Task<IActionResult> Ozet()
    {
        var izinli = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, Ct);
        var ajanlar = _db.Agents.AsNoTracking().AsQueryable();
        if (izinli != null) ajanlar = ajanlar.Where(a => a.FacilityId != null && izinli.Contains(a.FacilityId.Value));
        // Every in-scope machine counts toward Toplam, whether or not a date is known.
        var idler = await ajanlar.Select(a => a.AgentId).ToListAsync(Ct);
        var elleTarihler = await ajanlar
            .Where(a => a.WarrantyEnd != null)
            .Select(a => new { a.AgentId, a.WarrantyEnd })
            .ToListAsync(Ct);
        var kayitTarihleri = await _db.GarantiKayitlari.AsNoTracking()
            .Where(k => idler.Contains(k.AgentId))
            .Select(k => new { k.AgentId, k.GarantiBitis })
            .ToListAsync(Ct);

        // Manual dates are written first and record dates then overwrite them, giving the same
        // precedence as Liste.
        var bitisler = new Dictionary<string, DateTime>();
        foreach (var r in elleTarihler)
            if (r.WarrantyEnd != null) bitisler[r.AgentId] = r.WarrantyEnd.Value;
        foreach (var t in kayitTarihleri)
            if (t.GarantiBitis != null) bitisler[t.AgentId] = t.GarantiBitis.Value;

        var bugun = Saat.Bugun;
        // A date ending today is not Bitti (strict less-than) but counts as Yakinda; 60 days ahead
        // still counts as Yakinda, 61 does not.
        var ozet = new GarantiOzeti
        {
            Toplam = idler.Count,
            Bulundu = bitisler.Count,
            Bilinmiyor = idler.Count - bitisler.Count,
            Bitti = bitisler.Count(t => t.Value.Date < bugun),
            Yakinda = bitisler.Count(t => t.Value.Date >= bugun && (t.Value.Date - bugun).TotalDays <= 60),
            OtomatikAcik = await AcikMiAsync(),
            AralikSaat = await SayiAsync("GarantiSorguAralikSaat", 24),
            TazelemeGun = await SayiAsync("GarantiTazelemeGun", 30),
        };
        // Each provider lands in exactly one of the two lists, according to its current readiness.
        foreach (var s in _saglayicilar)
        {
            if (await s.HazirMiAsync(Ct)) ozet.HazirSaglayicilar.Add(s.Ad);
            else ozet.AnahtarBekleyen.Add(s.Ad);
        }
        return Ok(ozet);
    }

    /// <summary>Garanti tarihinin elle girilmesi. Bitiş tarihi zorunludur; üretici ve seri
    /// envanterden çözülür, işlem loglanır.</summary>
    [HttpPost("{agentId}/elle")]
    [RequirePermission("agents.kunye")]
    public async Task<IActionResult> Elle(string agentId, [FromBody] ElleIstek istek)
    {
        var ajan = await _db.Agents.FirstOrDefaultAsync(a => a.AgentId == agentId, Ct);
        if (ajan == null) return NotFound(new { hata = "Bilgisayar bulunamadı." });
        // Checks run in a fixed order: 404 for an unknown machine, then 403 for scope, then 400
        // for validation. Out-of-scope callers therefore learn nothing about their input.
        if (await KapsamDisiMiAsync(ajan.FacilityId)) return StatusCode(403, new { hata = "Bu bilgisayar erişim kapsamınızda değil." });
        // Baslangic is optional, but when given it may equal Bitis, just not exceed it.
        if (istek.Bitis == null) return BadRequest(new { hata = "Garanti bitiş tarihi zorunludur." });
        if (istek.Baslangic != null && istek.Baslangic > istek.Bitis)
            return BadRequest(new { hata = "Başlangıç tarihi, bitiş tarihinden sonra olamaz." });

        // Any value other than "tedarikci", including null or a typo, is stored as "elle".
        var kaynak = istek.Kaynak == "tedarikci" ? "tedarikci" : "elle";
        var (uretici, seri) = await KimlikAsync(agentId);
        // Read before saving so the log can show the previous end date, or "(yok)" when there was
        // no record.
        var sorgulanmadanOnce = await _db.GarantiKayitlari.AsNoTracking().FirstOrDefaultAsync(k => k.AgentId == agentId, Ct);
        // A manual entry is stored with status "bulundu", just like a successful API lookup.
        await _servis.KaydetAsync(agentId, uretici, seri, "",
            new GarantiSonuc("bulundu", istek.Baslangic, istek.Bitis, istek.UrunAdi ?? "", ""), kaynak, Ct);
        await _log.YazAsync("garanti.elle", "Garanti", agentId, ajan.MachineName,
            "Garanti bitişi elle girildi (" + kaynak + ")",
            sorgulanmadanOnce?.GarantiBitis?.ToString("yyyy-MM-dd") ?? "(yok)",
            istek.Bitis.Value.ToString("yyyy-MM-dd"), "ok", null, null, Ct);
        return Ok(new { ok = true });
    }

    /// <summary>Tek makine için garanti sorgusu: üreticiyi tanıyan sağlayıcının API'si sorgulanır,
    /// sonuç kaydedilir ve loglanır.</summary>
    [HttpPost("{agentId}/sorgula")]
    [RequirePermission("agents.kunye")]
    public async Task<IActionResult> Sorgula(string agentId)
    {
        var ajan = await _db.Agents.AsNoTracking().FirstOrDefaultAsync(a => a.AgentId == agentId, Ct);
        if (ajan == null) return NotFound(new { hata = "Bilgisayar bulunamadı." });
        if (await KapsamDisiMiAsync(ajan.FacilityId)) return StatusCode(403, new { hata = "Bu bilgisayar erişim kapsamınızda değil." });
        var (uretici, seri) = await KimlikAsync(agentId);
        // Missing identity is reported as 200 with durum "kimlik_yok" rather than an error status,
        // and nothing is saved or logged.
        if (uretici.Length == 0) return Ok(new { durum = "kimlik_yok", hata = "Makinenin üretici bilgisi envanterde yok. Önce envanter güncellenmeli." });
        if (seri.Length == 0) return Ok(new { durum = "kimlik_yok", hata = "Makinenin seri numarası okunamadı (sanal makine ya da BIOS alanı boş)." });

        IGarantiSaglayici? saglayici = null;
        foreach (var s in _saglayicilar)
            if (s.Taniyor(uretici)) { saglayici = s; break; }
        if (saglayici == null)
        {
            // An unsupported maker is persisted so the list shows the "desteklenmiyor" status, but
            // no audit entry is written.
            var desteksiz = new GarantiSonuc("desteklenmiyor", null, null, "",
                uretici + " için sorgulanabilir bir servis yok; üreticinin kendi sorgu sayfası kullanılmalı.");
            await _servis.KaydetAsync(agentId, uretici, seri, "", desteksiz, "api", Ct);
            return Ok(new { durum = desteksiz.Durum, hata = desteksiz.Hata });
        }
        // A provider without credentials returns before anything is saved or logged, leaving the
        // existing record untouched.
        if (!await saglayici.HazirMiAsync(Ct))
            return Ok(new { durum = "yetki_yok", hata = saglayici.Ad + " API kimlik bilgisi girilmemiş (Ayarlar → Özellikler → Garanti Sorgusu)." });
        var sonuc = await saglayici.SorgulaAsync(seri, "", Ct);
        await _servis.KaydetAsync(agentId, uretici, seri, "", sonuc, "api", Ct);
        // The log outcome is "ok" only for "bulundu"; every other provider status is logged as
        // "hata".
        await _log.YazAsync("garanti.sorgula", "Garanti", agentId, ajan.MachineName,
            saglayici.Ad + " garanti sorgusu: " + sonuc.Durum, null, null, sonuc.Durum == "bulundu" ? "ok" : "hata", null, null, Ct);
        return Ok(new { sonuc.Durum, sonuc.Baslangic, sonuc.Bitis, sonuc.UrunAdi, sonuc.Hata });
    }

    /// <summary>Panelin formdan gönderdiği tarih. Kaynak "tedarikci" değilse "elle" yazılır.</summary>
    public sealed class ElleIstek
    {
        /// <summary>
        /// Nullable so that an omitted field reaches Elle's explicit 400 check instead of binding
        /// to DateTime.MinValue.
        /// </summary>
        public DateTime? Baslangic { get; set; }
        public DateTime? Bitis { get; set; }
        public string UrunAdi { get; set; } = "";
        public string Kaynak { get; set; } = "elle";
    }

    private async Task<bool> KapsamDisiMiAsync(int? tesisId)
    {
        var izinli = await _kapsam.IzinliTesislerAsync(User.Identity?.Name, Ct);
        // Unrestricted users (null) are never out of scope. For restricted users, a machine with
        // no facility is always out of scope; facility 5 with allowed {3, 5} is in scope.
        return izinli != null && (tesisId is not int id || !izinli.Contains(id));
    }

    /// <summary>Makinenin üretici ve seri numarası, envanter JSON'undan çözülür.</summary>
    private async Task<(string Uretici, string SeriNo)> KimlikAsync(string agentId)
    {
        var env = await _db.HardwareInventories.AsNoTracking()
            .Where(h => h.AgentId == agentId)
            .Select(h => h.InventoryJson)
            .FirstOrDefaultAsync(Ct);
        // env is null when the machine has no inventory row, and KimlikCoz receives it as is.
        return GarantiSorguServisi.KimlikCoz(env);
    }

    /// <summary>Otomatik sorgu açık mı; ayar yoksa ya da "false" değilse açıktır.</summary>
    private async Task<bool> AcikMiAsync()
    {
        var ayar = await _db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "GarantiSorguAcik", Ct);
        // Only a value equal to "false", ignoring case, disables the feature; a missing row, null
        // value or any other text means enabled.
        return ayar == null || !(ayar.Value ?? "").Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Ayar eksik/hatalıysa varsayılan döner.</summary>
    private async Task<int> SayiAsync(string anahtar, int varsayilan)
    {
        var ayar = await _db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == anahtar, Ct);
        // Zero, negative or non-numeric values fall back to the default: "0", "-5" and "abc" all
        // return varsayilan.
        return ayar != null && int.TryParse(ayar.Value, out var n) && n > 0 ? n : varsayilan;
    }
}
