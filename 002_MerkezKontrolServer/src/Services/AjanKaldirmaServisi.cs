using System.Collections.Concurrent;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Panelden kaldırılan ajanların bellek içi karantinası. Toplu kaldırmada kayıt, makine bağlantıyı
/// kesince silinmek üzere işaretlenir; silinen ajanın kalp atışı <see cref="SilinmeKilidi"/> boyunca
/// reddedilir ki kayıt hemen yeniden oluşmasın. Aynı makineye panelden yeniden dağıtım kilidi kaldırır.
/// </summary>
public sealed class AjanKaldirmaServisi
{
    public static TimeSpan SilinmeKilidi { get; } = TimeSpan.FromMinutes(30);

    /// <summary>Kaldırma komutu gönderilen ama bağlantısı henüz kesilmemiş ajanlar için bekleme sınırı.</summary>
    internal static readonly TimeSpan IsaretOmru = TimeSpan.FromMinutes(30);

    private readonly ConcurrentDictionary<string, DateTimeOffset> _isaretli = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (string? Makine, DateTimeOffset Bitis)> _silinen = new(StringComparer.OrdinalIgnoreCase);

    public void Isaretle(string agentId)
    {
        if (!string.IsNullOrWhiteSpace(agentId)) _isaretli[agentId] = DateTimeOffset.UtcNow;
    }

    public void Silindi(string agentId, string? machineName)
    {
        if (string.IsNullOrWhiteSpace(agentId)) return;
        _isaretli.TryRemove(agentId, out _);
        _silinen[agentId] = (machineName, DateTimeOffset.UtcNow + SilinmeKilidi);
    }

    public void KilidiAcMakine(string? hostName)
    {
        var ad = KisaAd(hostName);
        if (ad.Length == 0) return;
        foreach (var (id, kayit) in _silinen)
            if (string.Equals(KisaAd(kayit.Makine), ad, StringComparison.OrdinalIgnoreCase))
                _silinen.TryRemove(id, out _);
    }

    public bool SilinmisMi(string agentId)
    {
        if (string.IsNullOrEmpty(agentId) || !_silinen.TryGetValue(agentId, out var kayit)) return false;
        if (kayit.Bitis > DateTimeOffset.UtcNow) return true;
        _silinen.TryRemove(agentId, out _);
        return false;
    }

    /// <summary>İşaretli ajanlar ve işaretlenme zamanları (izleyici için).</summary>
    internal IReadOnlyList<(string AgentId, DateTimeOffset Zaman)> Isaretliler()
        => _isaretli.Select(kv => (kv.Key, kv.Value)).ToList();

    internal void IsaretiKaldir(string agentId) => _isaretli.TryRemove(agentId, out _);

    // "pc01.kurum.local" ile "PC01" aynı makine sayılır.
    private static string KisaAd(string? ad) => (ad ?? "").Trim().Split('.')[0];
}

/// <summary>
/// Kaldırma komutu gönderilmiş ajanların bağlantısı kesilince kayıtlarını siler. Süresi içinde
/// bağlantısı kesilmeyen (kaldırılamayan) makinenin işareti düşer, kaydı korunur.
/// </summary>
public sealed class AjanKaldirmaIzleyici : BackgroundService
{
    private readonly AjanKaldirmaServisi _kaldirma;
    private readonly AgentSessionManager _sessions;
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly KapsamServisi _kapsam;
    private readonly IslemLogServisi _islemLog;
    private readonly ILogger<AjanKaldirmaIzleyici> _logger;

    public AjanKaldirmaIzleyici(AjanKaldirmaServisi kaldirma, AgentSessionManager sessions,
        IDbContextFactory<MerkezKontrolDbContext> dbFactory, IHubContext<MeshBridgeHub> hub,
        KapsamServisi kapsam, IslemLogServisi islemLog, ILogger<AjanKaldirmaIzleyici> logger)
    {
        _kaldirma = kaldirma;
        _sessions = sessions;
        _dbFactory = dbFactory;
        _hub = hub;
        _kapsam = kapsam;
        _islemLog = islemLog;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await TaraAsync(stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested) { _logger.LogWarning(ex, "[KALDIRMA] İzleme turu başarısız"); }

            try { await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TaraAsync(CancellationToken ct)
    {
        foreach (var (agentId, zaman) in _kaldirma.Isaretliler())
        {
            if (_sessions.GetConnectionId(agentId) != null)
            {
                if (DateTimeOffset.UtcNow - zaman > AjanKaldirmaServisi.IsaretOmru)
                {
                    _kaldirma.IsaretiKaldir(agentId);
                    _logger.LogWarning("[KALDIRMA] {AgentId} {Dk} dakikada bağlantıyı kesmedi; ajan kaldırılamadı, kayıt korunuyor.",
                        agentId, (int)AjanKaldirmaServisi.IsaretOmru.TotalMinutes);
                }
                continue;
            }

            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var tesisId = await db.Agents.AsNoTracking().Where(a => a.AgentId == agentId)
                .Select(a => a.FacilityId).FirstOrDefaultAsync(ct);
            var makine = await AjanKaydi.SilAsync(db, agentId, ct);
            _sessions.KaydiUnut(agentId);
            _kaldirma.Silindi(agentId, makine);
            if (makine == null) continue;

            _logger.LogInformation("[KALDIRMA] {Makine} ({AgentId}) bağlantıyı kesti, kaydı silindi.", makine, agentId);
            try { await MeshBridgeHub.AjanSilindiYayinlaAsync(_hub, _kapsam, agentId, tesisId, ct); }
            catch { /* yayın hatası silmeyi etkilemesin */ }
            await _islemLog.YazAsync("bilgisayar.sil", "Bilgisayar", hedefAd: makine,
                ayrinti: $"Ajan kaldırıldı, bağlantı kesilince kaydı silindi (ajan {agentId})", kullanici: "(sistem)", ct: ct);
        }
    }
}
