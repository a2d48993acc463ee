using MerkezKontrol.Server.Controllers;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Ajan otomatik güncelleme: "AgentAutoUpdateIntervalHours" (0 = kapalı, boş = 24) saatte bir bağlı
/// ajanları toplu güncellemeye (<see cref="DeploymentController.UpdateAgentsBatch"/>) verir; sürüm
/// karşılaştırması, kademeli gönderim ve tekrar sınırı orada uygulanır.
/// </summary>
public sealed class AutoUpdateHostedService : BackgroundService
{
    private const string AnahtarAralik = "AgentAutoUpdateIntervalHours";
    private const string AnahtarSonCalisma = "AgentAutoUpdateLastRun";

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly AgentSessionManager _sessions;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AutoUpdateHostedService> _logger;

    public AutoUpdateHostedService(IDbContextFactory<MerkezKontrolDbContext> dbFactory, AgentSessionManager sessions,
        IServiceScopeFactory scopeFactory, ILogger<AutoUpdateHostedService> logger)
    {
        _dbFactory = dbFactory;
        _sessions = sessions;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(TimeSpan.FromMinutes(15), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try { await ZamaniGeldiyseAsync(stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested) { _logger.LogWarning(ex, "[AUTO-UPDATE] Kontrol başarısız"); }

            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ZamaniGeldiyseAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var ayar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key == AnahtarAralik || s.Key == AnahtarSonCalisma)
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        int saat = ayar.TryGetValue(AnahtarAralik, out var a) && int.TryParse(a, out var h) ? h : 24;
        if (saat <= 0) return;
        if (ayar.TryGetValue(AnahtarSonCalisma, out var s) && DateTimeOffset.TryParse(s, out var son)
            && DateTimeOffset.UtcNow - son < TimeSpan.FromHours(saat)) return;

        var kayit = await db.AppSettings.FirstOrDefaultAsync(x => x.Key == AnahtarSonCalisma, ct);
        if (kayit == null) db.AppSettings.Add(new AppSettingEntity { Key = AnahtarSonCalisma, Value = DateTimeOffset.UtcNow.ToString("O"), UpdatedAt = DateTimeOffset.UtcNow });
        else { kayit.Value = DateTimeOffset.UtcNow.ToString("O"); kayit.UpdatedAt = DateTimeOffset.UtcNow; }
        await db.SaveChangesAsync(ct);

        var bagli = _sessions.GetOnline().Select(x => x.AgentId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ajanlar = (await db.Agents.AsNoTracking().Where(x => x.IsActive && !x.IsMaintenance)
            .Select(x => x.AgentId).ToListAsync(ct)).Where(bagli.Contains).ToList();
        if (ajanlar.Count == 0) return;

        using var scope = _scopeFactory.CreateScope();
        var denetleyici = ActivatorUtilities.CreateInstance<DeploymentController>(scope.ServiceProvider);
        denetleyici.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider } };
        await denetleyici.UpdateAgentsBatch(ajanlar);
        _logger.LogInformation("[AUTO-UPDATE] {Adet} bağlı ajan güncelleme denetimine verildi", ajanlar.Count);
    }
}
