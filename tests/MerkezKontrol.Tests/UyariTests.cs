using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>Alarm kuralları, kritik makineler, bildirim postaları, sunucu sağlığı, dışa aktarma (J111–J121).</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class UyariTests(SunucuFabrikasi sunucu) : IAsyncLifetime
{
    private readonly List<string> _ajanlar = new();

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>Testin makineleri silinir (kayıtsız sunucunun 10 terminal sınırı ortak veritabanında dolmasın).</summary>
    public Task DisposeAsync() => PolitikaOrtami.VtAsync(sunucu, db => db.Agents.Where(a => _ajanlar.Contains(a.AgentId)).ExecuteDeleteAsync());

    private static string Alici(string ad) => $"{ad}-{Guid.NewGuid():N}@x.test";

    /// <summary>Ham postanın konusu ve çözülmüş gövdesi.</summary>
    private static string Metin(string ham)
    {
        var m = MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(ham)));
        return m.Subject + "\n" + (m.HtmlBody ?? m.TextBody);
    }

    private static async Task<List<string>> PostalarAsync(string alici, string icerik, int adet = 1)
    {
        var p = await PolitikaOrtami.BekleAsync(() => Task.FromResult(Posta.Oku(alici).Select(Metin).Where(m => m.Contains(icerik)).ToList()), l => l.Count >= adet, 24);
        return p.Count >= adet ? p : Posta.Oku(alici).Select(Metin).ToList();
    }

    /// <summary>Tesis e-postası verilen alıcı olan bir makine.</summary>
    private async Task<AgentEntity> TesisliAjanAsync(IServiceProvider servisler, string alici, Action<AgentEntity>? ayar = null)
    {
        using var kapsam = servisler.CreateScope();
        var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        var ek = Guid.NewGuid().ToString("N")[..8];
        var tesis = new FacilityEntity { Code = "T" + ek, Name = "Tesis-" + ek, Email = alici };
        db.Facilities.Add(tesis);
        await db.SaveChangesAsync();
        var ajan = new AgentEntity { AgentId = "uy-" + ek, MachineName = "PC-" + ek, FacilityId = tesis.Id };
        ayar?.Invoke(ajan);
        _ajanlar.Add(ajan.AgentId);
        db.Agents.Add(ajan);
        await db.SaveChangesAsync();
        return ajan;
    }

    private static int Kayit(IServiceProvider servisler, int kuralId)
    {
        using var kapsam = servisler.CreateScope();
        return kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>().AlertLogs.Count(l => l.RuleId == kuralId);
    }

    private static async Task<int> KuralAsync(HttpClient panel, object kural)
    {
        var yanit = await panel.PostAsJsonAsync("api/Alert/rules", kural);
        yanit.EnsureSuccessStatusCode();
        return (await yanit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
    }

    [Fact]
    public async Task J114_CpuAlarmi_IkiDakikaKesintisizAsilincaBirKayitBirPosta_AltiSaatTekrarlamaz()
    {
        var f = sunucu.Lisansli;
        await Posta.AyarlaAsync(f.Services);
        var alici = Alici("j114");
        var ajan = await TesisliAjanAsync(f.Services, alici);
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(f);
        var kural = await KuralAsync(panel, new { Name = "J114 CPU", Metric = "CpuUsage", Threshold = 40, NotifyEmail = true, ActionType = "email" });
        var alarm = f.Services.GetRequiredService<AlertCheckService>();
        var t0 = DateTimeOffset.UtcNow;
        Task Kalp(TimeSpan t, double cpu) => alarm.CheckHeartbeatAsync(new AgentHeartbeat
        {
            AgentId = ajan.AgentId, MachineName = ajan.MachineName, CpuUsage = cpu, LastSeen = t0 + t,
            EnCokTuketenler = { new SurecOzeti { Ad = "yogun.exe", CpuYuzde = 45, BellekMb = 300 } },
        });
        try
        {
            // 30 sn'lik zirve ve araya giren düşük ölçüm alarm üretmez.
            await Kalp(TimeSpan.Zero, 50);
            await Kalp(TimeSpan.FromSeconds(30), 50);
            await Kalp(TimeSpan.FromSeconds(40), 10);
            await Kalp(TimeSpan.FromSeconds(60), 50);
            await Kalp(TimeSpan.FromSeconds(150), 50);
            Assert.Equal(0, Kayit(f.Services, kural));

            // 2 dakikayı geçen kesintisiz aşım: bir kayıt, bir posta; alarmda en yoğun program yazılı.
            await Kalp(TimeSpan.FromSeconds(185), 50);
            Assert.Equal(1, Kayit(f.Services, kural));
            Assert.Single(await PostalarAsync(alici, "yogun.exe"));

            // 6 saat içinde yeni kayıt ve posta yok; sonra yeniden.
            await Kalp(TimeSpan.FromHours(1), 50);
            await Kalp(TimeSpan.FromHours(6), 50);
            await Task.Delay(1500);
            Assert.Equal(1, Kayit(f.Services, kural));
            Assert.Single(Posta.Oku(alici));
            await Kalp(TimeSpan.FromHours(6) + TimeSpan.FromMinutes(5), 50);
            Assert.Equal(2, Kayit(f.Services, kural));
            Assert.Equal(2, (await PostalarAsync(alici, "yogun.exe", 2)).Count);
        }
        finally { await panel.DeleteAsync($"api/Alert/rules/{kural}"); }
    }

    [Fact]
    public async Task J114_DiskAlarmiHemen_KomutKuraliAjandaRemoteCommandCalistirir()
    {
        var f = sunucu.Lisansli;
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(f);
        var kural = await KuralAsync(panel, new { Name = "J114 Disk", Metric = "DiskUsage", Threshold = 80, NotifyEmail = false, ActionType = "command", ActionCommand = "Remove-Item C:\\Temp\\j114" });
        await using var hub = await Web.MakineDetayPanelTests.HubAsync(f, ajanAnahtari: await PolitikaOrtami.AnahtarAsync(f));
        var gelen = new TaskCompletionSource<(string Tur, string Komut, string GeriCagri)>();
        hub.On<string, string, string>("RemoteCommand", (tur, komut, geri) => gelen.TrySetResult((tur, komut, geri)));
        var id = "j114d-" + Guid.NewGuid().ToString("N")[..8];
        _ajanlar.Add(id);
        try
        {
            await hub.InvokeAsync("AgentHeartbeat", new AgentHeartbeat { AgentId = id, MachineName = "DISK-" + id, OsVersion = "test", DiskTotalBytes = 100, DiskFreeBytes = 5 });
            var (tur, komut, geriCagri) = await gelen.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal("execute", tur);
            Assert.Contains("Remove-Item C:\\Temp\\j114", komut);
            await hub.InvokeAsync("RemoteCommandResult", id, geriCagri, "tamam");

            var kayit = await PolitikaOrtami.BekleAsync(() => PolitikaOrtami.VtAsync(f, db => db.AlertLogs.AsNoTracking().SingleOrDefaultAsync(l => l.RuleId == kural)), k => k?.EylemSonuc is not null, 10);
            Assert.NotNull(kayit);
            Assert.Equal(95, kayit.Value);
            Assert.Equal("tamam", kayit.EylemSonuc);
        }
        finally { await panel.DeleteAsync($"api/Alert/rules/{kural}"); }
    }

    [Fact]
    public async Task J116_KritikMakine_DusunceVeGelinceBildirilir()
    {
        var f = sunucu.Lisansli;
        await Posta.AyarlaAsync(f.Services);
        var alici = Alici("j116");
        var ajan = await TesisliAjanAsync(f.Services, alici, a => { a.KritikIzleme = true; a.LastSeen = DateTimeOffset.UtcNow.AddHours(-1); });
        var servis = f.Services.GetRequiredService<KritikIzlemeServisi>();

        var kararlar = await servis.TurAsync(DateTimeOffset.UtcNow.AddMinutes(30));
        Assert.Contains(new KritikIzlemeServisi.Karar(ajan.AgentId, "dustu"), kararlar);
        Assert.NotEmpty(await PostalarAsync(alici, "sunucuya bağlanmıyor"));

        await using var hub = await Web.MakineDetayPanelTests.HubAsync(f, ajanAnahtari: await PolitikaOrtami.AnahtarAsync(f));
        await hub.InvokeAsync("AgentHeartbeat", new AgentHeartbeat { AgentId = ajan.AgentId, MachineName = ajan.MachineName, OsVersion = "test" });
        kararlar = await servis.TurAsync(DateTimeOffset.UtcNow);
        Assert.Contains(new KritikIzlemeServisi.Karar(ajan.AgentId, "geldi"), kararlar);
        Assert.NotEmpty(await PostalarAsync(alici, "yeniden çevrimiçi"));
    }

    [Fact]
    public async Task J113_YonetimRaporu_GonderAlicilaraUlasir()
    {
        var f = sunucu.Lisansli;
        await Posta.AyarlaAsync(f.Services);
        var (alici, bt) = (Alici("j113"), Alici("j113-bt"));
        await Web.AyarlarPanelTests.AyarAsync(f.Services, (YonetimRaporuServisi.AnahtarAlicilar, alici), ("ItNotificationEmails", bt));
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(f);
        var yanit = await panel.PostAsync("api/Settings/yonetim-raporu/gonder", null);
        Assert.True((await yanit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("basarili").GetBoolean());
        Assert.NotEmpty(await PostalarAsync(alici, "Yönetim raporu"));
        Assert.DoesNotContain(Posta.Oku(bt).Select(Metin), m => m.Contains("Yönetim raporu"));
    }

    [Fact]
    public async Task J117_UzunSuredirCevrimdisi_KontrolDondururTesisAlicisinaPostalanir()
    {
        var f = sunucu.Lisansli;
        await Posta.AyarlaAsync(f.Services);
        var alici = Alici("j117");
        await Web.AyarlarPanelTests.AyarAsync(f.Services, (CevrimdisiUyariServisi.AnahtarGun, "1"));
        var ajan = await TesisliAjanAsync(f.Services, alici, a => a.LastSeen = DateTimeOffset.UtcNow.AddDays(-3));
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(f);
        var sonuc = await (await panel.PostAsync("api/Settings/cevrimdisi/kontrol", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(sonuc.GetProperty("makine").GetInt32() >= 1);
        Assert.NotEmpty(await PostalarAsync(alici, ajan.MachineName));
    }

    [Fact]
    public async Task J118_BasarisizDagitim_BtListesinePostalanir()
    {
        var f = sunucu.Lisansli;
        await Posta.AyarlaAsync(f.Services);
        var alici = Alici("j118");
        await Web.AyarlarPanelTests.AyarAsync(f.Services, ("EventNotificationEnabled", "true"), ("EventNotificationTypes", "deployment-fail"), ("ItNotificationEmails", alici));
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(f);
        var yanit = await panel.PostAsJsonAsync("api/Deployment/deploy", new DeploymentRequest { TargetHost = "127.0.0.1", Username = "yonetici", Password = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, yanit.StatusCode);
        Assert.NotEmpty(await PostalarAsync(alici, "127.0.0.1"));
    }

    [Fact]
    public async Task J119_SaglikKapisi_VeritabaniYoksa503()
    {
        using (var istemci = sunucu.CreateClient())
        {
            var iyi = await istemci.GetAsync("health");
            Assert.Equal(HttpStatusCode.OK, iyi.StatusCode);
        }
        var opts = new DbContextOptionsBuilder<MerkezKontrolDbContext>()
            .UseMySql("Server=127.0.0.1;Port=1;Database=yok;User=mk;Password=mk;", ServerVersion.Parse("10.11.0-mariadb")).Options;
        await using (var kapali = sunucu.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
                         s.AddSingleton<IDbContextFactory<MerkezKontrolDbContext>>(new KapaliVeritabani(opts)))))
        {
            var yanit = await kapali.CreateClient().GetAsync("health");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, yanit.StatusCode);
            Assert.Equal("kritik", (await yanit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("durum").GetString());
        }

    }

    private sealed class KapaliVeritabani(DbContextOptions<MerkezKontrolDbContext> o) : IDbContextFactory<MerkezKontrolDbContext>
    {
        public MerkezKontrolDbContext CreateDbContext() => new(o);
    }

    [Fact]
    public async Task J121_Hazirlik_SmtpBosKritik()
    {
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        await Web.AyarlarPanelTests.AyarAsync(sunucu.Services, ("SmtpHost", ""));
        try
        {
            var liste = await panel.GetFromJsonAsync<List<JsonElement>>("api/Settings/hazirlik");
            Assert.Contains(liste!, k => k.GetProperty("baslik").GetString() == "E-posta gönderimi" && k.GetProperty("durum").GetString() == "kritik");
        }
        finally { await Posta.AyarlaAsync(sunucu.Services); }
        var sonra = await panel.GetFromJsonAsync<List<JsonElement>>("api/Settings/hazirlik");
        Assert.Contains(sonra!, k => k.GetProperty("baslik").GetString() == "E-posta gönderimi" && k.GetProperty("durum").GetString() == "tamam");
    }

    [Fact]
    public async Task J111_DisaAktarmalar_BaslikSatirliXlsx()
    {
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu);
        foreach (var tur in new[] { "software-inventory", "usb-logs", "session-logs", "alert-logs" })
        {
            var yanit = await panel.GetAsync("api/Export/" + tur);
            Assert.Equal(HttpStatusCode.OK, yanit.StatusCode);
            using var kitap = new XLWorkbook(await yanit.Content.ReadAsStreamAsync());
            var baslik = kitap.Worksheets.First().Row(1);
            Assert.False(baslik.Cell(1).IsEmpty(), tur);
        }
    }
}
