using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Server.Services.Garanti;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace MerkezKontrol.Tests;

[Collection(SunucuKoleksiyonu.Ad)]
public class VarlikTests(SunucuFabrikasi sunucu) : IAsyncLifetime
{
    private WebApplicationFactory<Program> L => sunucu.Lisansli;
    public Task InitializeAsync() => Task.CompletedTask;
    public Task DisposeAsync() => PolitikaOrtami.TemizleAsync(L);
    private Task<HttpClient> Admin() => SunucuFabrikasi.GirisYapmisIstemciAsync(L);
    private static string Ek() => PolitikaOrtami.Ek();

    private static async Task<JsonElement> Zimmet(HttpClient http, int id) => (await (await http.GetAsync($"api/Zimmet/{id}")).Json()).GetProperty("zimmet");

    private async Task<(int Id, string Belirtec)> ZimmetAcAsync(HttpClient http, string ajan, string eposta)
    {
        var z = await (await http.PostAsJsonAsync("api/Zimmet", new { agentId = ajan, kisiAd = "Ayşe Yılmaz", kisiEposta = eposta, panelAdresi = "http://panel.test/" })).Json();
        var id = z.GetProperty("zimmet").GetProperty("id").GetInt32();
        return (id, await PolitikaOrtami.VtAsync(L, db => db.Zimmetler.Where(x => x.Id == id).Select(x => x.OnayBelirteci).SingleAsync()));
    }

    [Fact]
    public async Task J88_Zimmet_BaglantiPostalanirElleOnayIadeIptal()
    {
        await Posta.AyarlaAsync(L.Services);
        var http = await Admin();
        var ajan = await PolitikaOrtami.AjanAsync(L, null);
        var eposta = $"j88-{Ek()}@x.test";
        var z = await (await http.PostAsJsonAsync("api/Zimmet", new { agentId = ajan, kisiAd = "Ali Veli", kisiEposta = eposta, panelAdresi = "http://panel.test/" })).Json();
        Assert.Equal("", z.GetProperty("posta").GetString());
        var id = z.GetProperty("zimmet").GetProperty("id").GetInt32();
        var posta = Assert.Single(await Posta.BekleAsync(eposta));
        var belirtec = await PolitikaOrtami.VtAsync(L, db => db.Zimmetler.Where(x => x.Id == id).Select(x => x.OnayBelirteci).SingleAsync());
        Assert.Contains("http://panel.test/z/" + belirtec, Regex.Replace(posta, "=\r?\n", ""));

        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync($"api/Zimmet/{id}/yeniden-gonder", new { panelAdresi = "http://panel.test/" })).StatusCode);
        Assert.Equal(2, (await Posta.BekleAsync(eposta, _ => Posta.Oku(eposta).Count >= 2)).Count);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/Zimmet", new { agentId = ajan, kisiAd = "Başka Kişi" })).StatusCode);

        await (await http.PostAsJsonAsync($"api/Zimmet/{id}/elle-onay", new { not = "imzalı tutanak" })).Json();
        Assert.Equal("onaylandi", (await Zimmet(http, id)).GetProperty("durum").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await http.DeleteAsync($"api/Zimmet/{id}")).StatusCode);
        await (await http.PostAsJsonAsync($"api/Zimmet/{id}/iade", new { not = "" })).Json();
        Assert.Equal("iade", (await Zimmet(http, id)).GetProperty("durum").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"api/Zimmet/{id}/yeniden-gonder", new { panelAdresi = "http://panel.test/" })).StatusCode);
    }

    [Fact]
    public async Task J89_ZimmetOnayi_AnonimYanitTekSeferlik()
    {
        var http = await Admin();
        var (id, belirtec) = await ZimmetAcAsync(http, await PolitikaOrtami.AjanAsync(L, null), "");
        // Onay sayfası girişsiz ve kayıtsız ürünün kendi sunucusunda da çalışır (Demo filtresi 403 vermez).
        var anonim = sunucu.CreateClient();
        var bilgi = await (await anonim.GetAsync($"api/Zimmet/onay/{belirtec}")).Json();
        Assert.True(bilgi.GetProperty("gecerli").GetBoolean());
        Assert.False((await (await anonim.GetAsync($"api/Zimmet/onay/{belirtec.ToUpperInvariant()}x")).Json()).GetProperty("gecerli").GetBoolean());

        Assert.Equal(HttpStatusCode.BadRequest, (await anonim.PostAsJsonAsync($"api/Zimmet/onay/{belirtec}", new { onay = false, gerekce = "yok" })).StatusCode);
        await (await anonim.PostAsJsonAsync($"api/Zimmet/onay/{belirtec}", new { onay = true })).Json();
        var z = await Zimmet(http, id);
        Assert.Equal("onaylandi", z.GetProperty("durum").GetString());
        Assert.True(z.GetProperty("onayZamani").GetDateTimeOffset() > DateTimeOffset.UtcNow.AddMinutes(-5));
        Assert.Equal(HttpStatusCode.BadRequest, (await anonim.PostAsJsonAsync($"api/Zimmet/onay/{belirtec}", new { onay = true })).StatusCode);
    }

    [Fact]
    public async Task J90_Kunye_TarihlerleKaydedilirTemizleSiler()
    {
        var http = await Admin();
        var ajan = await PolitikaOrtami.AjanAsync(L, null);
        await (await http.PutAsJsonAsync($"api/Agents/{ajan}/kunye", new { kunyeNo = "DMB-1", purchaseDate = "2024-01-15", warrantyEnd = "2027-01-15", supplier = " Tedarik AŞ " })).Json();
        JsonElement Satir(JsonElement l) => l.EnumerateArray().Single(a => a.GetProperty("agentId").GetString() == ajan);
        var s = Satir(await (await http.GetAsync("api/Agents/kunye-map")).Json());
        Assert.Equal("DMB-1", s.GetProperty("kunyeNo").GetString());
        Assert.Equal(new DateTime(2027, 1, 15), s.GetProperty("warrantyEnd").GetDateTime());
        Assert.Equal("Tedarik AŞ", s.GetProperty("supplier").GetString());

        await (await http.PutAsJsonAsync($"api/Agents/{ajan}/kunye", new { kunyeNo = "DMB-1", temizle = true })).Json();
        s = Satir(await (await http.GetAsync("api/Agents/kunye-map")).Json());
        Assert.Equal(JsonValueKind.Null, s.GetProperty("warrantyEnd").ValueKind);
        Assert.Equal("", s.GetProperty("supplier").GetString());
    }

    [Fact]
    public async Task J91_BilesenKunyesi_EkleAraSil()
    {
        var http = await Admin();
        var ajan = await PolitikaOrtami.AjanAsync(L, null);
        var no = "M1-" + Ek();
        var istek = new { agentId = ajan, componentType = "Monitor", componentIdentifier = "SERI123", kunyeNo = no };
        await (await http.PostAsJsonAsync("api/ComponentKunye", istek)).Json();
        await (await http.PostAsJsonAsync("api/ComponentKunye", istek with { kunyeNo = " " + no + " " })).Json();
        var bulunan = Assert.Single((await (await http.GetAsync($"api/ComponentKunye/search/{no}")).Json()).EnumerateArray());
        Assert.Equal(ajan, bulunan.GetProperty("agentId").GetString());
        await (await http.DeleteAsync($"api/ComponentKunye/{bulunan.GetProperty("id").GetInt32()}")).Json();
        Assert.Empty((await (await http.GetAsync($"api/ComponentKunye/search/{no}")).Json()).EnumerateArray());
    }

    [Fact]
    public async Task J91_BilesenKunyesi_IlkKurulumdanSonraYenidenAcilistaKalir()
    {
        // Boş veritabanında ilk açılış şemayı kurar; ikinci açılış göçleri (künye sıfırlama dahil) yeniden koşmamalı.
        var vt = new MySqlConnector.MySqlConnectionStringBuilder(sunucu.BaglantiDizesi);
        vt.Database += "_yeniden";
        await using (var b = new MySqlConnector.MySqlConnection(new MySqlConnector.MySqlConnectionStringBuilder(vt.ConnectionString) { Database = "" }.ConnectionString))
        {
            await b.OpenAsync();
            await new MySqlConnector.MySqlCommand($"DROP DATABASE IF EXISTS `{vt.Database}`", b).ExecuteNonQueryAsync();
        }
        WebApplicationFactory<Program> Ac() => sunucu.WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:DefaultConnection", vt.ConnectionString));
        await using (var ilk = Ac())
            await PolitikaOrtami.VtAsync(ilk, db =>
            {
                db.ComponentKunyes.Add(new ComponentKunyeEntity { AgentId = "j91", ComponentType = "Monitor", ComponentIdentifier = "SERI91", KunyeNo = "M-91" });
                return db.SaveChangesAsync();
            });
        await using var ikinci = Ac();
        Assert.Equal("M-91", await PolitikaOrtami.VtAsync(ikinci, db => db.ComponentKunyes.Select(k => k.KunyeNo).SingleAsync()));
    }

    private async Task EnvanterAsync(string ajan, string uretici, string seri) => await PolitikaOrtami.VtAsync(L, async db =>
    {
        var env = new HardwareInventory { AgentId = ajan, Windows = new WindowsInfo { ComputerManufacturer = uretici }, Bios = new BiosInfo { SerialNumber = seri } };
        db.HardwareInventories.Add(new HardwareInventoryEntity { AgentId = ajan, InventoryJson = JsonSerializer.Serialize(env) });
        return await db.SaveChangesAsync();
    });

    [Fact]
    public async Task J92_Garanti_ElleDellSorgusuVeOtomatikTur()
    {
        var http = await Admin();
        var elle = await PolitikaOrtami.AjanAsync(L, null);
        var dell = await PolitikaOrtami.AjanAsync(L, null);
        var bos = await PolitikaOrtami.AjanAsync(L, null);
        await EnvanterAsync(elle, "Dell Inc.", "DLTEST01");
        await EnvanterAsync(dell, "Dell Inc.", "dltest01");
        await EnvanterAsync(bos, "Dell Inc.", "To Be Filled By O.E.M.");
        await (await http.PostAsJsonAsync($"api/Garanti/{elle}/elle", new { bitis = "2027-01-01" })).Json();
        var liste = (await (await http.GetAsync("api/Garanti")).Json()).EnumerateArray().ToList();
        var e = liste.Single(x => x.GetProperty("agentId").GetString() == elle);
        Assert.Equal("elle", e.GetProperty("kaynak").GetString());
        Assert.Equal(new DateTime(2027, 1, 1), e.GetProperty("bitis").GetDateTime());
        var ozet = await (await http.GetAsync("api/Garanti/ozet")).Json();
        Assert.True(ozet.GetProperty("bulundu").GetInt32() >= 1);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"api/Garanti/{elle}/elle", new { bitis = "2027-01-01", baslangic = "2028-01-01" })).StatusCode);

        // Dell stand-in'i (stubs/dell-garanti) ayarlardan gösterilir.
        await (await http.PostAsJsonAsync("api/Settings", new Dictionary<string, string>
        {
            ["GarantiDellClientId"] = "mk-yerel", ["GarantiDellSecret"] = "mk-yerel-gizli",
            ["GarantiDellTokenAdresi"] = "http://127.0.0.1:5098/auth/oauth/v2/token",
            ["GarantiDellApiAdresi"] = "http://127.0.0.1:5098/PROD/sbil/eapi/v5/asset-entitlements",
        })).Json();
        var sonuc = await (await http.PostAsync($"api/Garanti/{dell}/sorgula", null)).Json();
        Assert.True(sonuc.GetProperty("durum").GetString() == "bulundu", sonuc.ToString());
        Assert.Equal(new DateTime(2028, 2, 29), sonuc.GetProperty("bitis").GetDateTime()); // en ileri bitiş
        Assert.Equal(new DateTime(2023, 3, 1), sonuc.GetProperty("baslangic").GetDateTime());
        Assert.Equal("kimlik_yok", (await (await http.PostAsync($"api/Garanti/{bos}/sorgula", null)).Json()).GetProperty("durum").GetString());

        // Otomatik tur elle girilmiş kaydı ezmez.
        var servis = L.Services.GetRequiredService<GarantiSorguServisi>();
        await (Task)typeof(GarantiSorguServisi).GetMethod("TurAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(servis, [CancellationToken.None])!;
        var kayit = await PolitikaOrtami.VtAsync(L, db => db.GarantiKayitlari.AsNoTracking().SingleAsync(k => k.AgentId == elle));
        Assert.Equal("elle", kayit.Kaynak);
        Assert.Equal(new DateTime(2027, 1, 1), kayit.GarantiBitis);
    }

    [Fact]
    public async Task J93_Etiket_QrPngVeTopluSiniri()
    {
        var http = await Admin();
        var ajan = await PolitikaOrtami.AjanAsync(L, null);
        var qr = await http.GetAsync($"api/Etiket/qr/{ajan}");
        Assert.Equal("image/png", qr.Content.Headers.ContentType?.MediaType);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await qr.Content.ReadAsByteArrayAsync())[..4]);
        var toplu = await (await http.PostAsJsonAsync("api/Etiket/toplu", new[] { ajan, "yok-" + Ek() })).Json();
        Assert.StartsWith("data:image/png;base64,", toplu.GetProperty("items")[0].GetProperty("qrBase64").GetString());
        Assert.Equal(1, toplu.GetProperty("izinli").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/Etiket/toplu", Enumerable.Range(0, 201).Select(i => "a" + i))).StatusCode);
    }

    [Fact]
    public async Task J94_Tesis_EkleGuncelleSilKurallari()
    {
        var http = await Admin();
        var ek = Ek();
        var id = (await (await http.PostAsJsonAsync("api/Facility", new { code = "T" + ek, name = "Tesis " + ek, isActive = true, note = "", recordingEnabled = true, tarayiciGecmisi = true, talepAcik = false })).Json()).GetProperty("id").GetInt32();
        var tesis = (await (await http.GetAsync("api/Facility")).Json()).EnumerateArray().Single(t => t.GetProperty("code").GetString() == "T" + ek);
        Assert.Equal((true, true, false), (tesis.GetProperty("recordingEnabled").GetBoolean(), tesis.GetProperty("tarayiciGecmisi").GetBoolean(), tesis.GetProperty("talepAcik").GetBoolean()));
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/Facility", new { code = "T" + ek, name = "İkinci", isActive = true, note = "" })).StatusCode);
        await (await http.PutAsJsonAsync($"api/Facility/{id}", new { code = "T" + ek, name = "Yeni ad", isActive = true, note = "not", email = "t@x.test" })).Json();
        Assert.Contains((await (await http.GetAsync("api/Facility")).Json()).EnumerateArray(), t => t.GetProperty("name").GetString() == "Yeni ad");
        var ajan = await PolitikaOrtami.AjanAsync(L, id);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.DeleteAsync($"api/Facility/{id}")).StatusCode);
        await PolitikaOrtami.VtAsync(L, db => db.Agents.Where(a => a.AgentId == ajan).ExecuteDeleteAsync());
        Assert.Equal(HttpStatusCode.OK, (await http.DeleteAsync($"api/Facility/{id}")).StatusCode);
    }

    [Fact]
    public async Task J95_Kurallar_YenidenUygulaElleTasiKurulumKodu()
    {
        var http = await Admin();
        var t1 = await PolitikaOrtami.TesisAsync(http, Ek());
        var t2 = await PolitikaOrtami.TesisAsync(http, Ek());
        var ag = $"10.{Random.Shared.Next(100, 250)}.{Random.Shared.Next(1, 250)}";
        var ajan = await PolitikaOrtami.AjanAsync(L, null, ag + ".17");
        await (await http.PostAsJsonAsync("api/Facility/rules", new { facilityId = t1, ruleType = 0, value = ag + ".0/24", priority = 10 })).Json();
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/Facility/rules", new { facilityId = t1, ruleType = 0, value = "10.0.0.0/33", priority = 10 })).StatusCode);
        int? Tesis() => PolitikaOrtami.VtAsync(L, db => db.Agents.Where(a => a.AgentId == ajan).Select(a => a.FacilityId).SingleAsync()).Result;

        Assert.True((await (await http.PostAsJsonAsync("api/Facility/reapply-rules", new { })).Json()).GetProperty("changed").GetInt32() >= 1);
        Assert.Equal(t1, Tesis());

        var atanmamis = await PolitikaOrtami.AjanAsync(L, null, "192.0.2.1");
        Assert.Contains((await (await http.GetAsync("api/Facility/unassigned")).Json()).EnumerateArray(),
            a => a.GetProperty("agentId").GetString() == atanmamis && a.GetProperty("neden").GetString()!.Contains("tesis kodu verilmemiş"));

        await (await http.PostAsJsonAsync("api/Facility/assign", new { agentIds = new[] { ajan }, facilityId = t2 })).Json();
        Assert.Equal(t2, Tesis());
        Assert.Equal("elle", await PolitikaOrtami.VtAsync(L, db => db.Agents.Where(a => a.AgentId == ajan).Select(a => a.FacilitySource).SingleAsync()));
        await (await http.PostAsJsonAsync("api/Facility/reapply-rules", new { })).Json();
        Assert.Equal(t2, Tesis());
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/Facility/assign", new { agentIds = new[] { ajan }, facilityId = 0 })).StatusCode);

        // Kurulum kodu kuralın önünde: aynı aralıkta, T2'nin koduyla gelen ajan T2'ye yerleşir.
        var kod = (await (await http.GetAsync("api/Facility")).Json()).EnumerateArray().Single(t => t.GetProperty("id").GetInt32() == t2).GetProperty("code").GetString()!;
        var kalp = new AgentHeartbeat { AgentId = "pol-j95-" + Ek(), MachineName = "J95PC", OsVersion = "test", IpAddress = ag + ".40", TesisKodu = kod };
        await using (await PolitikaOrtami.SahteAjanAsync(L, kalp))
        {
            var yeni = await PolitikaOrtami.BekleAsync(() => PolitikaOrtami.VtAsync(L, db => db.Agents.AsNoTracking().FirstOrDefaultAsync(a => a.AgentId == kalp.AgentId)), a => a?.FacilityId != null, 20);
            Assert.Equal((t2, "kurulum"), (yeni!.FacilityId, yeni.FacilitySource));
        }
    }

    [Theory]
    [InlineData(FacilityRuleType.IpRange, "10.1.2.0/23", "10.1.3.9", "", "", true)]
    [InlineData(FacilityRuleType.IpRange, "10.1.2.0/24", "10.1.3.9", "", "", false)]
    [InlineData(FacilityRuleType.MachineName, "ACIL-*-PC", "", "acil-12-pc", "", true)]
    [InlineData(FacilityRuleType.MachineName, "ACIL-*", "", "POL-ACIL-1", "", false)]
    [InlineData(FacilityRuleType.AdPath, "OU=Acil", "", "", "CN=X,OU=Acil,DC=h,DC=local", true)]
    [InlineData(FacilityRuleType.Domain, "h.local", "", "", "H.LOCAL ", true)]
    [InlineData(FacilityRuleType.Domain, "h.local", "", "", "x.h.local", false)]
    public void TesisKurali_Eslesir(FacilityRuleType tur, string deger, string ip, string ad, string alan, bool beklenen) =>
        Assert.Equal(beklenen, TesisAtamaServisi.KuralTutuyorMu(new FacilityRuleEntity { RuleType = tur, Value = deger }, ip, ad, alan));

    [Theory]
    [InlineData("10.0.0.0/24", "10.0.0.128/25", true)]
    [InlineData("10.0.0.0/24", "10.0.1.0/24", false)]
    [InlineData("10.0.0.0/8", "10.200.0.0/16", true)]
    public void TesisAraliklari_Cakisir(string a, string b, bool beklenen) => Assert.Equal(beklenen, TesisAtamaServisi.AraliklarCakisiyorMu(a, b));

    [Fact]
    public async Task J96_TesisOzeti_Sayilar()
    {
        var http = await Admin();
        var t = await PolitikaOrtami.TesisAsync(http, Ek());
        await PolitikaOrtami.AjanAsync(L, t, ayar: a => { a.AgentVersion = "0.0.1"; a.LastSeen = DateTimeOffset.UtcNow.AddDays(-20); });
        await PolitikaOrtami.AjanAsync(L, null, ayar: a => a.AgentVersion = "1.0.0");
        await PolitikaOrtami.AjanAsync(L, t, ayar: a => { a.AgentVersion = ""; a.DiskTotalBytes = 100; a.DiskFreeBytes = 5; });
        var ozet = await (await http.GetAsync("api/Facility/summary")).Json();
        Assert.NotEqual("0.0.1", ozet.GetProperty("enYeniAjanSurumu").GetString());
        var s = ozet.GetProperty("tesisler").EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == t);
        Assert.Equal(2, s.GetProperty("toplam").GetInt32());
        Assert.Equal(1, s.GetProperty("uzunCevrimdisi").GetInt32());
        Assert.Equal(1, s.GetProperty("eskiAjan").GetInt32());
        Assert.Equal(1, s.GetProperty("diskKritik").GetInt32());
    }

    [Fact]
    public async Task J97_HaftalikTesisRaporu_GundeBirKez()
    {
        await Posta.AyarlaAsync(L.Services);
        var http = await Admin();
        var eposta = $"j97-{Ek()}@x.test";
        var t = await PolitikaOrtami.TesisAsync(http, Ek());
        var kod = (await (await http.GetAsync("api/Facility")).Json()).EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == t).GetProperty("code").GetString();
        await (await http.PutAsJsonAsync($"api/Facility/{t}", new { code = kod, name = "Rapor Tesisi", isActive = true, note = "", email = eposta })).Json();
        var simdi = DateTime.UtcNow.AddHours(3);
        await (await http.PostAsJsonAsync("api/Settings", new Dictionary<string, string>
        {
            ["TesisRaporuAcik"] = "true", ["TesisRaporuGun"] = (simdi.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)simdi.DayOfWeek).ToString(),
            ["TesisRaporuSaat"] = "0", ["TesisRaporuSonGonderim"] = "",
        })).Json();

        var servis = L.Services.GetServices<IHostedService>().OfType<TesisRaporServisi>().Single();
        var denetle = typeof(TesisRaporServisi).GetMethod("DenetleAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        await (Task)denetle.Invoke(servis, [CancellationToken.None])!;
        var postalar = await Posta.BekleAsync(eposta);
        Assert.Contains("Rapor Tesisi", Assert.Single(postalar));
        Assert.True(await PolitikaOrtami.VtAsync(L, db => db.EmailLogs.AnyAsync(l => l.Recipient.Contains(eposta))));

        await (Task)denetle.Invoke(servis, [CancellationToken.None])!;
        await Task.Delay(1500);
        Assert.Single(Posta.Oku(eposta));
    }

    [Fact]
    public async Task J98_Kapsam_OperatorYalnizKendiTesisiniGorur()
    {
        var http = await Admin();
        var t1 = await PolitikaOrtami.TesisAsync(http, Ek());
        var t2 = await PolitikaOrtami.TesisAsync(http, Ek());
        var benim = await PolitikaOrtami.AjanAsync(L, t1);
        var baska = await PolitikaOrtami.AjanAsync(L, t2);
        var ad = "op" + Ek();
        var rol = await PolitikaOrtami.VtAsync(L, db => db.AppRoles.Where(r => r.Name == "IT Yoneticisi").Select(r => r.Id).SingleAsync());
        var uid = (await (await http.PostAsJsonAsync("api/Users", new { username = ad, displayName = "Operatör", password = "Kx7-Deniz-2026!", roleIds = new[] { rol } })).Json()).GetProperty("id").GetInt32();
        await (await http.PutAsJsonAsync($"api/Users/{uid}/facilities", new[] { t1 })).Json();

        var op = await SunucuFabrikasi.GirisYapmisIstemciAsync(L, ad, "Kx7-Deniz-2026!");
        var gorulen = await op.GetStringAsync("api/Agents");
        Assert.Contains(benim, gorulen);
        Assert.DoesNotContain(baska, gorulen);
        Assert.Equal(HttpStatusCode.Forbidden, (await op.PostAsJsonAsync("api/Facility/assign", new { agentIds = new[] { baska }, facilityId = t2 })).StatusCode);
        Assert.False((await (await op.GetAsync("api/Facility/kapsamim")).Json()).GetProperty("sinirsiz").GetBoolean());

        await using var hub = await Web.MakineDetayPanelTests.HubAsync(L, op.DefaultRequestHeaders.GetValues("Cookie").Single());
        var hata = await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync("RequestUsbDevices", baska));
        Assert.Contains("erişim kapsamınızda değil", hata.Message);
    }
}
