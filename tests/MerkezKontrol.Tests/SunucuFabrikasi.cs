using System.Collections.Concurrent;
using System.Net.Http.Json;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc.Testing;
using MySqlConnector;
using Xunit;

namespace MerkezKontrol.Tests;

/// <summary>
/// Program.cs'in kurduğu sunucu, MariaDB test veritabanı üzerinde (ConnectionStrings__DefaultConnection,
/// yoksa merkezkontrol_test). Adında "test" geçen veritabanı süreç başına bir kez boşaltılır; şema ve
/// varsayılan admin sunucunun kendi başlangıcıyla kurulur. Testler <c>[Collection(SunucuKoleksiyonu.Ad)]</c> ile paylaşır.
/// </summary>
public sealed class SunucuFabrikasi : WebApplicationFactory<Program>
{
    public const string TestVeritabani = "Server=127.0.0.1;Port=3306;Database=merkezkontrol_test;User=mk;Password=mk;";
    private static readonly Lazy<string> _baglanti = new(Hazirla);
    private static readonly ConcurrentDictionary<string, string> _cerezler = new();
    private WebApplicationFactory<Program>? _lisansli;

    public SunucuFabrikasi() => _ = _baglanti.Value;

    /// <summary>
    /// Aynı veritabanında iki sunucu çalışır; ürünün arka plan işleri (zamanlanmış görev, tarama, alarm…) yalnız
    /// <see cref="Lisansli"/> sunucuda döner, yoksa iki kopya aynı işi kendi bağlantılarıyla yapar.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        if (!_lisansliKuruluyor)
            builder.ConfigureTestServices(s =>
            {
                foreach (var d in s.Where(d => d.ServiceType == typeof(IHostedService)
                             && (d.ImplementationFactory is not null || d.ImplementationType?.Assembly == typeof(Program).Assembly)).ToList())
                    s.Remove(d);
            });
    }

    private bool _lisansliKuruluyor;

    public string BaglantiDizesi => _baglanti.Value;

    private static string Hazirla()
    {
        var baglanti = Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection");
        if (string.IsNullOrWhiteSpace(baglanti))
            Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", baglanti = TestVeritabani);
        var vt = new MySqlConnectionStringBuilder(baglanti).Database;
        if (vt.Contains("test", StringComparison.OrdinalIgnoreCase))
        {
            using var b = new MySqlConnection(baglanti);
            b.Open();
            using var k = b.CreateCommand();
            k.CommandText = $"DROP DATABASE `{vt}`; CREATE DATABASE `{vt}` CHARACTER SET utf8mb4;";
            k.ExecuteNonQuery();
        }
        return baglanti;
    }

    /// <summary>
    /// Aynı veritabanında ikinci sunucu, lisans denetiminin arkasında: LisansServisi'ne lisans durumunu yalnız bu
    /// testin kendi kurulumu verir (ürün kodu vermez). Demo filtreleri ve terminal sınırı buna bakar.
    /// </summary>
    public WebApplicationFactory<Program> Lisansli
    {
        get
        {
            lock (_cerezler)
            {
                if (_lisansli is not null) return _lisansli;
                _ = Server; // önce bu sunucu şemayı kurar: iki sunucu aynı anda EnsureCreated çalıştırmaz
                _lisansliKuruluyor = true;
                return _lisansli = Lisansla(WithWebHostBuilder(b => b.UseSetting("Lisans:DogrulamaAdresi", "")), "TEST");
            }
        }
    }

    /// <summary>Sunucunun LisansServisi'ne test kurulumunun lisansını verir.</summary>
    internal static WebApplicationFactory<Program> Lisansla(WebApplicationFactory<Program> f, string kod, int terminal = 500)
    {
        typeof(LisansServisi).GetProperty(nameof(LisansServisi.AktifLisans))!.SetValue(f.Services.GetRequiredService<LisansServisi>(),
            new LisansServisi.LisansPayload
            {
                LisansKodu = kod, UrunAdi = "MerkezKontrol", FirmaAdi = "Test", LisansTipi = "Suresiz",
                MaxKullanici = 50, MaxTerminal = terminal, OlusturmaTarihi = DateTime.Now.AddDays(-1).ToString("s"),
            });
        return f;
    }

    /// <summary>Giriş yapmış istemci; oturum çerezi kullanıcı başına bir kez alınır (giriş hız sınırına takılmamak için).</summary>
    public Task<HttpClient> GirisYapmisIstemciAsync(string kullanici = "admin", string? parola = null)
        => GirisYapmisIstemciAsync(this, kullanici, parola);

    /// <summary>Verilen sunucuya (bu ya da <see cref="Lisansli"/>) giriş yapmış istemci.</summary>
    public static async Task<HttpClient> GirisYapmisIstemciAsync(WebApplicationFactory<Program> sunucu, string kullanici = "admin", string? parola = null)
    {
        var anahtar = $"{System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(sunucu)}:{kullanici}"; // çerez, veren sunucuya özgü
        if (!_cerezler.TryGetValue(anahtar, out var cerez))
        {
            using var giris = sunucu.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
            var yanit = await giris.PostAsJsonAsync("api/Auth/login", new { username = kullanici, password = parola ?? AuthSeedService.IlkParola });
            yanit.EnsureSuccessStatusCode();
            cerez = string.Join("; ", yanit.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
            _cerezler[anahtar] = cerez;
        }
        var istemci = sunucu.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        istemci.DefaultRequestHeaders.Add("Cookie", cerez);
        return istemci;
    }
}

[CollectionDefinition(Ad)]
public sealed class SunucuKoleksiyonu : ICollectionFixture<SunucuFabrikasi>
{
    public const string Ad = "Sunucu";
}
