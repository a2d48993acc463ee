using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using AngleSharp.Dom;
using Bunit;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Components.Pages;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests.Web;

/// <summary>Makine detay sayfası (/agent/{id} → AgentDetail), süreç içi sunucuya karşı (lisanslı host).</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class MakineDetayPanelTests(SunucuFabrikasi sunucu) : IAsyncLifetime
{
    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(20);
    private WebApplicationFactory<Program> S => sunucu.Lisansli;
    private readonly List<string> _ajanlar = new();

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>Eklenen makineler silinir: lisanssız hostun DEMO terminal sınırı aynı veritabanını sayar.</summary>
    public Task DisposeAsync() => PolitikaOrtami.VtAsync(S, db => db.Agents.Where(a => _ajanlar.Contains(a.AgentId)).ExecuteDeleteAsync());

    private async Task<string> AjanEkle(string onek)
    {
        var id = onek + "-" + Guid.NewGuid().ToString("N")[..6];
        _ajanlar.Add(id);
        using var kapsam = S.Services.CreateScope();
        var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        db.Agents.Add(new AgentEntity { AgentId = id, MachineName = "PC-" + id, IpAddress = "10.0.0.9" });
        await db.SaveChangesAsync();
        return id;
    }

    private async Task<(BunitContext, IRenderedComponent<AgentDetail>)> Ac(string id)
    {
        var ctx = PanelBaglami.Olustur(S);
        await PanelBaglami.AdminAsync(ctx, S);
        var cut = ctx.Render<AgentDetail>(p => p.Add(x => x.AgentId, id));
        cut.WaitForAssertion(() => Assert.Contains("PC-" + id, cut.Markup), Bekleme);
        return (ctx, cut);
    }

    private static IElement Dugme(IRenderedComponent<AgentDetail> cut, string metin) =>
        cut.FindAll("button").Last(b => b.TextContent.Trim() == metin);

    private static string Metin(IRenderedComponent<AgentDetail> cut) => string.Concat(cut.Nodes.Select(n => n.TextContent));

    internal static async Task<HubConnection> HubAsync(WebApplicationFactory<Program> f, string? cerez = null, string? ajanAnahtari = null)
    {
        var h = new HubConnectionBuilder().WithUrl(new Uri(f.Server.BaseAddress, "hubs/meshbridge"), o =>
        {
            o.Transports = HttpTransportType.ServerSentEvents;
            o.HttpMessageHandlerFactory = _ => f.Server.CreateHandler();
            if (cerez is not null) o.Headers["Cookie"] = cerez;
            if (ajanAnahtari is not null) o.Headers["X-Agent-Secret"] = ajanAnahtari;
        }).Build();
        await h.StartAsync();
        return h;
    }

    /// <summary>Hub'a ajan anahtarıyla bağlanan ve heartbeat gönderen test eşi; isteklerine testin verdiği yanıtı döner.</summary>
    private async Task<HubConnection> AjanBaglan(string id)
    {
        _ajanlar.Add(id);
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(S);
        var h = await HubAsync(S, ajanAnahtari: await AjanAnahtari());
        await h.InvokeAsync("AgentHeartbeat", new AgentHeartbeat { AgentId = id, MachineName = "PC-" + id, OsVersion = "test" });
        // Heartbeat kaydı arka planda yazılır: sayfa açılmadan kayıt görünsün.
        await PolitikaOrtami.BekleAsync(() => admin.GetAsync($"api/Agents/{id}/heartbeat"), y => y.IsSuccessStatusCode, 20);
        return h;
    }

    private Task<string> AjanAnahtari() => PolitikaOrtami.AnahtarAsync(S);

    [Fact]
    public async Task J28_HizTesti_AjanAnahtariylaIndirmeVeGonderimYanitlanir()
    {
        using var http = S.CreateClient();
        Assert.False((await http.GetAsync("api/Izleme/hiz-testi?mb=1")).IsSuccessStatusCode);
        http.DefaultRequestHeaders.Add("X-Agent-Secret", await AjanAnahtari());
        Assert.Equal(1024 * 1024, (await http.GetByteArrayAsync("api/Izleme/hiz-testi?mb=1")).Length);
        var gonderim = await http.PostAsync("api/Izleme/hiz-testi", new ByteArrayContent(new byte[5000]));
        Assert.Equal(5000, (await gonderim.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("bayt").GetInt64());
    }

    [Fact]
    public async Task J03_Envanter_GosterilirVeYenileAjandanGelenleTazelenir()
    {
        var id = "j03-" + Guid.NewGuid().ToString("N")[..6];
        await using var ajan = await AjanBaglan(id);
        using (var kapsam = S.Services.CreateScope())
            await kapsam.ServiceProvider.GetRequiredService<IAgentRepository>().UpsertHardwareInventoryAsync(id,
                JsonSerializer.Serialize(new HardwareInventory { AgentId = id, CollectedAt = DateTimeOffset.UtcNow, Processors = { new CpuInfo { Name = "ESKI-CPU" } } }));
        ajan.On("RequestInventory", () => ajan.SendAsync("ReportInventory",
            new HardwareInventory { AgentId = id, CollectedAt = DateTimeOffset.UtcNow, Processors = { new CpuInfo { Name = "YENI-CPU" } } }));

        var (ctx, cut) = await Ac(id);
        await using var _ = ctx;
        cut.WaitForAssertion(() => Assert.Contains("ESKI-CPU", cut.Markup), Bekleme);
        await cut.InvokeAsync(() => Dugme(cut, "Envanteri yenile").Click());
        cut.WaitForAssertion(() => Assert.Contains("YENI-CPU", cut.Markup), Bekleme);
    }

    [Fact]
    public async Task J06_BakimModu_DugmeSunucudaAcarVeYenidenAcilistaKalir()
    {
        var id = await AjanEkle("j06");
        var (ctx, cut) = await Ac(id);
        await using (ctx)
        {
            await cut.InvokeAsync(() => Dugme(cut, "Bakım Modu").Click());
            cut.WaitForAssertion(() => Assert.Contains("Bakımdan Çıkar", cut.Markup), Bekleme);
        }
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(S);
        Assert.True((await admin.GetFromJsonAsync<JsonElement>($"api/Agents/{id}")).GetProperty("isMaintenance").GetBoolean());
        var (ctx2, cut2) = await Ac(id);
        await using var _ = ctx2;
        cut2.WaitForAssertion(() => Assert.Contains("Bakımdan Çıkar", cut2.Markup), Bekleme);
    }

    [Fact]
    public async Task J07_Aciklama_AjaninHatasiGosterilir()
    {
        var id = "j07-" + Guid.NewGuid().ToString("N")[..6];
        await using var ajan = await AjanBaglan(id);
        ajan.On<string, string>("SetComputerDescription", (_, istek) =>
            ajan.SendAsync("ComputerDescriptionResult", id, false, "WMI erişim reddedildi", istek));
        var (ctx, cut) = await Ac(id);
        await using var _ = ctx;
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "Düzenle").Click());
        cut.Find("input.form-input").Change("Muhasebe");
        await cut.InvokeAsync(() => Dugme(cut, "Kaydet").Click());
        cut.WaitForAssertion(() => Assert.Contains("WMI erişim reddedildi", cut.Markup), Bekleme);
    }

    [Fact]
    public async Task J08_Etiket_EklenirVeSunucudaKalir()
    {
        var id = await AjanEkle("j08");
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(S);
        var ad = "Lab-" + id;
        (await admin.PostAsJsonAsync("api/AgentTag", new { name = ad, color = "#ff0000" })).EnsureSuccessStatusCode();
        var etiket = (await admin.GetFromJsonAsync<List<JsonElement>>("api/AgentTag"))!.Single(t => t.GetProperty("name").GetString() == ad);
        var (ctx, cut) = await Ac(id);
        await using var _ = ctx;
        await cut.InvokeAsync(() => Dugme(cut, "Etiket").Click());
        cut.Find("select").Change(etiket.GetProperty("id").GetInt32().ToString());
        await cut.InvokeAsync(() => Dugme(cut, "Ekle").Click());
        cut.WaitForAssertion(() => Assert.Contains(ad, cut.Find(".me-page-title").TextContent), Bekleme);
        Assert.Contains(etiket.GetProperty("id").GetInt32(), (await admin.GetFromJsonAsync<List<int>>($"api/AgentTag/agent/{id}"))!);
    }

    [Fact]
    public async Task J09_Not_EklenirVeGeriOkunur()
    {
        var id = await AjanEkle("j09");
        var (ctx, cut) = await Ac(id);
        await using var _ = ctx;
        cut.WaitForAssertion(() => cut.Find("textarea"), Bekleme); // yazabilirMi sunucudan
        cut.Find("textarea").Change("Fan sesi var " + id);
        await cut.InvokeAsync(() => Dugme(cut, "Not Ekle").Click());
        cut.WaitForAssertion(() => Assert.Contains("Fan sesi var " + id, Metin(cut)), Bekleme);
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(S);
        Assert.Contains("Fan sesi var " + id, await admin.GetStringAsync($"api/MakineNotu/{id}"));
    }

    [Fact]
    public async Task J10_Sil_CevrimdisiKaydiSiler()
    {
        var id = await AjanEkle("j10");
        var (ctx, cut) = await Ac(id);
        await using var _ = ctx;
        await cut.InvokeAsync(() => Dugme(cut, "Sil").Click());
        cut.Find(".modal-body input").Input("PC-" + id);
        await cut.InvokeAsync(() => Dugme(cut, "Sil").Click());
        using var kapsam = S.Services.CreateScope();
        var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        cut.WaitForAssertion(() => Assert.False(db.Agents.AsNoTracking().Any(a => a.AgentId == id)), Bekleme);
    }

    [Fact]
    public async Task J25_HizliBetik_DugmesiHubUzerindenCalisir()
    {
        var id = await AjanEkle("j25");
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(S);
        var ad = "IP-" + id;
        (await admin.PostAsJsonAsync("api/Betik", new { ad, tur = "cmd", icerik = "ipconfig", hizli = true })).EnsureSuccessStatusCode();
        var (ctx, cut) = await Ac(id);
        await using var _ = ctx;
        cut.WaitForAssertion(() => Dugme(cut, "▶ " + ad), Bekleme);
        await cut.InvokeAsync(() => Dugme(cut, "▶ " + ad).Click());
        // Makine çevrimdışı: hub RemoteCommandResult'u isteyene kendisi döner.
        cut.WaitForAssertion(() => Assert.Contains("run: Hata: Makine çevrimdışı.", cut.Markup), Bekleme);
        Assert.Contains("> ipconfig", Metin(cut));
    }

    [Fact]
    public async Task J90_Kunye_TarihlerKaydedilirTemizleSiler()
    {
        var id = await AjanEkle("j90");
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(S);
        async Task<JsonElement> Satir() => (await admin.GetFromJsonAsync<List<JsonElement>>("api/Agents/kunye-map"))!.Single(a => a.GetProperty("agentId").GetString() == id);
        var (ctx, cut) = await Ac(id);
        await using var _ = ctx;
        await cut.InvokeAsync(() => cut.FindAll("a").Single(a => a.TextContent.Contains("(düzenle)")).Click());
        cut.Find("input[title='Alım tarihi']").Change("2025-01-15");
        cut.Find("input[title='Garanti bitişi']").Change("2028-01-15");
        cut.Find("input[placeholder='Tedarikçi']").Change("Tedarikci-" + id);
        await cut.InvokeAsync(() => Dugme(cut, "Kaydet").ClickAsync(new MouseEventArgs()));
        var s = await Satir();
        Assert.Equal("Tedarikci-" + id, s.GetProperty("supplier").GetString());
        Assert.StartsWith("2028-01-15", s.GetProperty("warrantyEnd").GetString());

        await cut.InvokeAsync(() => cut.FindAll("a").Single(a => a.TextContent.Contains("(düzenle)")).Click());
        cut.Find("input[title='Alım tarihi']").Change("");
        cut.Find("input[title='Garanti bitişi']").Change("");
        cut.Find("input[placeholder='Tedarikçi']").Change("");
        await cut.InvokeAsync(() => Dugme(cut, "Kaydet").ClickAsync(new MouseEventArgs()));
        s = await Satir();
        Assert.Equal(JsonValueKind.Null, s.GetProperty("warrantyEnd").ValueKind);
        Assert.Equal("", s.GetProperty("supplier").GetString());
    }

    [Fact]
    public async Task J62_J68_UsbSekmesiVeOtomatikKapatmaModu_SunucununDegerleriniGosterir()
    {
        var id = await AjanEkle("j62");
        using (var kapsam = S.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.UsbDeviceLogs.Add(new UsbDeviceLogEntity { AgentId = id, MachineName = "PC-" + id, DeviceName = "Bellek-" + id, EventType = "Connected" });
            await db.SaveChangesAsync();
        }
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(S);
        (await admin.PutAsJsonAsync("api/Settings/AutoShutdownEnabled", "true")).EnsureSuccessStatusCode();
        try
        {
            var (ctx, cut) = await Ac(id);
            await using var _ = ctx;
            await cut.InvokeAsync(() => Dugme(cut, "Hariç tut").Click());
            cut.WaitForAssertion(() => Assert.Contains("(mod: exclude)", Metin(cut)), Bekleme);
            await cut.InvokeAsync(() => cut.FindAll(".me-tab").Single(t => t.TextContent == "USB").Click());
            cut.WaitForAssertion(() => Assert.Contains("Bellek-" + id, Metin(cut)), Bekleme);
            Assert.Contains("(1 kayıt)", Metin(cut));
        }
        finally { await admin.PutAsJsonAsync("api/Settings/AutoShutdownEnabled", "false"); }
    }

    [Fact]
    public async Task J05_WakeOnLan_SihirliPaketMaciTasir()
    {
        var id = await AjanEkle("j05");
        using (var kapsam = S.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            (await db.Agents.FindAsync(id))!.MacAddress = "02:11:22:33:44:55";
            await db.SaveChangesAsync();
        }
        using var dinleyici = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(S);
        (await admin.PostAsJsonAsync("api/Agents/wake-on-lan", new { macAddress = "02:11:22:33:44:55", ipAddress = "127.0.0.1" })).EnsureSuccessStatusCode();
        var paket = (await dinleyici.ReceiveAsync().WaitAsync(Bekleme)).Buffer;
        Assert.Equal(102, paket.Length);
        Assert.Equal(new byte[] { 0x02, 0x11, 0x22, 0x33, 0x44, 0x55 }, paket.Skip(96).ToArray());
    }

    [Fact]
    public async Task Kurallar_YetkiVeKapsam_MakineKomutlariniSinirlar()
    {
        var ek = Guid.NewGuid().ToString("N")[..6];
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(S);
        var rol = await (await admin.PostAsJsonAsync("api/Users/roles", new { name = "izleyici-" + ek, permissions = new[] { "agents.view" } })).Content.ReadFromJsonAsync<JsonElement>();
        const string parola = "Kestane-Yaprak-71!q";
        var kullanici = await admin.PostAsJsonAsync("api/Users", new { username = "izleyici-" + ek, displayName = "İzleyici", email = "", phone = "", password = parola, roleIds = new[] { rol.GetProperty("id").GetInt32() } });
        Assert.True(kullanici.IsSuccessStatusCode, await kullanici.Content.ReadAsStringAsync());
        // Kullanıcı yalnız T1 tesisine bağlı; ajanlardan biri T1'de, diğeri dışında.
        var icerde = await AjanEkle("kapsam-ic");
        var disarda = await AjanEkle("kapsam-dis");
        using (var kapsam = S.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            var tesis = new FacilityEntity { Code = "T1-" + ek, Name = "T1-" + ek };
            db.Facilities.Add(tesis);
            await db.SaveChangesAsync();
            (await db.Agents.FindAsync(icerde))!.FacilityId = tesis.Id;
            db.UserFacilities.Add(new UserFacilityEntity { UserId = db.AppUsers.Single(u => u.Username == "izleyici-" + ek).Id, FacilityId = tesis.Id });
            await db.SaveChangesAsync();
        }
        using var izleyici = await SunucuFabrikasi.GirisYapmisIstemciAsync(S, "izleyici-" + ek, parola);
        await using var hub = await HubAsync(S, izleyici.DefaultRequestHeaders.GetValues("Cookie").Single());
        var hata = await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync("KillProcess", icerde, 1, "x"));
        Assert.Contains("yetkiniz yok", hata.Message);
        await hub.InvokeAsync("RequestProcessList", icerde); // görüntüleme yetkisi yeter
        hata = await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync("RequestProcessList", disarda));
        Assert.Contains("erişim kapsamınızda değil", hata.Message);
    }
}
