using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>Uzak bağlantı işleri (J32–J36, J39–J41) hub üzerinden: sahte ajan bağlantısı, panel bağlantısı, lisanslı sunucu.</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class UzakTests(SunucuFabrikasi sunucu) : IAsyncLifetime
{
    private static readonly TimeSpan Sure = TimeSpan.FromSeconds(20);
    private WebApplicationFactory<Program> F => sunucu.Lisansli;
    private readonly List<HubConnection> _baglantilar = new();
    private readonly string _ek = Guid.NewGuid().ToString("N")[..8];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var b in _baglantilar) await b.DisposeAsync();
        await AjanlariSilAsync(F, _ek);
    }

    /// <summary>Testin sahte ajanları silinir: lisanssız sunucunun DEMO terminal sınırını doldurmasınlar.</summary>
    internal static async Task AjanlariSilAsync(WebApplicationFactory<Program> f, string ek)
    {
        await Task.Delay(300);
        await using var db = f.Services.GetRequiredService<IDbContextFactory<MerkezKontrolDbContext>>().CreateDbContext();
        await db.Agents.Where(a => a.AgentId.EndsWith("-" + ek)).ExecuteDeleteAsync();
    }

    private MerkezKontrolDbContext Db() => F.Services.GetRequiredService<IDbContextFactory<MerkezKontrolDbContext>>().CreateDbContext();

    private async Task<HubConnection> HubAsync(string? anahtar = null, string? cerez = null)
    {
        var h = await Web.MakineDetayPanelTests.HubAsync(F, cerez, anahtar);
        _baglantilar.Add(h);
        return h;
    }

    private async Task<string> AdminCereziAsync()
    {
        using var istemci = await SunucuFabrikasi.GirisYapmisIstemciAsync(F);
        return istemci.DefaultRequestHeaders.GetValues("Cookie").Single();
    }

    /// <summary>Veritabanında kayıtlı, heartbeat göndermiş sahte ajan.</summary>
    private async Task<(HubConnection Hub, string Id)> AjanAsync(string ad, int? tesis = null, string kullanici = "", List<UserSessionInfo>? oturumlar = null)
    {
        var id = $"{ad}-{_ek}";
        await using (var db = Db())
        {
            db.Agents.Add(new AgentEntity { AgentId = id, MachineName = id.ToUpperInvariant(), FacilityId = tesis });
            await db.SaveChangesAsync();
        }
        var hub = await HubAsync(anahtar: await PolitikaOrtami.AnahtarAsync(F));
        await hub.InvokeAsync("AgentHeartbeat", new AgentHeartbeat
        {
            AgentId = id, MachineName = id.ToUpperInvariant(), OsVersion = "test", ActiveUser = kullanici, Sessions = oturumlar ?? new()
        });
        return (hub, id);
    }

    private static async Task<T> Gelir<T>(TaskCompletionSource<T> tcs)
    {
        if (await Task.WhenAny(tcs.Task, Task.Delay(Sure)) != tcs.Task) throw new TimeoutException("Hub mesajı gelmedi");
        return await tcs.Task;
    }

    private static JsonElement Veri(JsonElement e) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("data", out var d) ? d : e;

    private Task AyarAsync(string anahtar, string deger) => Web.AyarlarPanelTests.AyarAsync(F.Services, (anahtar, deger));

    [Fact]
    public async Task J32_KvkkGrubundakiBilgisayar_OnaysizBaslatilamaz_RedSonrasiAkisYok()
    {
        var (ajan, id) = await AjanAsync("j32");
        await using (var db = Db())
        {
            var g = new DeviceGroupEntity { Name = "KVKK-" + _ek, RequiresConsent = true };
            db.DeviceGroups.Add(g);
            await db.SaveChangesAsync();
            db.DeviceGroupMembers.Add(new DeviceGroupMemberEntity { GroupId = g.Id, DeviceIdentifier = id });
            await db.SaveChangesAsync();
        }
        var yayin = 0;
        ajan.On<string, int>("StartScreenShare", (_, _) => Interlocked.Increment(ref yayin));
        ajan.On<string, string>("RequestUserConsent", (kim, istek) => _ = ajan.InvokeAsync("UserConsentResponse", id, false, istek));
        var panel = await HubAsync(cerez: await AdminCereziAsync());
        var cevap = new TaskCompletionSource<bool>();
        panel.On<string, bool>("UserConsentResponse", (_, onay) => cevap.TrySetResult(onay));

        await panel.InvokeAsync("RequestUserConsent", id, "Yönetici");
        Assert.False(await Gelir(cevap));
        var hata = await Assert.ThrowsAsync<HubException>(() => panel.InvokeAsync("StartRemoteControl", id, 50));
        Assert.Contains("KVKK", hata.Message);
        Assert.Equal(0, yayin);
    }

    [Fact]
    public async Task J33_OnayIsteyenGrubaEklenenBilgisayar_CheckConsentOnayGerekirDer()
    {
        var (_, id) = await AjanAsync("j33");
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(F);
        var grup = Veri(await (await panel.PostAsJsonAsync("api/DeviceGroup", new { name = "Laboratuvar-" + _ek, requiresConsent = true }))
            .Content.ReadFromJsonAsync<JsonElement>());
        var grupId = grup.GetProperty("id").GetInt32();
        (await panel.PostAsJsonAsync($"api/DeviceGroup/{grupId}/members", new { deviceIdentifier = id })).EnsureSuccessStatusCode();

        var durum = Veri(await panel.GetFromJsonAsync<JsonElement>("api/DeviceGroup/check-consent/" + id));
        Assert.True(durum.GetProperty("needsConsent").GetBoolean());
        Assert.False(durum.GetProperty("hasConsent").GetBoolean());
        Assert.Contains("Laboratuvar-" + _ek, durum.GetProperty("groups").EnumerateArray().Select(g => g.GetString()));
    }

    [Fact]
    public async Task J34_SaltIzlemeMisafir_GirdiGonderemez_SuresiDolunca_BaglantisiKapanirVeGunlugeYazilir()
    {
        var (ajan, id) = await AjanAsync("j34");
        var girdi = 0;
        ajan.On<string, string>("RemoteInput", (_, _) => Interlocked.Increment(ref girdi));
        var (misafir, kayit) = await MisafirAsync(id, "ekran");
        var kesildi = new TaskCompletionSource<string>();
        misafir.On<string, string>("BaglantiKesildi", (_, m) => kesildi.TrySetResult(m));

        await misafir.InvokeAsync("StartRemoteControl", id, 50);
        var hata = await Assert.ThrowsAsync<HubException>(() => misafir.InvokeAsync("SendInputToAgent", id, "d 1 1 0"));
        Assert.Contains("misafir", hata.Message);
        await Assert.ThrowsAsync<HubException>(() => misafir.InvokeAsync("ChatMessageToAgent", id, "merhaba"));
        Assert.Equal(0, girdi);

        // Süre dolar: süre denetimi turu oturumu kapatır, görüntüleyiciyi düşürür ve günlüğe yazar.
        var no = kayit.GetProperty("id").GetInt32();
        await using (var db = Db())
            await db.MisafirBaglantilari.Where(m => m.Id == no).ExecuteUpdateAsync(s => s.SetProperty(m => m.Bitis, DateTime.Now.AddMinutes(-1)));
        var servis = F.Services.GetServices<IHostedService>().OfType<MisafirSuresiServisi>().Single();
        await (Task)typeof(MisafirSuresiServisi).GetMethod("TurAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(servis, [CancellationToken.None])!;

        Assert.Contains("süresi doldu", await Gelir(kesildi));
        Assert.DoesNotContain(F.Services.GetRequiredService<AgentSessionManager>().TumIzleyiciler(), v => v.AgentId == id);
        await using (var db = Db())
            Assert.True(await db.IslemLoglari.AnyAsync(l => l.Action == "misafir.kapat" && l.TargetAgentId == id));
    }

    /// <summary>Panelden oluşturulan misafir bağlantısıyla giriş yapmış misafirin hub bağlantısı.</summary>
    private async Task<(HubConnection Hub, JsonElement Kayit)> MisafirAsync(string id, params string[] izinler)
    {
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(F);
        var kayit = Veri(await (await panel.PostAsJsonAsync("api/Misafir",
            new { agentId = id, misafirAdi = "Teknisyen", izinler, sureDakika = 10, tekKullanim = false }))
            .Content.ReadFromJsonAsync<JsonElement>());
        var giris = await F.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false })
            .PostAsync("api/Misafir/giris/" + kayit.GetProperty("token").GetString(), null);
        giris.EnsureSuccessStatusCode();
        return (await HubAsync(cerez: string.Join("; ", giris.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]))), kayit);
    }

    [Fact]
    public async Task Misafir_KontrolVePanoIzni_GirdiVePanoyuAcar_DosyaKapaliKalir()
    {
        var (ajan, id) = await AjanAsync("mizin");
        var girdi = new TaskCompletionSource<string>();
        ajan.On<string, string>("RemoteInput", (g, _) => girdi.TrySetResult(g));
        var (misafir, _) = await MisafirAsync(id, "kontrol", "pano");

        await misafir.InvokeAsync("SendInputToAgent", id, "k 65 1");
        Assert.Equal("k 65 1", await Gelir(girdi));
        await misafir.InvokeAsync("SetClipboard", id, "metin");
        var hata = await Assert.ThrowsAsync<HubException>(() => misafir.InvokeAsync("RequestFileList", id, "C:\\"));
        Assert.Contains("misafir", hata.Message);
    }

    [Fact]
    public async Task J35_KesilenBaglanti_BaglantiKesildiAlir_YenidenBaglanamaz()
    {
        var (_, id) = await AjanAsync("j35");
        var panel = await HubAsync(cerez: await AdminCereziAsync());
        var kesildi = new TaskCompletionSource<string>();
        panel.On<string, string>("BaglantiKesildi", (a, m) => kesildi.TrySetResult(m));
        await panel.InvokeAsync("StartRemoteControl", id, 50);

        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(F);
        var liste = Veri(await admin.GetFromJsonAsync<JsonElement>("api/AktifBaglanti"));
        var baglanti = liste.EnumerateArray().Single(b => b.GetProperty("agentId").GetString() == id).GetProperty("baglantiId").GetString();
        (await admin.PostAsJsonAsync("api/AktifBaglanti/kes", new { agentId = id, baglantiId = baglanti, engelDakika = 5, sebep = "test" }))
            .EnsureSuccessStatusCode();

        Assert.Contains("tarafından kesildi", await Gelir(kesildi));
        var hata = await Assert.ThrowsAsync<HubException>(() => panel.InvokeAsync("StartRemoteControl", id, 50));
        Assert.Contains("tarafından kesildi", hata.Message);
    }

    [Fact]
    public async Task J36_KayitAcikTesiste_AkisKareleriKaydedilir_KareJpegOlarakOkunur()
    {
        int tesis;
        await using (var db = Db())
        {
            var t = new FacilityEntity { Code = "K" + _ek, Name = "Kayıt " + _ek, RecordingEnabled = true };
            db.Facilities.Add(t);
            await db.SaveChangesAsync();
            tesis = t.Id;
        }
        await AyarAsync("OturumKaydiAcik", "true");
        await AyarAsync("OturumKaydiSaniye", "1");
        try
        {
            var (ajan, id) = await AjanAsync("j36", tesis);
            using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(F);
            Assert.True(Veri(await admin.GetFromJsonAsync<JsonElement>("api/OturumKaydi/izin/" + id)).GetProperty("saglar").GetBoolean());
            var panel = await HubAsync(cerez: await AdminCereziAsync());
            await panel.InvokeAsync("StartRemoteControl", id, 50);

            // Ajan yalnız Paket gönderir; kayda paketteki tam kare yazılır.
            byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];
            var kayitSatiri = 0;
            for (var i = 0; i < 60 && kayitSatiri == 0; i++)
            {
                await ajan.InvokeAsync("StreamScreen", new ScreenFrame { AgentId = id, Paket = KarePaketi.TamKare(jpeg, 8, 8) }, "");
                await Task.Delay(500);
                await using var db = Db();
                kayitSatiri = await db.OturumKayitlari.Where(k => k.AgentId == id && k.FrameCount > 0).Select(k => k.Id).FirstOrDefaultAsync();
            }
            Assert.NotEqual(0, kayitSatiri);
            var kareler = Veri(await admin.GetFromJsonAsync<JsonElement>($"api/OturumKaydi/{kayitSatiri}/kareler")).GetProperty("kareler");
            var kare = await admin.GetAsync($"api/OturumKaydi/{kayitSatiri}/kare/{kareler[0].GetString()}");
            Assert.Equal("image/jpeg", kare.Content.Headers.ContentType?.MediaType);
            Assert.Equal(jpeg, await kare.Content.ReadAsByteArrayAsync());
            await panel.InvokeAsync("StopRemoteControl", id);
        }
        finally
        {
            await AyarAsync("OturumKaydiAcik", "false");
        }
    }

    [Fact]
    public async Task J39_GonderilenMesaj_AjanOkuyunca_OkunduOlarakGorunur()
    {
        var (ajan, id) = await AjanAsync("j39");
        ajan.On<int, string, string, string>("ShowAdminMessage", (no, _, _, _) => _ = ajan.InvokeAsync("AdminMessageRead", no, id));
        var panel = await HubAsync(cerez: await AdminCereziAsync());
        var okundu = new TaskCompletionSource<int>();
        panel.On<int, string>("MessageReadNotification", (no, a) => { if (a == id) okundu.TrySetResult(no); });

        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(F);
        var gonder = Veri(await (await admin.PostAsJsonAsync("api/Messages/send", new
        {
            title = "Test", body = "Okuyun", priority = "info", sender = "IT", agentIds = new[] { id },
            machineNames = new Dictionary<string, string> { [id] = "J39PC" }
        })).Content.ReadFromJsonAsync<JsonElement>());
        var mesaj = gonder.GetProperty("messageId").GetInt32();
        await panel.InvokeAsync("SendAdminMessage", mesaj, "Test", "Okuyun", "info", new List<string> { id });

        Assert.Equal(mesaj, await Gelir(okundu));
        var alici = Veri(await admin.GetFromJsonAsync<JsonElement>($"api/Messages/{mesaj}")).GetProperty("recipients")[0];
        Assert.Equal("J39PC", alici.GetProperty("machineName").GetString());
        Assert.NotEqual(JsonValueKind.Null, alici.GetProperty("readAt").ValueKind);
    }

    [Fact]
    public async Task J40_SiniriAsanOturum_DigerBilgisayardakiOturumuKapatir()
    {
        var kullanici = "j40k" + _ek;
        await AyarAsync("SessionControlEnabled", "true");
        await using (var db = Db())
        {
            db.SessionRules.Add(new SessionRuleEntity { RuleType = "user", TargetName = kullanici, MaxSessions = 1 });
            await db.SaveChangesAsync();
        }
        try
        {
            var oturum = new List<UserSessionInfo> { new() { SessionId = 3, Username = @"ALAN\" + kullanici, State = "Active" } };
            var (eski, _) = await AjanAsync("j40a", kullanici: @"ALAN\" + kullanici, oturumlar: oturum);
            var komut = new TaskCompletionSource<string>();
            eski.On<string>("SystemCommand", k => komut.TrySetResult(k));
            var (yeni, _) = await AjanAsync("j40b", kullanici: @"ALAN\" + kullanici, oturumlar: oturum);
            Assert.Equal("logoffsid:3", await Gelir(komut));
        }
        finally
        {
            await AyarAsync("SessionControlEnabled", "false");
        }
    }

    [Fact]
    public async Task J41_BitenUzakOturum_RaporListesindeKullaniciVeSureyleGorunur()
    {
        var (_, id) = await AjanAsync("j41");
        var panel = await HubAsync(cerez: await AdminCereziAsync());
        await panel.InvokeAsync("StartRemoteControl", id, 50);
        await panel.InvokeAsync("StopRemoteControl", id);
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(F);
        var satir = Veri(await admin.GetFromJsonAsync<JsonElement>("api/Agents/remote-sessions?count=50"))
            .EnumerateArray().Single(s => s.GetProperty("agentId").GetString() == id);
        Assert.Equal("admin", satir.GetProperty("adminUser").GetString());
        Assert.NotEqual(JsonValueKind.Null, satir.GetProperty("endedAt").ValueKind);
    }

    [Fact]
    public async Task Pano_DosyaSayisiVeBoyutSinirlariAsilamaz()
    {
        var (_, id) = await AjanAsync("pano");
        var panel = await HubAsync(cerez: await AdminCereziAsync());
        var cok = await Assert.ThrowsAsync<HubException>(() => panel.InvokeAsync("SetClipboardFilesBegin", id, 26, 10L));
        Assert.Contains("25", cok.Message);
        await Assert.ThrowsAsync<HubException>(() => panel.InvokeAsync("SetClipboardFilesBegin", id, 1, 101L * 1024 * 1024));
        await Assert.ThrowsAsync<HubException>(() => panel.InvokeAsync("SetClipboardFileChunk", id, "a.txt", new byte[10], true));
        await panel.InvokeAsync("SetClipboardFilesBegin", id, 1, 10L);
        await Assert.ThrowsAsync<HubException>(() => panel.InvokeAsync("SetClipboardFileChunk", id, "a.txt", new byte[128 * 1024 + 1], true));
    }

    [Fact]
    public async Task KesmeEngeli_SuresiBitinceYenidenBaglanilir()
    {
        var (_, id) = await AjanAsync("engel");
        var panel = await HubAsync(cerez: await AdminCereziAsync());
        BaglantiKesmeEngeli.Engelle("admin", id, TimeSpan.FromMilliseconds(300), "Yönetici");
        await Assert.ThrowsAsync<HubException>(() => panel.InvokeAsync("StartRemoteControl", id, 50));
        await Task.Delay(400);
        await panel.InvokeAsync("StartRemoteControl", id, 50);
        await panel.InvokeAsync("StopRemoteControl", id);
    }

    [Fact]
    public async Task OturumKaydi_SaklamaSuresiGecenKayitSilinir()
    {
        await using (var db = Db())
        {
            db.OturumKayitlari.Add(new OturumKaydiEntity
            {
                AgentId = "eski-" + _ek, MachineName = "ESKI", Folder = "eski-" + _ek,
                StartedAt = DateTimeOffset.UtcNow.AddDays(-40), EndedAt = DateTimeOffset.UtcNow.AddDays(-40)
            });
            await db.SaveChangesAsync();
        }
        await F.Services.GetRequiredService<OturumKaydiServisi>().EskileriSilAsync(CancellationToken.None);
        await using (var db = Db())
            Assert.False(await db.OturumKayitlari.AnyAsync(k => k.AgentId == "eski-" + _ek));
    }
}
