/*
 * Serves HTTP endpoints for switch configuration backups: it reads and saves per-IP SSH settings,
 * starts a manual backup, shows one stored version with its line diff against the previous
 * version, and deletes versions or settings. Each endpoint first resolves a device IP, either from
 * the request or from the stored backup's DeviceIp, and checks it against the caller's facility
 * scope through KapsamdaMiAsync, returning 403 on failure. Passwords and backup contents are
 * stored through SecretProtector and are unprotected only for a diff or a response. Saving,
 * backing up, viewing and deleting each write an operation log entry after the database work
 * completes.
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

/// <summary>
/// Ağ cihazı (switch) yapılandırmasını SSH ile çekip elle yedek alır, sürümleri saklar ve karşılaştırır.
/// Erişim, kullanıcının tesis kapsamına göre sınırlanır.
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
[RequirePermission("network.view")]
public sealed class AgYedekController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly KapsamServisi _kapsam;
    private readonly AgYedekServisi _servis;
    private readonly SecretProtector _sir;
    private readonly IslemLogServisi _log;

    public AgYedekController(MerkezKontrolDbContext db, KapsamServisi kapsam,
        AgYedekServisi servis, SecretProtector sir, IslemLogServisi log)
    { _db = db; _kapsam = kapsam; _servis = servis; _sir = sir; _log = log; }

    /// <summary>
    /// Caller name used for the scope lookup and the backup service, or an empty string when the
    /// identity has no name.
    /// </summary>
    private string Kim => User.Identity?.Name ?? "";
    private CancellationToken Ct => HttpContext.RequestAborted;
    /// <summary>
    /// Shared 403 response for any device outside the caller's scope, so callers cannot tell a
    /// missing IP from a forbidden one.
    /// </summary>
    private IActionResult Yasak() => StatusCode(403, new ApiResponse<string>("Bu cihaz erişim kapsamınızda değil."));

    /// <summary>Ağ-cihazı IP'si kullanıcının kapsamındaysa (ya da kullanıcı tesis kısıtı taşımıyorsa) true.</summary>
    private async Task<(bool Izinli, string Ad)> KapsamdaMiAsync(string ip)
    {
        // A blank IP, for example a missing query value trimmed to "", is rejected here, so
        // endpoints answer 403 rather than 400.
        if (string.IsNullOrWhiteSpace(ip)) return (false, "");
        var tip = await _db.NetworkDevices.AsNoTracking().Where(d => d.IpAddress == ip)
            .Select(d => new { d.Name, d.FacilityId }).FirstOrDefaultAsync(Ct);
        if (tip == null) return (false, "");
        var izinliTesisler = await _kapsam.IzinliTesislerAsync(Kim, Ct);
        // A null facility set means the user has no facility restriction. Otherwise the device
        // must have a FacilityId in that set, so a device with no facility is reachable only by
        // unrestricted users.
        return (izinliTesisler == null || (tip.FacilityId is int f && izinliTesisler.Contains(f)), tip.Name ?? "");
    }

    // ===================== Listele / eriş =====================

    /// <summary>Seçili ağ cihazının ayarları + sürüm özetleri + SSH ile yedek alınabilen hazır komut listesi.</summary>
    [HttpGet]
    public async Task<IActionResult> Getir([FromQuery] string ip)
    {
        // Null becomes "", and surrounding spaces are stripped so the IP matches stored DeviceIp
        // values exactly.
        ip = (ip ?? "").Trim();
        var (izinli, ad) = await KapsamdaMiAsync(ip);
        if (!izinli) return Yasak();

        var ayar = await _db.AgYedekAyarlari.AsNoTracking().FirstOrDefaultAsync(x => x.DeviceIp == ip, Ct);
        var surumler = await _db.AgYapilandirmaYedekleri.AsNoTracking()
            .Where(y => y.DeviceIp == ip).OrderByDescending(y => y.Id)
            .Select(y => new SurumDto(y.Id, y.Zaman, y.Alan, y.Boyut, y.Satir, y.Eklenen, y.Silinen, y.Komut))
            .ToListAsync(Ct);

        // Projects the reader's candidate tuples into named fields; AyarKaydet accepts only these
        // deyim values as a command.
        var komutlar = AgYapilandirmaOkuyucu.Adaylar.Select(k => new { Ad = k.cihaz, Komut = k.deyim });
        // The stored password is never returned: sifre is always empty and sifreVar only reports
        // whether one is saved. Defaults such as port 22 fill in when no settings row exists yet.
        return Ok(new
        {
            ip, cihazAdi = ad,
            ayar = new
            {
                kullanici = ayar?.Kullanici ?? "",
                sifre = "",
                sifreVar = ayar != null && ayar.Sifre.Length > 0,
                port = ayar?.Port ?? 22,
                komut = ayar?.Komut ?? "",
                sonKomut = ayar?.SonKomut ?? "",
                otomatik = ayar?.Otomatik ?? false,
                sonBasarili = ayar?.SonBasarili,
                sonDeneme = ayar?.SonDeneme,
                sonHata = ayar?.SonHata ?? "",
            },
            komutlar,
            surumler,
            saklanan = 30,
        });
    }

    /// <summary>
    /// Request body for saving settings; Port falls back to 22 when the client omits it.
    /// </summary>
    public sealed class AyarIstek
    {
        public string? Ip { get; set; }
        public string? Kullanici { get; set; }
        public string? Sifre { get; set; }
        public int Port { get; set; } = 22;
        public string? Komut { get; set; }
        public bool Otomatik { get; set; }
    }

    [HttpPost("ayar")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> AyarKaydet([FromBody] AyarIstek i)
    {
        var ip = (i.Ip ?? "").Trim();
        var (izinli, ad) = await KapsamdaMiAsync(ip);
        if (!izinli) return Yasak();

        var kullanici = (i.Kullanici ?? "").Trim();
        // The username must be 1 to 128 characters after trimming and contain no control
        // characters.
        if (kullanici.Length > 128 || kullanici.Length == 0 || kullanici.Any(char.IsControl))
            return BadRequest(new ApiResponse<string>("SSH kullanıcı adını yazın."));
        if (i.Port is < 1 or > 65535)
            return BadRequest(new ApiResponse<string>("Port 1-65535 arasında olmalı."));
        var komut = (i.Komut ?? "").Trim();
        // An empty command is allowed; any other value must equal one candidate command exactly.
        if (komut.Length > 0 && !AgYapilandirmaOkuyucu.Adaylar.Any(k => k.deyim == komut))
            return BadRequest(new ApiResponse<string>("Komut listedeki seçeneklerden biri olmalı."));

        var e = await _db.AgYedekAyarlari.FirstOrDefaultAsync(x => x.DeviceIp == ip, Ct);
        if (e == null)
        {
            // A new settings row needs a password, but an existing row keeps its stored password
            // when Sifre is empty.
            if (string.IsNullOrEmpty(i.Sifre)) return BadRequest(new ApiResponse<string>("SSH parolasını yazın."));
            e = new AgYedekAyariEntity { DeviceIp = ip };
            _db.AgYedekAyarlari.Add(e);
        }
        // Computed before any field is overwritten, because it compares the old values. Example:
        // stored admin/22, request admin/2222 with no password, so the port differs, the flag is
        // true and the failure state is reset below.
        var kimlikDegisti = e.Kullanici != kullanici || !string.IsNullOrEmpty(i.Sifre) || e.Port != i.Port;
        e.Kullanici = kullanici;
        if (!string.IsNullOrEmpty(i.Sifre))
        {
            if (i.Sifre.Length > 200) return BadRequest(new ApiResponse<string>("Parola çok uzun."));
            // Only the protected form is stored; Getir and AyarSil never need the plain value.
            e.Sifre = _sir.Protect(i.Sifre);
        }
        e.Port = i.Port;
        // A changed command clears SonKomut, so the last-used command no longer refers to a
        // different selection.
        if (e.Komut != komut) e.SonKomut = "";
        e.Komut = komut;
        // Kimlik değişince eski arıza damgaları geçersiz — başa döndür.
        if (kimlikDegisti) { e.ArdisikHata = 0; e.SonHata = ""; e.SonBasarili = null; }
        e.Otomatik = i.Otomatik;
        await _db.SaveChangesAsync(Ct);
        await _log.YazAsync("Ağ cihazı yedek ayarı kaydedildi", "ag", null, ad.Length > 0 ? ad + " (" + ip + ")" : ip,
            $"Kullanıcı: {kullanici}, port: {i.Port}, otomatik: {(i.Otomatik ? "açık" : "kapalı")}", null, null, "ok", null, null, Ct);
        return Ok(new { kaydedildi = true });
    }

    /// <summary>
    /// Body for the manual backup call; a null Ip is trimmed to "" and rejected by the scope check.
    /// </summary>
    public sealed record IpIstek(string Ip);

    /// <summary>Yedeği şimdi alır (elle).</summary>
    [HttpPost("al")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> Al([FromBody] IpIstek i)
    {
        var ip = (i.Ip ?? "").Trim();
        var (izinli, ad) = await KapsamdaMiAsync(ip);
        if (!izinli) return Yasak();

        // The service result is logged as ok or hata and returned with 200 either way, so clients
        // must read Basarili.
        var sonuc = await _servis.YedekAlAsync(ip, Kim, Ct);
        await _log.YazAsync("Ağ cihazı yapılandırması yedeklendi", "ag", null, ad.Length > 0 ? ad + " (" + ip + ")" : ip,
            sonuc.Mesaj, null, null, sonuc.Basarili ? "ok" : "hata", null, null, Ct);
        return Ok(sonuc);
    }

    /// <summary>Bir sürümün metni + önceki sürüme göre satır düzeyinde farkı.</summary>
    [HttpGet("{id:long}")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> Icerik(long id)
    {
        // The version is loaded before the scope check because its DeviceIp decides access.
        var hedef = await _db.AgYapilandirmaYedekleri.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, Ct);
        if (hedef == null) return NotFound(new ApiResponse<string>("Yedek bulunamadı."));
        var (izinli, ad) = await KapsamdaMiAsync(hedef.DeviceIp);
        if (!izinli) return Yasak();

        // Stored contents are protected and must be unprotected before they are returned or
        // compared.
        var icerik = _sir.Unprotect(hedef.Icerik);
        // The previous version is the same device's nearest lower Id, matching the descending-Id
        // order that Getir lists.
        var onceki = await _db.AgYapilandirmaYedekleri.AsNoTracking()
            .Where(x => x.DeviceIp == hedef.DeviceIp && x.Id < id)
            .OrderByDescending(x => x.Id).FirstOrDefaultAsync(Ct);
        // The oldest version has no predecessor, so both diff lists are empty.
        var (eklenen, silinen) = onceki == null
            ? (new List<string>(), new List<string>())
            : AgYapilandirmaOkuyucu.Fark(_sir.Unprotect(onceki.Icerik), icerik);

        await _log.YazAsync("Ağ cihazı yapılandırması görüntülendi", "ag", null, ad.Length > 0 ? ad + " (" + hedef.DeviceIp + ")" : hedef.DeviceIp,
            "Sürüm: " + MerkezKontrol.Shared.Saat.Bicim(hedef.Zaman), null, null, "ok", null, null, Ct);
        // Each diff list is capped at 500 lines, while the counts report the full sizes, so the
        // client can tell when lines were cut off.
        return Ok(new
        {
            id = hedef.Id,
            deviceIp = hedef.DeviceIp,
            ad,
            zaman = hedef.Zaman,
            alan = hedef.Alan,
            komut = hedef.Komut,
            icerik,
            oncekiZaman = onceki?.Zaman,
            eklenen = eklenen.Take(500),
            silinen = silinen.Take(500),
            eklenenSayisi = eklenen.Count,
            silinenSayisi = silinen.Count,
        });
    }

    [HttpDelete("{id:long}")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> Sil(long id)
    {
        // The version is loaded with tracking so that Remove marks this instance for deletion on
        // SaveChangesAsync.
        var e = await _db.AgYapilandirmaYedekleri.FirstOrDefaultAsync(x => x.Id == id, Ct);
        if (e == null) return NotFound(new ApiResponse<string>("Yedek bulunamadı."));
        var (izinli, ad) = await KapsamdaMiAsync(e.DeviceIp);
        if (!izinli) return Yasak();
        _db.AgYapilandirmaYedekleri.Remove(e);
        await _db.SaveChangesAsync(Ct);
        await _log.YazAsync("Ağ cihazı yapılandırma yedeği silindi", "ag", null, ad.Length > 0 ? ad + " (" + e.DeviceIp + ")" : e.DeviceIp,
            "Sürüm: " + MerkezKontrol.Shared.Saat.Bicim(e.Zaman), null, null, "ok", null, null, Ct);
        return Ok(new { silindi = true });
    }

    [HttpDelete("ayar")]
    [RequirePermission("network.manage")]
    public async Task<IActionResult> AyarSil([FromQuery] string ip)
    {
        ip = (ip ?? "").Trim();
        var (izinli, ad) = await KapsamdaMiAsync(ip);
        if (!izinli) return Yasak();
        var e = await _db.AgYedekAyarlari.FirstOrDefaultAsync(x => x.DeviceIp == ip, Ct);
        // With no stored settings the call still succeeds, reports silindi false and writes no log
        // entry.
        if (e == null) return Ok(new { silindi = false });
        _db.AgYedekAyarlari.Remove(e);
        await _db.SaveChangesAsync(Ct);
        await _log.YazAsync("Ağ cihazı yedek ayarı silindi", "ag", null, ad.Length > 0 ? ad + " (" + ip + ")" : ip,
            null, null, null, "ok", null, null, Ct);
        return Ok(new { silindi = true });
    }

    /// <summary>
    /// Summary row for the version list in Getir, without the protected contents.
    /// </summary>
    public sealed record SurumDto(long Id, DateTimeOffset Zaman, string Alan, int Boyut,
                                  int Satir, int Eklenen, int Silinen, string Komut);
}
