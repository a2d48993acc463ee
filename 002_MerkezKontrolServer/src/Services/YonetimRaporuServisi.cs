/*
 * Emails a monthly management summary as HTML, either on a schedule or on demand. ExecuteAsync
 * waits six minutes after startup, then calls GerekiyorsaGonderAsync once an hour. That method
 * reads the YonetimRaporu* settings and returns early unless the report is enabled, the
 * Istanbul-time day and hour match, and this month's "yyyy-MM" stamp is not yet stored. When it
 * does send, it builds the body with RaporUretAsync, mails it, and stores the stamp.
 * SimdiGonderAsync uses the same builder but skips the enable flag, the schedule and the stamp.
 */
using System.Net;
using System.Text;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Aylık yönetim raporu — ayın belirlenen gününde (varsayılan 1, saat 08:00)
/// önceki 30 günün özetini e-posta ile gönderir:
///   • bilgisayar sayıları (toplam / çevrimiçi / iletişimsiz)
///   • destek talepleri (açılan / kapanan / açık / SLA aşan)
///   • yazılım kurulum-kaldırma
///   • lisans durumu (süresi yaklaşan/dolan)
///   • tesis bazlı dağılım
/// "YonetimRaporuAcik" anahtarı kapalı olsa bile yönetici panelindeki
/// "Hemen Gönder" düğmesi çalışır.
/// </summary>
public sealed class YonetimRaporuServisi : BackgroundService
{
    public const string AnahtarAcik = "YonetimRaporuAcik";
    /// <summary>
    /// Capped at 28 so the chosen day exists in every month, February included.
    /// </summary>
    public const string AnahtarGun = "YonetimRaporuGunu";       // 1–28
    public const string AnahtarSaat = "YonetimRaporuSaati";     // 0–23
    public const string AnahtarAlicilar = "YonetimRaporuAlicilar";
    /// <summary>
    /// Holds the "yyyy-MM" of the last scheduled run; it makes the schedule fire at most once a
    /// month.
    /// </summary>
    public const string AnahtarSonCalisma = "YonetimRaporuSonCalisma";

    // Genel zaman dilimi kuralı: yapılandırma saatleri Türkiye saatine göredir.
    // Bu yüzden karşılaştırmayı UTC'den Türkiye saatine çevirerek yapıyoruz;
    // aksi hâlde sunucu saat dilimiyle ayarlanan değer arasındaki fark
    // raporu yanlış saate iterdi.
    private static readonly TimeZoneInfo Istanbul = IstanbulBul();

    /// <summary>
    /// Resolved once, when the static field is initialized, so the lookup cost and its exceptions
    /// happen only once per process.
    /// </summary>
    private static TimeZoneInfo IstanbulBul()
    {
        // Windows ve Linux saat dilimi kimlikleri sırayla denenir.
        foreach (var kimlik in new[] { "Turkey Standard Time", "Europe/Istanbul" })
        {
            // FindSystemTimeZoneById throws when the id is unknown on this OS, so each id is tried
            // in turn.
            try { return TimeZoneInfo.FindSystemTimeZoneById(kimlik); }
            catch { /* sonraki kimlik denenir */ }
        }
        // Hiçbiri bulunmazsa +03:00 sabit dilim (Türkiye'de yaz saati yok).
        return TimeZoneInfo.CreateCustomTimeZone("MK-TR", TimeSpan.FromHours(3), "Turkiye", "Turkiye");
    }

    private const int VarsayilanGun = 1;
    private const int VarsayilanSaat = 8;

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly EmailService _mail;
    private readonly ILogger<YonetimRaporuServisi> _logger;

    public YonetimRaporuServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
                                EmailService mail,
                                ILogger<YonetimRaporuServisi> logger)
    {
        _dbFactory = dbFactory;
        _mail = mail;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the host stops during the startup delay, the method returns without ever checking the
        // schedule.
        try { await Task.Delay(TimeSpan.FromMinutes(6), stoppingToken); } catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // An exception from one attempt is only logged, so the hourly loop keeps running and
            // tries again on the next pass.
            try { await GerekiyorsaGonderAsync(stoppingToken); }
            catch (Exception ex) { _logger.LogWarning(ex, "[YONETIMRAPORU] Gönderim başarısız"); }

            // Hourly polling matches the hour granularity of the setting: one wake-up falls inside
            // the target hour and the month stamp blocks later wake-ups.
            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task GerekiyorsaGonderAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The single query fetches every YonetimRaporu* key plus the fallback recipient list, so
        // later steps read from this dictionary instead of the database.
        var ayarlar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("YonetimRaporu") || s.Key == "ItNotificationEmails")
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // A missing key or any value other than "true", in any letter case, disables the scheduled
        // report.
        if (!ayarlar.TryGetValue(AnahtarAcik, out var acik) ||
            !acik.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Anything unparsable or out of range falls back to the default; for example "31" or "abc"
        // gives day 1.
        var gun = ayarlar.TryGetValue(AnahtarGun, out var gv)
            && int.TryParse(gv, out var g) && g is >= 1 and <= 28 ? g : VarsayilanGun;
        var saat = ayarlar.TryGetValue(AnahtarSaat, out var sv)
            && int.TryParse(sv, out var h) && h is >= 0 and <= 23 ? h : VarsayilanSaat;

        // Raporda tüm saatler Türkiye saati — kontrolü Türkiye saatiyle yap
        var simdi = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Istanbul);
        // The check needs an exact day and hour match; for day 1 and hour 8, only a pass between
        // 08:00 and 08:59 Istanbul time on the 1st proceeds.
        if (simdi.Day != gun || simdi.Hour != saat) return;

        var damga = simdi.ToString("yyyy-MM");
        // This stamp check stops a second mail when the loop wakes again inside the same target
        // hour, or after a restart.
        if (ayarlar.TryGetValue(AnahtarSonCalisma, out var son) && son == damga) return;

        var adresler = Alicilar(ayarlar);
        // With no recipients the method returns before the stamp is written, so a later hour in
        // the window can still send once addresses are added.
        if (adresler.Count == 0)
        {
            _logger.LogInformation("[YONETIMRAPORU] Alıcı tanımlı değil, gönderilmedi.");
            return;
        }

        var html = await RaporUretAsync(db, ct);
        var konu = $"[Merkez Kontrol] Aylık yönetim raporu — {simdi:MMMM yyyy}";
        // SendAsync reports failure through its return value, which is only logged here.
        var (ok, mesaj) = await _mail.SendAsync(adresler, konu, html, "yonetimraporu");
        _logger.LogInformation("[YONETIMRAPORU] Gönderim: {Durum} ({Mesaj})", ok ? "ok" : "hata", mesaj);

        // The stamp is written whatever SendAsync returned, so a failed send is not repeated that
        // month. SaveChangesAsync is needed because AyarYazAsync only stages the change.
        await AyarYazAsync(db, AnahtarSonCalisma, damga, ct);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Uses the report-specific list when it is non-empty, and otherwise the general
    /// ItNotificationEmails value. Either raw string is passed to TesisBildirimServisi.Ayikla.
    /// </summary>
    private static List<string> Alicilar(Dictionary<string, string> ayarlar) => TesisBildirimServisi.Ayikla(
            ayarlar.GetValueOrDefault(AnahtarAlicilar, "") is { Length: > 0 } a
                ? a : ayarlar.GetValueOrDefault("ItNotificationEmails", ""));

    /// <summary>Yönetici panelindeki "Hemen Gönder" — zamanlamadan bağımsız.</summary>
    public async Task<(bool ok, string mesaj)> SimdiGonderAsync(List<string>? adresler = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Addresses passed in by the caller take priority; stored settings are read only when none
        // are given.
        if (adresler == null || adresler.Count == 0)
        {
            adresler = Alicilar(await db.AppSettings.AsNoTracking()
                .Where(s => s.Key == AnahtarAlicilar || s.Key == "ItNotificationEmails")
                .ToDictionaryAsync(s => s.Key, s => s.Value, ct));
        }
        if (adresler.Count == 0) return (false, "Alıcı adresi tanımlı değil.");

        var html = await RaporUretAsync(db, ct);
        var iste = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Istanbul);
        return await _mail.SendAsync(adresler,
            $"[Merkez Kontrol] Yönetim raporu (örnek) — {iste:dd.MM.yyyy}", html, "yonetimraporu");
    }

    // -----------------------------------------------------------------
    //  ÜRETİM
    // -----------------------------------------------------------------
    private static async Task<string> RaporUretAsync(MerkezKontrolDbContext db, CancellationToken ct)
    {
        // Every "last 30 days" figure counts back from this single instant, so all sections share
        // the same window.
        var simdi = DateTimeOffset.UtcNow;
        var ayBasi = simdi.AddDays(-30);

        // Bilgisayar özeti
        var toplam = await db.Agents.CountAsync(ct);
        // Counts agents whose status is anything other than Offline, not only a specific online
        // value.
        var cevrimici = await db.Agents.CountAsync(a => a.Status != (int)Shared.Models.AgentStatus.Offline, ct);
        // Agents with no contact for more than 15 days. This threshold is independent of the
        // 30-day window.
        var iletisimsiz = await db.Agents.CountAsync(a => a.LastSeen < simdi.AddDays(-15), ct);

        // Talepler
        var acilan = await db.Talepler.CountAsync(t => t.CreatedAt >= ayBasi, ct);
        var kapanan = await db.Talepler.CountAsync(t => t.ClosedAt != null && t.ClosedAt >= ayBasi, ct);
        // Counts all tickets not in a closed or resolved state, regardless of age.
        var acik = await db.Talepler.CountAsync(t => t.Status != "Kapandı" && t.Status != "Çözüldü", ct);
        var talep = await db.Talepler.AsNoTracking()
            .Where(t => t.ClosedAt != null && t.ClosedAt >= ayBasi)
            .Select(t => new { t.CreatedAt, t.ClosedAt })
            .ToListAsync(ct);
        // Mean open-to-close time in hours, rounded to one decimal; for example, tickets closed
        // after 2h and 5h give 3.5. With no closed tickets the value is 0, which avoids calling
        // Average on an empty list.
        var ortCozum = talep.Count <= 0
            ? 0d
            : Math.Round(talep.Average(t => (t.ClosedAt!.Value - t.CreatedAt).TotalHours), 1);

        var garantiBiten = await db.Agents.CountAsync(a => a.WarrantyEnd != null && a.WarrantyEnd < DateTime.UtcNow, ct);

        // Hedef süresini aşmış açık talepler (öncelik bazlı SLA hedefi)
        var slaAyar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("TicketSla"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        // A target setting counts only when it is a positive integer; zero, negative or unparsable
        // values fall back to the built-in default.
        int HedefOku(string k, int v)
            => slaAyar.TryGetValue(k, out var s) && int.TryParse(s, out var n) && n > 0 ? n : v;
        // Keys are matched case-insensitively against the ticket's Priority text.
        var hedefler = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Acil"] = HedefOku("TicketSlaAcil", 4),
            ["Yüksek"] = HedefOku("TicketSlaYuksek", 8),
            ["Normal"] = HedefOku("TicketSlaNormal", 24),
            ["Düşük"] = HedefOku("TicketSlaDusuk", 72),
        };
        var acikListesi = await db.Talepler.AsNoTracking()
            .Where(t => t.Status != "Çözüldü" && t.Status != "Kapandı")
            .Select(t => new { t.Priority, t.CreatedAt })
            .ToListAsync(ct);
        // A priority missing from the map is given 24 hours; for example, an "Acil" ticket opened
        // 5 hours ago exceeds the default target of 4 and is counted.
        var slaAsan = acikListesi.Count(t => (simdi - t.CreatedAt).TotalHours > hedefler.GetValueOrDefault(t.Priority, 24));

        // Yazılım
        var kurulan = await db.YazilimDegisiklikleri.CountAsync(d => d.CreatedAt >= ayBasi && d.Islem == "kuruldu", ct);
        var kaldirilan = await db.YazilimDegisiklikleri.CountAsync(d => d.CreatedAt >= ayBasi && d.Islem == "kaldirildi", ct);

        // Lisanslar
        var lisanslar = await db.YazilimLisanslari.AsNoTracking()
            .Select(l => new { l.Name, l.OwnedCount, l.ExpiryDate })
            .ToListAsync(ct);
        // Every date up to today plus 60 days matches, so licences that have already expired are
        // counted together with those about to expire.
        var lisansYakin = lisanslar.Count(l => l.ExpiryDate.HasValue && l.ExpiryDate.Value.Date <= DateTime.UtcNow.Date.AddDays(60));

        // Tesis dağılımı
        var tesisler = await db.Facilities.AsNoTracking().Where(f => f.IsActive)
            .Select(f => new { f.Id, f.Name }).ToListAsync(ct);
        var sb = new StringBuilder();
        foreach (var t in tesisler)
        {
            // Each active facility costs three count queries, so the report grows in queries with
            // the number of facilities.
            var pc = await db.Agents.CountAsync(a => a.FacilityId == t.Id, ct);
            var tk = await db.Talepler.CountAsync(x => x.FacilityId == t.Id && x.CreatedAt >= ayBasi, ct);
            var af = await db.Talepler.CountAsync(x => x.FacilityId == t.Id &&
                x.Status != "Kapandı" && x.Status != "Çözüldü", ct);
            // Facility names are HTML-encoded because they come from the database and are inserted
            // into the mail body as markup.
            sb.Append(
                $"<tr><td>{WebUtility.HtmlEncode(t.Name)}</td>" +
                $"<td align='right'>{pc}</td><td align='right'>{tk}</td>" +
                $"<td align='right'>{af}</td></tr>");
        }

        // The date in the header uses the server's local clock via ToLocalTime, not the Istanbul
        // zone that the scheduling uses.
        return $@"
<div style='font-family:Segoe UI,Tahoma,sans-serif; max-width:720px; color:#1f2937;'>
  <h2 style='margin-bottom:4px;'>Aylık yönetim raporu</h2>
  <div style='color:#6b7280; font-size:13px;'>Son 30 gün — {simdi.ToLocalTime():dd.MM.yyyy}</div>

  <h3 style='margin-top:20px;'>Bilgisayarlar</h3>
  <ul style='line-height:1.8;'>
    <li>Toplam: <b>{toplam}</b></li>
    <li>Şu an çevrimiçi: <b>{cevrimici}</b></li>
    <li>15 günden uzun süredir bağlanmayan: <b>{iletisimsiz}</b></li>
    <li>Garantisi bitmiş: <b>{garantiBiten}</b></li>
  </ul>

  <h3>Destek talepleri (son 30 gün)</h3>
  <ul style='line-height:1.8;'>
    <li>Açılan: <b>{acilan}</b> — Kapanan: <b>{kapanan}</b></li>
    <li>Hâlâ açık: <b>{acik}</b></li>
    <li>Ortalama çözüm süresi: <b>{ortCozum} saat</b></li>
    <li>Hedef süresini aşmış açık talep: <b style='color:{(slaAsan > 0 ? "#b91c1c" : "#1f2937")};'>{slaAsan}</b></li>
  </ul>

  <h3>Yazılım hareketleri (son 30 gün)</h3>
  <ul style='line-height:1.8;'>
    <li>Kurulan: <b>{kurulan}</b> — Kaldırılan: <b>{kaldirilan}</b></li>
  </ul>

  <h3>Lisanslar</h3>
  <ul style='line-height:1.8;'>
    <li>Takip edilen lisans kaydı: <b>{lisanslar.Count}</b></li>
    <li>60 gün içinde süresi dolacak: <b>{lisansYakin}</b></li>
  </ul>

  <h3>Tesis dağılımı</h3>
  <table cellpadding='6' style='border-collapse:collapse; font-size:13px;' border='1'>
    <tr style='background:#f3f4f6;'><th align='left'>Tesis</th><th>Bilgisayar</th>
        <th>30 günde talep</th><th>Açık talep</th></tr>
    {sb}
  </table>

  <p style='color:#6b7280; font-size:12px; margin-top:18px;'>
    Bu rapor Merkez Kontrol tarafından otomatik üretildi. Ayrıntı için panele girin:
    Tesis Özeti, Talep İstatistikleri ve Yazılım Lisans Takibi sayfaları.
  </p>
</div>";
    }

    /// <summary>
    /// Update-or-insert on a settings key. The caller must call SaveChangesAsync for the change to
    /// be saved.
    /// </summary>
    private static async Task AyarYazAsync(MerkezKontrolDbContext db, string anahtar, string deger, CancellationToken ct)
    {
        // This lookup has no AsNoTracking, so a found entity is tracked and the property changes
        // below are picked up on save.
        var kayit = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == anahtar, ct);
        if (kayit != null) { kayit.Value = deger; kayit.UpdatedAt = DateTimeOffset.UtcNow; }
        else db.AppSettings.Add(new AppSettingEntity
        {
            Key = anahtar, Value = deger, UpdatedAt = DateTimeOffset.UtcNow
        });
    }
}
