/*
 * Sends SMS messages through an HTTP JSON service whose connection settings are stored in the
 * AppSettings table, and records each attempt in the EmailLogs table. Settings are read on every
 * call through a new database context. Each setting falls back to a mapped older key when its own
 * value is blank, and values stored under key-like names are passed through SecretProtector.
 * GonderAsync first normalizes and deduplicates the numbers, then reads settings and posts one
 * request carrying all of them. It then writes a log row with the same context and returns a
 * success flag with a user-facing message.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Toplu SMS servisi.
/// Ayarlar AppSettings tablosundan okunur; toplu gönderimde tek istek atılır.
/// </summary>
public sealed class SmsServisi
{
    /// <summary>
    /// Key names looked up in AppSettings. SmsEnabled has no entry in EskiAdlar, so it is only ever
    /// read under its own name.
    /// </summary>
    public const string AnahtarAcik = "SmsEnabled";
    public const string AnahtarAdres = "SmsApiUrl";
    public const string AnahtarKimlik = "SmsApiId";
    public const string AnahtarAnahtar = "SmsApiKey";
    public const string AnahtarGonderen = "SmsSender";

    /// <summary>
    /// Each public call creates and disposes its own context, so the service keeps no database
    /// state between calls.
    /// </summary>
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<SmsServisi> _logger;

    public SmsServisi(
        IDbContextFactory<MerkezKontrolDbContext> dbFactory, ILogger<SmsServisi> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<Ayarlar> AyarlariGetirAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await AyarlariOkuAsync(db, ct);
    }

    /// <summary>
    /// Loads all current and fallback keys in one query, then resolves each setting, treating blank
    /// values as missing.
    /// </summary>
    private static async Task<Ayarlar> AyarlariOkuAsync(
        MerkezKontrolDbContext db, CancellationToken ct)
    {
        var eskiAdlar = EskiAdlar.Select(e => e.Item2).ToList();
        var anahtarlar = new List<string>
        {
            AnahtarAcik, AnahtarAdres, AnahtarKimlik, AnahtarAnahtar, AnahtarGonderen
        };
        // Eski DhcpMonitorSms* kayıtları varsa onlar da okunur (geriye uyum).
        anahtarlar.AddRange(eskiAdlar);
        var kayitlar = await db.AppSettings.AsNoTracking()
            .Where(s => anahtarlar.Contains(s.Key))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // Yeni anahtar; yoksa eski anahtara düş.
        string Al(string yeni)
        {
            if (kayitlar.TryGetValue(yeni, out var deger) && !string.IsNullOrWhiteSpace(deger))
                return SifreCoz(yeni, deger);
            // A key with no mapping gets the default tuple, whose Item2 is null, so the fallback
            // is skipped and an empty string is returned.
            var eski = EskiAdlar.FirstOrDefault(e => e.Item1 == yeni).Item2;
            if (eski is not null && kayitlar.TryGetValue(eski, out var eskiDeger)
                && !string.IsNullOrWhiteSpace(eskiDeger))
                return SifreCoz(eski, eskiDeger);
            return "";
        }

        var adres = Al(AnahtarAdres);
        // SMS counts as enabled unless the row exists and equals "false" in any letter case. A
        // missing row, or a value such as "0", leaves it on.
        var acik = !kayitlar.TryGetValue(AnahtarAcik, out var acikDeger)
                   || !acikDeger.Equals("false", StringComparison.OrdinalIgnoreCase);

        return new Ayarlar(acik, adres, Al(AnahtarKimlik), Al(AnahtarAnahtar), Al(AnahtarGonderen));
    }

    /// <summary>
    /// Numaralara SMS gönderir. Toplu modda numaralar tek istekte birleştirilir.
    /// Dönüş: (başarılı, hata/yanıt).
    /// </summary>
    public async Task<(bool Basarili, string Mesaj)> GonderAsync(
        IEnumerable<string> telefonlar, string mesaj, string tur = "uyari",
        CancellationToken ct = default)
    {
        // Numbers are cleaned before any database work, so input like ["", "123"] returns early
        // without opening a context.
        var liste = Temizle(telefonlar);
        if (liste.Count == 0)
            return (false, "Telefon numarası yok.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The same context later writes the log row, so it must stay alive for the whole method.
        var ayar = await AyarlariOkuAsync(db, ct);
        // Only the enabled flag and address are checked here. Blank credentials or a blank sender
        // are still sent.
        if (!ayar.Kullanilabilir)
            return (false, "SMS kapalı ya da servis adresi tanımlı değil.");

        try
        {
            // A new client is created for each call with a 20 second limit. A timeout surfaces as
            // an exception and lands in the catch block.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // All cleaned numbers go in a single request. The message is flattened to one line and
            // cut to 400 characters.
            var istek = JsonSerializer.Serialize(new
            {
                userName = ayar.Kimlik,
                pass = ayar.Anahtar,
                sender = ayar.Gonderen,
                type = "turkce",
                msg = Kisalt(mesaj, 400),
                msgType = "bilgi",
                numbers = liste
            });
            using var icerik = new StringContent(istek, Encoding.UTF8, "application/json");
            var yanit = await http.PostAsync(ayar.Adres, icerik, ct);
            var govde = await yanit.Content.ReadAsStringAsync(ct);

            // The response body is stored as the error only on failure. Successful sends are
            // logged with an empty error.
            await LogYazAsync(db, liste, mesaj, tur, yanit.IsSuccessStatusCode,
                yanit.IsSuccessStatusCode ? "" : govde, ct);

            if (yanit.IsSuccessStatusCode)
                _logger.LogInformation("[SMS] {Adet} numaraya gönderildi ({Tur})", liste.Count, tur);
            else
                _logger.LogWarning("[SMS] Gönderilemedi ({Kod}): {Cevap}",
                    (int)yanit.StatusCode, Kisalt(govde, 300));

            return (yanit.IsSuccessStatusCode,
                yanit.IsSuccessStatusCode ? $"{liste.Count} numaraya gönderildi." : $"Servis yanıtı: {Kisalt(govde, 300)}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SMS] Gönderim hatası");
            // A failed attempt is still recorded. If that write also fails, its error is dropped
            // so the caller still gets the translated message.
            try { await LogYazAsync(db, liste, mesaj, tur, false, HataCevirici.Turkce(ex), ct); }
            catch { /* log kaydı olmazsa sessizce geç */ }
            return (false, HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// Adds one EmailLogs row per send rather than per number, and saves it at once. MailType
    /// becomes, for example, "SMS/uyari".
    /// </summary>
    private static async Task LogYazAsync(
        MerkezKontrolDbContext db, List<string> numaralar, string mesaj, string tur,
        bool basarili, string hata, CancellationToken ct)
    {
        db.EmailLogs.Add(new EmailLogEntity
        {
            Recipient = Kisalt(string.Join(", ", numaralar), 300),
            Subject = "SMS: " + Kisalt(mesaj, 150),
            MailType = "SMS/" + tur,
            IsSuccess = basarili,
            ErrorMessage = Kisalt(hata, 500),
            SentAt = DateTime.UtcNow
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Numaraları API'ye uygun 5XXXXXXXXX biçimine getirir, yinelenenleri atar.</summary>
    public static List<string> Temizle(IEnumerable<string> telefonlar)
    {
        var sonuc = new List<string>();
        if (telefonlar is null) return sonuc;
        foreach (var ham in telefonlar)
        {
            if (string.IsNullOrWhiteSpace(ham)) continue;
            // Keeps digits only, then strips a prefix. "+90 532 123 45 67" gives "905321234567"
            // (12 digits starting with 90), which becomes "5321234567". "0532 123 45 67" loses its
            // leading 0 the same way.
            var rakam = new string(ham.Where(char.IsDigit).ToArray());
            if (rakam.StartsWith("90") && rakam.Length == 12) rakam = rakam[2..];
            if (rakam.StartsWith('0') && rakam.Length == 11) rakam = rakam[1..];
            // Only 10 digit numbers starting with 5 are kept. Duplicates are compared after
            // normalization, so both forms above yield one entry, and first-seen order is
            // preserved.
            if (rakam.Length == 10 && rakam[0] == '5' && !sonuc.Contains(rakam))
                sonuc.Add(rakam);
        }
        return sonuc;
    }

    private static string Kisalt(string metin, int uzunluk = 400)
    {
        if (string.IsNullOrEmpty(metin)) return "";
        // Line breaks become spaces before trimming and cutting, so log and response text stays on
        // one line.
        var tek = metin.Replace("\r", " ").Replace("\n", " ").Trim();
        return tek.Length <= uzunluk ? tek : tek[..uzunluk];
    }

    public sealed record Ayarlar(bool Acik, string Adres, string Kimlik, string Anahtar, string Gonderen)
    {
        /// <summary>
        /// Ready to send only when enabled and an address is set.
        /// </summary>
        public bool Kullanilabilir => Acik && !string.IsNullOrWhiteSpace(Adres);
    }

    /// <summary>Yeni AppSettings anahtarı → eski (DhcpMonitor) anahtarı eşlemesi.</summary>
    private static readonly (string, string)[] EskiAdlar =
    {
        (AnahtarAdres, "DhcpMonitorSmsApiUrl"),
        (AnahtarKimlik, "DhcpMonitorSmsApiId"),
        (AnahtarAnahtar, "DhcpMonitorSmsApiKey"),
        (AnahtarGonderen, "DhcpMonitorSmsSender"),
    };

    /// <summary>
    /// Değeri SecretProtector.Unprotect ile çöz.
    /// Key/Secret içeren anahtarlar şifreli saklanır.
    /// </summary>
    internal static string SifreCoz(string anahtar, string deger)
    {
        // Only names containing Key or Secret, ignoring case, are decrypted. Among the names used
        // here, that means SmsApiKey and its fallback name.
        bool sifreli = anahtar.Contains("Key", StringComparison.OrdinalIgnoreCase)
            || anahtar.Contains("Secret", StringComparison.OrdinalIgnoreCase);
        if (!sifreli) return deger;
        // If no protector is set or decryption throws, the stored text is returned unchanged.
        try { return SecretProtector.Current?.Unprotect(deger) ?? deger; }
        catch { return deger; }
    }
}
