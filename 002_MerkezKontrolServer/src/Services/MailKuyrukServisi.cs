/*
 * Keeps failed outgoing mail in the MailKuyrugu table and retries it later. KuyrugaAlAsync stores
 * a row as attempt 1, due two minutes later. The background loop calls DeneAsync every two
 * minutes. DeneAsync resends due rows through EmailService and marks each one sent, given up, or
 * rescheduled with the next delay from Beklemeler. DurumAsync summarizes the last week's rows, and
 * all methods share state only through that table and its status strings.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Başarısız gönderilen postaları kuyruktan tekrar deneyen arka plan servisi.
/// EmailService'in sessiz başarısızlıklarını giderir: bir alarm, rapor veya bildirim
/// SMTP kesintisi yüzünden sessizce kaybolmaz.
/// </summary>
public sealed class MailKuyrukServisi : BackgroundService
{
    /// <summary>Yeniden deneme aralıkları (dakika): deneme 1→2dk, 2→10dk, 3→30dk, 4→1sa, 5→2sa, sonra vazgeçilir.</summary>
    private static readonly int[] Beklemeler = { 2, 10, 30, 60, 120 };
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<MailKuyrukServisi> _logger;

    public MailKuyrukServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        IServiceScopeFactory scopeFactory, ILogger<MailKuyrukServisi> logger)
    {
        _dbFactory = dbFactory; _scopeFactory = scopeFactory; _logger = logger;
    }

    /// <summary>Bir postayı kuyruğa alır (başarısız ilk göndermeden sonra çağrılır).</summary>
    public async Task KuyrugaAlAsync(List<string> alicilar, string konu, string govde, string tur, string hata, CancellationToken ct = default)
    {
        // Any failure, including cancellation, is only logged, so the caller's own error handling
        // never sees an exception from here.
        try
        {
            var adresler = string.Join(",", alicilar.Where(a => !string.IsNullOrWhiteSpace(a)));
            // If every recipient is blank, nothing is stored.
            if (adresler.Length == 0) return;
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            // Text is cut to 300, 40 and 500 characters. Deneme starts at 1 because the first send
            // has already failed.
            db.MailKuyrugu.Add(new MailKuyrukEntity
            {
                Alicilar = adresler,
                Konu = konu.Length > 300 ? konu[..300] : konu, Govde = govde, Tur = tur.Length > 40 ? tur[..40] : tur,
                Deneme = 1, SonHata = hata.Length > 500 ? hata[..500] : hata,
                SonrakiDeneme = DateTimeOffset.UtcNow.AddMinutes(Beklemeler[0]),
                Durum = "bekliyor"
            });
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[MAILKUYRUK] Kuyruğa alınamadı"); }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first round waits two minutes, and cancellation during any wait ends the service
        // quietly.
        try { await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken); } catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed round is logged and the loop keeps going, so one bad round does not stop
            // later retries.
            try { await DeneAsync(stoppingToken); }
            catch (Exception ex) { _logger.LogWarning(ex, "[MAILKUYRUK] Tur başarısız"); }
            try { await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Bir tur: vakti gelmiş postaları dene.</summary>
    public async Task<Sonuc> DeneAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var simdi = DateTimeOffset.UtcNow;
        // Oldest due rows go first, capped at 50 per round; the rest wait for the next round.
        var kayitlar = await db.MailKuyrugu.Where(m => m.Durum == "bekliyor" && m.SonrakiDeneme <= simdi)
            .OrderBy(m => m.SonrakiDeneme).Take(50).ToListAsync(ct);
        if (kayitlar.Count == 0) return new Sonuc(0, 0, 0);

        // EmailService is resolved from a scope created for this round and disposed when the
        // method returns.
        using var scope = _scopeFactory.CreateScope();
        var mail = scope.ServiceProvider.GetRequiredService<EmailService>();
        int gonderilen = 0, vazgecilen = 0;
        foreach (var kayit in kayitlar)
        {
            var alicilar = kayit.Alicilar.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            var (ok, hata) = await mail.SendAsync(alicilar, kayit.Konu, kayit.Govde, kayit.Tur, false);
            if (ok)
            {
                kayit.Durum = "gonderildi"; kayit.GonderildiAt = simdi; gonderilen++;
            }
            else if (kayit.Deneme >= Beklemeler.Length)
            {
                // For example, a row fails at Deneme 1, 2, 3 and 4 and is rescheduled each time.
                // When it fails again at Deneme 5, it is given up, after the first send plus five
                // retries.
                kayit.Durum = "vazgecildi"; kayit.SonHata = hata.Length > 500 ? hata[..500] : hata; vazgecilen++;
                _logger.LogError("[MAILKUYRUK] Vazgeçildi: {Konu} — {Hata}", kayit.Konu, hata);
            }
            else
            {
                kayit.Deneme++; kayit.SonHata = hata.Length > 500 ? hata[..500] : hata;
                // Deneme is incremented first, so 2 maps to Beklemeler[1]: 10 minutes; 5 maps to
                // Beklemeler[4]: 120 minutes.
                kayit.SonrakiDeneme = simdi.AddMinutes(Beklemeler[kayit.Deneme - 1]);
            }
        }
        // All status changes are saved once, after the loop. An exception thrown mid-loop
        // therefore persists none of this round's updates.
        await db.SaveChangesAsync(ct);
        if (gonderilen > 0)
            _logger.LogWarning("[MAILKUYRUK] {Sayi} bekleyen posta gönderildi", gonderilen);
        // Denenen minus Gonderilen and Vazgecilen gives the number of rescheduled rows.
        return new Sonuc(kayitlar.Count, gonderilen, vazgecilen);
    }

    public sealed record Sonuc(int Denenen, int Gonderilen, int Vazgecilen);

    /// <summary>Kuyruk özeti (panel için).</summary>
    public async Task<object> DurumAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Yalnızca son 7 günün kayıtları özete girer.
        var son = DateTimeOffset.UtcNow.AddDays(-7);
        // The body is not loaded; counting and sorting happen in memory on the projected rows.
        var ham = await db.MailKuyrugu.AsNoTracking().Where(m => m.CreatedAt >= son)
            .Select(m => new { m.Durum, m.Konu, m.Tur, m.Deneme, m.SonHata, m.CreatedAt }).ToListAsync(ct);
        // Counts cover only the seven-day window, and son holds the ten newest of those rows.
        return new
        {
            bekleyen = ham.Count(k => k.Durum == "bekliyor"),
            gonderilen = ham.Count(k => k.Durum == "gonderildi"),
            vazgecilen = ham.Count(k => k.Durum == "vazgecildi"),
            son = ham.OrderByDescending(k => k.CreatedAt).Take(10).ToList()
        };
    }
}
