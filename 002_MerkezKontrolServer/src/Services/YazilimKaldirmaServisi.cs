/*
 * Sends keyword-based uninstall commands to connected agents over SignalR, records each agent's
 * reported result and deletes old tasks. After a one-minute start delay, every round runs
 * DagitAsync and then EskileriTemizleAsync, then waits two minutes. DagitAsync pages through
 * pending targets using _sonHedefId, which carries the cursor from one round to the next.
 * SonucYazAsync is called from outside the loop to store the outcome an agent reports for a task.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Uygulama kaldırma komutlarını hedef makinelere dağıtır.
///
/// Sunucunun yaptıkları:
/// 1. Bekleyen hedefleri sırayla (Id'ye göre, tur başına sınırlı) alır.
/// 2. Süresi dolmuş görevlerin hedeflerini "zaman_asimi" yapar; çevrimiçi
///    makinelere komutu (anahtar sözcük, uygulama adı, görev Id) iletir.
/// 3. Makineden gelen sonucu hedef satırına yazar ve eski görevleri temizler.
/// </summary>
public sealed class YazilimKaldirmaServisi : BackgroundService
{
    /// <summary>
    /// Clients must handle this hub method, with arguments in the order Keyword, AppName, task Id.
    /// </summary>
    public const string HubKomutu = "UninstallByKeyword";
    /// <summary>
    /// Besides capping the query, a full page of this size is what tells DagitAsync to keep the
    /// cursor instead of resetting it.
    /// </summary>
    internal const int TurBasinaHedef = 500;
    // Sonraki turun kaldığı yerden devam etmesi için son işlenen hedef Id'si.
    private int _sonHedefId;

    private static readonly TimeSpan Aralik = TimeSpan.FromMinutes(2);

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly AgentSessionManager _sessions;
    private readonly ILogger<YazilimKaldirmaServisi> _logger;

    public YazilimKaldirmaServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        IHubContext<MeshBridgeHub> hub,
        AgentSessionManager sessions,
        ILogger<YazilimKaldirmaServisi> logger)
    {
        _dbFactory = dbFactory;
        _hub = hub;
        _sessions = sessions;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // İlk çevrim açılışla yarışmasın; 1 dk bekleyip başlar.
        try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Each step has its own try, so a failed dispatch still lets cleanup run and neither error
        // ends the service.
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await DagitAsync(stoppingToken); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[KALDIRMA] Dağıtım turu başarısız");
            }
            try { await EskileriTemizleAsync(stoppingToken); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[KALDIRMA] Temizlik başarısız");
            }
            // Cancellation during the wait exits the loop instead of surfacing as an error.
            try { await Task.Delay(Aralik, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    // Bekleyen hedeflere komutu gönderir; gönderilen hedefleri "gonderildi" yapar.
    public async Task<int> DagitAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var gonderilen = 0;
        var simdi = DateTimeOffset.UtcNow;

        // With 1200 pending targets, round one takes the first 500 and stores the 500th Id. Round
        // two takes the next 500. Round three gets 200, which is below the cap, so the cursor
        // resets to 0.
        var baslangic = _sonHedefId;

        // The inner join means a target whose GorevId matches no task is never picked up.
        var hedefler = await db.YazilimKaldirmaHedefleri
            .Join(db.YazilimKaldirmaGorevleri,
                h => h.GorevId, g => g.Id,
                (h, g) => new { Hedef = h, Gorev = g })
            .Where(x => x.Hedef.Durum == "bekliyor" && x.Hedef.Id > baslangic)
            .OrderBy(x => x.Hedef.Id)
            .Take(TurBasinaHedef)
            .ToListAsync(ct);

        // Tur doluysa sonraki tur kaldığı yerden devam eder; değilse baştan başlar,
        // böylece çevrimdışı olduğu için atlanan hedefler sonraki turlarda yeniden denenir.
        _sonHedefId = hedefler.Count >= TurBasinaHedef ? hedefler[^1].Hedef.Id : 0;

        foreach (var x in hedefler)
        {
            // Expiry is checked before the connection lookup, so targets whose agents never
            // connect still end as "zaman_asimi".
            if (x.Gorev.ExpiresAt < simdi)
            {
                x.Hedef.Durum = "zaman_asimi";
                x.Hedef.Mesaj = "Makine süre dolana kadar çevrimiçi olmadı.";
                x.Hedef.UpdatedAt = simdi;
                continue;
            }
            var connectionId = _sessions.GetConnectionId(x.Hedef.AgentId);
            // The target stays "bekliyor". Because the cursor resets after a partial page, it is
            // tried again in a later round.
            if (connectionId is null) continue; // henüz çevrimiçi değil; sonraki turda tekrar
            try
            {
                // If sending fails, the status is left unchanged, so the target is retried like an
                // offline one.
                await _hub.Clients.Client(connectionId).SendAsync(
                    HubKomutu, x.Gorev.Keyword, x.Gorev.AppName, x.Gorev.Id, ct);
                x.Hedef.Durum = "gonderildi";
                x.Hedef.UpdatedAt = simdi;
                gonderilen++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[KALDIRMA] {Agent} için komut gönderilemedi", x.Hedef.AgentId);
            }
        }

        // One save covers both timeouts and sent marks. It is skipped when the page is empty.
        if (hedefler.Count > 0)
            await db.SaveChangesAsync(ct);
        if (gonderilen > 0)
            _logger.LogInformation("[KALDIRMA] {Sayi} makineye komut gönderildi", gonderilen);
        return gonderilen;
    }

    // 90 günden eski görevleri (hedefleriyle) siler — sonsuz büyümeyi engeller.
    private async Task EskileriTemizleAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Age is measured from CreatedAt, not ExpiresAt.
        var sinir = DateTimeOffset.UtcNow.AddDays(-90);
        // At most 200 of the oldest tasks are removed per round. The rest are handled in later
        // rounds.
        var eskiler = await db.YazilimKaldirmaGorevleri
            .Where(g => g.CreatedAt < sinir)
            .OrderBy(g => g.Id)
            .Select(g => g.Id)
            .Take(200)
            .ToListAsync(ct);
        if (eskiler.Count == 0) return;
        var hedefler = await db.YazilimKaldirmaHedefleri
            .Where(h => eskiler.Contains(h.GorevId))
            .ToListAsync(ct);
        // Targets and their tasks are deleted in the same SaveChangesAsync.
        db.YazilimKaldirmaHedefleri.RemoveRange(hedefler);
        var gorevler = await db.YazilimKaldirmaGorevleri
            .Where(g => eskiler.Contains(g.Id))
            .ToListAsync(ct);
        db.YazilimKaldirmaGorevleri.RemoveRange(gorevler);
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("[KALDIRMA] {Gorev} eski görev ve {Hedef} hedef silindi", gorevler.Count, hedefler.Count);
    }

    // Makineden gelen sonucu hedef satırına yazar.
    public async Task SonucYazAsync(int gorevId, string agentId, string durum, string mesaj,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var hedef = await db.YazilimKaldirmaHedefleri
            .FirstOrDefaultAsync(h => h.GorevId == gorevId && h.AgentId == agentId, ct);
        // A report for an unknown task/agent pair changes nothing.
        if (hedef is null) return; // bilinmeyen görev — sessizce yok say
        // Only "tamam" and "bulunamadi" are kept as given. Any other value, including null, is
        // stored as "hata".
        hedef.Durum = durum switch { "tamam" => "tamam", "bulunamadi" => "bulunamadi", _ => "hata" };
        // A null message becomes empty. An 800-character message is cut to its first 500
        // characters.
        hedef.Mesaj = (mesaj ?? "").Length > 500 ? mesaj!.Substring(0, 500) : (mesaj ?? "");
        hedef.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
    }
}
