using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>Kullanıcılar ve giriş (J100–J108): lisans denetiminin arkasındaki sunucuda.</summary>
[Collection(SunucuKoleksiyonu.Ad)]
public class KullaniciTests(SunucuFabrikasi sunucu)
{
    /// <summary>Verilen yetkilerle yeni rol ve o role bağlı yerel kullanıcı (admin, panelin çağırdığı yoldan).</summary>
    internal static async Task<(int Id, string Ad, string Parola)> KullaniciAcAsync(WebApplicationFactory<Program> sunucu, params string[] yetkiler)
    {
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu);
        var ek = Guid.NewGuid().ToString("N")[..8];
        var rol = await (await admin.PostAsJsonAsync("api/Users/roles", new { name = "rol-" + ek, description = "", permissions = yetkiler }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var (ad, parola) = ("kul" + ek, "Mavi-Deniz-7" + ek);
        var yanit = await (await admin.PostAsJsonAsync("api/Users", new
        {
            username = ad, displayName = "Kullanıcı " + ek, email = ad + "@x.test", phone = "", isAdUser = false,
            password = parola, roleIds = new[] { rol.GetProperty("id").GetInt32() },
        })).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        return (yanit.GetProperty("id").GetInt32(), ad, parola);
    }

    /// <summary>RFC 6238 kodu (30 sn, 6 hane), <paramref name="adim"/> şimdiki adıma göre kaydırma.</summary>
    internal static string Totp(string anahtar, int adim = 0)
    {
        var sayac = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + adim);
        Array.Reverse(sayac);
        var h = HMACSHA1.HashData(IkiAdimliServisi.Base32Coz(anahtar.Replace(" ", "")), sayac);
        var o = h[^1] & 0x0F;
        return ((((h[o] & 0x7F) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3]) % 1_000_000).ToString("D6");
    }

    private HttpClient Yeni() => sunucu.Lisansli.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });

    private static async Task<JsonElement> GirisAsync(HttpClient c, string ad, string parola)
        => await (await c.PostAsJsonAsync("api/Auth/login", new { username = ad, password = parola })).EnsureSuccessStatusCode()
            .Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task J100_IkiAdim_AcilirGiristeSorulurKurtarmaKoduBirKezGecer()
    {
        var (id, ad, parola) = await KullaniciAcAsync(sunucu.Lisansli, "agents.view");
        var c = Yeni();
        await GirisAsync(c, ad, parola);
        // Oturum açıkken bilet ve parola gönderilmez (panelin ilk kurulumu).
        var kurulum = await (await c.PostAsJsonAsync("api/Auth/2fa/setup", new { ticket = (string?)null, password = (string?)null }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var anahtar = kurulum.GetProperty("secret").GetString()!;
        Assert.Equal(anahtar, kurulum.GetProperty("manualCode").GetString()!.Replace(" ", ""));
        // Pencere ±1 adım (30 sn): üç adım sonrasının kodu geçmez.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("api/Auth/2fa/enable", new { secret = anahtar, code = Totp(anahtar, 3) })).StatusCode);
        var acildi = await (await c.PostAsJsonAsync("api/Auth/2fa/enable", new { secret = anahtar, code = Totp(anahtar) }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var kodlar = acildi.GetProperty("recoveryCodes").EnumerateArray().Select(k => k.GetString()!).ToList();
        var durum = await c.GetFromJsonAsync<JsonElement>("api/Auth/2fa/durum");
        Assert.True(durum.GetProperty("acik").GetBoolean());
        Assert.Equal(kodlar.Count, durum.GetProperty("kalanKurtarmaKodu").GetInt32());
        // Kurtarma kodları özetle saklanır.
        using (var kapsam = sunucu.Services.CreateScope())
        {
            var k = await kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>().AppUsers.SingleAsync(u => u.Id == id);
            Assert.DoesNotContain(kodlar[0], k.TotpRecovery!);
            Assert.Contains(IkiAdimliServisi.KodHash(kodlar[0]), k.TotpRecovery!);
        }

        // Sonraki giriş kodu sorar; çerez verilmez.
        var yeni = Yeni();
        var giris = await GirisAsync(yeni, ad, parola);
        Assert.True(giris.GetProperty("twoFactorRequired").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await yeni.GetAsync("api/Auth/me")).StatusCode);
        var bilet = giris.GetProperty("twoFactorTicket").GetString();
        Assert.Equal(HttpStatusCode.OK, (await yeni.PostAsJsonAsync("api/Auth/login-2fa", new { ticket = bilet, code = kodlar[0] })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await yeni.GetAsync("api/Auth/me")).StatusCode);
        // Aynı kurtarma kodu ikinci kez geçmez; bilet de tek kullanımlık.
        var ikinci = Yeni();
        bilet = (await GirisAsync(ikinci, ad, parola)).GetProperty("twoFactorTicket").GetString();
        var red = await ikinci.PostAsJsonAsync("api/Auth/login-2fa", new { ticket = bilet, code = kodlar[0] });
        Assert.Equal(HttpStatusCode.Unauthorized, red.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await ikinci.PostAsJsonAsync("api/Auth/login-2fa", new { ticket = bilet, code = Totp(anahtar, -1) })).StatusCode);
        // Bilet beş dakikada düşer.
        bilet = (await GirisAsync(ikinci, ad, parola)).GetProperty("twoFactorTicket").GetString()!;
        var bekleyenler = (System.Collections.IDictionary)typeof(IkiAdimliServisi).GetField("_bekleyenler", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        bekleyenler[bilet] = (ad, DateTimeOffset.UtcNow.AddMinutes(-6), false);
        var eski = await ikinci.PostAsJsonAsync("api/Auth/login-2fa", new { ticket = bilet, code = Totp(anahtar, -1) });
        Assert.Equal("Doğrulama süresi doldu, baştan giriş yapın.", (await eski.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorMessage").GetString());

        // Kapatmak güncel kod ister.
        var kapat = await c.PostAsJsonAsync("api/Auth/2fa/disable", new { password = "", code = "12345" });
        Assert.Equal("Doğrulama kodu hatalı.", (await kapat.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorMessage").GetString());
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("api/Auth/2fa/disable", new { password = "", code = Totp(anahtar, 1) })).StatusCode);
        Assert.False((await c.GetFromJsonAsync<JsonElement>("api/Auth/2fa/durum")).GetProperty("acik").GetBoolean());
    }

    [Fact]
    public async Task J100_ZorunluIkiAdim_GiristeKurulurYoneticiSifirlar()
    {
        var (id, ad, parola) = await KullaniciAcAsync(sunucu.Lisansli, "users.manage");
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        await AyarAsync(admin, "TwoFactorRequired", "yonetici");
        try
        {
            var c = Yeni();
            var giris = await GirisAsync(c, ad, parola);
            Assert.True(giris.GetProperty("twoFactorSetupRequired").GetBoolean());
            var bilet = giris.GetProperty("twoFactorTicket").GetString();
            var kurulum = await (await c.PostAsJsonAsync("api/Auth/2fa/setup", new { ticket = bilet }))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
            var anahtar = kurulum.GetProperty("secret").GetString()!;
            var acildi = await (await c.PostAsJsonAsync("api/Auth/2fa/enable", new { ticket = bilet, secret = anahtar, code = Totp(anahtar) }))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(acildi.GetProperty("oturumAcildi").GetBoolean());
            Assert.Equal(ad, (await c.GetFromJsonAsync<JsonElement>("api/Auth/me")).GetProperty("username").GetString());
            // Politika zorunlu kıldığı için kendisi kapatamaz.
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("api/Auth/2fa/disable", new { code = Totp(anahtar, 1) })).StatusCode);

            (await admin.PostAsync($"api/Users/{id}/2fa-sifirla", null)).EnsureSuccessStatusCode();
            Assert.False((await c.GetFromJsonAsync<JsonElement>("api/Auth/2fa/durum")).GetProperty("acik").GetBoolean());
        }
        finally { await AyarAsync(admin, "TwoFactorRequired", "yok"); }
    }

    private static Task AyarAsync(HttpClient admin, string anahtar, string deger) => TalepTests.AyarlarAsync(admin, new() { [anahtar] = deger });

    [Fact]
    public async Task J101_ParolaPolitikasi_UzunlukGecmisVeSureDolumu()
    {
        var (id, ad, parola) = await KullaniciAcAsync(sunucu.Lisansli, "agents.view");
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var c = Yeni();
        await GirisAsync(c, ad, parola);
        await AyarAsync(admin, "ParolaEnAzUzunluk", "12");
        try
        {
            // Toplu kayıt politikayı hemen uygular (önbellek unutulur).
            var kisa = await c.PostAsJsonAsync("api/Auth/change-password", new { currentPassword = parola, newPassword = "Ab1-kisa" });
            Assert.Equal(HttpStatusCode.BadRequest, kisa.StatusCode);
            Assert.Equal("Parola en az 12 karakter olmalı.", (await kisa.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorMessage").GetString());

            const string yeni = "Yesil-Orman-42x";
            (await c.PostAsJsonAsync("api/Auth/change-password", new { currentPassword = parola, newPassword = yeni })).EnsureSuccessStatusCode();
            var geri = await c.PostAsJsonAsync("api/Auth/change-password", new { currentPassword = yeni, newPassword = parola });
            Assert.StartsWith("Bu parola son 3 parolanızdan biri", (await geri.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorMessage").GetString());

            // Süresi dolan parola: giriş ParolaDegistirmeli bildirir.
            await AyarAsync(admin, "ParolaGecerlilikGun", "30");
            using (var kapsam = sunucu.Services.CreateScope())
            {
                var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
                (await db.AppUsers.SingleAsync(u => u.Id == id)).ParolaDegisme = DateTime.Now.AddDays(-31);
                await db.SaveChangesAsync();
            }
            Assert.True((await GirisAsync(Yeni(), ad, yeni)).GetProperty("parolaDegistirmeli").GetBoolean());
        }
        finally
        {
            await AyarAsync(admin, "ParolaEnAzUzunluk", "10");
            await AyarAsync(admin, "ParolaGecerlilikGun", "0");
        }
    }

    [Fact]
    public async Task J102_J103_DarRolluKullanici_YalnizRolununIzinVerdiginiYapar()
    {
        var (_, ad, parola) = await KullaniciAcAsync(sunucu.Lisansli, "agents.view");
        var c = Yeni();
        await GirisAsync(c, ad, parola);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("api/Agents")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync("api/AgentTag", new { name = "etiket" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("api/Users")).StatusCode);

        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var ayni = await admin.PostAsJsonAsync("api/Users", new { username = ad, password = parola });
        Assert.Equal("Bu kullanici adi zaten kayitli.", (await ayni.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        var adminSil = await admin.DeleteAsync("api/Users/" + (await admin.GetFromJsonAsync<JsonElement>("api/Users"))
            .EnumerateArray().Single(u => u.GetProperty("username").GetString() == "admin").GetProperty("id").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, adminSil.StatusCode);
    }

    [Fact]
    public async Task J104_J105_AdGrubuEslemesi_RolAdiyla_OnbellekSatirlariPanelAdlariyla()
    {
        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var rol = (await admin.GetFromJsonAsync<JsonElement>("api/Users/roles")).EnumerateArray().First(r => r.GetProperty("name").GetString() == "Helpdesk");
        var grup = "BT-" + Guid.NewGuid().ToString("N")[..6];
        (await admin.PostAsJsonAsync("api/Users/ad-groups", new { groupName = grup, roleId = rol.GetProperty("id").GetInt32(), autoCreate = true })).EnsureSuccessStatusCode();
        var eslesme = (await admin.GetFromJsonAsync<JsonElement>("api/Users/ad-groups")).EnumerateArray().Single(g => g.GetProperty("groupName").GetString() == grup);
        Assert.Equal("Helpdesk", eslesme.GetProperty("rolAdi").GetString());
        Assert.Empty(eslesme.GetProperty("tesisAdlari").EnumerateArray());

        var kullanici = "ad" + Guid.NewGuid().ToString("N")[..8];
        var eskiHesap = "eski" + Guid.NewGuid().ToString("N")[..8];
        using (var kapsam = sunucu.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.AdUserCache.Add(new AdUserCacheEntity { Username = kullanici, DisplayName = "Ad Kullanıcı", IsEnabled = false, LastSyncedAt = DateTime.UtcNow, PasswordLastSet = DateTimeOffset.UtcNow.AddDays(-3) });
            db.AdUserCache.Add(new AdUserCacheEntity { Username = eskiHesap, LastSyncedAt = DateTime.UtcNow, PasswordLastSet = DateTimeOffset.UtcNow.AddDays(-400) });
            await db.SaveChangesAsync();
        }
        // "Bir Yıldan Fazla": parolası 400 gün önce değişen hesap listelenir.
        var eski = await admin.GetFromJsonAsync<JsonElement>($"api/AdUser/cache?q={eskiHesap}&loginFilter={Uri.EscapeDataString("Bir Yıldan Fazla")}");
        Assert.Equal(1, eski.GetProperty("totalCount").GetInt32());
        var sayfa = await admin.GetFromJsonAsync<JsonElement>("api/AdUser/cache?q=" + kullanici);
        Assert.Equal(1, sayfa.GetProperty("totalCount").GetInt32());
        var satir = sayfa.GetProperty("users")[0];
        Assert.False(satir.GetProperty("isEnabled").GetBoolean());
        Assert.NotEqual(JsonValueKind.Null, satir.GetProperty("passwordLastSet").ValueKind);
        Assert.NotEqual(JsonValueKind.Null, (await admin.GetFromJsonAsync<JsonElement>("api/AdUser/cache/stats")).GetProperty("lastSync").ValueKind);
        // Dizin (AD) burada yok: kendi hata yolundan döner.
        Assert.False((await admin.PostAsJsonAsync($"api/AdUser/{kullanici}/toggle", new { enabled = true })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task J106_SifreSuresiTuru_OnbellektenKullaniciyaVeBTyePostaGonderir()
    {
        await Posta.AyarlaAsync(sunucu.Services);
        var ek = Guid.NewGuid().ToString("N")[..8];
        await Web.AyarlarPanelTests.AyarAsync(sunucu.Services, ("PasswordExpiryNotificationEnabled", "true"), ("EventNotificationTypes", "password-expiry"), ("ItNotificationEmails", $"bt-{ek}@x.test"));
        using (var kapsam = sunucu.Services.CreateScope())
        {
            var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            db.AdUserCache.Add(new AdUserCacheEntity { Username = "sure" + ek, DisplayName = "Süre " + ek, Email = $"sure-{ek}@x.test", LastSyncedAt = DateTime.UtcNow, PasswordLastSet = DateTimeOffset.UtcNow.AddDays(-85) });
            db.AdUserCache.Add(new AdUserCacheEntity { Username = "taze" + ek, Email = $"taze-{ek}@x.test", LastSyncedAt = DateTime.UtcNow, PasswordLastSet = DateTimeOffset.UtcNow.AddDays(-10) });
            await db.SaveChangesAsync();
        }
        var servis = sunucu.Lisansli.Services.GetServices<IHostedService>().OfType<PasswordExpiryNotificationService>().Single();
        await (Task)typeof(PasswordExpiryNotificationService).GetMethod("CheckAndNotifyAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(servis, null)!;

        Assert.Single(await Posta.BekleAsync($"sure-{ek}@x.test"));
        Assert.Single(await Posta.BekleAsync($"bt-{ek}@x.test"));
        Assert.Empty(Posta.Oku($"taze-{ek}@x.test"));
    }

    [Fact]
    public async Task J108_PasifeAlinanKullanicininSonrakiHubCagrisiReddedilir()
    {
        var (id, ad, parola) = await KullaniciAcAsync(sunucu.Lisansli, "agents.view");
        using var c = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli, ad, parola);
        await using var hub = await Web.MakineDetayPanelTests.HubAsync(sunucu.Lisansli, c.DefaultRequestHeaders.GetValues("Cookie").Single());
        await hub.InvokeAsync("GetRemoteSessions");

        using var admin = await SunucuFabrikasi.GirisYapmisIstemciAsync(sunucu.Lisansli);
        var roller = (await admin.GetFromJsonAsync<JsonElement>("api/Users")).EnumerateArray().Single(u => u.GetProperty("id").GetInt32() == id)
            .GetProperty("roles").EnumerateArray().Select(r => r.GetProperty("id").GetInt32()).ToList();
        (await admin.PutAsJsonAsync($"api/Users/{id}", new { displayName = ad, email = "", phone = "", isActive = false, roleIds = roller })).EnsureSuccessStatusCode();
        // HesapDurumServisi pasif listesini 30 sn'de bir okur.
        var son = DateTime.UtcNow.AddSeconds(40);
        HubException? hata = null;
        while (hata is null && DateTime.UtcNow < son)
        {
            try { await hub.InvokeAsync("GetRemoteSessions"); await Task.Delay(1000); }
            catch (HubException h) { hata = h; }
        }
        Assert.Contains("Hesabınız pasife alınmış", hata?.Message);
    }
}
