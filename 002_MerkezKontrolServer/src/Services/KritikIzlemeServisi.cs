/*
 * Runs as a background service that once a minute checks the active agents flagged for critical
 * monitoring and sends a notice only when one goes offline or comes back. The transition state is
 * kept on the agent row in KritikDusmeBildirimi: it is set when an offline notice is sent and
 * cleared when the agent returns, so each drop is reported once. TurAsync takes the current time
 * as a parameter and returns its decisions, so a round can also be driven without the loop.
 * BildirAsync writes an alert row, texts on-duty phones, then mails on-duty and facility
 * recipients if a mail host is set.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Kritik izlenen bilgisayarlar: çevrimdışı kalış ve yeniden çevrimiçi olma bildirimi.
/// Yalnız geçişi (düştü/geldi) bildirir, aynı makine için yineleme yapmaz.
/// </summary>
public sealed class KritikIzlemeServisi : BackgroundService
{
    /// <summary>
    /// The AppSettings key for the offline threshold in minutes. TurAsync clamps it to 2..240 and
    /// falls back to VarsayilanDakika when it is missing or not an integer.
    /// </summary>
    public const string AnahtarDakika = "KritikIzlemeDakika";
    public const int VarsayilanDakika = 5;

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly AgentSessionManager _oturumlar;
    private readonly EmailService _mail;
    private readonly SmsServisi _sms;
    private readonly NobetServisi _nobet;
    private readonly TesisBildirimServisi _tesisBildirim;
    private readonly ILogger<KritikIzlemeServisi> _logger;
    /// <summary>
    /// Service start time, used for the startup margin in TurAsync.
    /// </summary>
    private readonly DateTimeOffset _acilis = DateTimeOffset.UtcNow;

    public KritikIzlemeServisi(
        IDbContextFactory<MerkezKontrolDbContext> dbFactory, AgentSessionManager oturumlar,
        EmailService mail, SmsServisi sms, NobetServisi nobet,
        TesisBildirimServisi tesisBildirim, ILogger<KritikIzlemeServisi> logger)
    {
        _dbFactory = dbFactory;
        _oturumlar = oturumlar;
        _mail = mail;
        _sms = sms;
        _nobet = nobet;
        _tesisBildirim = tesisBildirim;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Her turdan önce bir dakika beklenir.
        while (!stoppingToken.IsCancellationRequested)
        {
            // The wait comes first, so the first round runs about 60 seconds after start.
            try { await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken); }
            catch (OperationCanceledException) { break; }
            // A failed round is logged and the loop continues. Exceptions thrown during shutdown
            // are not caught, so they end the loop.
            try { await TurAsync(DateTimeOffset.UtcNow, stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "[KRITIK-IZLEME] Tur başarısız");
            }
        }
    }

    public async Task<List<Karar>> TurAsync(DateTimeOffset simdi, CancellationToken ct = default)
    {
        var kararlar = new List<Karar>();
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The query is tracked, not AsNoTracking, because KritikDusmeBildirimi is changed and
        // saved on these entities.
        var izlenen = await db.Agents.Where(a => a.KritikIzleme && a.IsActive).ToListAsync(ct);
        if (izlenen.Count == 0) return kararlar;

        var dkAyar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key == AnahtarDakika).Select(s => s.Value).FirstOrDefaultAsync(ct);
        // Examples: "1" becomes 2, "500" becomes 240, and "abc" or a missing row gives 5.
        var dakika = int.TryParse(dkAyar, out var d) ? Math.Clamp(d, 2, 240) : VarsayilanDakika;
        // The startup margin is the threshold plus 3 minutes. With the default of 5, no offline
        // notice goes out until 8 minutes after _acilis.
        var esik = TimeSpan.FromMinutes(dakika);
        // Açılış marjı: panel yeni kalktığında ajanlar henüz ses vermemiş olabilir,
        // bu süre dolmadan düşüş bildirimi yapılmaz.
        bool hazir = simdi - _acilis >= esik + TimeSpan.FromMinutes(3);

        foreach (var a in izlenen)
        {
            var h = _oturumlar.Get(a.AgentId);
            // 2 dk'dan eski her yanıt "aktif değil" kabul edilir.
            bool cevrimici = h != null && h.Status != AgentStatus.Offline
                && simdi - h.LastSeen < TimeSpan.FromMinutes(2);

            if (cevrimici)
            {
                // A return is reported only if an offline notice was sent. The flag is cleared and
                // saved before notifying, so a failed notice does not fire again. Durations count
                // from the notice time: recorded at 10:05, back at 10:30 gives "25 dakika".
                if (a.KritikDusmeBildirimi is { } dusme)
                {
                    a.KritikDusmeBildirimi = null;
                    await db.SaveChangesAsync(ct);
                    kararlar.Add(new Karar(a.AgentId, "geldi"));
                    await BildirAsync(db, a, true, simdi - dusme, dakika, ct);
                }
                continue;
            }
            // Skipped before the margin ends, during maintenance, or when a notice is already
            // recorded.
            if (!hazir || a.IsMaintenance || a.KritikDusmeBildirimi != null) continue;
            var sonGorulme = h?.LastSeen ?? a.LastSeen;
            // Offline is not yet reportable. A session last seen 3 minutes ago fails the 2-minute
            // online test but is still under a 5-minute threshold.
            if (simdi - sonGorulme < esik) continue;
            a.KritikDusmeBildirimi = simdi;
            await db.SaveChangesAsync(ct);
            kararlar.Add(new Karar(a.AgentId, "dustu"));
            await BildirAsync(db, a, false, simdi - sonGorulme, dakika, ct);
        }
        return kararlar;
    }

    private async Task BildirAsync(MerkezKontrolDbContext db, AgentEntity a, bool geldi,
        TimeSpan sure, int dakika, CancellationToken ct)
    {
        var sureMetni = SureYaz(sure);
        var mesaj = geldi
            ? a.MachineName + " yeniden çevrimiçi (" + sureMetni + " sonra)."
            : a.MachineName + " çevrimdışı (" + sureMetni + ").";
        try
        {
            // A failure writing this row is only logged; SMS and mail still go out.
            db.AlertLogs.Add(new AlertLogEntity
            {
                RuleId = 0, AgentId = a.AgentId, MachineName = a.MachineName ?? "",
                Metric = geldi ? "cevrimici" : "cevrimdisi",
                Value = Math.Round(sure.TotalMinutes), Threshold = dakika,
                Message = mesaj, CreatedAt = DateTime.UtcNow,
            });
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[KRITIK-IZLEME] Alarm satırı yazılamadı"); }
        _logger.LogWarning("[KRITIK-IZLEME] {Mesaj}", mesaj);
        try
        {
            var nobetciler = await _nobet.SuAnNobettekilerAsync(a.FacilityId, ct);
            var telefonlar = NobetServisi.Telefonlar(nobetciler);
            // The SMS goes out only to on-duty phones, with the IP appended when known.
            if (telefonlar.Count > 0)
                await _sms.GonderAsync(telefonlar, "Talvirio: " + mesaj
                    + (string.IsNullOrEmpty(a.IpAddress) ? "" : " IP " + a.IpAddress), "kritik-izleme", ct);
            var mail = await _mail.GetMailSettingsAsync();
            // Without a mail host the method stops here, after any SMS has been sent.
            if (string.IsNullOrEmpty(mail.Host)) return;
            var hedef = await _tesisBildirim.AlicilarAsync(a.AgentId, ct);
            // The two recipient lists are merged with case-insensitive de-duplication.
            var adresler = NobetServisi.Adresler(nobetciler).Concat(hedef.Adresler)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (adresler.Count == 0) return;
            // The machine name and IP are HTML-encoded because they go into the HTML body.
            var ad = WebUtility.HtmlEncode(a.MachineName);
            var govde = $@"<div style='font-family:Segoe UI,Tahoma,sans-serif; font-size:14px;'>
<p><b>{ad}</b> {(geldi
                    ? "yeniden çevrimiçi oldu. Çevrimdışı kaldığı süre: <b>" + sureMetni + "</b>."
                    : "sunucuya bağlanmıyor (süre: <b>" + sureMetni + "</b>).")}</p>
<table cellpadding='5' style='border-collapse:collapse; font-size:13px;'>
<tr><td>Bilgisayar</td><td><b>{ad}</b></td></tr>
<tr><td>IP adresi</td><td>{WebUtility.HtmlEncode(a.IpAddress)}</td></tr>
<tr><td>Son görülme</td><td>{Saat.Bicim(a.LastSeen)}</td></tr>
</table>
<p style='color:#555; font-size:12px;'>Bu bilgisayar panelde ""kritik izleme"" olarak işaretli olduğu için bildirildi.
{(geldi ? "" : "Bilgisayar kapalı, ağdan kopmuş ya da ajanı durmuş olabilir.")}</p></div>";
            await _mail.SendAsync(adresler,
                TesisBildirimServisi.Konu(hedef.TesisAdi,
                    geldi ? a.MachineName + " yeniden çevrimiçi" : "ÇEVRİMDIŞI: " + a.MachineName),
                govde, "kritik-izleme", true);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Cancellation during shutdown is not caught here.
            _logger.LogWarning(ex, "[KRITIK-IZLEME] Bildirim gönderilemedi: {Makine}", a.MachineName);
        }
    }

    public static string SureYaz(TimeSpan s)
    {
        // Under a minute still reads "1 dakika". 90 minutes is 1.5 hours, which rounds to "2
        // saat". 71 hours is truncated to "2 gün".
        if (s.TotalMinutes < 1) return "1 dakika";
        if (s.TotalMinutes < 90) return ((int)Math.Round(s.TotalMinutes)) + " dakika";
        if (s.TotalHours < 48) return ((int)Math.Round(s.TotalHours)) + " saat";
        return ((int)s.TotalDays) + " gün";
    }

    /// <summary>
    /// Tur is "geldi" for a return or "dustu" for a drop.
    /// </summary>
    public sealed record Karar(string AgentId, string Tur);
}
