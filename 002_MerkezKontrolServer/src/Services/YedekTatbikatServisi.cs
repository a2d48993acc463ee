/*
 * Tests whether the newest database backup can actually be restored. The hosted loop wakes hourly
 * and, when the settings enable it, runs a drill on the chosen day during the 03:00 hour. The
 * drill picks the newest .sql.gz or .sql.gz.enc file, decrypts it if needed, and unzips it to a
 * temp .sql file. It then loads the file with the mysql client into a new database named with the
 * mk_tatbikat_ prefix and compares table and row counts with the live database. Every outcome goes
 * through BitirAsync, which drops the drill database, deletes temp files, records the result in
 * AppSettings and emails IT on failure.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MySqlConnector;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Yedeğin geri dönüp dönmediğini SINAR. Yedek alınıyor olması hiçbir şey ifade etmez:
/// .sql.gz hatalı bayt içerebilir, mysqldump sessizce yarım dosya üretebilir, gzip
/// 0 baytı da açabilir. En sağlam kontrol budur. 'Geri yükle' veritabanına DOKUNMAZ —
/// ayrı bir veritabanında denenir, bitince atar.
/// </summary>
public sealed class YedekTatbikatServisi : BackgroundService
{
    /// <summary>
    /// AppSettings keys that this service reads and writes; ZamaniGelenVarsaCalistirAsync loads all
    /// of them in one query by their shared "YedekTatbikat" prefix.
    /// </summary>
    public const string AnahtarAcik = "YedekTatbikatAcik";
    public const string AnahtarGun = "YedekTatbikatGunu";     // hangi günde koşsun, 1-28 (ilk 28).
    public const string AnahtarSonCalisma = "YedekTatbikatSonCalisma";
    public const string AnahtarSonSonuc = "YedekTatbikatSonSonuc";

    /// <summary>
    /// Every drill database name starts with this prefix, and BitirAsync refuses to drop any name
    /// that does not.
    /// </summary>
    private const string TatbikatOneki = "mk_tatbikat_";

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly EmailService _mail;
    private readonly ILogger<YedekTatbikatServisi> _logger;
    private readonly VeritabaniYedekService _yedek;

    public YedekTatbikatServisi(
        IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        Microsoft.Extensions.Configuration.IConfiguration config,
        EmailService mail,
        ILogger<YedekTatbikatServisi> logger,
        VeritabaniYedekService yedek)
    {
        _yedek = yedek;
        _dbFactory = dbFactory;
        _config = config;
        _mail = mail;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first check waits five minutes after start; a shutdown during that wait ends the
        // service without running a check.
        try { await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Failures inside a check are logged and swallowed, so one bad hour does not stop the
            // hourly loop.
            try { await ZamaniGelenVarsaCalistirAsync(stoppingToken); }
            catch (Exception ex) { _logger.LogWarning(ex, "[TATBIKAT] Kontrol başarısız"); }

            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ZamaniGelenVarsaCalistirAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var ayarlar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("YedekTatbikat"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // The drill stays off unless the setting is exactly "true", ignoring case; a missing key
        // also counts as off.
        if (!ayarlar.TryGetValue(AnahtarAcik, out var acik) ||
            !acik.Equals("true", StringComparison.OrdinalIgnoreCase)) return;

        // Tek seçilen GÜN; çalışılan SAAT burada sabit (03:00–03:59 bandı).
        int gun = ayarlar.TryGetValue(AnahtarGun, out var g) && int.TryParse(g, out var x) ? Math.Clamp(x, 1, 28) : 7;
        var k = Saat.Simdi;
        // The drill runs only when both the day and the hour match. The day defaults to 7 when the
        // setting is missing or not a number, and out-of-range values are clamped, so 31 becomes
        // 28 and 0 becomes 1. An hourly loop can land in the 03 hour twice, which the next guard
        // handles.
        if (k.Day != gun || k.Hour != 3) return;

        // Gün içinde bir kez.
        if (ayarlar.TryGetValue(AnahtarSonCalisma, out var son) &&
            DateTimeOffset.TryParse(son, out var sn) && (DateTimeOffset.UtcNow - sn).TotalHours < 48) return;

        // The last-run time is written for every outcome, failures included, so a failed drill
        // also blocks retries for the next 48 hours.
        await CalistirAsync(ct);
    }

    /// <summary>Sınamayı çalıştırır ve sonucu döndürür. Hata fırlatmaz.</summary>
    public async Task<Sonuc> CalistirAsync(CancellationToken ct = default)
    {
        // The start time is captured first so that every result, including early failures, reports
        // its elapsed time in Sure.
        var baslangic = DateTimeOffset.UtcNow;
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var ayarlar = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("DbBackup"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // These are declared outside the try so the catch can pass them to BitirAsync. Any of them
        // that stayed "" or null tells BitirAsync that nothing was created yet.
        string tatbikatAdi = "";
        string mysql = "";
        string baglanti = "";
        MySqlConnectionStringBuilder yonetim = null!;
        MySqlConnectionStringBuilder csb = null!;
        string gecici = "";

        try
        {
            // Klasör boşsa yedeğin yazıldığı varsayılan klasöre bakılır.
            var dizin = VeritabaniYedekService.TamYol(ayarlar.GetValueOrDefault("DbBackupPath", ""), _yedek.VarsayilanHedef);
            // An empty resolved path and a folder that does not exist both end the drill early,
            // before any database or temp file is created.
            if (dizin.Length == 0 || !Directory.Exists(dizin))
                return await BitirAsync(db, new Sonuc(false,
                    "Yedek klasörü tanımlı değil.", 0, 0, DateTimeOffset.UtcNow - baslangic), ct);

            // Plain and encrypted backups are searched together in all subfolders, and the one
            // with the latest write time wins whatever its extension.
            var dosya = new DirectoryInfo(dizin)
                .GetFiles("*.sql.gz", SearchOption.AllDirectories)
                .Concat(new DirectoryInfo(dizin).GetFiles("*.sql.gz.enc", SearchOption.AllDirectories))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (dosya == null)
                return await BitirAsync(db, new Sonuc(false,
                    "Yedek klasöründe .sql.gz dosyası yok.", 0, 0, DateTimeOffset.UtcNow - baslangic), ct);

            mysql = MysqlAracBul(ayarlar.GetValueOrDefault("DbBackupToolPath", ""));
            // MysqlAracBul returns null when neither the folder next to the dump tool nor any PATH
            // entry holds a mysql client.
            if (mysql == null)
                return await BitirAsync(db, new Sonuc(false,
                    "mysql.exe bulunamadı (geri yükleme için gerekli).",
                    0, 0, DateTimeOffset.UtcNow - baslangic), ct);

            baglanti = _config.GetConnectionString("DefaultConnection") ?? "";
            try
            {
                // The live connection string supplies the server, port, credentials and, through
                // Database, the live database name used for comparison.
                yonetim = new MySqlConnectionStringBuilder(baglanti);
            }
            catch (Exception ex)
            {
                return await BitirAsync(db, new Sonuc(false,
                    "Bağlantı dizesi okunamadı: " + HataCevirici.Turkce(ex), 0, 0, DateTimeOffset.UtcNow - baslangic), ct);
            }
            var canli = yonetim.Database;
            // ÖN EK: aktif veritabanı asla hedef olmaz.
            tatbikatAdi = TatbikatOneki + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // The drill name is checked again before use. It must carry the prefix and must never
            // equal the live database name, so the later CREATE and DROP cannot touch live data.
            if (!tatbikatAdi.StartsWith(TatbikatOneki, StringComparison.Ordinal) ||
                tatbikatAdi.Equals(canli, StringComparison.OrdinalIgnoreCase))
                return await BitirAsync(db, new Sonuc(false, "Tatbikat veritabanı adı üretilemedi.",
                    0, 0, DateTimeOffset.UtcNow - baslangic), ct);

            // Geri yükleme AYRI BİR OTURUMDAN yapılır: boş veritabanı adıyla bağlan.
            csb = new MySqlConnectionStringBuilder(baglanti) { Database = "" };

            // Gzip açılır, içindeki SQL değiştirilmeden geçici dosyaya yazılır.
            gecici = Path.Combine(Path.GetTempPath(), tatbikatAdi + ".sql");
            var sifSonra = "";
            var kaynak = dosya.FullName;
            // Encrypted backups are first decrypted to a temp .sql.gz next to the .sql file. If
            // Current is null or the stored secret unprotects to blank, the drill fails here.
            if (YedekSifreleme.SifreliMi(kaynak))
            {
                var sif = SecretProtector.Current?.Unprotect(ayarlar.GetValueOrDefault("DbBackupSifre", "")) ?? "";
                if (string.IsNullOrWhiteSpace(sif))
                    return await BitirAsync(db, new Sonuc(false,
                        "Yedek şifreli ama 'Yedek Şifresi' ayarı boş: geri yüklenemez.",
                        0, 0, DateTimeOffset.UtcNow - baslangic), ct);
                sifSonra = Path.Combine(Path.GetTempPath(), tatbikatAdi + ".sql.gz");
                YedekSifreleme.Coz(kaynak, sifSonra, sif);
                kaynak = sifSonra;
            }
            try
            {
                // The gzip stream is copied unchanged into the temp .sql file. A truncated or
                // corrupt archive throws here and reaches the outer catch.
                await using (var akis = File.OpenRead(kaynak))
                await using (var gz = new GZipStream(akis, CompressionMode.Decompress))
                await using (var cikis = File.Create(gecici))
                    await gz.CopyToAsync(cikis, ct);
            }
            finally
            {
                // The decrypted intermediate is removed whether or not decompression succeeds, so
                // only the .sql file remains for BitirAsync to delete.
                if (sifSonra.Length > 0) { try { File.Delete(sifSonra); } catch { } sifSonra = ""; }
            }

            // With an empty Database, the session is not bound to any schema, so the new drill
            // database can be created without opening the live one.
            await using (var conn = new MySqlConnection(csb.ConnectionString))
            {
                await conn.OpenAsync(ct);
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = $"CREATE DATABASE `{tatbikatAdi}` CHARACTER SET utf8mb4";
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // From here on, failures pass the drill name, the builder and the temp path, so
            // BitirAsync drops the database that was just created.
            var (kod, hata) = await MysqlCalistirAsync(mysql, yonetim, tatbikatAdi, gecici, ct);
            if (kod != 0)
                return await BitirAsync(db, new Sonuc(false,
                    $"Geri yükleme hata verdi (kod {kod}): {Kisalt(hata)}",
                    0, 0, DateTimeOffset.UtcNow - baslangic), ct, tatbikatAdi, csb, gecici);

            // Geri dönen veriyi say, canlıyla karşılaştır. Sadece 'açıldı' demek yetmez:
            // yedek içinde users tablosu yoksa ama yazılımda girişler hala var ise, hata attığını bilmek istiyoruz.
            var (tablo, satir, eksik) = await KarsilastirAsync(csb, canli, tatbikatAdi, ct);
            // Success needs at least one restored table and an empty problem text from
            // KarsilastirAsync; when it fails, that text becomes the message.
            var basarili = tablo > 0 && eksik.Length == 0;
            var mesaj = basarili
                ? $"{dosya.Name}: {tablo} tablo geri yüklendi, {satir} kayıt doğrulandı."
                : $"{dosya.Name}: {eksik}";
            return await BitirAsync(db, new Sonuc(basarili, mesaj,
                tablo, satir, DateTimeOffset.UtcNow - baslangic), ct, tatbikatAdi, csb, gecici);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[TATBIKAT] Başarısız");
            return await BitirAsync(db, new Sonuc(false,
                "Tatbikat başarısız: " + HataCevirici.Turkce(ex),
                0, 0, DateTimeOffset.UtcNow - baslangic), ct, tatbikatAdi, csb, gecici);
        }
    }

    /// <summary>
    /// Geri yüklenen tatbikat veritabanını canlıyla karşılaştırır. 2 tablo fark normal
    /// ama daha çok eksik kaldıysa yedek eksik sayılır.
    /// </summary>
    private static async Task<(int Tablo, long Satir, string Eksik)> KarsilastirAsync(
        MySqlConnectionStringBuilder yonetim, string canli, string tatbikat, CancellationToken ct)
    {
        // This receives the database-less builder, so both the live and the drill schema are
        // queried through one connection using qualified names.
        await using var conn = new MySqlConnection(yonetim.ConnectionString);
        await conn.OpenAsync(ct);

        async Task<int> TabloSayisiAsync(string veritabani)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = @d";
            cmd.Parameters.AddWithValue("@d", veritabani);
            var o = await cmd.ExecuteScalarAsync(ct);
            return Convert.ToInt32(o);
        }

        // Any query error returns -1; the caller treats that as the table being absent from the
        // restored database.
        async Task<long> KayitSayisiAsync(string veritabani, string tablo)
        {
            try
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT COUNT(*) FROM `{veritabani}`.`{tablo}`";
                var o = await cmd.ExecuteScalarAsync(ct);
                return Convert.ToInt64(o);
            }
            catch { return -1; }
        }

        var canliTablo = await TabloSayisiAsync(canli);
        var tatbikatTablo = await TabloSayisiAsync(tatbikat);

        if (tatbikatTablo == 0)
            return (0, 0, "geri yüklenen veritabanı boş.");

        // Up to two missing tables are tolerated. With 40 live tables, a restore of 38 passes this
        // check (38 < 38 is false), while 37 fails (37 < 38).
        if (tatbikatTablo < canliTablo - 2)
            return (tatbikatTablo, 0, $"yedekte {tatbikatTablo} tablo var, canlıda {canliTablo}. Yedek eksik olabilir.");

        long toplam = 0;
        var bos = new List<string>();
        // Only these four tables have their rows counted. A table counts as empty only when the
        // live copy has rows and the restored copy has none; a table that is missing or empty on
        // the live side raises no flag.
        foreach (var tablo in new[] { "agents", "app_users", "app_roles", "facilities" })
        {
            var adet = await KayitSayisiAsync(tatbikat, tablo);
            if (adet < 0) { bos.Add(tablo + " (tablo yok)"); continue; }
            var canliAdet = await KayitSayisiAsync(canli, tablo);
            if (canliAdet > 0 && adet == 0) bos.Add(tablo + " (boş)");
            // The returned row total covers these four tables in the restored database, not every
            // table.
            toplam += adet;
        }
        return bos.Count > 0
            ? (tatbikatTablo, toplam, "geri yüklenen yedekte veri eksik: " + string.Join(", ", bos))
            : (tatbikatTablo, toplam, "");
    }

    /// <summary>
    /// This is the single exit for every result. Cleanup runs only when the caller passes the drill
    /// name and builder, which happens only after the database may exist.
    /// </summary>
    private async Task<Sonuc> BitirAsync(MerkezKontrolDbContext db, Sonuc sonuc, CancellationToken ct,
        string tatbikatAdi = null!, MySqlConnectionStringBuilder yonetim = null!, string gecici = null!)
    {
        // Tatbikat veritabanını SİL — hata olsa da. Bırakılırsa her seferinde büyür, disk biter.
        if (tatbikatAdi != null && yonetim != null)
        {
            // A failed drop is only logged, so the drill result is still recorded and returned.
            try
            {
                // Silmeden önce adı BİR KEZ DAHA sına: tek hedefimiz ön ek taşıyanlar.
                if (!tatbikatAdi.StartsWith(TatbikatOneki, StringComparison.Ordinal))
                    throw new InvalidOperationException("Beklenmeyen veritabanı adı; silme iptal edildi.");
                await using var conn = new MySqlConnection(yonetim.ConnectionString);
                await conn.OpenAsync(ct);
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = $"DROP DATABASE IF EXISTS `{tatbikatAdi}`";
                await cmd.ExecuteNonQueryAsync(ct);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "[TATBIKAT] Geçici veritabanı silinemedi"); }
        }
        if (gecici != null)
        {
            // A missing or locked temp file is ignored; deletion errors never change the result.
            try { File.Delete(gecici); } catch { }
        }

        // Son çalışmayı yaz.
        await AyarYazAsync(db, AnahtarSonCalisma, DateTimeOffset.UtcNow.ToString("O"), ct);
        // The stored summary gets a success or failure label in front, and AyarYazAsync then cuts
        // it to 512 characters.
        await AyarYazAsync(db, AnahtarSonSonuc,
            (sonuc.Basarili ? "BAŞARILI — " : "BAŞARISIZ — ") + sonuc.Mesaj, ct);

        if (sonuc.Basarili) _logger.LogInformation("[TATBIKAT] {Mesaj}", sonuc.Mesaj);
        else
        {
            _logger.LogError("[TATBIKAT] {Mesaj}", sonuc.Mesaj);
            // Only failures send an email; successes are just logged.
            await UyariPostasiAsync(db, sonuc.Mesaj, ct);
        }

        return sonuc;
    }

    /// <summary>Başarısız tatbikat BT'ye gider. Yedeğin olmadığını en son öğrenmek istenmez.</summary>
    private async Task UyariPostasiAsync(MerkezKontrolDbContext db, string mesaj, CancellationToken ct)
    {
        try
        {
            // Recipients come from the IT notification setting. When it yields no addresses, the
            // warning is skipped without error.
            var ayar = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "ItNotificationEmails", ct);
            var alicilar = TesisBildirimServisi.Ayikla(ayar?.Value);
            if (alicilar.Count == 0) return;

            await _mail.SendAsync(alicilar,
                "[Merkez Kontrol] Yedek geri yükleme tatbikatı BAŞARISIZ",
                $"<p>Son yedeğin geri yüklenmesi sınandı ve <b>başarısız</b> oldu.</p>" +
                $"<p style='font-family:monospace;'>{System.Net.WebUtility.HtmlEncode(mesaj)}</p>" +
                $"<p>Yedek alınıyor olması geri dönebildiği anlamına gelmez. Lütfen Ayarlar → Veritabanı Yedekleme bölümünü kontrol edin.</p>",
                "tatbikat", true);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[TATBIKAT] Uyarı gönderilemedi"); }
    }

    /// <summary>
    /// Inserts the key if it is missing or updates it in place, capping the value at 512
    /// characters. A save failure is swallowed so that recording never overrides the drill's own
    /// result.
    /// </summary>
    private static async Task AyarYazAsync(MerkezKontrolDbContext db, string anahtar, string deger, CancellationToken ct)
    {
        try
        {
            var kayit = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == anahtar, ct);
            if (kayit == null) db.AppSettings.Add(new AppSettingEntity { Key = anahtar, Value = deger.Length > 512 ? deger[..512] : deger });
            else kayit.Value = deger.Length > 512 ? deger[..512] : deger;
            await db.SaveChangesAsync(ct);
        }
        catch { /* ayar yazma hatası sınamanın sonucunu örtemez */ }
    }

    private static async Task<(int Kod, string Hata)> MysqlCalistirAsync(
        string mysql, MySqlConnectionStringBuilder csb, string veritabani, string dosya, CancellationToken ct)
    {
        // ŞİFRE KOMUT SATIRINA YAZILMAZ: /proc/<pid>/cmdline host'taki her süreçten okunabiliyor.
        // Geçici .cnf; WaitForExitAsync (proc.WaitForExit BLOKLAR).
        var parolaDosyasi = Path.Combine(Path.GetTempPath(), $"mk-tatbikat-{Guid.NewGuid():N}.cnf");
        // The password goes into a [client] option file passed through --defaults-extra-file. The
        // option file is created in the system temp folder with a random name and deleted in the
        // finally block.
        await File.WriteAllTextAsync(parolaDosyasi,
            $"[client]{Environment.NewLine}password=\"{csb.Password}\"{Environment.NewLine}", ct);
        try
        {
        // The last argument names the target database, so the SQL fed through stdin runs against
        // the drill database.
        var psi = new ProcessStartInfo(mysql, string.Join(' ',
            "--defaults-extra-file=\"" + parolaDosyasi + '"',
            "--host=" + csb.Server,
            $"--port={csb.Port}",
            "--user=" + csb.UserID,
            "--default-character-set=utf8mb4",
            veritabani))
        {
            RedirectStandardInput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true
        };

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("mysql.exe başlatılamadı.");
        // Stderr is read concurrently before stdin is written. Otherwise a client that fills the
        // stderr pipe could block while this method is still blocked writing stdin.
        var hataOkuma = proc.StandardError.ReadToEndAsync(ct);
        await using (var girdi = File.OpenRead(dosya))
            await girdi.CopyToAsync(proc.StandardInput.BaseStream, ct);
        // Closing stdin sends end-of-file, which lets the client finish and exit; without it
        // WaitForExitAsync would not return.
        proc.StandardInput.Close();
        await proc.WaitForExitAsync(ct);
        return (proc.ExitCode, await hataOkuma);
        }
        finally
        {
            try { File.Delete(parolaDosyasi); } catch { }
        }
    }

    /// <summary>
    /// mysqldump'ın yanındaki mysql.exe'yi bul; orada yoksa PATH'e bak.
    /// </summary>
    private static string MysqlAracBul(string ayarYolu)
    {
        // The mysql client is looked for first in the same folder as the dump tool that
        // VeritabaniYedekService.AracBul finds, using mysql.exe on Windows and mysql elsewhere.
        var dump = VeritabaniYedekService.AracBul(ayarYolu);
        if (dump != null)
        {
            var yanda = Path.Combine(Path.GetDirectoryName(dump) ?? "", OperatingSystem.IsWindows() ? "mysql.exe" : "mysql");
            if (File.Exists(yanda)) return yanda;
        }
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH is split on the platform's separator. Bad entries that make Path.Combine throw
        // are skipped.
        foreach (var parca in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var aday = Path.Combine(parca.Trim(), OperatingSystem.IsWindows() ? "mysql.exe" : "mysql");
                if (File.Exists(aday)) return aday;
            }
            catch { }
        }
        // Returns null when nothing is found; CalistirAsync checks for that and reports that the
        // client is missing.
        return null!;
    }

    /// <summary>
    /// Blank input becomes "". For longer text, the first 300 characters are kept, then trimmed, so
    /// a 1,000-character stderr shrinks to at most 300 characters in the failure message.
    /// </summary>
    private static string Kisalt(string s)
        => string.IsNullOrWhiteSpace(s) ? "" : s.Length <= 300 ? s.Trim() : s[..300].Trim();

    /// <summary>
    /// Tablo and Satir are zero on early failures; Sure is the time elapsed since the drill
    /// started.
    /// </summary>
    public sealed record Sonuc(bool Basarili, string Mesaj, int Tablo, long Satir, TimeSpan Sure);
}
