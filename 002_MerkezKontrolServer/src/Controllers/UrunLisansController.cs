/*
 * Exposes the product-license state held by LisansServisi to the web UI: an anonymous summary for
 * the header badge, an administrator detail view, .klisans upload, an on-demand online check,
 * registration info with a QR code, the demo application and activation of a demo with an e-mailed
 * code. All actions except Ozet and Detay carry RequirePermission("productlicense.manage"). Detay
 * checks the same permission itself through YetkiVarMi and answers Forbid otherwise. Upload and
 * demo activation write to the operation log through IslemLogServisi and, on success, call
 * TerminalSayisiniTazele so later terminal counts reflect the new license. Users are counted
 * through a DbContext created per call from the factory.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// Ürün lisansı (.klisans) yönetimi API'si.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public sealed class UrunLisansController : ControllerBase
{
    /// <summary>
    /// Injected services: the license service whose state every endpoint reads, the permission
    /// check used by Detay, the operation log and the context factory used to count active users.
    /// </summary>
    private readonly LisansServisi _lisans;
    private readonly PermissionService _yetki;
    private readonly IslemLogServisi _log;
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<UrunLisansController> _logger;

    public UrunLisansController(
        LisansServisi lisans,
        PermissionService yetki,
        IslemLogServisi log,
        IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        ILogger<UrunLisansController> logger)
    {
        _lisans = lisans;
        _yetki = yetki;
        _log = log;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    // ==========================================================================
    // ÖZET (herkes; header rozeti için)
    // Boş veya sorunlu lisansta bile 200 döner.
    // ==========================================================================
    [HttpGet("ozet")]
    [Microsoft.AspNetCore.Authorization.AllowAnonymous]
    [Microsoft.AspNetCore.Mvc.ResponseCache(NoStore = true, Location = Microsoft.AspNetCore.Mvc.ResponseCacheLocation.None)]
    public IActionResult Ozet()
    {
        // GecerliMi returns validity and gives the reason in durum, which is sent as hata. The
        // fixed demoTerminal 10 and demoGun 30 repeat the values sent by KayitBilgi.
        var gecerli = _lisans.GecerliMi(out var durum);
        return Ok(new
        {
            gecerli,
            hata = durum,
            demo = _lisans.DemoKipi,
            demoTerminal = 10,
            terminalSinir = _lisans.MaxTerminal,
            lisansVar = _lisans.Yuklendi,
            acikAnahtarVar = LisansServisi.AcikAnahtarVar,
            makineKimligi = _lisans.MakineKimligi,
            kalanGun = _lisans.KalanGun(),
            demoGun = 30,
            demoKalanGun = _lisans.DemoKalanGun,
            demoSuresiDoldu = _lisans.DemoSuresiDoldu,
            kayitGerekli = _lisans.KayitGerekli,
            demoLisansi = _lisans.DemoLisansi,
        });
    }

    // ==========================================================================
    // DETAY (yönetici — productlicense.manage; dosyanın nereden yüklendiği ve resmî
    // sunucudan anlık/son başarılı kontrol durumu gibi iç bilgiyi açar)
    // ==========================================================================
    [HttpGet("detay")]
    public async Task<IActionResult> Detay(CancellationToken ct)
    {
        // Without a user name or the productlicense.manage permission the caller gets 403 instead
        // of the internal license details.
        if (!await YetkiVarMi()) return Forbid();

        // The active license may be null; the lisans block below is then sent as null.
        var l = _lisans.AktifLisans;
        var terminal = await _lisans.TerminalSayisiAsync(ct);
        // If counting active users fails, kullanici is set to -1 and the rest of the detail is
        // still returned, so the UI can tell "unknown" apart from zero.
        int kullanici;
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            kullanici = await db.AppUsers.CountAsync(u => u.IsActive, ct);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[LISANS] Kullanici sayisi okunamadi"); kullanici = -1; }

        // Latest online-validation status, copied into the dogrulama block; for the address only
        // whether one is configured is sent, not the address itself.
        var d = _lisans.Dogrulama;
        return Ok(new
        {
            gecerli = _lisans.GecerliMi(out var durum),
            hata = durum,
            demo = _lisans.DemoKipi,
            demoTerminal = 10,
            acikAnahtarVar = LisansServisi.AcikAnahtarVar,
            makineKimligi = _lisans.MakineKimligi,
            cevrimiciKontrolAcik = _lisans.CevrimiciKontrolAcik,
            dogrulamaAdresiTanimli = !string.IsNullOrWhiteSpace(_lisans.DogrulamaAdresi),
            cevrimdisiToleransGun = (int)LisansServisi.CevrimdisiTolerans.TotalDays,
            lisans = l == null ? null : new
            {
                lisansKodu = l.LisansKodu,
                urunAdi = l.UrunAdi,
                lisansTipi = l.LisansTipi,
                baslangicTarihi = l.BaslangicTarihi,
                bitisTarihi = l.BitisTarihi,
                olusturmaTarihi = l.OlusturmaTarihi,
                firmaAdi = l.FirmaAdi,
                firmaAdres = l.FirmaAdres,
                firmaTelefon = l.FirmaTelefon,
                vergiNo = l.VergiNo,
                vergiDairesi = l.VergiDairesi,
                bayiFirmaAdi = l.BayiFirmaAdi,
                bayiTelefon = l.BayiTelefon,
                bayiEmail = l.BayiEmail,
                maxTerminal = l.MaxTerminal,
                maxKullanici = l.MaxKullanici,
                makineKimligi = l.MakineKimligi,
                kalanGun = _lisans.KalanGun(),
            },
            kullanim = new
            {
                terminal,
                terminalSinir = _lisans.MaxTerminal,
                kullanici,
                kullaniciSinir = _lisans.MaxKullanici,
            },
            dogrulama = new
            {
                sonDurum = d.SonDurum,
                sonHata = d.SonHata,
                sunucuBitisTarihi = d.SunucuBitisTarihi,
                dosyaGuncel = d.DosyaGuncel,
                sonBasarili = d.SonBasarili,
                sonDeneme = d.SonDeneme,
            },
        });
    }

    // ==========================================================================
    // YÜKLE (productlicense.manage)
    // ==========================================================================
    [HttpPost("yukle")]
    [RequirePermission("productlicense.manage")]
    [Microsoft.AspNetCore.Mvc.RequestSizeLimit(2_000_000)]
    public async Task<IActionResult> Yukle(IFormFile dosya, CancellationToken ct)
    {
        // A missing or zero-length upload is rejected before anything is read.
        if (dosya == null || dosya.Length == 0)
            return BadRequest(new { hata = "Lütfen .klisans dosyasını seçin." });

        // The whole file is buffered in memory; RequestSizeLimit caps the request at 2,000,000
        // bytes.
        using var ms = new MemoryStream();
        await dosya.CopyToAsync(ms, ct);

        // The previous license code is read before KaydetAsync replaces it, so the success log can
        // record old and new codes side by side.
        var oncekiKod = _lisans.AktifLisans?.LisansKodu;
        var (tamam, hata) = await _lisans.KaydetAsync(ms.ToArray(), ct);
        // A rejected file is logged with its name and the service's error, then returned as 400
        // with a default message if the error is null.
        if (!tamam)
        {
            await _log.YazAsync("UrunLisansYukleReddedildi", "Sistem", null, null,
                $"Dosya: {dosya.FileName} — {hata}", null, null, "hata", null, null, ct);
            return BadRequest(new { hata = hata ?? "Lisans doğrulanamadı." });
        }

        // Refreshed only after a successful save, so the terminal count is recomputed against the
        // new license's limits.
        _lisans.TerminalSayisiniTazele();
        await _log.YazAsync("UrunLisansYuklendi", "Sistem", null, null,
            _lisans.Ozet(), oncekiKod ?? "(lisans yok)",
            _lisans.AktifLisans?.LisansKodu, "ok", null, null, ct);

        return Ok(new { mesaj = "Lisans yüklendi.", ozet = _lisans.Ozet() });
    }

    // ==========================================================================
    // KONTROL (productlicense.manage) — çevrimiçi lisans kontrolünü hemen
    // çalıştırır ve sonucu döner. Çevrimiçi kontrol kapalıysa veya lisans yüklü
    // değilse hata.
    // ==========================================================================
    [HttpPost("kontrol")]
    [RequirePermission("productlicense.manage")]
    public async Task<IActionResult> Kontrol(CancellationToken ct)
    {
        // Lisans sunucusu aşırı yüklenmesin: dakikada en fazla bir deneme (başarısız olanlar da sayılır)
        var d = _lisans.Dogrulama;
        // Example: if the last attempt was 45 seconds ago the call is refused; at 60 seconds or
        // more it goes through.
        if (d.SonDeneme.HasValue && (Saat.Simdi - d.SonDeneme.Value).TotalSeconds < 60)
            return BadRequest(new { hata = "Kontrol az önce yapıldı; bir dakika sonra tekrar deneyin." });

        // A null reply means no check ran, which per the message is either online checking
        // disabled or no license loaded.
        var yanit = await _lisans.KontrolEtAsync(ct);
        if (yanit is null)
            return BadRequest(new { hata = "Çevrimiçi kontrol kapalı (Lisans:DogrulamaAdresi boş) veya lisans yüklü değil." });
        // A reply with a null Durum means the server was not reached, and its Hata is passed
        // through to the client.
        if (yanit.Durum is null)
            return BadRequest(new { hata = $"Lisans sunucusuna ulaşılamadı: {yanit.Hata}" });

        // Only status, the server's end date and whether the local file is up to date are
        // returned.
        return Ok(new { durum = yanit.Durum, bitisTarihi = yanit.BitisTarihi, guncel = yanit.Guncel });
    }

    // ==========================================================================
    // KAYIT BİLGİSİ (productlicense.manage) — makine kimliği, kayıt adresi ve
    // karekodu, aydınlatma metni adresi.
    // ==========================================================================
    [HttpGet("kayit-bilgi")]
    [RequirePermission("productlicense.manage")]
    [Microsoft.AspNetCore.Mvc.ResponseCache(NoStore = true, Location = Microsoft.AspNetCore.Mvc.ResponseCacheLocation.None)]
    public IActionResult KayitBilgi()
    {
        // The registration web address is built from the running version, and the same string is
        // encoded into the QR code.
        var url = _lisans.DemoWebAdresi(SurumDenetimServisi.Mevcut);

        // If QR generation throws, the failure is logged and qrPng stays null while the rest of
        // the response is still sent.
        string? karekodBase64 = null;
        try
        {
            using var gen = new QRCoder.QRCodeGenerator();
            using var veri = gen.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.M);
            using var png = new QRCoder.PngByteQRCode(veri);
            // Error-correction level M and 6 pixels per module; the PNG bytes are sent as Base64.
            karekodBase64 = Convert.ToBase64String(png.GetGraphic(6));
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[LISANS] Kayit karekodu uretilemedi"); }

        return Ok(new
        {
            makineKimligi = _lisans.MakineKimligi,
            webAdresi = url,
            qrPng = karekodBase64,
            aydinlatmaAdresi = _lisans.AydinlatmaAdresi,
            demoGun = 30,
            demoTerminal = 10,
            yuklemeHatasi = _lisans.YuklemeHatasi,
        });
    }

    // ==========================================================================
    // DEMO BAŞVURU (productlicense.manage) — kayıt formunu lisans sunucusuna iletir.
    // ==========================================================================
    [HttpPost("demo-basvuru")]
    [RequirePermission("productlicense.manage")]
    public async Task<IActionResult> DemoBasvuru([FromBody] LisansServisi.DemoBasvuruBilgi? bilgi, CancellationToken ct)
    {
        // A missing body and a missing disclosure consent are both rejected before anything is
        // sent to the license server.
        if (bilgi == null) return BadRequest(new { hata = "Form boş geldi." });
        if (!bilgi.KvkkOnay) return BadRequest(new { hata = "Devam etmek için aydınlatma metnini onaylamanız gerekiyor." });

        // The application is forwarded together with the running version.
        var cevap = await _lisans.DemoBasvurAsync(bilgi, SurumDenetimServisi.Mevcut, ct);

        // Every attempt is logged with organization, e-mail and the server's message, marked ok or
        // hata.
        await _log.YazAsync("UrunKayitBasvuru", "Sistem", null, null,
            $"{bilgi.Kurum} — {bilgi.Email} — {cevap.Mesaj}",
            null, null, cevap.Basarili ? "ok" : "hata", null, null, ct);

        // ulasilamadi lets the client tell an unreachable server apart from a refusal.
        if (!cevap.Basarili) return BadRequest(new { hata = cevap.Mesaj, ulasilamadi = cevap.Ulasilamadi });
        return Ok(new { mesaj = cevap.Mesaj });
    }

    // ==========================================================================
    // DEMO ETKİNLEŞTİR (productlicense.manage) — e-postadaki 6 haneli kodla demo
    // lisansını etkinleştirir.
    // ==========================================================================
    public sealed class EtkinlestirIstek { public string? Kod { get; set; } }

    [HttpPost("demo-etkinlestir")]
    [RequirePermission("productlicense.manage")]
    public async Task<IActionResult> DemoEtkinlestir([FromBody] EtkinlestirIstek? istek, CancellationToken ct)
    {
        // Non-digit characters are discarded first, so "123 456" and "123-456" both become
        // "123456".
        var rakamlar = new string((istek?.Kod ?? "").Where(char.IsDigit).ToArray());
        // Anything other than exactly six digits is rejected without contacting the service.
        if (rakamlar.Length != 6) return BadRequest(new { hata = "E-postadaki 6 haneli kodu yazın." });

        var cevap = await _lisans.DemoEtkinlestirAsync(rakamlar, ct);
        // Success and refusal are logged under separate operation names; on success the new
        // license summary is logged instead of the message.
        await _log.YazAsync(cevap.Basarili ? "UrunKayitEtkinlestirildi" : "UrunKayitEtkinlestirmeReddedildi", "Sistem", null, null,
            cevap.Basarili ? _lisans.Ozet() : cevap.Mesaj,
            null, null, cevap.Basarili ? "ok" : "hata", null, null, ct);

        if (!cevap.Basarili) return BadRequest(new { hata = cevap.Mesaj, ulasilamadi = cevap.Ulasilamadi });

        // Runs only after a successful activation, matching what Yukle does after a successful
        // upload.
        _lisans.TerminalSayisiniTazele();
        return Ok(new { mesaj = cevap.Mesaj, ozet = _lisans.Ozet() });
    }

    /// <summary>
    /// Manual permission check used by Detay.
    /// </summary>
    private async Task<bool> YetkiVarMi()
    {
        var login = User.Identity?.Name;
        if (string.IsNullOrEmpty(login)) return false;
        return await _yetki.HasPermissionAsync(login, "productlicense.manage");
    }
}
