/*
 * Backs up the server's Data Protection key files and appsettings.json into a folder named after
 * the current Istanbul date. The hosted loop runs one backup two minutes after start-up, then
 * sleeps until the next 02:00 Istanbul time and repeats until the host stops. Each run reads its
 * settings from the AppSettings table, copies the files, prunes old date folders and writes the
 * outcome back as two settings. A static semaphore keeps the scheduled run and any outside call to
 * YedekleAsync from overlapping. DurumGetirAsync reads the same settings and folders to report the
 * current backup state.
 */
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Sunucu şifreleme (Data Protection) anahtarlarını zamanlanmış olarak yedekler.
/// Anahtarlar DataProtection-Keys klasöründe durur; kaybolursa şifrelenmiş veriler geri okunamaz hale gelir.
/// Anahtarlar ve appsettings.json gün adlı klasörlere kopyalanır (açılıştan 2 dk sonra, sonra her gece 02:00 Türkiye saati; hedef KeyBackupPath ayarı).
/// </summary>
public sealed class AnahtarYedekService : BackgroundService
{
    /// <summary>Yedeklemenin Türkiye saatiyle başlama saati.</summary>
    private const int CalismaSaati = 2;
    private const int CalismaDakikasi = 0;

    /// <summary>
    /// Every setting key shares the "KeyBackup" prefix, which is what lets the StartsWith query in
    /// YedegiAlAsync load all of them in one round trip.
    /// </summary>
    public const string AnahtarAcik = "KeyBackupEnabled";
    public const string AnahtarYol = "KeyBackupPath";
    public const string AnahtarGunSayisi = "KeyBackupKeepDays";
    public const string AnahtarSonCalisma = "KeyBackupLastRun";
    public const string AnahtarSonSonuc = "KeyBackupLastResult";

    public const int VarsayilanGunSayisi = 30;

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IHostEnvironment _ortam;
    private readonly ILogger<AnahtarYedekService> _logger;

    public AnahtarYedekService(
        IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        IHostEnvironment ortam,
        ILogger<AnahtarYedekService> logger)
    {
        _dbFactory = dbFactory;
        _ortam = ortam;
        _logger = logger;
    }

    /// <summary>Türkiye saat dilimi.</summary>
    private static readonly TimeZoneInfo Istanbul = IstanbulBul();

    /// <summary>Windows "Turkey Standard Time", Linux "Europe/Istanbul"; bölge verisi yoksa sabit UTC+3.</summary>
    private static TimeZoneInfo IstanbulBul()
    {
        // The ids are tried in order, and a lookup that throws just moves on to the next id. If
        // neither id resolves, the fallback is a fixed +3 offset with no daylight-saving rules.
        foreach (var id in new[] { "Turkey Standard Time", "Europe/Istanbul" })
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { }

        return TimeZoneInfo.CreateCustomTimeZone("MK-TR", TimeSpan.FromHours(3), "Turkiye", "Turkiye");
    }

    private string AnahtarKlasoru => Path.Combine(_ortam.ContentRootPath, "DataProtection-Keys");
    /// <summary>
    /// This is a "Yedek" folder next to the content root. If the content root has no parent, the
    /// folder goes inside the content root itself.
    /// </summary>
    private string VarsayilanHedef => Path.Combine(Directory.GetParent(_ortam.ContentRootPath)?.FullName ?? _ortam.ContentRootPath, "Yedek");

    /// <summary>
    /// Because the semaphore is static, it is shared by every instance of the service in the
    /// process.
    /// </summary>
    private static readonly SemaphoreSlim _kilit = new(1, 1);

    /// <summary>
    /// A cancellation during either delay ends the loop quietly. A failing backup is only logged,
    /// so the loop keeps going to the next night.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Açılış yedeği 2 dk sonra alınır.
        try { await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken); }
        catch (OperationCanceledException) { return; }

        try { await YedekleAsync(stoppingToken); }
        catch (Exception ex) { _logger.LogError(ex, "[YEDEK] Açılış yedeği alınamadı"); }

        while (!stoppingToken.IsCancellationRequested)
        {
            var bekle = SonrakiCalismayaKalanSure();
            try { await Task.Delay(bekle, stoppingToken); }
            catch (OperationCanceledException) { break; }

            try { await YedekleAsync(stoppingToken); }
            catch (Exception ex) { _logger.LogError(ex, "[YEDEK] Yedekleme başarısız"); }
        }
    }

    /// <summary>Bir sonraki sabah 2:00'ye (Türkiye saati) kalan süre.</summary>
    private static TimeSpan SonrakiCalismayaKalanSure()
    {
        var nowTr = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Istanbul);
        var hedef = new DateTimeOffset(nowTr.Year, nowTr.Month, nowTr.Day, CalismaSaati, CalismaDakikasi, 0, nowTr.Offset);
        // At 01:30 the target is 02:00 the same day, a 30-minute wait. At exactly 02:00, or at
        // 14:00, the target moves to tomorrow, giving waits of 24 and 12 hours.
        if (hedef <= nowTr) hedef = hedef.AddDays(1);
        return hedef - nowTr;
    }

    /// <summary>
    /// Basarili stays false unless the copy step finishes, so the two early returns and a busy lock
    /// all report failure, each with its own message.
    /// </summary>
    public sealed class YedekSonucu
    {
        public bool Basarili { get; set; }
        public string Mesaj { get; set; } = "";
        public string Klasor { get; set; } = "";
        public int DosyaSayisi { get; set; }
        public int SilinenEskiYedek { get; set; }
    }

    /// <summary>Bir günlük yedeği alır. Aynı anda iki yedekleme çalışmaz.</summary>
    public async Task<YedekSonucu> YedekleAsync(CancellationToken ct = default)
    {
        // A zero timeout means a second caller does not queue. It gets the "already running"
        // result at once, and nothing is written to the database.
        if (!await _kilit.WaitAsync(TimeSpan.Zero, ct))
            return new YedekSonucu { Mesaj = "Yedekleme şu an zaten çalışıyor." };
        try { return await YedegiAlAsync(ct); }
        finally { _kilit.Release(); }
    }

    private async Task<YedekSonucu> YedegiAlAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Only the value "false" (in any letter case) disables backups. A missing key or any other
        // value leaves them on.
        var ayarlar = await db.AppSettings.Where(s => s.Key.StartsWith("KeyBackup"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        var sonuc = new YedekSonucu();

        if (ayarlar.TryGetValue(AnahtarAcik, out var acik) && acik.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            sonuc.Mesaj = "Yedekleme panelden kapatılmış.";
            return sonuc;
        }
        // This check and the disabled check both return before SonucuKaydetAsync, so neither
        // outcome is recorded in the settings.
        if (!Directory.Exists(AnahtarKlasoru))
        {
            sonuc.Mesaj = "Anahtar klasörü bulunamadı: " + AnahtarKlasoru;
            _logger.LogWarning("[YEDEK] {Mesaj}", sonuc.Mesaj);
            return sonuc;
        }

        var kokHedef = ayarlar.TryGetValue(AnahtarYol, out var y) && !string.IsNullOrWhiteSpace(y)
            ? y.Trim() : VarsayilanHedef;

        // The day folder is named from the Istanbul date. A second run on the same day overwrites
        // the files already in that folder.
        var gun = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Istanbul).ToString("yyyy-MM-dd");
        var hedef = Path.Combine(kokHedef, gun);
        try
        {
            Directory.CreateDirectory(hedef);
            int adet = 0;
            foreach (var dosya in Directory.GetFiles(AnahtarKlasoru, "*.xml"))
            {
                File.Copy(dosya, Path.Combine(hedef, Path.GetFileName(dosya)), overwrite: true);
                // The count covers the .xml key files plus appsettings.json when it exists, so
                // three keys give a total of four.
                adet++;
            }
            var appsettings = Path.Combine(_ortam.ContentRootPath, "appsettings.json");
            if (File.Exists(appsettings)) { File.Copy(appsettings, Path.Combine(hedef, "appsettings.json"), overwrite: true); adet++; }

            sonuc.Klasor = hedef;
            sonuc.DosyaSayisi = adet;
            sonuc.Basarili = true;
            sonuc.Mesaj = $"{adet} dosya yedeklendi: {hedef}";
            _logger.LogInformation("[YEDEK] {Mesaj}", sonuc.Mesaj);

            // Pruning runs only after a successful copy. Its own errors are handled inside
            // EskileriSil and never turn the backup into a failure.
            sonuc.SilinenEskiYedek = EskileriSil(kokHedef, AyarSayi(ayarlar, AnahtarGunSayisi, VarsayilanGunSayisi));
        }
        catch (Exception ex)
        {
            sonuc.Mesaj = "Yedekleme başarısız: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            _logger.LogError(ex, "[YEDEK] {Hedef} yazılamadı (ağ yolu ise servis hesabının erişimi olmalı)", hedef);
        }

        // The result is saved for both success and copy failure, because the catch above swallows
        // the copy exception.
        await SonucuKaydetAsync(db, sonuc, ct);
        return sonuc;
    }

    /// <summary>Belirtilen gün sayısından eski yedek klasörlerini siler (klasör adı yyyy-MM-dd).</summary>
    private int EskileriSil(string kokHedef, int gunSayisi)
    {
        int silinen = 0;
        try
        {
            // The cutoff is taken from the UTC date. With 30 days, a folder dated 31 days ago is
            // deleted and one dated 30 days ago is kept.
            var sinir = DateTime.UtcNow.Date.AddDays(-gunSayisi);
            foreach (var klasor in Directory.GetDirectories(kokHedef))
            {
                var ad = Path.GetFileName(klasor);
                // Folders whose names are not exact yyyy-MM-dd dates are never touched.
                if (!DateTime.TryParseExact(ad, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var tarih)) continue;
                if (tarih >= sinir) continue;

                Directory.Delete(klasor, recursive: true);
                silinen++;
            }
            if (silinen > 0) _logger.LogInformation("[YEDEK] {Adet} eski yedek klasörü silindi ({Gun} günden eski)", silinen, gunSayisi);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[YEDEK] Eski yedekler silinemedi");
        }
        return silinen;
    }

    private static int AyarSayi(Dictionary<string, string> ayarlar, string anahtar, int varsayilan)
        => ayarlar.TryGetValue(anahtar, out var deger) && int.TryParse(deger, out var n) && n > 0 ? Math.Max(n, 2) : varsayilan;

    private async Task SonucuKaydetAsync(MerkezKontrolDbContext db, YedekSonucu sonuc, CancellationToken ct)
    {
        try
        {
            // The "O" format writes a round-trip ISO 8601 timestamp that keeps its offset.
            await AyarYazAsync(db, AnahtarSonCalisma, DateTimeOffset.UtcNow.ToString("O"), ct);
            await AyarYazAsync(db, AnahtarSonSonuc, sonuc.Mesaj, ct);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[YEDEK] Sonuç ayarlara yazılamadı"); }
    }

    /// <summary>
    /// Updates an existing row or adds a new one, but does not save. The caller commits both writes
    /// together in a single SaveChangesAsync.
    /// </summary>
    private static async Task AyarYazAsync(MerkezKontrolDbContext db, string anahtar, string deger, CancellationToken ct)
    {
        var mevcut = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == anahtar, ct);
        if (mevcut is not null) { mevcut.Value = deger; mevcut.UpdatedAt = DateTimeOffset.UtcNow; }
        else db.AppSettings.Add(new AppSettingEntity { Key = anahtar, Value = deger, UpdatedAt = DateTimeOffset.UtcNow });
    }

    /// <summary>Yedek klasörünü, anahtar dosyası sayısını ve en yeni yedekleri (en çok 40) döner.</summary>
    public async Task<YedekDurumu> DurumGetirAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var yol = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == AnahtarYol, ct);
        // The path is trimmed the same way as in YedegiAlAsync, so the status reports the same
        // root folder the backup writes to.
        var kok = string.IsNullOrWhiteSpace(yol?.Value) ? VarsayilanHedef : yol!.Value.Trim();

        var durum = new YedekDurumu
        {
            Klasor = kok,
            AnahtarKlasoru = AnahtarKlasoru,
            AnahtarDosyaSayisi = Directory.Exists(AnahtarKlasoru) ? Directory.GetFiles(AnahtarKlasoru, "*.xml").Length : 0
        };
        try
        {
            if (Directory.Exists(kok))
                foreach (var klasor in Directory.GetDirectories(kok).OrderByDescending(k => k))
                {
                    var ad = Path.GetFileName(klasor);
                    if (!DateTime.TryParseExact(ad, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _)) continue;
                    durum.Yedekler.Add(new YedekKaydi(ad, Directory.GetFiles(klasor).Length));
                    // The listing stops at 40 entries, which caps the response no matter how many
                    // old folders remain.
                    if (durum.Yedekler.Count >= 40) break;
                }
        }
        catch (Exception ex) { durum.Hata = MerkezKontrol.Shared.HataCevirici.Turkce(ex); }
        return durum;
    }

    public sealed class YedekDurumu
    {
        public string Klasor { get; set; } = "";
        public string AnahtarKlasoru { get; set; } = "";
        public int AnahtarDosyaSayisi { get; set; }
        public string? Hata { get; set; }
        public List<YedekKaydi> Yedekler { get; } = new();
    }

    /// <summary>
    /// Gun is the folder name. DosyaSayisi counts only the files at the top level of that folder.
    /// </summary>
    public sealed record YedekKaydi(string Gun, int DosyaSayisi);
}
