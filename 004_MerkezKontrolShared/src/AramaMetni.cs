namespace MerkezKontrol.Shared;

using System.Text;

/// <summary>
/// Türkçe harf farkı gözetmeyen arama: "zuleyha" araması "Züleyha"yı, "ISIK" "ışık"ı bulur.
/// </summary>
public static class AramaMetni
{
    /// <summary>Küçük harfe çevirir, ç/ğ/ı/İ/ö/ş/ü (ve â/î/û) harflerini Latin karşılığına indirir, boşlukları tekler ve kırpar.</summary>
    public static string Normalle(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s!.Length);
        foreach (var c in s)
        {
            var k = c switch
            {
                'ç' or 'Ç' => 'c', 'ğ' or 'Ğ' => 'g', 'ı' or 'I' or 'İ' or 'î' or 'Î' => 'i',
                'ö' or 'Ö' => 'o', 'ş' or 'Ş' => 's', 'ü' or 'Ü' or 'û' or 'Û' => 'u', 'â' or 'Â' => 'a',
                _ => char.IsWhiteSpace(c) ? ' ' : char.ToLowerInvariant(c),
            };
            if (k == ' ' && (sb.Length == 0 || sb[sb.Length - 1] == ' ')) continue;
            sb.Append(k);
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Metin, aranan ifadeyi (Türkçe harf farkı gözetmeden) içeriyor mu? Boş arama her şeyi bulur.</summary>
    public static bool Icerir(this string? metin, string? ara)
    {
        var a = Normalle(ara);
        return a.Length == 0 || Normalle(metin).Contains(a);
    }

    /// <summary>Aranan her kelime alanlardan en az birinde geçiyor mu? Boş arama her şeyi bulur.</summary>
    public static bool Eslesir(string? ara, params string?[] alanlar)
    {
        var normal = alanlar.Select(Normalle).ToArray();
        return Normalle(ara).Split(' ').Where(k => k.Length > 0).All(k => normal.Any(a => a.Contains(k)));
    }
}
