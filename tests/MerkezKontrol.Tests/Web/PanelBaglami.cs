using Bunit;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MerkezKontrol.Tests.Web;

/// <summary>
/// bUnit bağlamı: panelin kendi servisleri (Program.cs'teki kayıtlar); "ServerApi" istemcisi ve hub
/// süreç içi sunucunun işleyicisine bağlı.
/// </summary>
internal static class PanelBaglami
{
    public static BunitContext Olustur(WebApplicationFactory<Program> sunucu)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var taban = sunucu.Server.BaseAddress;
        var s = ctx.Services;
        s.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ServerApi:BaseUrl"] = taban.ToString() }).Build());
        s.AddLogging();
        s.AddHttpClient("ServerApi", c => c.BaseAddress = taban)
            .AddHttpMessageHandler<YetkiMesajiHandler>()
            .ConfigurePrimaryHttpMessageHandler(() => sunucu.Server.CreateHandler());
        s.AddTransient<YetkiMesajiHandler>();
        s.AddScoped<HubConnectionService>();
        s.AddScoped<RemoteSessionService>();
        s.AddScoped<KvkkOnayAkisi>();
        s.AddScoped<TercihServisi>();
        s.AddScoped<GeziGecmisi>();
        s.AddScoped<AuthStateService>();
        s.AddScoped<BildirimService>();
        s.AddScoped<LocalStorageService>();
        s.AddScoped<ServerApiClient>();
        s.AddScoped<YetkiEksikleri>();
        s.AddSingleton<LisansDurumServisi>();
        s.AddScoped<MakineAdresleri>();
        s.AddScoped<KunyeSorguAyari>();
        s.AddSingleton<DownloadTicketService>();
        s.AddSingleton<PanelIndirmeDeposu>();
        s.AddSingleton<KokSertifikaServisi>();
        s.AddSingleton<EkranAkisiServisi>();
        s.AddSingleton<IstemciIzService>();
        return ctx;
    }

    /// <summary>Admin oturumu (sunucunun verdiği çerezle, panelin kendi geri yükleme yolundan).</summary>
    public static async Task<AuthStateService> AdminAsync(BunitContext ctx, WebApplicationFactory<Program> sunucu, string kullanici = "admin", string? parola = null)
    {
        using var istemci = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu, kullanici, parola);
        var auth = ctx.Services.GetRequiredService<AuthStateService>();
        auth.SetCookie(istemci.DefaultRequestHeaders.GetValues("Cookie").Single());
        Assert.True(await auth.TryRestoreSessionAsync());
        return auth;
    }
}
