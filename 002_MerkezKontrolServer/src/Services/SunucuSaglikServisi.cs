/*
 * Runs a health check of the panel server itself every 15 minutes, starting 4 minutes after
 * startup, and also builds an on-demand summary for a page. Each check reads thresholds, mail
 * recipients and SMS phone numbers from the settings and role tables. It then inspects fixed
 * disks, the last database backup time and software licence expiry dates, and raises alerts. All
 * alerts go through UyarAsync, which sends at most one message per alert key per UTC day, by
 * e-mail and, for selected cases, by SMS. Recipient and phone lists are static fields refreshed
 * only by a successful settings read, so alerts raised when the database cannot be read use the
 * lists from the previous successful check.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Panel sunucusunun KENDİ sağlık durumu: disk, veritabanı erişimi, yedek geçmişi,
/// yazılım lisans süreleri, kurulu sürüm.
/// Panel sunucusundaki disk dolarsa veya veritabanına erişilemezse bütün sistem sessizce durur;
/// bu servis sorun yaklaşınca e-posta/SMS ile ÖNCEDEN haber verir.
/// </summary>
public sealed class SunucuSaglikServisi : BackgroundService
{
    /// <summary>15 dakikada bir denetim.</summary>
    private static readonly TimeSpan Aralik = TimeSpan.FromMinutes(15);

    /// <summary>İsteğe bağlı ayarlar:</summary>
    public const string AnahtarAcik = "ServerHealthEnabled";          // varsayılan: açık
    public const string AnahtarUyariYuzde = "ServerDiskWarnPercent"; // varsayılan 10
    public const string AnahtarKritikYuzde = "ServerDiskCriticalPercent"; // varsayılan 5
    public const string AnahtarSonDurum = "ServerHealthLastStatus";

    private const int VarsayilanUyari = 10;
    private const int VarsayilanKritik = 5;

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly EmailService _mail;
    private readonly SmsServisi _sms;
    private readonly Microsoft.Extensions.Hosting.IHostEnvironment _ortam;
    private readonly Microsoft.Extensions.Logging.ILogger<SunucuSaglikServisi> _logger;

    /// <summary>Anahtar → son uyarı günü; aynı uyarı (mail ve SMS) günde bir kez gönderilir.</summary>
    private readonly ConcurrentDictionary<string, DateTime> _sonUyari = new();
    /// <summary>
    /// These are static, so they are shared across instances and replaced wholesale on each
    /// successful settings read. They are empty until the first such read, and until then UyarAsync
    /// sends neither mail nor SMS.
    /// </summary>
    private static List<string> _sonAlicilar = new();
    private static List<string> _sonTelefonlar = new();

    public SunucuSaglikServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory, EmailService mail,
        SmsServisi sms, Microsoft.Extensions.Hosting.IHostEnvironment ortam, Microsoft.Extensions.Logging.ILogger<SunucuSaglikServisi> logger)
    {
        _dbFactory = dbFactory; _mail = mail; _sms = sms; _ortam = ortam; _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first check waits 4 minutes after start; cancellation during that wait ends the
        // service without running any check.
        try { await Task.Delay(TimeSpan.FromMinutes(4), stoppingToken); } catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failing check is only logged, and the loop still sleeps for Aralik and tries
            // again; only cancellation ends the loop.
            try { await KontrolEtAsync(stoppingToken); }
            catch (Exception ex) { _logger.LogWarning(ex, "[SAGLIK] Kontrol başarısız"); }
            try { await Task.Delay(Aralik, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Sayfa için özet (DB'ye dokunur — sayfa zaten sunucuda, ana DB'ye direkt erişebiliyor).</summary>
    public async Task<SaglikOzeti> OzetAsync(CancellationToken ct = default)
    {
        var ozet = new SaglikOzeti
        {
            Surum = typeof(SunucuSaglikServisi).Assembly.GetName().Version?.ToString() ?? "?",
            CalismaSuresiSaat = Math.Round((DateTime.Now - Process.GetCurrentProcess().StartTime).TotalHours, 1),
            Diskler = Diskler()
        };
        try
        {
            using var db = await _dbFactory.CreateDbContextAsync(ct);
            ozet.AjanSayisi = await db.Agents.CountAsync(ct);
            ozet.VeritabaniTamam = true;
            var yedek = await db.AppSettings.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == "DbBackupLastRun", ct);
            // A missing row or an unparsable value leaves SonYedek and YedekYasiSaat null, so the
            // backup age then plays no part in the status.
            if (DateTimeOffset.TryParse(yedek?.Value, out var yedekZaman))
            {
                ozet.SonYedek = yedekZaman;
                ozet.YedekYasiSaat = (int)(DateTimeOffset.UtcNow - yedekZaman).TotalHours;
            }
        }
        catch (Exception ex) { ozet.VeritabaniTamam = false; ozet.Hata = HataCevirici.Turkce(ex); }
        // The certificate's remaining days are read from SertifikaUyariServisi.Durum and feed the
        // 14-day warning below.
        var sert = SertifikaUyariServisi.Durum();
        ozet.SertifikaKalanGun = sert.KalanGun;

        // With no readable fixed disk the narrowest free share counts as 100%, so disks cannot
        // raise the status.
        var enDarBos = ozet.Diskler.Count > 0 ? ozet.Diskler.Min(d => d.BosYuzde) : 100;
        // This uses the built-in 10/5 defaults, not the configured thresholds. The status is
        // kritik if the database failed or the narrowest disk is below 5%. Otherwise it is uyari
        // if that disk is below 10%, the backup is older than 48 hours or the certificate has 14
        // days or fewer; otherwise ok. For example, a healthy database with disks at 40% and 7%
        // gives uyari.
        ozet.Durum = ozet.VeritabaniTamam && enDarBos >= VarsayilanKritik ? (enDarBos < VarsayilanUyari ? "uyari"
            : ozet.YedekYasiSaat is > 48 || ozet.SertifikaKalanGun is <= 14 ? "uyari" : "ok") : "kritik";
        return ozet;
    }

    public static List<DiskDurumu> Diskler()
    {
        var liste = new List<DiskDurumu>();
        try
        {
            // Only ready fixed drives are counted. An exception while enumerating returns the
            // drives gathered so far, possibly none.
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
            {
                // For example, 40 GiB free of 500 GiB gives 8; a zero total size counts as fully
                // free.
                var bosYuzde = d.TotalSize > 0 ? (int)Math.Round(100.0 * d.AvailableFreeSpace / d.TotalSize) : 100;
                // Sizes are divided by 2^30 bytes, so the GB figures are binary gibibytes rounded
                // to one decimal.
                liste.Add(new DiskDurumu(d.Name, Math.Round(d.TotalSize / 1.073741824e9, 1), Math.Round(d.AvailableFreeSpace / 1.073741824e9, 1), bosYuzde));
            }
        }
        catch { }
        return liste;
    }

    public sealed record DiskDurumu(string Ad, double ToplamGb, double BosGb, int BosYuzde);

    public sealed class SaglikOzeti
    {
        public string Durum { get; set; } = "ok"; // ok | uyari | kritik
        public string Surum { get; set; } = "";
        public double CalismaSuresiSaat { get; set; }
        public bool VeritabaniTamam { get; set; }
        public int AjanSayisi { get; set; }
        public DateTimeOffset? SonYedek { get; set; }
        public int? YedekYasiSaat { get; set; }
        public int? SertifikaKalanGun { get; set; }
        public List<DiskDurumu> Diskler { get; set; } = new();
        public string? Hata { get; set; }
    }

    /// <summary>Tek bir denetim; ExecuteAsync bunu 15 dk aralıkla çağırır.</summary>
    private async Task KontrolEtAsync(CancellationToken ct)
    {
        int uyariSinir = VarsayilanUyari;
        int kritikSinir = VarsayilanKritik;
        bool acik = true;
        try
        {
            using var db = await _dbFactory.CreateDbContextAsync(ct);
            var ayar = await db.AppSettings.AsNoTracking()
                .Where(s => s.Key == AnahtarAcik || s.Key == AnahtarUyariYuzde || s.Key == AnahtarKritikYuzde || s.Key == "ItNotificationEmails")
                .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
            // Monitoring stays on unless the setting is exactly "false", ignoring case; a missing
            // or any other value means on.
            acik = !ayar.TryGetValue(AnahtarAcik, out var ac) || !ac.Equals("false", StringComparison.OrdinalIgnoreCase);
            // Values that are not integers or fall outside 1–89 keep the defaults. The warning and
            // critical limits are not compared with each other.
            if (ayar.TryGetValue(AnahtarUyariYuzde, out var u) && int.TryParse(u, out var uv) && uv is > 0 and < 90) uyariSinir = uv;
            if (ayar.TryGetValue(AnahtarKritikYuzde, out var k) && int.TryParse(k, out var kv) && kv is > 0 and < 90) kritikSinir = kv;

            // E-mail recipients come from the ItNotificationEmails setting as split by
            // TesisBildirimServisi.Ayikla.
            _sonAlicilar = TesisBildirimServisi.Ayikla(ayar.GetValueOrDefault("ItNotificationEmails"));

            // Sunucu sağlığı SMS'leri, ayarları yönetme yetkisi olan aktif kullanıcıların telefonlarına gider.
            var telefonlar = await db.AppUserRoles.AsNoTracking()
                .Where(ur => ur.User.IsActive && ur.User.Phone != ""
                          && ur.Role.RolePermissions.Any(p => p.Permission == "*" || p.Permission == "settings.manage"))
                .Select(ur => ur.User.Phone)
                .Distinct()
                .ToListAsync(ct);
            _sonTelefonlar = SmsServisi.Temizle(telefonlar);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SAGLIK] Veritabanina erisilemiyor");
            // The database alert also sends SMS. The method returns right after it, so no other
            // check runs this round. Because `acik` has not been read yet, this alert goes out
            // even when monitoring is switched off.
            await UyarAsync("veritabani", "Merkez Kontrol: SUNUCU VERITABANINA ERISEMIYOR",
                $"<p><b>Sunucu veritabanına erişemiyor.</b></p><p>{WebUtility.HtmlEncode(HataCevirici.Turkce(ex))}</p>"
                + "<p>MySQL servisi çalışmıyor ya da bağlantı bilgileri değişmiş olabilir. Bu durumda panel ve ajan kayıtları güncellenmez.</p>",
                "Merkez Kontrol: sunucu VERITABANINA ERISEMIYOR. MySQL servisini kontrol edin.", ct, smsGonder: true);
            return;
        }

        // Switching monitoring off skips the disk, backup and licence checks, but not the database
        // alert above.
        if (!acik) return;

        // ---------------- Disk ----------------
        foreach (var disk in Diskler())
        {
            // With limits of 10 and 5, a disk at 12% is skipped, one at 8% warns by mail only, and
            // one at 5% is critical and also sends SMS. Each drive has its own key, so each gets
            // its own daily alert.
            if (disk.BosYuzde > uyariSinir) continue;
            var kritik = disk.BosYuzde <= kritikSinir;
            var anahtar = "disk:" + disk.Ad;
            var konu = $"Merkez Kontrol: sunucu diski {(kritik ? "KRITIK" : "azalıyor")} ({disk.Ad} %{disk.BosYuzde})";
            var govde = $"<p>Sunucu diski <b>{disk.Ad}</b> üzerinde boş alan <b>%{disk.BosYuzde}</b> "
                      + $"({disk.BosGb} GB / {disk.ToplamGb} GB).</p>"
                      + "<p>Disk dolduğunda veritabanı yazamaz, yedek alınamaz ve ajan dağıtımı durur. "
                      + "Eski yedekleri, yazılım deposunu ve log tablolarını gözden geçirin (Ayarlar → Log Saklama / Veritabanı Yedekleme).</p>";
            await UyarAsync(anahtar, konu, govde, $"Merkez Kontrol: sunucu diski {disk.Ad} %{disk.BosYuzde} bos kaldi.", ct, smsGonder: kritik);
        }

        // --------------- Veritabanı / yedek ---------------
        try
        {
            using var db = await _dbFactory.CreateDbContextAsync(ct);
            var yedek = await db.AppSettings.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == "DbBackupLastRun", ct);
            // A missing row or an unparsable timestamp is reported as a backup never taken, by
            // mail only.
            if (yedek is null || !DateTimeOffset.TryParse(yedek.Value, out var yedekZaman))
            {
                await UyarAsync("yedek:hic", "Merkez Kontrol: veritabanı yedeği hiç alınmamış",
                    "<p>Veritabanı yedeği <b>hiç alınmamış</b>. Ayarlar → Veritabanı Yedekleme"
                    + " bölümünden klasörü verip \"Şimdi yedekle\" ile doğrulayın.</p>",
                    "Merkez Kontrol: veritabani yedegi hic alinmamis.", ct);
            }
            else if ((DateTimeOffset.UtcNow - yedekZaman).TotalHours > 48)
            {
                // Hours are truncated, so 49.9 hours shows as 49. This case sends mail and SMS.
                var saat = (int)(DateTimeOffset.UtcNow - yedekZaman).TotalHours;
                await UyarAsync("yedek:eski", $"Merkez Kontrol: veritabanı yedeği {saat} saattir alınmıyor",
                    $"<p>Son başarılı yedek <b>{saat} saat</b> önce ({yedekZaman.ToLocalTime():dd.MM.yyyy HH:mm}).</p>"
                    + "<p>Gece işi çalışmamış ya da hedef klasöre yazılamıyor olabilir.</p>",
                    $"Merkez Kontrol: veritabani yedegi {saat} saattir alinmiyor.", ct, smsGonder: true);
            }

            // The licence check shares this context and this try block, so a failure in either is
            // only logged.
            await LisansUyarisiAsync(db, ct);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[SAGLIK] Yedek/lisans kontrolü başarısız"); }
    }

    /// <summary>Süresi 60 gün içinde dolacak ya da son 7 gün içinde dolmuş yazılım lisanslarını
    /// tek mailde bildirir; uyarı anahtarı en yakın lisansa göre 7, 30 veya 60 eşiğini taşır.</summary>
    private async Task LisansUyarisiAsync(MerkezKontrolDbContext db, CancellationToken ct)
    {
        var bugun = DateTime.UtcNow.Date;
        var kayitlar = await db.YazilimLisanslari.AsNoTracking()
            .Where(l => l.ExpiryDate != null)
            .Select(l => new { l.Name, l.ExpiryDate, l.Supplier, l.FacilityId, l.OwnedCount })
            .ToListAsync(ct);
        // Remaining days are whole UTC calendar days. Licences expiring within 60 days or expired
        // up to 7 days ago are kept, nearest first.
        var yaklasan = kayitlar.Select(l => new
        {
            l.Name, l.Supplier, l.OwnedCount,
            Kalan = (l.ExpiryDate!.Value.Date - bugun).Days
        })
        .Where(l => l.Kalan <= 60 && l.Kalan >= -7)
        .OrderBy(l => l.Kalan).ToList();
        // With nothing in range, no licence mail is sent.
        if (yaklasan.Count == 0) return;

        // The nearest licence sets the threshold: 25 days gives 30, and -3 gives 7. Because the
        // key carries the threshold, crossing from 30 to 7 sends a new mail even if the 30 alert
        // went out the same day.
        var esik = yaklasan.Min(l => l.Kalan) <= 7 ? 7 : yaklasan.Min(l => l.Kalan) <= 30 ? 30 : 60;
        var govde = "<p>Süresi yaklaşan yazılım lisansları:</p><ul>" + string.Join("", yaklasan.Select(l =>
            $"<li>{WebUtility.HtmlEncode(l.Name)} — " +
            (l.Kalan < 0 ? $"<b>süresi {-l.Kalan} gün önce doldu</b>" : $"<b>{l.Kalan} gün</b> kaldı")
            + (string.IsNullOrWhiteSpace(l.Supplier) ? "" : $" (tedarikçi: {WebUtility.HtmlEncode(l.Supplier)})")
            + $" — {l.OwnedCount} adet</li>")) + "</ul><p>Yazılım Lisans Takibi sayfasından güncelleyebilirsiniz.</p>";
        // The SMS text is null, so licence alerts are sent by mail only.
        await UyarAsync($"lisans:{esik}", $"Merkez Kontrol: {yaklasan.Count} lisansın süresi yaklaşıyor", govde, null, ct);
    }

    private async Task UyarAsync(string anahtar, string konu, string govde, string? smsMetni, CancellationToken ct, bool smsGonder = false)
    {
        var bugun = DateTime.UtcNow.Date;
        // Deduplication is by UTC date and held in memory, so a restart clears it. The entry is
        // written before sending, so a failed send is not retried until the next UTC day.
        if (_sonUyari.TryGetValue(anahtar, out var o) && o == bugun) return;
        _sonUyari[anahtar] = bugun;
        _logger.LogWarning("[SAGLIK] {Konu}", konu);
        // Mail goes out only when there are recipients; send errors are logged rather than thrown,
        // so the caller moves on to its next alert.
        try { if (_sonAlicilar.Count > 0) await _mail.SendAsync(_sonAlicilar, "[Merkez Kontrol] " + konu, govde, mailType: "saglik"); }
        catch (Exception ex) { _logger.LogWarning(ex, "[SAGLIK] Posta gönderilemedi"); }
        // SMS needs the flag, a non-null text and at least one phone number; errors are logged and
        // do not stop the check.
        try { if (smsGonder && smsMetni is not null && _sonTelefonlar.Count > 0) await _sms.GonderAsync(_sonTelefonlar, smsMetni, "saglik", ct); }
        catch (Exception ex) { _logger.LogWarning(ex, "[SAGLIK] SMS gönderilemedi"); }
    }
}
