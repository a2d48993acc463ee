/*
 * Runs a fixed sequence of readiness checks over settings, database rows, license state and local
 * files, and returns them as a list of Kontrol entries tagged "tamam", "uyari" or "kritik", each
 * with a message and a suggested fix. KontrolEtAsync is the single entry point. It creates one
 * DbContext, loads every AppSettings row into a case-insensitive dictionary, then walks the
 * sections in order and appends to one shared list. License checks run first through
 * LisansKontrolleri, and the MySQL binary-log and IIS certificate checks are static helpers that
 * add to the same list. Many sections add an entry only when something is wrong, so the list
 * length varies between runs.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Programın hazır olması için gereken ayarları denetler ve "bildirim kime gidiyor"
/// sorusunu sahada cevaplar. Amaç: kritik bir ayar basit bir hatayla sessizce boş kalınca
/// meydana gelen uyarıların kimseye ulaşmamasını önlemek.
/// </summary>
public sealed class HazirlikServisi(
    IDbContextFactory<MerkezKontrolDbContext> dbFactory,
    EmailService mail,
    WebDavIstemci webdav,
    LisansServisi lisans,
    SurumDenetimServisi surum)
{
    /// <summary>
    /// Each injected service is kept in a read-only field. The class itself holds no mutable
    /// fields, so every KontrolEtAsync call builds its result from a fresh list.
    /// </summary>
    private readonly SurumDenetimServisi _surum = surum;
    // Bu boyutun üstündeki ikili günlük, hangi diskte olursa olsun uyarı üretir.
    private const long BinlogUyariGb = 20;

    /// <summary>
    /// The factory is used once per KontrolEtAsync call to create a short-lived context.
    /// </summary>
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory = dbFactory;
    private readonly EmailService _mail = mail;
    private readonly WebDavIstemci _webdav = webdav;
    private readonly LisansServisi _lisans = lisans;

    /// <summary>
    /// One check result. Baslik names the area, and Durum is one of "tamam", "uyari" or "kritik" as
    /// used here. Mesaj is the finding, and Cozum points to the screen or step that resolves it.
    /// The "tamam" entries built in this class carry an empty Cozum.
    /// </summary>
    public sealed record Kontrol(string Baslik, string Durum, string Mesaj, string Cozum);

    /// <summary>
    /// İkili (binary) günlük boyutu. Bunun asıl kavradığı olay geçmişte şu zincirdi:
    /// saklama süresi sınırsız → MySQL sistem diskine binlog yazıyor → disk doldu →
    /// MySQL durdu → panel düştü. Uyarı eşiği veri diskine göre değil SİSTEM diskine göre:
    /// veri diski ayrı bir yere taşınmışsa da sunucu diski sunucunun kendi kullanımı.
    /// </summary>
    private static async Task MySqlDiskKontrolAsync(MerkezKontrolDbContext db, List<Kontrol> sonuc, CancellationToken ct)
    {
        // conn is declared outside the try so it can be assigned inside it. saklamaSn starts at 0,
        // which BinlogKontrolu reads as unlimited retention.
        System.Data.Common.DbConnection? conn = null;
        long saklamaSn = 0;
        string veriKlasoru;
        try
        {
            // The context's own connection is reused instead of a new one. It is opened only if it
            // is not already open, and it is not disposed here.
            conn = db.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open)
                await conn.OpenAsync(ct);

            // Reads one server variable. SHOW VARIABLES returns rows of name and value, so column
            // 1 is the value; when no row matches, the helper returns null.
            async Task<string?> Ayar(string ad)
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = $"SHOW VARIABLES LIKE '{ad}'";
                await using var okuyucu = await cmd.ExecuteReaderAsync(ct);
                return await okuyucu.ReadAsync(ct) ? okuyucu.GetString(1) : null;
            }

            // A missing datadir becomes an empty string, which makes BinlogKontrolu return null
            // and skip the check.
            veriKlasoru = await Ayar("datadir") ?? "";
            var saklama = await Ayar("binlog_expire_logs_seconds");
            // If the retention value is missing or not a number, TryParse leaves saklamaSn at 0.
            // For example, "259200" parses to 259200 seconds, later shown as 3 days.
            long.TryParse(saklama ?? "0", out saklamaSn);
        }
        catch
        {
            // The bare catch also swallows a cancellation or a failed query. Any error here simply
            // leaves this check out of the list.
            return; // MySQL'e ulaşılamıyorsa bu kontrolü atla; sorun zaten başka yerde görülür
        }

        // The system drive root comes from the Windows system directory; for example,
        // C:\Windows\system32 gives C:\. It is compared with the data folder to decide whether the
        // logs share the operating system's disk.
        var uyari = BinlogKontrolu(veriKlasoru, saklamaSn, sistemKoku: Path.GetPathRoot(Environment.SystemDirectory) ?? "");
        if (uyari != null)
            sonuc.Add(uyari);
    }

    /// <summary>
    /// IIS'in kullandığı SSL sertifikalarını denetler.
    /// </summary>
    private static void IisSertifikaKontrol(List<Kontrol> sonuc)
    {
        // HazirlikIisSertifika.Kontrol returns a finding or null, and only a non-null finding is
        // appended, so a clean result adds nothing.
        var bulgu = HazirlikIisSertifika.Kontrol();
        if (bulgu is not null)
            sonuc.Add(bulgu);
    }

    /// <summary>
    /// İkili (binary) günlük boyutu. Bunun asıl kavradığı olay geçmişte şu zincirdi:
    /// saklama süresi sınırsız → MySQL sistem diskine binlog yazıyor → disk doldu →
    /// MySQL durdu → panel düştü. Uyarı eşiği veri diskine göre değil SİSTEM diskine göre:
    /// veri diski ayrı bir yere taşınmışsa da sunucu diski sunucunun kendi kullanımı.
    /// </summary>
    public static Kontrol? BinlogKontrolu(string veriKlasoru, long saklamaSn, string sistemKoku)
    {
        // Returns null, so no entry is added, when the data folder text is blank or that folder
        // does not exist on this machine.
        if (string.IsNullOrWhiteSpace(veriKlasoru) || !Directory.Exists(veriKlasoru))
            return null;

        long toplam = 0;
        int dosyaSayisi = 0;
        try
        {
            // The pattern matches log files named like host-bin.000001 and also the host-bin.index
            // list file. The index file is skipped so that only log data is summed.
            foreach (var dosya in Directory.EnumerateFiles(veriKlasoru, "*-bin.*"))
            {
                if (dosya.EndsWith(".index", StringComparison.OrdinalIgnoreCase)) continue;
                // A file that vanishes or cannot be read between enumeration and FileInfo is
                // ignored. A file is counted only after its size was read.
                try { toplam += new FileInfo(dosya).Length; dosyaSayisi++; }
                catch { /* silinmiş olabilir */ }
            }
        }
        catch
        {
            // If the folder cannot be enumerated at all, this check adds nothing rather than
            // failing the whole readiness run.
            return null;
        }
        // No matching files means there is nothing to measure, so no entry is added.
        if (dosyaSayisi == 0)
            return null;

        // Converts bytes to gigabytes by dividing by 1024 three times. For example, 21474836480
        // bytes gives 20.0, which reaches BinlogUyariGb.
        double gb = toplam / 1024.0 / 1024 / 1024;
        // Retention seconds become whole days by integer division: 259200 gives 3 and 90000 gives
        // 1. Zero, negative values and anything under 86400 all give 0 and the unlimited-retention
        // text.
        int gun = saklamaSn > 0 ? (int)(saklamaSn / 86400) : 0;
        string saklamaMetni = gun > 0 ? $"saklama {gun} gun" : "saklama suresi sinirsiz";
        // A case-insensitive prefix test. With root C:\, a data folder C:\data\mysql counts as on
        // the system disk and D:\mysql does not. An empty root turns the test off.
        bool sistemDiski = sistemKoku.Length > 0
            && veriKlasoru.StartsWith(sistemKoku, StringComparison.OrdinalIgnoreCase);
        // Both warning entries below share this remedy text; 259200 seconds is the 3-day retention
        // it sets.
        const string cozum = "MySQL: PURGE BINARY LOGS BEFORE DATE_SUB(NOW(), INTERVAL 3 DAY); "
            + "ve SET PERSIST binlog_expire_logs_seconds = 259200; "
            + "(araclar\\mysql-binlog-ayarla.bat bunu sorarak yapar)";

        // Traced thresholds: 25 GB on D: gives "uyari" and 25 GB on C: gives "kritik". 5 GB on C:
        // falls to the next branch as "uyari", while 5 GB on D: or 0.5 GB on C: ends as "tamam".
        if (gb >= BinlogUyariGb)
        {
            return new Kontrol(
                "MySQL ikili günlüğü",
                sistemDiski ? "kritik" : "uyari",
                $"{dosyaSayisi} binlog dosyası, {gb:N1} GB ({saklamaMetni}) — {veriKlasoru}"
                    + (sistemDiski ? " **sistem diskinde**: dolduğunda sunucu durur." : "."),
                cozum);
        }

        // Below 20 GB, only logs on the system disk of at least 1 GB are flagged, and only as
        // "uyari".
        if (sistemDiski && gb >= 1)
        {
            return new Kontrol(
                "MySQL ikili günlüğü",
                "uyari",
                $"{dosyaSayisi} binlog dosyası, {gb:N1} GB ({saklamaMetni}) sistem diskinde: {veriKlasoru}",
                cozum);
        }

        // Every remaining case reports the file count, size and retention text with no remedy.
        return new Kontrol("MySQL ikili günlüğü", "tamam", $"{dosyaSayisi} dosya, {gb:N1} GB ({saklamaMetni})", "");
    }

    /// <summary>
    /// Builds the readiness list in a fixed section order, and the caller receives entries in that
    /// order. Sections that find nothing wrong may add no entry at all. The token is passed to each
    /// EF query in this method.
    /// </summary>
    public async Task<List<Kontrol>> KontrolEtAsync(CancellationToken ct = default)
    {
        var sonuc = new List<Kontrol>();
        // One context serves every query here and also lends its connection to
        // MySqlDiskKontrolAsync; it is disposed when the method returns.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // All settings are loaded once into a dictionary with case-insensitive keys, so later
        // lookups run no further queries. ToDictionaryAsync throws if two keys differ only in
        // letter case.
        var ayarlar = await db.AppSettings.AsNoTracking().ToDictionaryAsync(s => s.Key, s => s.Value, StringComparer.OrdinalIgnoreCase, ct);
        // Ayar turns a missing key or a null value into an empty string, so callers only test for
        // empty or blank text.
        string Ayar(string k) => ayarlar.GetValueOrDefault(k) ?? "";
        // Acik treats only the text "true", in any letter case, as on; any other stored value is
        // off. A missing key returns the given default, so Acik("GarantiSorguAcik", true) is on
        // when that key was never saved.
        bool Acik(string k, bool varsayilan = false) =>
            ayarlar.TryGetValue(k, out var v) ? v.Equals("true", StringComparison.OrdinalIgnoreCase) : varsayilan;

        // ---------------------------------------------------------------- Lisans / kurulum kimliği
        // Lisans ve terminal sınırı önce denetlenir; lisanssız ya da süresi dolmuş kurulumda da
        // makineler yönetimden düşmez.
        await LisansKontrolleri(sonuc, ct);

        // --------------------------------------------------------------------- Sürüm denetimi
        var surum = _surum.Simdiki;
        // The version branches are tried in order and add at most one entry: no embedded key, then
        // disabled, then a newer version, then never fetched with an error. If nothing has
        // succeeded yet and no error text exists, this section adds nothing.
        if (!SurumDenetimServisi.AnahtarVar)
        {
            sonuc.Add(new Kontrol("Yeni sürüm bildirimi", "uyari",
                "Bu sürüme sürüm bildirimi anahtarı gömülmemiş; yeni sürümler bildirilemez.",
                "Yazılım sağlayıcı: kurulum/SurumImzala --anahtar-uret, ardından yeniden derleyin"));
        }
        else if (!surum.Acik)
        {
            sonuc.Add(new Kontrol("Yeni sürüm bildirimi", "tamam", "Kapalı (Ayarlar'da kapatılmış).", ""));
        }
        else if (surum.YeniVar)
        {
            // A newer version marked critical is reported as "kritik", otherwise as "uyari".
            sonuc.Add(new Kontrol("Yeni sürüm bildirimi",
                surum.KritikVar ? "kritik" : "uyari",
                $"Yeni sürüm var: {surum.SonSurum} (kurulu {surum.Mevcut})"
                    + (surum.KritikVar ? " — güvenlik/veri düzeltmesi içeriyor." : "."),
                "Güncellemeler ekranı; paket için yazılım sağlayıcınız"));
        }
        else if (surum.SonBasarili == null && surum.Hata.Length > 0)
        {
            sonuc.Add(new Kontrol("Yeni sürüm bildirimi", "uyari",
                $"Sürüm bilgisi hiç alınamadı: {surum.Hata}",
                $"Sunucunun internete ({string.Join(", ", SurumDenetimServisi.VarsayilanAdresler)}) "
                    + "erişimi yoksa adres Ayarlar'da değiştirilebilir ya da denetim kapatılabilir"));
        }
        else if (surum.SonBasarili is not null)
        {
            sonuc.Add(new Kontrol("Yeni sürüm bildirimi", "tamam", $"Güncel ({surum.Mevcut}).", ""));
        }

        // ------------------------------------------------------------ Kurulmamış güncellemeler (yama kataloğu)
        if (!YamaKatalogServisi.AcikMi(ayarlar.GetValueOrDefault("YamaKatalogAcik")))
        {
            sonuc.Add(new Kontrol("Yama kataloğu", "tamam",
                "Kapalı. Güncel sürümler yazılım deposuna elle yüklenir.", ""));
        }
        else
        {
            // Only enabled catalog entries are examined. A fetch failure is reported only when at
            // least one entry has been checked and none has a latest version; otherwise the first
            // download error comes next, then the tracked count. A catalog with nothing tracked
            // and nothing checked adds no entry.
            var katalog = await db.YamaKatalogu.AsNoTracking().Where(k => k.Etkin).ToListAsync(ct);
            int izlenen = katalog.Count(k => k.SonSurum.Length > 0);
            var denetimHatasi = katalog.FirstOrDefault(k => k.DenetimHatasi.Length > 0);
            var indirmeHatasi = katalog.FirstOrDefault(k => k.IndirmeDurumu == "hata");
            if (katalog.Count > 0 && izlenen == 0 && katalog.Any(k => k.SonDenetim != null))
            {
                sonuc.Add(new Kontrol("Yama kataloğu", "uyari",
                    "Güncel sürüm bilgisi hiç alınamadı"
                        + (denetimHatasi is null ? "." : $": {denetimHatasi.DenetimHatasi}"),
                    "Sunucunun api.github.com ve raw.githubusercontent.com adreslerine erişimi gerekir; "
                        + "erişim yoksa Yazılım Dağıtım → Yama Kataloğu'ndan kapatın"));
            }
            else if (indirmeHatasi is not null)
            {
                sonuc.Add(new Kontrol("Yama kataloğu", "uyari",
                    $"{YamaKatalogServisi.GirdiOlustur(indirmeHatasi)?.Ad ?? indirmeHatasi.WingetId} depoya alınamadı: " +
                    indirmeHatasi.IndirmeHatasi,
                    "Yazılım Dağıtım → Yama Kataloğu"));
            }
            else if (izlenen > 0)
            {
                sonuc.Add(new Kontrol("Yama kataloğu", "tamam",
                    $"{izlenen} uygulamanın güncel sürümü izleniyor; depoda daha eski sürümü olan: " +
                    $"{katalog.Count(YamaKatalogServisi.YeniMi)}.", ""));
            }
        }

        // --------------------------------------------------- Posta: sunucu + alıcılar
        var mailAyar = await _mail.GetMailSettingsAsync();
        // A blank or whitespace SMTP host is "kritik"; otherwise the host and port are shown as
        // "tamam".
        if (string.IsNullOrWhiteSpace(mailAyar.Host))
            sonuc.Add(new Kontrol("E-posta gönderimi", "kritik",
                "SMTP sunucusu tanımlı değil — alarm, talep, yedek ve süre aşımı bildirimlerinin HİÇBİRİ gönderilemez.",
                "Ayarlar → Posta ve SMS → Mail Sunucu"));
        else
            sonuc.Add(new Kontrol("E-posta gönderimi", "tamam", $"SMTP: {mailAyar.Host}:{mailAyar.Port}", ""));

        // The central list is whatever Ayikla extracts from ItNotificationEmails. A missing
        // setting reaches it as an empty string, and zero extracted addresses is "kritik".
        var merkezPosta = TesisBildirimServisi.Ayikla(Ayar("ItNotificationEmails"));
        if (merkezPosta.Count == 0)
            sonuc.Add(new Kontrol("BT bildirim adresleri", "kritik",
                "Merkez bildirim adresi boş — tesise atanmamış makinelerin uyarıları ve sistem hataları kimseye ulaşmaz.",
                "Ayarlar → Posta ve SMS → Bildirim Ayarları"));
        else
            sonuc.Add(new Kontrol("BT bildirim adresleri", "tamam", $"{merkezPosta.Count} adres tanımlı", ""));

        // Tesis başına posta: adresi olmayan tesislerin uyarıları yalnızca merkeze gider
        int postasizTesis = await db.Facilities.AsNoTracking()
            .CountAsync(f => f.IsActive && f.Email == "", ct);
        // Counts active facilities whose Email equals the empty string in the query. Any positive
        // count adds one "uyari" entry, and zero adds nothing.
        if (postasizTesis > 0)
            sonuc.Add(new Kontrol("Tesis e-posta adresleri", "uyari",
                $"{postasizTesis} tesisin e-posta adresi boş — o tesislerin uyarıları yalnızca "
                    + "merkeze gider.",
                "Tesis Tanımları → ilgili tesis → E-posta"));

        // ------------------------------------------------------------------------ Alarm kuralları
        int kuralSayisi = await db.AlertRules.AsNoTracking().CountAsync(r => r.IsEnabled, ct);
        // Only enabled rules are counted, and zero enabled rules is "kritik".
        if (kuralSayisi == 0)
            sonuc.Add(new Kontrol("Alarm kuralları", "kritik",
                "Etkin alarm kuralı yok — diski dolan ya da belleği tükenen makine için hiçbir uyarı üretilmez.",
                "Alarmlar → Kural Ekle (varsayılanlar 2.22 ile gelir)"));
        else
            sonuc.Add(new Kontrol("Alarm kuralları", "tamam", $"{kuralSayisi} etkin kural", ""));

        // --------------------------------------------- Merkezî log aktarımı
        if (Acik("SyslogAcik"))
        {
            // This block runs only when SyslogAcik is "true". SonDurum is a static status read by
            // prefix: text starting with "gönderilemedi" or "hata", in any case, counts as a send
            // failure, and anything else is shown as the current state.
            var adres = Ayar("SyslogSunucu");
            if (string.IsNullOrWhiteSpace(adres))
                sonuc.Add(new Kontrol("Merkezî log aktarımı", "kritik",
                    "Aktarım açık ama log sunucusu adresi boş — hiçbir kayıt gönderilmiyor.",
                    "Ayarlar → Günlükler → Merkezî Log Aktarımı"));
            else if (SyslogServisi.SonDurum.StartsWith("gönderilemedi", StringComparison.OrdinalIgnoreCase)
                     || SyslogServisi.SonDurum.StartsWith("hata", StringComparison.OrdinalIgnoreCase))
                sonuc.Add(new Kontrol("Merkezî log aktarımı", "kritik",
                    $"{adres} adresine gönderilemiyor: {SyslogServisi.SonDurum}",
                    "Log sunucusunun adresini, portunu ve güvenlik duvarı kuralını kontrol edin."));
            else
                sonuc.Add(new Kontrol("Merkezî log aktarımı", "tamam", $"{adres} — {SyslogServisi.SonDurum}", ""));
        }

        // ------------------------------------------------------------------- Veritabanı yedeği
        if (VeritabaniYedekService.AcikMi(ayarlar) && string.IsNullOrWhiteSpace(Ayar("DbBackupSifre")))
            sonuc.Add(new Kontrol("Yedek şifreleme", "uyari",
                "Veritabanı yedeği şifrelenmiyor. Yedek; NAS, ortak klasör ya da buluta gidiyorsa "
                    + "içindeki kullanıcı hesapları ve envanter düz okunabilir.",
                "Ayarlar → Yedekleme → Yedek Şifresi"));

        // The encryption warning above and these branches both read AcikMi on the same dictionary.
        // Backups off is "kritik", and on with neither a target folder nor a recorded run is
        // "uyari". Otherwise the folder and the last run are each checked, which can add two
        // "Veritabanı yedeği" entries.
        if (!VeritabaniYedekService.AcikMi(ayarlar))
        {
            sonuc.Add(new Kontrol("Veritabanı yedeği", "kritik",
                "Yedekleme kapalı — sunucu kaybında kurtarılacak hiçbir şey olmaz.",
                "Ayarlar → Yedekleme → Veritabanı Yedekleme"));
        }
        else if (string.IsNullOrWhiteSpace(Ayar("DbBackupPath")) && string.IsNullOrWhiteSpace(Ayar("DbBackupLastRun")))
        {
            sonuc.Add(new Kontrol("Veritabanı yedeği", "uyari",
                "Yedekleme açık, hedef klasör verilmemiş — sunucu klasörünün yanındaki Yedek\\Veritabani "
                    + "dizini kullanılacak. Ayrı bir diske almanız önerilir.",
                "Ayarlar → Yedekleme → Veritabanı Yedekleme → Yedek Klasörü"));
        }
        else
        {
            // The resolved folder is compared with the system drive only when it is longer than
            // two characters and is not a UNC path such as \\server\share, so network shares are
            // never flagged.
            var yedekYolu = VeritabaniYedekService.TamYol(Ayar("DbBackupPath"), "");
            if (yedekYolu.Length > 2 && !yedekYolu.StartsWith("\\\\"))
            {
                var sistemKoku = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
                // Uses the same prefix test as the binary-log check: with root C:\, the folder
                // C:\Yedek is flagged and D:\Yedek is not.
                if (sistemKoku.Length > 0 && yedekYolu.StartsWith(sistemKoku, StringComparison.OrdinalIgnoreCase))
                    sonuc.Add(new Kontrol("Veritabanı yedeği", "uyari",
                        $"Yedek klasörü sistem diskinde: {yedekYolu} — sunucu diski bozulursa yedek de gider. "
                            + "Ağ paylaşımı ya da ayrı bir disk verin.",
                        "Ayarlar → Yedekleme → Veritabanı Yedekleme → Yedek Klasörü"));
            }

            var sonCalisma = Ayar("DbBackupLastRun");
            // DbBackupLastRun must parse as a date and time. An empty or unreadable value is
            // reported as backups never having run.
            if (DateTimeOffset.TryParse(sonCalisma, out var sonYedek))
            {
                // Hours since the last run set the status. More than 48 is "kritik" with whole
                // days shown; for example, 72 hours gives 3 days and 50 hours gives 2. Up to 48
                // hours is "tamam".
                double gecenSaat = (DateTimeOffset.UtcNow - sonYedek).TotalHours;
                sonuc.Add(gecenSaat > 48
                    ? new Kontrol("Veritabanı yedeği", "kritik",
                        $"Son yedek {(int)(gecenSaat / 24)} gün önce alındı.",
                        "Ayarlar → Yedekleme → Veritabanı Yedekleme → Şimdi yedekle")
                    : new Kontrol("Veritabanı yedeği", "tamam", $"Son yedek: {Saat.Bicim(sonYedek)}", ""));
            }
            else
            {
                sonuc.Add(new Kontrol("Veritabanı yedeği", "uyari",
                    "Yedekleme açık ama henüz hiç çalışmamış.",
                    "Ayarlar → Yedekleme → Veritabanı Yedekleme → Şimdi yedekle"));
            }
        }

        // ------------------------------------------------------- MySQL ikili günlüğü + IIS sertifikası
        await MySqlDiskKontrolAsync(db, sonuc, ct);
        // The binary-log check above borrows the open context's connection; the IIS certificate
        // check needs no database.
        IisSertifikaKontrol(sonuc);

        // ------------------------------------------------------------ WebDAV hedefi
        string webdavUrl = Ayar("WebDavUrl");
        string yedekKlasor = Ayar("WebDavYedekKlasor");
        string kayitKlasor = Ayar("WebDavKayitKlasor");
        // WebDAV is tested live only when an address and at least one target folder are set. An
        // address without folders is "uyari", and no address adds nothing.
        if (webdavUrl.Length > 0 && (yedekKlasor.Length > 0 || kayitKlasor.Length > 0))
        {
            var test = await _webdav.TestEtAsync(null, ct);
            sonuc.Add(test.Basarili
                ? new Kontrol("WebDAV hedefi", "tamam", $"Bağlantı çalışıyor: {webdavUrl}", "")
                : new Kontrol("WebDAV hedefi", "kritik",
                    $"Bağlanılamıyor — yedek ve ekran kayıtları buluta yüklenmiyor. {test.Mesaj}",
                    "Ayarlar → WebDAV Hedefi → Bağlantıyı test et"));
        }
        else if (webdavUrl.Length > 0)
        {
            sonuc.Add(new Kontrol("WebDAV hedefi", "uyari",
                "Sunucu adresi girilmiş ama hedef klasör yok — hiçbir şey yüklenmez.",
                "Ayarlar → WebDAV Hedefi → Yedek / Ekran Kaydı Klasörü"));
        }

        // A missing YedekTatbikatAcik key counts as off, so an installation that never saved it
        // gets this warning.
        if (Acik("YedekTatbikatAcik") == false)
            sonuc.Add(new Kontrol("Yedek geri yükleme tatbikatı", "uyari",
                "Kapalı — yedeğin gerçekten geri dönüp dönmediği felaket anına kadar bilinmez.",
                "Ayarlar → Yedekleme → Yedek Geri Yükleme Tatbikatı"));

        // The same rule applies here: a missing CevrimdisiUyariAcik key also produces the warning.
        if (Acik("CevrimdisiUyariAcik") == false)
            sonuc.Add(new Kontrol("Bağlanmayan bilgisayar uyarısı", "uyari",
                "Kapalı — ajanı duran makine hiçbir alarm üretmez, sessizce yönetim dışında kalır.",
                "Ayarlar → Uyarılar ve Raporlar → Bağlanmayan Bilgisayar Uyarısı"));

        // Unlike the two checks above, this warning needs the stored value to be exactly "false",
        // in any case. A missing key or any other value adds nothing.
        if (ayarlar.TryGetValue("TalepSlaUyariAcik", out var slaUyari) && slaUyari.Equals("false", StringComparison.OrdinalIgnoreCase))
            sonuc.Add(new Kontrol("Hedef süre (SLA) uyarısı", "uyari",
                "Kapalı — süresi aşan talep yalnızca istatistik sayfasına bakılırsa görülür.",
                "Ayarlar → Destek Talepleri → Destek Talebi Sistemi"));

        // ------------------------------------------------------------------------------ Nöbet
        var simdi = DateTimeOffset.UtcNow;
        // A shift counts as current when now lies within its bounds, both ends inclusive. simdi is
        // also reused for the 7-day mail window below.
        bool aktifVardiyaVar = await db.NobetKayitlari.AsNoTracking()
            .AnyAsync(n => n.StartAt <= simdi && n.EndAt >= simdi, ct);
        if (!aktifVardiyaVar)
            sonuc.Add(new Kontrol("Nöbet listesi", "uyari",
                "Şu an için tanımlı nöbetçi yok — acil bildirimler doğrudan tesis/merkez adreslerine gider, "
                    + "kimsenin telefonu çalmaz.",
                "Nöbet Listesi → Nöbet Ekle"));

        // SMS is reported unless it is explicitly on and an API URL is set; a missing SmsEnabled
        // key counts as off.
        if (!Acik("SmsEnabled", false) || string.IsNullOrWhiteSpace(Ayar("SmsApiUrl")))
            sonuc.Add(new Kontrol("SMS", "uyari",
                "SMS tanımlı değil — gece açılan acil talepler yalnızca e-posta ile bildirilir.",
                "Ayarlar → Posta ve SMS → SMS Bildirimi"));

        // ---------------------------------------- Garanti sorgusu
        if (Acik("GarantiSorguAcik", true))
        {
            // This block runs when GarantiSorguAcik is "true" or was never saved. Both the client
            // id and the secret must be non-empty, and if either is empty the entry is "uyari".
            // The count of records with a warranty end date appears in either message.
            var dellId = Ayar("GarantiDellClientId");
            var dellSecret = Ayar("GarantiDellSecret");
            var tarihliSayisi = await db.GarantiKayitlari.AsNoTracking().CountAsync(k => k.GarantiBitis != null, ct);

            if (dellId.Length == 0 || dellSecret.Length == 0)
                sonuc.Add(new Kontrol("Garanti sorgusu", "uyari",
                    "Otomatik garanti sorgusu açık ama hiçbir üreticinin API kimlik bilgisi girilmemiş — "
                        + "hiç sorgu yapılmıyor. Garanti bilgisi yalnızca elle girildiği "
                        + $"kadar var (şu an {tarihliSayisi} makinede tarih kayıtlı).",
                    "Ayarlar → Özellikler → Garanti Sorgusu → Dell TechDirect Client ID/Secret "
                        + "(API'si olmayan markalarda: Raporlar → Garanti / Demirbaş → Tarihi gir)"));
            else
                sonuc.Add(new Kontrol("Garanti sorgusu", "tamam",
                    $"Dell TechDirect tanımlı; {tarihliSayisi} makinede garanti tarihi kayıtlı", ""));
        }

        // --------------------------------------------------------- Tesisler ve eşleşmeyenler
        var tesisSayisi = await db.Facilities.AsNoTracking().CountAsync(f => f.IsActive, ct);
        // With no active facility, the unassigned-machine count is skipped and this section adds
        // nothing.
        if (tesisSayisi == 0)
        {
            // Tesis tanımlı değilse atanmamış makine sayılmaz.
        }
        else
        {
            // Counts active agents without a facility; any positive count adds one "uyari" entry.
            int tesissiz = await db.Agents.AsNoTracking()
                .CountAsync(a => a.IsActive && a.FacilityId == null, ct);
            if (tesissiz > 0)
                sonuc.Add(new Kontrol("Tesise atanmamış bilgisayar", "uyari",
                    $"{tesissiz} bilgisayar hiçbir tesise ait değil — tesis kapsamlı kullanıcılar "
                        + "bunları göremez, tesis bazlı kurallar (USB, internet, talep) uygulanmaz.",
                    "Tesisler → Atanmamışlar / Kuralları yeniden uygula"));
        }

        // ------------------------------------------------------------ Ajan kurulum dosyası ve sürümü
        var ajanDosyasi = Path.Combine(AppContext.BaseDirectory, "AgentInstaller", "MerkezKontrol.Agent.exe");
        string ajanSurumu = "";
        if (File.Exists(ajanDosyasi))
        {
            var parcalar = (SurumDenetimServisi.DosyaSurumu(ajanDosyasi) ?? "").Split('.');
            if (parcalar.Length >= 3)
                ajanSurumu = $"{parcalar[0]}.{parcalar[1]}.{parcalar[2]}";
        }

        if (ajanSurumu == "")
        {
            sonuc.Add(new Kontrol("Ajan kurulum dosyası", "kritik",
                "AgentInstaller\\MerkezKontrol.Agent.exe yok — panelden ajan kurulamıyor ve sahadaki ajanlar "
                    + "kendilerini güncelleyemiyor.",
                "Güncelleme paketini (ASAMA2) uygulayın"));
        }
        else
        {
            // Versions of active agents with a non-empty AgentVersion are loaded and compared in
            // memory.
            var ajanSurumleri = await db.Agents.AsNoTracking()
                .Where(a => a.IsActive && a.AgentVersion != "")
                .Select(a => a.AgentVersion)
                .ToListAsync(ct);
            int eskiAjan = 0;
            // An agent counts as old only when both versions parse and its version is lower, as
            // with installer 2.22.1 against agent 2.21.5. Agent versions that do not parse are
            // skipped, and if the installer version itself does not parse, nothing is counted.
            if (Version.TryParse(ajanSurumu, out var kurulumSurumu))
            {
                foreach (var s in ajanSurumleri)
                {
                    if (Version.TryParse(s, out var v) && v < kurulumSurumu)
                        eskiAjan++;
                }
            }
            if (eskiAjan > 0)
                sonuc.Add(new Kontrol("Ajan sürümü", "uyari",
                    $"{eskiAjan} bilgisayarda ajan sürümü {ajanSurumu} sürümünden eski. "
                        + "Yeni özellikler (USB politikası, yazılım kullanımı, kaldırma) eski ajanlarda çalışmaz.",
                    "Güncelleme Logları → ajan güncellemesini yayın"));
        }

        // -------------------------------------------- Gönderilemeyen postalar
        var gonderilmeyen = await db.MailKuyrugu.AsNoTracking()
            .CountAsync(m => m.Durum == "vazgecildi" && m.CreatedAt >= simdi.AddDays(-7), ct);
        // Counts queue rows in state "vazgecildi" created within 7 days before simdi; any such row
        // is "kritik".
        if (gonderilmeyen > 0)
            sonuc.Add(new Kontrol("Gönderilemeyen postalar", "kritik",
                $"Son 7 günde {gonderilmeyen} bildirim tüm denemelere rağmen gönderilemedi — "
                    + "o uyarılar kimseye ulaşmadı.",
                "Ayarlar → Gönderilemeyen Postalar"));

        // ------------------------------------------------------- USB politikası
        int usbPolitikasi = await db.UsbPolitikalari.AsNoTracking().CountAsync(ct);
        // This block runs only when at least one USB policy exists. It reloads active agent
        // versions with the same filter as the agent-version section.
        if (usbPolitikasi > 0)
        {
            var usbAjanSurumleri = await db.Agents.AsNoTracking()
                .Where(a => a.IsActive && a.AgentVersion != "")
                .Select(a => a.AgentVersion)
                .ToListAsync(ct);
            // Agents whose version parses below 2.19.0 are counted, for example 2.18.9; versions
            // that do not parse are not counted.
            var usbEsikSurum = new Version(2, 19, 0);
            var bayatAjan = usbAjanSurumleri.Count(sv => Version.TryParse(sv, out var av) && av < usbEsikSurum);
            if (bayatAjan > 0)
                sonuc.Add(new Kontrol("USB politikası", "uyari",
                    $"{bayatAjan} bilgisayardaki ajan 2.19 öncesi — USB kuralı o makinelerde "
                        + "uygulanmaz (ajan bu özelliği bilmiyor).",
                    "Ajanları güncelleyin"));
        }

        // The list comes back in the order the sections ran.
        return sonuc;
    }

    /// <summary>
    /// Adds license entries to the shared list. The product-license branches are exclusive and
    /// tried in order: no embedded public key, registration required, demo license, demo mode, then
    /// a full license. The first case returns at once and skips every later license check. Machine
    /// binding, the terminal limit and the online-check state are then reported independently of
    /// that branch.
    /// </summary>
    private async Task LisansKontrolleri(List<Kontrol> sonuc, CancellationToken ct)
    {
        if (!LisansServisi.AcikAnahtarVar)
        {
            sonuc.Add(new Kontrol("Ürün lisansı", "kritik",
                "Bu sürüme lisans açık anahtarı gömülmemiş — hiçbir lisans dosyası kabul edilemez, "
                    + "kurulum kalıcı olarak DEMO (10 terminal) kalır. "
                    + "Bu yapı satışa/demoya verilmemeli.",
                "Yazılım sağlayıcı: LisansWebApp → Uygulamalar → MerkezKontrol → \".pem indir\", "
                    + "MerkezKontrol.Server/Lisans/acik-anahtar.pem üzerine yazıp yeniden derleyin"));
            return;
        }

        if (_lisans.KayitGerekli)
        {
            // When registration is required, any load error text from the license service is
            // appended to the message.
            sonuc.Add(new Kontrol("Ürün lisansı", "kritik",
                "Ürün kaydı yapılmadı: panel yalnızca kayıt ekranını gösterir. Makineler bildirmeye devam eder."
                    + (string.IsNullOrEmpty(_lisans.YuklemeHatasi) ? "" : " Kayıtlı lisans dosyası geçersiz: " + _lisans.YuklemeHatasi),
                "Kayıt ekranındaki formu doldurup e-postanıza gelen kodu girin (bu sunucunun kimliği: "
                    + _lisans.MakineKimligi + ")"));
        }
        else if (_lisans.DemoLisansi)
        {
            // A negative terminal count is left out of the message. Only the out reason from
            // GecerliMi is used here; its return value is not read.
            int demoTerminal = await _lisans.TerminalSayisiAsync(ct);
            bool doldu = _lisans.DemoSuresiDoldu;
            _lisans.GecerliMi(out string sebep);
            // An expired demo is "kritik" and its text includes that reason; an active demo is
            // "uyari" with the days left and the end date.
            string durumMetni = doldu
                ? "DEMO süresi doldu: panel salt okunur (veriler görülür, işlem yapılamaz). Makineler yönetimden düşmedi. " + sebep
                : $"DEMO lisansı: {_lisans.DemoKalanGun} gün kaldı ({_lisans.AktifLisans?.BitisTarihi}).";
            sonuc.Add(new Kontrol("Ürün lisansı", doldu ? "kritik" : "uyari",
                durumMetni
                    + $" En fazla {_lisans.MaxTerminal} terminal"
                    + (demoTerminal < 0 ? "." : $" (şu an kayıtlı: {demoTerminal})."),
                "Satın alma ya da süre uzatma için yazılım sağlayıcınızla iletişime geçin; "
                    + "uzatılan süre çevrimiçi kontrolde kendiliğinden gelir"));
        }
        else if (_lisans.DemoKipi)
        {
            _lisans.GecerliMi(out string demoSebep);
            int kayitliTerminal = await _lisans.TerminalSayisiAsync(ct);
            // A negative remaining-day count adds no duration text. An expired demo mode is
            // "kritik", otherwise "uyari", and the GecerliMi reason is appended in both cases.
            int kalanGun = _lisans.DemoKalanGun;
            string sureMetni = _lisans.DemoSuresiDoldu
                ? " 30 günlük kullanım hakkı DOLDU: panel salt okunur "
                    + "(veriler görülür, işlem yapılamaz). Makineler yönetimden düşmedi."
                : kalanGun < 0 ? "" : $" Kalan kullanım süresi: {kalanGun} gün (toplam 30).";
            sonuc.Add(new Kontrol("Ürün lisansı", _lisans.DemoSuresiDoldu ? "kritik" : "uyari",
                "DEMO sürümü: en fazla 10 terminal yönetilir"
                    + (kayitliTerminal < 0 ? "" : $" (şu an kayıtlı: {kayitliTerminal})")
                    + ". Kayıtlı makineler çalışmaya devam eder, sınır dolduğunda YENİ makine eklenemez."
                    + sureMetni
                    + " "
                    + demoSebep,
                "Lisans ekranı → .klisans yükleyin (bu sunucunun kimliği: " + _lisans.MakineKimligi + ")"));
        }
        else
        {
            // A null result or more than 30 days gives "tamam" with Ozet. Otherwise 7 days or
            // fewer is "kritik" and 8 to 30 is "uyari"; for example, 10 days left gives "uyari".
            int? kalan = _lisans.KalanGun();
            if (kalan is int gun && gun <= 30)
                sonuc.Add(new Kontrol("Ürün lisansı", gun <= 7 ? "kritik" : "uyari",
                    $"Lisans {gun} gün sonra doluyor ({_lisans.AktifLisans?.BitisTarihi}). Süre dolduğunda "
                        + "sistem DEMO'ya düşer: kayıtlı makineler çalışır ama terminal sınırı 10 olur.",
                    "Bayinizden süre uzatması isteyip yeni .klisans dosyasını yükleyin"));
            else
                sonuc.Add(new Kontrol("Ürün lisansı", "tamam", _lisans.Ozet(), ""));
        }

        // Binding is checked whenever DemoKipi is false. A blank machine id in the active license,
        // or no active license at all, gives "uyari".
        if (!_lisans.DemoKipi)
        {
            if (string.IsNullOrWhiteSpace(_lisans.AktifLisans?.MakineKimligi))
                sonuc.Add(new Kontrol("Lisans makine bağı", "uyari",
                    "Bu lisans belirli bir sunucuya bağlı değil: dosyası alınıp başka bir kuruma kurulduğunda "
                        + "orada da çalışır. Bu sunucunun kimliği: " + _lisans.MakineKimligi,
                    "Yazılım sağlayıcı: lisansı bu makine kimliğiyle yeniden düzenleyip gönderin"));
            else
                sonuc.Add(new Kontrol("Lisans makine bağı", "tamam",
                    "Lisans bu sunucuya bağlı (" + _lisans.AktifLisans!.MakineKimligi + ")", ""));
        }

        int sinir = _lisans.MaxTerminal;
        // Runs only for a positive MaxTerminal, and a negative used count adds nothing. With a
        // limit of 50: 50 or more used is "kritik", 45 to 49 is "uyari" because 45 reaches 50 ×
        // 0.9, and 44 or fewer is "tamam".
        if (sinir > 0)
        {
            int kullanilan = await _lisans.TerminalSayisiAsync(ct);
            if (kullanilan >= 0 && kullanilan >= sinir)
                sonuc.Add(new Kontrol("Terminal sınırı", "kritik",
                    $"Lisans {sinir} terminal içeriyor ve sınır dolu ({kullanilan}). Yeni kurulan ajanlar "
                        + "panele HİÇ kaydolamaz; kayıtlı makineler çalışmaya devam eder.",
                    "Bayinizden terminal sayısı yükseltmesi isteyin"));
            else if (kullanilan >= 0 && kullanilan >= sinir * 0.9)
                sonuc.Add(new Kontrol("Terminal sınırı", "uyari",
                    $"{kullanilan}/{sinir} terminal kullanılıyor — sınıra yaklaşıldı.",
                    "Bayinizden terminal sayısı yükseltmesi isteyin"));
            else if (kullanilan >= 0)
                sonuc.Add(new Kontrol("Terminal sınırı", "tamam", $"{kullanilan}/{sinir} terminal", ""));
        }

        // The two online-check entries are independent, so one license can receive two "uyari"
        // entries here. A missing SonHata is shown as an unknown reason.
        if (_lisans.CevrimiciHicUlasilamadi)
            sonuc.Add(new Kontrol("Lisans çevrimiçi kontrolü", "uyari",
                "Lisans sunucusuna bir kez bile ulaşılamadı: " + (_lisans.Dogrulama.SonHata ?? "sebep bilinmiyor")
                    + ". Lisans çalışmaya devam eder (imza, tarih, makine kimliği ve saat yerel denetlenir) "
                    + "ama aynı lisansın başka bir kurumda kullanıldığı fark edilemez.",
                "Sunucunun bu adrese erişebildiğini kontrol edin; HTTPS kullanılıyorsa sertifika zincirinin "
                    + "bu sunucuda tanındığından emin olun"));

        if (!_lisans.CevrimiciKontrolAcik)
            sonuc.Add(new Kontrol("Lisans çevrimiçi kontrolü", "uyari",
                "Bu lisans dosyası çevrimiçi kontrol adresi taşımıyor — iptal edilen/pasife alınan ya da başka "
                    + "bir kuruma kopyalanan bir lisans fark edilmez; yalnızca dosyadaki imza, tarih ve makine "
                    + "kimliği denetlenir.",
                "Bayinizden güncel lisans dosyası isteyin (adres lisansa yazılır)"));
    }
}
