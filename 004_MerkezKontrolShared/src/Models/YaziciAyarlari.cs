using System.Text.Json.Serialization;

namespace MerkezKontrol.Shared.Models;

/// <summary>
/// Yazıcının DEVMODE'dan çözülebilen ayarları.
/// Boyutlar milimetre, kağıt kodu DMPAPER_* değeri, yön/kopya/harmanla/renk/duplex/kaynak DM_* değerleri.
/// </summary>
public sealed class YaziciAyarAlanlari
{
    public double? GenislikMm { get; set; }
    public double? YukseklikMm { get; set; }
    /// <summary>DMPAPER_A4=9 vb. Özel ölçüde <see cref="GenislikMm"/>+<see cref="YukseklikMm"/> geçerli.</summary>
    public int? KagitBoyu { get; set; }
    public int? Yon { get; set; }
    public int? Kopya { get; set; }
    public int? Kalite { get; set; }
    public int? Olcek { get; set; }
    public int? Renk { get; set; }
    public int? Duplex { get; set; }
    public int? Harmanla { get; set; }
    public int? Kaynak { get; set; }

    /// <summary>
    /// Bos is excluded from JSON because it is derived entirely from the other properties.
    /// </summary>
    [JsonIgnore]
    public bool Bos => GenislikMm == null && YukseklikMm == null && KagitBoyu == null && Yon == null && Kopya == null
        && Kalite == null && Olcek == null && Renk == null && Duplex == null && Harmanla == null && Kaynak == null;

    public string Ozet()
    {
        string Say(double? deger) => deger is double d ? d.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "?";
        var parcalar = new List<string>();
        // A custom size takes precedence over the paper code when Coz fills both.
        if (GenislikMm != null || YukseklikMm != null) parcalar.Add($"ölçü {Say(GenislikMm)}×{Say(YukseklikMm)} mm");
        else if (KagitBoyu != null) parcalar.Add("kağıt " + KagitBoyuAdi(KagitBoyu.Value));
        if (Yon != null) parcalar.Add(Yon == 2 ? "yatay" : "dikey");
        if (Kalite != null) parcalar.Add($"{Kalite} dpi");
        if (Kopya != null) parcalar.Add($"{Kopya} kopya");
        if (Olcek != null) parcalar.Add($"%{Olcek} ölçek");
        if (Renk != null) parcalar.Add(Renk == 2 ? "renkli" : "tek renk");
        // DM duplex value 1 is simplex, and any other value is shown as two-sided.
        if (Duplex != null) parcalar.Add(Duplex == 1 ? "tek yüz" : "çift yüz");
        if (Harmanla != null) parcalar.Add(Harmanla == 1 ? "harmanla" : "harmanlama yok");
        if (Kaynak != null) parcalar.Add($"kaynak {Kaynak}");
        return string.Join(", ", parcalar);
    }

    /// <summary>DMPAPER_* kodundan ad; bilinmiyorsa rakamın kendisi.</summary>
    public static string KagitBoyuAdi(int kod) => kod switch
    {
        1 => "Letter",
        9 => "A4",
        8 => "A3",
        11 => "A5",
        13 => "B5",
        256 => "özel ölçü",
        _ => kod.ToString(),
    };
}

/// <summary>
/// Win32 DEVMODEW sabit bölümünü okuyan ve yazan yardımcılar.
/// </summary>
public static class DevModeAraci
{
    // Sabit DEVMODEW alan ofsetleri
    private const int K_BOYUT = 68, K_EK = 70, K_ALANLAR = 72, K_YON = 76, K_KAGIT = 78, K_UZUNLUK = 80, K_GENISLIK = 82,
        K_OLCEK = 84, K_KOPYA = 86, K_KAYNAK = 88, K_KALITE = 90, K_RENK = 92, K_DUPLEX = 94, K_HARMANLA = 100, K_FORM = 102;

    // dmFields bayrakları (Win32)
    private const uint B_YON = 0x00000001, B_KAGIT = 0x00000002, B_UZUNLUK = 0x00000004, B_GENISLIK = 0x00000008,
        B_OLCEK = 0x00000010, B_KOPYA = 0x00000100, B_KAYNAK = 0x00000200, B_KALITE = 0x00000400, B_RENK = 0x00000800,
        B_DUPLEX = 0x00001000, B_HARMANLA = 0x00008000, B_FORM = 0x00010000;

    /// <summary>
    /// 156 bytes is the fixed DEVMODEW part up to the fields read here; any shorter buffer is
    /// rejected before an offset is read.
    /// </summary>
    public const int AsgariBoyut = 156;
    private const short KAGIT_OZEL = 0x0100; // DMPAPER_USER

    public sealed record Ozet(string Cihaz, int Boyut, int SurucuyeOzelBoyut, string Form, YaziciAyarAlanlari Alanlar);

    /// <summary>Base64 DEVMODE'u çözer; geçersizse (kısa/hatalı) null döner.</summary>
    public static Ozet? Coz(string devModeB64)
    {
        byte[] v;
        try
        {
            v = Convert.FromBase64String(devModeB64 ?? "");
        }
        catch
        {
            return null;
        }
        // This guarantees that every fixed offset read below lies inside the array, since the
        // largest is the form name at 102 plus 64 bytes.
        if (v.Length < AsgariBoyut) return null;

        var alanlar = BitConverter.ToUInt32(v, K_ALANLAR);
        var a = new YaziciAyarAlanlari();
        if ((alanlar & B_YON) != 0) a.Yon = Oku16(v, K_YON);
        // If either size flag is set, both sizes are read; the paper code is read whenever its flag
        // is set. The units are 0.1 mm, so 2100 becomes 210.0.
        if ((alanlar & (B_UZUNLUK | B_GENISLIK)) != 0)
        {
            a.GenislikMm = Oku16(v, K_GENISLIK) / 10.0;
            a.YukseklikMm = Oku16(v, K_UZUNLUK) / 10.0;
        }
        if ((alanlar & B_KAGIT) != 0)
        {
            a.KagitBoyu = Oku16(v, K_KAGIT);
        }
        if ((alanlar & B_KOPYA) != 0) a.Kopya = Oku16(v, K_KOPYA);
        if ((alanlar & B_KALITE) != 0) a.Kalite = Oku16(v, K_KALITE);
        if ((alanlar & B_OLCEK) != 0) a.Olcek = Oku16(v, K_OLCEK);
        if ((alanlar & B_RENK) != 0) a.Renk = Oku16(v, K_RENK);
        if ((alanlar & B_DUPLEX) != 0) a.Duplex = Oku16(v, K_DUPLEX);
        if ((alanlar & B_HARMANLA) != 0) a.Harmanla = Oku16(v, K_HARMANLA);
        if ((alanlar & B_KAYNAK) != 0) a.Kaynak = Oku16(v, K_KAYNAK);

        // The device name is read as 32 UTF-16 characters from offset 0, and dmSize and
        // dmDriverExtra are read unsigned.
        return new Ozet(Metin(v, 0, 32), BitConverter.ToUInt16(v, K_BOYUT), BitConverter.ToUInt16(v, K_EK), Metin(v, K_FORM, 32), a);
    }

    /// <summary>
    /// Kaydedilmiş ayarları taban DEVMODE'un bir kopyasına yazar:
    /// <list type="bullet">
    /// <item>Yalnız ayarı yapılmış alanların bayrağı set edilir (dmFields); diğerleri tabandaki değerde kalır.</item>
    /// <item>Özel ölçüde kağıt boyu DMPAPER_USER (256) yapılır, ölçü ve kağıt bayrakları set edilir, form adı bayrağı düşürülür.</item>
    /// <item>Kağıt boyu seçiliyse ölçü ve form adı bayrakları düşürülür.</item>
    /// </list>
    /// </summary>
    public static byte[] Uygula(byte[] taban, YaziciAyarAlanlari a)
    {
        if (taban == null || taban.Length < AsgariBoyut) throw new ArgumentException("DEVMODE standart bölümü eksik.", nameof(taban));
        // The input is cloned and the caller's buffer is left unchanged, with any driver-specific
        // tail after the fixed part copied along untouched.
        var v = (byte[])taban.Clone();
        var bayraklar = BitConverter.ToUInt32(v, K_ALANLAR);

        void Tek(int? deger, int konum, uint bit)
        {
            // A null value leaves both the field and its flag exactly as they are in the base.
            if (deger is not int d) return;
            // Values are clamped to the short range rather than wrapping, so 40000 is written as
            // 32767.
            Yaz16(v, konum, (short)Math.Clamp(d, short.MinValue, short.MaxValue));
            bayraklar |= bit;
        }

        // A custom size needs both dimensions to be positive; otherwise it falls back to
        // KagitBoyu, and a paper code of 0 or below writes nothing.
        if (a.GenislikMm > 0 && a.YukseklikMm > 0)
        {
            // Özel ölçü: kağıt boyu DMPAPER_USER=256
            Yaz16(v, K_GENISLIK, Mm(a.GenislikMm.Value));
            Yaz16(v, K_UZUNLUK, Mm(a.YukseklikMm.Value));
            Yaz16(v, K_KAGIT, KAGIT_OZEL);
            // The form flag is cleared so the driver does not use a form name over the custom
            // size.
            bayraklar = (bayraklar | B_GENISLIK | B_UZUNLUK | B_KAGIT) & ~B_FORM;
        }
        else if (a.KagitBoyu is int kagit && kagit > 0)
        {
            Yaz16(v, K_KAGIT, (short)kagit);
            bayraklar = (bayraklar | B_KAGIT) & ~(B_UZUNLUK | B_GENISLIK | B_FORM);
        }

        Tek(a.Yon, K_YON, B_YON);
        Tek(a.Kopya, K_KOPYA, B_KOPYA);
        Tek(a.Kalite, K_KALITE, B_KALITE);
        Tek(a.Olcek, K_OLCEK, B_OLCEK);
        Tek(a.Renk, K_RENK, B_RENK);
        Tek(a.Duplex, K_DUPLEX, B_DUPLEX);
        Tek(a.Harmanla, K_HARMANLA, B_HARMANLA);
        Tek(a.Kaynak, K_KAYNAK, B_KAYNAK);

        // The flags are written last because the size and paper branches and every Tek call change
        // them.
        BitConverter.GetBytes(bayraklar).CopyTo(v, K_ALANLAR);
        return v;
    }

    /// <summary>İstenen ile gerçekten uygulanan ayarı karşılaştırır; tutmayan alanları döndürür.</summary>
    public static List<string> Tutmayanlar(YaziciAyarAlanlari istenen, YaziciAyarAlanlari gercek)
    {
        var liste = new List<string>();
        void Bak(int? istek, int? oldu, string ad)
        {
            // Only requested fields are compared, so a null request never reports a mismatch.
            if (istek is int) { if (oldu != istek) liste.Add(ad); }
        }

        if (istenen.GenislikMm > 0 && istenen.YukseklikMm > 0) // özel ölçü istenmiş
        {
            // A tolerance of 0.3 mm absorbs the 0.1 mm rounding. A missing actual value becomes
            // -1, which always fails against a positive request.
            if (!(Math.Abs(gercek.GenislikMm.GetValueOrDefault(-1) - istenen.GenislikMm.Value) < 0.3
                 && Math.Abs(gercek.YukseklikMm.GetValueOrDefault(-1) - istenen.YukseklikMm.Value) < 0.3))
                liste.Add("ölçü" + (gercek.KagitBoyu is int ksc ? $" (sürücü \"{YaziciAyarAlanlari.KagitBoyuAdi(ksc)}\" kağıdına döndü)" : ""));
        }
        else if (istenen.KagitBoyu is int)
        {
            if (gercek.KagitBoyu != istenen.KagitBoyu) liste.Add("kağıt boyu");
        }

        Bak(istenen.Yon, gercek.Yon, "yön");
        Bak(istenen.Kopya, gercek.Kopya, "kopya");
        Bak(istenen.Kalite, gercek.Kalite, "çözünürlük");
        Bak(istenen.Olcek, gercek.Olcek, "ölçek");
        Bak(istenen.Renk, gercek.Renk, "renk");
        Bak(istenen.Duplex, gercek.Duplex, "çift yüz");
        Bak(istenen.Harmanla, gercek.Harmanla, "harmanlama");
        Bak(istenen.Kaynak, gercek.Kaynak, "kağıt kaynağı");
        return liste;
    }

    /// <summary>
    /// Sizes are clamped to at least 1, which is 0.1 mm, so even a rounded-down tiny size is never
    /// written as zero.
    /// </summary>
    private static short Mm(double mm) => (short)Math.Clamp(Math.Round(mm * 10d), 1, short.MaxValue); // 0.1mm birimi
    private static short Oku16(byte[] v, int k) => BitConverter.ToInt16(v, k);
    private static void Yaz16(byte[] v, int k, short d) => BitConverter.GetBytes(d).CopyTo(v, k);

    /// <summary>Sabit uzunluklu UTF-16 metin: ilk NUL'a kadar al.</summary>
    private static string Metin(byte[] v, int k, int karakter)
    {
        // The length is capped at the bytes that remain, so a short buffer yields a shorter string
        // instead of throwing.
        var span = System.Text.Encoding.Unicode.GetString(v, k, Math.Min(karakter * 2, v.Length - k));
        var nul = span.IndexOf('\0');
        return (nul >= 0 ? span[..nul] : span).Trim();
    }
}
