using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using MerkezKontrol.Agent.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging.Abstractions;

namespace MerkezKontrol.Agent.Tests;

/// <summary>Yazılım dağıtımı, toplu kaldırma, self-servis portalı ve dosya gönderimi: panelden ajana ve geri.</summary>
[Collection(AjanKoleksiyonu.Ad)]
public sealed class AjanYazilimTests
{
    private readonly SunucuFixture _f;

    public AjanYazilimTests(SunucuFixture f) => _f = f;

    private static string Ek() => Guid.NewGuid().ToString("N").Substring(0, 6);

    private async Task<JsonElement> Json(string adres) => JsonDocument.Parse(await _f.Panel.GetStringAsync(adres)).RootElement;

    private async Task<JsonElement> GonderAsync(HttpResponseMessage yanit)
    {
        var govde = await yanit.Content.ReadAsStringAsync();
        Assert.True(yanit.IsSuccessStatusCode, govde);
        return JsonDocument.Parse(govde).RootElement;
    }

    private async Task<int> PaketYukleAsync(string ad, bool selfServis)
    {
        using var icerik = new MultipartFormDataContent
        {
            { new ByteArrayContent(Encoding.ASCII.GetBytes("MZ kurulum dosyası")), "file", "kurulum.exe" },
            { new StringContent(JsonSerializer.Serialize(new { Name = ad, Version = "1.0", InstallerType = "EXE",
                SilentInstallArgs = "/S", IsSelfService = selfServis })), "metadata" },
        };
        await GonderAsync(await _f.Panel.PostAsync("api/SoftwarePackage/upload", icerik));
        return (await Json("api/SoftwarePackage")).EnumerateArray().Single(p => p.GetProperty("name").GetString() == ad).GetProperty("id").GetInt32();
    }

    [Fact]
    public async Task J52_PaneldenDagitilanPaketAjandaBirSonaUlasir()
    {
        var ad = "J52 " + Ek();
        var paketId = await PaketYukleAsync(ad, false);
        var gorev = await GonderAsync(await _f.Panel.PostAsync("api/SoftwarePackage/tasks", new StringContent(JsonSerializer.Serialize(
            new { name = ad, packageId = paketId, deployMode = "Immediate", agentIds = new[] { _f.Ajan.AgentId }, serverUrl = _f.Url }),
            Encoding.UTF8, "application/json")));
        var gorevId = gorev.GetProperty("id").GetInt32();

        // Sayfanın yaptığı gibi: görev kaydından sonra hub üzerinden DeploySoftware.
        var panelHub = await AjanMakineTests.PanelBaglan(_f.Url);
        try
        {
            var sonuc = await panelHub.InvokeAsync<string>("DeploySoftware", _f.Ajan.AgentId, paketId,
                $"{_f.Url}/api/SoftwarePackage/download/{paketId}", "kurulum.exe", "/S", "EXE");
            Assert.Equal("sent", sonuc);
            var son = await _f.Bekle(async () => (await Json($"api/SoftwarePackage/tasks/{gorevId}/deployments")).EnumerateArray().Single(),
                d => d.GetProperty("status").GetString() is "Completed" or "Failed" && d.GetProperty("resultMessage").GetString() != "", 90);
            // Mono'da Windows kurulumu çalışmaz: görev ajanın bildirdiği sebeple biter.
            Assert.Equal("Failed", son.GetProperty("status").GetString());
            Assert.False(string.IsNullOrEmpty(son.GetProperty("resultMessage").GetString()));
        }
        finally { await panelHub.DisposeAsync(); }
    }

    [Fact]
    public void J52_KuruluDenetimi_AdIcindekiKisaUygulamaAdiyaEslesmez()
    {
        var ad = "Mkz" + Ek();
        var yol = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ad;
        using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(yol)) k.SetValue("DisplayName", ad);
        try
        {
            var servis = new InstalledSoftwareListService();
            Assert.True(servis.IsAlreadyInstalled("Name", ad, null));
            Assert.False(servis.IsAlreadyInstalled("Name", ad + "pad Qxeditor", null));
        }
        finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(yol, false); }
    }

    [Fact]
    public async Task J57_TopluKaldirmaGoreviHedefBasinaSonuclanir()
    {
        var anahtar = "YokBoyleProgram" + Ek();
        var gorev = await GonderAsync(await _f.Panel.PostAsync("api/YazilimKaldirma", new StringContent(JsonSerializer.Serialize(
            new { keyword = anahtar, appName = anahtar, agentIds = new[] { _f.Ajan.AgentId } }), Encoding.UTF8, "application/json")));
        Assert.Equal(1, gorev.GetProperty("gonderilen").GetInt32());
        var id = gorev.GetProperty("id").GetInt32();
        var hedef = await _f.Bekle(async () => (await Json($"api/YazilimKaldirma/{id}")).EnumerateArray().Single(),
            h => h.GetProperty("durum").GetString() is not ("bekliyor" or "gonderildi"));
        Assert.Equal("bulunamadi", hedef.GetProperty("durum").GetString());
        Assert.Contains(anahtar, hedef.GetProperty("mesaj").GetString());
        var ozet = (await Json("api/YazilimKaldirma")).EnumerateArray().Single(g => g.GetProperty("id").GetInt32() == id);
        Assert.Equal(0, ozet.GetProperty("bekleyen").GetInt32());
        Assert.Equal(1, ozet.GetProperty("sorunlu").GetInt32());
    }

    [Fact]
    public async Task J58_SelfServisPortaliIsaretliPaketiListeler()
    {
        var ad = "J58 Portal " + Ek();
        await PaketYukleAsync(ad, true);
        await PaketYukleAsync("J58 Gizli " + Ek(), false);

        SelfServiceForm? form = null;
        var hazir = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            form = new SelfServiceForm(_f.Url, new SoftwareInstallerService(), new InstalledSoftwareListService(), NullLogger.Instance);
            form.Shown += (_, _) => hazir.Set();
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(hazir.Wait(TimeSpan.FromSeconds(60)), "Portal penceresi açılmadı");
        try
        {
            var alan = typeof(SelfServiceForm).GetField("_packages", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var liste = await _f.Bekle(() => Task.FromResult((List<SelfServiceForm.SelfServicePackage>?)alan.GetValue(form)),
                l => l!.Any(p => p.Name == ad), 60);
            Assert.DoesNotContain(liste!, p => p.Name.StartsWith("J58 Gizli"));
        }
        finally
        {
            form!.BeginInvoke(new Action(form.Close));
            ui.Join(TimeSpan.FromSeconds(20));
        }
    }

    [Fact]
    public async Task J59_GonderilenDosyaAjandaYazilir_YenidenTekrarGonderir()
    {
        var klasor = @"C:\Temp\mk-j59-" + Ek();
        try
        {
            using var icerik = new MultipartFormDataContent
            {
                { new ByteArrayContent(Encoding.UTF8.GetBytes("merhaba ajan")), "file", "test.txt" },
                { new StringContent("J59 dosyası"), "name" },
                { new StringContent(klasor), "targetPath" },
                { new StringContent("false"), "overwrite" },
                { new StringContent(_f.Ajan.AgentId), "agentIds" },
            };
            var dagitim = await GonderAsync(await _f.Panel.PostAsync("api/DosyaDagitim", icerik));
            var id = dagitim.GetProperty("dagitimId").GetInt32();
            Assert.Equal(1, dagitim.GetProperty("gonderilen").GetInt32());

            async Task<JsonElement> Hedef() => (await Json($"api/DosyaDagitim/{id}")).GetProperty("hedefler").EnumerateArray().Single();
            var hedef = await _f.Bekle(Hedef, h => h.GetProperty("status").GetString() is "Başarılı" or "Hata");
            Assert.True(hedef.GetProperty("status").GetString() == "Başarılı", hedef.ToString());
            // Mono'da "C:\..." ajanın çalışma klasörü altında bir klasör adıdır.
            Assert.Equal("merhaba ajan", File.ReadAllText(Path.Combine(Path.GetFullPath(klasor), "test.txt")));

            // "Yeniden" hata almış hedefe tekrar gönderir; üzerine yazma kapalı olduğundan ajan bu kez reddeder.
            SunucuFixture.Mysql($"UPDATE {_f.Veritabani}.dosya_dagitim_hedefleri SET status='Hata' WHERE dagitim_id={id}");
            var yeniden = await GonderAsync(await _f.Panel.PostAsync($"api/DosyaDagitim/{id}/yeniden", null));
            Assert.Equal(1, yeniden.GetProperty("gonderilen").GetInt32());
            hedef = await _f.Bekle(Hedef, h => (h.GetProperty("message").GetString() ?? "").Contains("üzerine yazma kapalı"));
            Assert.Equal("Hata", hedef.GetProperty("status").GetString());
        }
        finally { try { Directory.Delete(Path.GetFullPath(klasor), true); } catch { } }
    }
}
