using System.Net.Http.Json;
using AngleSharp.Dom;
using Bunit;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Web.Components.Pages;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace MerkezKontrol.Tests.Web;

/// <summary>Politika ve varlık sayfaları, süreç içi sunucunun (lisans denetimi arkasında) gerçek yanıtlarıyla.</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class PolitikaPanelTests(SunucuFabrikasi sunucu) : IAsyncLifetime
{
    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(20);
    private WebApplicationFactory<Program> L => sunucu.Lisansli;
    public Task InitializeAsync() => Task.CompletedTask;
    public Task DisposeAsync() => PolitikaOrtami.TemizleAsync(L);

    private readonly List<string> _mesajlar = new();

    private async Task<(BunitContext Ctx, HttpClient Http)> Hazirla()
    {
        var ctx = PanelBaglami.Olustur(L);
        await PanelBaglami.AdminAsync(ctx, L);
        var bildirim = (MerkezKontrol.Web.Services.BildirimService)ctx.Services.GetService(typeof(MerkezKontrol.Web.Services.BildirimService))!;
        bildirim.Degisti += () => { if (bildirim.Mesaj is { } m) { lock (_mesajlar) _mesajlar.Add(m); bildirim.Kapat(bildirim.Sira); } };
        return (ctx, await SunucuFabrikasi.GirisYapmisIstemciAsync(L));
    }

    private static IElement Dugme(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut, string metin) =>
        cut.FindAll("button, .me-tab").First(b => b.TextContent.Trim().StartsWith(metin));

    [Fact]
    public async Task UsbPolitikasi_TesisKuraliFormdanKaydedilirListeVeDurumGorunur()
    {
        var (ctx, http) = await Hazirla();
        await using var _ = ctx;
        var ek = PolitikaOrtami.Ek();
        var tesis = await PolitikaOrtami.TesisAsync(http, ek);
        await PolitikaOrtami.AjanAsync(L, tesis);
        IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut = ctx.Render<UsbPolitikasi>();
        cut.WaitForAssertion(() => Assert.DoesNotContain("Yükleniyor...", cut.Find(".card").TextContent), Bekleme);

        await cut.InvokeAsync(() => Dugme(cut, "Kural Ekle").Click());
        cut.FindAll("select.form-input").Single(s => s.TextContent.Contains("— seçin —")).Change(tesis.ToString());
        cut.FindAll("input[type=radio]")[2].Change(true);
        await cut.InvokeAsync(() => Dugme(cut, "Kaydet").Click());
        cut.WaitForAssertion(() => Assert.Contains(_mesajlar, m => m.Contains("kural kaydedildi")), Bekleme);
        var kural = await PolitikaOrtami.VtAsync(L, db => db.UsbPolitikalari.SingleAsync(k => k.FacilityId == tesis));
        Assert.Equal("engelli", kural.Mod);
        var satir = cut.FindAll("tr").Single(t => t.TextContent.Contains("Tesis " + ek));
        Assert.Contains("Engelli", satir.TextContent);

        await cut.InvokeAsync(() => satir.QuerySelectorAll("button").First(b => b.TextContent == "Durum").Click());
        cut.WaitForAssertion(() => Assert.Contains("Toplam: 1", cut.Markup), Bekleme);
    }

    [Fact]
    public async Task WebFiltre_TesisEtkilenenGrupVeDurumSayilari()
    {
        var (ctx, http) = await Hazirla();
        await using var _ = ctx;
        var ek = PolitikaOrtami.Ek();
        var tesis = await PolitikaOrtami.TesisAsync(http, ek);
        var ajan = await PolitikaOrtami.AjanAsync(L, tesis);
        var makine = await PolitikaOrtami.VtAsync(L, db => db.Agents.Where(a => a.AgentId == ajan).Select(a => a.MachineName).SingleAsync());
        var grup = (await (await http.PostAsJsonAsync("api/WebFilter/groups", new { name = "Grup " + ek })).Json()).GetProperty("id").GetInt32();
        await (await http.PutAsJsonAsync($"api/WebFilter/groups/{grup}/members", new[] { ajan })).Json();
        var kural = (await (await http.PostAsJsonAsync("api/WebFilter/rules", new { name = "Kural " + ek, action = "block", patterns = "oyun.test", targetGroupIds = new[] { grup }, facilityId = tesis })).Json()).GetProperty("id").GetInt32();
        try
        {
            await (await (await PolitikaOrtami.AjanIstemcisiAsync(L)).GetAsync($"api/WebFilter/agent-policy?agentId={ajan}&dns=active&browser=active")).Json();
            IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut = ctx.Render<WebFilter>();
            cut.WaitForAssertion(() =>
            {
                var satir = cut.FindAll("tr").Single(t => t.TextContent.Contains("Kural " + ek));
                Assert.Contains("Tesis " + ek, satir.TextContent);
                Assert.Contains(satir.QuerySelectorAll("td"), td => td.TextContent.Trim() == "1");
            }, Bekleme);
            await cut.InvokeAsync(() => Dugme(cut, "Gruplar").Click());
            cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tr, div"), e => e.TextContent.Contains("Grup " + ek) && e.TextContent.Contains("1 bilgisayar")), Bekleme);

            var nav = (Microsoft.AspNetCore.Components.NavigationManager)ctx.Services.GetService(typeof(Microsoft.AspNetCore.Components.NavigationManager))!;
            nav.NavigateTo("/web-filter?tab=status");
            IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> durum = ctx.Render<WebFilter>();
            durum.WaitForAssertion(() =>
            {
                var satir = durum.FindAll("tr").Single(t => t.TextContent.Contains(makine));
                Assert.True(satir.QuerySelectorAll("td").Any(td => td.TextContent.Trim() == "1"), satir.InnerHtml);
            }, Bekleme);
        }
        finally { await http.DeleteAsync($"api/WebFilter/rules/{kural}"); }
    }

    [Fact]
    public async Task UygulamaEngelleme_GrupFormdanKaydedilirUyeleriGorunur()
    {
        var (ctx, http) = await Hazirla();
        await using var _ = ctx;
        var ajan = await PolitikaOrtami.AjanAsync(L, null, "10.4.4.4");
        var ad = await PolitikaOrtami.VtAsync(L, db => db.Agents.Where(a => a.AgentId == ajan).Select(a => a.MachineName).SingleAsync());
        IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut = ctx.Render<UygulamaEngelleme>();
        cut.WaitForAssertion(() => Assert.False(Dugme(cut, "Yenile").HasAttribute("disabled")), Bekleme);
        cut.WaitForAssertion(() => { Dugme(cut, "Gruplar").Click(); Dugme(cut, "Yeni Grup"); }, Bekleme);
        var grupAdi = "Poliklinik " + PolitikaOrtami.Ek();
        await cut.InvokeAsync(() => Dugme(cut, "Yeni Grup").Click());
        cut.WaitForAssertion(() => Assert.Contains("Yeni Grup", cut.Markup), Bekleme);
        cut.FindAll("input.form-input").First(i => i.GetAttribute("value") is null or "").Change(grupAdi);
        await cut.InvokeAsync(() => Dugme(cut, "Kaydet").Click());
        var id = await PolitikaOrtami.BekleAsync(() => PolitikaOrtami.VtAsync(L, db => db.UygulamaEngelGruplari.Where(g => g.Ad == grupAdi).Select(g => g.Id).FirstOrDefaultAsync()), i => i > 0, 20);
        Assert.True(id > 0, string.Join(" | ", _mesajlar));

        await (await http.PutAsJsonAsync($"api/UygulamaEngel/gruplar/{id}/uyeler", new[] { ajan })).Json();
        cut = ctx.Render<UygulamaEngelleme>();
        cut.WaitForAssertion(() =>
        {
            Dugme(cut, "Gruplar").Click();
            var satir = cut.FindAll("tr").Single(t => t.TextContent.Contains(grupAdi));
            Assert.Contains(ad, satir.TextContent);
            Assert.Contains(satir.QuerySelectorAll("td"), td => td.TextContent.Trim().StartsWith("1"));
        }, Bekleme);
    }

    [Fact]
    public async Task MasaustuSablonlari_TesisSayilarVeDuzenlemeGorunur()
    {
        var (ctx, http) = await Hazirla();
        await using var _ = ctx;
        var ek = PolitikaOrtami.Ek();
        var tesis = await PolitikaOrtami.TesisAsync(http, ek);
        await PolitikaOrtami.AjanAsync(L, tesis);
        await (await http.PostAsJsonAsync("api/Masaustu", new
        {
            ad = "Şablon " + ek, facilityId = tesis, etkin = true, duvarKagidiAcik = true, kilitEkraniAcik = false, arkaPlanRengi = "#0f172a",
            alanlar = new[] { "bilgisayar" }, ekMetin = "", yaziRengi = "#ffffff", yaziBoyutu = 16, konum = "sag-ust", kutuSaydamligi = 45, yenilemeDakika = 30,
        })).Json();
        IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut = ctx.Render<MasaustuSablonlari>();
        cut.WaitForAssertion(() =>
        {
            var satir = cut.FindAll("tr").Single(t => t.TextContent.Contains("Şablon " + ek));
            Assert.Contains("Tesis " + ek, satir.TextContent);
            Assert.Contains(satir.QuerySelectorAll("button"), b => b.TextContent.Replace(" ", "") == "0/1");
            Assert.Contains(satir.QuerySelectorAll("button"), b => b.TextContent.Contains("Düzenle"));
        }, Bekleme);
    }

    [Fact]
    public async Task YaziciProfilleri_ElleOzetVeSurucuSayisiGorunur()
    {
        var (ctx, http) = await Hazirla();
        await using var _ = ctx;
        var ad = "Profil " + PolitikaOrtami.Ek();
        await (await http.PostAsJsonAsync("api/YaziciProfil", new { ad, surucu = "HP Universal", alanlar = new { duplex = 2 } })).Json();
        IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut = ctx.Render<YaziciProfilleri>();
        cut.WaitForAssertion(() =>
        {
            var satir = cut.FindAll("tr").Single(t => t.TextContent.Contains(ad));
            Assert.Contains("elle", satir.TextContent);
            Assert.DoesNotContain("—", satir.QuerySelectorAll("td")[3].TextContent);
        }, Bekleme);
    }

    [Fact]
    public async Task Tesisler_YenidenUygulaSayisiVeAtanmamisNedeni()
    {
        var (ctx, http) = await Hazirla();
        await using var _ = ctx;
        var tesis = await PolitikaOrtami.TesisAsync(http, PolitikaOrtami.Ek());
        var ag = $"10.{Random.Shared.Next(100, 250)}.{Random.Shared.Next(1, 250)}";
        var ajan = await PolitikaOrtami.AjanAsync(L, null, ag + ".5");
        IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut = ctx.Render<Tesisler>();
        cut.WaitForAssertion(() => Assert.Contains("tesis kodu verilmemiş", cut.Markup), Bekleme);

        await (await http.PostAsJsonAsync("api/Facility/rules", new { facilityId = tesis, ruleType = 0, value = ag + ".0/24", priority = 5 })).Json();
        await cut.InvokeAsync(() => Dugme(cut, "Kuralları yeniden uygula").Click());
        cut.WaitForAssertion(() => Assert.Contains(_mesajlar, m => m.EndsWith("bilgisayarın tesisi güncellendi.") && !m.StartsWith("0 ")), Bekleme);
        Assert.Equal(tesis, await PolitikaOrtami.VtAsync(L, db => db.Agents.Where(a => a.AgentId == ajan).Select(a => a.FacilityId).SingleAsync()));
    }

    [Fact]
    public async Task TesisOzeti_EnYeniSurumuGosterir()
    {
        var (ctx, _) = await Hazirla();
        await using var __ = ctx;
        await PolitikaOrtami.AjanAsync(L, null, ayar: a => a.AgentVersion = "99.0.0");
        IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut = ctx.Render<TesisOzeti>();
        cut.WaitForAssertion(() => Assert.Contains("en yeni sürüme (99.0.0)", cut.Markup), Bekleme);
    }

    [Fact]
    public async Task J93_Etiketler_SecilenBilgisayarinQrEtiketi()
    {
        var (ctx, _) = await Hazirla();
        await using var __ = ctx;
        var ajan = await PolitikaOrtami.AjanAsync(L, null, ayar: a => a.KunyeNo = "DMB-93");
        var ad = await PolitikaOrtami.VtAsync(L, db => db.Agents.Where(a => a.AgentId == ajan).Select(a => a.MachineName).SingleAsync());
        var cut = ctx.Render<Etiketler>();
        cut.WaitForAssertion(() => cut.FindAll("tr").Single(t => t.TextContent.Contains(ad)), Bekleme);
        cut.FindAll("tr").Single(t => t.TextContent.Contains(ad)).QuerySelector("input")!.Change(true);
        await cut.InvokeAsync(() => cut.Find("button.etiket-uret").Click());
        cut.WaitForAssertion(() =>
        {
            var etiket = cut.Find(".etiket");
            Assert.StartsWith("data:image/png;base64,", etiket.QuerySelector("img")!.GetAttribute("src"));
            Assert.Contains("DMB-93", etiket.TextContent);
        }, Bekleme);
    }

    [Fact]
    public async Task J88_Zimmet_PanelAdresiyleBaglantiPostalanir()
    {
        await Posta.AyarlaAsync(L.Services);
        var (ctx, http) = await Hazirla();
        await using var _ = ctx;
        var eposta = $"zp-{PolitikaOrtami.Ek()}@x.test";
        var z = await (await http.PostAsJsonAsync("api/Zimmet", new { varlikAdi = "Projeksiyon", kisiAd = "Can Demir", kisiEposta = eposta, panelAdresi = "http://panel.test/" })).Json();
        var id = z.GetProperty("zimmet").GetProperty("id").GetInt32();
        await Posta.BekleAsync(eposta);
        IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut = ctx.Render<Zimmet>();
        cut.WaitForAssertion(() => cut.FindAll("tr").Single(t => t.TextContent.Contains("Can Demir")), Bekleme);
        await cut.InvokeAsync(() => cut.FindAll("tr").Single(t => t.TextContent.Contains("Can Demir")).QuerySelectorAll("button").First(b => b.TextContent.Contains("yeniden", StringComparison.OrdinalIgnoreCase) || (b.GetAttribute("title") ?? "").Contains("yeniden", StringComparison.OrdinalIgnoreCase)).Click());
        var postalar = await Posta.BekleAsync(eposta, _ => Posta.Oku(eposta).Count >= 2);
        Assert.Equal(2, postalar.Count);
        Assert.Contains("localhost", string.Join("", postalar)); // panelin kendi adresiyle
        Assert.Equal("onay_bekliyor", (await (await http.GetAsync($"api/Zimmet/{id}")).Json()).GetProperty("zimmet").GetProperty("durum").GetString());
    }
}
