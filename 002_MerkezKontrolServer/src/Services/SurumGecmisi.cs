using System.Text.RegularExpressions;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Surum gecmisini gommulu text dosyasindan okur
/// (kaynak: MerkezKontrol.Server.surum-notlari.txt).
///
/// BIÇIM (her madde ayri satir):
///   ## 2.31.0 | 2026-07-08
///   - bir ise yarar renk notu
///   ## 2.29.0 | 2026-07-01 kritik | ajan 2.29.0
/// Surum parcalari en fazla 6 basamak. Bilinmeyen / cozumlenemeyen satir sessizce atlanir;
/// kaynak okunamazsa bos liste doner. Ayni surum ikinci kez eklenmez.
/// </summary>
public static class SurumGecmisi
{
    /// <summary>
    /// Embedded resource name; the file is read only through this manifest name, so renaming or
    /// moving the text file without updating it yields an empty history.
    /// </summary>
    private const string Kaynak = "MerkezKontrol.Server.surum-notlari.txt";
    private const int EnFazla = 40;

    /// <summary>
    /// Parsed once on first use and cached for the process lifetime; edits to the resource need a
    /// restart to show.
    /// </summary>
    private static readonly Lazy<List<SurumDenetimServisi.SurumNotu>> _tumu =
        new(Oku);

    // Ornek: "## 2.31.0 | 2026-07-08"  [| kritik | ajan 2.29.0]
    private static readonly Regex Baslik = new(
        @"^##\s+(\d{1,6}(?:\.\d{1,6}){1,3})\s*\|\s*(\d{4}-\d{2}-\d{2})\s*(.*)$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Only a whole flag of the form "ajan X.Y[.Z[.W]]" counts; any other flag text is ignored.
    /// </summary>
    private static readonly Regex AjanAlani = new(
        @"^ajan\s+(\d{1,6}(?:\.\d{1,6}){1,3})$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Gecmis, EN YENIDEN ESKIYE (bir oncekiden geriye), en fazla 40 kayit.
    /// </summary>
    public static List<SurumDenetimServisi.SurumNotu> Oncekiler(string mevcut) =>
        _tumu.Value
             .Where(s => SurumDenetimServisi.Karsilastir(s.Surum, mevcut) < 0)
             .OrderByDescending(s => s.Surum,
                 Comparer<string>.Create(SurumDenetimServisi.Karsilastir))
             .Take(EnFazla)
             .ToList();

    /// <summary>Bildirilen sunucu surumunun notu; kayitta yoksa null.</summary>
    public static SurumDenetimServisi.SurumNotu Bul(string surum) =>
        _tumu.Value.FirstOrDefault(
            s => SurumDenetimServisi.Karsilastir(s.Surum, surum) == 0);

    /// <summary>
    /// Any failure while reading (missing resource, I/O, decode) ends in an empty list rather than
    /// an exception.
    /// </summary>
    private static List<SurumDenetimServisi.SurumNotu> Oku()
    {
        try
        {
            using var akis = typeof(SurumGecmisi).Assembly
                                  .GetManifestResourceStream(Kaynak);
            if (akis == null)
                return [];          // kaynak yoksa bos liste
            using var okuyucu = new StreamReader(akis, System.Text.Encoding.UTF8);
            // CR is stripped before splitting so CRLF and LF files give identical lines.
            return Coz(okuyucu.ReadToEnd()
                              .Replace("\r", "")
                              .Split('\n'));
        }
        catch { return []; }
    }

    /// <summary>
    /// Text kaydini listeye cozer. Bilinmeyen satir SESSIZCE atlanir;
    /// maddesi olmayan surum listeye girmez.
    /// </summary>
    internal static List<SurumDenetimServisi.SurumNotu> Coz(string[] satirlar)
    {
        var sonuc = new List<SurumDenetimServisi.SurumNotu>();
        // Header of the version currently collecting bullets; null means following lines are
        // discarded.
        SurumDenetimServisi.SurumNotu? acik = null;
        var maddeler = new List<string>();

        // Closes the open version: it is added only when it has at least one bullet and its
        // version string is not already in the list, so the first occurrence of a duplicate wins.
        void AcikSurumuKapat()
        {
            if (acik != null && maddeler.Count > 0
                && !sonuc.Any(x => x.Surum == acik.Surum))
                sonuc.Add(acik with
                {
                    Notlar = string.Join("\n", maddeler)
                });
            // Bullets are cleared even when the version was not added, so they never leak into the
            // next header.
            maddeler.Clear();
        }

        foreach (var ham in satirlar)
        {
            var satir = ham.TrimEnd();              // SATIR BASI girinti YASAK: '#' ilk karakter
            // Lines starting with '#' but not "## " are treated as comments; a header indented
            // with spaces misses this and the regex, and becomes a bullet.
            if (satir.Length == 0 || (satir.StartsWith('#') && !satir.StartsWith("## ")))
                continue;

            var eslesti = Baslik.Match(satir);
            if (eslesti.Success)
            {
                // The previous version must be closed before the new header replaces it.
                AcikSurumuKapat();
                bool kritik = false;
                string ajan = "";
                // Text after the date splits on '|'; for "| kritik | ajan 2.29.0" this gives
                // "kritik" and "ajan 2.29.0".
                foreach (var bayrak in eslesti.Groups[3].Value.Split(
                             '|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (bayrak.Equals("kritik", StringComparison.OrdinalIgnoreCase))
                        kritik = true;
                    else
                    {
                        var a = AjanAlani.Match(bayrak);
                        if (a.Success) ajan = a.Groups[1].Value;
                    }
                }
                acik = new SurumDenetimServisi.SurumNotu(
                    eslesti.Groups[1].Value, eslesti.Groups[2].Value,
                    "", kritik, ajan, null);
                continue;
            }

            // A "## " line the regex rejects, such as a bad date, drops the open version and its
            // bullets too.
            if (satir.StartsWith("## "))
            {
                // Cozumlenemeyen baslik: acik notu birak, maddelerini atla.
                acik = null;
                maddeler.Clear();
                continue;
            }

            // Bullets before the first valid header are skipped.
            if (acik == null)
                continue;

            // Leading '-' or '*' markers are removed; a line left empty adds nothing.
            var madde = satir.TrimStart().TrimStart('-', '*').Trim();
            if (madde.Length > 0)
                maddeler.Add(madde);
        }
        // The last version has no following header, so it is closed here.
        AcikSurumuKapat();
        return sonuc;
    }
}
