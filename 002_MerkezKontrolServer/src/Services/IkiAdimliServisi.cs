/*
 * Implements TOTP two-step sign-in: HMAC-SHA1 over 30-second steps, 6-digit codes, and base32
 * secrets shown as an otpauth address or QR image. KodGecerliMi accepts a code within one step
 * either side of now. It records accepted codes in a static map to refuse replays. Recovery codes
 * are generated here and hashed with SHA-256. Short-lived tickets, valid 5 minutes and held in a
 * second static map, carry the user between two sign-in steps. All of this state lives only in
 * process memory and is shared by every instance. ZorunluMuAsync reads the policy from
 * AppSettings.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using QRCoder;
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// İki adımlı doğrulama: gizli anahtar, TOTP kodu doğrulama, kurtarma kodları,
/// geçici giriş bileti ve "herkes/yönetici/yok" politikası.
/// </summary>
public sealed class IkiAdimliServisi
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<IkiAdimliServisi> _logger;

    public IkiAdimliServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
                            ILogger<IkiAdimliServisi> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// <summary>
    /// These values are also written into the otpauth address, so changing them changes what
    /// enrolled apps generate as well as what is checked.
    /// </summary>
    const int HaneSayisi = 6;
    const int PencereSaniye = 30;

    /// <summary>Kabul edilen adım toleransı (saat sapmaları için)</summary>
    const int KabulEdilenPencere = 1;

    /// <summary>
    /// The RFC 4648 base32 alphabet, used by both Base32Kodla and Base32Coz.
    /// </summary>
    const string Base32Alfabe = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// Maps "user:code" to the time the code was accepted.
    /// </summary>
    static readonly ConcurrentDictionary<string, DateTimeOffset> _kullanilanKodlar = new();
    public static string AnahtarUret()
    {
        // 20 random bytes are 160 bits, which encode to exactly 32 base32 characters (160 / 5)
        // with no padding.
        var veri = RandomNumberGenerator.GetBytes(20);
        return Base32Kodla(veri);
    }

    /// <summary>Kullanıcının programa girdiği / QR'da tarattığı standart adres.</summary>
    public static string OtpAuthAdresi(string kullanici, string anahtar, string kurum) =>
        $"otpauth://totp/{Uri.EscapeDataString(kurum + ":" + kullanici)}" +
        $"?secret={anahtar}&issuer={Uri.EscapeDataString(kurum)}&algorithm=SHA1&digits={HaneSayisi}&period={PencereSaniye}";

    /// <summary>Adresi QR görseline (data-URI PNG) çevirir.</summary>
    public static string QrVeriAdresi(string otpAuthAdresi)
    {
        using var gen = new QRCodeGenerator();
        // Uses error-correction level M; GetGraphic(6) draws 6 pixels per module.
        using var data = gen.CreateQrCode(otpAuthAdresi, QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        return "data:image/png;base64," +
               Convert.ToBase64String(png.GetGraphic(6));
    }

    /// <summary>Anahtarı 4'lü gruplar halinde okunaklı yazar: "ABCD EFGH ...".</summary>
    public static string Okunakli(string anahtar) =>
        string.Join(" ", Enumerable.Range(0, (anahtar.Length + 3) / 4)
            .Select(i => anahtar.Substring(i * 4, Math.Min(4, anahtar.Length - i * 4))));

    /// <summary>Her biri tek kullanımlık 8 kurtarma kodu üretir.</summary>
    public static List<string> KurtarmaKodlariUret()
    {
        var kodlar = new List<string>();
        for (int i = 0; i < 8; i++)
        {
            var bayt = RandomNumberGenerator.GetBytes(5);
            // Each byte taken mod 10 gives one digit, so 5 bytes give 5 digits. Two more random
            // bytes add 4 lowercase hex characters, giving a code shaped like "40718-a3f0".
            var rakam = string.Concat(bayt.Select(b => (b % 10).ToString()));
            kodlar.Add(rakam.Substring(0, 5) + "-" +
                       Convert.ToHexString(RandomNumberGenerator.GetBytes(2)).ToLowerInvariant());
        }
        return kodlar;
    }

    /// <summary>Kurtarma kodunun SHA-256 özetini (hex) verir.</summary>
    public static string KodHash(string kod) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(kod.Trim().ToLowerInvariant())));

    public bool KodGecerliMi(string kullanici, string anahtar, string kod)
    {
        if (string.IsNullOrWhiteSpace(anahtar) || string.IsNullOrWhiteSpace(kod)) return false;
        // Non-digits are dropped, so "123 456" and "123-456" are both checked as "123456".
        var temiz = new string(kod.Where(char.IsDigit).ToArray());
        if (temiz.Length != HaneSayisi) return false;

        // Aynı kod aynı hesap için ikinci kez kabul edilmez (tekrar oynatma engeli).
        var anahtarKod = kullanici + ":" + temiz;
        // Pruning does nothing until 500 codes are stored.
        TemizleEskiKodlar();
        if (_kullanilanKodlar.ContainsKey(anahtarKod)) return false;

        byte[] gizli;
        // A malformed secret counts as a wrong code rather than an error.
        try { gizli = Base32Coz(anahtar); }
        catch { return false; }

        // Step is Unix seconds / 30. For example, 1,000,000,020 gives step 33,333,334, so steps
        // 33,333,333 to 33,333,335 are tried, about 90 seconds in all.
        var adimOnce = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / PencereSaniye;
        for (long ofset = -KabulEdilenPencere; ofset <= KabulEdilenPencere; ofset++)
        {
            if (SabitZamandaEsit(Hesapla(gizli, adimOnce + ofset), temiz))
            {
                // A code is recorded only once it has been accepted.
                _kullanilanKodlar[anahtarKod] = DateTimeOffset.UtcNow;
                return true;
            }
        }
        return false;
    }

    static string Hesapla(byte[] gizli, long adim)
    {
        // TOTP needs the 8-byte counter in big-endian order, hence the reversal on little-endian
        // machines.
        var baytlar = BitConverter.GetBytes(adim);
        if (BitConverter.IsLittleEndian) Array.Reverse(baytlar);
        using var hmac = new HMACSHA1(gizli);
        var karma = hmac.ComputeHash(baytlar);
        // Dynamic truncation: the low 4 bits of the last byte choose offset 0–15. The 4 bytes from
        // there, with the top bit cleared, form a 31-bit number. The HMAC-SHA1 output is 20 bytes,
        // so offset + 3 stays in range.
        int ofset = karma[^1] & 0x0F;
        int ikili = ((karma[ofset] & 0x7F) << 24)
                  | ((karma[ofset + 1] & 0xFF) << 16)
                  | ((karma[ofset + 2] & 0xFF) << 8)
                  | (karma[ofset + 3] & 0xFF);
        // Mod 10^6 keeps the last 6 digits, and the format pads with zeros, so 42 becomes
        // "000042".
        int deger = ikili % (int)Math.Pow(10, HaneSayisi);
        return deger.ToString(new string('0', HaneSayisi));
    }

    static bool SabitZamandaEsit(string a, string b)
    {
        if (a.Length != b.Length) return false;
        int fark = 0;
        // Every character is compared without an early exit, so timing does not show how many
        // leading digits matched.
        for (int i = 0; i < a.Length; i++) fark |= a[i] ^ b[i];
        return fark == 0;
    }

    static void TemizleEskiKodlar()
    {
        // Below 500 entries nothing is removed. At 500 or more, codes accepted over 5 minutes ago
        // are dropped; by then they lie outside the three accepted steps.
        if (_kullanilanKodlar.Count < 500) return;
        var simdi = DateTimeOffset.UtcNow;
        var sinir = simdi.AddMinutes(-5);
        foreach (var anahtar in _kullanilanKodlar.Where(c => c.Value < sinir).Select(c => c.Key).ToList())
            _kullanilanKodlar.TryRemove(anahtar, out _);
    }

    /// <summary>
    /// Maps a ticket to the user, its creation time and the "long" flag.
    /// </summary>
    static readonly ConcurrentDictionary<string, (string kullanici, DateTimeOffset olustu, bool uzun)> _bekleyenler = new();

    static readonly TimeSpan BeklemeSuresi = TimeSpan.FromMinutes(5);


    public string BiletUret(string kullanici, bool uzun = false)
    {
        TemizleEskiBiletler();
        // 24 random bytes become 48 uppercase hex characters.
        var bilet = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _bekleyenler[bilet] = (kullanici, DateTimeOffset.UtcNow, uzun);
        return bilet;
    }

    /// <summary>Bileti tüketir ve hesap adını döndürür (süresi bittiyse null).</summary>
    public string? BiletiCoz(string? bilet)
    {
        if (string.IsNullOrWhiteSpace(bilet)) return null;
        // The ticket is removed before its age is checked, so it works at most once even if it has
        // expired. Two concurrent calls cannot both get the user.
        if (!_bekleyenler.TryRemove(bilet, out var kayit)) return null;
        // A ticket older than 5 minutes returns null but is still consumed.
        if (DateTimeOffset.UtcNow - kayit.olustu > BeklemeSuresi) return null;
        return kayit.kullanici;
    }

    /// <summary>Bileti TÜKETMEDEN "yaşıyor" diye damgalar — yeniden kurma yok.</summary>
    public void BiletiYenile(string bilet, string kullanici, bool uzun = false)
    {
        // Resets the creation time and overwrites the user and flag. It also adds the ticket if it
        // is absent.
        _bekleyenler[bilet] = (kullanici, DateTimeOffset.UtcNow, uzun);
    }

    public bool BiletUzunMu(string? bilet)
    {
        // Reads without consuming, and does not check age.
        return !string.IsNullOrWhiteSpace(bilet)
               && _bekleyenler.TryGetValue(bilet, out var k) && k.uzun;
    }

    /// <summary>
    /// Called only from BiletUret, so expired tickets linger until the next ticket is issued.
    /// </summary>
    static void TemizleEskiBiletler()
    {
        DateTimeOffset simdi = DateTimeOffset.UtcNow;
        var sinir = simdi - BeklemeSuresi;
        foreach (var anahtar in _bekleyenler.Where(c => c.Value.olustu < sinir).Select(c => c.Key).ToList())
            _bekleyenler.TryRemove(anahtar, out _);
    }


    /// <summary>Hesap için iki adım zorunlu mu? Politika: herkes / yonetici / yok.</summary>
    public async Task<bool> ZorunluMuAsync(string kullanici, HashSet<string> yetkiler, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var ayar = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "TwoFactorRequired", ct);
        // A missing setting means "yok". Trimming and lowercasing let values like "Herkes " match.
        var politika = (ayar?.Value ?? "yok").Trim().ToLowerInvariant();
        return politika switch
        {
            "herkes" => true,
            "yonetici" => yetkiler.Contains("*") || yetkiler.Contains("users.manage") || yetkiler.Contains("roles.manage"),
            _ => false
        };
    }

    public static string Base32Kodla(byte[] veri)
    {
        var sb = new StringBuilder();
        int tampon = 0, bit = 0;
        foreach (var b in veri)
        {
            // Bits are packed most significant first. For example, byte 0xFF emits index 31 ('7')
            // and keeps 3 bits. The tail is then shifted left by 2: 1020 & 31 = 28 ('4'), giving
            // "74".
            tampon = (tampon << 8) | b;
            bit += 8;
            while (bit >= 5) { sb.Append(Base32Alfabe[(tampon >> (bit - 5)) & 31]); bit -= 5; }
        }
        if (bit > 0) sb.Append(Base32Alfabe[(tampon << (5 - bit)) & 31]);
        return sb.ToString();
    }

    public static byte[] Base32Coz(string metin)
    {
        // Spaces, hyphens and '=' padding are removed and case is ignored.
        var temiz = metin.Trim().Replace(" ", "").Replace("-", "").TrimEnd('=').ToUpperInvariant();
        var liste = new List<byte>();
        int tampon = 0, bit = 0;
        foreach (var k in temiz)
        {
            var deger = Base32Alfabe.IndexOf(k);
            // Any other character throws FormatException, which KodGecerliMi turns into false.
            if (deger < 0) throw new FormatException("Geçersiz base32 karakteri: " + k);
            tampon = (tampon << 5) | deger;
            bit += 5;
            // Bits left over at the end (fewer than 8) are dropped. So "74" yields 31<<5|28 =
            // 1020, then 1020>>2 = 255, back to one byte 0xFF.
            if (bit >= 8) { liste.Add((byte)((tampon >> (bit - 8)) & 0xFF)); bit -= 8; }
        }
        return liste.ToArray();
    }
}
