using System.Net;
using System.Net.Http.Json;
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
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>Ajan dağıtımı ve keşif (J14, J42–J48): lisans denetiminin arkasındaki test sunucusunda.</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class DagitimTests(SunucuFabrikasi sunucu)
{
    private WebApplicationFactory<Program> Lisansli => sunucu.Lisansli;
    private static string Ek() => Guid.NewGuid().ToString("N")[..6];

    private Task AyarAsync(params (string, string?)[] ayarlar) => Web.AyarlarPanelTests.AyarAsync(Lisansli.Services, ayarlar);

    /// <summary>Arka planda yazılan kaydı en çok 20 sn bekler.</summary>
    private Task<T> BekleAsync<T>(Func<MerkezKontrolDbContext, Task<T>> oku, Func<T, bool> tamam) =>
        PolitikaOrtami.BekleAsync(() => PolitikaOrtami.VtAsync(Lisansli, oku), tamam, 20);

    [Fact]
    public async Task J14_ServisYenidenBaslatma_HerBilgisayarIcinSunucununSonucu()
    {
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Lisansli);
        var yanit = await panel.PostAsJsonAsync("api/Agents/remote-restart-service", new { hostNames = new[] { "PC-A", "PC-B", "-x y" } });
        var sonuc = await yanit.Content.ReadFromJsonAsync<List<JsonElement>>();
        Assert.Equal(3, sonuc!.Count);
        // Panelin okuduğu adlar: host, success, message. sc.exe burada yok: kendi hata yolu.
        foreach (var r in sonuc.Take(2))
        {
            Assert.False(r.GetProperty("success").GetBoolean());
            Assert.NotEmpty(r.GetProperty("message").GetString()!);
        }
        Assert.Equal("PC-B", sonuc[1].GetProperty("host").GetString());
        Assert.Equal("Geçersiz bilgisayar adı.", sonuc[2].GetProperty("message").GetString());
    }

    [Fact]
    public async Task J42_EtkiAlani_KimlikSaklanirSenkronKayitliKimlikleCalisirPingYerelAdresiBulur()
    {
        var ad = $"corp{Ek()}.test";
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Lisansli);
        (await panel.PostAsJsonAsync("api/AdDiscovery/domains", new DomainConfig { Name = ad, Type = "AD", Username = "tarayici", Password = "Gizli-1", IsActive = true })).EnsureSuccessStatusCode();
        var alanlar = await panel.GetFromJsonAsync<List<DomainConfig>>("api/AdDiscovery/domains");
        var alan = Assert.Single(alanlar!, d => d.Name == ad);
        Assert.Equal("tarayici", alan.Username);
        Assert.Equal("", alan.Password);

        // Panel, GET domains'in boş verdiği parolayla eşitler: sunucu alanın kayıtlı kimliğini kullanır (400 değil).
        var senkron = await panel.PostAsJsonAsync("api/AdDiscovery/sync", new { domain = alan.Name, username = alan.Username, password = alan.Password });
        Assert.Equal(HttpStatusCode.OK, senkron.StatusCode);
        Assert.Equal(ad, (await senkron.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("domain").GetString());

        var ping = await panel.PostAsJsonAsync("api/AdDiscovery/bulk-ping", new[] { "127.0.0.1" });
        Assert.True((await ping.Content.ReadFromJsonAsync<Dictionary<string, bool>>())!["127.0.0.1"]);
    }

    [Fact]
    public async Task J43_OtomatikDagitim_IlkSenkronDegilYeniBilgisayaraDagitimKaydiYazar()
    {
        var ek = Ek();
        using var servisler = Lisansli.Services.CreateScope();
        var kesif = servisler.ServiceProvider.GetRequiredService<IAdComputerDiscoveryService>();
        await AyarAsync(("AutoDeployNewComputers", "true"), ("DeployUsername", "dagitici"), ("DeployPassword", "Gizli-1"));
        try
        {
            AdComputer Pc(string ad) => new() { Name = ad, DnsHostName = ad, Domain = "oto.test", IsEnabled = true };
            await kesif.PersistDiscoveredComputersAsync("oto.test", [Pc("ILK-" + ek)]);
            await kesif.PersistDiscoveredComputersAsync("oto.test", [Pc("ILK-" + ek), Pc("YENI-" + ek)]);

            var kayit = Assert.Single(await BekleAsync(db => db.DeploymentLogs.Where(l => l.TargetHost.EndsWith(ek)).ToListAsync(), l => l.Count > 0));
            Assert.Equal("YENI-" + ek, kayit.TargetHost);
            Assert.Equal(DagitimKaydi.Otomatik, kayit.DeployedBy);
            Assert.False(kayit.Success);
            Assert.NotEmpty(kayit.Message);
        }
        finally
        {
            await AyarAsync(("AutoDeployNewComputers", null), ("DeployUsername", null), ("DeployPassword", null));
        }
    }

    [Fact]
    public async Task J44_IpGrubu_HataliAgReddedilirGrubunBilgisayarlariBulunur()
    {
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Lisansli);
        Assert.Equal(HttpStatusCode.BadRequest, (await panel.PostAsJsonAsync("api/IpGroup", new { name = "Bozuk", subnets = "10.0.0.0/99", groupType = "mixed" })).StatusCode);

        var grup = await (await panel.PostAsJsonAsync("api/IpGroup", new { name = "Lab-" + Ek(), subnets = "127.0.0.0/30,127.0.0.4/31", groupType = "mixed" })).Content.ReadFromJsonAsync<JsonElement>();
        var bulunan = await panel.GetStringAsync($"api/IpGroup/{grup.GetProperty("id").GetInt32()}/discover-computers");
        Assert.Contains("127.0.0.1", bulunan);
        // DNS adı olmayan iki makine adresleriyle listelenir (ilk noktada kesilip aynı adı almaz).
        Assert.Contains("\"name\":\"127.0.0.4\"", bulunan);
        Assert.Contains("\"name\":\"127.0.0.5\"", bulunan);
    }

    [Fact]
    public async Task J45_TopluDagitim_HesapYoksaSebebiyleReddedilirVarsaIsHerHedefinSonucunuBaslatanaBildirir()
    {
        await AyarAsync(("DeployUsername", null));
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Lisansli);
        var ek = Ek();
        var hedefler = new[] { "DGT1-" + ek, "DGT2-" + ek };

        var red = await panel.PostAsJsonAsync("api/NetworkScan/deploy-batch", new { hosts = hedefler });
        Assert.Equal(HttpStatusCode.BadRequest, red.StatusCode);
        Assert.Contains("Dağıtım kullanıcısı tanımlı değil", await red.Content.ReadAsStringAsync());

        var ilerleme = new List<string>();
        await using var hub = await Web.MakineDetayPanelTests.HubAsync(Lisansli, panel.DefaultRequestHeaders.GetValues("Cookie").Single());
        hub.On<JsonElement>("AgentDeployProgress", e => { lock (ilerleme) ilerleme.Add(e.GetRawText()); });

        var kabul = await (await panel.PostAsJsonAsync("api/NetworkScan/deploy-batch", new { hosts = hedefler, adminUser = "yonetici", adminPass = "Gizli-1" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(2, kabul.GetProperty("queuedCount").GetInt32());
        var isNo = kabul.GetProperty("jobId").GetString()!;

        var isDurumu = await PolitikaOrtami.BekleAsync(async () => (await panel.GetFromJsonAsync<List<JsonElement>>("api/NetworkScan/deploy-batch/jobs"))!
            .First(i => i.GetProperty("jobId").GetString() == isNo), i => i.GetProperty("results").GetArrayLength() == 2, 30);
        var sonuclar = isDurumu.GetProperty("results").EnumerateArray().ToList();
        Assert.Equal(2, sonuclar.Count);
        Assert.All(sonuclar, r => Assert.False(r.GetProperty("success").GetBoolean()));
        lock (ilerleme) Assert.Contains(ilerleme, e => e.Contains(hedefler[0]));
    }

    [Fact]
    public async Task J46_DagitimIsleri_KapsamliBaskaKullaniciGormez()
    {
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Lisansli);
        var ek = Ek();
        var isNo = (await (await panel.PostAsJsonAsync("api/NetworkScan/deploy-batch", new { hosts = new[] { "YD-" + ek }, adminUser = "y", adminPass = "p" }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString();

        // Bir tesise kapsamlı operatör bu işi görmez.
        var kullanici = "kapsamli" + ek;
        var tesis = await (await panel.PostAsJsonAsync("api/Facility", new { code = "K" + ek, name = "Kapsam " + ek, isActive = true, note = "" })).Content.ReadFromJsonAsync<JsonElement>();
        using (var kapsam = Lisansli.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            var admin = await db.AppUsers.AsNoTracking().FirstAsync(u => u.Username == "admin");
            var rol = new AppRoleEntity { Name = "Dagitim-" + ek, RolePermissions = [new AppRolePermissionEntity { Permission = "deploy.view" }] };
            var u = new AppUserEntity { Username = kullanici, PasswordHash = admin.PasswordHash, IsAdUser = false, ParolaDegisme = DateTime.UtcNow };
            u.UserRoles.Add(new AppUserRoleEntity { Role = rol });
            db.AppUsers.Add(u);
            await db.SaveChangesAsync();
            db.UserFacilities.Add(new UserFacilityEntity { UserId = u.Id, FacilityId = tesis.GetProperty("id").GetInt32() });
            await db.SaveChangesAsync();
        }
        using var baska = await SunucuFabrikasi.GirisYapmisIstemciAsync(Lisansli, kullanici);
        Assert.DoesNotContain(isNo!, await baska.GetStringAsync("api/NetworkScan/deploy-batch/jobs"));
    }

    [Fact]
    public async Task J47_ElleKurulum_BetikSunucuyuVeAnahtariTasirPaketExeYoksa404()
    {
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Lisansli);
        var anahtar = await PolitikaOrtami.AnahtarAsync(Lisansli);
        var betik = await panel.GetStringAsync("api/Agents/install-script?serverUrl=" + Uri.EscapeDataString("http://127.0.0.1:5999"));
        Assert.Contains("http://127.0.0.1:5999", betik);
        Assert.Contains($"$AgentSecret = '{anahtar}'", betik);

        var paket = await panel.GetAsync("api/Agents/install-package?serverUrl=" + Uri.EscapeDataString("http://127.0.0.1:5999"));
        Assert.Equal(HttpStatusCode.NotFound, paket.StatusCode);
        Assert.Contains("Agent EXE bulunamadı", await paket.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task J12_AjanIndirme_GovdeGonderilirkenUcIndirmeYerTutar()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "AgentInstaller", "MerkezKontrol.Agent.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllBytes(exe, new byte[4 << 20]);
        var ajan = await PolitikaOrtami.AjanIstemcisiAsync(Lisansli);
        var surenler = new List<HttpResponseMessage>();
        try
        {
            // Gövdesi okunmayan üç indirme, gönderim sürdükçe üç yeri tutar; dördüncüsü bekler.
            for (var i = 0; i < 3; i++)
                surenler.Add(await ajan.GetAsync("api/Agents/agent-download", HttpCompletionOption.ResponseHeadersRead));
            using (var kisa = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ajan.GetAsync("api/Agents/agent-download", kisa.Token));
            surenler.ForEach(y => y.Dispose());
            Assert.Equal(4 << 20, (await ajan.GetByteArrayAsync("api/Agents/agent-download")).Length);
        }
        finally
        {
            surenler.ForEach(y => y.Dispose());
            File.Delete(exe);
        }
    }

    [Fact]
    public async Task J48_TesisKayitAnahtari_BetikteYerAlirAjaniTesiseKoyarSilinenAnahtarReddedilir()
    {
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Lisansli);
        var ek = Ek();
        var kod = "T" + ek;
        var tesisId = (await (await panel.PostAsJsonAsync("api/Facility", new { code = kod, name = "Tesis " + ek, isActive = true, note = "" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        var anahtar = (await (await panel.PostAsync($"api/Facility/{tesisId}/enrollment-key", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("key").GetString()!;
        var betik = await panel.GetStringAsync($"api/Agents/install-script?serverUrl={Uri.EscapeDataString("http://127.0.0.1:5999")}&tesis={kod}");
        Assert.Contains($"$AgentSecret = '{anahtar}'", betik);
        Assert.Contains(kod, betik);

        Task<HubConnection> Ajan() => Web.MakineDetayPanelTests.HubAsync(Lisansli, ajanAnahtari: anahtar);
        var kalp = new AgentHeartbeat { AgentId = "j48-" + ek, MachineName = "J48PC" + ek, OsVersion = "test", TesisKodu = kod };
        await using (var ajan = await Ajan())
            await ajan.InvokeAsync("AgentHeartbeat", kalp);
        var kayitli = await BekleAsync(db => db.Agents.AsNoTracking().FirstOrDefaultAsync(a => a.AgentId == kalp.AgentId), a => a?.FacilityId is not null);
        Assert.Equal(tesisId, kayitli!.FacilityId);

        (await panel.DeleteAsync($"api/Facility/{tesisId}/enrollment-key")).EnsureSuccessStatusCode();
        await using var eski = await Ajan();
        await Assert.ThrowsAsync<HubException>(() => eski.InvokeAsync("AgentHeartbeat", kalp));
    }
}
