using System.Collections.Concurrent;
using System.Net;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Alarm motoru: her kalp atışını etkin alarm kurallarıyla (CPU/RAM/Disk yüzdesi) karşılaştırır,
/// eşik aşılınca (CPU/RAM en az 2 dk kesintisiz, disk hemen) alert_logs'a yazar, kural e-posta istiyorsa
/// tesis alıcılarına bildirir, komut istiyorsa makinede çalıştırır. Aynı kural+makine için tekrar uyarı,
/// aynı makine+ölçüm için tekrar e-posta 6 saat bastırılır. Zaman, kalp atışının zamanıdır (LastSeen).
/// </summary>
public sealed class AlertCheckService
{
    /// <summary>Aynı kural aynı makinede (e-posta: aynı makine+ölçüm) bu süre içinde yeniden kaydedilmez.</summary>
    private static readonly TimeSpan Bastirma = TimeSpan.FromHours(6);
    /// <summary>CPU/RAM eşiğinin alarm için kesintisiz aşılması gereken süre.</summary>
    private static readonly TimeSpan SurekliAsim = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan KomutAraligi = TimeSpan.FromHours(6);
    private const int SaatlikKomutSiniri = 20;
    private static readonly TimeSpan OnbellekOmru = TimeSpan.FromMinutes(5);

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly EmailService _mail;
    private readonly TesisBildirimServisi _tesisBildirim;
    private readonly AgentSessionManager _sessions;
    private readonly IHubContext<MeshBridgeHub> _hub;
    private readonly IslemLogServisi _islemLog;
    private readonly ILogger<AlertCheckService> _logger;

    private volatile List<AlertRuleEntity>? _kurallar;
    private DateTime _kurallarZamani;
    private readonly SemaphoreSlim _yukleKilidi = new(1, 1);
    private readonly ConcurrentDictionary<string, DateTime> _sonUyari = new();
    private readonly ConcurrentDictionary<string, DateTime> _asimBaslangici = new();
    private readonly ConcurrentDictionary<string, DateTime> _sonPosta = new();
    private readonly ConcurrentDictionary<string, DateTime> _sonKomut = new();
    private readonly ConcurrentQueue<DateTime> _komutGecmisi = new();

    public AlertCheckService(IDbContextFactory<MerkezKontrolDbContext> dbFactory, EmailService mail,
        TesisBildirimServisi tesisBildirim, AgentSessionManager sessions, IHubContext<MeshBridgeHub> hub,
        IslemLogServisi islemLog, ILogger<AlertCheckService> logger)
    {
        _dbFactory = dbFactory;
        _mail = mail;
        _tesisBildirim = tesisBildirim;
        _sessions = sessions;
        _hub = hub;
        _islemLog = islemLog;
        _logger = logger;
    }

    /// <summary>Kural eklenince/değişince çağrılır; sonraki kalp atışı kuralları yeniden okur.</summary>
    public void InvalidateCache() => _kurallar = null;

    /// <summary>Kalp atışındaki ölçümü metrik koduna göre yüzde olarak verir; bilinmeyen/ölçülemeyen için null.</summary>
    private static double? Olcum(AgentHeartbeat hb, string metrik) => metrik.ToLowerInvariant() switch
    {
        "cpuusage" or "cpu" => hb.CpuUsage,
        "ramusage" or "ram" => hb.TotalMemoryMb > 0 ? hb.MemoryUsageMb / hb.TotalMemoryMb * 100 : null,
        "diskusage" or "disk" => hb.DiskTotalBytes > 0 ? (hb.DiskTotalBytes - hb.DiskFreeBytes) * 100.0 / hb.DiskTotalBytes : null,
        _ => null,
    };

    public async Task CheckHeartbeatAsync(AgentHeartbeat hb)
    {
        try
        {
            if (string.IsNullOrEmpty(hb.AgentId)) return;
            var kurallar = await KurallarAsync();
            var simdi = hb.LastSeen.UtcDateTime;
            var asanlar = new List<(AlertRuleEntity Kural, double Deger)>();
            foreach (var k in kurallar)
            {
                var anahtar = $"{k.Id}:{hb.AgentId}";
                if (Olcum(hb, k.Metric) is not { } deger || deger <= k.Threshold) { _asimBaslangici.TryRemove(anahtar, out _); continue; }
                // CPU/RAM: kısa zirveler alarm üretmez; disk hemen.
                if (MetrikAdi(k.Metric) != "Disk" && simdi - _asimBaslangici.GetOrAdd(anahtar, simdi) < SurekliAsim) continue;
                if (_sonUyari.TryGetValue(anahtar, out var son) && simdi - son < Bastirma) continue;
                _sonUyari[anahtar] = simdi;
                asanlar.Add((k, deger));
            }
            if (asanlar.Count == 0) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            // Bakımdaki makine için alarm üretilmez.
            if (await db.Agents.AsNoTracking().AnyAsync(a => a.AgentId == hb.AgentId && a.IsMaintenance)) return;

            foreach (var (kural, deger) in asanlar)
            {
                var log = new AlertLogEntity
                {
                    RuleId = kural.Id,
                    AgentId = hb.AgentId,
                    MachineName = hb.MachineName,
                    Metric = kural.Metric,
                    Value = Math.Round(deger, 1),
                    Threshold = kural.Threshold,
                    Message = Kisalt($"{kural.Name}: {MetrikAdi(kural.Metric)} %{deger:0.#} (eşik %{kural.Threshold})" + EnCokTuketenler(hb, kural.Metric), 500),
                };
                db.AlertLogs.Add(log);
                await db.SaveChangesAsync();
                _logger.LogWarning("[ALARM] {Makine}: {Mesaj}", hb.MachineName, log.Message);

                var postaAnahtari = $"{hb.AgentId}:{MetrikAdi(kural.Metric)}";
                if ((kural.NotifyEmail || string.Equals(kural.ActionType, "email", StringComparison.OrdinalIgnoreCase))
                    && !(_sonPosta.TryGetValue(postaAnahtari, out var sonPosta) && simdi - sonPosta < Bastirma))
                {
                    _sonPosta[postaAnahtari] = simdi;
                    await PostalaAsync(hb, log);
                }

                if (string.Equals(kural.ActionType, "command", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(kural.ActionCommand))
                    await KomutCalistirAsync(db, hb, kural, log);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ALARM] Kalp atışı denetimi başarısız: {AgentId}", hb.AgentId);
        }
    }

    private async Task<List<AlertRuleEntity>> KurallarAsync()
    {
        var k = _kurallar;
        if (k != null && DateTime.UtcNow - _kurallarZamani < OnbellekOmru) return k;
        await _yukleKilidi.WaitAsync();
        try
        {
            k = _kurallar;
            if (k != null && DateTime.UtcNow - _kurallarZamani < OnbellekOmru) return k;
            await using var db = await _dbFactory.CreateDbContextAsync();
            k = await db.AlertRules.AsNoTracking().Where(r => r.IsEnabled).ToListAsync();
            _kurallarZamani = DateTime.UtcNow;
            _kurallar = k;
            return k;
        }
        finally { _yukleKilidi.Release(); }
    }

    private async Task PostalaAsync(AgentHeartbeat hb, AlertLogEntity log)
    {
        var hedef = await _tesisBildirim.AlicilarAsync(hb.AgentId);
        if (hedef.Adresler.Count == 0) return;
        var govde = $"<p><b>{WebUtility.HtmlEncode(hb.MachineName)}</b> ({WebUtility.HtmlEncode(hb.IpAddress)}) için alarm:</p>" +
                    $"<p>{WebUtility.HtmlEncode(log.Message)}</p><p style='font-size:12px;color:#6b7280;'>Kullanıcı: " +
                    $"{WebUtility.HtmlEncode(hb.ActiveUser)} · {Saat.Bicim(DateTimeOffset.UtcNow)}</p>";
        var (ok, mesaj) = await _mail.SendAsync(hedef.Adresler,
            TesisBildirimServisi.Konu(hedef.TesisAdi, $"Alarm: {hb.MachineName} {MetrikAdi(log.Metric)} %{log.Value:0.#}"), govde, "alarm");
        if (!ok) _logger.LogWarning("[ALARM] Posta gönderilemedi: {Mesaj}", mesaj);
    }

    private async Task KomutCalistirAsync(MerkezKontrolDbContext db, AgentHeartbeat hb, AlertRuleEntity kural, AlertLogEntity log)
    {
        // Aynı makinede 6 saatte bir, tüm makinelerde saatte en çok 20 deneme.
        if (_sonKomut.TryGetValue(hb.AgentId, out var son) && DateTime.UtcNow - son < KomutAraligi) return;
        lock (_komutGecmisi)
        {
            while (_komutGecmisi.TryPeek(out var eski) && DateTime.UtcNow - eski > TimeSpan.FromHours(1)) _komutGecmisi.TryDequeue(out _);
            if (_komutGecmisi.Count >= SaatlikKomutSiniri) return;
            _komutGecmisi.Enqueue(DateTime.UtcNow);
        }
        _sonKomut[hb.AgentId] = DateTime.UtcNow;

        var komut = $"powershell -NoProfile -Command \"{kural.ActionCommand}\"";
        string sonuc;
        var baglanti = _sessions.GetConnectionId(hb.AgentId);
        if (baglanti is null) sonuc = "Hata: ajan çevrimdışı";
        else
        {
            var geriCagri = $"exec_{Guid.NewGuid():N}";
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            MeshBridgeHub.CommandCallbacks[geriCagri] = tcs;
            try
            {
                await _hub.Clients.Client(baglanti).SendAsync("RemoteCommand", "execute", komut, geriCagri);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                using var kayit = cts.Token.Register(() => tcs.TrySetResult("Zaman aşımı (60sn)"));
                sonuc = await tcs.Task;
            }
            catch (Exception ex) { sonuc = "Hata: " + HataCevirici.Turkce(ex); }
            finally { MeshBridgeHub.CommandCallbacks.TryRemove(geriCagri, out _); }
        }

        log.EylemKomut = Kisalt(kural.ActionCommand, 500);
        log.EylemSonuc = sonuc;
        log.EylemZamani = DateTime.UtcNow;
        await db.SaveChangesAsync();
        await _islemLog.YazAsync("komut.calistir", "Bilgisayar", hb.AgentId, hb.MachineName,
            $"Alarm kuralı '{kural.Name}': {kural.ActionCommand} => {KomutSonucu.LogaOzet(sonuc, 300)}",
            sonuc: KomutSonucu.BasariliMi(sonuc) || KomutSonucu.ZamanAsimiMi(sonuc) ? "ok" : "hata", kullanici: "(alarm)");
    }

    private static string MetrikAdi(string m) => m.ToLowerInvariant() switch
    {
        "cpuusage" or "cpu" => "CPU",
        "ramusage" or "ram" => "RAM",
        "diskusage" or "disk" => "Disk",
        _ => m,
    };

    /// <summary>CPU/RAM alarmında ajanın bildirdiği en çok kaynak kullanan programlar.</summary>
    private static string EnCokTuketenler(AgentHeartbeat hb, string metrik) =>
        MetrikAdi(metrik) == "Disk" || hb.EnCokTuketenler.Count == 0 ? ""
            : " — En çok: " + string.Join(", ", hb.EnCokTuketenler.Select(p => $"{p.Ad} (%{p.CpuYuzde:0.#}, {p.BellekMb:0} MB)"));

    private static string Kisalt(string s, int n) => s.Length <= n ? s : s[..n];
}
