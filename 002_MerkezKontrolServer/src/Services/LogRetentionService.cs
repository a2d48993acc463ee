/*
 * Deletes aged rows from a fixed list of log tables, plus old server *.log files, leftover temp
 * backup files and old screen recordings, once a day at 03:30 Istanbul time and whenever
 * TemizleAsync is called directly. ExecuteAsync waits three minutes after start, clears leftover
 * temp files, then loops sleeping until the next run time and calling TemizleAsync. TemizleAsync
 * admits one run at a time through a static semaphore and hands off to TemizligiYurutAsync. That
 * method reads the LogRetention settings, picks a cutoff per table from its group and floor,
 * deletes in batches through TabloTemizleAsync, and writes the outcome message and time back to
 * the settings table. BoyutlariGetirAsync reports row counts and sizes for the same table list.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Sunucu log temizligini yapan arka plan servisi.
///
/// Veri tabanindaki log tablolarindan, gruplarina gore tanimlanan
/// sureden eski kayitlari silerek tablolarin sismesini onler.
///   - Denetim    : kim ne zaman yapti (varsayilan 365 gun)
///   - Isletim    : sistem nasil gidiyor (varsayilan 180 gun)
///   - Agent update: eski guncelleme gunlukleri (varsayilan 30 gun)
///
/// Yapilandirma (ayarlar tablosu):
///   LogRetentionEnabled      true|false  (varsayilan false)
///   LogRetentionAuditDays    varsayilan 365
///   LogRetentionOperationalDays  varsayilan 180
///   LogRetentionUpdateDays varsayilan 30
///   LogRetentionFileDays   varsayilan 30
///
/// Calisma saati 03:30, Turkiye saatiyle.
/// 5.000 satirlik dilimlerle silinir ve arada nefes alinir,
/// boylece bir tablonun tamami bir anda kilitlenmez.
/// </summary>
public sealed class LogRetentionService : BackgroundService
{
    // Calisma zamani Turkiye saati, sunucu saat dilimine bagli degil.
    private static readonly TimeZoneInfo Istanbul = IstanbulBul();

    /// <summary>
    /// Run time of day, read in Istanbul time by SonrakiCalismayaKalanSure.
    /// </summary>
    private const int CalismaSaati = 3;
    private const int CalismaDakikasi = 30;
    /// <summary>
    /// Rows per DELETE statement in TabloTemizleAsync; a batch smaller than this ends the loop for
    /// that table.
    /// </summary>
    private const int ToplulukBoyutu = 5000;

    // Hicbir grup bundan kisa saklamaz; bozuk bir ayar yanlislikla
    // yeni kayitlari silemesin.
    private const int MutlakEnAzGun = 7;

    // Ayar anahtarlari.
    public const string AnahtarAcik = "LogRetentionEnabled";
    /// <summary>
    /// Per-group day settings; AyarSayi falls back to the matching Varsayilan value when a key is
    /// missing, not an integer, or zero or below.
    /// </summary>
    public const string AnahtarDenetim = "LogRetentionAuditDays";
    public const string AnahtarIsletim = "LogRetentionOperationalDays";
    public const string AnahtarGuncelleme = "LogRetentionUpdateDays";
    public const string AnahtarDosya = "LogRetentionFileDays";
    /// <summary>
    /// Only written here: SonucuKaydetAsync stores the finish time in round-trip "O" format and the
    /// result message under these two keys.
    /// </summary>
    public const string AnahtarSonCalisma = "LogRetentionLastRun";
    public const string AnahtarSonSonuc = "LogRetentionLastResult";

    /// <summary>
    /// Group defaults still pass through the per-table floors, so a table can keep rows longer than
    /// its group value.
    /// </summary>
    public const int VarsayilanDenetimGun = 365;
    public const int VarsayilanIsletimGun = 180;
    public const int VarsayilanGuncellemeGun = 30;
    public const int VarsayilanDosyaGun = 30;

    /// <summary>
    /// Each table takes its day limit from the setting of its group.
    /// </summary>
    public enum Grup
    {
        Denetim,
        Isletim,
        Guncelleme,
    }

    /// <summary>
    /// One table to clean: its name, the timestamp column compared against the cutoff, its group,
    /// and a per-table floor in days that the group setting can't go below.
    /// </summary>
    private sealed record Tablo(
        string Ad,
        string ZamanKolonu,
        Grup Grubu,
        int EnAzGun = MutlakEnAzGun);

    /// <summary>
    /// Processed in this order by TemizligiYurutAsync and BoyutlariGetirAsync. The fourth argument
    /// raises the floor: with Isletim set to 30 days, agent_status_log still keeps 90 and
    /// yazici_sayac_gecmisi keeps 400, longer than its group's 180-day default.
    /// </summary>
    private static readonly Tablo[] Tablolar =
    [
        // Denetim, kim ne zaman yapti.
        new("session_logs", "created_at", Grup.Denetim),
        new("usb_device_logs", "created_at", Grup.Denetim),
        new("remote_sessions", "started_at", Grup.Denetim),
        new("file_transfer_logs", "transferred_at", Grup.Denetim),
        new("deployment_logs", "deployed_at", Grup.Denetim),
        new("islem_loglari", "created_at", Grup.Denetim, 180),

        // Isletim, sorun cikinca "ne zaman olmaya basladi" denecek
        // olanlar.
        new("agent_status_log", "timestamp", Grup.Isletim, 90),
        new("alert_logs", "created_at", Grup.Isletim),
        new("auto_shutdown_log", "created_at", Grup.Isletim),
        new("scheduled_task_logs", "created_at", Grup.Isletim),
        new("scan_logs", "started_at", Grup.Isletim),
        new("email_logs", "sent_at", Grup.Isletim),
        new("dhcp_alerts", "detected_at", Grup.Isletim),
        new("mail_kuyrugu", "created_at", Grup.Isletim),
        new("yazilim_degisiklikleri", "created_at", Grup.Isletim, 90),
        new("usb_gecici_izinler", "created_at", Grup.Isletim),
        new("uygulama_engel_olaylari", "created_at", Grup.Isletim),
        new("yazici_sayac_gecmisi", "created_at", Grup.Isletim, 400),

        // Agent guncelleme denemeleri.
        new("agent_update_logs", "created_at", Grup.Guncelleme),
    ];

    /// <summary>
    /// Each cleanup run and each size query creates and disposes its own context from this factory.
    /// </summary>
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<LogRetentionService> _logger;
    private readonly OturumKaydiServisi _oturumKaydi;

    // Tek kilit, ayni anda iki temizlik calismasin
    // (otomatik zamanlama ile elle calistirma cakisabilir).
    private static readonly SemaphoreSlim _kilit = new(1, 1);

    public LogRetentionService(
        IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        OturumKaydiServisi oturumKaydi,
        ILogger<LogRetentionService> logger)
    {
        _dbFactory = dbFactory;
        _oturumKaydi = oturumKaydi;
        _logger = logger;
    }

    /// <summary>
    /// Tries the Windows zone id first and then the IANA id, since a host usually knows only one of
    /// them; if neither is found it builds a fixed UTC+3 zone with no daylight rules, so the
    /// schedule still has a zone.
    /// </summary>
    private static TimeZoneInfo IstanbulBul()
    {
        // Windows'ta "Turkey Standard Time", Linux'ta tzdata kimligi
        // "Europe/Istanbul"; ikisini de dene.
        // Turkiye 2016'dan beri yaz saati uygulamiyor.
        foreach (var kimlik in new[] { "Turkey Standard Time", "Europe/Istanbul" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(kimlik); }
            catch { /* bir sonraki kimlik */ }
        }
        return TimeZoneInfo.CreateCustomTimeZone("MK-TR",
            TimeSpan.FromHours(3), "Turkiye", "Turkiye");
    }

    /// <summary>
    /// Cancellation during any wait ends the method quietly; a failed run is logged as an error and
    /// the loop goes on to the next day.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Acilista 3 dakika bekle.
        try { await Task.Delay(TimeSpan.FromMinutes(3), stoppingToken); }
        catch (OperationCanceledException) { return; }

        try
        {
            // Runs outside the semaphore and before any scheduled cleanup, so orphaned temp files
            // from an earlier process are cleared soon after start.
            var (silinen, yer) = GeciciArtiklariTemizle();
            if (silinen > 0)
                _logger.LogInformation("[LOG TEMIZLIK] Acilista {Adet} yetim gecici yedek dosyasi silindi ({Mb:N0} MB)",
                    silinen, yer / 1048576.0);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LOG TEMIZLIK] Acilis temizligi basarisiz");
        }

        // Gunde bir kez, gece 03:30 (Turkiye saati).
        while (!stoppingToken.IsCancellationRequested)
        {
            var kalan = SonrakiCalismayaKalanSure();
            // The shown time is converted to the server's local zone, while the wait itself is
            // measured against Istanbul time.
            _logger.LogInformation("[LOG TEMIZLIK] Sonraki temizlik {Saat} sonra ({Tarih})",
                kalan.ToString(@"hh\:mm"),
                DateTimeOffset.UtcNow.Add(kalan).ToLocalTime().ToString("dd.MM.yyyy HH:mm"));

            try { await Task.Delay(kalan, stoppingToken); }
            catch (OperationCanceledException) { break; }

            // Shares the semaphore with manual runs; if one is in progress this returns an
            // "already running" result instead of waiting.
            try { await TemizleAsync(stoppingToken); }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[LOG TEMIZLIK] Temizlik basarisiz");
            }
        }
    }

    /// <summary>
    /// Sonraki calisma zamanina kalan sure. Bu gun calisma saati gecildiyse
    /// yarina kaydirilir.
    /// </summary>
    private static TimeSpan SonrakiCalismayaKalanSure()
    {
        // The target is built from Istanbul's calendar date and offset, so the server's own time
        // zone doesn't matter.
        var simdi = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Istanbul);
        var hedef = new DateTimeOffset(simdi.Year, simdi.Month, simdi.Day,
            CalismaSaati, CalismaDakikasi, 0, simdi.Offset);
        // Example: at 01:00 the target is 03:30 the same day, a wait of 2:30; at exactly 03:30 the
        // target moves to the next day, a 24-hour wait, so the run just finished isn't repeated.
        if (hedef <= simdi) hedef = hedef.AddDays(1);
        return hedef - simdi;
    }

    // ----------------------------------------------------------------
    // Temizlik
    // ----------------------------------------------------------------

    public sealed class TemizlikSonucu
    {
        public string Mesaj { get; set; } = "";

        /// <summary> Tablo adina gore silinen satir sayisi. </summary>
        public Dictionary<string, int> Silinenler { get; } = new();

        /// <summary> Tablo adina gore hata cumlesi (hata olursa). </summary>
        public Dictionary<string, string> Hatalar { get; } = new();
    }

    /// <summary>
    /// Log temizligini hemen calistirir. Hem zamanlayici hem de
    /// yonetim ekranindaki "simdi temizle" butonu kullanir.
    /// Ayni anda iki calisma engellenir.
    /// </summary>
    public async Task<TemizlikSonucu> TemizleAsync(CancellationToken ct = default)
    {
        // A zero timeout makes this a single try: if another run holds the semaphore it returns
        // false at once. The semaphore is static, so the guard covers every instance in the
        // process.
        if (!await _kilit.WaitAsync(TimeSpan.Zero, ct))
            return new TemizlikSonucu { Mesaj = "Temizlik su an zaten calisiyor." };

        try
        {
            return await TemizligiYurutAsync(ct);
        }
        finally
        {
            // Released in finally so a failed or cancelled run doesn't block every later run.
            _kilit.Release();
        }
    }

    private async Task<TemizlikSonucu> TemizligiYurutAsync(CancellationToken ct)
    {
        // Eski ekran kayitlari da temizlenir.
        try { await _oturumKaydi.EskileriSilAsync(ct); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LOG TEMIZLIK] Ekran kayitlari temizlenemedi");
        }

        // The screen recording cleanup above runs before the enabled check, so it happens even
        // when LogRetentionEnabled is off.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Loads every key with the LogRetention prefix in one query; AyarAcik and AyarSayi read
        // from this dictionary.
        var ayarlar = await db.AppSettings
            .Where(s => s.Key.StartsWith("LogRetention"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        var sonuc = new TemizlikSonucu();

        // Retention is off unless the key exists and equals "true", case ignored; on this path the
        // result isn't saved to the settings table.
        if (!AyarAcik(ayarlar))
        {
            sonuc.Mesaj = "Log saklama kapali, temizlik yapilmadi.";
            _logger.LogInformation("[LOG TEMIZLIK] {Mesaj}", sonuc.Mesaj);
            return sonuc;
        }

        var gunler = new Dictionary<Grup, int>
        {
            [Grup.Denetim] = AyarSayi(ayarlar, AnahtarDenetim, VarsayilanDenetimGun),
            [Grup.Isletim] = AyarSayi(ayarlar, AnahtarIsletim, VarsayilanIsletimGun),
            [Grup.Guncelleme] = AyarSayi(ayarlar, AnahtarGuncelleme, VarsayilanGuncellemeGun),
        };

        foreach (var tablo in Tablolar)
        {
            if (ct.IsCancellationRequested) break;

            // Example: with Denetim set to 30, islem_loglari gets max(30, 180) = 180 days and
            // session_logs gets max(30, 7) = 30. The cutoff is taken from UtcNow for each table
            // separately.
            var gun = Math.Max(gunler[tablo.Grubu], tablo.EnAzGun);
            var sinir = DateTimeOffset.UtcNow.AddDays(-gun);

            try
            {
                // A failure in one table is stored under its name in Hatalar and the loop moves on
                // to the next table.
                var silinen = await TabloTemizleAsync(db, tablo, sinir, ct);
                if (silinen > 0)
                {
                    sonuc.Silinenler[tablo.Ad] = silinen;
                    _logger.LogInformation("[LOG TEMIZLIK] {Tablo}: {Adet} satir silindi ({Gun} gunden eski)",
                        tablo.Ad, silinen, gun);
                }
            }
            catch (Exception ex)
            {
                sonuc.Hatalar[tablo.Ad] = HataCevirici.Turkce(ex);
                _logger.LogWarning(ex, "[LOG TEMIZLIK] {Tablo} temizlenemedi", tablo.Ad);
            }
        }

        // Sunucu log dosyalarini da temizle. Bunlar icin ayri sure
        // vardir (LogRetentionFileDays, 30 varsayilan).
        try
        {
            // File age uses its own setting, parsed like the group settings and floored again at
            // MutlakEnAzGun.
            var surec = Math.Max(AyarSayi(ayarlar, AnahtarDosya, VarsayilanDosyaGun), MutlakEnAzGun);
            var (adet, yer) = LogDosyalariniTemizle(surec);
            if (adet > 0)
            {
                // File counts go into Silinenler under a descriptive key, so they add to the
                // message total alongside row counts.
                sonuc.Silinenler["sunucu log dosyalari"] = adet;
                _logger.LogInformation("[LOG TEMIZLIK] {Adet} log dosyasi silindi " +
                    "({Mb:N0} MB, {Gun} gunden eski)", adet, yer / 1048576.0, surec);
            }
        }
        catch (Exception ex)
        {
            sonuc.Hatalar["sunucu log dosyalari"] = HataCevirici.Turkce(ex);
            _logger.LogWarning(ex, "[LOG TEMIZLIK] Log dosyalari temizlenemedi");
        }

        try
        {
            // Same temp-file sweep as at startup, repeated on every run.
            var (adet, yer) = GeciciArtiklariTemizle();
            if (adet > 0)
            {
                sonuc.Silinenler["yarim kalan yedek dosyalari"] = adet;
                _logger.LogInformation("[LOG TEMIZLIK] {Adet} yetim gecici yedek dosyasi silindi " +
                    "({Mb:N0} MB)", adet, yer / 1048576.0);
            }
        }
        catch (Exception ex)
        {
            sonuc.Hatalar["yarim kalan yedek dosyalari"] = HataCevirici.Turkce(ex);
            _logger.LogWarning(ex, "[LOG TEMIZLIK] Gecici yedek artiklari temizlenemedi");
        }

        // Sums every entry in Silinenler, rows and file counts alike; Count is the number of
        // entries that deleted something, since zero results are never added.
        var silinenToplam = sonuc.Silinenler.Values.Sum();
        sonuc.Mesaj = silinenToplam == 0
            ? "Silinecek eski kayit yok."
            : $"{silinenToplam:N0} satir silindi ({sonuc.Silinenler.Count} tablo).";

        if (sonuc.Hatalar.Count > 0)
            sonuc.Mesaj += $" {sonuc.Hatalar.Count} tablo temizlenemedi, sunucu gunlugune bakin.";

        _logger.LogInformation("[LOG TEMIZLIK] Tamamlandi: {Mesaj}", sonuc.Mesaj);

        // Saves even when tables failed; a failure here is only logged and the result is still
        // returned.
        await SonucuKaydetAsync(db, sonuc, ct);
        return sonuc;
    }

    /// <summary>
    /// Gecici klasorde yarim kalmis, 6 saatten eski yedek, dump ve
    /// tatbikat dosyalarini siler.
    /// Baslangicta bir tur, sonra her temizlikte.
    /// </summary>
    private (int Adet, long Bayt) GeciciArtiklariTemizle()
    {
        // Only files last written more than six hours ago are removed. Example: at 12:00 UTC a
        // file last written at 07:00 is kept and one written at 05:00 is deleted.
        var esik = DateTime.UtcNow.AddHours(-6);
        var adet = 0;
        long yer = 0;

        foreach (var kalip in new[] { "mk-yedek-*", "mk-dump-*.cnf", "mk-tatbikat-*" })
        {
            IEnumerable<string> dosyalar;
            try { dosyalar = Directory.EnumerateFiles(Path.GetTempPath(), kalip); }
            catch { continue; }

            foreach (var dosya in dosyalar)
            {
                try
                {
                    var bilgi = new FileInfo(dosya);
                    if (bilgi.LastWriteTimeUtc > esik) continue;
                    // Size is read before Delete so the total reflects what was removed; a file
                    // that vanished or is locked is skipped and not counted.
                    var boyut = bilgi.Length;
                    bilgi.Delete();
                    adet++;
                    yer += boyut;
                }
                catch { /* silinmis ya da kullanimda */ }
            }
        }
        return (adet, yer);
    }

    /// <summary>
    /// Sunucunun *.log dosyalarini temizler. Servis kaydindaki
    /// AppStdout/AppStderr yollarinin klasorleri ve uygulama klasoru
    /// taranir; servisin acik stdout/stderr dosyalarina dokunulmaz.
    /// </summary>
    private (int Adet, long Bayt) LogDosyalariniTemizle(int gun)
    {
        var esik = DateTime.UtcNow.AddDays(-gun);
        var klasorler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var acikDosyalar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var servis in new[] { "MerkezKontrolServer", "MerkezKontrolWeb" })
        {
            // Registry lookup happens only on Windows; elsewhere the loop ends on its first pass
            // and only the application folder is scanned.
            if (!OperatingSystem.IsWindows()) break;

            try
            {
                using var anahtar = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{servis}\Parameters");
                // A missing service key or Parameters subkey skips that service.
                if (anahtar is null) continue;
                EklePath(anahtar.GetValue("AppStdout") as string, klasorler, acikDosyalar);
                EklePath(anahtar.GetValue("AppStderr") as string, klasorler, acikDosyalar);
            }
            catch { /* kayit okunamadi */ }
        }

        // Uygulama klasoru de taranir.
        try { klasorler.Add(AppContext.BaseDirectory); }
        catch { }

        var adet = 0;
        long yer = 0;

        // Folders are deduplicated by case-insensitive string; only *.log files directly in each
        // folder are considered, and those written within the last gun days are kept.
        foreach (var dizin in klasorler)
        {
            string[] dosyalar;
            try { dosyalar = Directory.GetFiles(dizin, "*.log", SearchOption.TopDirectoryOnly); }
            catch { continue; }

            foreach (var dosya in dosyalar)
            {
                try
                {
                    // Servisin acik stdout/stderr dosyalari silinmez.
                    if (acikDosyalar.Contains(Path.GetFullPath(dosya))) continue;

                    var bilgi = new FileInfo(dosya);
                    if (bilgi.LastWriteTimeUtc > esik) continue;
                    var boyut = bilgi.Length;
                    bilgi.Delete();
                    adet++;
                    yer += boyut;
                }
                catch { /* dosya silinemedi (ornek: tutuluyor) */ }
            }
        }

        return (adet, yer);
    }

    /// <summary>
    /// Records a configured output path twice: the full file path in acikDosyalar so it is never
    /// deleted, and its folder in klasorler so neighbouring logs are scanned. Blank or invalid
    /// paths are ignored.
    /// </summary>
    private static void EklePath(string? yol, HashSet<string> klasorler,
        HashSet<string> acikDosyalar)
    {
        if (string.IsNullOrWhiteSpace(yol)) return;
        try
        {
            var tam = Path.GetFullPath(yol);
            acikDosyalar.Add(tam);
            var d = Path.GetDirectoryName(tam);
            if (!string.IsNullOrEmpty(d)) klasorler.Add(d);
        }
        catch { /* gecersiz yol */ }
    }

    /// <summary>
    /// Tablodan <paramref name="sinir"/> tarihinden eski kayitlari siler.
    /// 5.000 satirlik dilimlerle silinir ve arada bekleme yapilir;
    /// boylece bir tablonun tamami bir anda kilitlenmez.
    /// </summary>
    private static async Task<int> TabloTemizleAsync(
        MerkezKontrolDbContext db, Tablo tablo, DateTimeOffset sinir, CancellationToken ct)
    {
        // Ad ve zaman kolonu kod icinde sabit, kullanici girdisi degil.
        // Tarih parametresi UTC DateTime olarak gonderilir.
        var toplam = 0;

        // Cancellation is checked before each batch; rows already deleted stay deleted and their
        // count is returned.
        while (!ct.IsCancellationRequested)
        {
            // MySQL-style DELETE with LIMIT; the cutoff goes in as a parameter. Example: 12,300
            // old rows take statements deleting 5,000, 5,000 and 2,300, the last ending the loop;
            // exactly 10,000 rows need a third statement that deletes zero.
            var silinen = await db.Database.ExecuteSqlRawAsync(
                $"DELETE FROM `{tablo.Ad}` WHERE `{tablo.ZamanKolonu}` < {{0}} LIMIT {ToplulukBoyutu}",
                new object[] { sinir.UtcDateTime }, ct);

            toplam += silinen;
            if (silinen < ToplulukBoyutu) break;

            // Dilimler arasinda kisa bekleme
            try { await Task.Delay(200, ct); }
            catch (OperationCanceledException) { break; }
        }

        return toplam;
    }

    private async Task SonucuKaydetAsync(MerkezKontrolDbContext db,
        TemizlikSonucu sonuc, CancellationToken ct)
    {
        try
        {
            // AyarYazAsync only tracks both changes; the single SaveChangesAsync commits them
            // together.
            await AyarYazAsync(db, AnahtarSonCalisma, DateTimeOffset.UtcNow.ToString("O"), ct);
            await AyarYazAsync(db, AnahtarSonSonuc, sonuc.Mesaj, ct);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LOG TEMIZLIK] Sonuc ayarlara yazilamadi");
        }
    }

    private static async Task AyarYazAsync(MerkezKontrolDbContext db, string anahtar,
        string deger, CancellationToken ct)
    {
        // Updates the existing row or adds a new one; nothing reaches the database until the
        // caller saves.
        var kayit = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == anahtar, ct);
        if (kayit is not null)
        {
            kayit.Value = deger;
            kayit.UpdatedAt = DateTimeOffset.UtcNow;
        }
        else
        {
            db.AppSettings.Add(new AppSettingEntity
            {
                Key = anahtar,
                Value = deger,
                UpdatedAt = DateTimeOffset.UtcNow,
            });
        }
    }

    // ----------------------------------------------------------------
    // Ayarlar ve boyutlar
    // ----------------------------------------------------------------

    private static bool AyarAcik(Dictionary<string, string> ayarlar) =>
        ayarlar.TryGetValue(AnahtarAcik, out var v) && v.Equals("true", StringComparison.OrdinalIgnoreCase);

    private static int AyarSayi(Dictionary<string, string> ayarlar, string anahtar, int varsayilan)
    {
        // Example: "3" gives 7, "0" or "abc" gives the default, "45" gives 45.
        if (!ayarlar.TryGetValue(anahtar, out var v) || !int.TryParse(v, out var sayi) || sayi <= 0)
            return varsayilan;
        return Math.Max(sayi, MutlakEnAzGun);
    }

    /// <summary>
    /// Grup carries the display text from GrupAdi.
    /// </summary>
    public sealed record TabloBoyutu(string Tablo, string Grup, long SatirSayisi, double Mb);

    /// <summary>
    /// Log tablolarinin satir sayisi ve kapladigi alan (MB).
    /// </summary>
    public async Task<List<TabloBoyutu>> BoyutlariGetirAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var sonuc = new List<TabloBoyutu>();
        foreach (var tablo in Tablolar)
        {
            // If either query fails, that table is left out of the list instead of failing the
            // whole call.
            try
            {
                // The column is aliased Value because EF Core maps a scalar SqlQueryRaw result
                // from a column of that name.
                var satir = await db.Database
                    .SqlQueryRaw<long>($"SELECT COUNT(*) AS `Value` FROM `{tablo.Ad}`")
                    .FirstOrDefaultAsync(ct);

                // Size is data plus indexes from the schema catalog, rounded to 0.1 MB; no
                // matching row yields 0.
                var mb = await db.Database
                    .SqlQueryRaw<double>(
                        "SELECT ROUND((data_length + index_length) / 1048576, 1) AS `Value` " +
                        "FROM information_schema.tables " +
                        "WHERE table_schema = DATABASE() AND table_name = {0}", tablo.Ad)
                    .FirstOrDefaultAsync(ct);

                sonuc.Add(new TabloBoyutu(tablo.Ad, GrupAdi(tablo.Grubu), satir, mb));
            }
            catch { /* tablo yoksa atla */ }
        }
        // Largest tables first.
        return sonuc.OrderByDescending(t => t.Mb).ToList();
    }

    /// <summary>
    /// The default arm covers Guncelleme and any other value.
    /// </summary>
    private static string GrupAdi(Grup grup) => grup switch
    {
        Grup.Denetim => "Denetim",
        Grup.Isletim => "İşletim",
        _ => "Ajan güncelleme",
    };
}
