/*
 * Warns, once a day, about active machines outside maintenance mode that have not reached the
 * server for a set number of days. ExecuteAsync wakes hourly, and ZamaniGelenVarsaAsync runs
 * CalistirAsync only when the feature is on, the hour is 8 and no run is stamped within 20 hours.
 * CalistirAsync reads the day limit from AppSettings and selects the stale machines, oldest first.
 * It stamps the run time, groups the machines by facility and sends one HTML mail per facility
 * that has recipients.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Shared;
using Microsoft.EntityFrameworkCore;
using System.Net;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Uzun süredir sunucuya bağlanmayan makineleri bulur ve "kaç gündür görülmüyor"u bildirir.
/// <para>Tek bildirim <b>tüm tesisler</b> listesi değil, tesise göre gruplu: her tesisin
/// alıcıları yalnızca kendi makinelerini alır.</para>
/// <para>Bu servis <b>bilgilendirir</b>, silmez. Silme kararı panelden, tek tek verilir.</para>
/// </summary>
public sealed class CevrimdisiUyariServisi : BackgroundService
{
    /// <summary>
    /// All three keys share the "CevrimdisiUyari" prefix, so the StartsWith queries load every
    /// setting in one round trip.
    /// </summary>
    public const string AnahtarAcik = "CevrimdisiUyariAcik";
    public const string AnahtarGun = "CevrimdisiUyariGunu";
    public const string AnahtarSonCalisma = "CevrimdisiUyariSonCalisma";

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly EmailService _mail;
    private readonly TesisBildirimServisi _tesisBildirim;
    private readonly ILogger<CevrimdisiUyariServisi> _logger;

    public CevrimdisiUyariServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        EmailService mail, TesisBildirimServisi tesisBildirim, ILogger<CevrimdisiUyariServisi> logger)
    {
        _dbFactory = dbFactory;
        _mail = mail;
        _tesisBildirim = tesisBildirim;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first check starts seven minutes after startup, and a stop request during that wait
        // ends the service without ever checking.
        try { await Task.Delay(TimeSpan.FromMinutes(7), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Saatlik uyanır, "şimdi 08:00 mü ve bugün çalıştık mı?" diye bakar.
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed check is only logged, so one bad run does not end the hourly loop.
            try { await ZamaniGelenVarsaAsync(stoppingToken); }
            catch (Exception ex) { _logger.LogWarning(ex, "[CEVRIMDISI] Kontrol başarısız"); }

            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ZamaniGelenVarsaAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var ayar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("CevrimdisiUyari"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // A missing key or any value other than "true" (case-insensitive) disables the warning.
        if (!ayar.TryGetValue(AnahtarAcik, out var acik) || !acik.Equals("true", StringComparison.OrdinalIgnoreCase))
            return;

        if (Saat.Simdi.Hour != 8) return;

        // Aynı gün iki kez gitmesin — servis saatlik uyanıyor.
        if (ayar.TryGetValue(AnahtarSonCalisma, out var son)
            && DateTimeOffset.TryParse(son, out var sonU)
            && (DateTimeOffset.UtcNow - sonU).TotalHours < 20) return;

        await CalistirAsync(ct);
    }

    public sealed record Sonuc(int Makine, int Tesis, string Mesaj);

    /// <summary>
    /// Public and free of the on/off and hour checks, so it can be run on demand; Sonuc carries the
    /// machine count, the group count and a summary text.
    /// </summary>
    public async Task<Sonuc> CalistirAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var ayar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("CevrimdisiUyari"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        // A missing or non-numeric value gives 7; "0" becomes 1 and "1000" becomes 365.
        var gun = ayar.TryGetValue(AnahtarGun, out var g) && int.TryParse(g, out var gg) ? Math.Clamp(gg, 1, 365) : 7;

        // With gun = 7, only machines last seen more than seven days before now are selected.
        var sinir = DateTimeOffset.UtcNow.AddDays(-gun);
        var makineler = await db.Agents.AsNoTracking()
            .Where(a => a.IsActive && !a.IsMaintenance && a.LastSeen < sinir)
            .Select(a => new { a.AgentId, a.MachineName, a.FacilityId, a.LastSeen, a.IpAddress })
            .OrderBy(a => a.LastSeen)
            .ToListAsync(ct);

        // The stamp is written before any mail is attempted, so an empty result or missing SMTP
        // still counts as today's run.
        await AyarYazAsync(db, AnahtarSonCalisma, DateTimeOffset.UtcNow.ToString("O"), ct);

        if (makineler.Count == 0) return new(0, 0, $"{gun} günden uzun süredir bağlanmayan makine yok.");

        var tesisler = await db.Facilities.AsNoTracking().ToDictionaryAsync(f => f.Id, f => f.Name, ct);

        var gruplar = makineler
            .GroupBy(m => m.FacilityId)
            .OrderByDescending(x => x.Count())  // en çok sorun olan önce
            .ToList();

        var ayarlar = await _mail.GetMailSettingsAsync();
        // Without an SMTP host the counts are still returned, but no facility is mailed.
        if (string.IsNullOrEmpty(ayarlar.Host))
        {
            return new(makineler.Count, gruplar.Count, $"SMTP tanımlı değil, posta gönderilmedi.");
        }

        foreach (var grup in gruplar)
        {
            // One agent's lookup supplies the recipients for its whole facility group.
            var ajan = grup.First().AgentId;
            var alicilar = await _tesisBildirim.AlicilarAsync(ajan, ct);
            // A facility with no recipients is skipped and gets no mail.
            if (alicilar.Adresler.Count == 0) continue;

            // A null FacilityId shows "(tesissiz)", while an id missing from the facility table
            // gives an empty name.
            var tesis = grup.Key is { } id ? tesisler.GetValueOrDefault(id, "") : "(tesissiz)";
            // Each group keeps the oldest-first order, so at most the 200 longest-absent machines
            // are listed, while the subject uses the full group count.
            var satirlar = string.Join("", grup.Take(200).Select(m =>
                $"<tr><td>{WebUtility.HtmlEncode(m.MachineName)}</td>" +
                $"<td>{m.IpAddress}</td>" +
                $"<td>{Saat.Bicim(m.LastSeen)}</td>" +
                $"<td>{(int)(DateTimeOffset.UtcNow - m.LastSeen).TotalDays} gün</td></tr>"));

            var gonderildi = await _mail.SendAsync(alicilar.Adresler, TesisBildirimServisi.Konu(tesis,
                    $"{grup.Count()} bilgisayar {gun} gündür bağlanmıyor"),
                $"<div style='font-family:Segoe UI,Tahoma,sans-serif;'>\n" +
                $"<p><b>{grup.Count()}</b> bilgisayar {gun} günden uzun süredir sunucuya bağlanmadı.\n" +
                $"Ajanı durmuş, ağdan düşmüş ya da artık kullanılmıyor olabilirler; yönetim dışında\n" +
                $"kaldıkları için güncelleme ve politikaları da almıyorlar.</p>\n" +
                $"<table cellpadding='6' style='border-collapse:collapse; font-size:13px;'>\n" +
                $"<tr style='background:#f3f4f6;'><th align='left'>Bilgisayar</th><th align='left'>IP</th>\n" +
                $"<th align='left'>Son görülme</th><th align='left'>Süre</th></tr>\n{satirlar}\n</table>\n" +
                $"<p style='font-size:12px; color:#6b7280;'>Bakım modundaki bilgisayarlar bu listeye girmez.\n" +
                $"Kullanımdan kalkan makineleri panelden silerseniz listede görünmezler.</p></div>", "cevrimdisi");
        }

        _logger.LogWarning("[CEVRIMDISI] {Sayi} makine {Gun} gündür bağlanmıyor, bildirildi", makineler.Count, gun);

        return new(makineler.Count, gruplar.Count, $"{makineler.Count} bilgisayar {gun} gündür bağlanmıyor; {gruplar.Count} tesise bildirildi.");
    }

    /// <summary>
    /// Updates the key if it exists and adds it otherwise; any exception is swallowed, so a failed
    /// write does not stop the caller.
    /// </summary>
    private static async Task AyarYazAsync(MerkezKontrolDbContext db, string anahtar, string deger, CancellationToken ct)
    {
        try
        {
            var s = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == anahtar, ct);
            if (s is null) db.AppSettings.Add(new() { Key = anahtar, Value = deger });
            else s.Value = deger;
            await db.SaveChangesAsync(ct);
        }
        catch { }
    }
}
