namespace MerkezKontrol.Shared.Models;

// ── Garanti ──────────────────────────────────────
public sealed class GarantiBilgisi
{
    public string AgentId { get; set; } = "";
    public string MakineAdi { get; set; } = "";
    public string KunyeNo { get; set; } = "";
    public string TesisAdi { get; set; } = "";
    public string Uretici { get; set; } = "";
    public string SeriNo { get; set; } = "";
    public string UrunAdi { get; set; } = "";
    public DateTime? Baslangic { get; set; }
    public DateTime? Bitis { get; set; }
    /// <summary>"api", "elle", "tedarikci" ya da boş.</summary>
    public string Kaynak { get; set; } = "";
    public string Durum { get; set; } = "";
    public string SonHata { get; set; } = "";
    public DateTime? SonSorgu { get; set; }
    public bool ApiVar { get; set; }
    public string SorguAdi { get; set; } = "";
    public string SorguAdresi { get; set; } = "";
    public int? KalanGun { get; set; }
}

public sealed class GarantiOzeti
{
    public int Toplam { get; set; }
    public int Bulundu { get; set; }
    public int Bilinmiyor { get; set; }
    public int Bitti { get; set; }
    public int Yakinda { get; set; }
    public bool OtomatikAcik { get; set; }
    public int AralikSaat { get; set; }
    public int TazelemeGun { get; set; }
    public List<string> HazirSaglayicilar { get; set; } = new();
    public List<string> AnahtarBekleyen { get; set; } = new();
}

// ── Misafir bağlantısı ──────────────────────────
public sealed class MisafirDurumu
{
    public bool Gecerli { get; set; }
    public string Mesaj { get; set; } = "";
    public string AgentId { get; set; } = "";
    public string MakineAdi { get; set; } = "";
    public string MisafirAdi { get; set; } = "";
    /// <summary>Virgülle ayrılmış izinler: ekran, kontrol, dosya, pano.</summary>
    public string Izinler { get; set; } = "";
    public DateTime Bitis { get; set; }
    public bool TekKullanim { get; set; }

    public bool IzniVar(string izin)
        => (Izinler ?? "").Split(',').Any(x => x.Trim().Equals(izin, StringComparison.OrdinalIgnoreCase));
}

public sealed class MisafirBaglanti
{
    public int Id { get; set; }
    public string Token { get; set; } = "";
    public string MisafirAdi { get; set; } = "";
    public string Izinler { get; set; } = "";
    public DateTime Bitis { get; set; }
    public bool TekKullanim { get; set; }
    public bool Iptal { get; set; }
    public bool Harcanmis { get; set; }
    public bool Aktif { get; set; }
    public int KullanimSayisi { get; set; }
    public DateTime? Kapanma { get; set; }
}

// ── Hizmet / port / klasör izleme ────────────────
public sealed class IzlemeKurali
{
    public int Id { get; set; }
    /// <summary>"hizmet", "port" ya da "dosya".</summary>
    public string Tur { get; set; } = "";
    public string Deger { get; set; } = "";
    /// <summary>Port kuralında "acilinca" ya da "kapaninca"; diğerlerinde boş.</summary>
    public string Kosul { get; set; } = "";
}

public sealed class IzlemePolitikasi
{
    public List<IzlemeKurali> Kurallar { get; set; } = new();
}

public sealed class IzlemeOlayi
{
    public int KuralId { get; set; }
    public string Tur { get; set; } = "";
    public string Deger { get; set; } = "";
    public string? Olay { get; set; }
    public string? Ayrinti { get; set; }
    public DateTimeOffset Zaman { get; set; }
}

public sealed class IzlemeBildirimi
{
    public string? AgentId { get; set; }
    public List<IzlemeOlayi>? Olaylar { get; set; } = new();
}

/// <summary>İzleme kurallarının ortak denetimi (panel, sunucu ve ajan aynı kuralı uygular).</summary>
public static class IzlemeKurallari
{
    /// <summary>Kural geçersizse Türkçe nedeni, geçerliyse null.</summary>
    public static string? Engel(string tur, string deger, string kosul)
    {
        deger = (deger ?? "").Trim();
        if (tur is not ("hizmet" or "port" or "dosya")) return "Kural türü hizmet, port ya da klasör olmalı.";
        if (deger.Length == 0) return "Değer boş olamaz.";
        if (deger.Length > 200) return "Değer en fazla 200 karakter olabilir.";
        switch (tur)
        {
            case "hizmet":
                if (deger.IndexOfAny(['/', '\\']) >= 0 || deger.Any(char.IsControl)) return "Hizmet adı geçersiz.";
                return null;
            case "port":
                if (!int.TryParse(deger, System.Globalization.NumberStyles.None, null, out var p) || p is < 1 or > 65535)
                    return "Port 1 ile 65535 arasında bir sayı olmalı.";
                return kosul is "acilinca" or "kapaninca" ? null : "Port için koşul seçin: açılınca ya da kapanınca.";
            default:
                var yerel = deger.Length >= 3 && char.IsLetter(deger[0]) && deger[1] == ':' && deger[2] == '\\';
                if (!yerel && !(deger.StartsWith(@"\\") && deger.TrimStart('\\').Contains('\\')))
                    return @"Klasör tam yol olmalı (ör. D:\Uygulama ya da \\sunucu\paylasim).";
                if (deger.IndexOfAny(['*', '?', '"', '<', '>', '|']) >= 0 || deger.IndexOf(':', 2) >= 0 || deger.Any(char.IsControl))
                    return "Klasör yolunda geçersiz karakter var.";
                if (deger.Split('\\').Contains("..")) return "Klasör yolu üst klasöre çıkamaz.";
                if (yerel && deger.TrimEnd('\\').Length <= 2) return "Sürücünün tamamı izlenemez; bir klasör seçin.";
                return null;
        }
    }

    /// <summary>Olay bir sorun mu (nöbetçiye bildirilir): hizmetin durması/kaybolması, portun koşuldaki hâle geçmesi, klasör değişikliği.</summary>
    public static bool Sorun(string tur, string olay, string kosul) => tur switch
    {
        "hizmet" => olay is "durdu" or "yok",
        "port" => olay == (kosul == "acilinca" ? "acildi" : "kapandi"),
        "dosya" => olay is "olustu" or "degisti" or "silindi" or "sinir",
        _ => false,
    };

    /// <summary>Olay kodunun okunur adı.</summary>
    public static string OlayAdi(string? olay) => olay switch
    {
        "basladi" => "Başladı",
        "durdu" => "Durdu",
        "yok" => "Hizmet bulunamadı",
        "acildi" => "Açıldı",
        "kapandi" => "Kapandı",
        "olustu" => "Oluşturuldu",
        "degisti" => "Değişti",
        "silindi" => "Silindi",
        "sinir" => "İzlenemiyor (çok fazla dosya)",
        _ => olay ?? "",
    };
}

// ── Masaüstü bilgi şablonu ───────────────────────
public sealed class MasaustuPolitikasi
{
    public bool Etkin { get; set; }
    public string Mesaj { get; set; } = "";
    public int SablonId { get; set; }
    /// <summary>Şablon içeriğinin imzası; değişmediyse ajan yeniden çizmez.</summary>
    public string Imza { get; set; } = "";
    public bool DuvarKagidiAcik { get; set; }
    public bool KilitEkraniAcik { get; set; }
    public bool ArkaPlanVar { get; set; }
    public string ArkaPlanRengi { get; set; } = "#1E293B";
    public List<string> Alanlar { get; set; } = new();
    public string EkMetin { get; set; } = "";
    public string YaziRengi { get; set; } = "#FFFFFF";
    public int YaziBoyutu { get; set; } = 16;
    /// <summary>"sag-ust", "sol-ust", "sol-alt", "sag-alt", "orta".</summary>
    public string Konum { get; set; } = "sag-ust";
    public int KutuSaydamligi { get; set; }
    public bool TumMonitorler { get; set; }
    public string Sigdirma { get; set; } = "doldur";
    public int YenilemeDakika { get; set; } = 60;
}

/// <summary>Masaüstüne yazılabilen bilgi alanları (anahtar, ekrandaki ad).</summary>
public static class MasaustuAlanlari
{
    public static readonly IReadOnlyList<(string Anahtar, string Ad)> Hepsi =
    [
        ("bilgisayar", "Bilgisayar"), ("kullanici", "Kullanıcı"), ("ip", "IP adresi"), ("mac", "MAC adresi"),
        ("kunye", "Künye no"), ("tesis", "Tesis"), ("os", "İşletim sistemi"), ("seri", "Seri no"),
        ("model", "Model"), ("ajan", "Ajan sürümü"), ("tarih", "Tarih"),
    ];

    /// <summary>Anahtarın adı; bilinmeyen anahtar olduğu gibi döner.</summary>
    public static string Etiket(string anahtar)
    {
        foreach (var (a, ad) in Hepsi)
            if (string.Equals(a, anahtar, StringComparison.OrdinalIgnoreCase)) return ad;
        return anahtar;
    }
}

/// <summary>Arka plan görselinin ekrana yerleştirilme biçimleri.</summary>
public static class MasaustuSigdirma
{
    public static readonly IReadOnlyList<(string Deger, string Ad)> Hepsi =
    [
        ("doldur", "Doldur (taşan kırpılır)"), ("sigdir", "Sığdır (tamamı görünür)"), ("uzat", "Uzat (oran bozulur)"),
        ("ortala", "Ortala (ölçeksiz)"), ("dose", "Döşe"),
    ];

    public static bool Gecerli(string? deger)
        => deger is not null && Hepsi.Any(h => string.Equals(h.Deger, deger.Trim(), StringComparison.OrdinalIgnoreCase));
}

// ── Dosya yolu ve klasör silme ───────────────────
/// <summary>Uzak makineye yazılacak Windows yolunun ad kuralları (yer denetimini ajan yapar).</summary>
public static class DosyaYoluKurallari
{
    private static readonly char[] Yasak = ['<', '>', '"', '|', '?', '*'];
    private static readonly HashSet<string> AygitAdlari = new(StringComparer.OrdinalIgnoreCase)
        { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
          "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9" };

    /// <summary>Tam yol (ör. C:\Klasor\dosya.txt) geçersizse Türkçe nedeni, geçerliyse null.</summary>
    public static string? Engel(string yol)
    {
        yol = (yol ?? "").Replace('/', '\\');
        if (yol.Trim().Length == 0) return "Yol boş olamaz.";
        if (yol.Length > 259) return "Yol çok uzun (en fazla 259 karakter).";
        var kok = yol.Length >= 2 && char.IsLetter(yol[0]) && yol[1] == ':' ? 2 : yol.StartsWith(@"\\") ? 2 : 0;
        if (kok == 0) return "Yol bir sürücüyle (ör. C:\\) ya da \\\\sunucu ile başlamalı.";
        return ParcaEngeli(yol[kok..].Split(['\\'], StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Klasör sürükle-bırakta gelen göreli yol (a/b/c.txt) geçersizse Türkçe nedeni, geçerliyse null.</summary>
    public static string? GoreceliYolEngeli(string goreceliYol)
    {
        var y = (goreceliYol ?? "").Replace('\\', '/');
        if (y.Trim().Length == 0) return "Dosya yolu boş.";
        if (y.StartsWith("/") || y.Contains(':')) return $"\"{goreceliYol}\" göreli bir yol değil.";
        return ParcaEngeli(y.Split(['/'], StringSplitOptions.RemoveEmptyEntries));
    }

    private static string? ParcaEngeli(string[] parcalar)
    {
        foreach (var p in parcalar)
        {
            if (p is "." or "..") return "Yol üst klasöre çıkamaz (\"..\").";
            if (p.Any(c => c < 32) || p.IndexOfAny(Yasak) >= 0 || p.Contains(':'))
                return $"\"{p}\" adında Windows'un kabul etmediği karakter var (< > : \" | ? * ya da denetim karakteri).";
            if (p.EndsWith(".") || p.EndsWith(" ")) return $"\"{p}\" adı nokta ya da boşlukla bitemez.";
            var kok = p.Split('.')[0].TrimEnd();
            if (AygitAdlari.Contains(kok)) return $"\"{p}\" Windows'ta ayrılmış bir addır.";
        }
        return null;
    }
}

/// <summary>Dosya yöneticisinden kalıcı silme talimatlarının işlem günlüğündeki özeti.</summary>
public static class KlasorSilme
{
    /// <summary>
    /// Metin bir silme talimatıysa (JSON {"islem":"sil","yol":...} ya da rd/rmdir /s komutu) günlüğe yazılacak
    /// okunur özet; değilse null.
    /// </summary>
    public static string? DenetimOzeti(string metin)
    {
        var m = (metin ?? "").Trim();
        if (m.StartsWith("{"))
        {
            try
            {
                using var d = System.Text.Json.JsonDocument.Parse(m);
                var k = d.RootElement;
                string Al(string ad) => k.ValueKind == System.Text.Json.JsonValueKind.Object && k.TryGetProperty(ad, out var v)
                    && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
                return Al("islem") == "sil" ? "KALICI SİLME (içindekilerle): " + Al("yol") : null;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }
        var r = System.Text.RegularExpressions.Regex.Match(m, @"^(?:cmd(?:\.exe)?\s+/c\s+)?(?:rd|rmdir)\s+(?:/[sq]\s+)*""?(?<yol>[^""]+)""?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return r.Success && m.IndexOf("/s", StringComparison.OrdinalIgnoreCase) >= 0
            ? "KALICI SİLME (içindekilerle): " + r.Groups["yol"].Value.Trim() : null;
    }
}

// ── Etiket yazıcısı komutu ───────────────────────
/// <summary>Etiket yazıcısının kendi dilinde (ZPL, TSPL, EPL, PPLA ya da ham) gönderilecek ayar komutu.</summary>
public sealed class YaziciKomutu
{
    /// <summary>"zpl", "tspl", "epl", "ppla", "ham".</summary>
    public string Dil { get; set; } = "";
    public int? Koyuluk { get; set; }
    public int? Hiz { get; set; }
    /// <summary>"bosluk", "karaisaret", "surekli"; null değiştirme.</summary>
    public string? Sensor { get; set; }
    public double? EtiketBoyuMm { get; set; }
    public double? AralikMm { get; set; }
    public int Dpi { get; set; } = 203;
    public bool Kalibrasyon { get; set; }
    public bool Kalici { get; set; } = true;
    public string? Ek { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Bos => string.IsNullOrWhiteSpace(Uret());

    /// <summary>Yazıcıya ham gidecek komut metni; doldurulmayan ayar için komut üretilmez, hiçbiri yoksa "".</summary>
    public string Uret()
    {
        if (Dil == "ham") return Ek ?? "";
        var s = new List<string>();
        int Nokta(double mm) => (int)Math.Round(mm * (Dpi > 0 ? Dpi : 203) / 25.4);
        string Mm(double mm) => mm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        switch (Dil)
        {
            case "zpl":
                if (Koyuluk is int k) s.Add($"~SD{Math.Clamp(k, 0, 30):00}");
                if (Hiz is int h) s.Add($"^PR{Math.Clamp(h, 1, 14)}");
                if (Sensor != null) s.Add(Sensor switch { "karaisaret" => "^MNM", "surekli" => "^MNN", _ => "^MNY" });
                if (EtiketBoyuMm is double b) s.Add($"^LL{Nokta(b)}");
                if (s.Count > 0) { if (Kalici) s.Add("^JUS"); s.Insert(0, "^XA"); s.Add("^XZ"); }
                if (Kalibrasyon) s.Add("~JC");
                break;
            case "tspl":
                if (Koyuluk is int tk) s.Add($"DENSITY {Math.Clamp(tk, 0, 15)}");
                if (Hiz is int th) s.Add($"SPEED {Math.Clamp(th, 1, 14)}");
                if (Sensor == "surekli") s.Add("GAP 0,0");
                else if (Sensor != null || AralikMm != null)
                    s.Add($"{(Sensor == "karaisaret" ? "BLINE" : "GAP")} {Mm(AralikMm ?? (Sensor == "karaisaret" ? 3 : 2))} mm,0 mm");
                if (Kalibrasyon) s.Add(Sensor == "karaisaret" ? "BLINEDETECT" : "GAPDETECT");
                break;
            case "epl":
                if (Koyuluk is int ek) s.Add($"D{Math.Clamp(ek, 0, 15)}");
                if (Hiz is int eh) s.Add($"S{Math.Clamp(eh, 1, 6)}");
                if (EtiketBoyuMm is double eb)
                    s.Add($"Q{Nokta(eb)},{(Sensor == "surekli" ? "0" : (Sensor == "karaisaret" ? "B" : "") + Nokta(AralikMm ?? 3))}");
                if (Kalibrasyon) s.Add("xa");
                break;
            case "ppla":
                if (Sensor != null) s.Add(Sensor switch
                {
                    "karaisaret" => "\u0002r",
                    "surekli" => EtiketBoyuMm is double pb ? $"\u0002c{Math.Round(pb / 0.254):0000}" : "",
                    _ => "\u0002e",
                });
                if (Koyuluk != null || Hiz != null)
                {
                    s.Add("\u0002L");
                    if (Koyuluk is int pk) s.Add($"H{Math.Clamp(pk, 0, 30):00}");
                    // Hız harfi: A=1, C=2, E=3 ... K=6 inç/sn.
                    if (Hiz is int ph) s.Add("P" + (char)('A' + (Math.Clamp(ph, 1, 6) - 1) * 2));
                    s.Add("X");
                }
                break;
            default:
                return "";
        }
        if (!string.IsNullOrWhiteSpace(Ek)) s.Add(Ek!.Trim());
        return string.Join("\r\n", s.Where(x => x.Length > 0)) is { Length: > 0 } m ? m + "\r\n" : "";
    }

    /// <summary>Panelde gösterilecek hâli: denetim karakterleri görünür (&lt;STX&gt;), satır sonları tek satırbaşı.</summary>
    public string OnizlemeMetni() => Uret().Replace("\r\n", "\n").Replace("\u0002", "<STX>").TrimEnd('\n');

    /// <summary>Liste satırı için kısa özet, ör. "koyuluk 15, hız 4, sensör boşluk, etiket 50 mm".</summary>
    public string Ozet()
    {
        if (Dil == "ham") return $"ham komut ({(Ek ?? "").Length} karakter)";
        string Mm(double mm) => mm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        var p = new List<string>();
        if (Koyuluk != null) p.Add($"koyuluk {Koyuluk}");
        if (Hiz != null) p.Add($"hız {Hiz}");
        if (Sensor != null) p.Add("sensör " + Sensor switch { "karaisaret" => "kara işaret", "surekli" => "sürekli", _ => "boşluk" });
        if (EtiketBoyuMm is double b) p.Add($"etiket {Mm(b)} mm");
        if (AralikMm is double a) p.Add($"aralık {Mm(a)} mm");
        if (p.Count > 0) p.Add($"{Dpi} dpi");
        if (Kalibrasyon && Diller.KalibrasyonDestekli(Dil)) p.Add("kalibrasyon");
        if (Kalici && p.Count > 0 && Diller.KaliciDestekli(Dil)) p.Add("kalıcı");
        if (!string.IsNullOrWhiteSpace(Ek)) p.Add("ek komut");
        return string.Join(", ", p);
    }

    public static class Diller
    {
        public static bool KaliciDestekli(string? dil) => dil is "zpl";
        public static bool KalibrasyonDestekli(string? dil) => dil is "zpl" or "tspl" or "epl";
    }
}
