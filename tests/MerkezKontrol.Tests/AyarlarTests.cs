using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bunit;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Tests.Web;
using MerkezKontrol.Web.Components;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>
/// Ürün kaydı, sürüm bildirimi, syslog, log saklama, yedekler ve WebDAV: stand-in'ler .ci/run'ın başlattıkları
/// (lisans 127.0.0.1:5099, sürüm 127.0.0.1:5122, WebDAV 127.0.0.1:5123).
/// </summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class AyarlarTests(SunucuFabrikasi sunucu)
{
    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(30);
    private const string WebDav = "http://127.0.0.1:5123";

    private Task AyarAsync(params (string, string?)[] ayarlar) => AyarlarPanelTests.AyarAsync(sunucu.Lisansli.Services, ayarlar);

    private static async Task<UrunKayitSonucu> KayitFormuAsync(Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Program> f)
    {
        var ctx = PanelBaglami.Olustur(f);
        await PanelBaglami.AdminAsync(ctx, f);
        var cut = ctx.Render<UrunKayit>();
        cut.WaitForAssertion(() => cut.Find("#uk-ad"), Bekleme);
        await cut.InvokeAsync(() =>
        {
            cut.Find("#uk-ad").Change("Ayşe Yılmaz");
            cut.Find("#uk-kurum").Change("Test Hastanesi");
            cut.Find("#uk-eposta").Change("ayse@test.local");
            cut.Find("#uk-tel").Change("0532 123 45 67");
            cut.Find(".urun-kayit-onay input").Change(true);
        });
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Etkinleştirme kodunu gönder")).Click());
        var bildirim = ctx.Services.GetRequiredService<BildirimService>();
        cut.WaitForAssertion(() => Assert.Equal("hata", bildirim.Tur), Bekleme);
        return new(ctx, bildirim.Mesaj ?? "", cut.Find("details.urun-kayit-cevrimdisi").HasAttribute("open"));
    }

    private sealed record UrunKayitSonucu(BunitContext Ctx, string Mesaj, bool CevrimdisiAcik);

    [Fact]
    public async Task J126_UrunKaydi_LisansSunucusununRetMesajiGosterilirUlasilamayincaDosyaYolaAcilir()
    {
        // Lisans denetimi yürürlükte olan sunucu (kayıt yok): stand-in başvuruyu reddeder.
        var ret = await KayitFormuAsync(sunucu);
        await ret.Ctx.DisposeAsync();
        Assert.Contains("kayıtlı değil", ret.Mesaj);
        Assert.False(ret.CevrimdisiAcik);

        await using var kapali = sunucu.WithWebHostBuilder(b => b.UseSetting("Lisans:KayitAdresi", "http://127.0.0.1:1"));
        var ulasilamadi = await KayitFormuAsync(kapali);
        await ulasilamadi.Ctx.DisposeAsync();
        Assert.True(ulasilamadi.CevrimdisiAcik);
    }

    [Fact]
    public async Task J127_SurumDenetimi_AnahtarsizReddedilirIndirmeParmakIziniDenetler()
    {
        await AyarAsync(("GuncellemeDenetimiAcik", "true"), ("GuncellemeDenetimAdresi", "http://127.0.0.1:5122/surum.json"));
        using var istemci = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var durum = await (await istemci.PostAsync("api/Surum/denetle", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains("anahtarı gömülmemiş", durum.GetProperty("hata").GetString());

        // İndirme: stand-in'in yayımladığı dosya, boyut ve SHA-256 ile.
        using var http = new HttpClient();
        var zarf = await http.GetFromJsonAsync<JsonElement>("http://127.0.0.1:5122/surum.json");
        var surum = JsonDocument.Parse(Convert.FromBase64String(zarf.GetProperty("payload").GetString()!)).RootElement.GetProperty("surumler")[0];
        var i = surum.GetProperty("indir");
        var bilgi = new SurumDenetimServisi.IndirmeBilgisi(i.GetProperty("dosya").GetString()!, i.GetProperty("boyut").GetInt64(),
            i.GetProperty("sha256").GetString()!, i.GetProperty("adresler").EnumerateArray().Select(a => a.GetString()!).ToList());
        var indirme = sunucu.Lisansli.Services.GetRequiredService<GuncellemeIndirmeServisi>();

        indirme.Baslat("0.0.1", bilgi with { Sha256 = new string('0', 64) });
        await BekleAsync(() => indirme.Simdiki.Asama != GuncellemeIndirmeServisi.DurumIndiriliyor);
        Assert.Equal(GuncellemeIndirmeServisi.DurumHata, indirme.Simdiki.Asama);
        Assert.Contains("parmak izi", indirme.Simdiki.Hata);

        indirme.Baslat(surum.GetProperty("surum").GetString()!, bilgi);
        await BekleAsync(() => indirme.Simdiki.Asama != GuncellemeIndirmeServisi.DurumIndiriliyor);
        Assert.Equal(GuncellemeIndirmeServisi.DurumHazir, indirme.Simdiki.Asama);
        Assert.Equal(bilgi.Sha256, Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(indirme.Simdiki.Yol))).ToLowerInvariant());
    }

    private static Task BekleAsync(Func<bool> kosul) => PolitikaOrtami.BekleAsync(() => Task.FromResult(kosul()), k => k, (int)Bekleme.TotalSeconds);

    private async Task SyslogTuruAsync()
    {
        var servis = sunucu.Lisansli.Services.GetRequiredService<SyslogServisi>();
        await (Task)typeof(SyslogServisi).GetMethod("TurAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(servis, [CancellationToken.None])!;
    }

    private Task<string?> AyarOkuAsync(string anahtar) =>
        PolitikaOrtami.VtAsync(sunucu.Lisansli, db => db.AppSettings.AsNoTracking().Where(s => s.Key == anahtar).Select(s => (string?)s.Value).FirstOrDefaultAsync());

    private async Task DenetimYazAsync(string ayrinti)
    {
        using var kapsam = sunucu.Lisansli.Services.CreateScope();
        await kapsam.ServiceProvider.GetRequiredService<IslemLogServisi>().YazAsync("etiket.ekle", "Etiket", ayrinti: ayrinti, kullanici: "ayse", ip: "10.0.0.9");
    }

    [Fact]
    public async Task J128_Syslog_IlkTurIsaretlerSonraRfc5424Gonderir()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var udpPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        await DenetimYazAsync("önceki kayıt");
        await AyarAsync(("SyslogAcik", "true"), ("SyslogSunucu", "127.0.0.1"), ("SyslogPort", udpPort.ToString()),
            ("SyslogProtokol", "udp"), ("SyslogSonId", null));

        // İlk tur yalnızca başlangıç noktasını işaretler: eski kayıtlar gönderilmez.
        await SyslogTuruAsync();
        Assert.NotNull(await AyarOkuAsync("SyslogSonId"));
        Assert.Equal(0, udp.Available);

        var ek = Guid.NewGuid().ToString("N")[..8];
        await DenetimYazAsync("udp-" + ek);
        await SyslogTuruAsync();
        var paket = await udp.ReceiveAsync(new CancellationTokenSource(Bekleme).Token);
        var satir = Encoding.UTF8.GetString(paket.Buffer);
        Assert.StartsWith("<110>1 ", satir);
        Assert.Contains("Talvirio", satir);
        Assert.Contains($"eylem=etiket.ekle kume=Etiket kullanici=ayse ip=10.0.0.9 sonuc=ok ayrinti=\"udp-{ek}\"", satir);

        // TCP: oktet sayımlı çerçeve ("<uzunluk> <mesaj>").
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        await AyarAsync(("SyslogProtokol", "tcp"), ("SyslogPort", ((IPEndPoint)dinleyici.LocalEndpoint).Port.ToString()));
        await DenetimYazAsync("tcp-" + ek);
        var kabul = dinleyici.AcceptTcpClientAsync();
        await SyslogTuruAsync();
        using var baglanti = await kabul;
        using var okuyucu = new MemoryStream();
        await baglanti.GetStream().CopyToAsync(okuyucu);
        dinleyici.Stop();
        var govde = Encoding.UTF8.GetString(okuyucu.ToArray());
        var bosluk = govde.IndexOf(' ');
        var uzunluk = int.Parse(govde[..bosluk]);
        var mesaj = Encoding.UTF8.GetString(okuyucu.ToArray(), bosluk + 1, uzunluk);
        Assert.StartsWith("<110>1 ", mesaj);
        Assert.EndsWith($"ayrinti=\"tcp-{ek}\"", mesaj);
        await AyarAsync(("SyslogAcik", null));
    }

    [Fact]
    public async Task J134_LogSaklama_TabanSureyiAsanSatirlarSilinir()
    {
        var ek = Guid.NewGuid().ToString("N")[..8];
        var simdi = DateTimeOffset.UtcNow;
        using (var kapsam = sunucu.Lisansli.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            foreach (var gun in new[] { 10, 5 })
                db.EmailLogs.Add(new EmailLogEntity { Recipient = $"{gun}-{ek}@x.test", Subject = "", MailType = "", ErrorMessage = "", SentAt = DateTime.UtcNow.AddDays(-gun) });
            foreach (var gun in new[] { 200, 100 })
                db.IslemLoglari.Add(new IslemLogEntity { Username = "j134", Ip = "", Action = "j134", Category = "Sistem", Detail = $"{gun}-{ek}", Result = "ok", CreatedAt = simdi.AddDays(-gun) });
            await db.SaveChangesAsync();
        }
        await AyarAsync(("LogRetentionEnabled", "true"), ("LogRetentionOperationalDays", "1"), ("LogRetentionAuditDays", "1"));
        using var istemci = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        (await istemci.PostAsync("api/Settings/log-retention/run", null)).EnsureSuccessStatusCode();
        await AyarAsync(("LogRetentionEnabled", null), ("LogRetentionOperationalDays", null), ("LogRetentionAuditDays", null));

        using (var kapsam = sunucu.Lisansli.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            // İşletim kayıtları 7 günden, denetim kayıtları 180 günden kısa tutulamaz.
            Assert.Equal(new[] { $"5-{ek}@x.test" }, await db.EmailLogs.Where(e => e.Recipient.EndsWith(ek + "@x.test")).Select(e => e.Recipient).ToArrayAsync());
            Assert.Equal(new[] { $"100-{ek}" }, await db.IslemLoglari.Where(l => l.Detail.EndsWith(ek)).Select(l => l.Detail).ToArrayAsync());
        }
    }

    [Fact]
    public async Task J135_VeritabaniYedegi_SifreliDokumAcilirVePaylasimaKopyalanir()
    {
        var klasor = Directory.CreateTempSubdirectory("mk-j135-").FullName;
        var uzak = "Yedek-" + Guid.NewGuid().ToString("N")[..6];
        await AyarAsync(("DbBackupPath", klasor), ("DbBackupSifre", SecretProtector.Current!.Protect("yedek-parolasi")),
            ("WebDavUrl", WebDav), ("WebDavKullanici", "mk"), ("WebDavSifre", SecretProtector.Current!.Protect("mk-dav")), ("WebDavYedekKlasor", uzak));
        using var istemci = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var sonuc = await (await istemci.PostAsync("api/Settings/db-backup/run", null)).Content.ReadFromJsonAsync<JsonElement>();
        await AyarAsync(("DbBackupSifre", ""), ("WebDavYedekKlasor", null));
        Assert.True(sonuc.GetProperty("basarili").GetBoolean(), sonuc.ToString());

        var dosya = Assert.Single(Directory.GetFiles(klasor, "*.enc"));
        var acik = Path.Combine(klasor, "acik.sql.gz");
        YedekSifreleme.Coz(dosya, acik, "yedek-parolasi");
        using (var gz = new System.IO.Compression.GZipStream(File.OpenRead(acik), System.IO.Compression.CompressionMode.Decompress))
            Assert.Contains("CREATE TABLE `app_settings`", await new StreamReader(gz).ReadToEndAsync());
        var durum = await istemci.GetFromJsonAsync<JsonElement>("api/Settings/db-backup/status");
        Assert.EndsWith("mysqldump", durum.GetProperty("aracYolu").GetString());
        Assert.Contains(durum.GetProperty("yedekler").EnumerateArray(), y => y.GetProperty("dosya").GetString() == Path.GetFileName(dosya));

        // WebDAV paylaşımındaki kopya (apache2 + mod_dav).
        using var dav = new HttpClient();
        dav.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("mk:mk-dav")));
        var uzakDosya = await dav.GetAsync($"{WebDav}/remote.php/dav/files/mk/{uzak}/{Path.GetFileName(dosya)}");
        Assert.Equal(await File.ReadAllBytesAsync(dosya), await uzakDosya.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task J136_AnahtarYedegi_GunKlasorunaKopyalar()
    {
        var klasor = Directory.CreateTempSubdirectory("mk-j136-").FullName;
        await AyarAsync(("KeyBackupPath", klasor));
        using var istemci = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var sonuc = await (await istemci.PostAsync("api/Settings/key-backup/run", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(sonuc.GetProperty("basarili").GetBoolean(), sonuc.ToString());

        var gun = Assert.Single(Directory.GetDirectories(klasor));
        Assert.Matches(@"\d{4}-\d{2}-\d{2}$", gun);
        Assert.NotEmpty(Directory.GetFiles(gun, "key-*.xml"));
        Assert.True(File.Exists(Path.Combine(gun, "appsettings.json")));
    }

    [Fact]
    public async Task J138_WebDav_BaglantiTamamYanlisAdresBulunamadi()
    {
        await AyarAsync(("WebDavUrl", WebDav), ("WebDavKullanici", "mk"), ("WebDavSifre", SecretProtector.Current!.Protect("mk-dav")));
        using var istemci = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var tamam = await (await istemci.PostAsync("api/Settings/webdav/test?klasor=Deneme/Alt", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(tamam.GetProperty("basarili").GetBoolean(), tamam.ToString());
        Assert.True(Directory.Exists("/tmp/mk-webdav/veri/mk/Deneme/Alt"));

        await AyarAsync(("WebDavUrl", WebDav + "/yanlis"));
        var yanlis = await (await istemci.PostAsync("api/Settings/webdav/test", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.StartsWith("Adres bulunamadı", yanlis.GetProperty("mesaj").GetString());
    }
}
