namespace MerkezKontrol.Shared;

using System.Linq;

/// <summary>
/// Yerel hesaplar için parola kuralları ve politikası: asgari uzunluk, karmaşıklık,
/// kolay tahmin edilen kelimeler ve geçerlilik süresi.
/// </summary>
public static class ParolaKurali
{
    public const string AnahtarUzunluk = "ParolaEnAzUzunluk";
    public const string AnahtarKarmasiklik = "ParolaKarmasiklik";
    public const string AnahtarGecmis = "ParolaGecmisSayisi";
    public const string AnahtarGecerlilik = "ParolaGecerlilikGun";

    /// <summary>Politika ne derse desin altına inilmeyen asgari uzunluk.</summary>
    public const int MutlakEnAz = 8;

    /// <summary>Sızma verilerinde yaygın parola kalıpları (zayıf parola sınıfı).
    /// Buradaki kelimelerin parolanın içinde geçmesi de reddedilir ("sifre123" gibi).</summary>
    private static readonly string[] CokKullanilanlar =
    {
        "123456", "12345678", "qwerty", "asdf", "password", "parola", "sifre", "şifre",
        "admin123", "iloveyou", "welcome", "111111", "000000", "hastane", "merkezkontrol", "talvirio",
    };

    /// <summary>
    /// Politika. EnAzUzunluk asla 8'in altına inmez;
    /// GecerlilikGun=0 süre dolumu yok demek.
    /// </summary>
    public sealed record Politika(
        int EnAzUzunluk,
        bool Karmasiklik,
        int GecmisSayisi,
        int GecerlilikGun)
    {
        /// <summary>
        /// Default policy: 10 characters, complexity on, 3 remembered passwords, no expiry.
        /// </summary>
        public static readonly Politika Varsayilan = new(10, true, 3, 0);
    }

    /// <summary>
    /// Parola personelden gelen ham metinle denetlenir. DİKKAT: karakter sayıları .NET'te
    /// UTF-16 birim uzunluğudur (emoji 2 sayılır).
    /// </summary>
    public static string Hata(string parola, Politika politika, string kullaniciAdi = null)
    {
        if (string.IsNullOrWhiteSpace(parola)) return "Parola boş olamaz.";
        // The policy can raise the minimum but never lower it: a policy of 6 still requires 8.
        int en = System.Math.Max(MutlakEnAz, politika.EnAzUzunluk);
        if (parola.Length < en) return $"Parola en az {en} karakter olmalı.";
        // Length is checked in UTF-16 units on both ends, so the 8 and 128 limits count an emoji
        // twice.
        if (parola.Length > 128) return "Parola en fazla 128 karakter olabilir.";

        if (politika.Karmasiklik)
        {
            int siniflar = 0;
            // char.IsLower/IsUpper cover all Unicode letters, so Turkish letters such as "ş" and
            // "Ğ" count toward the classes.
            if (parola.Any(char.IsLower)) siniflar++;
            if (parola.Any(char.IsUpper)) siniflar++;
            if (parola.Any(char.IsDigit)) siniflar++;
            // Anything not a letter or digit counts as a symbol, including spaces.
            if (parola.Any(c => !char.IsLetterOrDigit(c))) siniflar++; // simge
            // Three of the four classes suffice; e.g. "abcDEF12" passes without any symbol.
            if (siniflar < 3) return "Parola; küçük harf, BÜYÜK harf, rakam ve simge gruplarından en az üçünü içermeli.";
        }

        // User names shorter than 3 characters are ignored so short names do not reject many
        // ordinary passwords.
        if (!string.IsNullOrWhiteSpace(kullaniciAdi) && kullaniciAdi.Length >= 3
            && parola.Contains(kullaniciAdi, System.StringComparison.OrdinalIgnoreCase))
            return "Parola kullanıcı adını içeremez.";

        // Lowercasing with invariant culture keeps the list match independent of the current
        // culture; the list entries are already lowercase.
        var kucuk = parola.ToLowerInvariant();
        foreach (var kelime in CokKullanilanlar)
            if (kucuk.Contains(kelime, System.StringComparison.Ordinal))
                return "Parola çok kolay tahmin edilen bir kelime içeriyor (\"" + kelime + "\"). Başka bir parola seçin.";

        // Parolada en az 4 farklı karakter bulunmalı; karmaşıklık kapalıyken de geçerli.
        if (parola.Distinct().Count() <= 3)
            return "Parola yeterince farklı karakter içermiyor.";
        // Null means the password is acceptable; any non-null string is the message to show.
        return null;
    }

    /// <summary>
    /// Geçerlilik süresi dolmuş mu (gün sınırı >0 ise).
    /// </summary>
    public static bool SuresiDoldu(System.DateTime? degisme, Politika politika, System.DateTime simdi)
    {
        // A zero or negative limit disables expiry entirely.
        if (politika.GecerlilikGun <= 0) return false;
        // With no recorded change time the password is never treated as expired.
        if (degisme == null) return false;
        // Expires on the limit day itself: changed 90 days ago with a 90-day limit is already
        // expired.
        return (simdi - degisme.Value).TotalDays >= politika.GecerlilikGun;
    }
}
