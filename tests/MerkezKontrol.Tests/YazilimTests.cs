using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>Yazılım deposu, envanter, yama kataloğu ve lisans işleri (lisans denetiminin arkasında).</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class YazilimTests(SunucuFabrikasi sunucu)
{
    private WebApplicationFactory<Program> Sunucu => sunucu.Lisansli;
    private static string Ek() => Guid.NewGuid().ToString("N")[..6];

    private Task<T> VtAsync<T>(Func<MerkezKontrolDbContext, Task<T>> is_) => PolitikaOrtami.VtAsync(Sunucu, is_);

    private Task<HubConnection> AjanAsync(string agentId, string makine) =>
        PolitikaOrtami.SahteAjanAsync(Sunucu, new AgentHeartbeat { AgentId = agentId, MachineName = makine, OsVersion = "test" });

    private static HardwareInventory Envanter(string agentId, params (string Ad, string Surum)[] yazilimlar) => new()
    {
        AgentId = agentId,
        InstalledSoftware = yazilimlar.Select(y => new InstalledSoftwareInfo { Name = y.Ad, Version = y.Surum, Publisher = "Test" }).ToList(),
    };

    private static async Task<T> BekleAsync<T>(Func<Task<T>> oku, Func<T, bool> tamam, int saniye = 30)
    {
        var deger = await PolitikaOrtami.BekleAsync(oku, tamam, saniye);
        Assert.True(tamam(deger), "Beklenen durum oluşmadı: " + JsonSerializer.Serialize(deger));
        return deger;
    }

    [Fact]
    public async Task J50_EkDosya_AjaninListesindeGorunur()
    {
        var paket = await VtAsync(async db =>
        {
            var p = new SoftwarePackageEntity { Name = "J50-" + Ek(), FileName = "j50.exe", InstallerType = "EXE", IsActive = true };
            db.SoftwarePackages.Add(p);
            await db.SaveChangesAsync();
            return p;
        });
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Sunucu);
        using var icerik = new MultipartFormDataContent
        {
            { new ByteArrayContent("[ayar]\nsunucu=merkez\n"u8.ToArray()), "file", "config.ini" },
            { new StringContent(@"C:\Program Files\J50"), "targetPath" },
            { new StringContent("sonra"), "copyPhase" },
            { new StringContent("True"), "overwrite" },
        };
        (await panel.PostAsync($"api/SoftwarePackage/{paket.Id}/ek-dosya", icerik)).EnsureSuccessStatusCode();

        using var ajan = await PolitikaOrtami.AjanIstemcisiAsync(Sunucu);
        var liste = await ajan.GetFromJsonAsync<JsonElement>($"api/SoftwarePackage/{paket.Id}/ek-dosyalar/ajan");
        var dosya = Assert.Single(liste.EnumerateArray());
        Assert.Equal("config.ini", dosya.GetProperty("fileName").GetString());
        Assert.Equal(@"C:\Program Files\J50", dosya.GetProperty("targetPath").GetString());
        var indir = await ajan.GetStringAsync($"api/SoftwarePackage/ek-dosya/{dosya.GetProperty("id").GetInt32()}/indir");
        Assert.Contains("sunucu=merkez", indir);
    }

    [Fact]
    public async Task J52_Gorev_IptalEdilirVeUcSaattenEskiDagitimBasarisizSayilir()
    {
        var ek = Ek();
        var paketId = await VtAsync(async db =>
        {
            var p = new SoftwarePackageEntity { Name = "J52-" + ek, FileName = "j52.exe", InstallerType = "EXE", IsActive = true };
            db.SoftwarePackages.Add(p);
            db.Agents.Add(new AgentEntity { AgentId = "j52-" + ek, MachineName = "J52PC-" + ek });
            await db.SaveChangesAsync();
            return p.Id;
        });
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Sunucu);
        var gorev = await (await panel.PostAsJsonAsync("api/SoftwarePackage/tasks",
            new { name = "J52 görevi", packageId = paketId, deployMode = "Immediate", agentIds = new[] { "j52-" + ek } }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var gorevId = gorev.GetProperty("id").GetInt32();
        Assert.Equal("J52 görevi", gorev.GetProperty("name").GetString());

        (await panel.PostAsync($"api/SoftwarePackage/tasks/{gorevId}/cancel", null)).EnsureSuccessStatusCode();
        var dagitimlar = await panel.GetFromJsonAsync<JsonElement>($"api/SoftwarePackage/tasks/{gorevId}/deployments");
        Assert.All(dagitimlar.EnumerateArray(), d => Assert.Equal("Cancelled", d.GetProperty("status").GetString()));

        // Üç saatten uzun süredir "Downloading" kalan dağıtım takip servisinin turunda başarısız olur.
        var asiliId = await VtAsync(async db =>
        {
            var d = new SoftwareDeploymentEntity { PackageId = paketId, AgentId = "j52-" + ek, MachineName = "J52PC-" + ek,
                Status = "Downloading", CreatedAt = DateTimeOffset.UtcNow.AddHours(-4) };
            db.SoftwareDeployments.Add(d);
            await db.SaveChangesAsync();
            return d.Id;
        });
        var servis = Sunucu.Services.GetServices<IHostedService>().OfType<DagitimTakipServisi>().Single();
        await (Task)typeof(DagitimTakipServisi).GetMethod("BirTurAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(servis, [CancellationToken.None])!;
        var asili = await VtAsync(db => db.SoftwareDeployments.AsNoTracking().SingleAsync(d => d.Id == asiliId));
        Assert.Equal("Failed", asili.Status);
        Assert.Contains("3 saattir yanıt vermedi", asili.ResultMessage);
    }

    [Fact]
    public async Task J53_IkiEnvanterArasindakiKurulumDegisiklikOlurVeIzlemeListesiPostaAtar()
    {
        var ek = Ek();
        var alici = $"j53-{ek}@test.local";
        await Posta.AyarlaAsync(Sunucu.Services);
        await VtAsync(async db =>
        {
            var tesis = new FacilityEntity { Code = "J53" + ek, Name = "J53 Tesis " + ek, Email = alici };
            db.Facilities.Add(tesis);
            await db.SaveChangesAsync();
            db.Agents.Add(new AgentEntity { AgentId = "j53-" + ek, MachineName = "J53PC-" + ek, FacilityId = tesis.Id });
            var ayar = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == YazilimDegisiklikServisi.AnahtarIzlemeListesi);
            if (ayar is null) db.AppSettings.Add(new AppSettingEntity { Key = YazilimDegisiklikServisi.AnahtarIzlemeListesi, Value = "UzakMasa" });
            else ayar.Value = "UzakMasa";
            return await db.SaveChangesAsync();
        });
        await using var hub = await AjanAsync("j53-" + ek, "J53PC-" + ek);
        await hub.InvokeAsync("ReportInventory", Envanter("j53-" + ek, ("Not Defteri", "1.0")));
        await hub.InvokeAsync("ReportInventory", Envanter("j53-" + ek, ("Not Defteri", "1.0"), ("UzakMasa Pro " + ek, "15.2")));

        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Sunucu);
        var degisiklikler = await panel.GetFromJsonAsync<JsonElement>("api/Agents/yazilim-degisiklikleri?gun=1&ara=" + ek);
        var satir = Assert.Single(degisiklikler.EnumerateArray());
        Assert.Equal("UzakMasa Pro " + ek, satir.GetProperty("yazilimAdi").GetString());
        Assert.Equal("J53PC-" + ek, satir.GetProperty("machineName").GetString());

        var posta = Assert.Single(await Posta.BekleAsync(alici));
        Assert.Contains("UzakMasa Pro " + ek, posta);
    }

    [Fact]
    public async Task J55_KatalogStandIndenArananPaketDepoyaGirer_BozukOzetReddedilir()
    {
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Sunucu);
        var ara = await panel.GetFromJsonAsync<JsonElement>("api/YamaKatalog/ara?q=ornek");
        Assert.True(ara.GetProperty("dizinVar").GetBoolean(), ara.ToString());
        var bulunan = ara.GetProperty("paketler").EnumerateArray().Select(p => p.GetProperty("id").GetString()).ToList();
        Assert.Contains("Ornek.Arac", bulunan);
        var bilgi = await panel.GetFromJsonAsync<JsonElement>("api/YamaKatalog/bilgi?id=Ornek.Arac");
        Assert.True(bilgi.GetProperty("uygun").GetBoolean(), bilgi.ToString());
        Assert.Equal("2.1.0", bilgi.GetProperty("sonSurum").GetString());

        var ekle = await (await panel.PostAsJsonAsync("api/YamaKatalog/depoya-ekle", new { id = "Ornek.Arac" }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(ekle.GetProperty("uygun").GetBoolean(), ekle.ToString());
        var paket = await BekleAsync(async () => (await panel.GetFromJsonAsync<JsonElement>("api/SoftwarePackage"))
            .EnumerateArray().FirstOrDefault(p => p.GetProperty("name").GetString() == "Ornek Arac"), p => p.ValueKind == JsonValueKind.Object);
        Assert.Equal("2.1.0", paket.GetProperty("version").GetString());
        Assert.Equal("/S", paket.GetProperty("silentInstallArgs").GetString());

        var bozuk = await (await panel.PostAsJsonAsync("api/YamaKatalog/depoya-ekle", new { id = "Ornek.BozukOzet" }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(bozuk.GetProperty("uygun").GetBoolean(), bozuk.ToString());
        var satir = await BekleAsync(async () => (await panel.GetFromJsonAsync<JsonElement>("api/YamaKatalog"))
            .GetProperty("girdiler").EnumerateArray().First(g => g.GetProperty("wingetId").GetString() == "Ornek.BozukOzet"),
            g => g.GetProperty("indirmeDurumu").GetString() != "indiriliyor");
        Assert.Equal("hata", satir.GetProperty("indirmeDurumu").GetString());
        Assert.Contains("SHA256", satir.GetProperty("indirmeHatasi").GetString());
        Assert.Equal(JsonValueKind.Null, satir.GetProperty("paketId").ValueKind);
    }

    [Fact]
    public async Task J56_LisansAsimi_KurulumSayisiVeOzetteGorunur()
    {
        var ek = Ek();
        await using (var hub1 = await AjanAsync("j56a-" + ek, "J56A-" + ek))
            await hub1.InvokeAsync("ReportInventory", Envanter("j56a-" + ek, ("Ofis" + ek + " 2021", "16.0")));
        await using (var hub2 = await AjanAsync("j56b-" + ek, "J56B-" + ek))
            await hub2.InvokeAsync("ReportInventory", Envanter("j56b-" + ek, ("Ofis" + ek + " 2019", "15.0"), ("Baska", "1")));

        // Envanter listesi beş dakika önbellekte tutulur; başka bir testin doldurduğu liste boşaltılır.
        ((System.Collections.IDictionary)typeof(MerkezKontrol.Server.Controllers.LisansController)
            .GetField("_envanterOnbellek", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        using var panel = await SunucuFabrikasi.GirisYapmisIstemciAsync(Sunucu);
        (await panel.PostAsJsonAsync("api/Lisans", new { name = "Ofis " + ek, matchKeyword = "Ofis" + ek, ownedCount = 1 })).EnsureSuccessStatusCode();
        var lisans = (await panel.GetFromJsonAsync<JsonElement>("api/Lisans")).EnumerateArray()
            .Single(l => l.GetProperty("name").GetString() == "Ofis " + ek);
        Assert.Equal(2, lisans.GetProperty("kurulu").GetInt32());
        Assert.True(lisans.GetProperty("asim").GetBoolean());
        Assert.Equal(-1, lisans.GetProperty("fark").GetInt32());
        Assert.True((await panel.GetFromJsonAsync<JsonElement>("api/Lisans/ozet")).GetProperty("asim").GetInt32() >= 1);
        var makineler = await panel.GetFromJsonAsync<JsonElement>($"api/Lisans/{lisans.GetProperty("id").GetInt32()}/makineler");
        Assert.Equal(["J56A-" + ek, "J56B-" + ek], makineler.EnumerateArray().Select(m => m.GetProperty("machineName").GetString()).Order());
    }

    [Fact]
    public void Kurallar_AdSadelestirmeYeniSurumVeKurulumReddi()
    {
        Assert.Equal("7zip", WingetDizinServisi.AdSadelestir("7-Zip 23.01 (x64)"));
        Assert.Equal("google", WingetDizinServisi.YayinciSadelestir("Google LLC"));
        Assert.Equal("Mozilla Firefox", YamaKatalogServisi.TemelAd("Mozilla Firefox 128.0 (x64 tr)"));
        Assert.True(YamaKatalogServisi.YeniMi(new YamaKatalogEntity { SonSurum = "1.10", DepodakiSurum = "1.9" }));
        Assert.False(YamaKatalogServisi.YeniMi(new YamaKatalogEntity { SonSurum = "1.9", DepodakiSurum = "1.9.0" }));
        Assert.Contains("kullanıcı başına", YamaKatalogServisi.KurulumReddi(new("x64", "inno", "user", "", true, true)));
        Assert.Contains("sessiz", YamaKatalogServisi.KurulumReddi(new("x64", "exe", "machine", "", false, true)));
        Assert.Null(YamaKatalogServisi.KurulumReddi(new("x64", "msi", "", "", false, true)));
    }
}
