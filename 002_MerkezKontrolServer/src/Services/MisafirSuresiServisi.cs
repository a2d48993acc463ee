/*
 * Closes guest sessions whose time has run out. A hosted background loop waits 30 seconds after
 * start and then runs one pass a minute. Each pass finds open sessions past their end time, marks
 * them closed with reason "sure", drops any panel connections those guests still hold, and writes
 * one operation-log entry per session. Every pass gets its own DI scope and a fresh DbContext, so
 * no scoped service lives across ticks. A failed pass is logged and the loop goes on; only
 * cancellation ends it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Misafir+ sure kontrolcusu. Misafir oturumlari dakikalik taranip suresi dolanlar
/// otomatik kapatilir ve her kapanis islem loguna yazilir.
/// </summary>
public sealed class MisafirSuresiServisi : BackgroundService
{
    /// <summary>
    /// Held instead of scoped services themselves because the hosted service lives for the whole
    /// app, while the DbContext factory, log and hub helpers are resolved fresh per pass.
    /// </summary>
    private readonly IServiceScopeFactory _kapsamFabrika;
    private readonly ILogger<MisafirSuresiServisi> _logger;
    /// <summary>Tek turda en fazla sonlandirilan misafir sayisi (diger turlara kalan biter).</summary>
    private const int TurBasinaEnFazla = 200;

    public MisafirSuresiServisi(IServiceScopeFactory kapsamFabrika, ILogger<MisafirSuresiServisi> logger)
    {
        _kapsamFabrika = kapsamFabrika;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken token)
    {
        // The filter lets the cancellation exception escape, ending ExecuteAsync at shutdown; any
        // other delay failure is swallowed and the loop still starts.
        try { await Task.Delay(TimeSpan.FromSeconds(30), token); }
        catch (Exception) when (!token.IsCancellationRequested) { }

        // The pass runs before the first wait, so the first check happens about 30 seconds after
        // startup and then each minute.
        using var zamanlayici = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (!token.IsCancellationRequested)
        {
            try { await TurAsync(token); }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "[MISAFIR] Sure denetimi turu basarisiz");
            }
            try
            {
                // A false result means the timer was disposed; cancellation raises an exception
                // that the filter passes through rather than breaking here.
                if (!await zamanlayici.WaitForNextTickAsync(token)) break;
            }
            catch (Exception) when (!token.IsCancellationRequested) { break; }
        }
    }

    private async Task TurAsync(CancellationToken token)
    {
        using var kapsam = _kapsamFabrika.CreateScope();
        var dbFabrika = kapsam.ServiceProvider.GetRequiredService<IDbContextFactory<MerkezKontrolDbContext>>();
        var log = kapsam.ServiceProvider.GetRequiredService<IslemLogServisi>();
        await using var db = await dbFabrika.CreateDbContextAsync(token);

        // One timestamp serves as both the query cutoff and the close time, so every session
        // closed in a pass gets the same Kapanma value.
        var simdi = Saat.Simdi;
        // Oldest expiries go first, capped at 200; the rest keep Kapanma null and are picked up
        // later, e.g. 450 expired sessions close as 200, 200, 50 over three minutes.
        var dolanlar = await db.MisafirBaglantilari
            .Where(m => m.Kapanma == null && m.Bitis <= simdi)
            .OrderBy(m => m.Bitis)
            .Take(TurBasinaEnFazla)
            .ToListAsync(token);
        if (dolanlar.Count == 0) return;

        foreach (var m in dolanlar)
        {
            m.Kapanma = simdi;
            m.KapanmaSebebi = "sure";
        }
        // Saved before disconnects and logging, so a later failure in this pass cannot make the
        // next pass select the same sessions again.
        await db.SaveChangesAsync(token);

        // Süresi dolan misafirin StopRemoteControl çağrısı artık reddedilir; görüntüleyicisi burada düşürülür.
        var hub = kapsam.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.SignalR.IHubContext<Hubs.MeshBridgeHub>>();
        var oturumlar = kapsam.ServiceProvider.GetRequiredService<AgentSessionManager>();
        // A panel connection counts as a guest's when its user name equals the name MisafirServisi
        // builds from the session Id; the matched session's AgentId is the one disconnected.
        foreach (var (baglanti, kullanici) in Hubs.MeshBridgeHub.PanelBaglantilari())
            if (dolanlar.FirstOrDefault(m => MisafirServisi.KullaniciAdi(m.Id) == kullanici) is { } d)
                try
                {
                    // Each disconnect has its own try, so one failure is logged and the remaining
                    // connections are still dropped.
                    await Hubs.MeshBridgeHub.BaglantiyiKesAsync(hub, oturumlar, kapsam.ServiceProvider.GetRequiredService<IAgentRepository>(),
                        kapsam.ServiceProvider.GetRequiredService<KapsamServisi>(), d.AgentId, baglanti, "Misafir bağlantısının süresi doldu.");
                }
                catch (Exception ex) { _logger.LogWarning(ex, "[MISAFIR] Süresi dolan misafirin bağlantısı kesilemedi: {Kullanici}", kullanici); }

        foreach (var m in dolanlar)
        {
            try
            {
                // The message notes whether the link is single-use, and the entry is attributed to
                // the guest's derived user name; a failed write is swallowed so the other entries
                // still go out.
                await log.YazAsync("misafir.kapat", "Misafir Bağlantısı",
                    m.AgentId, m.MakineAdi,
                    $"Misafir oturumu kapandı ({m.MisafirAdi}) · süre doldu · " +
                    (m.TekKullanim ? "bağlantı geçersiz" : "bağlantı yeniden kullanılabilir"),
                    null, null, "ok",
                    MisafirServisi.KullaniciAdi(m.Id), null, token);
            }
            catch { }
        }
        _logger.LogInformation("[MISAFIR] Süresi dolan {Sayi} oturum kapatıldı", dolanlar.Count);
    }
}
