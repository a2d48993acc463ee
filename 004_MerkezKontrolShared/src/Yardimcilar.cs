namespace MerkezKontrol.Shared;

/// <summary>API'si olmayan üreticiler için teknisyenin açacağı garanti sorgu sayfaları.</summary>
public static class GarantiSorguAdresleri
{
    /// <summary>Yerleşik liste: marka=adres; {seri} seri numarasıyla değişir.</summary>
    public const string Varsayilan =
        "dell=https://www.dell.com/support/home/tr-tr/product-support/servicetag/{seri}/overview\n" +
        "hp=https://support.hp.com/tr-tr/check-warranty\n" +
        "lenovo=https://pcsupport.lenovo.com/tr/tr/products/{seri}/warranty\n" +
        "asus=https://www.asus.com/tr/support/warranty-status-inquiry/\n" +
        "acer=https://www.acer.com/tr-tr/support/warranty\n" +
        "casper=https://www.casper.com.tr/destek";

    /// <summary>
    /// Üreticiye uyan sorgu sayfası (ad, adres). <paramref name="ozel"/> ayarı (her satır marka=adres) boş değilse
    /// yerleşik listenin yerine geçer; boş adres o markanın düğmesini kaldırır. Uyan yoksa ("", "").
    /// </summary>
    public static (string Ad, string Adres) Bul(string uretici, string seriNo, string? ozel)
    {
        var u = AramaMetni.Normalle(uretici);
        if (u.Length == 0) return ("", "");
        if (u.Contains("hewlett")) u = "hp";
        var liste = string.IsNullOrWhiteSpace(ozel) ? Varsayilan : ozel!;
        foreach (var satir in liste.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var esit = satir.IndexOf('=');
            if (esit <= 0) continue;
            var marka = AramaMetni.Normalle(satir[..esit]);
            if (marka.Length == 0 || !(u.StartsWith(marka) || u.Split(' ', ',', '.').Contains(marka))) continue;
            var adres = satir[(esit + 1)..].Trim();
            if (adres.Length == 0) return ("", "");
            var ad = marka.Length <= 3 ? marka.ToUpperInvariant() : char.ToUpperInvariant(marka[0]) + marka[1..];
            return (ad + " garanti sorgusu", adres.Replace("{seri}", Uri.EscapeDataString((seriNo ?? "").Trim())));
        }
        return ("", "");
    }
}

/// <summary>Her HTTP yanıtına basılan güvenlik başlıkları.</summary>
public static class GuvenlikBasliklari
{
    /// <summary>Panel sayfaları aynı kökenden çerçevelenebilir; API hiç çerçevelenmez. HTTPS açıksa HSTS eklenir.</summary>
    public static IEnumerable<(string, string)> Hepsi(bool https, bool panel)
    {
        yield return ("X-Content-Type-Options", "nosniff");
        yield return ("X-Frame-Options", panel ? "SAMEORIGIN" : "DENY");
        yield return ("Referrer-Policy", "same-origin");
        if (https) yield return ("Strict-Transport-Security", "max-age=31536000");
    }
}
