using System.Net;
using System.Net.Http.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests;

[Collection(SunucuKoleksiyonu.Ad)]
public class AjanKaldirmaTests(SunucuFabrikasi sunucu)
{
    [Fact]
    public async Task J10_SilinenAjaninHeartbeatiReddedilir()
    {
        // Lisans denetiminin arkasında (DEMO terminal sınırı paylaşılan test veritabanında dolu olabilir).
        var fabrika = sunucu.Lisansli;
        string anahtar;
        await using (var db = await fabrika.Services.GetRequiredService<IDbContextFactory<MerkezKontrolDbContext>>().CreateDbContextAsync())
            anahtar = await AuthSeedService.GetAgentSecretAsync(db);

        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(fabrika.Server.BaseAddress, "hubs/meshbridge"), o =>
        {
            o.Transports = HttpTransportType.ServerSentEvents;
            o.HttpMessageHandlerFactory = _ => fabrika.Server.CreateHandler();
            o.Headers["X-Agent-Secret"] = anahtar;
        }).Build();
        await hub.StartAsync();
        var kalp = new AgentHeartbeat { AgentId = "j10-" + Guid.NewGuid().ToString("N")[..8], MachineName = "J10PC", OsVersion = "test" };
        await hub.InvokeAsync("AgentHeartbeat", kalp);

        var panel = fabrika.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        (await panel.PostAsJsonAsync("api/Auth/login", new { username = "admin", password = AuthSeedService.IlkParola })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.OK, (await panel.DeleteAsync($"api/Agents/{kalp.AgentId}/record")).StatusCode);

        var hata = await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync("AgentHeartbeat", kalp));
        Assert.Contains("kaydı panelden silindi", hata.Message);
        Assert.DoesNotContain(kalp.AgentId, await panel.GetStringAsync("api/Agents"));
    }
}
