namespace MerkezKontrol.Shared;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Sürüm etiketi karşılaştırması ve paket adı ile kurulu yazılım adı eşleştirmesi.
/// Sayısal bölüm içermeyen etiketler eşit sayılır (hata vermez).
/// </summary>
public static class SurumKarsilastirma
{
    /// <summary>Sonuç negatifse a &lt; b, sıfırsa eşit, pozitifse a &gt; b.</summary>
    public static int Karsilastir(string a, string b)
    {
        // Missing parts count as zero, so "1.2" and "1.2.0" compare equal.
        var pa = Parcala(a);
        var pb = Parcala(b);
        int uzun = System.Math.Max(pa.Count, pb.Count);
        for (int i = 0; i < uzun; i++)
        {
            long va = i < pa.Count ? pa[i] : 0;
            long vb = i < pb.Count ? pb[i] : 0;
            // Only the sign is returned, always -1, 0 or 1.
            if (va != vb) return va < vb ? -1 : 1;
        }
        return 0;
    }

    /// <summary>
    /// Sürüm etiketinden sayısal bölümleri ayıklar (en çok 4); ilk harfte durur.
    /// </summary>
    private static System.Collections.Generic.List<long> Parcala(string surum)
    {
        var liste = new System.Collections.Generic.List<long>();
        if (string.IsNullOrWhiteSpace(surum)) return liste;
        var sayi = "";
        foreach (var karakter in surum)
        {
            // Digit runs are built up character by character and parsed when a non-digit ends
            // them.
            if (char.IsDigit(karakter)) sayi += karakter;
            else
            {
                // A run too long for long fails to parse and is silently skipped rather than
                // throwing.
                if (sayi.Length > 0 && long.TryParse(sayi, out var deger)) liste.Add(deger);
                sayi = "";
            }
            // The digit run before the letter was added above, so "2.0v2" yields 2 and 0 only.
            if (char.IsLetter(karakter)) break; // son sayıdan sonraki harf (örn. 2.0v2)
        }
        if (sayi.Length > 0 && long.TryParse(sayi, out var son)) liste.Add(son);
        while (liste.Count > 4) liste.RemoveAt(liste.Count - 1);
        // Only the first four numbers are kept: "1.2.3.4.5" compares as 1.2.3.4.
        return liste;
    }

    /// <summary>
    /// Seçilen paketin adı sisteme kurulu bir yazılımla tutuyor mu karar verir: paket
    /// adındaki salt rakamdan oluşmayan her kelime, kurulu adın içinde geçmeli —
    /// "Opera Crypto Browser Extension" kurulu "Opera Stable" ile aynı ürün sayılmaz.
    /// Normalleştirilmiş paket adı 3 karakterden kısaysa eşleşme sayılmaz.
    /// </summary>
    public static bool AyniUrunMu(string paketAdi, string kuruluAd)
    {
        if (string.IsNullOrWhiteSpace(paketAdi) || string.IsNullOrWhiteSpace(kuruluAd)) return false;
        var paket = AramaMetni.Normalle(paketAdi);
        var kurulu = AramaMetni.Normalle(kuruluAd);
        // Very short normalized names are rejected because they would match almost any installed
        // name.
        if (paket.Length < 3) return false;
        foreach (var parca in paket.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Number-only words such as version numbers are skipped, so "App 2" can match an
            // installed "App".
            if (parca.All(char.IsDigit)) continue;
            // Each word is a substring test, so "app" would also match inside "application".
            if (!kurulu.Contains(parca, System.StringComparison.Ordinal)) return false;
        }
        return true;
    }
}
