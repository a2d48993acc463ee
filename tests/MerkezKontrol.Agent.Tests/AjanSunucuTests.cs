using System.Text.Json;
using System.Text.Json.Serialization;
using MerkezKontrol.Agent.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace MerkezKontrol.Agent.Tests;

/// <summary>Ajanın kendi AgentHubClient'ı, ayrı süreçte çalışan sunucuya karşı.</summary>
[Collection(AjanKoleksiyonu.Ad)]
public sealed class AjanSunucuTests
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    private readonly SunucuFixture _f;

    public AjanSunucuTests(SunucuFixture f) => _f = f;

    private async Task<List<AgentHeartbeat>?> Ajanlar()
    {
        using var doc = JsonDocument.Parse(await _f.Panel.GetStringAsync("api/Agents"));
        var kok = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("data", out var d) ? d : doc.RootElement;
        return JsonSerializer.Deserialize<List<AgentHeartbeat>>(kok.GetRawText(), Json);
    }

    [Fact]
    public async Task J01_AjanBaglanirHeartbeatIleCevrimiciGorunur()
    {
        Assert.True(_f.Ajan.IsConnected);
        await _f.Ajan.SendHeartbeatAsync();
        var liste = await _f.Bekle(Ajanlar, l => l.Any(a => a.AgentId == _f.Ajan.AgentId && a.Status.Bagli()));
        var ben = liste.Single(a => a.AgentId == _f.Ajan.AgentId);
        Assert.Equal(Environment.MachineName, ben.MachineName);
        Assert.False(string.IsNullOrEmpty(ben.OsVersion));
        Assert.Equal(AgentStatus.Online, ben.Status);
    }

    [Fact]
    public async Task J03_EnvanterSunucudanOkunur()
    {
        await _f.Ajan.CollectAndSendInventoryAsync();
        var json = await _f.Bekle(async () =>
        {
            var y = await _f.Panel.GetAsync($"api/Agents/{_f.Ajan.AgentId}/inventory");
            return y.IsSuccessStatusCode ? await y.Content.ReadAsStringAsync() : null;
        }, _ => true);
        var envanter = JsonSerializer.Deserialize<HardwareInventory>(json, Json)!;
        Assert.Equal(_f.Ajan.AgentId, envanter.AgentId);
        Assert.True(DateTimeOffset.UtcNow - envanter.CollectedAt < TimeSpan.FromMinutes(5));
        // Mono'da WMI yok; ağ kartları .NET'in kendi API'siyle okunur.
        Assert.NotEmpty(envanter.NetworkAdapters);
    }

    [Fact]
    public async Task J11_GucOlaylariCalismaSuresiGorunumundeGorunur()
    {
        // Açılış olayı süreçte bir kez, ilk bağlanan ajanla gider; bu yüzden ajanın kendi kuyruğuna bir uyku olayı eklenir
        // (sistem olayının yaptığı gibi) ve heartbeat'ten sonra gönderilmesi beklenir.
        var an = DateTimeOffset.UtcNow;
        typeof(PowerEventTracker).GetMethod("Ekle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, new object[] { "sleep" });
        await _f.Ajan.SendHeartbeatAsync();
        var json = await _f.Bekle(async () => await _f.Panel.GetStringAsync($"api/Agents/{_f.Ajan.AgentId}/uptime?days=90"),
            s => OlayVar(s, "sleep", an));
        Assert.True(OlayVar(json, "sleep", an));
    }

    private static bool OlayVar(string json, string neden, DateTimeOffset zaman)
    {
        using var doc = JsonDocument.Parse(json);
        var kok = doc.RootElement.TryGetProperty("data", out var d) ? d : doc.RootElement;
        return kok.GetProperty("events").EnumerateArray().Any(e =>
            e.GetProperty("reason").GetString() == neden &&
            Math.Abs((e.GetProperty("timestamp").GetDateTimeOffset() - zaman).TotalSeconds) < 60);
    }
}

/// <summary>Lisans yüklü değilken (denetim yürürlükte) DEMO terminal sınırı.</summary>
public sealed class AjanLisansDenetimiTests : IClassFixture<LisanssizSunucuFixture>
{
    private readonly SunucuFixture _f;

    public AjanLisansDenetimiTests(LisanssizSunucuFixture f) => _f = f;

    [Fact]
    public async Task TerminalSiniriDoluykenYeniMakineReddedilir()
    {
        var sahteler = new List<HubConnection>();
        try
        {
            // DEMO: en fazla 10 terminal. Kalan yerleri sahte ajanlarla doldur.
            var kayitli = int.Parse(SunucuFixture.Mysql($"SELECT COUNT(*) FROM {_f.Veritabani}.agents;"));
            for (int i = kayitli; i < 10; i++)
            {
                var h = new HubConnectionBuilder()
                    .WithUrl(_f.Url + "/hubs/meshbridge", o => o.Headers["X-Agent-Secret"] = _f.Anahtar)
                    .AddMessagePackProtocol().Build();
                await h.StartAsync();
                sahteler.Add(h);
                await h.InvokeAsync("AgentHeartbeat", new AgentHeartbeat { AgentId = $"mk-test-{i}", MachineName = $"SAHTE{i}", OsVersion = "test" });
            }
            await _f.Bekle(async () => SunucuFixture.Mysql($"SELECT COUNT(*) FROM {_f.Veritabani}.agents;"), s => int.Parse(s) >= 10);

            // Yeni kimlikli ikinci ajan: bağlantı kurulur, heartbeat lisans sınırıyla reddedilir.
            var idDosyasi = Path.Combine(AppContext.BaseDirectory, ".agent-id");
            var eskiId = File.Exists(idDosyasi) ? File.ReadAllText(idDosyasi) : null; // temiz derlemede henüz yok
            File.WriteAllText(idDosyasi, "yeni-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            AgentHubClient yeni;
            try { yeni = _f.AjanOlustur(); }
            finally { if (eskiId == null) File.Delete(idDosyasi); else File.WriteAllText(idDosyasi, eskiId); }
            using var cts = new CancellationTokenSource();
            await yeni.ConnectAsync(cts.Token).WithTimeout(TimeSpan.FromSeconds(60));
            var hata = await Assert.ThrowsAsync<HubException>(() => yeni.SendHeartbeatAsync());
            Assert.Contains("en fazla 10 terminal", hata.Message);
            Assert.DoesNotContain(yeni.AgentId, await _f.Panel.GetStringAsync("api/Agents"));
            cts.Cancel();
            await yeni.DisposeAsync();
        }
        finally
        {
            foreach (var h in sahteler) await h.DisposeAsync();
            SunucuFixture.Mysql($"DELETE FROM {_f.Veritabani}.agents WHERE agent_id LIKE 'mk-test-%';");
        }
    }
}
