using System.Net.Http.Json;
using AngleSharp.Dom;
using Bunit;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Web.Components.Pages;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests.Web;

/// <summary>Ayarlar sayfası, ürün lisansı sayfası ve günlük sayfaları: panelin kendi sayfaları süreç içi sunucuya karşı.</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class AyarlarPanelTests(SunucuFabrikasi sunucu)
{
    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(30);

    internal static async Task AyarAsync(IServiceProvider servisler, params (string Anahtar, string? Deger)[] ayarlar)
    {
        using var kapsam = servisler.CreateScope();
        var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        foreach (var (k, v) in ayarlar)
        {
            var a = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == k);
            if (v is null) { if (a is not null) db.AppSettings.Remove(a); }
            else if (a is null) db.AppSettings.Add(new AppSettingEntity { Key = k, Value = v });
            else a.Value = v;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>Aynı veritabanında kendi ayarlarıyla ikinci bir sunucu; lisans durumunu yalnız bu test kurulumu verir.</summary>
    private WebApplicationFactory<Program> LisansliSunucu(Action<IWebHostBuilder> ayar, int terminal = 500) => SunucuFabrikasi.Lisansla(
        sunucu.WithWebHostBuilder(b => { b.UseSetting("Lisans:DogrulamaAdresi", ""); ayar(b); }), "TEST-" + Guid.NewGuid().ToString("N")[..8], terminal);

    /// <summary>Panel sunucuyla aynı makinede: bağlantı yerelden gelir (TestServer istemci adresi vermez).</summary>
    private sealed class YerelBaglanti : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, sonraki) => { ctx.Connection.RemoteIpAddress = System.Net.IPAddress.Loopback; return sonraki(ctx); });
            next(app);
        };
    }

    private static IElement Alan(IRenderedComponent<Settings> cut, string etiket) =>
        cut.FindAll(".form-group").First(g => g.QuerySelector("label")?.TextContent.Trim() == etiket).QuerySelector("input, textarea")!;

    // Sayfanın kendi yüklemeleri arada yeniden çizer: bul ve tetikle aynı adımda.
    private static Task BolumAc(IRenderedComponent<Settings> cut, string ad) =>
        cut.InvokeAsync(() => cut.FindAll("button.me-tab").First(b => b.TextContent.Trim().StartsWith(ad)).Click());

    private static Task Degistir(IRenderedComponent<Settings> cut, string etiket, string deger) =>
        cut.InvokeAsync(() => Alan(cut, etiket).Change(deger));

    private static Task Tikla<T>(IRenderedComponent<T> cut, string metin) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains(metin)).Click());

    private async Task<IRenderedComponent<Settings>> AyarlarAsync(BunitContext ctx)
    {
        await PanelBaglami.AdminAsync(ctx, sunucu.Lisansli);
        var cut = ctx.Render<Settings>();
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("button.me-tab")), Bekleme);
        return cut;
    }

    [Fact]
    public async Task J122_Ayarlar_BolumlerKaydedilirGizliAlanSifreliSaklanir()
    {
        await AyarAsync(sunucu.Lisansli.Services, ("SyslogAcik", null));
        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        var cut = await AyarlarAsync(ctx);
        var ad = "Kurum-" + Guid.NewGuid().ToString("N")[..6];

        await BolumAc(cut, "Genel");
        await Degistir(cut, "Kurum Adı", ad);
        await BolumAc(cut, "Posta ve SMS");
        await Degistir(cut, "SMTP Şifre", "gizli-parola");
        Assert.True(2 == cut.FindAll("button.me-tab").Sum(b => b.QuerySelector(".badge") is { } r ? int.Parse(r.TextContent) : 0), cut.Find(".me-page-header").TextContent);
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "Kaydet").Click());

        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("button.me-tab .badge")), Bekleme);
        using (var kapsam = sunucu.Lisansli.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            Assert.Equal(ad, (await db.AppSettings.AsNoTracking().SingleAsync(s => s.Key == "OrganizationName")).Value);
            Assert.StartsWith("enc:v1:", (await db.AppSettings.AsNoTracking().SingleAsync(s => s.Key == "SmtpPassword")).Value);
        }
        using var istemci = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var hepsi = await istemci.GetFromJsonAsync<Dictionary<string, string>>("api/Settings");
        Assert.Equal(ad, hepsi!["OrganizationName"]);
        Assert.Equal("********", hepsi["SmtpPassword"]);

        // Sunucuda boşken kapalı olan anahtar kapalı çizilir.
        await BolumAc(cut, "Günlükler");
        Assert.False(Alan(cut, "Merkezî Log Aktarımı").HasAttribute("checked"));
    }

    [Fact]
    public async Task J123_Posta_TestMailiGelirKuyrukDenenince()
    {
        await Posta.AyarlaAsync(sunucu.Lisansli.Services);
        var alici = $"j123-{Guid.NewGuid():N}@x.test";
        await AyarAsync(sunucu.Lisansli.Services, ("SmtpSenderEmail", alici));
        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        var cut = await AyarlarAsync(ctx);
        await BolumAc(cut, "Posta ve SMS");

        await Tikla(cut, "Test maili gönder");
        cut.WaitForAssertion(() => Assert.Contains($"Test maili {alici} adresine gönderildi", cut.Markup), Bekleme);
        Assert.NotEmpty(await Posta.BekleAsync(alici));
        using (var kapsam = sunucu.Lisansli.Services.CreateScope())
            Assert.True(await kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>().EmailLogs
                .AnyAsync(e => e.Recipient == alici && e.IsSuccess));

        // SMTP kapalıyken posta kuyruğa girer; "Şimdi dene" SMTP dönünce gönderir.
        var ikinci = $"j123k-{Guid.NewGuid():N}@x.test";
        await Degistir(cut, "SMTP Port", "1");
        await Degistir(cut, "Gönderen E-posta", ikinci);
        await Tikla(cut, "Test maili gönder");
        cut.WaitForAssertion(() => Assert.Contains("Mail gönderilemedi", cut.Markup), Bekleme);
        await Posta.AyarlaAsync(sunucu.Lisansli.Services);
        using (var kapsam = sunucu.Lisansli.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            var kayit = await db.MailKuyrugu.SingleAsync(m => m.Alicilar == ikinci && m.Durum == "bekliyor");
            kayit.SonrakiDeneme = DateTimeOffset.UtcNow.AddMinutes(-1);
            await db.SaveChangesAsync();
        }
        await Tikla(cut, "Şimdi dene");
        cut.WaitForAssertion(() => Assert.Contains("gönderildi.", cut.Markup), Bekleme);
        Assert.NotEmpty(await Posta.BekleAsync(ikinci));
    }

    [Fact]
    public async Task J137_Tatbikat_YedegiGeriYukleyipOkur()
    {
        var klasor = Directory.CreateTempSubdirectory("mk-j137-").FullName;
        await AyarAsync(sunucu.Lisansli.Services, ("DbBackupPath", klasor), ("DbBackupSifre", ""));
        using var istemci = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        (await istemci.PostAsync("api/Settings/db-backup/run", null)).EnsureSuccessStatusCode();
        var dosya = Assert.Single(Directory.GetFiles(klasor, "*.sql.gz"));

        await using var ctx = PanelBaglami.Olustur(sunucu.Lisansli);
        var cut = await AyarlarAsync(ctx);
        await BolumAc(cut, "Yedekleme");
        await Tikla(cut, "Tatbikatı şimdi çalıştır");
        cut.WaitForAssertion(() => Assert.Contains("tablo geri yüklendi", cut.Find(".alert-success").TextContent), Bekleme);

        // Yarım kalmış bir döküm (daha yeni) geri yüklenemez: bir CREATE TABLE'ın ortasında biter.
        const string kesik = "CREATE TABLE `agents` (";
        string sql;
        await using (var gz = new System.IO.Compression.GZipStream(File.OpenRead(dosya), System.IO.Compression.CompressionMode.Decompress))
            sql = await new StreamReader(gz).ReadToEndAsync();
        await using (var gz = new System.IO.Compression.GZipStream(File.Create(Path.Combine(klasor, "yarim.sql.gz")), System.IO.Compression.CompressionLevel.Fastest))
            await gz.WriteAsync(System.Text.Encoding.UTF8.GetBytes(sql[..(sql.IndexOf(kesik) + kesik.Length)]));
        await Tikla(cut, "Tatbikatı şimdi çalıştır");
        cut.WaitForAssertion(() => Assert.Contains("Geri yükleme hata verdi", cut.Find(".alert-danger").TextContent), Bekleme);
    }

    [Fact]
    public async Task J125_UrunLisans_KullanimCizilirKontrolSunucununCevabiniGosterir()
    {
        // Sunucunun son cevabı diskte kalır; önceki koşunun "Bulunamadi"sı bu lisansı baştan geçersiz kılmasın.
        var dogrulama = Path.Combine(Path.GetDirectoryName(sunucu.Services.GetRequiredService<LisansServisi>().LisansDosyaYolu)!, "lisans-dogrulama.json");
        File.Delete(dogrulama);
        await using var f = LisansliSunucu(b => b.UseSetting("Lisans:DogrulamaAdresi", "http://127.0.0.1:5099/api/lisans/durum"), 321);
        await using var ctx = PanelBaglami.Olustur(f);
        await PanelBaglami.AdminAsync(ctx, f);
        var cut = ctx.Render<UrunLisans>();
        cut.WaitForAssertion(() => Assert.Contains("/ 321", cut.Markup), Bekleme);

        await Tikla(cut, "Şimdi kontrol et");
        cut.WaitForAssertion(() => Assert.Contains("Bulunamadi", cut.Markup), Bekleme);
        File.Delete(dogrulama);
    }

    [Fact]
    public async Task J129_J133_GunlukSayfalariSatirlariListeler()
    {
        var ek = Guid.NewGuid().ToString("N")[..8];
        using (var kapsam = sunucu.Lisansli.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.SessionLogs.Add(new SessionLogEntity { AgentId = "j130-" + ek, MachineName = "OTURUM-" + ek, Username = "ayse", EventType = "Login" });
            db.ScanLogs.Add(new ScanLogEntity { ScanType = "Ping", GroupName = "TARAMA-" + ek, Status = "ok", Message = "", StartedAt = DateTimeOffset.UtcNow });
            db.EmailLogs.Add(new EmailLogEntity { Recipient = $"posta-{ek}@x.test", Subject = "Konu", MailType = "Test", IsSuccess = true, ErrorMessage = "", SentAt = DateTime.UtcNow });
            db.EmailLogs.Add(new EmailLogEntity { Recipient = $"toner-{ek}@x.test", Subject = "Toner", MailType = "toner", IsSuccess = true, ErrorMessage = "", SentAt = DateTime.UtcNow });
            db.AgentUpdateLogs.Add(new AgentUpdateLogEntity { AgentId = "j133-" + ek, MachineName = "GUNCEL-" + ek, OldVersion = "1.0.0", NewVersion = "1.1.0", Status = "Success", Message = "" });
            await db.SaveChangesAsync();
        }
        await using var f = LisansliSunucu(b => b.ConfigureServices(s => s.AddSingleton<IStartupFilter, YerelBaglanti>()));
        await using var ctx = PanelBaglami.Olustur(f);
        await PanelBaglami.AdminAsync(ctx, f);

        // J129: bir ayar kaydı denetim defterine istemcinin adresiyle düşer.
        var auth = ctx.Services.GetRequiredService<MerkezKontrol.Web.Services.AuthStateService>();
        auth.IstemciAdresi = "10.1.2.3";
        using (var http = ctx.Services.GetRequiredService<MerkezKontrol.Web.Services.ServerApiClient>().Create())
            (await http.PostAsJsonAsync("api/Settings", new Dictionary<string, string> { ["OrganizationName"] = "Denetim-" + ek })).EnsureSuccessStatusCode();
        var islem = ctx.Render<IslemLoglari>();
        islem.WaitForAssertion(() => Assert.Contains(islem.FindAll("tr"), r => r.TextContent.Contains("10.1.2.3") && r.TextContent.Contains("OrganizationName")), Bekleme);

        var oturum = ctx.Render<SessionLogs>();
        oturum.WaitForAssertion(() => Assert.Contains("OTURUM-" + ek, oturum.Markup), Bekleme);
        var tarama = ctx.Render<ScanLogs>();
        tarama.WaitForAssertion(() => Assert.Contains("TARAMA-" + ek, tarama.Markup), Bekleme);
        var posta = ctx.Render<EmailLogs>();
        posta.WaitForAssertion(() => Assert.Contains($"posta-{ek}@x.test", posta.Markup), Bekleme);
        // Türler açılışta yüklenir; seçim listesi sonradan tıklama beklemeden dolar.
        posta.WaitForAssertion(() => Assert.Contains(posta.FindAll("option"), o => o.GetAttribute("value") == "toner"), Bekleme);
        var guncelleme = ctx.Render<UpdateLogs>();
        guncelleme.WaitForAssertion(() => Assert.Contains("GUNCEL-" + ek, guncelleme.Markup), Bekleme);
    }
}
