/*
 * Runs a hosted background loop that starts three minutes after startup and repeats every six
 * hours. Each pass reads the server's HTTPS certificate through a shared static
 * ServerCertificateResolver and maps the days left onto the threshold ladder. It then emails the
 * IT list and, at seven days or fewer, texts users who hold settings rights. A marker made of
 * threshold and UTC date is kept in AppSettings so repeat passes on the same day send nothing new.
 * Durum is public and static, so status can be read without this instance, but it reports no
 * certificate until a constructor has created the resolver.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// HTTPS sertifikasının sona ereceği tarihi izler ve yaklaştıkça personeli
/// uyarır. Sertifika dolunca ajanlar sunucuyla bağlantı kuramaz; uyarı alan
/// teknisyen süre dolmadan yeni sertifikayı kurabilir.
/// </summary>
public sealed class SertifikaUyariServisi : BackgroundService
{
    /// <summary>En son gönderilen uyarının eşiği ve günü — aynı eşik için günde bir kez.</summary>
    public const string AnahtarSonUyari = "CertWarnLastThreshold";
    /// <summary>
    /// Kept in descending order. KontrolEtAsync picks the smallest threshold that is still at least
    /// the remaining days.
    /// </summary>
    private static readonly int[] Esikler = { 30, 14, 7, 3, 1 };

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly EmailService _mail;
    private readonly SmsServisi _sms;
    private readonly ILogger<SertifikaUyariServisi> _logger;

    /// <summary>
    /// Sunucunun kullandığı sertifika. Resolver sertifikayı belirli aralıklarla
    /// yeniden tarıyor (bkz. ServerCertificateResolver.Current).
    /// </summary>
    private static ServerCertificateResolver? _cozucu;

    public SertifikaUyariServisi(
        IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        EmailService mail, SmsServisi sms,
        IConfiguration config, ILogger<SertifikaUyariServisi> logger)
    {
        _dbFactory = dbFactory;
        _mail = mail;
        _sms = sms;
        _logger = logger;
        // The resolver is static and shared, and ??= keeps the first one built. Configuration
        // passed to any later instance is ignored.
        _cozucu ??= new ServerCertificateResolver(config);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A stop requested during this first wait ends the service without running a single check.
        try { await Task.Delay(TimeSpan.FromMinutes(3), stoppingToken); } catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Any failure in a pass, such as database, mail or SMS, is only logged, so the loop
            // keeps running and tries again six hours later.
            try { await KontrolEtAsync(stoppingToken); }
            catch (Exception ex) { _logger.LogWarning(ex, "[SERTIFIKA] Kontrol başarısız"); }

            // Sertifika 1-2 gün önce, yeni gelince değişmiş olabilir — sık kontrol.
            try { await Task.Delay(TimeSpan.FromHours(6), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    public static SertifikaDurumu Durum()
    {
        try
        {
            var cert = _cozucu?.Current;
            if (cert is null) return new SertifikaDurumu(false, "", "", null, null);
            // Floor rounds toward negative infinity. For example, 2.7 days left gives 2, and half
            // a day past expiry gives -1. NotAfter is in local time, so it is compared with
            // DateTime.Now.
            var kalan = (int)Math.Floor((cert.NotAfter - DateTime.Now).TotalDays);
            return new SertifikaDurumu(true, cert.Subject, cert.Thumbprint, cert.NotAfter, kalan);
        }
        catch
        {
            // Any exception from the resolver is reported the same way as a missing certificate.
            return new SertifikaDurumu(false, "", "", null, null);
        }
    }

    public sealed record SertifikaDurumu(bool Var, string Konu, string ParmakIzi, DateTime? Bitis, int? KalanGun);

    private async Task KontrolEtAsync(CancellationToken ct)
    {
        var durum = Durum();
        // Sertifika okunamadıysa burada uyarılacak bir şey yok.
        if (!durum.Var || durum.KalanGun is null) return;

        var kalan = durum.KalanGun.Value;
        // Worked cases: kalan=5 matches 30, 14 and 7, so the threshold is 7. kalan=40 matches
        // nothing, so the default 0 applies and the method returns. kalan<=0 matches every entry,
        // so the threshold is 1.
        var esik = Esikler.Where(e => kalan <= e).DefaultIfEmpty(0).Min();
        // Dolduysa (kalan <= 0) her durumda uyar.
        if (esik == 0 && kalan > 0) return; // henüz uyarı eşiği yok

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Because the UTC date is part of the marker, each new day inside the 30-day window
        // produces a new marker and another warning. The threshold part adds a second send only
        // when the band changes within one day.
        var isaret = $"{esik}|{DateTime.UtcNow:yyyy-MM-dd}"; // günde bir kez tekrarlar
        var kayit = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == AnahtarSonUyari, ct);
        // When no row exists, null never equals the marker, so the warning goes out.
        if (kayit?.Value == isaret) return;

        var adresler = await AdreslerAsync(db, ct);
        var baslik = kalan > 0
            ? $"[Merkez Kontrol] HTTPS sertifikasının bitmesine {kalan} gün kaldı"
            : $"[Merkez Kontrol] HTTPS SERTİFİKASININ SÜRESİ DOLDU — ajanlar bağlanamaz";
        // Only the subject is HTML-encoded. The expiry date is formatted in the certificate's
        // local time.
        var govde = $@"
<div style='font-family:Segoe UI,Tahoma,sans-serif;'>
  <h3>{(kalan <= 0 ? "Sertifikanın süresi doldu" : $"Sertifika {kalan} gün sonra bitiyor")}</h3>
  <p>Sertifika: <b>{WebUtility.HtmlEncode(durum.Konu)}</b><br/>
     Bitiş: <b>{durum.Bitis:dd.MM.yyyy HH:mm}</b><br/>
     Parmak izi: <code>{durum.ParmakIzi}</code></p>
  <p><b>Önemli:</b> sertifika dolduğunda ajanlar sunucuya bağlanamaz; panelde
     makineler teker teker çevrimdışı görünür. Yeni sertifikayı sunucunun
     <i>LocalMachine</i> deposuna kurun — sunucu 10 dakika içinde kendiliğinden
     yeni sertifikaya geçer, yeniden başlatmaya gerek yoktur.</p>
</div>";

        // Email and SMS are independent, so an empty address list does not stop the SMS branch.
        if (adresler.Count > 0)
            await _mail.SendAsync(adresler, baslik, govde, "sertifika", true);

        // SMS yalnız acil durumda: 7 gün ve altı.
        if (kalan <= 7)
        {
            var telefonlar = await TelefonlarAsync(db, ct);
            if (telefonlar.Count > 0)
            {
                var metin = kalan > 0
                    ? $"Merkez Kontrol: HTTPS sertifikasinin bitmesine {kalan} gun kaldi."
                    : $"Merkez Kontrol: HTTPS sertifikasinin suresi DOLDU, ajanlar baglanamaz.";
                await _sms.GonderAsync(telefonlar, metin, "sertifika", ct);
            }
        }

        // The marker is written only after sending. If a send throws, nothing is saved, and the
        // next pass retries with the same marker.
        if (kayit is null)
            db.AppSettings.Add(new AppSettingEntity { Key = AnahtarSonUyari, Value = isaret, UpdatedAt = DateTimeOffset.UtcNow });
        else { kayit.Value = isaret; kayit.UpdatedAt = DateTimeOffset.UtcNow; }
        await db.SaveChangesAsync(ct);

        _logger.LogWarning("[SERTIFIKA] Uyarı gönderildi: {Kalan} gün kaldı ({Bitis:dd.MM.yyyy})", kalan, durum.Bitis);
    }

    /// <summary>
    /// IT bildirim listesi — sertifika "sistem sağlığı" konusu olduğundan ayar noktası
    /// orası; ayrı bir ayar daha eklenmedi.
    /// </summary>
    private static async Task<List<string>> AdreslerAsync(MerkezKontrolDbContext db, CancellationToken ct)
    {
        var ham = await db.AppSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Key == "ItNotificationEmails", ct);
        // Parsing of the stored raw value is handed to TesisBildirimServisi.Ayikla, and a missing
        // row passes null.
        return TesisBildirimServisi.Ayikla(ham?.Value);
    }

    /// <summary>Ayarlar yetkisi olan personelin cep telefonları (SMS için).</summary>
    private static async Task<List<string>> TelefonlarAsync(MerkezKontrolDbContext db, CancellationToken ct)
    {
        // Keeps active users with a non-empty phone whose role grants "*" or "settings.manage".
        // Distinct removes repeats when one user holds several matching roles.
        var ham = await db.AppUserRoles.AsNoTracking()
            .Where(ur => ur.User.IsActive && ur.User.Phone != ""
                         && ur.Role.RolePermissions.Any(p => p.Permission == "*" || p.Permission == "settings.manage"))
            .Select(ur => ur.User.Phone)
            .Distinct()
            .ToListAsync(ct);
        return SmsServisi.Temizle(ham);
    }
}
