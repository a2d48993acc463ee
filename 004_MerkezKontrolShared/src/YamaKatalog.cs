namespace MerkezKontrol.Shared;

/// <summary>
/// Yerel yama sisteminin KATALOĞU. Hangi yazılımın yamalanabileceği buradan verilir.
/// </summary>
public sealed record YamaKatalogGirdisi(
    string WingetId,
    string Ad,
    string Kategori,
    string Mimari,            // "x64" ya da "x86"
    string[] Turler,          // kurulum türü anahtar simgeleri, örn: wix, msi, nullsoft
    string[] Gerekli,         // kurulu satır bunların hepsini içermeli
    string[] Haric,           // kurulu satır bunlardan birini içeriyorsa aday sayılmaz
    string Aciklama,
    // Kurulum dosyası adı öneki (örn. "AdobeReader-").
    string DosyaOneki = "",
    bool Kesif = false);

/// <summary>
/// Matching depends on the entry's order of checks: product name first, then required words, then
/// excluded words, then architecture.
/// </summary>
public static class YamaKatalogListesi
{
    /// <summary>
    /// This returns null for an unknown id. If ids were duplicated, the first entry in the list
    /// would win.
    /// </summary>
    public static YamaKatalogGirdisi? Bul(string wingetId)
        => Liste.FirstOrDefault(g => string.Equals(g.WingetId, wingetId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Kurulu bir programın (ad + kurulum konumu) bu katalog girdisine ait olup olmadığını söyler.
    /// </summary>
    public static bool Eslesir(YamaKatalogGirdisi g, string kuruluAd, string? kurulumKonumu = null)
    {
        if (string.IsNullOrWhiteSpace(kuruluAd)) return false;
        // Önce aynı ürün mü ona bakılır.
        if (!SurumKarsilastirma.AyniUrunMu(g.Ad, kuruluAd)) return false;
        // Normalization is applied to both the installed name and each term, so the two sides
        // compare in the same form.
        string normal = AramaMetni.Normalle(kuruluAd);
        // Gereken terimler kelime bazında aranır; "tr" gibi kısa terimler başka kelimelerin
        // içinde eşleşmesin diye ad önce kelimelere ayrılır.
        HashSet<string> simgeler = Simgeler(normal);
        // Required terms must all be present as whole tokens. For example, "tr" matches "Mozilla
        // Firefox (x64 tr)" but does not match inside "trial".
        foreach (string terim in g.Gerekli)
            if (!simgeler.Contains(AramaMetni.Normalle(terim))) return false;
        foreach (string terim in g.Haric)
        {
            // Birkaç kelimelik terimler adın düz metninden, tek kelimelikler kelime kümesinden aranır.
            string t2 = AramaMetni.Normalle(terim);
            // A multi-word excluded term such as "foo bar" is searched as a substring of the
            // normalized name. A single word must match a whole token.
            if (t2.Contains(' ') ? normal.Contains(t2, StringComparison.Ordinal) : simgeler.Contains(t2)) return false;
        }
        // A null install location becomes empty, so only the name-based architecture checks can
        // reject the entry.
        string konum = (kurulumKonumu ?? "").ToLowerInvariant();
        // Mimari uyuşmayan kurulumlar aday sayılmaz: x64 girdisi 32 bit ya da
        // Program Files (x86) altındaki bir kurulumu yakalamaz.
        if (g.Mimari == "x64")
        {
            // These tokens come only from the name. "-" is not a separator, so "32-bit" stays one
            // token and can match here.
            if (simgeler.Contains("x86") || simgeler.Contains("32-bit") || simgeler.Contains("32bit")) return false;
            if (konum.Contains("program files (x86)")) return false;
        }
        else if (g.Mimari == "x86")
        {
            // An x86 entry has no location check, so a 64-bit install under plain Program Files is
            // caught only if its name says so.
            if (simgeler.Contains("x64") || simgeler.Contains("64-bit") || simgeler.Contains("64bit")) return false;
        }
        return true;
    }

    /// <summary>
    /// The separators include "(" and "_", so "Firefox (x64 tr)" yields "firefox", "x64" and "tr".
    /// "." and "-" are not separators.
    /// </summary>
    private static HashSet<string> Simgeler(string normal)
        => normal.Split(new[] { ' ', '(', ')', '[', ']', ',', ';', '/', '\\', '_', ':' },
                StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// An entry's Gerekli and Haric terms must be tokens that Simgeler can produce. For example, a
    /// term containing "(" would never match.
    /// </summary>
    public static readonly IReadOnlyList<YamaKatalogGirdisi> Liste =
    [
        new YamaKatalogGirdisi("Google.Chrome", "Google Chrome", "Tarayıcı", "x64",
            new[] { "wix", "msi" }, Array.Empty<string>(), new[] { "beta", "dev", "canary" },
            "Kurumsal MSI, 64 bit."),
        new YamaKatalogGirdisi("Mozilla.Firefox.tr", "Mozilla Firefox", "Tarayıcı", "x64",
            new[] { "nullsoft" }, new[] { "tr" }, new[] { "esr" },
            "Türkçe, 64 bit. ESR kurulu makinelere dokunmaz."),
        new YamaKatalogGirdisi("Mozilla.Firefox.ESR.tr", "Mozilla Firefox ESR", "Tarayıcı", "x64",
            new[] { "nullsoft" }, new[] { "tr", "esr" }, Array.Empty<string>(),
            "Uzun destekli sürüm (ESR), Türkçe, 64 bit."),
        new YamaKatalogGirdisi("Mozilla.Thunderbird.tr", "Mozilla Thunderbird", "E-posta", "x64",
            new[] { "nullsoft" }, new[] { "tr" }, Array.Empty<string>(), "Türkçe, 64 bit."),
        new YamaKatalogGirdisi("7zip.7zip", "7-Zip", "Araç", "x64",
            new[] { "exe" }, new[] { "x64" }, Array.Empty<string>(),
            "64 bit. 32 bit kurulu makinelere dokunmaz."),
        new YamaKatalogGirdisi("Notepad++.Notepad++", "Notepad++", "Araç", "x64",
            new[] { "nullsoft" }, new[] { "x64" }, Array.Empty<string>(),
            "64 bit. 32 bit kurulu makinelere dokunmaz."),
        new YamaKatalogGirdisi("PuTTY.PuTTY", "PuTTY", "Araç", "x64",
            new[] { "wix", "msi" }, new[] { "64-bit" }, Array.Empty<string>(),
            "64 bit MSI."),
        new YamaKatalogGirdisi("TheDocumentFoundation.LibreOffice", "LibreOffice", "Ofis", "x64",
            new[] { "msi", "wix" }, Array.Empty<string>(), new[] { "help", "sdk" },
            "64 bit MSI. Yardım paketleri ayrıdır."),
        new YamaKatalogGirdisi("Zoom.Zoom", "Zoom", "İletişim", "x64",
            new[] { "msi", "wix" }, new[] { "64-bit" }, new[] { "outlook", "plugin", "rooms" },
            "Kurumsal MSI, 64 bit."),
        // 32 bit, çok dilli tek kurulum; 64 bit kurulumlar hariç tutulur.
        new YamaKatalogGirdisi("Adobe.Acrobat.Reader.32-bit", "Adobe Acrobat Reader", "Ofis", "x86",
            new[] { "exe" }, Array.Empty<string>(), new[] { "64-bit" },
            "32 bit, çok dilli. 64 bit Acrobat kurulu makinelere dokunmaz.",
            DosyaOneki: "AdobeReader-"),
    ];
}
