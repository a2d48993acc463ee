using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using MerkezKontrol.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests.Web;

/// <summary>Talep sayfaları (/talepler, /nobet, /bilgi-bankasi, /talep-istatistik) süreç içi sunucuya karşı.</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class TalepPanelTests(SunucuFabrikasi sunucu)
{
    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task J81_TalepMasasi_FormdanAcilanTalepListelenir_TalepParametresiAcar()
    {
        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        await PanelBaglami.AdminAsync(ctx, sunucu.Lisansli);
        var baslik = "Tarayıcı bağlanmıyor " + Guid.NewGuid().ToString("N")[..8];
        var cut = ctx.Render<Talepler>();
        // İlk yükleme bitmeden kaydedilirse onun eski listesi kaydın ardından gelen listeyi ezer.
        cut.WaitForAssertion(() => cut.Find("h3.card-title"), Bekleme);
        cut.WaitForAssertion(() =>
        {
            cut.FindAll("button").Single(b => b.TextContent == "+ Yeni talep").Click();
            cut.Find("input[placeholder='Yazıcı kağıt sıkıştırıyor']");
        }, Bekleme);
        cut.Find("input[placeholder='Yazıcı kağıt sıkıştırıyor']").Change(baslik);
        cut.FindAll("label").Single(l => l.TextContent == "Cep telefonu *").NextElementSibling!.Change("0533 444 55 66");
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent == "Kaydet").Click());
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tr"), tr => tr.TextContent.Contains(baslik) && tr.TextContent.Contains("Yeni")), Bekleme);

        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var talep = (await admin.GetFromJsonAsync<List<JsonElement>>("api/Talep?count=50"))!.Single(t => t.GetProperty("title").GetString() == baslik);
        await using var ctx2 = PanelBaglami.Olustur(sunucu.Lisansli);
        await PanelBaglami.AdminAsync(ctx2, sunucu.Lisansli);
        ctx2.Services.GetRequiredService<NavigationManager>().NavigateTo("/talepler?talep=" + talep.GetProperty("id").GetInt32());
        var acik = ctx2.Render<Talepler>();
        acik.WaitForAssertion(() => Assert.Contains(acik.FindAll("h3"), h => h.TextContent == "Talep " + talep.GetProperty("no").GetString()), Bekleme);
    }

    [Fact]
    public async Task J85_J86_J87_NobetBilgiBankasiIstatistik_SunucununVerisiniGosterir()
    {
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var (_, ad, _) = await KullaniciTests.KullaniciAcAsync(sunucu.Lisansli, "tickets.view");
        (await admin.PostAsJsonAsync("api/Nobet", new { username = ad, startAt = DateTimeOffset.Now.AddMinutes(-1), endAt = DateTimeOffset.Now.AddHours(1) })).EnsureSuccessStatusCode();
        var kelime = "kelime" + Guid.NewGuid().ToString("N")[..6];
        var id = (await (await admin.PostAsJsonAsync("api/Talep", new { title = "Disk doldu", requesterPhone = "05551112233" }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        (await admin.PutAsJsonAsync($"api/Talep/{id}", new { status = "Çözüldü", resolution = "Geçici dosyalar silindi " + kelime })).EnsureSuccessStatusCode();

        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        await PanelBaglami.AdminAsync(ctx, sunucu.Lisansli);
        var nobet = ctx.Render<Nobet>();
        nobet.WaitForAssertion(() => Assert.Contains(nobet.FindAll("b"), b => b.TextContent.StartsWith("Kullanıcı " + ad[3..])), Bekleme);

        var bilgi = ctx.Render<BilgiBankasi>();
        bilgi.WaitForAssertion(() => bilgi.Find("input.liste-arama").Input(kelime), Bekleme);
        await bilgi.Find("input.liste-arama").KeyDownAsync(new Microsoft.AspNetCore.Components.Web.KeyboardEventArgs { Key = "Enter" });
        bilgi.WaitForAssertion(() => Assert.Contains("Geçici dosyalar silindi " + kelime, bilgi.Markup), Bekleme);

        var sayilar = await admin.GetFromJsonAsync<JsonElement>("api/Talep/istatistik?gun=30");
        var istatistik = ctx.Render<TalepIstatistik>();
        istatistik.WaitForAssertion(() =>
        {
            var kutu = istatistik.FindAll(".card").Single(k => k.TextContent.Contains("Dönemde kapanan"));
            Assert.Contains(sayilar.GetProperty("donemdeKapanan").GetInt32().ToString(), kutu.TextContent);
            Assert.NotEqual("0", sayilar.GetProperty("donemdeKapanan").GetInt32().ToString());
        }, Bekleme);
    }
}
