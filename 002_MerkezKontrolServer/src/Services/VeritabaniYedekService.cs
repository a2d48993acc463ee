/*
 * Takes scheduled and on-demand MySQL backups by running mysqldump as a child process, streaming
 * its output through gzip into a temp file, then optionally encrypting it, copying it into the
 * configured folder, uploading it to WebDAV and pruning old copies. ExecuteAsync drives the
 * schedule, and every run, automatic or manual, goes through YedekleAsync, whose static semaphore
 * lets only one run proceed at a time. YedegiAlAsync reads all DbBackup* settings once and passes
 * that dictionary down a chain of dump variants into TamamlaAsync, which finishes the job. Each
 * run records its last-run time and message through SonucuKaydetAsync, and failures also send
 * e-mail and SMS alerts. DurumGetirAsync reads the same settings and folder to build the panel's
 * status view.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using MySqlConnector;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Veritabanını mysqldump ile belirlenmiş klasöre yedekler.
/// Yedek klasörü ayarlardan değiştirilebilir; eski yedekler otomatik silinir,
/// böylece disk sonsuza kadar şişmez.
///
/// Döküm üç varyantla denenir:
///   1) --routines --events --triggers --column-statistics=0
///   2) 'column-statistics' tanınmazsa aynı seçenekler, o seçenek olmadan
///   3) EVENT/TRIGGER/ROUTINE yetkisi yoksa --skip-routines --skip-events --skip-triggers
/// --single-transaction ile InnoDB'de tablo kilitlemeden tutarlı yedek alınır.
/// </summary>
public sealed class VeritabaniYedekService : BackgroundService
{
    /// <summary>
    /// These are AppSettings keys, and all of them share the "DbBackup" prefix. That prefix lets
    /// YedegiAlAsync and DurumGetirAsync load them in one StartsWith query, so a new key must keep
    /// it to be seen there.
    /// </summary>
    public const string AnahtarAcik = "DbBackupEnabled";
    public const string AnahtarYol = "DbBackupPath";
    public const string AnahtarGunSayisi = "DbBackupKeepDays";
    public const string AnahtarSaat = "DbBackupHour";
    public const string AnahtarAracYolu = "DbBackupToolPath";
    public const string AnahtarSonCalisma = "DbBackupLastRun";
    public const string AnahtarSonSonuc = "DbBackupLastResult";
    /// <summary>
    /// Only the value "false", in any case, keeps the depot folders out of the backup; a missing
    /// row or any other value includes them.
    /// </summary>
    public const string AnahtarDosyalarDahil = "DbBackupIncludeFiles";

    /// <summary>
    /// Eş zamanlı çalışmayı engeller: aynı anda yalnız bir mysqldump çalışır,
    /// o sırada gelen istekler reddedilir.
    /// </summary>
    private static readonly SemaphoreSlim _kilit = new(1, 1);

    /// <summary>
    /// İstanbul saat dilimi. Sistemde bulunamazsa sabit +03:00 ile elle kurulur.
    /// </summary>
    private static readonly TimeZoneInfo Istanbul = IstanbulBul();

    /// <summary>
    /// Fallbacks are to keep 14 days and to run at 03:00 Istanbul time. The day count is used when
    /// its setting is missing, non-numeric or not positive.
    /// </summary>
    public const int VarsayilanGunSayisi = 14;
    public const int VarsayilanSaat = 3;

    /// <summary>
    /// Each method creates its own short-lived DbContext from this factory instead of holding one
    /// for the life of the hosted service.
    /// </summary>
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IConfiguration _config;
    private readonly IHostEnvironment _ortam;
    private readonly EmailService _mail;
    private readonly SmsServisi _sms;
    private readonly ILogger<VeritabaniYedekService> _logger;
    private readonly WebDavIstemci _webdav;

    /// <summary>
    /// Otomatik yedekleme açık mı: ayar yoksa ya da "false" değilse açıktır.
    /// </summary>
    public static bool AcikMi(IReadOnlyDictionary<string, string> ayarlar)
        => !ayarlar.TryGetValue(AnahtarAcik, out var p) || !p.Equals("false", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ayardaki yolu (boşsa varsayılanı) tam yola çevirir; çevrilemezse olduğu gibi döner.
    /// </summary>
    public static string TamYol(string? yol, string varsayilan)
    {
        // A null or blank value falls back to the default. A relative value such as "backups" is
        // resolved against the process's current directory. If GetFullPath throws on an invalid
        // path, the trimmed value is returned unchanged.
        var p = string.IsNullOrWhiteSpace(yol) ? varsayilan : yol.Trim();
        try { return Path.GetFullPath(p); } catch { return p; }
    }

    public VeritabaniYedekService(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        IConfiguration config, IHostEnvironment ortam, EmailService mail, SmsServisi sms,
        WebDavIstemci webdav,
        ILogger<VeritabaniYedekService> logger)
    {
        _dbFactory = dbFactory;
        _config = config;
        _ortam = ortam;
        _mail = mail;
        _sms = sms;
        _webdav = webdav;
        _logger = logger;
    }

    private static TimeZoneInfo IstanbulBul()
    {
        // The Windows id is tried first and then the IANA id, so the lookup works on either
        // platform. A failed lookup throws and moves on to the next id.
        foreach (var id in new[] { "Turkey Standard Time", "Europe/Istanbul" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch { /* dene */ }
        }
        // The custom fallback has a fixed +03:00 offset and no daylight-saving rules.
        return TimeZoneInfo.CreateCustomTimeZone("MK-TR", TimeSpan.FromHours(3), "Turkiye", "Turkiye");
    }

    /// <summary>
    /// The default folder sits beside the content root, under its parent's Yedek\Veritabani. If the
    /// content root has no parent, the folder is placed under the content root itself.
    /// </summary>
    internal string VarsayilanHedef
        => Path.Combine(Directory.GetParent(_ortam.ContentRootPath)?.FullName ?? _ortam.ContentRootPath, "Yedek", "Veritabani");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Açılıştan 5 dakika sonra bir yedek alınır, sonra her gün ayarlanan saatte.
        try { await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // A failed run is logged and swallowed so the hosted service keeps going to the daily
        // loop.
        try { await YedekleAsync(ct: stoppingToken); }
        catch (Exception ex) { _logger.LogError(ex, "[DBYEDEK] Açılış yedeği alınamadı"); }

        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay is recomputed on every cycle, so a changed backup hour takes effect from
            // the next wait without a restart.
            var bekleme = await SonrakiCalismayaKalanSureAsync(stoppingToken);
            // Cancellation during the wait ends the loop cleanly instead of surfacing as an error.
            try { await Task.Delay(bekleme, stoppingToken); }
            catch (OperationCanceledException) { break; }

            // Any exception from the run is logged here, and the while condition then decides
            // whether another cycle starts.
            try { await YedekleAsync(ct: stoppingToken); }
            catch (Exception ex) { _logger.LogError(ex, "[DBYEDEK] Yedekleme başarısız"); }
        }
    }

    private async Task<TimeSpan> SonrakiCalismayaKalanSureAsync(CancellationToken ct)
    {
        // The hour is read fresh each time. It stays 3 when the row is missing, non-numeric or
        // outside 0–23, or when the database cannot be reached.
        var saat = VarsayilanSaat;
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var ayar = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == AnahtarSaat, ct);
            if (ayar != null && int.TryParse(ayar.Value, out var s) && s >= 0 && s <= 23)
            {
                saat = s;
            }
        }
        catch { /* varsayılanla çalış */ }

        // The calculation works in Istanbul time regardless of the server's own zone. At 14:30
        // with hour 3, today's 03:00 has passed, so tomorrow's 03:00 is chosen and 12 h 30 min is
        // returned; at 02:15 the result is 45 min.
        var simdiTurkiye = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Istanbul);
        var sonraki = new DateTimeOffset(simdiTurkiye.Year, simdiTurkiye.Month, simdiTurkiye.Day,
            saat, 0, 0, simdiTurkiye.Offset);
        // The <= test means a call landing exactly on the hour schedules the next day rather than
        // returning a zero delay.
        if (sonraki <= simdiTurkiye) sonraki = sonraki.AddDays(1);
        return sonraki - simdiTurkiye;
    }

    /// <returns>Yedeğin sonucu; başarılıysa dosya yolu ve boyutu da doludur.
    /// Başka bir yedek sürüyorsa hemen reddedilir.</returns>
    public async Task<YedekSonucu> YedekleAsync(string? kullanici = null, CancellationToken ct = default)
    {
        // With a zero timeout this returns false at once if another run holds the static
        // semaphore. A manual request during a scheduled run is therefore refused with a message
        // instead of queuing.
        var girdi = await _kilit.WaitAsync(TimeSpan.Zero, ct);
        if (!girdi)
        {
            return new YedekSonucu { Mesaj = "Yedekleme şu an zaten çalışıyor." };
        }
        try
        {
            // The semaphore is released in finally, so it is freed even when YedegiAlAsync throws.
            return await YedegiAlAsync(kullanici, ct);
        }
        finally { _kilit.Release(); }
    }

    private async Task<YedekSonucu> YedegiAlAsync(string? kullanici, CancellationToken ct)
    {
        // This single result object is passed through the variant methods and TamamlaAsync, which
        // fill it in place.
        var sonuc = new YedekSonucu();
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Ayarları tek sorguda al.
        var ayarlar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("DbBackup"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // A non-null user marks a manual run from the panel, which goes ahead even when automatic
        // backups are switched off. Only the unattended run checks the switch.
        if (kullanici == null && !AcikMi(ayarlar))
        {
            sonuc.Mesaj = "Yedekleme panelden kapatılmış.";
            return sonuc;
        }

        // Credentials come from the application's DefaultConnection string, not from the settings
        // table. This early return records nothing and sends no alert.
        var baglanti = _config.GetConnectionString("DefaultConnection");
        if (string.IsNullOrWhiteSpace(baglanti))
        {
            sonuc.Mesaj = "Veritabanı bağlantı dizesi tanımlı değil.";
            return sonuc;
        }

        // A missing tool is both recorded and alerted, unlike the connection-string checks around
        // it.
        var arac = AracBul(ayarlar.GetValueOrDefault(AnahtarAracYolu));
        if (arac == null)
        {
            sonuc.Mesaj = "mysqldump bulunamadı. MySQL'in bin klasörü PATH'te değilse Ayarlar → Veritabanı Yedekleme'de tam yolu yazın (örn. C:\\Program Files\\MySQL\\MySQL Server 8.0\\bin\\mysqldump.exe).";
            _logger.LogError("[DBYEDEK] {Mesaj}", sonuc.Mesaj);
            await SonucuKaydetAsync(sonuc, ct);
            await HataPostasiAsync(sonuc.Mesaj, ct);
            return sonuc;
        }

        MySqlConnectionStringBuilder csb;
        // A malformed connection string returns without recording or alerting.
        try { csb = new MySqlConnectionStringBuilder(baglanti); }
        catch (Exception ex) { sonuc.Mesaj = "Bağlantı dizesi okunamadı: " + HataCevirici.Turkce(ex); return sonuc; }

        var kokHedef = TamYol(ayarlar.GetValueOrDefault(AnahtarYol), VarsayilanHedef);
        // The timestamp is Istanbul local time to the minute, so the file name takes the form
        // <database>_yyyy-MM-dd_HHmm.sql.gz. Two runs in the same minute produce the same name,
        // and TamamlaAsync replaces the earlier file.
        var zaman = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Istanbul).ToString("yyyy-MM-dd_HHmm");
        var hedefDosya = Path.Combine(kokHedef, $"{csb.Database}_{zaman}.sql.gz");
        // Döküm önce geçici klasöre sıkıştırılarak yazılır, sonra hedefe kopyalanır.
        var gecici = Path.Combine(Path.GetTempPath(), $"mk-yedek-{Guid.NewGuid():N}.sql.gz");
        // Both temp names use fresh GUIDs. The password file lives only for this run and is
        // removed in the finally below, after any fallback variant has also finished with it.
        var parolaDosyasi = Path.Combine(Path.GetTempPath(), $"mk-dump-{Guid.NewGuid():N}.cnf");

        try
        {
            // The destination is created before mysqldump starts, so a bad or unreachable path
            // fails early and is reported by the catch below.
            Directory.CreateDirectory(kokHedef);

            // Parola komut satırına YAZILMAZ (süreç listesinde görünür).
            // --defaults-extra-file=<dosya> ile verilir; geçici dosya finally'de silinir.
            await File.WriteAllTextAsync(parolaDosyasi,
                "[client]\r\npassword=\"" + csb.Password.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"\r\n", ct);

            // The password file option comes first because MySQL client tools honour
            // --defaults-extra-file only as the first option. In that file, backslashes are
            // escaped before quotes so the backslashes added for quotes are not doubled; a"b\c is
            // written as "a\"b\\c". --single-transaction together with --quick streams rows
            // without buffering whole tables.
            var args = new[]
            {
                $"--defaults-extra-file={parolaDosyasi}",
                $"--host={csb.Server}",
                $"--port={csb.Port}",
                $"--user={csb.UserID}",
                "--single-transaction", "--quick",
                "--routines", "--events", "--triggers",
                "--default-character-set=utf8mb4",
                "--column-statistics=0", "--no-tablespaces",
                csb.Database
            };

            // UseShellExecute must be false for the pipes to be redirected. ArgumentList passes
            // each option as its own argument, so values with spaces need no manual quoting.
            var psi = new ProcessStartInfo(arac)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("mysqldump başlatılamadı.");
            // stderr is drained at the same time as stdout. Reading them one after the other could
            // stall mysqldump once the unread pipe's buffer fills.
            var hataOkuma = proc.StandardError.ReadToEndAsync(ct);

            // Both streams are disposed before WaitForExitAsync, which flushes the gzip trailer
            // into the temp file before TamamlaAsync measures its size.
            await using (var cikis = new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None))
            await using (var gz = new GZipStream(cikis, CompressionLevel.Optimal))
            {
                await proc.StandardOutput.BaseStream.CopyToAsync(gz, ct);
            }
            await proc.WaitForExitAsync(ct);
            var hata = await hataOkuma;

            // column-statistics sürüme özel bir seçenek; tanımayan mysqldump
            // sürümlerinde bu seçenek olmadan bir kez daha denenir.
            if (proc.ExitCode != 0 && hata.Contains("column-statistics", StringComparison.OrdinalIgnoreCase))
            {
                // The partial dump is removed before the retry, which reuses the same temp and
                // password paths.
                File.Delete(gecici);
                // The variant is awaited inside this try, so its exceptions reach the catch below
                // and this method's finally still deletes the password file.
                return await YedegiAlAsync2Async(arac, csb, parolaDosyasi, gecici, hedefDosya, kokHedef, ayarlar, sonuc, ct);
            }

            // EVENT/TRIGGER/ROUTINE yetkisi olmayan hesaplarda bu seçenekler olmadan
            // bir kez daha denenir; tablolar ve veri yine tam alınır.
            if (proc.ExitCode != 0 && YetkiHatasiMi(hata))
            {
                // A privilege failure on the first variant skips variant 2 and goes straight to
                // variant 3.
                File.Delete(gecici);
                _logger.LogWarning("[DBYEDEK] EVENT/TRIGGER yetkisi yok; yedek bu secenekler olmadan aliniyor (bu urun bunlari kullanmiyor)");
                return await YedegiAlAsync3Async(arac, csb, parolaDosyasi, gecici, hedefDosya, kokHedef, ayarlar, sonuc, ct);
            }

            // Any other non-zero exit is final, and no further variant is tried.
            if (proc.ExitCode != 0)
            {
                try { File.Delete(gecici); } catch { /* yoksay */ }
                sonuc.Mesaj = $"mysqldump hata verdi (kod {proc.ExitCode}): {Kisalt(hata)}";
                _logger.LogError("[DBYEDEK] {Mesaj}", sonuc.Mesaj);
                await SonucuKaydetAsync(sonuc, ct);
                await HataPostasiAsync(sonuc.Mesaj, ct);
                return sonuc;
            }
            // A zero exit code is not enough on its own, because TamamlaAsync also rejects a dump
            // under 1 KB.
            await TamamlaAsync(gecici, hedefDosya, kokHedef, ayarlar, sonuc, hata, ct);
        }
        catch (Exception ex)
        {
            // Any exception that gets here, including one thrown in a variant or in TamamlaAsync,
            // removes the temp dump, records the message and alerts.
            try { if (File.Exists(gecici)) File.Delete(gecici); } catch { /* yoksay */ }
            sonuc.Mesaj = "Yedekleme başarısız: " + HataCevirici.Turkce(ex);
            _logger.LogError(ex, "[DBYEDEK] {Hedef} yazılamadı (ağ yolu ise servis hesabının erişimi olmalı)", kokHedef);
            await SonucuKaydetAsync(sonuc, ct);
            await HataPostasiAsync(sonuc.Mesaj, ct);
        }
        finally
        {
            try { if (File.Exists(parolaDosyasi)) File.Delete(parolaDosyasi); } catch { /* yoksay */ }
        }

        return sonuc;
    }

    /// <summary>
    /// mysqldump'un EVENT/TRIGGER/ROUTINE yetkisi nedeniyle durduğunu anlar.
    /// "Access denied" tek başına yetmez; mesaj bu nesnelerden birini de anmalı.
    /// MySQL hata numaraları: 1044 (veritabanı üzerinde yetki yok), 1142 (nesne
    /// üzerinde yetki yok).
    /// </summary>
    private static bool YetkiHatasiMi(string? hata)
    {
        // Matching is case-insensitive through lower-casing. Text with only "access denied for
        // user" returns false. Text with "access denied" and "trigger", or with "1142" and "show
        // create", returns true.
        if (string.IsNullOrWhiteSpace(hata)) return false;
        var k = hata.ToLowerInvariant();
        if (!k.Contains("access denied") && !k.Contains("1044") && !k.Contains("1142")) return false;
        return k.Contains("event") || k.Contains("trigger") || k.Contains("routine")
            || k.Contains("procedure") || k.Contains("show create");
    }

    /// <summary>
    /// Yetkisiz hesaplar için routine/event/trigger olmadan döküm alır.
    /// </summary>
    private async Task<YedekSonucu> YedegiAlAsync3Async(string arac, MySqlConnectionStringBuilder csb,
        string parolaDosyasi, string gecici, string hedefDosya, string kokHedef,
        Dictionary<string, string> ayarlar, YedekSonucu sonuc, CancellationToken ct)
    {
        // These options differ from variant 1 in two ways: the skip options replace the routine,
        // event and trigger options, and --column-statistics=0 is dropped. This is the last
        // variant, so any failure here is final.
        var args = new[]
        {
            $"--defaults-extra-file={parolaDosyasi}",
            $"--host={csb.Server}",
            $"--port={csb.Port}",
            $"--user={csb.UserID}",
            "--single-transaction", "--quick",
            "--skip-routines", "--skip-events", "--skip-triggers",
            "--default-character-set=utf8mb4",
            "--no-tablespaces",
            csb.Database
        };

        var psi = new ProcessStartInfo(arac)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("mysqldump başlatılamadı.");
        var hataOkuma = proc.StandardError.ReadToEndAsync(ct);

        await using (var cikis = new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None))
        await using (var gz = new GZipStream(cikis, CompressionLevel.Optimal))
        {
            await proc.StandardOutput.BaseStream.CopyToAsync(gz, ct);
        }
        await proc.WaitForExitAsync(ct);
        var hata = await hataOkuma;

        // Any non-zero exit here ends the run, whatever the cause.
        if (proc.ExitCode != 0)
        {
            try { File.Delete(gecici); } catch { /* yoksay */ }
            sonuc.Mesaj = $"mysqldump hata verdi (kod {proc.ExitCode}): {Kisalt(hata)}";
            _logger.LogError("[DBYEDEK] {Mesaj}", sonuc.Mesaj);
            await SonucuKaydetAsync(sonuc, ct);
            await HataPostasiAsync(sonuc.Mesaj, ct);
            return sonuc;
        }
        await TamamlaAsync(gecici, hedefDosya, kokHedef, ayarlar, sonuc, hata, ct);
        return sonuc;
    }

    /// <summary>
    /// 'column-statistics' seçeneğini tanımayan mysqldump sürümleri için dökümü
    /// o seçenek olmadan alır; yetki hatasında üçüncü varyanta geçer.
    /// </summary>
    private async Task<YedekSonucu> YedegiAlAsync2Async(string arac, MySqlConnectionStringBuilder csb,
        string parolaDosyasi, string gecici, string hedefDosya, string kokHedef,
        Dictionary<string, string> ayarlar, YedekSonucu sonuc, CancellationToken ct)
    {
        // This is variant 1's list without --column-statistics=0.
        var args = new[]
        {
            $"--defaults-extra-file={parolaDosyasi}",
            $"--host={csb.Server}",
            $"--port={csb.Port}",
            $"--user={csb.UserID}",
            "--single-transaction", "--quick",
            "--routines", "--events", "--triggers",
            "--default-character-set=utf8mb4",
            "--no-tablespaces",
            csb.Database
        };

        var psi = new ProcessStartInfo(arac)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("mysqldump başlatılamadı.");
        var hataOkuma = proc.StandardError.ReadToEndAsync(ct);

        await using (var cikis = new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None))
        await using (var gz = new GZipStream(cikis, CompressionLevel.Optimal))
        {
            await proc.StandardOutput.BaseStream.CopyToAsync(gz, ct);
        }
        await proc.WaitForExitAsync(ct);
        var hata = await hataOkuma;

        // Only a privilege error moves on to variant 3; every other failure here is final.
        if (proc.ExitCode != 0 && YetkiHatasiMi(hata))
        {
            try { File.Delete(gecici); } catch { /* yoksay */ }
            _logger.LogWarning("[DBYEDEK] EVENT/TRIGGER yetkisi yok; yedek bu secenekler olmadan aliniyor");
            return await YedegiAlAsync3Async(arac, csb, parolaDosyasi, gecici, hedefDosya, kokHedef, ayarlar, sonuc, ct);
        }

        if (proc.ExitCode != 0)
        {
            try { File.Delete(gecici); } catch { /* yoksay */ }
            sonuc.Mesaj = $"mysqldump hata verdi (kod {proc.ExitCode}): {Kisalt(hata)}";
            _logger.LogError("[DBYEDEK] {Mesaj}", sonuc.Mesaj);
            await SonucuKaydetAsync(sonuc, ct);
            await HataPostasiAsync(sonuc.Mesaj, ct);
            return sonuc;
        }
        await TamamlaAsync(gecici, hedefDosya, kokHedef, ayarlar, sonuc, hata, ct);
        return sonuc;
    }

    /// <summary>
    /// Geçici dökümü (şifre tanımlıysa şifreleyip) hedefe kopyalar ve boyutunu
    /// doğrular; ardından WebDAV'a yükler, eski yedekleri temizler ve depoları kopyalar.
    /// </summary>
    private async Task TamamlaAsync(string gecici, string hedefDosya, string kokHedef,
        Dictionary<string, string> ayarlar, YedekSonucu sonuc, string hata, CancellationToken ct)
    {
        // The size is taken from the compressed temp file. A 600-byte file is deleted and reported
        // as empty, while 1024 bytes or more goes ahead.
        var boyut = new FileInfo(gecici).Length;
        if (boyut < 1024)
        {
            // Boş ya da yarım döküm yedek sayılmaz.
            try { File.Delete(gecici); } catch { /* yoksay */ }
            // Any stderr text is appended so a warning printed by mysqldump is visible. Trim drops
            // the trailing space when stderr was empty.
            sonuc.Mesaj = $"Döküm boş geldi ({boyut} bayt), yedek sayılmadı. {Kisalt(hata)}".Trim();
            _logger.LogError("[DBYEDEK] {Mesaj}", sonuc.Mesaj);
            await SonucuKaydetAsync(sonuc, ct);
            await HataPostasiAsync(sonuc.Mesaj, ct);
            return;
        }

        // Şifre tanımlıysa şifreli (.enc) hedefe yaz; WebDAV yolu da ona göre olur.
        var sifre = SecretProtector.Current?.Unprotect(ayarlar.GetValueOrDefault("DbBackupSifre", "")) ?? "";
        // The DbBackupSifre setting is loaded by the same prefix query and then unprotected. With
        // no protector configured or a blank value, the dump stays unencrypted.
        if (!string.IsNullOrWhiteSpace(sifre))
        {
            var encGecici = gecici + ".enc";
            try
            {
                YedekSifreleme.Sifrele(gecici, encGecici, sifre);
                try { File.Delete(gecici); } catch { /* yoksay */ }
                // From here on gecici, hedefDosya and boyut all refer to the encrypted file, so
                // the copy check, the upload and the result describe the .enc file.
                gecici = encGecici;
                hedefDosya += ".enc";
                boyut = new FileInfo(gecici).Length;
                sonuc.Sifreli = true;
            }
            catch (Exception ex)
            {
                try { File.Delete(gecici); } catch { /* yoksay */ }
                try { if (File.Exists(encGecici)) File.Delete(encGecici); } catch { /* yoksay */ }
                // Şifrelenemediyse açık yedek BIRAKILMAZ.
                sonuc.Mesaj = "Yedek şifrelenemedi, bu yüzden yazılmadı: " + HataCevirici.Turkce(ex);
                _logger.LogError(ex, "[DBYEDEK] {Mesaj}", sonuc.Mesaj);
                await SonucuKaydetAsync(sonuc, ct);
                await HataPostasiAsync(sonuc.Mesaj, ct);
                return;
            }
        }

        try
        {
            // Any existing file with the same name is deleted first. The length check after
            // copying catches a destination that received fewer bytes than the temp file.
            if (File.Exists(hedefDosya)) File.Delete(hedefDosya);
            File.Copy(gecici, hedefDosya, overwrite: true);
            var yazilan = new FileInfo(hedefDosya).Length;
            if (yazilan != boyut)
            {
                throw new IOException($"Hedefe eksik yazildi ({yazilan}/{boyut} bayt).");
            }
        }
        catch (Exception ex)
        {
            // Yazılamadıysa geçici dosya da silinir.
            try { File.Delete(gecici); } catch { /* yoksay */ }
            sonuc.Mesaj = "Yedek hedef klasöre yazılamadı (" + kokHedef + "): " + HataCevirici.Turkce(ex);
            _logger.LogError("[DBYEDEK] {Mesaj}", sonuc.Mesaj);
            await SonucuKaydetAsync(sonuc, ct);
            await HataPostasiAsync(sonuc.Mesaj, ct);
            return;
        }

        // The temp file is removed only after the destination copy has been verified.
        try { File.Delete(gecici); } catch { /* yoksay */ }

        // WebDAV hedefi tanımlıysa yedeği oraya da gönder. Sonuç yedekleme
        // başarısını etkilemez: yerel kopya zaten alındı, başarısızsa uyarı düşülür.
        var yedekKlasoru = await _webdav.KlasorAsync("WebDavYedekKlasor", ct);
        // An empty folder value means WebDAV is not configured, and the upload is skipped.
        if (yedekKlasoru.Length > 0)
        {
            var yukleme = await _webdav.YukleAsync(yedekKlasoru, Path.GetFileName(hedefDosya), hedefDosya, ct);
            if (yukleme.Basarili)
                _logger.LogInformation("[DBYEDEK] WebDAV'a yüklendi: {Yol}", yukleme.Mesaj);
            else
            {
                _logger.LogWarning("[DBYEDEK] WebDAV'a yüklenemedi: {Hata}", yukleme.Mesaj);
                sonuc.Uyari = "WebDAV'a yüklenemedi: " + yukleme.Mesaj;
                // An upload failure still alerts the admins but leaves Basarili true below.
                await HataPostasiAsync($"Yedek alındı ama WebDAV'a yüklenemedi: {yukleme.Mesaj}", ct);
            }
        }

        // Success is set before cleanup and depot copying, whose failures only log or extend the
        // message.
        sonuc.Basarili = true;
        sonuc.Dosya = hedefDosya;
        sonuc.BoyutBayt = boyut;
        sonuc.Mesaj = $"Yedek alındı: {Path.GetFileName(hedefDosya)} ({Boyut(boyut)})";
        _logger.LogInformation("[DBYEDEK] {Mesaj}", sonuc.Mesaj);

        // Eski yedekleri temizle
        var saklamaGun = AyarSayi(ayarlar, AnahtarGunSayisi, VarsayilanGunSayisi);
        // Local and remote deletion counts are added together into SilinenEskiYedek, using the
        // same keep window.
        sonuc.SilinenEskiYedek = EskileriSil(kokHedef, saklamaGun);
        var temizlikKlasoru = await _webdav.KlasorAsync("WebDavYedekKlasor", ct);
        if (temizlikKlasoru.Length > 0)
        {
            // Eski kopyalar WebDAV'da da aynı saklama süresine göre temizlenir;
            // başarısızsa yalnız kayıt düşülür.
            try
            {
                var uzakSilinen = await _webdav.EskileriSilAsync(temizlikKlasoru, saklamaGun, ct);
                sonuc.SilinenEskiYedek += uzakSilinen;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[DBYEDEK] WebDAV temizligi: {Hata}", ex.Message);
            }
        }

        // Depolar (yazilim kutuphanesi, dosya deposu, kurulumlar) de aynı yedege
        // dahil: sunucu bastan kurulurken veritabani ile birlikte dosyalar da
        // geliyor. Kapatmak icin ayar "false" yapilir.
        if (!ayarlar.TryGetValue(AnahtarDosyalarDahil, out var dosyalarDahil)
            || !dosyalarDahil.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            // Depot copying also appends to sonuc.Mesaj, so the message saved next can include a
            // depot file count or per-depot errors.
            sonuc.KopyalananDosya = await DepolariKopyalaAsync(kokHedef, sonuc, ct);
        }

        // Only the success path saves here; each failure path above saves its own result before
        // returning.
        await SonucuKaydetAsync(sonuc, ct);
    }

    /// <summary>
    /// Depo klasorlerini (SoftwareRepo, DosyaDepo, AgentInstaller; AppContext.BaseDirectory
    /// altinda) yedek hedefine kopyalar; yalniz yeni ya da degismis olanlari kopyalar:
    /// boyut ayni ve yedekteki kopya en az kaynak kadar yeniyse atlar, boylece her
    /// yedekte tum dosyalar tekrar yazilmaz.
    /// Silinen dosyalari yedekte SILMEZ.
    /// </summary>
    private async Task<int> DepolariKopyalaAsync(string kokHedef, YedekSonucu sonuc, CancellationToken ct)
    {
        (string Ad, string Yol)[] depolar =
        {
            ("SoftwareRepo", Path.Combine(AppContext.BaseDirectory, "SoftwareRepo")),
            ("DosyaDepo", Path.Combine(AppContext.BaseDirectory, "DosyaDepo")),
            ("AgentInstaller", Path.Combine(AppContext.BaseDirectory, "AgentInstaller"))
        };

        var toplam=0;
        foreach (var (adi,kaynak) in depolar)
        {
            // A depot folder that does not exist is skipped without a message.
            if (!Directory.Exists(kaynak))continue;
            // Depots are copied under <backup folder>\Depo\<name>, a subfolder, so EskileriSil's
            // top-level scan for .sql.gz files leaves them alone.
            var hedef=Path.Combine(kokHedef,"Depo",adi);
            try
            {
                Directory.CreateDirectory(hedef);
                foreach (var dosya in Directory.EnumerateFiles(kaynak,"*",SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    // Keeping the relative path preserves the source tree's subfolders in the
                    // copy.
                    var bagil=Path.GetRelativePath(kaynak,dosya);
                    var yeriyol=Path.Combine(hedef,bagil);
                    var dizin=Path.GetDirectoryName(yeriyol);
                    if(dizin!=null)Directory.CreateDirectory(dizin);

                    // Boyut ayni ve yedekteki kopya kaynaktan eski degilse atla.
                    var kayna=new FileInfo(dosya);
                    var yerel=new FileInfo(yeriyol);
                    // A 10 KB file whose backup copy is also 10 KB and was written at or after the
                    // source's time is skipped. If the source is edited later, or the sizes
                    // differ, the file is copied again.
                    if(yerel.Exists&&yerel.Length==kayna.Length&&yerel.LastWriteTimeUtc>=kayna.LastWriteTimeUtc)
                        continue;
                    File.Copy(dosya,yeriyol,overwrite:true);
                    toplam++;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A failure stops only the current depot, and the next depot is still tried. Files
                // already copied from the failed depot stay counted, while cancellation is
                // rethrown so the whole run stops.
                _logger.LogWarning(ex,"[DBYEDEK] {Depo} kopyalanamadi",adi);
                sonuc.Mesaj+=$" ({adi} kopyalanamadi: {HataCevirici.Turkce(ex)})";
            }
        }

        if(toplam>0)
        {
            _logger.LogInformation("[DBYEDEK] Depo: {Adet} dosya kopyalandi",toplam);
            sonuc.Mesaj+=$" + {toplam} depo dosyasi";
        }

        await Task.CompletedTask;
        return toplam;
    }

    /// <summary>
    /// mysqldump'ı bulur: ayardaki yol > PATH > yaygın kurulum konumları.
    /// Servis hesabı PATH'te olmayan araçları bulamayabilir.
    /// </summary>
    public static string? AracBul(string? ayarYolu)
    {
        // A configured path wins only if the file exists there; otherwise the search falls through
        // to PATH.
        if (!string.IsNullOrWhiteSpace(ayarYolu) && File.Exists(ayarYolu.Trim()))
        {
            return ayarYolu.Trim();
        }

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH is split on the platform's separator (';' on Windows, ':' elsewhere); the tool is
        // "mysqldump.exe" on Windows and "mysqldump" elsewhere.
        foreach (var klasor in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // A malformed PATH entry can make Path.Combine throw. The catch below absorbs it
                // and the next entry is tried.
                var aday = Path.Combine(klasor.Trim(), OperatingSystem.IsWindows() ? "mysqldump.exe" : "mysqldump");
                if (File.Exists(aday)) return aday;
            }
            catch { /* geçersiz PATH girdisi */ }
        }

        // The fixed list is checked in order, and the first existing file wins.
        foreach (var aday in AdayYollar)
        {
            if (File.Exists(aday)) return aday;
        }

        // Sürüm bağımsız ara
        foreach (var kok in new[] { @"C:\Program Files\MySQL", @"C:\Program Files (x86)\MySQL" })
        {
            try
            {
                if (!Directory.Exists(kok)) continue;
                foreach (var dizin in Directory.GetDirectories(kok))
                {
                    // Every subfolder of the MySQL install roots is searched for
                    // bin\mysqldump.exe, so versions not in AdayYollar are also found, in the
                    // order the file system lists them.
                    var aday = Path.Combine(dizin, "bin", "mysqldump.exe");
                    if (File.Exists(aday)) return aday;
                }
            }
            catch { /* erişilemeyen klasör */ }
        }

        // A null result makes YedegiAlAsync report the missing tool and makes the panel show an
        // empty tool path.
        return null;
    }

    private static readonly string[] AdayYollar =
    {
        @"C:\Program Files\MySQL\MySQL Server 8.4\bin\mysqldump.exe",
        @"C:\Program Files\MySQL\MySQL Server 8.0\bin\mysqldump.exe",
        @"C:\Program Files\MySQL\MySQL Server 5.7\bin\mysqldump.exe",
        @"C:\Program Files\MariaDB 11.4\bin\mysqldump.exe",
        @"C:\Program Files\MariaDB 10.11\bin\mysqldump.exe",
        @"C:\xampp\mysql\bin\mysqldump.exe",
        @"C:\ProgramData\MySQL\MySQL Server 8.0\bin\mysqldump.exe",
    };

    private int EskileriSil(string kokHedef, int gunSayisi)
    {
        int silinen = 0;
        try
        {
            // The cutoff is compared against each file's UTC write time. With 14 days, a file last
            // written more than 14×24 hours ago is deleted. In this class gunSayisi comes from
            // AyarSayi, so it is at least 3.
            var siniri = DateTime.UtcNow.AddDays(-gunSayisi);
            // Hem düz .sql.gz hem şifreli .sql.gz.enc yedekler temizlenir.
            var aday = Directory.GetFiles(kokHedef, "*.sql.gz")
                .Concat(Directory.GetFiles(kokHedef, "*.sql.gz.enc"));
            // Only files directly in the folder are matched, never those in the Depo subfolder.
            foreach (var dosya in aday)
            {
                var fi = new FileInfo(dosya);
                if (fi.LastWriteTimeUtc < siniri)
                {
                    fi.Delete();
                    silinen++;
                }
            }
            if (silinen > 0)
                _logger.LogInformation("[DBYEDEK] {Adet} eski yedek silindi ({Gun} günden eski)", silinen, gunSayisi);
        }
        catch (Exception ex)
        {
            // An exception stops the pass, but files deleted before it are still counted in the
            // return value.
            _logger.LogWarning(ex, "[DBYEDEK] Eski yedekler silinemedi");
        }
        return silinen;
    }

    private static int AyarSayi(Dictionary<string, string> ayarlar, string anahtar, int varsayilan)
    {
        // "30" gives 30 and "1" gives 3, while "0", "-5" or "abc" give the default.
        if (ayarlar.TryGetValue(anahtar, out var d) && int.TryParse(d, out var s) && s > 0)
        {
            // 3 günden dar bir saklama penceresi kullanılmaz; tek bir başarısız
            // yedekte bile eski yedekler silinebilirdi.
            return Math.Max(s, 3);
        }
        return varsayilan;
    }

    /// <summary>
    /// Stderr is collapsed into one line of at most 400 characters. Replacing CR and LF with spaces
    /// keeps the length, so the slice bound taken from the trimmed original still fits. Null or
    /// whitespace gives "".
    /// </summary>
    private static string Kisalt(string? metin)
        => string.IsNullOrWhiteSpace(metin) ? "" : metin.Trim().Replace("\r", " ").Replace("\n", " ")[..Math.Min(metin.Trim().Length, 400)];

    /// <summary>
    /// Steps of 1024 are used: 512 gives "512 B" and 2048 gives "2 KB" with no decimals, while
    /// 5,242,880 gives 5.0 with one decimal plus "MB". The decimal separator follows the current
    /// culture.
    /// </summary>
    public static string Boyut(long bayt)
        => bayt >= 1024L * 1024 * 1024 ? $"{bayt / 1024.0 / 1024 / 1024:F1} GB"
         : bayt >= 1024 * 1024 ? $"{bayt / 1024.0 / 1024:F1} MB"
         : bayt >= 1024 ? $"{bayt / 1024.0:F0} KB"
         : $"{bayt} B";

    private async Task SonucuKaydetAsync(YedekSonucu sonuc, CancellationToken ct)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            // Both rows are upserted into one context and saved by a single SaveChangesAsync. A
            // failure is only logged, so recording never changes the returned result.
            await AyarYazAsync(db, AnahtarSonCalisma, DateTimeOffset.UtcNow.ToString("O"), ct);
            await AyarYazAsync(db, AnahtarSonSonuc, sonuc.Mesaj, ct);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[DBYEDEK] Sonuç ayarlara yazılamadı");
        }
    }

    /// <summary>
    /// Yedek ALINAMADIĞINDA (mysqldump yok/hata, boş döküm, yazılamadı) yöneticilere
    /// e-posta, ayar yetkisi olan kullanıcılara SMS gönderir.
    /// </summary>
    private async Task HataPostasiAsync(string mesaj, CancellationToken ct)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);

            // Alerts need at least one address in ItNotificationEmails. With none, the method
            // returns before the SMS step, so no SMS is sent either.
            var nlyAlicilar = await db.AppSettings.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == "ItNotificationEmails", ct);
            var alicilar = TesisBildirimServisi.Ayikla(nlyAlicilar?.Value);
            if (alicilar.Count == 0) return;

            // The failure text is HTML-encoded before it is placed in the mail body.
            await _mail.SendAsync(
                alicilar,
                "[Merkez Kontrol] Veritabanı yedeği ALINAMADI",
                $"<p><b>Veritabanı yedeği alınamadı.</b></p><p>{WebUtility.HtmlEncode(mesaj)}</p>" +
                "<p>Ayarlar → Veritabanı Yedekleme bölümünden durumu kontrol edin.</p>",
                "dbyedek", true);

            // Ayar yetkisi olan kullanıcılara SMS de gönderilir.
            try
            {
                // Recipients are the phone numbers of active users with a non-empty phone whose
                // role grants "*" or settings.manage. Distinct sends one SMS per number even when
                // a user holds several qualifying roles.
                var smsAlicilar = await db.AppUserRoles.AsNoTracking()
                    .Where(ur => ur.User.IsActive && ur.User.Phone != ""
                        && ur.Role.RolePermissions.Any(p => p.Permission == "*" || p.Permission == "settings.manage"))
                    .Select(ur => ur.User.Phone)
                    .Distinct()
                    .ToListAsync(ct);
                if (smsAlicilar.Count > 0)
                    await _sms.GonderAsync(smsAlicilar,
                        "Merkez Kontrol: veritabani yedegi ALINAMADI. Ayarlar > Veritabani Yedekleme.",
                        "dbyedek", ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[DBYEDEK] SMS gonderilemedi");
            }
        }
        catch (Exception ex)
        {
            // Every alert failure is swallowed after logging, so alerting never throws back into
            // the backup flow.
            _logger.LogWarning(ex, "[DBYEDEK] Hata postası gönderilemedi");
        }
    }

    private static async Task AyarYazAsync(MerkezKontrolDbContext db, string anahtar, string deger, CancellationToken ct)
    {
        // This query is tracked, with no AsNoTracking, so the caller's SaveChangesAsync persists
        // the edit or the new row; this method saves nothing itself.
        var kayit = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == anahtar, ct);
        if (kayit != null)
        {
            kayit.Value = deger;
            kayit.UpdatedAt = DateTimeOffset.UtcNow;
        }
        else
        {
            db.AppSettings.Add(new AppSettingEntity { Key = anahtar, Value = deger, UpdatedAt = DateTimeOffset.UtcNow });
        }
    }

    /// <summary>Panel için hedef klasör, son yedekler ve durum bilgisi.</summary>
    public async Task<YedekDurumu> DurumGetirAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var ayarlar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("DbBackup"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        var kok = TamYol(ayarlar.GetValueOrDefault(AnahtarYol), VarsayilanHedef);
        // The status is built from the same settings the backup uses. Saat takes any integer that
        // parses from the setting, otherwise 3.
        var durum = new YedekDurumu
        {
            Klasor = kok,
            Acik = AcikMi(ayarlar),
            Saat = ayarlar.TryGetValue(AnahtarSaat, out var s) && int.TryParse(s, out var saat) ? saat : VarsayilanSaat,
            GunSayisi = AyarSayi(ayarlar, AnahtarGunSayisi, VarsayilanGunSayisi),
            AracYolu = AracBul(ayarlar.GetValueOrDefault(AnahtarAracYolu)) ?? "",
            SonCalisma = ayarlar.GetValueOrDefault(AnahtarSonCalisma, ""),
            SonSonuc = ayarlar.GetValueOrDefault(AnahtarSonSonuc, "")
        };

        try
        {
            // A missing folder leaves the list empty and ToplamBoyut blank.
            if (Directory.Exists(kok))
            {
                // Both plain ".sql.gz" and encrypted ".sql.gz.enc" backups are listed and summed.
                var tumDosyalar = new DirectoryInfo(kok).GetFiles("*.sql.gz")
                    .Concat(new DirectoryInfo(kok).GetFiles("*.sql.gz.enc")).ToList();
                // The list shows the 40 newest files by write time, while ToplamBoyut sums every
                // matching file.
                var dosyalar = tumDosyalar
                    .OrderByDescending(f => f.LastWriteTimeUtc).Take(40);
                foreach (var f in dosyalar)
                {
                    // The write time is reported with a zero offset, that is, as UTC.
                    durum.Yedekler.Add(new YedekKaydi(f.Name, new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero), f.Length, Boyut(f.Length)));
                }
                durum.ToplamBoyut = Boyut(tumDosyalar.Sum(f => f.Length));
            }
        }
        catch (Exception ex)
        {
            // Folder errors are returned in Hata instead of thrown, so the panel still gets the
            // settings part.
            durum.Hata = HataCevirici.Turkce(ex);
        }

        return durum;
    }

    /// <summary>
    /// The run fills this in place. Basarili, Dosya and BoyutBayt are set only on success, while
    /// Mesaj carries the outcome either way.
    /// </summary>
    public sealed class YedekSonucu
    {
        public bool Basarili { get; set; }
        public string Mesaj { get; set; } = "";
        public string Dosya { get; set; } = "";
        public long BoyutBayt { get; set; }
        public int SilinenEskiYedek { get; set; }
        public bool Sifreli { get; set; }
        public int KopyalananDosya { get; set; }
        /// <summary>
        /// This holds a non-fatal problem, the WebDAV upload failure, on an otherwise successful
        /// run.
        /// </summary>
        public string Uyari { get; set; } = "";
    }

    public sealed class YedekDurumu
    {
        public string Klasor { get; set; } = "";
        public bool Acik { get; set; }
        public int Saat { get; set; }
        public int GunSayisi { get; set; }
        public string AracYolu { get; set; } = "";
        public string SonCalisma { get; set; } = "";
        public string SonSonuc { get; set; } = "";
        public string ToplamBoyut { get; set; } = "";
        public string? Hata { get; set; }
        /// <summary>
        /// Entries are added newest first, up to 40, by DurumGetirAsync.
        /// </summary>
        public List<YedekKaydi> Yedekler { get; } = new();
    }

    public sealed record YedekKaydi(string Dosya, DateTimeOffset Tarih, long BoyutBayt, string Boyut);
}
