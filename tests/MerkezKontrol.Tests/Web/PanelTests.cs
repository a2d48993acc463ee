using System.Reflection;
using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Web.Components;
using MerkezKontrol.Web.Components.Layout;
using MerkezKontrol.Web.Components.Pages;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests.Web;

[Collection(SunucuKoleksiyonu.Ad)]
public class PanelTests(SunucuFabrikasi sunucu)
{
    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task J99_GirisSayfasi_CereziSaklarVeDashboardaIner()
    {
        await using var ctx = PanelBaglami.Olustur(sunucu);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("/login");
        var cut = ctx.Render<Login>();

        cut.Find("#giris-kullanici").Input("admin");
        cut.Find("#giris-parola").Input(AuthSeedService.IlkParola);
        await cut.InvokeAsync(() => cut.Find("button.giris-dugme").Click());

        cut.WaitForAssertion(() => Assert.Equal("http://localhost/", nav.Uri), Bekleme);
        var kayit = ctx.JSInterop.Invocations["localStorage.setItem"].Single(i => (string?)i.Arguments[0] == "auth_cookie");
        var cerez = (string)kayit.Arguments[1]!;
        Assert.True(ctx.Services.GetRequiredService<AuthStateService>().IsAuthenticated);

        // Saklanan çerez sunucuda oturum olarak geçerli.
        using var istemci = sunucu.CreateClient();
        istemci.DefaultRequestHeaders.Add("Cookie", cerez);
        var ben = await istemci.GetFromJsonAsync<JsonElement>("api/Auth/me");
        Assert.Equal("admin", ben.GetProperty("username").GetString());
    }

    [Fact]
    public async Task J02_Dashboard_SunucununAjanlariniListelerVeAramayaGoreSuzer()
    {
        var ek = Guid.NewGuid().ToString("N")[..6];
        using (var kapsam = sunucu.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.Agents.Add(new AgentEntity { AgentId = "j02a-" + ek, MachineName = "Züleyha-" + ek, IpAddress = "10.0.0.5" });
            db.Agents.Add(new AgentEntity { AgentId = "j02b-" + ek, MachineName = "MUHASEBE-" + ek, IpAddress = "10.0.0.6" });
            await db.SaveChangesAsync();
        }
        await using var ctx = PanelBaglami.Olustur(sunucu);
        await PanelBaglami.AdminAsync(ctx, sunucu);

        var cut = ctx.Render<Home>();
        cut.WaitForAssertion(() =>
        {
            var adlar = cut.FindAll(".agent-card .agent-name").Select(e => e.TextContent).ToList();
            Assert.Contains(adlar, a => a.Contains("Züleyha-" + ek));
            Assert.Contains(adlar, a => a.Contains("MUHASEBE-" + ek));
        }, Bekleme);

        await cut.InvokeAsync(() => cut.Find("input.liste-arama").Input("zuleyha-" + ek));
        cut.WaitForAssertion(() =>
        {
            var kart = Assert.Single(cut.FindAll(".agent-card"));
            Assert.Contains("Züleyha-" + ek, kart.TextContent);
        }, Bekleme);
    }

    [Fact]
    public async Task J116_KritikIzlemeDugmesi_SunucudakiDurumuGosterir()
    {
        var id = "j116-" + Guid.NewGuid().ToString("N")[..6];
        using (var kapsam = sunucu.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.Agents.Add(new AgentEntity { AgentId = id, MachineName = "SUNUCU-" + id, KritikIzleme = true });
            await db.SaveChangesAsync();
        }
        await using var ctx = PanelBaglami.Olustur(sunucu);
        await PanelBaglami.AdminAsync(ctx, sunucu);
        var cut = ctx.Render<KritikIzlemeDugmesi>(p => p.Add(d => d.AgentId, id));
        cut.WaitForAssertion(() => Assert.Equal("★ Kritik izleme açık", cut.Find("button").TextContent), Bekleme);
    }

    [Fact]
    public async Task J139_Kilavuz_AcilirVeAramaBolumBulur()
    {
        await using var ctx = PanelBaglami.Olustur(sunucu);
        await PanelBaglami.AdminAsync(ctx, sunucu);
        var cut = ctx.Render<Kilavuz>();
        Assert.Contains("Menüyü kullanmak", cut.Markup);
        Assert.Contains("Misafir", cut.Markup);

        cut.Find("input.liste-arama").Input("Ctrl+B");
        Assert.Contains("Menüyü kullanmak", cut.Markup);
        Assert.DoesNotContain("Misafir bağlantısı oluştur", cut.Markup);
    }

    [Fact]
    public async Task Kabuk_GirisYoksaGirisSayfasina_LisansYoksaKayitEkrani()
    {
        await using var ctx = PanelBaglami.Olustur(sunucu);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        RenderFragment govde = b => b.AddContent(0, "SAYFA-ICERIGI");
        ctx.Render<MainLayout>(p => p.Add(l => l.Body, govde));
        Assert.Equal("http://localhost/login", nav.Uri);

        await using var ctx2 = PanelBaglami.Olustur(sunucu);
        var auth = await PanelBaglami.AdminAsync(ctx2, sunucu);
        var cut = ctx2.Render<MainLayout>(p => p.Add(l => l.Body, govde));
        // İlk parolanın süresi dolmuş: önce parola ekranı, değişince kayıt ekranı.
        cut.WaitForAssertion(() => Assert.Contains("Parolanızın süresi doldu", cut.Markup), Bekleme);
        await cut.InvokeAsync(auth.ParolaDegisti);
        cut.WaitForAssertion(() => cut.Find(".urun-kayit"), Bekleme);
        Assert.DoesNotContain("SAYFA-ICERIGI", cut.Markup);
    }

    [Fact]
    public async Task Oturum_KayitliCerezleGeriYuklenir_GecersizCerezReddedilir()
    {
        await using var ctx = PanelBaglami.Olustur(sunucu);
        var auth = ctx.Services.GetRequiredService<AuthStateService>();
        Assert.False(auth.HasPermission("agents.view"));

        await PanelBaglami.AdminAsync(ctx, sunucu);
        Assert.Equal("admin", auth.CurrentUser!.Username);
        // Admin'in yetki listesi "*": her yetki verilir.
        Assert.True(auth.HasPermission("agents.view"));
        Assert.True(auth.HasPermission("productlicense.manage"));

        await using var ctx2 = PanelBaglami.Olustur(sunucu);
        var auth2 = ctx2.Services.GetRequiredService<AuthStateService>();
        auth2.SetCookie(".AspNetCore.Cookies=gecersiz");
        Assert.False(await auth2.TryRestoreSessionAsync());
        Assert.True(auth2.OturumReddedildi);
        Assert.False(auth2.HasPermission("agents.view"));
    }

    [Fact]
    public async Task Bildirim_KuyruktakiMesajlarSirayla_BosOlanAtlanir()
    {
        await using var ctx = PanelBaglami.Olustur(sunucu);
        var servis = ctx.Services.GetRequiredService<BildirimService>();
        servis.Hata("önce");
        ctx.Render<Bildirim>();
        servis.Basari("sonra");
        servis.Bilgi("");
        servis.Uyari("en son");

        var cagrilar = ctx.JSInterop.Invocations.Where(i => i.Identifier.StartsWith("mkMesaj."))
            .Select(i => i.Identifier + ":" + i.Arguments[0]).ToList();
        Assert.Equal(new[] { "mkMesaj.hata:önce", "mkMesaj.basari:sonra", "mkMesaj.uyari:en son" }, cagrilar);
        Assert.Null(servis.Mesaj);
    }
}

[Collection(SunucuKoleksiyonu.Ad)]
public class PanelRotaTests(SunucuFabrikasi sunucu)
{
    private static readonly Dictionary<string, Type> Sayfalar = typeof(UrunAdi).Assembly.GetTypes()
        .SelectMany(t => t.GetCustomAttributes<RouteAttribute>().Select(r => (r.Template, Tur: t)))
        .Where(x => !x.Template.Contains('{') && x.Template is not ("/login" or "/Error"))
        .ToDictionary(x => x.Template, x => x.Tur);

    public static IEnumerable<object[]> Rotalar() => Sayfalar.Keys.Select(r => new object[] { r });

    /// <summary>Lisans denetiminin arkasında (sayfa doğrudan): her menü rotası hatasız açılır.</summary>
    [Theory]
    [MemberData(nameof(Rotalar))]
    public async Task MenuRotasi_HatasizAcilir(string rota)
    {
        await using var ctx = PanelBaglami.Olustur(sunucu);
        await PanelBaglami.AdminAsync(ctx, sunucu);
        ctx.Render(b => { b.OpenComponent(0, Sayfalar[rota]); b.CloseComponent(); });
        await Task.Delay(500);
        var hata = ctx.Renderer.UnhandledException;
        Assert.False(hata.IsCompleted, hata.IsCompleted ? hata.Result.ToString() : "");
    }
}
