using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace MerkezKontrol.Tests;

[Collection(SunucuKoleksiyonu.Ad)]
public class GirisTests(SunucuFabrikasi sunucu)
{
    private HttpClient Istemci() => sunucu.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });

    private static Task<HttpResponseMessage> GirisAsync(HttpClient c, string kullanici, string parola)
        => c.PostAsJsonAsync("api/Auth/login", new { username = kullanici, password = parola });

    [Fact]
    public async Task J99_DogruParola_CerezVeYetkiler()
    {
        var c = Istemci();
        var yanit = await GirisAsync(c, "admin", AuthSeedService.IlkParola);
        Assert.Equal(HttpStatusCode.OK, yanit.StatusCode);
        Assert.Contains(yanit.Headers.GetValues("Set-Cookie"), s => s.Contains("httponly", StringComparison.OrdinalIgnoreCase));
        // İlk parola değiştirilmeli.
        Assert.True((await yanit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("parolaDegistirmeli").GetBoolean());

        var ben = await c.GetFromJsonAsync<JsonElement>("api/Auth/me");
        Assert.Equal("admin", ben.GetProperty("username").GetString());
        Assert.True(ben.GetProperty("parolaDegistirmeli").GetBoolean());
        Assert.Contains("Admin", ben.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
        Assert.Contains("*", ben.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("api/Agents")).StatusCode);
    }

    [Fact]
    public async Task J99_YanlisParola_Reddedilir()
    {
        var c = Istemci();
        var yanit = await GirisAsync(c, "admin", "Yanlis-Parola-1");
        Assert.Equal(HttpStatusCode.Unauthorized, yanit.StatusCode);
        Assert.Equal("Geçersiz kullanıcı adı veya parola.", (await yanit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorMessage").GetString());
        Assert.False(yanit.Headers.Contains("Set-Cookie"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("api/Auth/me")).StatusCode);
    }

    [Fact]
    public async Task J99_OnHataliDenemedenSonra_Bekletilir()
    {
        var c = Istemci();
        var kullanici = "kilit-" + Guid.NewGuid().ToString("N")[..8];
        for (var i = 0; i < 10; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await GirisAsync(c, kullanici, "Yanlis-Parola-1")).StatusCode);
        var yanit = await GirisAsync(c, kullanici.ToUpperInvariant(), "Yanlis-Parola-1");
        Assert.Equal(HttpStatusCode.TooManyRequests, yanit.StatusCode);
        Assert.StartsWith("Cok fazla hatali deneme", (await yanit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task J119_Saglik_AnonimDurumVeSurum()
    {
        var yanit = await Istemci().GetAsync("health");
        Assert.Equal(HttpStatusCode.OK, yanit.StatusCode);
        var govde = await yanit.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("ok", govde.GetProperty("durum").GetString());
        Assert.False(string.IsNullOrEmpty(govde.GetProperty("surum").GetString()));
        // Ayrıntı anonim çağrıya verilmez, oturumla verilir.
        Assert.Equal(HttpStatusCode.Forbidden, (await Istemci().GetAsync("health?detay=1")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await (await sunucu.GirisYapmisIstemciAsync()).GetAsync("health?detay=1")).StatusCode);
    }
}
