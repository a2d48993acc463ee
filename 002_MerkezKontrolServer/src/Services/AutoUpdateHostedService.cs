using System.Net.Http.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Ajan otomatik güncelleme: "AgentAutoUpdateIntervalHours" (0 = kapalı, boş = 24) saatte bir,
/// sunucudaki ajan kurulum dosyasından eski sürümdeki bağlı ajanları toplu güncelleme ucuna
/// (dahili anahtarla, api/Deployment/internal/update-agents-batch) verir. Kademeli gönderim,
/// sürüm düşürme ve tekrar sınırı o uçta uygulanır.
/// </summary>
public sealed class AutoUpdateHostedService : BackgroundService
{
    public const string AnahtarAralik = "AgentAutoUpdateIntervalHours";
    public const string AnahtarSonCalisma = "AgentAutoUpdateLastRun";

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly AgentSessionManager _sessions;
    private readonly IServer _server;
    private readonly ILogger<AutoUpdateHostedService> _logger;

    public AutoUpdateHostedService(IDbContextFactory<MerkezKontrolDbContext> dbFactory, AgentSessionManager sessions,
        IServer server, ILogger<AutoUpdateHostedService> logger)
    {
        _dbFactory = dbFactory;
        _sessions = sessions;
        _server = server;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(TimeSpan.FromMinutes(15), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try { await ZamaniGeldiyseAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "[AUTO-UPDATE] Kontrol başarısız"); }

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

        var hedef = SunucuSurumu();
        if (hedef == null) return;

        var bagli = _sessions.GetOnline().Select(x => x.AgentId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ajanlar = await db.Agents.AsNoTracking().Where(x => x.IsActive && !x.IsMaintenance)
            .Select(x => new { x.AgentId, x.AgentVersion }).ToListAsync(ct);
        var eskiler = ajanlar.Where(x => bagli.Contains(x.AgentId) && EskiMi(x.AgentVersion, hedef)).Select(x => x.AgentId).ToList();
        if (eskiler.Count == 0) return;

        var adres = YerelAdres();
        if (adres == null) { _logger.LogWarning("[AUTO-UPDATE] Sunucunun dinlediği adres bulunamadı"); return; }
        using var http = new HttpClient(new HttpClientHandler
        {
            // Yalnız kendi loopback adresimize gidiyoruz; kendinden imzalı sertifika da kabul.
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
        }) { BaseAddress = new Uri(adres), Timeout = TimeSpan.FromMinutes(2) };
        http.DefaultRequestHeaders.Add(DahiliApiAnahtari.BaslikAdi, DahiliApiAnahtari.Deger);
        var yanit = await http.PostAsJsonAsync("api/Deployment/internal/update-agents-batch", eskiler, ct);
        _logger.LogInformation("[AUTO-UPDATE] {Adet} ajan {Surum} sürümüne güncellemeye verildi: HTTP {Kod}",
            eskiler.Count, hedef, (int)yanit.StatusCode);
    }

    private static Version? SunucuSurumu()
    {
        var yol = Path.Combine(AppContext.BaseDirectory, "AgentInstaller", "MerkezKontrol.Agent.exe");
        if (!File.Exists(yol)) return null;
        var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(yol);
        return Version.TryParse(fvi.FileVersion ?? "", out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) : null;
    }

    internal static bool EskiMi(string? ajanSurumu, Version hedef)
        => !Version.TryParse(ajanSurumu, out var v) || new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) < hedef;

    /// <summary>Kestrel'in dinlediği ilk adres, joker host loopback'e çevrilmiş olarak.</summary>
    private string? YerelAdres()
    {
        var adresler = _server.Features.Get<IServerAddressesFeature>()?.Addresses;
        var ilk = adresler?.OrderBy(x => x.StartsWith("https", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (ilk == null) return null;
        var u = new UriBuilder(ilk.Replace("://+", "://127.0.0.1").Replace("://*", "://127.0.0.1")
            .Replace("://0.0.0.0", "://127.0.0.1").Replace("://[::]", "://127.0.0.1"));
        return u.Uri.GetLeftPart(UriPartial.Authority) + "/";
    }
}
