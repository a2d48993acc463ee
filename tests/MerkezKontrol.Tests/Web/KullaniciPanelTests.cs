using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Bunit;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Web.Components.Layout;
using MerkezKontrol.Web.Components.Pages;
using MerkezKontrol.Web.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests.Web;

/// <summary>Kullanıcılar ve giriş sayfaları (/profil, /users, /ad-users, menü) süreç içi sunucuya karşı.</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class KullaniciPanelTests(SunucuFabrikasi sunucu)
{
    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task J100_J101_Profil_DarKullaniciParolaFormunuGorur_IkiAdimAcilirAcikYazar()
    {
        var (_, ad, parola) = await KullaniciTests.KullaniciAcAsync(sunucu.Lisansli, "agents.view");
        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        await PanelBaglami.AdminAsync(ctx, sunucu.Lisansli, ad, parola);
        var cut = ctx.Render<Profil>();
        // users.view yetkisi olmayan yerel kullanıcı parola formunu görür.
        cut.WaitForAssertion(() => Assert.Contains("Parolayı değiştir", cut.Markup), Bekleme);
        cut.WaitForAssertion(() => Assert.Contains("kapalı", cut.Markup), Bekleme);

        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Contains("İki adımlı doğrulamayı aç")).Click());
        cut.WaitForAssertion(() => Assert.Contains("Uygulamadaki 6 haneli kod", cut.Markup), Bekleme);
        var anahtar = cut.FindAll("details div").Last().TextContent.Trim();
        cut.Find("input[name='dogrulama-kodu']").Change(KullaniciTests.Totp(anahtar));
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent == "Etkinleştir").Click());
        cut.WaitForAssertion(() => cut.FindAll("button").Single(b => b.TextContent == "Kaydettim").Click(), Bekleme);
        cut.WaitForAssertion(() => Assert.Contains(">Açık</div>", cut.Markup), Bekleme);
    }

    [Fact]
    public async Task J102_Kullanicilar_RollerleYeniKullanici_AyniAdSunucununMetniniGosterir()
    {
        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        await PanelBaglami.AdminAsync(ctx, sunucu.Lisansli);
        var cut = ctx.Render<UserManagement>();
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("td"), td => td.TextContent.Contains("admin")), Bekleme);
        var ad = "panel" + Guid.NewGuid().ToString("N")[..8];
        const string parola = "Sari-Gunes-77x";

        async Task FormuDoldurAsync()
        {
            await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Yerel Kullanıcı Ekle")).Click());
            cut.Find("input[placeholder='ornek: ahmet.yilmaz']").Change(ad);
            cut.Find("input[placeholder='Ahmet Yılmaz']").Change("Panel Kullanıcısı");
            cut.Find("input[placeholder='••••••']").Change(parola);
            cut.WaitForAssertion(() => cut.FindAll("div").Last(d => d.TextContent.Trim() == "Izleyici").Click(), Bekleme);
            await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent == "Kaydet").Click());
        }
        await FormuDoldurAsync();
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("td"), td => td.TextContent.Contains(ad)), Bekleme);
        using (var c = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli, ad, parola))
        {
            var ben = await c.GetFromJsonAsync<JsonElement>("api/Auth/me");
            Assert.Contains("Izleyici", ben.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
            Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync("api/AgentTag", new { name = "x" })).StatusCode);
        }
        await FormuDoldurAsync();
        cut.WaitForAssertion(() => Assert.Contains("Bu kullanici adi zaten kayitli.", cut.Markup), Bekleme);
    }

    [Fact]
    public async Task J104_J105_AdGrubuRolAdiyla_OnbellekSatirlariListelenir()
    {
        var ek = Guid.NewGuid().ToString("N")[..6];
        using (var kapsam = sunucu.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            var rol = db.AppRoles.Single(r => r.Name == "Tesis Sorumlusu");
            db.AdGrupRolleri.Add(new AdGrupRolEntity { GroupName = "Grup-" + ek, RoleId = rol.Id, IsActive = true, CreatedBy = "test" });
            db.AdUserCache.Add(new AdUserCacheEntity { Username = "onb" + ek, DisplayName = "Önbellek " + ek, IsEnabled = false, LastSyncedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        await using var ctx = PanelBaglami.Olustur(sunucu);
        await PanelBaglami.AdminAsync(ctx, sunucu);
        var kullanicilar = ctx.Render<UserManagement>();
        kullanicilar.WaitForAssertion(() =>
            Assert.Contains(kullanicilar.FindAll("tr"), tr => tr.TextContent.Contains("Grup-" + ek) && tr.TextContent.Contains("Tesis Sorumlusu")), Bekleme);

        var ad = ctx.Render<AdUserManagement>();
        ad.Find("input.liste-arama").Input("onb" + ek);
        await ad.InvokeAsync(() => ad.FindAll("button").Single(b => b.TextContent == "Ara").Click());
        ad.WaitForAssertion(() =>
        {
            var satir = Assert.Single(ad.FindAll("tr"), tr => tr.TextContent.Contains("onb" + ek));
            Assert.Contains("Önbellek " + ek, satir.TextContent);
            Assert.Contains("Pasif", satir.TextContent);
            Assert.Contains("Aktif Et", satir.TextContent);
        }, Bekleme);
    }

    [Fact]
    public async Task J107_MenuTemaDugmesi_TercihiHesabaYazar()
    {
        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        await PanelBaglami.AdminAsync(ctx, sunucu.Lisansli);
        // Tarayıcı betiği mkTercihOku'nun döndürdüğü tercih (sınıf TercihServisi'nin içinde gizli).
        var tur = typeof(TercihServisi).GetNestedType("Tercih", BindingFlags.NonPublic)!;
        var kur = typeof(BunitJSInteropSetupExtensions).GetMethods().Single(m => m.Name == "Setup"
            && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(BunitJSInterop), typeof(string), typeof(object[]) })).MakeGenericMethod(tur);
        var isleyici = kur.Invoke(null, new object[] { ctx.JSInterop, "mkTercihOku", Array.Empty<object>() })!;
        isleyici.GetType().GetMethod("SetResult")!.Invoke(isleyici, new[] { JsonSerializer.Deserialize("{\"yaziBoyutu\":\"buyuk\",\"tema\":\"light\"}", tur) });

        var cut = ctx.Render<NavMenu>();
        await cut.InvokeAsync(() => cut.Find("button[title='Açık/koyu tema']").ClickAsync(new()));
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "mkTemaDegistir");
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var kayit = (await admin.GetFromJsonAsync<JsonElement>("api/Tercih")).GetProperty("tercihler").GetString();
        Assert.Contains("\"tema\":\"light\"", kayit);
    }
}
