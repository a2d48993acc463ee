using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>Politika işleri için ortak kurulum: lisanslı sunucu, tesis, ajan satırı, ajan anahtarıyla istemci, sahte ajan bağlantısı.</summary>
internal static class PolitikaOrtami
{
    public static string Ek() => Guid.NewGuid().ToString("N")[..8];

    public static async Task<JsonElement> Json(this HttpResponseMessage y)
    {
        var govde = await y.Content.ReadAsStringAsync();
        Assert.True(y.IsSuccessStatusCode, $"{(int)y.StatusCode}: {govde}");
        return govde.Length == 0 ? default : JsonDocument.Parse(govde).RootElement;
    }

    public static async Task<int> TesisAsync(HttpClient http, string ek) =>
        (await (await http.PostAsJsonAsync("api/Facility", new { code = "T" + ek, name = "Tesis " + ek, isActive = true, note = "" })).Json()).GetProperty("id").GetInt32();

    public static async Task<string> AjanAsync(WebApplicationFactory<Program> f, int? tesis, string ip = "10.9.9.9", Action<AgentEntity>? ayar = null)
    {
        var a = new AgentEntity { AgentId = "pol-" + Ek(), MachineName = "PC-" + Ek(), IpAddress = ip, FacilityId = tesis, FacilitySource = tesis is null ? "" : "elle" };
        ayar?.Invoke(a);
        using var k = f.Services.CreateScope();
        var db = k.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        db.Agents.Add(a);
        await db.SaveChangesAsync();
        return a.AgentId;
    }

    public static async Task<T> VtAsync<T>(WebApplicationFactory<Program> f, Func<MerkezKontrolDbContext, Task<T>> is_)
    {
        using var k = f.Services.CreateScope();
        return await is_(k.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>());
    }

    public static async Task<string> AnahtarAsync(WebApplicationFactory<Program> f) =>
        await VtAsync(f, db => AuthSeedService.GetAgentSecretAsync(db));

    public static async Task<HttpClient> AjanIstemcisiAsync(WebApplicationFactory<Program> f)
    {
        var http = f.CreateClient();
        http.DefaultRequestHeaders.Add("X-Agent-Secret", await AnahtarAsync(f));
        return http;
    }

    /// <summary>Ajan anahtarıyla hub'a bağlanıp heartbeat gönderen sahte ajan.</summary>
    public static async Task<HubConnection> SahteAjanAsync(WebApplicationFactory<Program> f, AgentHeartbeat kalp, Action<HubConnection>? dinle = null)
    {
        var hub = await Web.MakineDetayPanelTests.HubAsync(f, ajanAnahtari: await AnahtarAsync(f));
        dinle?.Invoke(hub);
        await hub.InvokeAsync("AgentHeartbeat", kalp);
        return hub;
    }

    /// <summary>Testin eklediği ajan satırları (pol-*) silinir: kayıtsız sunucunun terminal sınırı başka testlerde dolmasın.</summary>
    public static Task TemizleAsync(WebApplicationFactory<Program> f) => VtAsync(f, db => db.Agents.Where(a => a.AgentId.StartsWith("pol-")).ExecuteDeleteAsync());

    public static async Task<T> BekleAsync<T>(Func<Task<T>> oku, Func<T, bool> tamam, int saniye = 60)
    {
        var son = DateTime.UtcNow.AddSeconds(saniye);
        while (true)
        {
            var d = await oku();
            if (tamam(d) || DateTime.UtcNow > son) return d;
            await Task.Delay(500);
        }
    }
}

[Collection(SunucuKoleksiyonu.Ad)]
public class PolitikaTests(SunucuFabrikasi sunucu) : IAsyncLifetime
{
    private WebApplicationFactory<Program> L => sunucu.Lisansli;
    public Task InitializeAsync() => Task.CompletedTask;
    public Task DisposeAsync() => PolitikaOrtami.TemizleAsync(L);
    private Task<HttpClient> Admin() => SunucuFabrikasi.GirisYapmisIstemciAsync(L);

    private async Task<JsonElement> UsbPolitika(string agentId, string? uygulanan = null) =>
        await (await (await PolitikaOrtami.AjanIstemcisiAsync(L)).GetAsync($"api/UsbPolitika/agent-policy?agentId={agentId}&applied={Uri.EscapeDataString(uygulanan ?? "")}")).Json();

    [Fact]
    public async Task J60_UsbTesisKurali_AjanaGiderDurumUygulandiOlur()
    {
        var http = await Admin();
        var tesis = await PolitikaOrtami.TesisAsync(http, PolitikaOrtami.Ek());
        var ajan = await PolitikaOrtami.AjanAsync(L, tesis);
        var id = (await (await http.PostAsJsonAsync("api/UsbPolitika", new { facilityId = tesis, mod = "engelli", cdDahil = true })).Json()).GetProperty("id").GetInt32();

        var p = await UsbPolitika(ajan);
        Assert.Equal("engelli", p.GetProperty("mod").GetString());
        Assert.Equal("tesis", p.GetProperty("kaynak").GetString());
        await UsbPolitika(ajan, p.GetProperty("surum").GetString());

        var durum = await (await http.GetAsync($"api/UsbPolitika/{id}/durum")).Json();
        Assert.Equal(1, durum.GetProperty("ozet").GetProperty("uygulandi").GetInt32());
        var kural = (await (await http.GetAsync("api/UsbPolitika")).Json()).EnumerateArray().Single(k => k.GetProperty("id").GetInt32() == id);
        Assert.Equal("tesis", kural.GetProperty("tur").GetString());
        Assert.StartsWith("Tesis ", kural.GetProperty("tesisAdi").GetString());
        Assert.Equal("Engelli", kural.GetProperty("modAdi").GetString(), ignoreCase: true);
    }

    [Fact]
    public async Task J61_GeciciIzin_SerbestBirakirSuresiDolunccaKuralGeriGelir()
    {
        var http = await Admin();
        var tesis = await PolitikaOrtami.TesisAsync(http, PolitikaOrtami.Ek());
        var ajan = await PolitikaOrtami.AjanAsync(L, tesis);
        await (await http.PostAsJsonAsync("api/UsbPolitika", new { facilityId = tesis, mod = "saltokunur" })).Json();

        var izin = await (await http.PostAsJsonAsync("api/UsbPolitika/gecici-izin", new { agentId = ajan, dakika = 1, reason = "sunum" })).Json();
        var bitis = izin.GetProperty("expiresAt").GetDateTimeOffset();
        Assert.InRange(bitis - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(4.5), TimeSpan.FromMinutes(5.1)); // 5 dakikaya çekilir
        var p = await UsbPolitika(ajan);
        Assert.Equal("serbest", p.GetProperty("mod").GetString());
        Assert.Equal("geçici izin", p.GetProperty("kaynak").GetString());
        var liste = await (await http.GetAsync("api/UsbPolitika/gecici-izinler")).Json();
        Assert.Contains(liste.EnumerateArray(), i => i.GetProperty("agentId").GetString() == ajan && i.GetProperty("reason").GetString() == "sunum");

        // Süre doldu: kayıt geçmişe çekilir, anlık görüntü yeniden okunur.
        await PolitikaOrtami.VtAsync(L, db => db.UsbGeciciIzinler.Where(i => i.AgentId == ajan)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.ExpiresAt, DateTimeOffset.UtcNow.AddSeconds(-1))));
        L.Services.GetRequiredService<UsbPolitikaServisi>().Invalidate();
        Assert.Equal("saltokunur", (await UsbPolitika(ajan)).GetProperty("mod").GetString());
        var uzun = await (await http.PostAsJsonAsync("api/UsbPolitika/gecici-izin", new { agentId = ajan, dakika = 1000 })).Json();
        Assert.InRange(uzun.GetProperty("expiresAt").GetDateTimeOffset() - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(479), TimeSpan.FromMinutes(480.1));
    }

    [Fact]
    public async Task UsbOnceligi_IzinMakineTesisMerkez()
    {
        var http = await Admin();
        var tesis = await PolitikaOrtami.TesisAsync(http, PolitikaOrtami.Ek());
        var tesisli = await PolitikaOrtami.AjanAsync(L, tesis);
        var makineli = await PolitikaOrtami.AjanAsync(L, tesis);
        var tesissiz = await PolitikaOrtami.AjanAsync(L, null);
        await (await http.PostAsJsonAsync("api/UsbPolitika", new { facilityId = 0, mod = "saltokunur" })).Json();
        await (await http.PostAsJsonAsync("api/UsbPolitika", new { facilityId = tesis, mod = "engelli" })).Json();
        await (await http.PostAsJsonAsync("api/UsbPolitika", new { agentId = makineli, facilityId = tesis, mod = "serbest" })).Json();
        try
        {
            Assert.Equal("merkez", (await UsbPolitika(tesissiz)).GetProperty("kaynak").GetString());
            Assert.Equal("tesis", (await UsbPolitika(tesisli)).GetProperty("kaynak").GetString());
            Assert.Equal("makine", (await UsbPolitika(makineli)).GetProperty("kaynak").GetString());
            // Makine kuralı tesisiyle değil 0 ile saklanır; aynı hedefe ikinci kayıt günceller.
            await (await http.PostAsJsonAsync("api/UsbPolitika", new { agentId = makineli, mod = "engelli" })).Json();
            Assert.Equal(1, await PolitikaOrtami.VtAsync(L, db => db.UsbPolitikalari.CountAsync(k => k.AgentId == makineli && k.FacilityId == 0)));
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/UsbPolitika", new { facilityId = tesis, mod = "kapali" })).StatusCode);
        }
        finally
        {
            await PolitikaOrtami.VtAsync(L, db => db.UsbPolitikalari.Where(k => k.FacilityId == 0 && k.AgentId == "").ExecuteDeleteAsync());
            L.Services.GetRequiredService<UsbPolitikaServisi>().Invalidate();
        }
    }

    [Fact]
    public async Task J62_UsbCihazBildirimi_KayitOzetVeExcel()
    {
        var http = await Admin();
        var kalp = new AgentHeartbeat { AgentId = "pol-j62-" + PolitikaOrtami.Ek(), MachineName = "J62PC", OsVersion = "test" };
        await using (var hub = await PolitikaOrtami.SahteAjanAsync(L, kalp))
            await hub.InvokeAsync("ReportUsbDevices", kalp.AgentId, kalp.MachineName, "ayse", new List<UsbDeviceInfo>
            {
                new() { DeviceId = "USB\\VID_1&PID_2\\SN1", DeviceName = "Kingston DataTraveler", DeviceType = "DiskDrive" },
                new() { DeviceId = "USB\\VID_3&PID_4\\SN2", DeviceName = "Galaxy Phone", DeviceType = "" },
            }, "Connected");

        var loglar = await (await http.GetAsync($"api/UsbDevice/logs?agentId={kalp.AgentId}")).Json();
        Assert.Equal(2, loglar.GetProperty("total").GetInt32());
        Assert.Equal("ayse", loglar.GetProperty("items")[0].GetProperty("activeUser").GetString());
        var ozet = (await (await http.GetAsync("api/UsbDevice/summary")).Json()).EnumerateArray().Single(s => s.GetProperty("agentId").GetString() == kalp.AgentId);
        Assert.Equal(2, ozet.GetProperty("uniqueDevices").GetInt32());
        var xlsx = await http.GetAsync("api/Export/usb-logs");
        Assert.Equal(HttpStatusCode.OK, xlsx.StatusCode);
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString((await xlsx.Content.ReadAsByteArrayAsync())[..2]));

        // Önizleme: sınıfı olan ve adından sınıflanan kayıtlar, ajanın engel bildirimindeki gibi.
        var on = await (await http.GetAsync("api/UsbPolitika/onizleme?gun=30")).Json();
        Assert.True(on.GetProperty("sinifsizKayit").GetInt32() >= 1);
        var gruplar = on.GetProperty("gruplar").EnumerateArray().ToList();
        Assert.Contains(gruplar, g => g.GetProperty("etkilenir").GetBoolean() && g.GetProperty("ornekler").EnumerateArray().Any(o => o.GetString() == "Kingston DataTraveler"));
        Assert.Contains(gruplar, g => g.GetProperty("kategori").GetString()!.StartsWith("Telefon") && g.GetProperty("ornekler").EnumerateArray().Any(o => o.GetString() == "Galaxy Phone"));
    }

    [Fact]
    public async Task J63_WebFiltre_KuralAjanaGiderDurumSatiriGorunur()
    {
        var http = await Admin();
        var ajan = await PolitikaOrtami.AjanAsync(L, null);
        var kural = new { name = "Örnek", action = "block", isEnabled = true, patterns = "*.example.com", applyToAll = true };
        var id = (await (await http.PostAsJsonAsync("api/WebFilter/rules", kural)).Json()).GetProperty("id").GetInt32();
        try
        {
            var ajanHttp = await PolitikaOrtami.AjanIstemcisiAsync(L);
            var p = await (await ajanHttp.GetAsync($"api/WebFilter/agent-policy?agentId={ajan}")).Json();
            Assert.Contains(p.GetProperty("block").EnumerateArray(), b => b.GetString() == "*.example.com");
            await (await ajanHttp.GetAsync($"api/WebFilter/agent-policy?agentId={ajan}&applied={Uri.EscapeDataString(p.GetProperty("version").GetString()!)}&dns=active&browser=active")).Json();

            var durum = (await (await http.GetAsync("api/WebFilter/status")).Json()).EnumerateArray().Single(s => s.GetProperty("agentId").GetString() == ajan);
            Assert.True(durum.GetProperty("upToDate").GetBoolean());
            Assert.True(durum.GetProperty("blockCount").GetInt32() >= 1);
            var liste = (await (await http.GetAsync("api/WebFilter/rules")).Json()).EnumerateArray().Single(r => r.GetProperty("id").GetInt32() == id);
            Assert.True(liste.GetProperty("affectedAgents").GetInt32() >= 1);
            var dogrula = (await (await http.PostAsJsonAsync("api/WebFilter/validate", new { patterns = "*.example.com\nhttp://a.com/yol" })).Json()).EnumerateArray().ToList();
            Assert.True(dogrula[0].GetProperty("dns").GetBoolean());
            Assert.False(dogrula[1].GetProperty("dns").GetBoolean());
            Assert.True(dogrula[1].GetProperty("browser").GetBoolean());

            // Apply'ın hataları: hedef yok, geçersiz eylem, geçersiz desen.
            foreach (var kotu in new object[]
                     {
                         new { name = "x", action = "block", patterns = "a.com", applyToAll = false },
                         new { name = "x", action = "sil", patterns = "a.com", applyToAll = true },
                         new { name = "x", action = "block", patterns = "ht!tp://", applyToAll = true },
                     })
                Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/WebFilter/rules", kotu)).StatusCode);

            // Tesise kapsamlı yönetici, bütün tesislere uygulanan kuralı kendi tesisine çekemez; tesis dışı durumu görmez.
            var ek = PolitikaOrtami.Ek();
            var tesis = await PolitikaOrtami.TesisAsync(http, ek);
            await PolitikaOrtami.VtAsync(L, async db =>
            {
                var admin = await db.AppUsers.AsNoTracking().FirstAsync(u => u.Username == "admin");
                var u = new AppUserEntity { Username = "wf" + ek, PasswordHash = admin.PasswordHash, IsAdUser = false, ParolaDegisme = DateTime.UtcNow };
                u.UserRoles.Add(new AppUserRoleEntity { Role = new AppRoleEntity { Name = "wf-" + ek, RolePermissions =
                    [new AppRolePermissionEntity { Permission = "webfilter.view" }, new AppRolePermissionEntity { Permission = "webfilter.manage" }] } });
                db.AppUsers.Add(u);
                await db.SaveChangesAsync();
                db.UserFacilities.Add(new UserFacilityEntity { UserId = u.Id, FacilityId = tesis });
                return await db.SaveChangesAsync();
            });
            var kapsamli = await SunucuFabrikasi.GirisYapmisIstemciAsync(L, "wf" + ek);
            var cekme = await kapsamli.PutAsJsonAsync($"api/WebFilter/rules/{id}", new { name = "Örnek", action = "block", isEnabled = true, patterns = "*.example.com", applyToAll = true, facilityId = tesis });
            Assert.Equal(HttpStatusCode.Forbidden, cekme.StatusCode);
            Assert.DoesNotContain(ajan, await kapsamli.GetStringAsync("api/WebFilter/status"));
        }
        finally { await http.DeleteAsync($"api/WebFilter/rules/{id}"); }
    }

    [Fact]
    public async Task J64_UygulamaEngeli_AjanaGiderOlayListelenir()
    {
        var http = await Admin();
        var ajan = await PolitikaOrtami.AjanAsync(L, null);
        var id = (await (await http.PostAsJsonAsync("api/UygulamaEngel", new { ad = "Not defteri", programlar = "notepad.exe", hedefMakineler = new[] { ajan }, mesaj = "Yasak" })).Json()).GetProperty("id").GetInt32();
        var ajanHttp = await PolitikaOrtami.AjanIstemcisiAsync(L);
        var p = await (await ajanHttp.GetAsync($"api/UygulamaEngel/agent-policy?agentId={ajan}")).Json();
        Assert.Contains(p.GetProperty("programlar").EnumerateArray(), x => x.GetString() == "notepad.exe");

        await (await ajanHttp.GetAsync($"api/UygulamaEngel/agent-policy?agentId={ajan}&applied={Uri.EscapeDataString(p.GetProperty("surum").GetString()!)}")).Content.ReadAsStringAsync();
        var durum = await (await http.GetAsync($"api/UygulamaEngel/{id}/durum")).Json();
        Assert.Equal(1, durum.GetProperty("toplam").GetInt32());
        Assert.True(durum.GetProperty("ozet").EnumerateObject().Any());

        var olay = new { agentId = ajan, olaylar = new[] { new { program = "notepad.exe", kullanici = "ali", yontem = "engellendi", zaman = DateTimeOffset.UtcNow.AddDays(1) } } };
        Assert.Equal(HttpStatusCode.OK, (await ajanHttp.PostAsJsonAsync("api/UygulamaEngel/agent-olay", olay)).StatusCode);
        var olaylar = await (await http.GetAsync("api/UygulamaEngel/olaylar")).Json();
        var kayit = olaylar.GetProperty("kayitlar").EnumerateArray().First(o => o.GetProperty("agentId").GetString() == ajan);
        Assert.Equal("notepad.exe", kayit.GetProperty("program").GetString());
        Assert.True(kayit.GetProperty("createdAt").GetDateTimeOffset() <= DateTimeOffset.UtcNow.AddMinutes(1)); // gelecek zaman şimdiye çekilir

        // Korunan sistem programı kurala yazılamaz; grup adı sayfanın gönderdiği adla kaydedilir.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/UygulamaEngel", new { ad = "x", programlar = "explorer.exe", tumu = true })).StatusCode);
        var grup = (await (await http.PostAsJsonAsync("api/UygulamaEngel/gruplar", new { ad = "Grup " + ajan, aciklama = "" })).Json()).GetProperty("id").GetInt32();
        await (await http.PutAsJsonAsync($"api/UygulamaEngel/gruplar/{grup}/uyeler", new[] { ajan })).Json();
        var g = (await (await http.GetAsync("api/UygulamaEngel/gruplar")).Json()).EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == grup);
        Assert.Equal(1, g.GetProperty("uye").GetInt32());
        Assert.StartsWith("PC-", g.GetProperty("uyeler")[0].GetProperty("ad").GetString());
    }

    [Fact]
    public async Task J65_MasaustuSablonu_AjanNedenBildirirDurumdaGorunur()
    {
        var http = await Admin();
        var tesis = await PolitikaOrtami.TesisAsync(http, PolitikaOrtami.Ek());
        var ajan = await PolitikaOrtami.AjanAsync(L, tesis);
        var sablon = new
        {
            ad = "Bilgi " + ajan, facilityId = tesis, etkin = true, duvarKagidiAcik = true, kilitEkraniAcik = false, arkaPlanRengi = "#0f172a",
            alanlar = new[] { "bilgisayar", "ip" }, ekMetin = "", yaziRengi = "#ffffff", yaziBoyutu = 16, konum = "sag-ust", kutuSaydamligi = 45,
            yenilemeDakika = 30, tumMonitorler = false, sigdirma = "bilinmeyen"
        };
        var yanit = await http.PostAsJsonAsync("api/Masaustu", sablon);
        var id = (await yanit.Json()).GetProperty("id").GetInt32();
        Assert.Equal("doldur", await PolitikaOrtami.VtAsync(L, db => db.MasaustuSablonlari.Where(s => s.Id == id).Select(s => s.Sigdirma).SingleAsync()));

        var ajanHttp = await PolitikaOrtami.AjanIstemcisiAsync(L);
        var p = await (await ajanHttp.GetAsync($"api/Masaustu/agent-policy?agentId={ajan}")).Json();
        Assert.Equal(id, p.GetProperty("sablonId").GetInt32());
        await (await ajanHttp.GetAsync($"api/Masaustu/agent-policy?agentId={ajan}&uygulanan=&hata=" + Uri.EscapeDataString("Duvar kağıdı ayarlanamadı"))).Json();
        var durum = (await (await http.GetAsync($"api/Masaustu/{id}/durum")).Json()).EnumerateArray().Single(d => d.GetProperty("agentId").GetString() == ajan);
        Assert.Equal("Duvar kağıdı ayarlanamadı", durum.GetProperty("hata").GetString());

        var liste = await (await http.GetAsync("api/Masaustu")).Json();
        Assert.True(liste.GetProperty("sinirsiz").GetBoolean());
        var s = liste.GetProperty("sablonlar").EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == id);
        Assert.StartsWith("Tesis ", s.GetProperty("tesisAdi").GetString());
        Assert.True(s.GetProperty("duzenlenebilir").GetBoolean());
        Assert.Equal(1, s.GetProperty("bildiren").GetInt32());

        // Arka plan görseli içeriğine bakılarak kabul edilir.
        var sahte = new MultipartFormDataContent { { new ByteArrayContent("bir metin"u8.ToArray()), "dosya", "resim.png" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync($"api/Masaustu/{id}/arka-plan", sahte)).StatusCode);
    }

    [Fact]
    public async Task J66_YaziciProfili_ElleVeYildizaAyarReddi()
    {
        var http = await Admin();
        var profil = new { ad = "Etiket " + PolitikaOrtami.Ek(), surucu = "ZDesigner GK420t", devMode = "", kaynakMakine = "", kaynakYazici = "", aciklama = "", alanlar = new { yon = 2, duplex = 2 } };
        var y = await http.PostAsJsonAsync("api/YaziciProfil", profil);
        var id = (await y.Json()).GetProperty("id").GetInt32();
        var satir = (await (await http.GetAsync("api/YaziciProfil")).Json()).EnumerateArray().Single(p => p.GetProperty("id").GetInt32() == id);
        Assert.True(satir.GetProperty("elle").GetBoolean());
        Assert.Equal(0, satir.GetProperty("boyut").GetInt32());
        Assert.False(string.IsNullOrEmpty(satir.GetProperty("ozet").GetString()));

        var yildiz = await http.PostAsJsonAsync("api/YaziciProfil", new { ad = "Hepsi", surucu = "*", devMode = Convert.ToBase64String(new byte[220]), kaynakMakine = "A", kaynakYazici = "B", aciklama = "" });
        Assert.Equal(HttpStatusCode.BadRequest, yildiz.StatusCode);
    }

    [Fact]
    public async Task J67_ZamanlanmisGorev_HerHedefIcinKayit()
    {
        var http = await Admin();
        var tesis = await PolitikaOrtami.TesisAsync(http, PolitikaOrtami.Ek());
        var kalp = new AgentHeartbeat { AgentId = "pol-j67-" + PolitikaOrtami.Ek(), MachineName = "J67PC", OsVersion = "test" };
        await PolitikaOrtami.AjanAsync(L, tesis, ayar: a => a.AgentId = kalp.AgentId);
        var cevrimdisi = await PolitikaOrtami.AjanAsync(L, tesis);
        await using var hub = await PolitikaOrtami.SahteAjanAsync(L, kalp, h => h.On<string, string, string>("RemoteCommand", (tur, komut, geri) =>
            _ = h.InvokeAsync("RemoteCommandResult", kalp.AgentId, geri, tur == "execute" ? komut.ToUpperInvariant() + "-CIKTI" : "?")));

        var gorev = await (await http.PostAsJsonAsync("api/ScheduledTask", new { name = "Ad", command = "hostname", targetAgents = $"tesis:{tesis}", scheduleType = "once", scheduledAt = DateTime.UtcNow.AddSeconds(-1) })).Json();
        var id = gorev.GetProperty("id").GetInt32();
        var loglar = await PolitikaOrtami.BekleAsync(async () => (await (await http.GetAsync($"api/ScheduledTask/{id}/logs")).Json()).EnumerateArray().ToList(), l => l.Count >= 2, 90);
        Assert.Contains(loglar, l => l.GetProperty("agentId").GetString() == kalp.AgentId && l.GetProperty("output").GetString() == "HOSTNAME-CIKTI" && l.GetProperty("status").GetString() == "OK");
        Assert.Contains(loglar, l => l.GetProperty("agentId").GetString() == cevrimdisi && l.GetProperty("status").GetString() == "Offline");
        Assert.False(await PolitikaOrtami.VtAsync(L, db => db.ScheduledTasks.Where(t => t.Id == id).Select(t => t.IsEnabled).SingleAsync()));
        var gunluk = await (await http.PostAsJsonAsync("api/ScheduledTask", new { name = "Gunluk", command = "hostname", targetAgents = kalp.AgentId, scheduleType = "daily" })).Json();
        Assert.InRange(gunluk.GetProperty("nextRunAt").GetDateTime(), DateTime.UtcNow.AddHours(23), DateTime.UtcNow.AddHours(25));
        await http.DeleteAsync($"api/ScheduledTask/{gunluk.GetProperty("id").GetInt32()}");
    }

    [Fact]
    public async Task J68_HemenKapat_UyariKomutuGiderKayitYazilir()
    {
        var http = await Admin();
        var komutlar = new List<string>();
        var kalp = new AgentHeartbeat { AgentId = "pol-j68-" + PolitikaOrtami.Ek(), MachineName = "J68PC", OsVersion = "Windows 11 Pro", ActiveUser = "ali" };
        var haric = new AgentHeartbeat { AgentId = "pol-j68h-" + PolitikaOrtami.Ek(), MachineName = "J68SRV", OsVersion = "Windows Server 2022", ActiveUser = "" };
        await using var hub = await PolitikaOrtami.SahteAjanAsync(L, kalp, h => h.On<string>("SystemCommand", k => { lock (komutlar) komutlar.Add(k); }));
        await using var sunucuHub = await PolitikaOrtami.SahteAjanAsync(L, haric);
        await (await http.PostAsJsonAsync("api/AutoShutdown/config", new { enabled = false, time = "20:00", weekdaysOnly = true, warningMinutes = 4, postponeMinutes = 10, maxPostpones = 2, excludeServers = true })).Json();

        var sonuc = await (await http.PostAsJsonAsync("api/AutoShutdown/shutdown-now", new { agentIds = new[] { kalp.AgentId } })).Json();
        Assert.Equal(1, sonuc.GetProperty("sent").GetInt32());
        await PolitikaOrtami.BekleAsync(() => Task.FromResult(komutlar.Count), n => n > 0, 10);
        Assert.Equal("autoshutdown:4:10:2", Assert.Single(komutlar));
        var loglar = await (await http.GetAsync("api/AutoShutdown/logs")).Content.ReadAsStringAsync();
        Assert.Contains(kalp.AgentId, loglar);
        Assert.Contains("ShutdownSent", loglar);

        // Rapor: sunucu işletim sistemi ayar gereği hariç; elle "include" onu geri alır.
        var rapor = (await (await http.GetAsync("api/AutoShutdown/report")).Json()).EnumerateArray().Single(r => r.GetProperty("agentId").GetString() == haric.AgentId);
        Assert.Equal("Sunucu", rapor.GetProperty("excludeReason").GetString());
        await (await http.PostAsJsonAsync("api/AutoShutdown/set-mode", new { agentIds = new[] { haric.AgentId }, mode = "include" })).Json();
        rapor = (await (await http.GetAsync("api/AutoShutdown/report")).Json()).EnumerateArray().Single(r => r.GetProperty("agentId").GetString() == haric.AgentId);
        Assert.False(rapor.GetProperty("isExcluded").GetBoolean());
    }

    [Fact]
    public async Task OtomatikKapatma_OzellikAnahtariVeZamanPenceresi()
    {
        var http = await Admin();
        var kalp = new AgentHeartbeat { AgentId = "pol-oto-" + PolitikaOrtami.Ek(), MachineName = "OTOPC", OsVersion = "Windows 11 Pro", ActiveUser = "ali" };
        await using var hub = await PolitikaOrtami.SahteAjanAsync(L, kalp);
        var servis = L.Services.GetRequiredService<AutoShutdownService>();
        var denetle = typeof(AutoShutdownService).GetMethod("CheckScheduleAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        async Task<int> Tur(bool ozellik, int dakikaOnce)
        {
            await (await http.PostAsJsonAsync("api/Settings", new Dictionary<string, string> { ["AutoShutdownEnabled"] = ozellik ? "true" : "false" })).Json();
            await (await http.PostAsJsonAsync("api/AutoShutdown/config", new { enabled = true, time = DateTime.Now.AddMinutes(-dakikaOnce).ToString("HH:mm"), weekdaysOnly = false, warningMinutes = 5, postponeMinutes = 15, maxPostpones = 3, excludeServers = true })).Json();
            await (Task)denetle.Invoke(servis, [])!;
            return await PolitikaOrtami.VtAsync(L, db => db.AutoShutdownLogs.CountAsync(l => l.AgentId == kalp.AgentId && l.Trigger == "scheduled"));
        }
        try
        {
            Assert.Equal(0, await Tur(false, 1));   // özellik kapalı
            Assert.Equal(0, await Tur(true, 40));   // 30 dakikalık pencere geçti
            Assert.Equal(1, await Tur(true, 1));
            Assert.Equal(1, await Tur(true, 1));    // günde bir kez
        }
        finally { await (await http.PostAsJsonAsync("api/AutoShutdown/config", new { enabled = false, time = "20:00" })).Json(); }
    }

    [Fact]
    public async Task J69_GrupIlkesiAyari_AjanAnahtariylaOkunur()
    {
        var http = await Admin();
        var ajanHttp = await PolitikaOrtami.AjanIstemcisiAsync(L);
        await (await http.PostAsJsonAsync("api/Settings", new Dictionary<string, string> { ["GpupdateEnabled"] = "true", ["GpupdateIntervalHours"] = "1" })).Json();
        var a = await (await ajanHttp.GetAsync("api/Bakim/gpupdate-ayari")).Json();
        Assert.True(a.GetProperty("enabled").GetBoolean());
        Assert.Equal(1, a.GetProperty("intervalHours").GetInt32());
        await (await http.PostAsJsonAsync("api/Settings", new Dictionary<string, string> { ["GpupdateIntervalHours"] = "500" })).Json();
        Assert.Equal(168, (await (await ajanHttp.GetAsync("api/Bakim/gpupdate-ayari")).Json()).GetProperty("intervalHours").GetInt32());
        Assert.Equal(HttpStatusCode.Unauthorized, (await L.CreateClient().GetAsync("api/Bakim/gpupdate-ayari")).StatusCode);
    }
}
