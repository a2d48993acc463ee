using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Web.Components;
using MerkezKontrol.Web.Components.Pages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests.Web;

/// <summary>Ağ sayfaları (topoloji sekmesi, yapılandırma yedeği penceresi, SSH cihazları, DHCP alarmları) sunucuya karşı.</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class AgPanelTests(SunucuFabrikasi sunucu)
{
    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(60);

    private async Task<int> SwitchAsync(HttpClient http, string ip)
    {
        (await http.PostAsJsonAsync("api/NetworkScan/snmp/switches", new { ipAddress = ip, community = "public" })).EnsureSuccessStatusCode();
        return (await http.GetFromJsonAsync<JsonElement>("api/NetworkScan/devices")).EnumerateArray()
            .Single(d => d.GetProperty("ipAddress").GetString() == ip).GetProperty("id").GetInt32();
    }

    [Fact]
    public async Task J70_TaramaKayitlariSayfasi_SunucununKaydiniGosterir()
    {
        var grup = "Ağ taraması: 10.70." + Random.Shared.Next(1, 250) + ".0/24";
        using (var kapsam = sunucu.Lisansli.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.ScanLogs.Add(new ScanLogEntity { ScanType = "Ağ Tarama", GroupName = grup, Status = "OK", Message = "Ağ taraması tamamlandı.",
                DurationMs = 12345, StartedAt = DateTimeOffset.UtcNow, CompletedAt = DateTimeOffset.UtcNow });
            await db.SaveChangesAsync();
        }
        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        await PanelBaglami.AdminAsync(ctx, sunucu.Lisansli);
        var cut = ctx.Render<ScanLogs>();
        cut.WaitForAssertion(() => Assert.Contains(grup, cut.Markup), Bekleme);
        Assert.Contains("12.3", cut.Markup);
    }

    [Fact]
    public async Task J73_TopolojiSekmesi_ElleBaglantiGizlemeVeYerlesimYenidenYuklemedeKalir()
    {
        var http = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var a = $"c:{await SwitchAsync(http, "127.0.0.1")}";
        var b = $"c:{await SwitchAsync(http, "127.0.0.3")}";
        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        ctx.JSInterop.Setup<bool>("mkMesaj.onay", _ => true).SetResult(true);
        await PanelBaglami.AdminAsync(ctx, sunucu.Lisansli);

        async Task<AgTopolojiDto> HaritaAsync() => (await http.GetFromJsonAsync<AgTopolojiDto>("api/NetworkScan/topoloji"))!;
        async Task<IRenderedComponent<TopolojiSekmesi>> Ac(string ip)
        {
            var cut = ctx.Render<TopolojiSekmesi>();
            cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".topo-kutu").Where(k => k.GetAttribute("aria-label")!.Contains(ip))), Bekleme);
            await cut.InvokeAsync(() => cut.FindAll(".topo-kutu").First(k => k.GetAttribute("aria-label")!.Contains(ip)).Click());
            return cut;
        }

        try
        {
            var cut = await Ac("127.0.0.3");
            await cut.InvokeAsync(() => cut.FindAll("button").Single(x => x.TextContent == "Bağlantı ekle").Click());
            await cut.InvokeAsync(() => cut.Find(".topo-form select").Change(a));
            await cut.InvokeAsync(() => cut.FindAll(".topo-form input")[0].Change("Gi0/48"));
            await cut.InvokeAsync(() => cut.FindAll(".topo-form input")[1].Change("Gi0/1"));
            await cut.InvokeAsync(() => cut.FindAll(".topo-form button").Single(x => x.TextContent == "Kaydet").Click());
            bool Elle(AgKenarDto k) => k.ElleId != null && new[] { k.A, k.B }.Order().SequenceEqual(new[] { a, b }.Order());
            Assert.Contains((await PolitikaOrtami.BekleAsync(HaritaAsync, h => h.Kenarlar.Any(Elle))).Kenarlar, Elle);

            // Yeniden yükleme: bağlantı seçili kutunun listesinde, kenar haritada.
            cut = await Ac("127.0.0.3");
            cut.WaitForAssertion(() => Assert.Contains("Bağlantılar (1)", cut.Markup), Bekleme);
            var kenar = (await HaritaAsync()).Kenarlar.Single(k => k.ElleId != null && new[] { k.A, k.B }.Contains(b));
            Assert.Equal("Gi0/48", kenar.A == b ? kenar.APort : kenar.BPort);

            await cut.InvokeAsync(() => cut.Instance.KutuTasindi(b, 0, 0));
            var once = (await HaritaAsync()).Dugumler.Single(d => d.Id == b);
            await cut.InvokeAsync(() => cut.Instance.KutuTasindi(b, 120, 80));
            var sonra = (await HaritaAsync()).Dugumler.Single(d => d.Id == b);
            Assert.Equal((once.X + 120, once.Y + 80), (sonra.X, sonra.Y));

            await cut.InvokeAsync(() => cut.Find(".topo-kenar").Click());
            await cut.InvokeAsync(() => cut.FindAll("button").Single(x => x.TextContent == "Elle eklenen bağlantıyı sil").Click());
            Assert.DoesNotContain((await PolitikaOrtami.BekleAsync(HaritaAsync, h => !h.Kenarlar.Any(Elle))).Kenarlar, Elle);
            cut = await Ac("127.0.0.3");
            Assert.DoesNotContain("Bağlantılar (", cut.Markup);
            Assert.Equal((sonra.X, sonra.Y), (await HaritaAsync()).Dugumler.Where(d => d.Id == b).Select(d => (d.X, d.Y)).Single());
        }
        finally
        {
            // SNMP'siz ikinci switch yönetimden çıkar: periyodik SNMP turları onu beklemesin.
            await http.DeleteAsync("api/NetworkScan/snmp/switches?ip=127.0.0.3");
        }
    }

    [Fact]
    public async Task J74_YedekPenceresi_AlSurumFarkiGosterirDegismeyenYeniSurumOlmaz()
    {
        var http = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        await SwitchAsync(http, "127.0.0.1");
        using (var kapsam = sunucu.Lisansli.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            await db.AgYapilandirmaYedekleri.Where(y => y.DeviceIp == "127.0.0.1").ExecuteDeleteAsync();
            await db.AgYedekAyarlari.Where(y => y.DeviceIp == "127.0.0.1").ExecuteDeleteAsync();
        }
        var ilk = await File.ReadAllTextAsync(AgTests.Yapilandirma);
        try
        {
            await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
            await PanelBaglami.AdminAsync(ctx, sunucu.Lisansli);
            var cut = ctx.Render<AgYedekPenceresi>(p => p.Add(x => x.Ip, "127.0.0.1"));
            cut.WaitForAssertion(() => Assert.Contains("Sürümler (0)", cut.Markup), Bekleme);
            Assert.Contains("Cisco / Aruba / HP / Dell — show running-config", cut.Markup);
            await cut.InvokeAsync(() => cut.Find("#agy-kullanici").Change(AgTests.CihazKullanici));
            await cut.InvokeAsync(() => cut.Find("#agy-sifre").Change(AgTests.CihazParola));
            await cut.InvokeAsync(() => cut.Find("#agy-komut").Change("show running-config"));
            Task Yedekle() => cut.InvokeAsync(() => cut.FindAll("button").Single(x => x.TextContent == "Kaydet ve şimdi yedekle").Click());
            // İşlem bitip düğmeler yeniden açılana dek (son çizim) beklenir.
            void Bekle(int surum) => cut.WaitForAssertion(() =>
            {
                Assert.Contains($"Sürümler ({surum})", cut.Markup);
                Assert.False(cut.FindAll("button").Single(x => x.TextContent == "Kaydet ve şimdi yedekle").HasAttribute("disabled"));
            }, Bekleme);

            await Yedekle();
            Bekle(1);
            await File.WriteAllTextAsync(AgTests.Yapilandirma, ilk.Replace(" description yazici\n", " description yazici-kat2\n").Replace("end\n", "ntp server 10.0.0.1\nend\n"));
            await Yedekle();
            Bekle(2);

            await cut.InvokeAsync(() => cut.FindAll("button").First(x => x.TextContent == "Görüntüle").Click());
            cut.WaitForAssertion(() => Assert.Contains("2 satır eklendi, 1 satır silindi", cut.Find(".agy-bolum").TextContent), Bekleme);
            var fark = cut.FindAll(".agy-fark span").Select(x => x.TextContent).ToList();
            Assert.Equal(new[] { "-  description yazici", "+  description yazici-kat2", "+ ntp server 10.0.0.1" }, fark);
            Assert.Contains("hostname mk-switch", cut.Find(".agy-icerik").TextContent);

            // Değişmeyen yapılandırma: okuma başarılı, yeni sürüm yok.
            AgYedekAyariEntity Ayar()
            {
                using var kapsam = sunucu.Lisansli.Services.CreateScope();
                return kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>().AgYedekAyarlari.AsNoTracking().Single(y => y.DeviceIp == "127.0.0.1");
            }
            var onceki = Ayar().SonBasarili;
            await cut.InvokeAsync(() => cut.FindAll("button").Single(x => x.TextContent == "← Sürümlere dön").Click());
            await Yedekle();
            cut.WaitForAssertion(() => Assert.True(Ayar().SonBasarili > onceki), Bekleme);
            Bekle(2);
            Assert.Equal(("", "show running-config"), (Ayar().SonHata, Ayar().SonKomut));
        }
        finally
        {
            await File.WriteAllTextAsync(AgTests.Yapilandirma, ilk);
        }
    }

    [Fact]
    public async Task J77_SshCihazlari_KayitliKimlikleTaramaSunucudakiParolayiKullanir()
    {
        var http = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var etiket = "J77 " + Guid.NewGuid().ToString("N")[..6];
        (await http.PostAsJsonAsync("api/ScanCredential", new { label = etiket, credentialType = "SSH", username = "mkssh", password = "Ssh-Test-2026", isActive = true })).EnsureSuccessStatusCode();
        var kimlik = (await http.GetFromJsonAsync<JsonElement>("api/ScanCredential")).EnumerateArray().Single(c => c.GetProperty("label").GetString() == etiket);
        Assert.Equal("", kimlik.GetProperty("password").GetString());

        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        await PanelBaglami.AdminAsync(ctx, sunucu.Lisansli);
        var cut = ctx.Render<SshDevices>();
        await cut.InvokeAsync(() => cut.FindAll(".me-section-header").Single(h => h.TextContent.Contains("SSH ile Tara")).Click());
        cut.WaitForAssertion(() => Assert.Contains(etiket, cut.Markup), Bekleme);
        await cut.InvokeAsync(() => cut.Find("input[placeholder^='10.119.14.50']").Change("127.0.0.1"));
        await cut.InvokeAsync(() => cut.FindAll("select").Single(s => s.InnerHtml.Contains("Manuel giriş")).Change(kimlik.GetProperty("id").GetInt32().ToString()));
        await cut.InvokeAsync(() => cut.FindAll("button").Single(x => x.TextContent.Trim() == "SSH Tara").Click());
        cut.WaitForAssertion(() => Assert.Equal("Başarılı: 127.0.0.1 tarandı", cut.Find(".nd-test-result").TextContent), Bekleme);
    }

    [Fact]
    public async Task J79_DhcpAlarmlari_AramaSayfaVeToplamGosterir()
    {
        var iz = Guid.NewGuid().ToString("N")[..6];
        using (var kapsam = sunucu.Lisansli.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            for (int i = 0; i < 21; i++)
                db.DhcpAlerts.Add(new DhcpAlertEntity { ServerIp = $"10.79.9.{i + 1}", MacAddress = "02:4d:4b:00:00:01", Message = $"Yetkisiz DHCP {iz}", DetectedAt = DateTimeOffset.UtcNow });
            db.DhcpAlerts.Add(new DhcpAlertEntity { ServerIp = "10.79.8.1", MacAddress = "02:4d:4b:00:00:02", Message = "Yetkisiz DHCP başka", DetectedAt = DateTimeOffset.UtcNow });
            await db.SaveChangesAsync();
        }
        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        await PanelBaglami.AdminAsync(ctx, sunucu.Lisansli);
        var cut = ctx.Render<DhcpAlerts>();
        cut.WaitForAssertion(() => Assert.Contains($"Yetkisiz DHCP {iz}", cut.Markup), Bekleme);
        await cut.InvokeAsync(() => cut.Find("input.liste-arama").Input(iz));
        await cut.InvokeAsync(() => cut.Find("input.liste-arama").KeyDown("Enter"));
        cut.WaitForAssertion(() => Assert.Contains("1 / 2 (21 kayıt)", cut.Markup), Bekleme);
        Assert.DoesNotContain("Yetkisiz DHCP başka", cut.Markup);
    }
}
