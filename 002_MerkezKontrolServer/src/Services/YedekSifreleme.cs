/*
 * Encrypts and decrypts a backup file using AES-GCM with a key derived from a password, so the
 * backup can be written and restored offline. Sifrele writes a header holding a random salt and a
 * random nonce base. It then writes the data in chunks of up to 4 MB, each sealed with its own
 * nonce and followed by a zero-length terminator. Coz reads the same layout back, rejects any
 * chunk that fails authentication, and rejects a file that ends without the terminator. SifreliMi
 * only checks the 8-byte signature.
 */
using System.Security.Cryptography;
using System.Text;

namespace MerkezKontrol.Server.Services;

/// <summary>Yedek şifreleme — AspNetCore.DataProtection'a ihtiyaç duymaz; tuz + paroladan
/// türetilen anahtarla AES-GCM kullanır. Dış bağımlılık yok (çevrimdışı).</summary>
public static class YedekSifreleme
{
    public const string Uzanti = ".enc";
    public const string AnahtarSifre = "DbBackupSifre";

    // Dosya metni: magic(8) + tuz(16) + nonce(12) + {uzunluk(4)+etiket(16)+şifreli}* + son(4=0)
    private static readonly byte[] Imza = "MKYEDEK1"u8.ToArray();
    private const int TuzUzunluk = 16;
    private const int NonceUzunluk = 12;
    private const int EtiketUzunluk = 16;
    /// <summary>
    /// The iteration count is not stored in the file, so changing it makes every existing backup
    /// undecryptable.
    /// </summary>
    private const int Tur = 210_000; // PBKDF2-SHA256 tur sayısı
    /// <summary>
    /// Coz rejects any chunk length above this value, so lowering it would break files written with
    /// larger chunks.
    /// </summary>
    private const int ParcaBoyu = 4 * 1024 * 1024; // 4 MB — parça başına yeni nonce

    /// <summary>
    /// Returns false when the file is shorter than 8 bytes, when the signature differs, or on any
    /// exception such as a missing file.
    /// </summary>
    public static bool SifreliMi(string dosya)
    {
        try
        {
            using var fs = File.OpenRead(dosya);
            Span<byte> baslik = stackalloc byte[8];
            return fs.Read(baslik) == 8 && baslik.SequenceEqual(Imza);
        }
        catch { return false; }
    }

    /// <summary>Şifreler; <paramref name="kaynak"/> dosyasını şifreli biçimde
    /// <paramref name="hedef"/>'e yazar.</summary>
    public static void Sifrele(string kaynak, string hedef, string parola)
    {
        // A fresh salt and nonce base are made for every file and stored unencrypted in the
        // header, so Coz can derive the same key and nonces.
        var tuz = RandomNumberGenerator.GetBytes(TuzUzunluk);
        var taban = RandomNumberGenerator.GetBytes(NonceUzunluk);
        var anahtar = AnahtarTuret(parola, tuz);

        using var girdi = File.OpenRead(kaynak);
        using var cikti = File.Create(hedef);
        using var gcm = new AesGcm(anahtar, EtiketUzunluk);
        cikti.Write(Imza);
        cikti.Write(tuz);
        cikti.Write(taban);

        var pt = new byte[ParcaBoyu];
        var ct = new byte[ParcaBoyu];
        var etiket = new byte[EtiketUzunluk];
        var nonce = new byte[NonceUzunluk];
        long sira = 0;
        int n;
        // An empty source produces no chunks, only the header and the terminator.
        while ((n = girdi.Read(pt, 0, pt.Length)) > 0)
        {
            ParcaNonceUret(taban, sira, nonce);
            gcm.Encrypt(nonce, pt.AsSpan(0, n), ct.AsSpan(0, n), etiket);
            cikti.Write(BitConverter.GetBytes(n));
            cikti.Write(etiket);
            cikti.Write(ct, 0, n);
            sira++;
        }
        // The zero length marks a clean end, which lets Coz tell a complete file from one cut off
        // at a chunk boundary.
        cikti.Write(BitConverter.GetBytes(0));
    }

    /// <summary>Çözüp <paramref name="hedef"/>'e yazar. Parola yanlışsa ya da dosya
    /// bozuksa InvalidOperationException fırlatır — çağıran temizler.</summary>
    public static void Coz(string kaynak, string hedef, string parola)
    {
        using var girdi = File.OpenRead(kaynak);
        var imza = new byte[8];
        if (girdi.Read(imza) != 8 || !imza.SequenceEqual(Imza))
            throw new InvalidOperationException("Dosya şifreli yedek biçiminde değil.");
        var tuz = new byte[TuzUzunluk];
        var taban = new byte[NonceUzunluk];
        if (girdi.Read(tuz) != TuzUzunluk || girdi.Read(taban) != NonceUzunluk)
            throw new InvalidOperationException("Şifreli yedeğin başlığı eksik (dosya bozuk).");

        var anahtar = AnahtarTuret(parola, tuz);
        using var gcm = new AesGcm(anahtar, EtiketUzunluk);
        using var cikti = File.Create(hedef);

        var uzBuf = new byte[4];
        var etiket = new byte[EtiketUzunluk];
        var ct = new byte[ParcaBoyu];
        var pt = new byte[ParcaBoyu];
        var nonce = new byte[NonceUzunluk];
        long sira = 0;
        bool son = false;
        while (girdi.Read(uzBuf) == 4)
        {
            int n = BitConverter.ToInt32(uzBuf);
            // Bytes after the terminator are ignored.
            if (n == 0) { son = true; break; }
            if (n < 0 || n > ParcaBoyu) throw new InvalidOperationException("Şifreli yedek bozuk (geçersiz parça).");
            if (girdi.Read(etiket) != EtiketUzunluk) throw new InvalidOperationException("Şifreli yedek bozuk (etiket eksik).");
            for (int oku = 0; oku < n;)
            {
                int r = girdi.Read(ct, oku, n - oku);
                if (r <= 0) throw new InvalidOperationException("Şifreli yedek bozuk (gövde eksik).");
                oku += r;
            }
            ParcaNonceUret(taban, sira, nonce);
            // The chunk counter is part of the nonce, so a chunk moved to another position fails
            // authentication just like a wrong password.
            try { gcm.Decrypt(nonce, ct.AsSpan(0, n), etiket, pt.AsSpan(0, n)); }
            catch (CryptographicException)
            {
                throw new InvalidOperationException("Yedek çözülemedi: yedek şifresi yanlış ya da dosya bozulmuş. Şifre, yedeğin alındığı tarihteki 'Yedek Şifresi' ayarıdır.");
            }
            cikti.Write(pt, 0, n);
            sira++;
        }
        // Reached when the stream ends before the zero marker.
        if (!son) throw new InvalidOperationException("Şifreli yedek yarım: dosya kopyalanırken kesilmiş olabilir.");
    }

    /// <summary>
    /// Produces 32 bytes, so AesGcm runs as AES-256.
    /// </summary>
    private static byte[] AnahtarTuret(string parola, byte[] tuz)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(parola), tuz, Tur, HashAlgorithmName.SHA256, 32);

    /// <summary>Parça nonce'u: 96-bit taban, parça sırasıyla sağ uçtan XOR'lanır —
    /// her parça sırası için ayrı nonce.</summary>
    private static void ParcaNonceUret(byte[] taban, long sira, byte[] hedef)
    {
        // The 8 counter bytes from BitConverter are XORed into nonce bytes 4 to 11. For example,
        // with sira 1 on a little-endian machine, only byte 4 changes, by XOR with 1.
        taban.CopyTo(hedef, 0);
        var s = BitConverter.GetBytes(sira);
        for (int i = 0; i < s.Length; i++) hedef[NonceUzunluk - s.Length + i] ^= s[i];
    }
}
