using System.ServiceProcess;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services.Izleme;

/// <summary>
/// İzleme kurallarının anlık durumunu okuyan ve önceki turla karşılaştıran SAF mantık.
/// Hiçbir şekilde yazmaz, yeniden başlatmaz — yalnızca olay üretir.
/// </summary>
public static class IzlemeDegerlendirici
{
    /// <summary>Hizmet kuralı: bilinen durumlarla karşılaştırır, yalnızca geçiş olayı üretir.</summary>
    public static IzlemeOlayi? Hizmet(IzlemeKurali k, Func<string, string?> durumOku,
                                      Dictionary<string, string> durum)
    {
        // A null from the reader means the service is not installed; it is recorded as "yok" so
        // removal and reinstall show up as transitions.
        var yeni = durumOku(k.Deger) ?? "yok";
        if (yeni == "gecis") return null; // geçiş bitmedi; bir sonraki turda değerlendirilecek
        var anahtar = "h:" + k.Id;
        // With no stored state the service is assumed running, so a rule added while the service
        // is stopped reports "durdu" on its first turn.
        var eski = durum.GetValueOrDefault(anahtar, "calisiyor");
        // State is stored before comparing, so each transition is reported once and not repeated
        // on later turns.
        durum[anahtar] = yeni;
        if (yeni == eski) return null;
        var olay = yeni switch { "calisiyor" => "basladi", "yok" => "yok", _ => "durdu" };
        return Olay(k, olay, "");
    }

    /// <summary>TCP portu kuralı: dinleyen küme durum kümesinden biriyle karşılaştırılır.</summary>
    public static IzlemeOlayi? Port(IzlemeKurali k, ISet<int> dinleyen,
                                    Dictionary<string, string> durum)
    {
        // A non-numeric port value produces no event and leaves no state for this rule.
        if (!int.TryParse(k.Deger, out var port)) return null;
        var yeni = dinleyen.Contains(port) ? "acik" : "kapali";
        var anahtar = "p:" + k.Id;
        // Varsayılan: kural "açılınca" ise önceki hâl "kapalı", "kapanınca" ise "açık".
        // Kural anında sağlanıyorsa ilk turda hemen bir olay üretilir — beklenen davranış.
        var eski = durum.GetValueOrDefault(anahtar, k.Kosul == "acilinca" ? "kapali" : "acik");
        durum[anahtar] = yeni;
        if (yeni == eski) return null;
        return Olay(k, yeni == "acik" ? "acildi" : "kapandi", "");
    }

    /// <summary>Klasör kuralı: eski/yeni anlık görüntü karşılaştırılır (en çok 40 satır olay).</summary>
    public static List<IzlemeOlayi> Dosya(IzlemeKurali k,
        Dictionary<string, (long Boyut, long Degistirildi)> yeni,
        Dictionary<string, (long Boyut, long Degistirildi)>? eski, int sinir = 40)
    {
        var uretilen = new List<IzlemeOlayi>();
        // A null previous snapshot means this is the first look at the folder; the current listing
        // becomes the baseline.
        if (eski is null) return uretilen; // ilk tur: taban alınır, olay yok
        var degisenler = new List<(string Tur, string Yol)>();
        foreach (var (yol, bilgi) in yeni)
        {
            // A tuple inequality catches a size change or a write-time change; a file touched
            // without changing either is not reported.
            if (!eski.TryGetValue(yol, out var onceki)) degisenler.Add(("olustu", yol));
            else if (onceki != bilgi) degisenler.Add(("degisti", yol));
        }
        foreach (var yol in eski.Keys)
            if (!yeni.ContainsKey(yol)) degisenler.Add(("silindi", yol));
        // Sorting by path makes the cut to the first 40 deterministic, so the same change set
        // always yields the same events.
        foreach (var (olay, yol) in degisenler.OrderBy(x => x.Yol, StringComparer.OrdinalIgnoreCase).Take(sinir))
            uretilen.Add(Olay(k, olay, yol));
        // The overflow count goes on the last kept event, e.g. 55 changes give 40 events and the
        // last one ends with "(ve 15 değişiklik daha)".
        if (degisenler.Count > sinir)
            uretilen[^1].Ayrinti += $" (ve {degisenler.Count - sinir} değişiklik daha)";
        return uretilen;
    }

    private static IzlemeOlayi Olay(IzlemeKurali k, string olay, string ayrinti) => new()
    {
        KuralId = k.Id, Tur = k.Tur, Deger = k.Deger,
        Olay = olay, Ayrinti = ayrinti, Zaman = DateTimeOffset.UtcNow
    };

    /// <summary>
    /// Bir klasörün dosya anlık görüntüsünü çıkarır (dosya → boyut+değiştirilme).
    /// Bulunamazsa/çok büyükse bilgiyi <paramref name="asildi"/>/<paramref name="yok"/> ile bildirir.
    /// </summary>
    public static Dictionary<string, (long Boyut, long Degistirildi)> Goruntu(string kok,
        out bool asildi, out bool yok)
    {
        const int MaksDosya = 5000, MaksDerinlik = 4;
        // The case-insensitive key comparer matches the Windows file system, so a path differing
        // only in case is not seen as delete plus create.
        var sonuc = new Dictionary<string, (long, long)>(StringComparer.OrdinalIgnoreCase);
        asildi = false;
        yok = !Directory.Exists(kok);
        if (yok) return sonuc;
        var kuyruk = new Queue<(string Yol, int Derinlik)>();
        kuyruk.Enqueue((kok, 0));
        while (kuyruk.Count > 0)
        {
            var (yol, derinlik) = kuyruk.Dequeue();
            try
            {
                foreach (var dosya in new DirectoryInfo(yol).EnumerateFiles())
                {
                    // The check runs before insertion, so a folder with exactly 5000 files is not
                    // flagged; the 5001st file sets the flag and returns a partial listing.
                    if (sonuc.Count >= MaksDosya) { asildi = true; return sonuc; }
                    sonuc[dosya.FullName] = (dosya.Length, dosya.LastWriteTimeUtc.Ticks);
                }
                // Files at the maximum depth are still read; only deeper folders are skipped.
                if (derinlik >= MaksDerinlik) continue;
                foreach (var altKlasor in new DirectoryInfo(yol).EnumerateDirectories())
                    if ((altKlasor.Attributes & FileAttributes.ReparsePoint) == 0)
                        kuyruk.Enqueue((altKlasor.FullName, derinlik + 1));
            }
            catch (UnauthorizedAccessException) { /* erişilemeyen klasör atlanır */ }
            catch (IOException) { }
        }
        return sonuc;
    }
}
