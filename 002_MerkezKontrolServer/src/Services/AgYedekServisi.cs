using System.Collections.Concurrent;
using System.Text;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>Yedek alma sonucu (panelin YedekSonucu'su ile aynı biçim).</summary>
public sealed record AgYedekSonucu(bool Basarili, string Mesaj, bool Degisti = false);

/// <summary>
/// Ağ cihazı yapılandırma yedeği: cihazın kayıtlı SSH ayarıyla yapılandırmayı okur
/// (<see cref="AgYapilandirmaOkuyucu"/>), değiştiyse şifreli yeni sürüm olarak saklar, son 30 sürümü
/// tutar. "Otomatik" işaretli cihazlar günde bir kez arka planda yedeklenir.
/// </summary>
public sealed class AgYedekServisi : BackgroundService
{
    private const int SurumSiniri = 30;
    private static readonly TimeSpan OtomatikAralik = TimeSpan.FromHours(24);

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly SecretProtector _sir;
    private readonly ILogger<AgYedekServisi> _logger;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _kilitler = new();

    public AgYedekServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory, SecretProtector sir, ILogger<AgYedekServisi> logger)
    {
        _dbFactory = dbFactory;
        _sir = sir;
        _logger = logger;
    }

    public async Task<AgYedekSonucu> YedekAlAsync(string ip, string kim, CancellationToken ct)
    {
        var kilit = _kilitler.GetOrAdd(ip, _ => new SemaphoreSlim(1, 1));
        if (!await kilit.WaitAsync(0, ct)) return new(false, "Bu cihazın yedeği şu anda alınıyor.");
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var ayar = await db.AgYedekAyarlari.FirstOrDefaultAsync(x => x.DeviceIp == ip, ct);
            if (ayar == null || ayar.Kullanici.Length == 0)
                return new(false, "Bu cihaz için SSH yedek ayarı kaydedilmemiş.");

            var oku = await AgYapilandirmaOkuyucu.SshIleOkuAsync(ip, ayar.Port, ayar.Kullanici, _sir.Unprotect(ayar.Sifre),
                ayar.Komut, ayar.SonKomut, ct);
            ayar.SonDeneme = DateTimeOffset.UtcNow;
            if (!oku.Basarili)
            {
                ayar.ArdisikHata++;
                ayar.SonHata = Kisalt(oku.Hata, 500);
                await db.SaveChangesAsync(ct);
                return new(false, oku.Hata);
            }

            ayar.SonBasarili = ayar.SonDeneme;
            ayar.ArdisikHata = 0;
            ayar.SonHata = "";
            ayar.SonKomut = oku.Komut;

            var ozet = AgYapilandirmaOkuyucu.Ozet(oku.Icerik);
            var onceki = await db.AgYapilandirmaYedekleri.AsNoTracking().Where(y => y.DeviceIp == ip)
                .OrderByDescending(y => y.Id).FirstOrDefaultAsync(ct);
            if (onceki != null && onceki.Ozet == ozet)
            {
                await db.SaveChangesAsync(ct);
                return new(true, "Yapılandırma son yedekten bu yana değişmemiş; yeni sürüm kaydedilmedi.", false);
            }

            var (eklenen, silinen) = onceki == null
                ? (new List<string>(), new List<string>())
                : AgYapilandirmaOkuyucu.Fark(_sir.Unprotect(onceki.Icerik), oku.Icerik);
            var ad = await db.NetworkDevices.AsNoTracking().Where(d => d.IpAddress == ip).Select(d => d.Name).FirstOrDefaultAsync(ct);
            db.AgYapilandirmaYedekleri.Add(new AgYapilandirmaYedegiEntity
            {
                DeviceIp = ip,
                CihazAdi = Kisalt(ad ?? "", 128),
                Icerik = _sir.Protect(oku.Icerik),
                Ozet = ozet,
                Komut = Kisalt(oku.Komut, 200),
                Alan = Kisalt(kim, 128),
                Boyut = Encoding.UTF8.GetByteCount(oku.Icerik),
                Satir = AgYapilandirmaOkuyucu.AnlamliSatirlar(oku.Icerik).Count(),
                Eklenen = eklenen.Count,
                Silinen = silinen.Count,
            });
            await db.SaveChangesAsync(ct);

            // Son 30 sürüm kalır.
            var fazla = await db.AgYapilandirmaYedekleri.Where(y => y.DeviceIp == ip)
                .OrderByDescending(y => y.Id).Skip(SurumSiniri).ToListAsync(ct);
            if (fazla.Count > 0)
            {
                db.AgYapilandirmaYedekleri.RemoveRange(fazla);
                await db.SaveChangesAsync(ct);
            }

            return new(true, onceki == null
                ? "İlk yedek alındı."
                : $"Yeni sürüm kaydedildi: {eklenen.Count} satır eklendi, {silinen.Count} satır silindi.", true);
        }
        finally { kilit.Release(); }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(TimeSpan.FromMinutes(10), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try { await OtomatikleriAlAsync(stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested) { _logger.LogWarning(ex, "[AG-YEDEK] Otomatik yedek turu başarısız"); }

            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task OtomatikleriAlAsync(CancellationToken ct)
    {
        List<AgYedekAyariEntity> ayarlar;
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
            ayarlar = await db.AgYedekAyarlari.AsNoTracking().Where(a => a.Otomatik).ToListAsync(ct);

        var simdi = DateTimeOffset.UtcNow;
        foreach (var a in ayarlar)
        {
            // Başarılı yedekten 24 saat sonra; hata sürerse her ardışık hatada bir saat daha bekle (en çok 24).
            bool zamani = a.ArdisikHata == 0
                ? a.SonBasarili == null || simdi - a.SonBasarili >= OtomatikAralik
                : a.SonDeneme == null || simdi - a.SonDeneme >= TimeSpan.FromHours(Math.Min(24, a.ArdisikHata));
            if (!zamani) continue;
            var sonuc = await YedekAlAsync(a.DeviceIp, "otomatik", ct);
            if (sonuc.Basarili) _logger.LogInformation("[AG-YEDEK] {Ip}: {Mesaj}", a.DeviceIp, sonuc.Mesaj);
            else _logger.LogWarning("[AG-YEDEK] {Ip} yedeklenemedi: {Mesaj}", a.DeviceIp, sonuc.Mesaj);
        }
    }

    private static string Kisalt(string s, int n) => s.Length <= n ? s : s[..n];
}
