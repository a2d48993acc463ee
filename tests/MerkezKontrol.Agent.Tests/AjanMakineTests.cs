using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using MerkezKontrol.Agent.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;

namespace MerkezKontrol.Agent.Tests;

/// <summary>Makine detay sayfasının hub çağrıları: panel bağlantısı → sunucu → ajanın kendi AgentHubClient'ı → isteyen panel.</summary>
[Collection(AjanKoleksiyonu.Ad)]
public sealed class AjanMakineTests : IAsyncLifetime
{
    private readonly SunucuFixture _f;
    private HubConnection _panel = null!;
    private string Id => _f.Ajan.AgentId;

    public AjanMakineTests(SunucuFixture f) => _f = f;

    public async Task InitializeAsync()
    {
        _panel = await PanelBaglan(_f.Url);
        await _f.Ajan.SendHeartbeatAsync();
    }

    public async Task DisposeAsync() => await _panel.DisposeAsync();

    /// <summary>Panelin yaptığı gibi: yönetici girişinin çereziyle hub bağlantısı.</summary>
    internal static async Task<HubConnection> PanelBaglan(string url)
    {
        var cerezler = new CookieContainer();
        using (var http = new HttpClient(new HttpClientHandler { CookieContainer = cerezler }))
        {
            var giris = await http.PostAsync(url + "/api/Auth/login",
                new StringContent("{\"username\":\"admin\",\"password\":\"Ilk-Giris-2026\"}", Encoding.UTF8, "application/json"));
            Assert.True(giris.IsSuccessStatusCode);
        }
        var h = new HubConnectionBuilder().WithUrl(url + "/hubs/meshbridge", o => o.Headers["Cookie"] = cerezler.GetCookieHeader(new Uri(url))).Build();
        await h.StartAsync();
        return h;
    }

    /// <summary>Tetikleyip verilen olayın ilk argümanlarını bekler.</summary>
    private static async Task<object?[]> Olay(HubConnection h, string olay, Type[] turler, Func<Task> tetik, Func<object?[], bool>? uygun = null, int saniye = 60)
    {
        var tcs = new TaskCompletionSource<object?[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (h.On(olay, turler, a => { if (uygun is null || uygun(a)) tcs.TrySetResult(a); return Task.CompletedTask; }))
        {
            await tetik();
            if (await Task.WhenAny(tcs.Task, Task.Delay(saniye * 1000)) != tcs.Task) throw new TimeoutException(olay + " gelmedi");
            return await tcs.Task;
        }
    }

    private static readonly Type[] S2 = { typeof(string), typeof(string) }, S3 = { typeof(string), typeof(string), typeof(string) };

    private async Task<string> Gecmis() => await _f.Panel.GetStringAsync($"api/IslemLog/agent/{Id}?count=200");

    [Fact]
    public async Task J03_EnvanteriYenile_IsteyenPaneleInventoryResponseGelir()
    {
        var a = await Olay(_panel, "InventoryResponse", new[] { typeof(string), typeof(HardwareInventory) },
            () => _panel.InvokeAsync("RequestInventory", Id, true));
        Assert.Equal(Id, a[0]);
        Assert.NotEmpty(((HardwareInventory)a[1]!).NetworkAdapters);
    }

    [Fact]
    public async Task J04_J24_UzakKomut_SonucIsteyeneDonerVeDefterlenir()
    {
        var kilit = await Olay(_panel, "RemoteCommandResult", S3, () => _panel.InvokeAsync("RemoteCommand", Id, "lock", (string?)null));
        Assert.Equal(new object?[] { Id, "lock" }, kilit.Take(2));
        Assert.StartsWith("Hata:", (string)kilit[2]!); // burada cmd.exe yok: ajanın kendi hata yolu

        var komut = await Olay(_panel, "RemoteCommandResult", S3, () => _panel.InvokeAsync("RemoteCommand", Id, "run", "cmd.exe /c hostname"));
        Assert.Equal("run", komut[1]);
        Assert.False(string.IsNullOrWhiteSpace((string)komut[2]!));
        Assert.Contains("komut.calistir", await Gecmis());

        Assert.Equal("", await _panel.InvokeAsync<string>("SendSystemCommand", Id, "logoff:yok-" + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public async Task J16_Hizmetler_ListeVeKomutYanitlanir()
    {
        var liste = await Olay(_panel, "ServiceListResponse", S2, () => _panel.InvokeAsync("RequestServices", Id));
        Assert.Equal(JsonValueKind.Array, JsonDocument.Parse((string)liste[1]!).RootElement.ValueKind);

        var sonuc = await Olay(_panel, "ServiceCommandResult", new[] { typeof(string), typeof(string), typeof(string), typeof(string) },
            () => _panel.InvokeAsync("ServiceCommand", Id, "Spooler", "stop"));
        Assert.Equal(new object?[] { Id, "Spooler", "stop" }, sonuc.Take(3));
        Assert.Contains("servis.komut", await Gecmis());
    }

    [Fact]
    public async Task J17_Surecler_SleepListelenirVeSonlandirilir()
    {
        using var sleep = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false })!;
        var liste = await Olay(_panel, "ProcessListResponse", S2, () => _panel.InvokeAsync("RequestProcessList", Id));
        var satir = JsonDocument.Parse((string)liste[1]!).RootElement.EnumerateArray().Single(p => p.GetProperty("Id").GetInt32() == sleep.Id);
        Assert.Equal("sleep", satir.GetProperty("Name").GetString());

        var sonuc = await Olay(_panel, "KillProcessResult", new[] { typeof(string), typeof(string), typeof(bool), typeof(string) },
            () => _panel.InvokeAsync("KillProcess", Id, sleep.Id, "sleep"));
        Assert.True((bool)sonuc[2]!, (string)sonuc[3]!);
        Assert.True(sleep.WaitForExit(5000));
    }

    [Fact]
    public async Task J18_Baslangic_HkcuRunOgesiDevreDisiBirakilir()
    {
        const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        var ad = "MkTest" + Guid.NewGuid().ToString("N").Substring(0, 6);
        using (var k = Registry.CurrentUser.CreateSubKey(run)) k.SetValue(ad, "/bin/true");
        try
        {
            var liste = await Olay(_panel, "StartupItemsResponse", S2, () => _panel.InvokeAsync("RequestStartupItems", Id));
            var oge = JsonSerializer.Deserialize<List<StartupItemInfo>>((string)liste[1]!)!.Single(s => s.Name == ad);
            Assert.True(oge.IsEnabled);

            var sonuc = await Olay(_panel, "SetStartupItemResult", new[] { typeof(string), typeof(string), typeof(bool), typeof(string) },
                () => _panel.InvokeAsync("SetStartupItemEnabled", Id, oge.RegistryPath, false));
            Assert.Equal("OK", sonuc[3]);
            using var devreDisi = Registry.CurrentUser.OpenSubKey(run + @"\AutorunsDisabled");
            Assert.Equal("/bin/true", devreDisi?.GetValue(ad));
            using var etkin = Registry.CurrentUser.OpenSubKey(run);
            Assert.Null(etkin?.GetValue(ad));
        }
        finally
        {
            using var k = Registry.CurrentUser.CreateSubKey(run + @"\AutorunsDisabled");
            k.DeleteValue(ad, false);
        }
    }

    [Fact]
    public async Task J19_J20_ZamanlanmisGorevler_ListeVeSilmeYanitiKomutAdiyla()
    {
        var liste = await Olay(_panel, "ScheduledTasksResponse", S2, () => _panel.InvokeAsync("RequestScheduledTasks", Id));
        Assert.Equal(JsonValueKind.Array, JsonDocument.Parse((string)liste[1]!).RootElement.ValueKind);

        var sil = await Olay(_panel, "ScheduledTaskCommandResult", S3, () => _panel.InvokeAsync("ScheduledTaskCommand", Id, "MKTest", "delete"));
        Assert.Equal(new object?[] { Id, "delete" }, sil.Take(2));
        Assert.StartsWith("Hata:", (string)sil[2]!); // schtasks yalnız Windows'ta
        Assert.Contains("zamanlanmis-gorev.komut", await Gecmis());
    }

    [Fact]
    public async Task J21_J22_J23_OlayGunluguProgramlarProfil_Yanitlanir()
    {
        var olaylar = await Olay(_panel, "EventLogResponse", S2, () => _panel.InvokeAsync("RequestEventLogs", Id, "System", "Error", 10));
        Assert.Equal(JsonValueKind.Array, JsonDocument.Parse((string)olaylar[1]!).RootElement.ValueKind);
        var programlar = await Olay(_panel, "InstalledAppsResponse", S2, () => _panel.InvokeAsync("RequestInstalledApps", Id));
        Assert.Equal(JsonValueKind.Array, JsonDocument.Parse((string)programlar[1]!).RootElement.ValueKind);
        var profil = await Olay(_panel, "DeleteUserProfileResult", new[] { typeof(string), typeof(bool), typeof(string) },
            () => _panel.InvokeAsync("DeleteUserProfile", Id, "S-1-5-21-0-0-0-1999", "/yok/profil"));
        Assert.False((bool)profil[1]!);
    }

    [Fact]
    public async Task J26_DefenderEylemi_AjaninMesajiDoner()
    {
        var a = await Olay(_panel, "DefenderActionResult", new[] { typeof(string), typeof(string), typeof(bool), typeof(string) },
            () => _panel.InvokeAsync("DefenderAction", Id, "imza"));
        Assert.Equal("imza", a[1]);
        Assert.False(string.IsNullOrWhiteSpace((string)a[3]!));
    }

    [Fact]
    public async Task J27_ChromeTemizligi_CacheKlasoruSilinir()
    {
        var kok = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))!;
        var kullanici = Path.Combine(kok, "mk-j27-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        var cache = Path.Combine(kullanici, "AppData", "Local", "Google", "Chrome", "User Data", "Default", "Cache");
        Directory.CreateDirectory(cache);
        File.WriteAllText(Path.Combine(cache, "data_0"), "x");
        try
        {
            var a = await Olay(_panel, "CleanChromeResult", new[] { typeof(string), typeof(bool), typeof(string) },
                () => _panel.InvokeAsync("CleanChrome", Id, new List<string> { "cache" }));
            Assert.True((bool)a[1]!, (string)a[2]!);
            Assert.False(Directory.Exists(cache));
        }
        finally { Directory.Delete(kullanici, true); }
    }

    [Fact]
    public async Task Kurallar_CevrimdisiAjanVeYalnizIsteyeneYanit()
    {
        var cevrimdisi = await Olay(_panel, "RemoteCommandResult", S3, () => _panel.InvokeAsync("RemoteCommand", "yok-" + Guid.NewGuid().ToString("N"), "lock", (string?)null));
        Assert.Contains("çevrimdışı", (string)cevrimdisi[2]!);

        await using var baska = await PanelBaglan(_f.Url);
        var baskasinaGelen = 0;
        using (baska.On<string, string>("ServiceListResponse", (_, _) => Interlocked.Increment(ref baskasinaGelen)))
        {
            await Olay(_panel, "ServiceListResponse", S2, () => _panel.InvokeAsync("RequestServices", Id));
            await Task.Delay(1000);
        }
        Assert.Equal(0, baskasinaGelen);
    }
}

/// <summary>Ürün kaydı yokken (lisans denetimi yürürlükte) makine komutları reddedilir.</summary>
public sealed class AjanMakineLisansTests : IClassFixture<LisanssizSunucuFixture>
{
    private readonly SunucuFixture _f;
    public AjanMakineLisansTests(LisanssizSunucuFixture f) => _f = f;

    [Fact]
    public async Task Kurallar_KayitsizkenKomutlarEngellenir()
    {
        await using var panel = await AjanMakineTests.PanelBaglan(_f.Url);
        var hata = await Assert.ThrowsAsync<HubException>(() => panel.InvokeAsync("KillProcess", "herhangi", 1, "x"));
        Assert.Contains("Ürün kaydı", hata.Message);
    }
}
