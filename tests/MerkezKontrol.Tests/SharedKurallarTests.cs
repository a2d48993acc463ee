using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>004 ortak kurallarının testleri: her satır kural bozulursa düşer.</summary>
public class SharedKurallarTests
{
    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("2.0.1", "2.0.10", -1)]
    [InlineData("3.1-beta2", "3.1", 0)]
    [InlineData("2.0v2", "2.0", 0)]
    [InlineData("1.2.3.4.5", "1.2.3.4", 0)]
    [InlineData("abc", "xyz", 0)]
    public void SurumKarsilastirma_Sirasi(string a, string b, int beklenen)
        => Assert.Equal(beklenen, SurumKarsilastirma.Karsilastir(a, b));

    [Theory]
    [InlineData("Mozilla Firefox", "Mozilla Firefox (x64 tr)", true)]
    [InlineData("Opera Crypto Browser Extension", "Opera Stable", false)]
    [InlineData("Google Chrome", "GOOGLE CHROME", true)]
    [InlineData("ab", "ab", false)]
    public void SurumKarsilastirma_AyniUrunMu(string paket, string kurulu, bool beklenen)
        => Assert.Equal(beklenen, SurumKarsilastirma.AyniUrunMu(paket, kurulu));

    [Theory]
    [InlineData("Kisa1!a", null, "en az 10")]
    [InlineData("abcdefghijkl", null, "en az üçünü")]
    [InlineData("Ayse.Yilmaz2024", "ayse", "kullanıcı adını")]
    [InlineData("Qwerty!2024x", null, "qwerty")]
    [InlineData("Gx7#mK2!pLq9", null, null)]
    [InlineData("   ", null, "boş")]
    public void ParolaKurali_Hata(string parola, string? kullanici, string? beklenenParca)
    {
        var hata = ParolaKurali.Hata(parola, ParolaKurali.Politika.Varsayilan, kullanici!);
        if (beklenenParca is null) Assert.Null(hata);
        else Assert.Contains(beklenenParca, hata);
    }

    [Theory]
    [InlineData(6, "Abcdef1!", false)]   // politika 6 olsa da mutlak alt sınır 8
    [InlineData(6, "Abcde1!", true)]
    public void ParolaKurali_MutlakEnAz(int enAz, string parola, bool hataVar)
        => Assert.Equal(hataVar, ParolaKurali.Hata(parola, new ParolaKurali.Politika(enAz, true, 0, 0)) is not null);

    [Theory]
    [InlineData(0, 400, false)]
    [InlineData(90, 89, false)]
    [InlineData(90, 90, true)]
    public void ParolaKurali_SuresiDoldu(int gun, int gecen, bool beklenen)
    {
        var simdi = new DateTime(2026, 1, 1);
        Assert.Equal(beklenen, ParolaKurali.SuresiDoldu(simdi.AddDays(-gecen), new ParolaKurali.Politika(10, true, 0, gun), simdi));
    }

    [Theory]
    [InlineData(" \"WinWord.EXE\" ", "winword.exe")]
    [InlineData("notepad", "notepad.exe")]
    [InlineData(@"C:\x\a.exe", null)]
    [InlineData("*.exe", null)]
    [InlineData("", null)]
    public void UygulamaEngel_Normalize(string ad, string? beklenen)
        => Assert.Equal(beklenen, UygulamaEngelKurallari.Normalize(ad));

    [Theory]
    [InlineData("Explorer", "engellenemez")]
    [InlineData("bad/name", "geçerli bir program adı değil")]
    [InlineData("spotify.exe", null)]
    public void UygulamaEngel_RedSebebi(string ad, string? parca)
    {
        var r = UygulamaEngelKurallari.RedSebebi(ad);
        if (parca is null) Assert.Null(r); else Assert.Contains(parca, r);
    }

    [Theory]
    [InlineData("SpotifyAB.SpotifyMusic_1.2.3.0_x64__zpdnekdrzrea0", "spotifyab.spotifymusic_zpdnekdrzrea0")]
    [InlineData("spotify.exe", null)]
    [InlineData("nodot", null)]
    public void UygulamaEngel_PaketNormalize(string ad, string? beklenen)
        => Assert.Equal(beklenen, UygulamaEngelKurallari.PaketNormalize(ad));

    [Theory]
    [InlineData("a.b_xyz", "a.b", true)]
    [InlineData("a.bc_xyz", "a.b", false)]
    [InlineData("A.B", "a.b", true)]
    [InlineData("", "", false)]
    public void UygulamaEngel_PaketEslesir(string aile, string kural, bool beklenen)
        => Assert.Equal(beklenen, UygulamaEngelKurallari.PaketEslesir(aile, kural));

    [Fact]
    public void UygulamaEngel_Bol_SatirVirgulYorum()
        => Assert.Equal(new[] { "a.exe", "b.exe", "c.exe" },
            UygulamaEngelKurallari.Bol(" a.exe , b.exe\r\n# yorum\n\n  ;c.exe;  ").ToArray());

    [Theory]
    [InlineData("No such host is known. (x:443)", "DNS")]
    [InlineData("An unexpected error occurred invoking 'Foo' on the server. HubException: A. HubException: Kayıt bulunamadı", "Kayıt bulunamadı")]
    [InlineData("An unexpected error occurred invoking 'Foo' on the server.", "(Foo)")]
    [InlineData("Yetkiniz yok", "Yetkiniz yok")]
    [InlineData("zzz qqq", "Teknik ayrıntı: zzz qqq")]
    [InlineData("", "Bilinmeyen hata.")]
    public void HataCevirici_Metin(string metin, string parca)
        => Assert.Contains(parca, HataCevirici.Turkce(metin));

    [Fact]
    public void HataCevirici_SariciIstisnaAcilir()
        => Assert.Contains("Diskte yeterli alan yok",
            new AggregateException(new IOException("There is not enough space on the disk.")).Turkce());

    [Theory]
    [InlineData("https://Site.com:8080/", "Domain", "site.com", "")]
    [InlineData("site.com/oyna*", "Url", "site.com", "/oyna")]
    [InlineData("*.oyun*.com", "HostWildcard", "oyun*.com", "")]
    public void WebFilter_GecerliDesen(string girdi, string tur, string host, string yol)
    {
        Assert.True(WebFilterPattern.TryParse(girdi, out var p, out _));
        Assert.Equal(tur, p!.Kind.ToString());
        Assert.Equal(host, p.Host);
        Assert.Equal(yol, p.Path);
    }

    [Theory]
    [InlineData("", "Boş adres")]
    [InlineData("*a*", "çok genel")]
    [InlineData("*.com.*", "sadece com")]
    [InlineData("*a*b*c*d*e*f.com", "En fazla 4")]
    [InlineData("*oyun*.com/x", "yol birlikte")]
    [InlineData("oyun", "Alan adı geçersiz")]
    [InlineData("com.tr", "çok genel")]
    [InlineData("site_x.com", "geçersiz karakter")]
    [InlineData("site.com/a*b", "Yol içinde joker")]
    public void WebFilter_Reddedilir(string girdi, string hataParcasi)
    {
        Assert.False(WebFilterPattern.TryParse(girdi, out _, out var hata));
        Assert.Contains(hataParcasi, hata);
    }

    [Theory]
    [InlineData("site.com", "a.site.com", true)]
    [InlineData("site.com", "badsite.com", false)]
    [InlineData("*oyun*.com", "superoyunlar.com", true)]
    [InlineData("*oyun*.com", "oyun.net", false)]
    [InlineData("site.com/oyna", "site.com", false)]
    public void WebFilter_MatchesHost(string desen, string ad, bool beklenen)
    {
        Assert.True(WebFilterPattern.TryParse(desen, out var p, out _));
        Assert.Equal(beklenen, p!.MatchesHost(ad));
    }

    [Theory]
    [InlineData("site.com/oyna", "site.com/oyna", "*://site.com/oyna*")]
    [InlineData("site.com", "site.com", "*://*.site.com/*")]
    public void WebFilter_TarayiciDesenleri(string girdi, string chromium, string firefox)
    {
        Assert.True(WebFilterPattern.TryParse(girdi, out var p, out _));
        Assert.Equal(chromium, p!.ToChromiumFilter());
        Assert.Equal(firefox, p.ToFirefoxFilter());
    }

    [Theory]
    [InlineData("  ZÜLEYHA   Çağrı  ", "zuleyha cagri")]
    [InlineData("IŞIK İLİK", "isik ilik")]
    [InlineData("Firefox (x64 TR)", "firefox (x64 tr)")]
    [InlineData(null, "")]
    public void AramaMetni_Normalle(string? girdi, string beklenen)
        => Assert.Equal(beklenen, AramaMetni.Normalle(girdi));

    [Theory]
    [InlineData("zuleyha", new[] { "Züleyha Kaya" }, true)]
    [InlineData("kaya zul", new[] { "Züleyha", "KAYA" }, true)]
    [InlineData("kaya ali", new[] { "Züleyha", "KAYA" }, false)]
    [InlineData("", new[] { "x" }, true)]
    [InlineData("isik", new[] { null, "Işık" }, true)]
    public void AramaMetni_Eslesir(string ara, string?[] alanlar, bool beklenen)
        => Assert.Equal(beklenen, AramaMetni.Eslesir(ara, alanlar));

    [Theory]
    [InlineData("Çağlayan Şube", "sube", true)]
    [InlineData("Çağlayan", "xyz", false)]
    public void AramaMetni_Icerir(string metin, string ara, bool beklenen)
        => Assert.Equal(beklenen, metin.Icerir(ara));

    [Theory]
    [InlineData("192.168.1.0/24", false, null)]
    [InlineData("10.0.0.1-10.0.0.50, 10.0.0.5\n172.16.0.0/16", false, null)]
    [InlineData("", true, null)]
    [InlineData("", false, "En az bir")]
    [InlineData("10.0.0.0/8", false, "en fazla /16")]
    [InlineData("192.168.1.1-50", false, "geçerli bir ağ adresi değil")]
    [InlineData("10.0.0.50-10.0.0.1", false, "küçük")]
    [InlineData("10.0.0.0-10.2.0.0", false, "çok büyük")]
    [InlineData("192.168.1.0/24; 300.1.1.1", false, "\"300.1.1.1\"")]
    [InlineData("10.0.0.0/33", false, "geçerli bir ağ adresi değil")]
    public void AgAraligi_Dogrula(string girdi, bool bosOlabilir, string? hataParcasi)
    {
        var hata = AgAraligi.Dogrula(girdi, bosOlabilir);
        if (hataParcasi is null) Assert.Null(hata); else Assert.Contains(hataParcasi, hata);
    }
}
